/*
 * Holds mailbox polling settings (server, credentials, ports, poll interval and a day count) and
 * stores them as one JSON object under a single key via GllfDonneeClient.
 */
using System.Text.Json;
using System.Threading.Tasks;
using GenerateurLicence.Licensing;

namespace GenerateurLicence.Data;

public class ImapSettings
{
    public string ImapHost { get; set; } = "";
    public int ImapPort { get; set; } = 993;
    public int SmtpPort { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string ImapUser { get; set; } = "";
    public string ImapPassword { get; set; } = "";
    public int PollIntervalMinutes { get; set; } = 5;
    public int DelaiExpirationJoursNonConfirme { get; set; } = 7;
}

public class ImapSettingsStore
{
    private const string Cle = "ImapSettings";
    private readonly GllfDonneeClient _client;
    public ImapSettingsStore(GllfDonneeClient client) => _client = client;

    public async Task<ImapSettings> LoadAsync()
    {
        var json = await _client.ObtenirAsync(Cle);
        if (string.IsNullOrEmpty(json)) return new ImapSettings();
        // As in the other settings stores, unreadable JSON falls back to a fresh object with the
        // defaults 993, 587, 5 and 7 instead of failing.
        try { return JsonSerializer.Deserialize<ImapSettings>(json) ?? new ImapSettings(); }
        catch { return new ImapSettings(); }
    }

    public Task SaveAsync(ImapSettings settings)
        => _client.DefinirAsync(Cle, JsonSerializer.Serialize(settings));
}
