/*
 * Loads the mailbox settings into the form when the window opens and saves them as one new
 * ImapSettings object. Four numeric fields are parsed together, and the dialog closes with a true
 * result only after the store has accepted the save.
 */
using System.Windows;
using GenerateurLicence.Data;

namespace GenerateurLicence.WpfUI;

/// <summary>Compte email qui reçoit les demandes de licence et envoie licences et mails de contrôle.</summary>
public partial class ImapSettingsWindow : Window
{
    private readonly ImapSettingsStore _store;

    public ImapSettingsWindow(ImapSettingsStore store)
    {
        InitializeComponent();
        _store = store;
        Loaded += async (s, e) =>
        {
            var settings = await _store.LoadAsync();
            TxtImapHost.Text = settings.ImapHost;
            TxtImapPort.Text = settings.ImapPort.ToString();
            TxtSmtpPort.Text = settings.SmtpPort.ToString();
            ChkUseSsl.IsChecked = settings.UseSsl;
            TxtImapUser.Text = settings.ImapUser;
            PwdImapPassword.Password = settings.ImapPassword;
            TxtPollInterval.Text = settings.PollIntervalMinutes.ToString();
            TxtDelaiExpiration.Text = settings.DelaiExpirationJoursNonConfirme.ToString();
            // Saving is enabled only once the stored values are displayed, so the form's blank
            // defaults cannot be saved over them.
            BtnEnregistrer.IsEnabled = true;
        };
    }

    private async void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
    {
        // The four checks are chained with ||, so one unparsable field, for example "15 min" as
        // the polling interval, blocks the save with a single message. No range is checked here.
        if (!int.TryParse(TxtImapPort.Text.Trim(), out var imapPort)
            || !int.TryParse(TxtSmtpPort.Text.Trim(), out var smtpPort)
            || !int.TryParse(TxtPollInterval.Text.Trim(), out var pollInterval)
            || !int.TryParse(TxtDelaiExpiration.Text.Trim(), out var delaiExpiration))
        {
            MessageBox.Show(this, "Les ports, la relève et le délai d'expiration doivent être des nombres.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Text fields are trimmed and the password is kept as typed. The SSL check box gives one
        // flag for both the IMAP and SMTP ports.
        var settings = new ImapSettings
        {
            ImapHost = TxtImapHost.Text.Trim(),
            ImapPort = imapPort,
            SmtpPort = smtpPort,
            UseSsl = ChkUseSsl.IsChecked == true,
            ImapUser = TxtImapUser.Text.Trim(),
            ImapPassword = PwdImapPassword.Password,
            PollIntervalMinutes = pollInterval,
            DelaiExpirationJoursNonConfirme = delaiExpiration,
        };
        try
        {
            await _store.SaveAsync(settings);
            // Closes the dialog only after a successful save; on an exception the entered values
            // remain for correction.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Enregistrement impossible : " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
