/*
 * Lets an administrator manage the local user store. Every button acts on the store at once, and
 * the grid is rebound to the store's Users list afterwards. Application and base-action rights
 * share one routine, ModifierDroits, which opens a tick-list dialog with the selected user's
 * current codes and stores the codes left ticked when the dialog returns true. The minimum
 * password length shown is always read back from the store.
 */
using System.Windows;
using GenerateurLicence.Data;
using GenerateurLicence.Security;

namespace GenerateurLicence.WpfUI;

/// <summary>
/// Gestion des utilisateurs locaux par un administrateur : ajout ou réinitialisation du mot de
/// passe (sous la clé maître de l'administrateur connecté), suppression, droits et longueur
/// minimale des mots de passe.
/// </summary>
public partial class UsersWindow : Window
{
    private readonly UserStore _store;
    /// <summary>
    /// The signed-in administrator's master key, passed to AddOrResetUser for every user added or
    /// reset.
    /// </summary>
    private readonly byte[] _masterKey;
    /// <summary>
    /// Used only to build the (code, name) pairs offered in the application rights dialog.
    /// </summary>
    private readonly List<ApplicationDefinition> _applications;

    public UsersWindow(UserStore store, byte[] masterKey, List<ApplicationDefinition> applications)
    {
        InitializeComponent();
        _store = store;
        _masterKey = masterKey;
        _applications = applications;
        TxtLongueurMinimale.Text = store.LongueurMinimaleMotDePasse.ToString();
        RafraichirGrille();
    }

    private void RafraichirGrille()
    {
        Grid.ItemsSource = null;
        // Rebound after setting it to null so the grid shows users the store has added or removed
        // since the last binding.
        Grid.ItemsSource = _store.Users;
    }

    private void Informer(string message) =>
        MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Information);

    private void BtnAjouter_Click(object sender, RoutedEventArgs e)
    {
        var nom = TxtUtilisateur.Text.Trim();
        if (nom.Length == 0)
        {
            Informer("Saisissez le nom de l'utilisateur.");
            return;
        }
        // The match check runs before the length check, so two different short passwords report
        // the mismatch first.
        if (PwdMotDePasse.Password != PwdConfirmation.Password)
        {
            Informer("Les deux mots de passe sont différents.");
            return;
        }
        if (PwdMotDePasse.Password.Length < _store.LongueurMinimaleMotDePasse)
        {
            Informer($"Le mot de passe doit contenir au moins {_store.LongueurMinimaleMotDePasse} caractères.");
            return;
        }

        // Called with the name as typed; the form is cleared and the grid refreshed only after
        // this call returns.
        _store.AddOrResetUser(_masterKey, nom, PwdMotDePasse.Password, ChkAdmin.IsChecked == true);
        TxtUtilisateur.Text = "";
        PwdMotDePasse.Password = "";
        PwdConfirmation.Password = "";
        ChkAdmin.IsChecked = false;
        RafraichirGrille();
    }

    private void BtnSupprimer_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not UserRecord user)
        {
            Informer("Sélectionnez un utilisateur.");
            return;
        }
        if (MessageBox.Show(this, $"Supprimer l'utilisateur « {user.Username} » ?", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // RemoveUser can refuse with an InvalidOperationException; its message is shown as a
            // warning. Other exceptions are not caught here.
            _store.RemoveUser(user.Username);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs both after a removal and after a refusal.
        RafraichirGrille();
    }

    private void BtnLongueur_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(TxtLongueurMinimale.Text.Trim(), out var longueur))
        {
            Informer("La longueur minimale doit être un nombre.");
            return;
        }
        // The box is refilled from the store rather than from the typed text, so it shows the
        // value the store kept.
        _store.SetLongueurMinimaleMotDePasse(longueur);
        TxtLongueurMinimale.Text = _store.LongueurMinimaleMotDePasse.ToString();
    }

    /// <summary>
    /// The store's read and write methods for applications are passed as delegates to the shared
    /// rights routine.
    /// </summary>
    private void BtnApplications_Click(object sender, RoutedEventArgs e) =>
        ModifierDroits("Applications", "Applications pour lesquelles cet utilisateur peut générer une licence",
            "Aucune application n'est définie.", _applications.Select(a => (a.Code, a.Nom)).ToArray(),
            _store.GetApplicationsAutorisees, _store.SetApplicationsAutorisees);

    /// <summary>
    /// Same routine as for applications, with BaseTraitements.Tous as the choices and the store's
    /// base-action rights methods.
    /// </summary>
    private void BtnTraitements_Click(object sender, RoutedEventArgs e) =>
        ModifierDroits("Traitements", "Traitements de la base clients que cet utilisateur peut effectuer",
            "Aucun traitement n'est défini.", BaseTraitements.Tous,
            _store.GetTraitementsBaseAutorises, _store.SetTraitementsBaseAutorises);

    /// <summary>Coche les droits de l'utilisateur sélectionné et les enregistre sur Enregistrer.</summary>
    private void ModifierDroits(string titre, string sousTitre, string texteSiVide, (string Code, string Texte)[] items,
        Func<string, List<string>> lire, Action<string, List<string>> enregistrer)
    {
        // Both delegates are keyed by the selected user's name, so a row must be highlighted
        // first.
        if (Grid.SelectedItem is not UserRecord user)
        {
            Informer("Sélectionnez un utilisateur.");
            return;
        }
        var win = new UserRightsWindow(titre + " de " + user.Username, sousTitre + " (un administrateur a accès à tout).",
            texteSiVide, items, lire(user.Username)) { Owner = this };
        // The codes still ticked replace the user's list only on a true dialog result; cancelling
        // keeps the old rights.
        if (win.ShowDialog() == true)
            enregistrer(user.Username, win.CodesSelectionnes);
    }
}
