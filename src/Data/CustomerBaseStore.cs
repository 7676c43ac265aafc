using System.Security.Cryptography;
using System.Text.Json;
using GenerateurLicence.Licensing;
using GenerateurLicence.Security;

namespace GenerateurLicence.Data;

public class CustomerBaseStore
{
    /// <summary>
    /// Server key shared with MigrationVersServeur, which fills the same key once during migration.
    /// </summary>
    private const string Cle = "BaseClients";

    private readonly GllfDonneeClient _client;

    public CustomerBaseStore(GllfDonneeClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Charge la base partagée sur le serveur. La base n'existe pas encore tant que l'administrateur
    /// n'y a pas enregistré sa toute première licence (ou tant que la migration n'a pas importé les
    /// données existantes) : dans ce cas une liste vide est retournée, ce qui est le bon état
    /// de départ.
    /// </summary>
    public async Task<List<CustomerRecord>> LoadOrCreateAsync()
    {
        string json = await _client.ObtenirAsync(Cle);
        if (string.IsNullOrEmpty(json)) return new List<CustomerRecord>();
        // A stored JSON literal null deserializes to null, so that case also falls back to an
        // empty list.
        return JsonSerializer.Deserialize<List<CustomerRecord>>(json) ?? new List<CustomerRecord>();
    }

    /// <summary>
    /// Replaces the whole list under the key; there is no per-record merge.
    /// </summary>
    public Task SaveRecordsAsync(List<CustomerRecord> records)
    {
        string json = JsonSerializer.Serialize(records);
        return _client.DefinirAsync(Cle, json);
    }
}
