/*
 * Persists requester names as one JSON array under a single key; callers load the list, edit it,
 * then SaveAsync writes the whole array back.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GenerateurLicence.Licensing;

namespace GenerateurLicence.Data;

public class DemandeurListStore
{
    private const string Cle = "Demandeurs";
    private readonly GllfDonneeClient _client;

    public DemandeurListStore(GllfDonneeClient client) => _client = client;

    public async Task<List<string>> LoadAsync()
    {
        var json = await _client.ObtenirAsync(Cle);
        if (string.IsNullOrEmpty(json)) return new List<string>();
        // Unreadable JSON yields an empty list instead of an error, so a later save replaces the
        // stored names.
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
        catch { return new List<string>(); }
    }

    public Task SaveAsync(List<string> demandeurs)
        => _client.DefinirAsync(Cle, JsonSerializer.Serialize(demandeurs));
}
