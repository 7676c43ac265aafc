/*
 * Lists the trusted email addresses, adds one typed address, and removes the selected rows. After
 * each change the list is reloaded from the store, so the grid shows what was stored rather than
 * what was typed.
 */
using System.Windows;
using System.IO;
using GenerateurLicence.Data;

namespace GenerateurLicence.WpfUI;

/// <summary>Adresses email vérifiées : ajout manuel et suppression.</summary>
public partial class VerifiedEmailsWindow : Window
{
    private readonly VerifiedEmailsStore _store;
    private List<VerifiedEmail> _emails = new();

    public VerifiedEmailsWindow(VerifiedEmailsStore store)
    {
        InitializeComponent();
        _store = store;
        // The load runs after the window appears; RechargerAsync reports unreadable data itself.
        Loaded += async (s, e) => await RechargerAsync();
    }

    private async Task RechargerAsync()
    {
        // Only InvalidDataException is caught. In that case the grid keeps its previous list,
        // which is empty on the first load.
        try { _emails = await _store.LoadAsync(); }
        catch (InvalidDataException ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        Grid.ItemsSource = _emails;
    }

    private async void BtnAjouter_Click(object sender, RoutedEventArgs e)
    {
        var email = TxtEmail.Text.Trim();
        if (email.Length == 0)
        {
            MessageBox.Show(this, "Saisissez une adresse email.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // A false result means the address is already listed, so nothing is written and the
            // typed text stays.
            if (!await _store.MarquerVerifieeAsync(email))
            {
                MessageBox.Show(this, "Cette adresse est déjà vérifiée.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Enregistrement impossible : " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The text box is cleared only after a new address has been stored.
        TxtEmail.Text = "";
        await RechargerAsync();
    }

    private async void BtnSupprimer_Click(object sender, RoutedEventArgs e)
    {
        // Several rows can be removed in one save, so every selected row is collected.
        var selection = Grid.SelectedItems.Cast<VerifiedEmail>().ToList();
        if (selection.Count == 0)
        {
            MessageBox.Show(this, "Sélectionnez au moins une adresse.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // The store receives the whole loaded list minus the selected entries, replacing what
            // it held.
            await _store.SaveAsync(_emails.Except(selection).ToList());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Enregistrement impossible : " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Reloaded after a failure too, so the grid shows what the store actually holds.
        await RechargerAsync();
    }
}
