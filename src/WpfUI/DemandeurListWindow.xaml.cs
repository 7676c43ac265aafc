/*
 * Edits the list of requester names. Every add or remove builds a new list and saves it through
 * the store before the window shows it.
 */
using System.Windows;
using GenerateurLicence.Data;

namespace GenerateurLicence.WpfUI;

/// <summary>Liste des demandeurs (techniciens) proposés à la génération ; chaque changement est enregistré.</summary>
public partial class DemandeurListWindow : Window
{
    private readonly DemandeurListStore _store;
    /// <summary>
    /// Replaced by the loaded list on Loaded; until then, additions are built on this empty list.
    /// </summary>
    private List<string> _demandeurs = new();

    public DemandeurListWindow(DemandeurListStore store)
    {
        InitializeComponent();
        _store = store;
        Loaded += async (s, e) =>
        {
            _demandeurs = await _store.LoadAsync();
            ListDemandeurs.ItemsSource = _demandeurs;
        };
    }

    /// <summary>
    /// The field and the binding are updated only after the save succeeds, so after a failure the
    /// list still shows the last saved state.
    /// </summary>
    private async Task EnregistrerAsync(List<string> demandeurs)
    {
        try
        {
            await _store.SaveAsync(demandeurs);
            _demandeurs = demandeurs;
            ListDemandeurs.ItemsSource = _demandeurs;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Enregistrement impossible : " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnAjouter_Click(object sender, RoutedEventArgs e)
    {
        var nom = TxtDemandeur.Text.Trim();
        if (nom.Length == 0)
        {
            MessageBox.Show(this, "Saisissez le nom du demandeur.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The duplicate check ignores case, so "Dupont" is refused when "DUPONT" is already
        // listed.
        if (_demandeurs.Any(d => d.Equals(nom, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Ce demandeur existe déjà.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        TxtDemandeur.Text = "";
        // A new list is built rather than appending to _demandeurs, which stays as it was if the
        // save throws.
        await EnregistrerAsync(_demandeurs.Append(nom).ToList());
    }

    private async void BtnSupprimer_Click(object sender, RoutedEventArgs e)
    {
        if (ListDemandeurs.SelectedItem is not string nom)
        {
            MessageBox.Show(this, "Sélectionnez un demandeur.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Removal uses exact ordinal equality and drops every entry equal to the selected name.
        await EnregistrerAsync(_demandeurs.Where(d => d != nom).ToList());
    }
}
