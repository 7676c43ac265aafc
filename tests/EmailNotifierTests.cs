/*
 * Sends each of the three notifier mails to a netDumbster SMTP server started on a free loopback
 * port for each test instance, then inspects what it received. Each test also makes a failing call
 * and checks that the received count stays at one. A failure therefore returns false, with an
 * error text where the method has one, and does not send a mail.
 */
using GenerateurLicence.Data;
using GenerateurLicence.Licensing;
using netDumbster.smtp;

namespace GenerateurLicence.Tests;

/// <summary>The three mails, received by netDumbster, a local SMTP server.</summary>
public sealed class EmailNotifierTests : IDisposable
{
    private readonly SimpleSmtpServer _smtp;
    private readonly int _port;

    public EmailNotifierTests()
    {
        // PortLibre only finds a port that is free at that moment; SimpleSmtpServer then binds it.
        _port = ServeurGllf.PortLibre();
        _smtp = SimpleSmtpServer.Start(_port);
    }

    public void Dispose() => _smtp.Dispose();

    /// <summary>
    /// These are the mailbox settings used for the licence and control mails; only the SMTP part
    /// matters here, pointed at the local server without SSL.
    /// </summary>
    private ImapSettings Boite() => new()
    {
        ImapHost = "127.0.0.1", SmtpPort = _port, UseSsl = false, ImapUser = "licences@example.com", ImapPassword = "secret",
    };

    [Fact]
    public void NotificationDeGeneration_EnvoyeeAuResponsable()
    {
        var settings = new EmailSettings { SmtpHost = "127.0.0.1", SmtpPort = _port, UseSsl = false, FromAddress = "generateur@example.com", ToAddress = "chef@example.com" };

        Assert.True(EmailNotifier.NotifierGenerationLicence(settings, "admin", "Martin", "Dupont SA", "PC-1",
            new DateOnly(2030, 6, 30), new DateTime(2026, 12, 14, 10, 30, 0)));

        var mail = Assert.Single(_smtp.ReceivedEmail);
        Assert.Equal("chef@example.com", mail.ToAddresses.Single().Address);
        Assert.Equal("Nouvelle licence générée — Dupont SA", mail.Subject);
        Assert.Contains("Expiration : 30/06/2030", mail.MessageParts[0].BodyData);

        // These settings have no ToAddress, and the notifier must return false for them rather
        // than throw.
        Assert.False(EmailNotifier.NotifierGenerationLicence(new EmailSettings { SmtpHost = "127.0.0.1", FromAddress = "generateur@example.com" },
            "admin", "Martin", "Dupont SA", "PC-1", new DateOnly(2030, 6, 30), DateTime.Now));
        Assert.Equal(1, _smtp.ReceivedEmailCount);
    }

    [Fact]
    public void Licence_EnvoyeeAuClientEnPieceJointe()
    {
        var fichier = Path.Combine(Path.GetTempPath(), $"licence_{Guid.NewGuid():N}.xdlic");
        File.WriteAllText(fichier, LicenseSigner.FileHeader);
        try
        {
            Assert.True(EmailNotifier.EnvoyerLicenceParEmail(Boite(), "client@example.com", fichier, "Dupont SA", false, out var erreur), erreur);

            var mail = Assert.Single(_smtp.ReceivedEmail);
            Assert.Equal(("licences@example.com", "client@example.com"), (mail.FromAddress.Address, mail.ToAddresses.Single().Address));
            Assert.Equal("Votre licence TelvoMex — Dupont SA", mail.Subject);
            Assert.Contains(mail.MessageParts, p => p.HeaderData.Contains(Path.GetFileName(fichier)));
        }
        finally
        {
            File.Delete(fichier);
        }

        // The file was deleted in the finally block above, so this send must fail on the missing
        // attachment and return an error text.
        Assert.False(EmailNotifier.EnvoyerLicenceParEmail(Boite(), "client@example.com", fichier, "Dupont SA", false, out var absent));
        Assert.NotNull(absent);
        // A blank recipient is rejected with a fixed message.
        Assert.False(EmailNotifier.EnvoyerLicenceParEmail(Boite(), " ", fichier, "", false, out var sansDestinataire));
        Assert.Equal("Aucune adresse email destinataire.", sansDestinataire);
        Assert.Equal(1, _smtp.ReceivedEmailCount);
    }

    [Fact]
    public void MailDeControle_PorteLeMarqueurEtLeJeton()
    {
        Assert.True(EmailNotifier.EnvoyerMailControle(Boite(), "demandeur@example.com", "JETON-123", out var erreur), erreur);

        var mail = Assert.Single(_smtp.ReceivedEmail);
        // The subject must start with the marker followed by the token, each followed by a single
        // space; anything may come after.
        Assert.StartsWith(EmailNotifier.ControlSubjectMarker + " JETON-123 ", mail.Subject);
        Assert.Equal("demandeur@example.com", mail.ToAddresses.Single().Address);

        // Settings without mailbox credentials count as not configured.
        Assert.False(EmailNotifier.EnvoyerMailControle(new ImapSettings { ImapHost = "127.0.0.1" }, "demandeur@example.com", "J", out var nonConfigure));
        Assert.Equal("Le compte email de traitement des demandes n'est pas configuré.", nonConfigure);
        Assert.Equal(1, _smtp.ReceivedEmailCount);
    }
}
