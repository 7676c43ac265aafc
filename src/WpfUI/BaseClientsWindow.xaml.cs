/*
 * Shows the shared customer base in a grid and runs bulk actions on the ticked records. Each
 * action is one button built from the (code, label) pairs the caller passes in, so a user only
 * sees the actions granted to them. The records are loaded once when the window opens and kept in
 * one list; every action changes that list and then saves it whole through the store. The "new
 * licence" button instead returns the highlighted row to the caller and closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using GenerateurLicence.Data;

namespace GenerateurLicence.WpfUI;

/// <summary>
/// Consultation de la base clients partagée, traitements groupés sur les fiches cochées (ceux que
/// l'appelant accorde) et choix d'une fiche pour pré-remplir une nouvelle licence.
/// </summary>
public partial class BaseClientsWindow : Window
{
    private readonly CustomerBaseStore _store;
    private readonly VerifiedEmailsStore _verifiedEmailsStore;
    /// <summary>
    /// Starts empty so a click before loading has finished finds no ticked record instead of
    /// hitting null.
    /// </summary>
    private List<CustomerRecord> _records = new();

    /// <summary>La fiche choisie par « Nouvelle licence » ; null sinon.</summary>
    public CustomerRecord? SelectedForNewLicense { get; private set; }

    public BaseClientsWindow(CustomerBaseStore store, VerifiedEmailsStore verifiedEmailsStore, (string Code, string Libelle)[] traitements)
    {
        InitializeComponent();
        _store = store;
        _verifiedEmailsStore = verifiedEmailsStore;

        // The code is kept in Tag, and Traitement_Click switches on it. A code that matches none
        // of the three cases only refreshes the grid.
        foreach (var (code, libelle) in traitements)
        {
            var bouton = new Button { Content = libelle, Tag = code, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
            bouton.Click += Traitement_Click;
            PanelTraitements.Children.Add(bouton);
        }

        Loaded += async (s, e) =>
        {
            _records = await _store.LoadOrCreateAsync();
            RafraichirGrille();
        };
    }

    private void RafraichirGrille()
    {
        // A List raises no change notifications, so the grid is unbound and bound again to show
        // removals and edits made in place.
        Grid.ItemsSource = null;
        Grid.ItemsSource = _records;
        LblCount.Text = $"{_records.Count} fiche(s)";
    }

    private async void Traitement_Click(object sender, RoutedEventArgs e)
    {
        // A snapshot of the ticked records taken before any change. The counts in the messages and
        // the per-record actions use it.
        var cochees = _records.Where(r => r.IsSelectedForTraitement).ToList();
        if (cochees.Count == 0)
        {
            MessageBox.Show(this, "Aucune fiche cochée.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            switch ((string)((Button)sender).Tag)
            {
                case BaseTraitements.Supprimer:
                    if (MessageBox.Show(this, $"Supprimer définitivement {cochees.Count} fiche(s) de la base ?", Title,
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;
                    // The list is saved whole after removal, so the store receives every remaining
                    // record and not just the changes.
                    _records.RemoveAll(r => r.IsSelectedForTraitement);
                    await _store.SaveRecordsAsync(_records);
                    break;

                case BaseTraitements.MarquerEmailConfiance:
                    int ajoutees = 0;
                    // Blank addresses are skipped and duplicates are merged case-insensitively.
                    // Only calls that return true are counted: three ticked records with two
                    // distinct addresses, one of them already trusted, report 1.
                    foreach (var email in cochees.Select(r => r.Email.Trim()).Where(m => m.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                        if (await _verifiedEmailsStore.MarquerVerifieeAsync(email))
                            ajoutees++;
                    MessageBox.Show(this, $"{ajoutees} adresse(s) ajoutée(s) aux adresses de confiance.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    break;

                case BaseTraitements.ModifierIdentiteClient:
                    if (cochees.Count != 1)
                    {
                        MessageBox.Show(this, "Cochez une seule fiche à modifier.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // The dialog writes the trimmed fields straight onto the record in _records,
                    // so saving the whole list stores the edit. On cancel nothing is written or
                    // saved.
                    var edition = new IdentiteClientWindow(cochees[0]) { Owner = this };
                    if (edition.ShowDialog() != true)
                        return;
                    await _store.SaveRecordsAsync(_records);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Store failures from any action end up here. The grid is still refreshed below so it
            // matches the in-memory list.
            MessageBox.Show(this, "Enregistrement impossible : " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Not reached after the early returns (nothing ticked, refused confirmation, wrong count,
        // cancelled edit), where the list has not changed.
        RafraichirGrille();
    }

    private void BtnNouvelleLicence_Click(object sender, RoutedEventArgs e)
    {
        // Uses the highlighted row, not the check boxes, so a record can be chosen without ticking
        // it.
        if (Grid.SelectedItem is not CustomerRecord fiche)
        {
            MessageBox.Show(this, "Sélectionnez une fiche.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedForNewLicense = fiche;
        DialogResult = true;
    }
}
