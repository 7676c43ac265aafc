using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GenerateurLicence.Data;
using GenerateurLicence.Forms;
using GenerateurLicence.Licensing;

namespace GenerateurLicence.WpfUI;

/// <summary>
/// Une option affichée (code, nom, catégorie, valeurs possibles, et si elle demande une valeur).
/// </summary>
public class OptionRow
{
    /// <summary>
    /// OptionRow holds display data only; every string defaults to empty, so bindings never see
    /// null.
    /// </summary>
    public string Code { get; set; } = "";
    public string Nom { get; set; } = "";
    public string NomCourt { get; set; } = "";
    public string Categorie { get; set; } = "";
    public string Valeurs { get; set; } = "";
    public bool RequiresValue { get; set; }
}

/// <summary>
/// Fenêtre WPF listant les demandes reçues par email en attente de traitement (les licences
/// n'ont pas encore été générées). L'opérateur sélectionne les lignes à traiter, ajuste les
/// options de chaque demande, choisit la date d'expiration/le délai (défaut : +1 an, délai
/// à 8 secondes).
/// </summary>
public partial class PendingRequestsWindow : Window
{
    private readonly List<PendingLicenseRequest> _requests;
    private readonly Func<Task<List<PendingLicenseRequest>>>? _verifierMaintenant;
    private readonly ApplicationDefinition? _appSelectionnee;

    /// <summary>Les lignes sélectionnées par l'opérateur, ou <c>null</c> si Traiter n'a pas été validé.</summary>
    public List<PendingLicenseRequest>? SelectionsATraiter { get; private set; }
    public DateOnly ExpirationChoisie { get; private set; }
    public int DelaiSecondes { get; private set; }
    /// <summary>Vrai si l'opérateur a ignoré (supprimé) des demandes plutôt que de les traiter.</summary>
    public bool SelectionIgnoree { get; private set; }

    private Win32WindowWrapper Owner32 => new(this);

    /// <param name="verifierMaintenant">
    /// Optionnel : si fourni, affiche un bouton « Vérifier les emails maintenant » qui relance
    /// un cycle de vérification sans attendre le prochain passage programmé. Renvoie la liste
    /// des nouvelles demandes, ajoutées à la liste.
    /// </param>
    public PendingRequestsWindow(List<PendingLicenseRequest> requests, List<ApplicationDefinition> applications,
        Func<Task<List<PendingLicenseRequest>>>? verifierMaintenant = null)
    {
        InitializeComponent();
        _requests = requests;
        // Only the first application is kept; with an empty list it is null, and both Options and
        // Traiter then refuse to proceed with an error.
        _appSelectionnee = applications.FirstOrDefault();
        _verifierMaintenant = verifierMaintenant;

        // Default expiry is one year from today; ValiderTraitement falls back to the same value if
        // the picker is cleared.
        DpExpiry.SelectedDate = DateTime.Today.AddYears(1);
        // The check button is hidden when no callback is given, so VerifierMaintenantAsync's null
        // guard only matters if it is called another way.
        BtnVerifierMaintenant.Visibility = _verifierMaintenant is not null ? Visibility.Visible : Visibility.Collapsed;
        RafraichirGrille();
    }

    private void RafraichirGrille()
    {
        // Recharge la source (et pas seulement Refresh()) : des entrées peuvent avoir été
        // ajoutées (« Vérifier les emails maintenant ») ou supprimées (« Ignorer ») depuis
        // l'ouverture.
        Grid.ItemsSource = null;
        Grid.ItemsSource = _requests;

        // Both action buttons are disabled on an empty list, which also covers the list emptied by
        // Ignorer.
        var aTraiter = _requests.Count > 0;
        BtnTraiter.IsEnabled = aTraiter;
        BtnIgnorer.IsEnabled = aTraiter;

        if (_requests.Count == 0)
        {
            LblCount.Text = "Aucune demande en attente.";
            return;
        }

        // Unconfirmed rows are counted separately because Traiter refuses them; the label warns
        // before the operator selects them.
        var enAttenteEmail = _requests.Count(d => !d.EmailConfirme);
        LblCount.Text = $"{_requests.Count} demande(s) en attente"
                        + (enAttenteEmail > 0 ? $" — {enAttenteEmail} en attente de confirmation d'email." : ".");
    }

    /// <summary>
    /// async void is required by the Click signature; exceptions from the callback are caught
    /// inside VerifierMaintenantAsync so none escape here.
    /// </summary>
    private async void BtnVerifierMaintenant_Click(object sender, RoutedEventArgs e)
    {
        await VerifierMaintenantAsync();
    }

    private async Task VerifierMaintenantAsync()
    {
        if (_verifierMaintenant is null)
        {
            return;
        }

        // The button is disabled during the await so a second click cannot start an overlapping
        // check and add the same results twice.
        BtnVerifierMaintenant.IsEnabled = false;
        // The label is restored from this literal, which must match the Content set in the XAML.
        var texteOriginal = "Vérifier les emails maintenant";
        BtnVerifierMaintenant.Content = "Vérification en cours...";
        try
        {
            List<PendingLicenseRequest> ajoutes;
            try
            {
                ajoutes = await _verifierMaintenant();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Échec de la vérification :" + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Vérification des emails", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning inside try still runs finally, so the button is re-enabled after a
                // failure or an empty result.
                return;
            }

            if (ajoutes.Count == 0)
            {
                MessageBox.Show(this, "Aucune nouvelle demande trouvée dans la boîte.", "Vérification des emails", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // New requests go into the shared list the caller passed in, so the caller sees them
            // too.
            _requests.AddRange(ajoutes);
            RafraichirGrille();
            MessageBox.Show(this, $"{ajoutes.Count} nouvelle(s) demande(s) trouvée(s) et ajoutée(s) à la liste.", "Vérification des emails",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            BtnVerifierMaintenant.IsEnabled = true;
            BtnVerifierMaintenant.Content = texteOriginal;
        }
    }

    private void BtnOptions_Click(object sender, RoutedEventArgs e)
    {
        // Le DataContext du Button est la ligne (PendingLicenseRequest) de la grille.
        if (sender is not FrameworkElement { DataContext: PendingLicenseRequest ligne })
        {
            return;
        }

        if (_appSelectionnee is null)
        {
            MessageBox.Show(this, "Cette application n'est pas (ou plus) enregistrée dans le générateur : impossible de déterminer les options disponibles.",
                "Application inconnue", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The current choices are copied into a new list; OptionsChoisies itself is only changed
        // after the form returns OK.
        var actuelles = ligne.OptionsChoisies
            .Select(kv => new OptionSelectionnee(kv.Key, kv.Value))
            .ToList();

        using var form = new OptionsSelectionForm(_appSelectionnee, actuelles);
        // Cancel or a null result leaves the row's options untouched.
        if (form.ShowDialog(Owner32) != System.Windows.Forms.DialogResult.OK || form.OptionsSelectionnees is null)
        {
            return;
        }

        // Clear then refill replaces the selection completely, so options removed in the form
        // disappear from the row.
        ligne.OptionsChoisies.Clear();
        foreach (var opt in form.OptionsSelectionnees)
        {
            ligne.OptionsChoisies[opt.Code] = opt.Value;
        }

        // La grille est en lecture seule : un simple rafraîchissement suffit pour relire
        // OptionsChoisies.
        Grid.Items.Refresh();
    }

    private void TxtDelai_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only typed digits are blocked here; pasted text bypasses PreviewTextInput, and later
        // parsing handles anything invalid.
        e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
    }

    private List<PendingLicenseRequest> LignesSelectionnees()
    {
        // Cast assumes every grid item is a PendingLicenseRequest, which holds because ItemsSource
        // is always _requests.
        return Grid.SelectedItems.Cast<PendingLicenseRequest>().ToList();
    }

    private void BtnTraiter_Click(object sender, RoutedEventArgs e)
    {
        ValiderTraitement();
    }

    private void ValiderTraitement()
    {
        var selection = LignesSelectionnees();
        if (selection.Count == 0)
        {
            MessageBox.Show(this, "Sélectionnez au moins une ligne (Ctrl/Shift + clic).", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_appSelectionnee is null)
        {
            MessageBox.Show(this, "Cette application n'est pas (ou plus) enregistrée dans le générateur : impossible de déterminer les options disponibles. Enregistrez-la dans la gestion des applications avant de traiter ces demandes.",
                "Application inconnue", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Une demande qui n'a pas encore confirmé son email n'est pas traitée : on le signale
        // plutôt que de la retirer en silence.
        var nonConfirmees = selection.Where(l => !l.EmailConfirme).ToList();
        if (nonConfirmees.Count > 0)
        {
            MessageBox.Show(this, $"{nonConfirmees.Count} ligne(s) sélectionnée(s) attendent encore la confirmation de leur adresse email (réponse au mail de contrôle) et ne peuvent pas être traitées.\n\n"
                                  + "Désélectionnez-les, ou attendez leur confirmation (voir \"Vérifier les emails maintenant\").",
                "Email non confirmé", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Rows without any email stay in SelectionsATraiter; only a warning is shown, and skipping
        // them is left to the caller.
        var sansEmail = selection.Where(l => string.IsNullOrWhiteSpace(l.ClientEmail) && string.IsNullOrWhiteSpace(l.RequesterEmail)).ToList();
        if (sansEmail.Count > 0)
        {
            MessageBox.Show(this, $"{sansEmail.Count} ligne(s) sélectionnée(s) n'ont aucune adresse email connue, elles seront ignorées.",
                "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Une licence sans aucune option est signalée avant de partir (alerte douce : l'opérateur
        // peut quand même valider pour générer une licence minimale).
        var sansOption = selection.Where(l => l.OptionsChoisies.Count == 0).ToList();
        if (sansOption.Count > 0)
        {
            var choix = MessageBox.Show(this, $"{sansOption.Count} ligne(s) sélectionnée(s) n'ont aucune option choisie (licence sans option). Continuer quand même ?",
                "Aucune option", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (choix != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // SelectionsATraiter is set only after every check has passed, so it stays null when the
        // operator backs out.
        SelectionsATraiter = selection;
        if (DpExpiry.SelectedDate is not {} expiry)
        {
            expiry = DateTime.Today.AddYears(1);
        }
        // Only the date part is kept; the time of day from DateTime.Today is dropped.
        ExpirationChoisie = DateOnly.FromDateTime(expiry);

        // Vide ou invalide : 8 s par défaut.
        DelaiSecondes = int.TryParse(TxtDelai.Text, out var delai) ? delai : 8;

        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void BtnIgnorer_Click(object sender, RoutedEventArgs e)
    {
        IgnorerSelection();
    }

    private void IgnorerSelection()
    {
        var selection = LignesSelectionnees();
        if (selection.Count == 0)
        {
            MessageBox.Show(this, "Sélectionnez au moins une ligne.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this, $"Retirer définitivement {selection.Count} demande(s) de la liste, sans générer de licence ?",
                "Confirmer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        foreach (var ligne in selection)
        {
            // Removing from the shared list changes the caller's data too; the caller sees this
            // through SelectionIgnoree.
            _requests.Remove(ligne);
        }

        // Ignorer also returns true, so callers must check SelectionIgnoree or SelectionsATraiter
        // to tell it apart from Traiter.
        SelectionsATraiter = null;
        SelectionIgnoree = true;
        DialogResult = true; // ferme la fenêtre
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
