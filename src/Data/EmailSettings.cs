/*
 * Holds SMTP sending settings and stores them as one JSON object under a single key via
 * GllfDonneeClient; missing or unreadable data loads as defaults.
 */
using System.Text.Json;
using System.Threading.Tasks;
using GenerateurLicence.Licensing;

namespace GenerateurLicence.Data;

public class EmailSettings
{
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string SmtpUser { get; set; } = "";
    public string SmtpPassword { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string ToAddress { get; set; } = "";
}

public class EmailSettingsStore
{
    private const string Cle = "EmailSettings";
    private readonly GllfDonneeClient _client;
    public EmailSettingsStore(GllfDonneeClient client) => _client = client;

    public async Task<EmailSettings> LoadAsync()
    {
        var json = await _client.ObtenirAsync(Cle);
        if (string.IsNullOrEmpty(json)) return new EmailSettings();
        // A parse failure is swallowed and returns defaults. Properties absent from the stored
        // JSON keep their initializer values, because the deserializer only sets the ones it
        // finds.
        try { return JsonSerializer.Deserialize<EmailSettings>(json) ?? new EmailSettings(); }
        catch { return new EmailSettings(); }
    }

    public Task SaveAsync(EmailSettings settings)
        => _client.DefinirAsync(Cle, JsonSerializer.Serialize(settings));
}
