/*
 * Signs in to the remote licence account with an email, a password and an optional identifier. The
 * outcome is exposed through properties the caller reads after ShowDialog. An exception from the
 * server call and a null result are reported as two different errors. On success the credentials
 * are either stored for next time or the stored ones are erased, depending on the check box.
 */
using System.Windows;
using GenerateurLicence.Licensing;

namespace GenerateurLicence.WpfUI;

/// <summary>
/// Connexion manuelle au compte GLLF (voir <see cref="LicenceGate"/>) : email, mot de passe et
/// identifiant personnel facultatif.
/// </summary>
public partial class LicenceLoginWindow : Window
{
    /// <summary>
    /// Each window has its own client, always pointing at LicenceClient.UrlServeur.
    /// </summary>
    private readonly LicenceClient _client = new(LicenceClient.UrlServeur);

    /// <summary>Null until the server has accepted the credentials.</summary>
    public ResultatConnexion? Resultat { get; private set; }
    public string NomAffiche { get; private set; } = "";
    public string EmailUtilise { get; private set; } = "";
    public string MotDePasseUtilise { get; private set; } = "";
    public string IdentifiantUtilise { get; private set; } = "";

    /// <param name="email">Email mémorisé, pré-rempli ; null s'il n'y en a pas.</param>
    public LicenceLoginWindow(string? email)
    {
        InitializeComponent();
        TxtEmail.Text = email ?? "";
        // Credentials that were remembered stay remembered unless the box is unticked.
        ChkMemoriser.IsChecked = email is not null;
        // Focus goes to the first field still to fill: the email when none is remembered,
        // otherwise the password.
        Loaded += (s, e) => { if (email is null) TxtEmail.Focus(); else PwdMotDePasse.Focus(); };
    }

    /// <summary>
    /// Lets the caller show a reason, such as a failed automatic reconnection, before the user
    /// types anything.
    /// </summary>
    public void AfficherErreurInitiale(string message) => LblErreur.Text = message;

    private async void BtnConnexion_Click(object sender, RoutedEventArgs e)
    {
        var email = TxtEmail.Text.Trim();
        var motDePasse = PwdMotDePasse.Password;
        var identifiant = TxtIdentifiant.Text.Trim();
        // The identifier is optional; only the email and the password are required.
        if (email.Length == 0 || motDePasse.Length == 0)
        {
            LblErreur.Text = "Saisissez l'email et le mot de passe.";
            return;
        }

        // The button is disabled during the server call so a second click cannot start another
        // attempt. The finally block re-enables it on every path.
        BtnConnexion.IsEnabled = false;
        LblErreur.Text = "Connexion en cours...";
        try
        {
            // An empty identifier is sent as null rather than as "".
            Resultat = await _client.ConnexionAsync(email, motDePasse, identifiant.Length > 0 ? identifiant : null);
        }
        catch (Exception ex)
        {
            LblErreur.Text = "Le serveur de licences est injoignable : " + ex.Message;
            return;
        }
        finally
        {
            BtnConnexion.IsEnabled = true;
        }

        // A null result means the server answered and refused the credentials, unlike the
        // unreachable-server case caught above.
        if (Resultat is null)
        {
            LblErreur.Text = "Connexion refusée : email, mot de passe ou identifiant incorrect.";
            return;
        }

        EmailUtilise = email;
        MotDePasseUtilise = motDePasse;
        IdentifiantUtilise = identifiant;
        NomAffiche = identifiant.Length > 0 ? identifiant : email;

        // Unticking the box erases any stored credentials, so the next start has none to fill in.
        if (ChkMemoriser.IsChecked == true)
        {
            var settings = new LicenceSettings();
            settings.Definir(email, motDePasse, identifiant);
            settings.Save();
        }
        else
        {
            LicenceSettings.Clear();
        }
        DialogResult = true;
    }
}
