using System;
using System.Net;
using System.Net.Mail;
using GenerateurLicence.Data;

namespace GenerateurLicence.Licensing;

/// <summary>
/// Envoi des emails liés aux licences : notification de génération, envoi du fichier de licence au
/// client et mail de contrôle de l'adresse du demandeur.
/// </summary>
public static class EmailNotifier
{
    // Marqueur placé en tête de l'objet du mail de contrôle, suivi du jeton de la demande.
    public const string ControlSubjectMarker = "TELVOMEX-CONTROLE-EMAIL";

    // Archive d'installation du certificat de signature CymeDor, jointe à l'envoi d'une licence
    // lorsque c'est demandé.
    private const string CheminArchiveCertificat =
        @"C:\CymeDor\APPLICATIONS\Sources\GenerateurLicence\CERTIFICAT_SIGNATURE\Installation_Certificat_CymeDor.zip";

    /// <summary>Envoie un email à <see cref="EmailSettings.ToAddress"/> concernant la nouvelle licence qui
    /// vient d'être générée. Renvoie false sans rien tenter si les paramètres SMTP ne sont pas renseignés
    /// (fonctionnalité facultative).</summary>
    public static bool NotifierGenerationLicence(
        EmailSettings settings,
        string operateur,
        string demandeur,
        string client,
        string machineId,
        DateOnly expiration,
        DateTime dateHeureOperation)
    {
        // Every SMTP setting is required except the port and credentials; a blank host, sender or
        // recipient means the feature is off, so this returns false quietly instead of failing.
        if (string.IsNullOrWhiteSpace(settings.SmtpHost)
            || string.IsNullOrWhiteSpace(settings.FromAddress)
            || string.IsNullOrWhiteSpace(settings.ToAddress))
        {
            return false;
        }

        try
        {
            // With no SMTP user, the current Windows account's network credentials are sent, which
            // lets a relay authenticate by domain login.
            using var smtp = new SmtpClient(settings.SmtpHost, settings.SmtpPort)
            {
                EnableSsl = settings.UseSsl,
                Credentials = string.IsNullOrEmpty(settings.SmtpUser)
                    ? CredentialCache.DefaultNetworkCredentials
                    : new NetworkCredential(settings.SmtpUser, settings.SmtpPassword),
            };

            var message = new MailMessage(settings.FromAddress, settings.ToAddress)
            {
                Subject = "Nouvelle licence générée — " + client,
                Body =
                    $"Une nouvelle licence a été générée.\n\n" +
                    $"Client : {client}\n" +
                    $"Identifiant machine : {machineId}\n" +
                    $"Expiration : {expiration:dd/MM/yyyy}\n" +
                    $"Demandeur : {demandeur}\n" +
                    $"Opérateur : {operateur}\n" +
                    $"Date et heure de l'opération : {dateHeureOperation:dd/MM/yyyy HH:mm:ss}\n",
            };
            // Send is synchronous and blocks the calling thread until the server answers or the
            // SmtpClient timeout elapses.
            smtp.Send(message);
            return true;
        }
        catch
        {
            // La notification email reste facultative : sa réussite ou non n'empêche pas la génération
            // de la licence elle-même.
            return false;
        }
    }

    /// <summary>Envoie un mail (sortant, via le compte configuré pour le traitement des demandes) au
    /// client qui a posé la demande de licence, avec le fichier .lic en pièce jointe.
    /// <paramref name="erreur"/> reçoit un message lisible à l'appelant si l'envoi échoue.</summary>
    public static bool EnvoyerLicenceParEmail(ImapSettings settings, string destinataire, string cheminFichierLicence, string client, bool inclureCertificatSignature, out string? erreur)
    {
        erreur = null;
        // The licence is sent from the request-handling mailbox, so the SMTP login reuses the IMAP
        // host and user; the SMTP port still comes from its own setting.
        if (string.IsNullOrWhiteSpace(settings.ImapHost) || string.IsNullOrWhiteSpace(settings.ImapUser))
        {
            erreur = "Le compte email de traitement des demandes n'est pas configuré (voir \"E-mail traitement des demandes de licence\").";
            return false;
        }
        if (string.IsNullOrWhiteSpace(destinataire))
        {
            erreur = "Aucune adresse email destinataire.";
            return false;
        }

        try
        {
            using var smtp = new SmtpClient(settings.ImapHost, settings.SmtpPort)
            {
                EnableSsl = settings.UseSsl,
                Credentials = new NetworkCredential(settings.ImapUser, settings.ImapPassword),
            };

            // The certificate instructions are only in the body when the archive is asked for,
            // even if the archive file turns out to be missing below.
            var body = inclureCertificatSignature
                ? "Veuillez trouver ci-joint votre fichier de licence, ainsi que le certificat de sécurité CymeDor.\n\n"
                  + "Marche à suivre :\n\n"
                  + "1. Décompressez et exécutez \"INSTALLER_CERTIFICAT.bat\" (une seule fois, à la première installation sur ce poste).\n"
                  + "2. Ouvrez TelvoMex LIASSE, puis dans l'onglet Outils, cliquez sur \"Modification\" et importez le fichier de licence joint.\n\n"
                  + "Ceci est un message automatique."
                : "Veuillez trouver ci-joint votre fichier de licence.\n\n"
                  + "Importez-le depuis l'application concernée pour l'activer.\n\n"
                  + "Ceci est un message automatique.";

            using var message = new MailMessage(settings.ImapUser, destinataire)
            {
                Subject = string.IsNullOrWhiteSpace(client) ? "Votre licence TelvoMex" : "Votre licence TelvoMex — " + client,
                Body = body,
            };
            // If the licence file is missing or unreadable, the Attachment constructor throws, and
            // the catch below returns that message in erreur.
            message.Attachments.Add(new Attachment(cheminFichierLicence));
            // The archive is optional: when it is absent from disk the licence still goes out,
            // without the certificate and with no error.
            if (inclureCertificatSignature && System.IO.File.Exists(CheminArchiveCertificat))
            {
                message.Attachments.Add(new Attachment(CheminArchiveCertificat));
            }

            smtp.Send(message);
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception text is kept for the caller; the return value alone says whether
            // the send worked.
            erreur = ex.Message;
            return false;
        }
    }

    /// <summary>Envoie au client ayant fait une demande de licence un mail de contrôle portant le jeton
    /// <paramref name="jeton"/>, auquel il doit répondre pour confirmer son adresse.</summary>
    public static bool EnvoyerMailControle(ImapSettings settings, string destinataire, string jeton, out string? erreur)
    {
        erreur = null;
        if (string.IsNullOrWhiteSpace(settings.ImapHost) || string.IsNullOrWhiteSpace(settings.ImapUser))
        {
            erreur = "Le compte email de traitement des demandes n'est pas configuré.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(destinataire))
        {
            erreur = "Aucune adresse email destinataire.";
            return false;
        }

        try
        {
            using var smtp = new SmtpClient(settings.ImapHost, settings.SmtpPort)
            {
                EnableSsl   = settings.UseSsl,
                Credentials = new NetworkCredential(settings.ImapUser, settings.ImapPassword),
            };

            // The subject begins with ControlSubjectMarker, a space and the token, so a reply
            // ("RE: ...") still contains both and can be matched to the request.
            var message = new MailMessage(settings.ImapUser, destinataire)
            {
                Subject = ControlSubjectMarker + " " + jeton + " — Confirmez votre demande de licence",
                Body = "Merci pour votre demande de licence TelvoMex.\n\n"
                    + "Pour confirmer que cette adresse email est bien la vôtre, merci de répondre simplement "
                    + "à ce message (le contenu de la réponse n'a pas d'importance).\n\n"
                    + "Votre demande sera traitée dès réception de cette confirmation.\n\n"
                    + "Ceci est un message automatique.",
            };
            smtp.Send(message);
            return true;
        }
        catch (Exception ex)
        {
            erreur = ex.Message;
            return false;
        }
    }

}
