/*
 * Edits the company, city, email and phone of one customer record in place. The record's fields
 * are overwritten only when the user saves, and the caller then saves the base. The serial number
 * and application code are shown for reference only.
 */
using System.Windows;
using GenerateurLicence.Data;

namespace GenerateurLicence.WpfUI;

/// <summary>Modifie Société, Ville, Email et Téléphone d'une fiche ; l'appelant enregistre la base.</summary>
public partial class IdentiteClientWindow : Window
{
    private readonly CustomerRecord _fiche;

    public IdentiteClientWindow(CustomerRecord fiche)
    {
        InitializeComponent();
        _fiche = fiche;
        LblFiche.Text = $"N° de série {fiche.NumeroSerie} — {fiche.ApplicationCode}";
        TxtSociete.Text = fiche.Societe;
        TxtVille.Text = fiche.Ville;
        TxtEmail.Text = fiche.Email;
        TxtTelephone.Text = fiche.Telephone;
    }

    private void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
    {
        // Each value is trimmed before it is written. Closing the window without saving leaves the
        // record untouched.
        _fiche.Societe = TxtSociete.Text.Trim();
        _fiche.Ville = TxtVille.Text.Trim();
        _fiche.Email = TxtEmail.Text.Trim();
        _fiche.Telephone = TxtTelephone.Text.Trim();
        DialogResult = true;
    }
}
