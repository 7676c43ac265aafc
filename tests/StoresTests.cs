/*
 * Saves each data store through the GLLF data client and reads it back from a fresh load, with one
 * in-process server shared by the test class. The server keeps its keys in memory for its
 * lifetime, so the tests in this class share data. The empty-load checks therefore rely on no
 * other test writing that store's key first.
 */
using GenerateurLicence.Data;

namespace GenerateurLicence.Tests;

/// <summary>Each store saved and read back through GllfDonneeClient and the GLLF stand-in.</summary>
public class StoresTests : IClassFixture<ServeurGllf>
{
    private readonly ServeurGllf _serveur;

    public StoresTests(ServeurGllf serveur) => _serveur = serveur;

    [Fact]
    public async Task BaseClients_EnregistreeEtRelue()
    {
        var store = new CustomerBaseStore(_serveur.Client);
        // An empty server value loads as an empty list instead of failing.
        Assert.Empty(await store.LoadOrCreateAsync());

        await store.SaveRecordsAsync(new List<CustomerRecord>
        {
            new() { NumeroSerie = "PC-1", Societe = "Dupont SA", CodeDesinstallation = "AAAA-BBBB-CCCC", IsSelectedForTraitement = true },
        });

        var relue = Assert.Single(await store.LoadOrCreateAsync());
        Assert.Equal("Dupont SA", relue.Societe);
        Assert.Equal("AAAA-BBBB-CCCC", relue.CodeDesinstallation);
        // Unlike the uninstall code, the selection flag is not kept across a save and reload.
        Assert.False(relue.IsSelectedForTraitement);
    }

    [Fact]
    public async Task Demandeurs_EnregistresEtRelus()
    {
        var store = new DemandeurListStore(_serveur.Client);
        Assert.Empty(await store.LoadAsync());
        await store.SaveAsync(new List<string> { "Martin", "Automatique" });
        Assert.Equal(new[] { "Martin", "Automatique" }, await store.LoadAsync());
    }

    [Fact]
    public async Task ParametresEmailEtImap_EnregistresEtRelus()
    {
        var emailStore = new EmailSettingsStore(_serveur.Client);
        var imapStore = new ImapSettingsStore(_serveur.Client);
        // With nothing stored, the loads return default settings: SMTP port 587 and IMAP port 993.
        Assert.Equal(587, (await emailStore.LoadAsync()).SmtpPort);
        Assert.Equal(993, (await imapStore.LoadAsync()).ImapPort);

        await emailStore.SaveAsync(new EmailSettings { SmtpHost = "smtp.example.com", SmtpPort = 25, UseSsl = false, ToAddress = "chef@example.com" });
        await imapStore.SaveAsync(new ImapSettings { ImapHost = "imap.example.com", SmtpPort = 465, PollIntervalMinutes = 10 });

        var email = await emailStore.LoadAsync();
        Assert.Equal(("smtp.example.com", 25, false, "chef@example.com"), (email.SmtpHost, email.SmtpPort, email.UseSsl, email.ToAddress));
        var imap = await imapStore.LoadAsync();
        // The delay for unconfirmed requests was never set, so the 7 read back is its default.
        Assert.Equal(("imap.example.com", 465, 10, 7), (imap.ImapHost, imap.SmtpPort, imap.PollIntervalMinutes, imap.DelaiExpirationJoursNonConfirme));
    }

    [Fact]
    public async Task DemandesEnAttente_EnregistreesEtRelues()
    {
        var store = new PendingRequestsStore(_serveur.Client);
        await store.SaveAsync(new List<PendingLicenseRequest>
        {
            new()
            {
                MachineId = "PC-7", MessageUid = "42", EmailConfirme = true, JetonControle = "J1",
                OptionsChoisies = new() { ["CONSOLIDATION"] = "10" }, CoordonneesDivergentes = true,
            },
        });

        var relue = Assert.Single(await store.LoadAsync());
        Assert.Equal(("PC-7", "42", true, "J1"), (relue.MachineId, relue.MessageUid, relue.EmailConfirme, relue.JetonControle));
        Assert.Equal("10", relue.OptionsChoisies["CONSOLIDATION"]);
        // The divergent-details flag does not survive the round trip, while the chosen options and
        // the confirmation do.
        Assert.False(relue.CoordonneesDivergentes);

        // One entry with a date in another format: the load fails instead of handing back an
        // empty list that the next save would store over every request.
        var illisible = "[{\"MachineId\":\"PC-8\"},{\"MachineId\":\"PC-9\",\"ReceivedAt\":\"14/12/2026\"}]";
        // This writes straight to the key the store reads and bypasses the store, so the next load
        // sees exactly this JSON.
        await _serveur.Client.DefinirAsync("PendingRequests", illisible);
        await Assert.ThrowsAsync<InvalidDataException>(store.LoadAsync);
    }

    [Fact]
    public async Task EmailsVerifies_AjoutEtRefus()
    {
        var store = new VerifiedEmailsStore(_serveur.Client);

        Assert.True(await store.MarquerVerifieeAsync("client@example.com"));
        // Addresses compare ignoring case. A repeated address or a blank one returns false and
        // adds nothing, as the single entry at the end confirms.
        Assert.False(await store.MarquerVerifieeAsync("CLIENT@example.com"));
        Assert.False(await store.MarquerVerifieeAsync("  "));

        Assert.True(await store.EstVerifieeAsync("Client@Example.com"));
        Assert.False(await store.EstVerifieeAsync("autre@example.com"));
        Assert.Single(await store.LoadAsync());
    }
}
