/*
 * Signs in a local user, or creates the first administrator when the user store is empty. Which of
 * the two modes applies is decided once in the constructor and switches the window's title, text
 * and confirmation field. Both paths end with a master key and the stored user's name and admin
 * flag, which the caller reads after ShowDialog to unlock the signing key.
 */
using System.Windows;
using GenerateurLicence.Security;

namespace GenerateurLicence.WpfUI;

/// <summary>
/// Connexion d'un utilisateur local (<see cref="UserStore"/>). Sans aucun utilisateur, la fenêtre
/// crée le premier administrateur et la clé privée de signature.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly UserStore _users;
    private readonly PrivateKeyStore _keyStore;
    private readonly bool _creation;

    /// <summary>Null until a login or the first administrator's creation succeeds.</summary>
    public byte[]? MasterKey { get; private set; }
    public bool IsAdmin { get; private set; }
    public string Username { get; private set; } = "";

    public LoginWindow(UserStore users, PrivateKeyStore keyStore)
    {
        InitializeComponent();
        _users = users;
        _keyStore = keyStore;
        // Fixed when the window is built: a user added elsewhere while it is open does not change
        // the mode.
        _creation = !users.HasAnyUser;

        if (_creation)
        {
            TxtTitreBandeau.Text = "Création du premier administrateur";
            TxtSousTitre.Text = $"Aucun utilisateur n'existe encore : créez le compte administrateur (mot de passe d'au moins {users.LongueurMinimaleMotDePasse} caractères). La clé de signature des licences sera créée en même temps.";
            PanelConfirmation.Visibility = Visibility.Visible;
            BtnValider.Content = "Créer";
        }
    }

    private void BtnValider_Click(object sender, RoutedEventArgs e)
    {
        var nom = TxtUtilisateur.Text.Trim();
        var motDePasse = PwdMotDePasse.Password;
        if (nom.Length == 0)
        {
            LblErreur.Text = "Saisissez le nom d'utilisateur.";
            return;
        }

        if (_creation)
        {
            // The minimum length is only enforced on creation; a normal login accepts whatever
            // password the store verifies.
            if (motDePasse.Length < _users.LongueurMinimaleMotDePasse)
            {
                LblErreur.Text = $"Le mot de passe doit contenir au moins {_users.LongueurMinimaleMotDePasse} caractères.";
                return;
            }
            if (motDePasse != PwdConfirmation.Password)
            {
                LblErreur.Text = "Les deux mots de passe sont différents.";
                return;
            }
            try
            {
                // The signing key is encrypted with the master key that CreateFirstAdmin returns,
                // so the admin must be created first. MasterKey is set only when both steps
                // succeed.
                var masterKey = _users.CreateFirstAdmin(nom, motDePasse);
                _keyStore.GenerateAndSave(masterKey);
                MasterKey = masterKey;
            }
            catch (Exception ex)
            {
                LblErreur.Text = "Création impossible : " + ex.Message;
                return;
            }
        }
        else
        {
            // A null return means an unknown user or a wrong password; the message does not say
            // which.
            MasterKey = _users.TryLogin(nom, motDePasse);
            if (MasterKey is null)
            {
                LblErreur.Text = "Utilisateur ou mot de passe incorrect.";
                return;
            }
        }

        // A case-insensitive lookup gives the stored spelling: typing "ADMIN" for the stored
        // "Admin" sets Username to "Admin".
        var record = _users.Users.First(u => u.Username.Equals(nom, StringComparison.OrdinalIgnoreCase));
        Username = record.Username;
        IsAdmin = record.IsAdmin;
        DialogResult = true;
    }
}
