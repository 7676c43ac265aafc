/*
 * Checks an operator-entered machine identifier and uninstall code against the shared list of
 * customer records, marks the matching record as confirmed and saves the whole list through the
 * store. The matching record is edited in place in the caller's list, so the flag stays set in
 * memory even when the save fails.
 */
using System.Windows;
using GenerateurLicence.Data;

namespace GenerateurLicence.WpfUI;

/// <summary>
/// Confirme la désinstallation d'une licence : le code donné par le client doit être le
/// <see cref="CustomerRecord.CodeDesinstallation"/> d'une fiche de ce poste.
/// </summary>
public partial class VerifierDesinstallationWindow : Window
{
    private readonly List<CustomerRecord> _records;
    private readonly CustomerBaseStore _store;

    public VerifierDesinstallationWindow(List<CustomerRecord> records, CustomerBaseStore store)
    {
        InitializeComponent();
        _records = records;
        _store = store;
    }

    private async void BtnVerifier_Click(object sender, RoutedEventArgs e)
    {
        var machineId = TxtMachineId.Text.Trim();
        var code = TxtCode.Text.Trim();
        // The label starts red for every outcome; only a successful save switches it to the
        // success brush at the end.
        LblResultat.Foreground = ThemeWpf.ErrorBrush;
        if (machineId.Length == 0 || code.Length == 0)
        {
            LblResultat.Text = "Saisissez l'identifiant machine et le code de désinstallation.";
            return;
        }

        var fiches = _records.Where(r => r.NumeroSerie.Equals(machineId, StringComparison.OrdinalIgnoreCase)).ToList();
        if (fiches.Count == 0)
        {
            LblResultat.Text = "Aucune fiche de la base ne porte cet identifiant machine.";
            return;
        }

        // Several records can share one machine identifier, so the code chooses among them: the
        // stored code is trimmed, case is ignored, and the first match wins.
        var fiche = fiches.FirstOrDefault(r => r.CodeDesinstallation.Trim().Equals(code, StringComparison.OrdinalIgnoreCase));
        if (fiche is null)
        {
            LblResultat.Text = "Ce code ne correspond à aucune licence générée pour ce poste.";
            return;
        }

        fiche.LicenceSupprimeeConfirmee = true;
        try
        {
            await _store.SaveRecordsAsync(_records);
        }
        catch (Exception ex)
        {
            LblResultat.Text = "Code valide, mais l'enregistrement a échoué : " + ex.Message;
            return;
        }
        LblResultat.Foreground = ThemeWpf.SuccessBrush;
        LblResultat.Text = $"Désinstallation confirmée : {fiche.Societe} ({fiche.NumeroSerie}, {fiche.ApplicationCode}).";
    }
}
