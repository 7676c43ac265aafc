/*
 * Shows a dialog of checkable items built from code/text pairs and pre-checks each item whose code
 * appears among the currently authorised codes. Enregistrer stores the checked codes in
 * CodesSelectionnes and closes with DialogResult true; Annuler closes with false and leaves the
 * property unset.
 */
using System.Windows;

namespace GenerateurLicence.WpfUI;

/// <summary>
/// Fenêtre WPF pour cocher les rôles ou les applications autorisés d'un utilisateur.
/// </summary>
public partial class UserRightsWindow : Window
{
    public List<string> CodesSelectionnes { get; private set; }

    /// <param name="items">Liste des éléments (Code = valeur et Texte = affichage).</param>
    /// <param name="autorisesActuels">Les codes déjà autorisés.</param>
    public UserRightsWindow(string titre, string sousTitre, string texteSiVide,
                            (string Code, string Texte)[] items, List<string> autorisesActuels)
    {
        InitializeComponent();
        Title = titre;
        TxtTitreBandeau.Text = titre;
        TxtSousTitre.Text = sousTitre;

        // With no items, only the empty-list text is shown and ListItems gets no source, so
        // Enregistrer then returns an empty list.
        if (items.Length == 0)
        {
            TxtVide.Text = texteSiVide;
            TxtVide.Visibility = Visibility.Visible;
            return;
        }

        // Matching ignores case: an authorised "app1" checks item "APP1", and the saved value uses
        // the item's own spelling.
        var source = items.Select(item => new CheckableItem
        {
            Code = item.Code,
            Texte = item.Texte,
            IsChecked = autorisesActuels.Any(c =>
                c.Equals(item.Code, StringComparison.OrdinalIgnoreCase))
        }).ToList();

        ListItems.ItemsSource = source;
    }

    private void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
    {
        // The cast fails when ListItems has no source, so `?? []` gives an empty list.
        CodesSelectionnes = (ListItems.ItemsSource as IEnumerable<CheckableItem>)
                           ?.Where(i => i.IsChecked)
                            .Select(i => i.Code)
                            .ToList() ?? [];
        DialogResult = true;
    }

    private void BtnAnnuler_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
