/*
 * Loads the notification SMTP settings into the form when the window opens and writes them back as
 * one new EmailSettings object on save. The dialog closes with a true result only after the store
 * has accepted the save.
 */
using System.Windows;
using GenerateurLicence.Data;

namespace GenerateurLicence.WpfUI;

/// <summary>Paramètres SMTP de l'email de notification envoyé à chaque licence générée.</summary>
public partial class EmailSettingsWindow : Window
{
    private readonly EmailSettingsStore _store;

    public EmailSettingsWindow(EmailSettingsStore store)
    {
        InitializeComponent();
        _store = store;
        Loaded += async (s, e) =>
        {
            var settings = await _store.LoadAsync();
            TxtSmtpHost.Text = settings.SmtpHost;
            TxtSmtpPort.Text = settings.SmtpPort.ToString();
            ChkUseSsl.IsChecked = settings.UseSsl;
            TxtSmtpUser.Text = settings.SmtpUser;
            PwdSmtpPassword.Password = settings.SmtpPassword;
            TxtFromAddress.Text = settings.FromAddress;
            TxtToAddress.Text = settings.ToAddress;
            // Saving is only possible once the stored settings are shown, so defaults never
            // overwrite them by accident.
            BtnEnregistrer.IsEnabled = true;
        };
    }

    private async void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
    {
        // Only checks that the port parses as an integer. Otherwise a warning is shown, nothing is
        // saved and the window stays open.
        if (!int.TryParse(TxtSmtpPort.Text.Trim(), out var port))
        {
            MessageBox.Show(this, "Le port SMTP doit être un nombre.", "Paramètres email", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Text fields are trimmed, but the password is kept exactly as typed, including any
        // leading or trailing spaces.
        var settings = new EmailSettings
        {
            SmtpHost = TxtSmtpHost.Text.Trim(),
            SmtpPort = port,
            UseSsl = ChkUseSsl.IsChecked == true,
            SmtpUser = TxtSmtpUser.Text.Trim(),
            SmtpPassword = PwdSmtpPassword.Password,
            FromAddress = TxtFromAddress.Text.Trim(),
            ToAddress = TxtToAddress.Text.Trim(),
        };
        try
        {
            await _store.SaveAsync(settings);
            // Reached only when SaveAsync completed, so a failed save leaves the window open with
            // the entered values.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Enregistrement impossible : " + ex.Message, "Paramètres email", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
