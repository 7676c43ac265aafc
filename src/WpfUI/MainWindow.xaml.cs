/*
 * Main window of the license generator: it issues single licenses from the form and processes
 * batches of received license requests. The constructor only stores the injected stores and fills
 * the application combo; the private key, requester list and pending-request badge load on Loaded,
 * and a timer then refreshes the badge. A single license is validated, signed into a file that is
 * either saved where the user chooses or mailed from a temp file, and then recorded in the
 * customer base and notified. The customer base is cached in _baseRecords, loaded lazily and set
 * back to null after imports or after the base window closes. _currentEditeur holds the publisher
 * of a record loaded from the base and blocks generation when it is not the default publisher;
 * editing the machine id resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using GenerateurLicence.Data;
using GenerateurLicence.Forms;
using GenerateurLicence.Licensing;
using GenerateurLicence.Security;

namespace GenerateurLicence.WpfUI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Full fixed list of applications. Lookups that must see every application, such as option
    /// labels and batch requests, use this list rather than the per-user subset.
    /// </summary>
    private List<ApplicationDefinition> _applications = new();
    /// <summary>
    /// Applications the current user may generate for. Their order matches the CboApplication
    /// items, so combo index i always means _applicationsDisponibles[i]. Every index read is
    /// bounds-checked against this list.
    /// </summary>
    private List<ApplicationDefinition> _applicationsDisponibles = new();
    /// <summary>
    /// Refreshes the pending-request badge. It starts only after the private key has loaded, and it
    /// stops when the window closes.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _badgeRefreshTimer = new();
    private readonly PrivateKeyStore _keyStore;
    private readonly CustomerBaseStore _baseStore;
    private readonly EmailSettingsStore _emailStore;
    private readonly DemandeurListStore _demandeurStore;
    private readonly ImapSettingsStore _imapStore;
    private readonly PendingRequestsStore _pendingStore;
    private readonly VerifiedEmailsStore _verifiedEmailsStore;
    private readonly GllfDonneeClient _gllfClient;
    private readonly UserStore _userStore;
    private readonly byte[] _masterKey;
    private readonly bool _isAdmin;
    private readonly string _username;

    /// <summary>
    /// Requester name recorded for licenses produced by batch processing. It is added to the
    /// requester list before a batch runs, if it is missing.
    /// </summary>
    public const string DemandeurAutomatique = "Automatique";

    /// <summary>
    /// Stays null until LoadPrivateKey succeeds. Generation and request processing return
    /// immediately while it is null.
    /// </summary>
    private System.Security.Cryptography.RSA? _rsa;
    /// <summary>
    /// Publisher of the record currently loaded into the form. The generation check compares it,
    /// ignoring case, with the default publisher name.
    /// </summary>
    private string _currentEditeur = "CymeDor";
    /// <summary>
    /// Options for the next license. Any change of application replaces this with an empty list,
    /// and it is refilled by the options dialog or by parsing a stored product description.
    /// </summary>
    private List<OptionSelectionnee> _currentOptions = new();
    /// <summary>
    /// Cache of the customer base, where null means not loaded yet or invalidated. Code that writes
    /// the base outside this window resets it to null so that the next use reloads it.
    /// </summary>
    private List<CustomerRecord>? _baseRecords;
    /// <summary>
    /// Prevents two overlapping "check now" calls from the pending-requests window. It is reset in
    /// a finally block, so a failed check does not leave it set.
    /// </summary>
    private bool _verificationEnCours;

    public MainWindow(PrivateKeyStore keyStore, CustomerBaseStore baseStore, EmailSettingsStore emailStore,
        DemandeurListStore demandeurStore, ImapSettingsStore imapStore, PendingRequestsStore pendingStore,
        VerifiedEmailsStore verifiedEmailsStore, GllfDonneeClient gllfClient, UserStore userStore, byte[] masterKey, bool isAdmin, string username)
    {
        InitializeComponent();

        _keyStore = keyStore;
        _baseStore = baseStore;
        _emailStore = emailStore;
        _demandeurStore = demandeurStore;
        _imapStore = imapStore;
        _pendingStore = pendingStore;
        _verifiedEmailsStore = verifiedEmailsStore;
        _gllfClient = gllfClient;
        _userStore = userStore;
        // Must be assigned before RemplirComboApplications runs below, because that method filters
        // this list by user permission.
        _applications = ApplicationsFixes();
        _masterKey = masterKey;
        _isAdmin = isAdmin;
        _username = username;

        LogoImage.Source = ThemeWpf.LogoFull;

        // Valeurs par défaut mimant le comportement Winforms.
        DpExpiry.SelectedDate = new DateTime(2050, 12, 31);
        TxtGraceJours.Text = "30";

        // Administration visible uniquement pour l'admin.
        MenuAdministration.Visibility = _isAdmin ? Visibility.Visible : Visibility.Collapsed;

        // Fills the combo and the permitted list together. Selecting index 0 afterwards gives the
        // form an initial application whenever the user has at least one.
        RemplirComboApplications();
        if (CboApplication.Items.Count > 0)
            CboApplication.SelectedIndex = 0;
        LblUser.Text = "Connecté en tant que : " + _username + (_isAdmin ? " (administrateur)" : "");

        // Once started, the badge reloads the pending store every two minutes.
        _badgeRefreshTimer.Interval = TimeSpan.FromMinutes(2);
        _badgeRefreshTimer.Tick += async (s, e) => await UpdatePendingButtonLabelAsync();
        Closed += (s, e) => _badgeRefreshTimer.Stop();

        // Le chargement de la clé privée a lieu APRÈS l'affichage de la fenêtre : dans le
        // constructeur, elle est un OwnedWindow non encore associée à une Application en cours
        // d'exécution ⇒ une MessageBox d'erreur aurait été invisible.
        Loaded += async (s, e) =>
        {
            // On failure LoadPrivateKey shows the error and closes the window, leaving _rsa null.
            // The null check then skips the remaining setup, so the timer never starts.
            LoadPrivateKey();
            if (_rsa is null)
                return;
            await RefreshDemandeurComboAsync();
            await UpdatePendingButtonLabelAsync();
            _badgeRefreshTimer.Start();
        };
    }

    /// <summary>
    /// Builds the application catalogue in code. Its single application has one plain option and
    /// one option whose value must be chosen from a fixed list of strings.
    /// </summary>
    private static List<ApplicationDefinition> ApplicationsFixes() =>
        new()
        {
            new ApplicationDefinition
            {
                Code = "LIASSE_FISCALE",
                Nom = "Liasse Fiscale",
                Options = new List<ApplicationOption>
                {
                    new() { Code = "SAGE", Nom = "Intégration Balance Sage" },
                    new()
                    {
                        Code = "CONSOLIDATION",
                        Nom = "Consolidation",
                        RequiresValue = true,
                        ValeursPossibles = new List<string> { "5", "10", "20", "30", "40", "50" }
                    }
                }
            }
        };

    /// <summary>
    /// Wraps this window so that it can own WinForms dialogs such as OptionsSelectionForm. A new
    /// wrapper is created on every access.
    /// </summary>
    private Win32WindowWrapper Owner32 => new(this);

    private async System.Threading.Tasks.Task RefreshDemandeurComboAsync()
    {
        // The selection is kept as text so that it can be restored after the reload. If the name
        // is no longer in the list, nothing is selected, and generation then records an empty
        // requester.
        var selection = CboDemandeur.SelectedItem?.ToString();
        CboDemandeur.Items.Clear();
        foreach (var d in await _demandeurStore.LoadAsync())
            CboDemandeur.Items.Add(d);
        if (selection != null && CboDemandeur.Items.Contains(selection))
            CboDemandeur.SelectedItem = selection;
    }

    private void LoadPrivateKey()
    {
        try
        {
            // Decrypts the stored private key with the master key. Any exception lands in the
            // catch block below.
            _rsa = _keyStore.LoadDecrypted(_masterKey);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Impossible de charger la clé privée : " + ex.Message, "Erreur",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void TxtMachineId_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Tant qu'on n'a pas explicitement pré-rempli depuis la base, l'éditeur de repli est CymeDor.
        _currentEditeur = "CymeDor";
    }

    /// <summary>
    /// The quick-duration buttons count from today, not from the currently chosen date. AddMonths
    /// clamps the day, so the 31st plus one month lands on the last day of a shorter month.
    /// </summary>
    private void DureeSemaine_Click(object sender, RoutedEventArgs e) => DpExpiry.SelectedDate = DateTime.Today.AddDays(7);
    private void DureeDeuxSemaines_Click(object sender, RoutedEventArgs e) => DpExpiry.SelectedDate = DateTime.Today.AddDays(14);
    private void DureeUnMois_Click(object sender, RoutedEventArgs e) => DpExpiry.SelectedDate = DateTime.Today.AddMonths(1);
    private void DureeDeuxMois_Click(object sender, RoutedEventArgs e) => DpExpiry.SelectedDate = DateTime.Today.AddMonths(2);
    private void DureeTroisMois_Click(object sender, RoutedEventArgs e) => DpExpiry.SelectedDate = DateTime.Today.AddMonths(3);
    private void Duree2050_Click(object sender, RoutedEventArgs e) => DpExpiry.SelectedDate = new DateTime(2050, 12, 31);

    private void CboApplication_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RebuildOptionsSummary();
    }

    /// <summary>
    /// Called on every application change. It discards the chosen options, enables the options
    /// button only for a valid index and redraws the chips, which shows the "Aucune option"
    /// placeholder.
    /// </summary>
    private void RebuildOptionsSummary()
    {
        _currentOptions = new List<OptionSelectionnee>();

        bool appSelected = CboApplication.SelectedIndex >= 0 && CboApplication.SelectedIndex < _applicationsDisponibles.Count;
        BtnModifierOptions.IsEnabled = appSelected;

        if (!appSelected)
        {
            OptionsChipsPanel.Children.Clear();
            return;
        }
        AfficherChipsOptions(_applicationsDisponibles[CboApplication.SelectedIndex]);
    }

    private void BtnModifierOptions_Click(object sender, RoutedEventArgs e) => OuvrirFormulaireOptions();

    /// <summary>
    /// The dialog receives the current options as a starting point. They are replaced only when it
    /// returns OK with a non-null result; cancelling keeps the previous selection.
    /// </summary>
    private void OuvrirFormulaireOptions()
    {
        if (CboApplication.SelectedIndex < 0 || CboApplication.SelectedIndex >= _applicationsDisponibles.Count)
            return;
        var appDef = _applicationsDisponibles[CboApplication.SelectedIndex];

        using var frm = new OptionsSelectionForm(appDef, _currentOptions);
        if (frm.ShowDialog(Owner32) == System.Windows.Forms.DialogResult.OK && frm.OptionsSelectionnees != null)
        {
            _currentOptions = frm.OptionsSelectionnees;
            AfficherChipsOptions(appDef);
        }
    }

    /// <summary>
    /// Shows at most three option chips followed by a muted counter. With five options you get
    /// three chips plus "+2 autres"; with four you get "+1 autre". An empty selection shows the
    /// placeholder text instead.
    /// </summary>
    private void AfficherChipsOptions(ApplicationDefinition app)
    {
        OptionsChipsPanel.Children.Clear();

        if (_currentOptions.Count == 0)
        {
            OptionsChipsPanel.Children.Add(new TextBlock
            {
                Text = "Aucune option",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                Foreground = ThemeWpf.TextGrayBrush,
                Margin = new Thickness(0, 6, 0, 0)
            });
            return;
        }

        var labels = _currentOptions.Select(o =>
        {
            // A label uses the option's display name from the application definition and falls
            // back to the raw code when the definition has no match. A value is appended in
            // parentheses, giving for example "Consolidation (10)".
            var def = app.Options.FirstOrDefault(d => d.Code == o.Code);
            var name = def?.Nom ?? o.Code;
            return string.IsNullOrEmpty(o.Value) ? name : $"{name} ({o.Value})";
        }).ToList();

        foreach (var label in labels.Take(3))
            OptionsChipsPanel.Children.Add(CreerChip(label, accent: true));

        if (labels.Count > 3)
        {
            var countLabel = $"+{labels.Count - 3} autre{(labels.Count - 3 > 1 ? "s" : "")}";
            OptionsChipsPanel.Children.Add(CreerChip(countLabel, accent: false));
        }
    }

    private static Border CreerChip(string texte, bool accent)
    {
        // FindResource looks the style up in the application resources and throws if the key is
        // missing, so both chip styles must be defined there.
        var border = new Border
        {
            Style = (Style)System.Windows.Application.Current.FindResource(accent ? "ChipAccentStyle" : "ChipMutedStyle")
        };
        border.Child = new TextBlock
        {
            Text = texte,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            Foreground = accent ? new SolidColorBrush(Color.FromRgb(0x17, 0x34, 0x04)) : ThemeWpf.TextGrayBrush
        };
        return border;
    }

    /// <summary>
    /// The async void handler only forwards to the Task method, so all error handling lives in
    /// GenerateLicenseAsync.
    /// </summary>
    private async void BtnGenerate_Click(object sender, RoutedEventArgs e) => await GenerateLicenseAsync();

    /// <summary>
    /// Checks run in order: key loaded, machine id present, valid application, allowed publisher.
    /// Each failure shows a message and returns before any file is written.
    /// </summary>
    private async System.Threading.Tasks.Task GenerateLicenseAsync()
    {
        if (_rsa is null)
            return;

        if (string.IsNullOrWhiteSpace(TxtMachineId.Text))
        {
            LblStatus.Foreground = ThemeWpf.ErrorBrush;
            LblStatus.Text = "Veuillez saisir l'identifiant machine du client.";
            return;
        }

        if (CboApplication.SelectedIndex < 0 || CboApplication.SelectedIndex >= _applicationsDisponibles.Count)
        {
            LblStatus.Foreground = ThemeWpf.ErrorBrush;
            LblStatus.Text = "Veuillez choisir une application.";
            return;
        }

        if (!_currentEditeur.Equals("CymeDor", StringComparison.OrdinalIgnoreCase))
        {
            // Generation is refused when the record loaded from the base belongs to another
            // publisher. The comparison ignores case, so "cymedor" is accepted.
            MessageBox.Show(this, $"Impossible de générer une licence : cette fiche provient de l'éditeur \"{_currentEditeur}\", pas de CymeDor.",
                "Éditeur non autorisé", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var appDef = _applicationsDisponibles[CboApplication.SelectedIndex];

        // A non-numeric or negative value falls back to 30 grace days. For example, "abc" and "-5"
        // both become 30, while "0" is kept.
        if (!int.TryParse(TxtGraceJours.Text.Trim(), out int graceJours) || graceJours < 0)
            graceJours = 30;

        var req = new LicenseRequest
        {
            MachineId = TxtMachineId.Text.Trim(),
            Expiry = DateOnly.FromDateTime(DpExpiry.SelectedDate ?? DateTime.Today.AddYears(1)),
            ApplicationCode = appDef.Code,
            Options = _currentOptions,
            CustomerName = TxtCustomer.Text.Trim(),
            CustomerEmail = TxtClientEmail.Text.Trim(),
            GraceJours = graceJours
        };

        var destinataireEmail = TxtClientEmail.Text.Trim();
        bool envoyerParEmail = !string.IsNullOrWhiteSpace(destinataireEmail);

        // When an email address is entered, the file goes to the temp folder under a GUID-suffixed
        // name so that concurrent files cannot collide, and no dialog is shown. Otherwise the save
        // dialog decides, and cancelling it returns before anything is written.
        string cheminFichier;
        if (envoyerParEmail)
        {
            cheminFichier = Path.Combine(Path.GetTempPath(), $"licence_{req.MachineId}_{Guid.NewGuid():N}.xdlic");
        }
        else
        {
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Fichier de licence TelvoMex (*.xdlic)|*.xdlic",
                FileName = string.IsNullOrWhiteSpace(req.CustomerName) ? "licence.xdlic" : "licence_" + req.CustomerName + ".xdlic"
            };
            if (sfd.ShowDialog(this) != true)
                return;
            cheminFichier = sfd.FileName;
        }

        try
        {
            // Writing sits inside the try block, so a signing or IO failure is reported in the
            // status label instead of escaping the click handler.
            LicenseSigner.WriteLicenseFile(cheminFichier, _rsa, req);

            if (envoyerParEmail)
            {
                // Mailing the license uses the settings from the IMAP store. The generation
                // notification further down uses the separate email settings store.
                var emailSettings = await _imapStore.LoadAsync();
                bool emailOk = EmailNotifier.EnvoyerLicenceParEmail(emailSettings, destinataireEmail, cheminFichier, req.CustomerName, appDef.NecessiteCertificatSignature, out string erreurEmail);
                LblStatus.Foreground = emailOk ? ThemeWpf.SuccessBrush : ThemeWpf.ErrorBrush;
                LblStatus.Text = emailOk
                    ? $"Licence générée et envoyée par email à {destinataireEmail}."
                    : $"Licence générée mais l'envoi par email a échoué (destinataire : {destinataireEmail}) : {erreurEmail}";
                // The temp file is deleted whether or not the mail went out, so nothing of a
                // failed send remains on disk.
                try { File.Delete(cheminFichier); } catch { /* fichier temporaire résiduel sans incidence */ }
            }
            else
            {
                LblStatus.Foreground = ThemeWpf.SuccessBrush;
                LblStatus.Text = "Licence générée : " + cheminFichier;
            }

            // Recording happens only after the file has been written. If no requester is selected,
            // an empty string is stored.
            string demandeurChoisi = CboDemandeur.SelectedItem?.ToString() ?? "";
            try
            {
                await EnregistrerEtNotifierAsync(req, demandeurChoisi);
            }
            catch
            {
                // L'historisation/notification ne doit jamais bloquer la génération déjà réussie.
            }
            // Clearing the address means the next generation saves to a file unless an address is
            // typed again. On the file path the field was already empty.
            TxtClientEmail.Text = "";
        }
        catch (Exception ex)
        {
            LblStatus.Foreground = ThemeWpf.ErrorBrush;
            LblStatus.Text = "Erreur lors de la génération : " + ex.Message;
        }
    }

    private async System.Threading.Tasks.Task<bool> EnsureBaseLoadedAsync()
    {
        // Loads at most once per cache lifetime. Every path returns true; callers still test
        // _baseRecords for null.
        if (_baseRecords != null)
            return true;
        _baseRecords = await _baseStore.LoadOrCreateAsync();
        return true;
    }

    /// <summary>Pour une activation/prorogation : y a-t-il une fiche déjà connue (base ou
    /// fiches consultées dans ce lot) pour ce poste et ce produit portant des coordonnées
    /// différentes de celles de la demande ? Divergence ordinaire, un ordinateur peut
    /// changer de mains/emplacement/propriétaire.</summary>
    private async System.Threading.Tasks.Task CalculerCoordonneesDivergentesAsync(IEnumerable<PendingLicenseRequest> requests)
    {
        // Marks each request whose machine and application already match a base record holding
        // different contact details. Matching ignores case and takes the first record found, and
        // requests without a match are marked false.
        if (!await EnsureBaseLoadedAsync() || _baseRecords == null)
            return;
        foreach (var r in requests)
        {
            var connue = _baseRecords.FirstOrDefault(c =>
                c.NumeroSerie.Equals(r.MachineId, StringComparison.OrdinalIgnoreCase) &&
                c.ApplicationCode.Equals(r.ApplicationCode, StringComparison.OrdinalIgnoreCase));
            // For example, with a known city "Lyon " and a requested "lyon", the trimmed,
            // case-insensitive comparison finds no divergence. A known company name with a
            // different requested name sets the flag.
            r.CoordonneesDivergentes = connue != null && (
                ChampDiverge(connue.Societe, r.ClientNom)
                || ChampDiverge(connue.Email, r.ClientEmail)
                || ChampDiverge(connue.Telephone, r.ClientTelephone)
                || ChampDiverge(connue.Ville, r.ClientVille));
        }
    }

    /// <summary>
    /// A blank known value never diverges, and a null requested value is compared as an empty
    /// string. So known "Lyon" against a missing request city counts as divergent, while a blank
    /// known field never raises the flag.
    /// </summary>
    private static bool ChampDiverge(string? valeurConnue, string? valeurDemande) =>
        !string.IsNullOrWhiteSpace(valeurConnue) &&
        !string.Equals(valeurConnue.Trim(), (valeurDemande ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Upserts the base record for the machine and application, saves the whole base, and then
    /// sends the generation notification. Exceptions propagate, and both callers catch and ignore
    /// them.
    /// </summary>
    private async System.Threading.Tasks.Task EnregistrerEtNotifierAsync(LicenseRequest req, string demandeur)
    {
        var now = DateTime.Now;

        if (await EnsureBaseLoadedAsync() && _baseRecords != null)
        {
            // Records are keyed on serial number and application code, both compared ignoring
            // case. A missing record is added to the cached list so that the save below includes
            // it.
            var record = _baseRecords.FirstOrDefault(r =>
                r.NumeroSerie.Equals(req.MachineId, StringComparison.OrdinalIgnoreCase) &&
                r.ApplicationCode.Equals(req.ApplicationCode, StringComparison.OrdinalIgnoreCase));

            if (record is null)
            {
                record = new CustomerRecord
                {
                    NumeroSerie = req.MachineId,
                    ApplicationCode = req.ApplicationCode
                };
                _baseRecords.Add(record);
            }

            // Les coordonnées saisies dans l'onglet Licence priment sur celles déjà
            // enregistrées : c'est aussi le chemin par lequel une prorogation peut
            // accepter de nouvelles coordonnées (propriétaire/emplacement/poste
            // changés par le client) plutôt que de figer les anciennes pour toujours.
            if (!string.IsNullOrWhiteSpace(req.CustomerName)) record.Societe = req.CustomerName;
            if (!string.IsNullOrWhiteSpace(req.CustomerEmail)) record.Email = req.CustomerEmail;
            if (!string.IsNullOrWhiteSpace(req.CustomerTelephone)) record.Telephone = req.CustomerTelephone;
            if (!string.IsNullOrWhiteSpace(req.CustomerVille)) record.Ville = req.CustomerVille;

            // Dates are stored as dd/MM/yyyy text. DateCreation is overwritten on every
            // generation, so it holds the date of the latest license for this record.
            record.DLU = req.Expiry.ToString("dd/MM/yyyy");
            // The stored description uses the same "Name (value)" format that
            // RepeuplerOptionsDepuisTexte parses back when a record is pre-filled.
            record.TypeProduit = DescribeOptions(req.ApplicationCode, req.Options);
            record.Demandeur = demandeur;
            record.Operateur = _username;
            record.DateCreation = now.ToString("dd/MM/yyyy");

            if (_rsa != null)
            {
                // The request is signed again here to derive the uninstall code stored in the
                // record.
                var signatureHex = LicenseSigner.Sign(_rsa, req);
                record.CodeDesinstallation = LicenseSigner.CalculerCodeDesinstallation(req, signatureHex);
            }

            // Writes the complete cached list, so in-memory changes from earlier calls are
            // persisted as well.
            await _baseStore.SaveRecordsAsync(_baseRecords);
        }

        var emailSettings = await _emailStore.LoadAsync();
        EmailNotifier.NotifierGenerationLicence(emailSettings, _username, demandeur, req.CustomerName, req.MachineId, req.Expiry, now);
    }

    /// <summary>
    /// Produces a comma-separated description such as "Consolidation (20)". It looks names up in
    /// the full application list, and an unknown application or option falls back to the option
    /// code.
    /// </summary>
    private string DescribeOptions(string applicationCode, List<OptionSelectionnee> options)
    {
        var app = _applications.FirstOrDefault(a => a.Code == applicationCode);
        var parts = new List<string>();
        foreach (var o in options)
        {
            var def = app?.Options.FirstOrDefault(x => x.Code == o.Code);
            var name = def?.Nom ?? o.Code;
            parts.Add(string.IsNullOrEmpty(o.Value) ? name : $"{name} ({o.Value})");
        }
        return string.Join(", ", parts);
    }

    private void OpenBaseClients_Click(object sender, RoutedEventArgs e)
    {
        // Only the base operations this user is permitted to perform are passed to the window.
        var traitementsAutorises = BaseTraitements.Tous.Where(t => _userStore.PeutEffectuerTraitementBase(_username, _isAdmin, t.Code)).ToArray();
        var win = new BaseClientsWindow(_baseStore, _verifiedEmailsStore, traitementsAutorises) { Owner = this };
        // The window saves its own copy of the base: the cache is dropped, as after an import.
        win.Closed += (s, a) => _baseRecords = null;
        // Pre-filling happens only when the window returns true and a record was picked. The cache
        // was already cleared by the Closed handler before this runs.
        if (win.ShowDialog() == true && win.SelectedForNewLicense != null)
            PreRemplirPourNouvelleLicence(win.SelectedForNewLicense);
    }

    private async void OpenVerifierDesinstallation_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureBaseLoadedAsync() || _baseRecords == null)
            return;
        // The window receives the cached list itself together with the store.
        var win = new VerifierDesinstallationWindow(_baseRecords, _baseStore) { Owner = this };
        win.ShowDialog();
    }

    private async void ImportBaseWorkbook_Click(object sender, RoutedEventArgs e)
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Classeurs Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm"
        };
        if (ofd.ShowDialog(this) != true)
            return;

        try
        {
            // The import reads the base from the store rather than from the cache. The merge
            // updates that list in place and returns the counts of added and updated records, and
            // the cache is cleared after saving.
            var existing = await _baseStore.LoadOrCreateAsync();
            var imported = ExternalBaseImporter.ReadFromWorkbook(ofd.FileName);
            var (ajoutes, misAJour) = ExternalBaseImporter.Merge(existing, imported);
            await _baseStore.SaveRecordsAsync(existing);
            _baseRecords = null;
            MessageBox.Show(this,
                $"Import terminé.\n\n{ajoutes} client(s) ajouté(s)\n{misAJour} client(s) mis à jour (n° de série déjà existant, date plus récente ou égale)",
                "Import réussi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Échec de l'import : " + ex.Message, "Erreur",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ImportSageAuthenticitesWorkbook_Click(object sender, RoutedEventArgs e)
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Classeurs Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm"
        };
        if (ofd.ShowDialog(this) != true)
            return;

        try
        {
            // Same sequence as the workbook import above, using the other importer's read and
            // merge.
            var existing = await _baseStore.LoadOrCreateAsync();
            var imported = SageAuthenticitesImporter.ReadFromWorkbook(ofd.FileName);
            var (ajoutes, misAJour) = SageAuthenticitesImporter.Merge(existing, imported);
            await _baseStore.SaveRecordsAsync(existing);
            _baseRecords = null;
            MessageBox.Show(this,
                $"Import terminé.\n\n{ajoutes} fiche(s) ajoutée(s)\n{misAJour} fiche(s) mise(s) à jour\n\n(seules les lignes revendues par CymeDor sont importées, y compris celles dont le contrat est déjà expiré)",
                "Import réussi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Échec de l'import : " + ex.Message, "Erreur",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Copies a base record into the form for a new license. The serial, company and email are
    /// copied, then the publisher is set, then the application and options are restored.
    /// </summary>
    private void PreRemplirPourNouvelleLicence(CustomerRecord record)
    {
        TxtMachineId.Text = record.NumeroSerie;
        TxtCustomer.Text = record.Societe;
        TxtClientEmail.Text = record.Email;
        // This must come after the TxtMachineId assignment above. Setting the text raises
        // TextChanged, which would otherwise reset the publisher back to CymeDor.
        _currentEditeur = string.IsNullOrWhiteSpace(record.Editeur) ? "CymeDor" : record.Editeur;

        // Sélection de l'application ; repeuple les options à partir du code si possible,
        // sinon retombe sur la reconnaissance par nom des produits dans TypeProduit.
        int appIndex = string.IsNullOrWhiteSpace(record.ApplicationCode)
            ? 0
            : _applicationsDisponibles.FindIndex(a => a.Code == record.ApplicationCode);
        if (appIndex < 0)
            appIndex = 0;

        // With no permitted application there is nothing to select. When the index is already
        // selected, SelectionChanged will not fire, so the summary is rebuilt by hand before the
        // options are parsed.
        if (_applicationsDisponibles.Count == 0)
            RebuildOptionsSummary();
        else if (CboApplication.SelectedIndex == appIndex)
        {
            RebuildOptionsSummary();
            RepeuplerOptionsDepuisTexte(record.TypeProduit);
        }
        else
        {
            // Changing the index lets the selection handler clear the options first. Options are
            // then parsed afterwards, so the handler cannot wipe them.
            CboApplication.SelectedIndex = appIndex;
            RepeuplerOptionsDepuisTexte(record.TypeProduit);
        }

        LblStatus.Foreground = ThemeWpf.OrangeDarkBrush;
        LblStatus.Text = $"Prêt à générer une nouvelle licence pour {record.Societe} ({record.NumeroSerie}) — vérifiez expiration/options puis générez.";
    }

    /// <summary>
    /// Rebuilds the options from a stored description by looking for each option's display name,
    /// using a case-sensitive substring match. For "Consolidation (20)", the regex captures "20" as
    /// the value; a value option found without parentheses gets an empty value.
    /// </summary>
    private void RepeuplerOptionsDepuisTexte(string typeProduit)
    {
        if (CboApplication.SelectedIndex < 0 || CboApplication.SelectedIndex >= _applicationsDisponibles.Count)
            return;
        var appDef = _applicationsDisponibles[CboApplication.SelectedIndex];
        var options = new List<OptionSelectionnee>();
        foreach (var opt in appDef.Options)
        {
            if (!typeProduit.Contains(opt.Nom))
                continue;
            if (opt.RequiresValue)
            {
                var m = System.Text.RegularExpressions.Regex.Match(
                    typeProduit, System.Text.RegularExpressions.Regex.Escape(opt.Nom) + @" \((\S+)\)");
                options.Add(new OptionSelectionnee(opt.Code, m.Success ? m.Groups[1].Value : ""));
            }
            else
            {
                options.Add(new OptionSelectionnee(opt.Code, ""));
            }
        }
        _currentOptions = options;
        AfficherChipsOptions(appDef);
    }

    /// <summary>
    /// Filters the full catalogue through the user store's per-user generation permission.
    /// </summary>
    private List<ApplicationDefinition> ApplicationsAutoriseesPourUtilisateur() =>
        _applications.Where(a => _userStore.PeutGenererPour(_username, _isAdmin, a.Code)).ToList();

    /// <summary>
    /// The list and the combo items are rebuilt together so that their indexes stay aligned.
    /// </summary>
    private void RemplirComboApplications()
    {
        _applicationsDisponibles = ApplicationsAutoriseesPourUtilisateur();
        CboApplication.Items.Clear();
        foreach (var app in _applicationsDisponibles)
            CboApplication.Items.Add(app.Nom);
    }

    private void OpenEmailSettings_Click(object sender, RoutedEventArgs e)
    {
        var win = new EmailSettingsWindow(_emailStore) { Owner = this };
        win.ShowDialog();
    }

    private void OpenImapSettings_Click(object sender, RoutedEventArgs e)
    {
        var win = new ImapSettingsWindow(_imapStore) { Owner = this };
        win.ShowDialog();
    }

    private void OpenUsers_Click(object sender, RoutedEventArgs e)
    {
        var win = new UsersWindow(_userStore, _masterKey, _applications) { Owner = this };
        win.ShowDialog();
    }

    private void OpenVerifiedEmails_Click(object sender, RoutedEventArgs e)
    {
        var win = new VerifiedEmailsWindow(_verifiedEmailsStore) { Owner = this };
        win.ShowDialog();
    }

    private async System.Threading.Tasks.Task EnsureAutomatiqueDemandeurExisteAsync()
    {
        var list = await _demandeurStore.LoadAsync();
        // The name is compared ignoring case, so an existing entry in another casing is not added
        // twice.
        if (!list.Any(d => d.Equals(DemandeurAutomatique, StringComparison.OrdinalIgnoreCase)))
        {
            list.Add(DemandeurAutomatique);
            await _demandeurStore.SaveAsync(list);
        }
    }

    private async System.Threading.Tasks.Task UpdatePendingButtonLabelAsync()
    {
        List<PendingLicenseRequest> pending;
        // An unreadable list leaves the label as it is; opening the requests shows the error.
        try { pending = await _pendingStore.LoadAsync(); }
        catch (InvalidDataException) { return; }
        MenuItemDemandesRecues.Header = $"Demandes reçues ({pending.Count})";
        // The badge turns orange when at least one request is waiting and white otherwise.
        MenuItemDemandesRecues.Foreground = pending.Count > 0 ? ThemeWpf.OrangeDarkBrush : System.Windows.Media.Brushes.White;
    }

    private async void BtnGererDemandeurs_Click(object sender, RoutedEventArgs e)
    {
        var win = new DemandeurListWindow(_demandeurStore) { Owner = this };
        win.ShowDialog();
        // Reloads the list after the dialog closes, keeping the previous selection if it still
        // exists.
        await RefreshDemandeurComboAsync();
    }

    private async void OpenPendingRequests_Click(object sender, RoutedEventArgs e) => await OpenPendingRequestsAsync();

    /// <summary>
    /// Loads the pending requests, flags divergent contact details and shows the selection window.
    /// The requests chosen there are then removed from the store and processed one by one: each is
    /// signed, mailed and recorded, with a delay between sends.
    /// </summary>
    private async System.Threading.Tasks.Task OpenPendingRequestsAsync()
    {
        if (_rsa is null)
            return;

        List<PendingLicenseRequest> pending;
        try { pending = await _pendingStore.LoadAsync(); }
        catch (InvalidDataException ex)
        {
            MessageBox.Show(this, ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Flags are computed before the window opens so that it can show them.
        await CalculerCoordonneesDivergentesAsync(pending);

        // Callback for the window's "check now" action. It fetches new mail, adds only requests
        // whose MessageUid is not already in the list, flags those new ones and returns them. A
        // second call while one is running throws.
        var frm = new PendingRequestsWindow(pending, ApplicationsAutoriseesPourUtilisateur(), async () =>
        {
            if (_verificationEnCours)
                throw new InvalidOperationException("Une vérification est déjà en cours.");
            _verificationEnCours = true;
            try
            {
                await _gllfClient.VerifierMaintenantAsync();
                var fraiches = await _pendingStore.LoadAsync();
                var connus = pending.Select(p => p.MessageUid).ToHashSet();
                var nouvelles = fraiches.Where(p => !connus.Contains(p.MessageUid)).ToList();
                pending.AddRange(nouvelles);
                await CalculerCoordonneesDivergentesAsync(nouvelles);
                await UpdatePendingButtonLabelAsync();
                return nouvelles;
            }
            finally
            {
                _verificationEnCours = false;
            }
        })
        { Owner = this };
        frm.ShowDialog();
        await UpdatePendingButtonLabelAsync();

        // When the window reports the selection as ignored, the in-memory list, including any
        // requests fetched during a check, is written back and nothing is generated.
        if (frm.SelectionIgnoree)
        {
            await _pendingStore.SaveAsync(pending);
            await UpdatePendingButtonLabelAsync();
            return;
        }

        if (frm.SelectionsATraiter == null || frm.SelectionsATraiter.Count == 0)
            return;

        // Makes sure the batch requester exists in the list and in the combo before records are
        // written with it.
        await EnsureAutomatiqueDemandeurExisteAsync();
        await RefreshDemandeurComboAsync();

        var aTraiter = frm.SelectionsATraiter;
        // Selected requests are removed from the store before processing starts, so they leave the
        // queue even if sending later fails.
        var restantes = pending.Where(p => !aTraiter.Any(t => t.MessageUid == p.MessageUid)).ToList();
        await _pendingStore.SaveAsync(restantes);
        await UpdatePendingButtonLabelAsync();

        int envoyees = 0, echecs = 0, ignorees = 0;
        var dernieresErreurs = new List<string>();

        // The requests menu stays disabled during the batch so that it cannot be reopened while
        // the loop is running; the finally block restores it.
        MenuItemDemandesRecues.IsEnabled = false;
        try
        {
            for (int i = 0; i < aTraiter.Count; i++)
            {
                var demande = aTraiter[i];
                // The client email is preferred and the requester email is the fallback. With
                // neither, the request is counted as ignored rather than failed.
                var emailDestination = string.IsNullOrWhiteSpace(demande.ClientEmail) ? demande.RequesterEmail : demande.ClientEmail;
                if (string.IsNullOrWhiteSpace(emailDestination))
                {
                    ignorees++;
                    continue;
                }

                // The lookup uses the full catalogue, not the user's permitted list. An unknown
                // code counts as a failure.
                var appPourDemande = _applications.FirstOrDefault(a => a.Code == demande.ApplicationCode);
                if (appPourDemande == null)
                {
                    echecs++;
                    dernieresErreurs.Add($"{demande.ClientNom} ({demande.MachineId}) : application \"{demande.ApplicationCode}\" inconnue.");
                    continue;
                }

                // Base records with another non-blank publisher are refused, as in single
                // generation; a blank publisher is accepted.
                if (await EnsureBaseLoadedAsync() && _baseRecords != null)
                {
                    var connue = _baseRecords.FirstOrDefault(r =>
                        r.NumeroSerie.Equals(demande.MachineId, StringComparison.OrdinalIgnoreCase)
                        && r.ApplicationCode.Equals(demande.ApplicationCode, StringComparison.OrdinalIgnoreCase));
                    if (connue != null && !string.IsNullOrWhiteSpace(connue.Editeur)
                        && !connue.Editeur.Equals("CymeDor", StringComparison.OrdinalIgnoreCase))
                    {
                        echecs++;
                        dernieresErreurs.Add($"{demande.ClientNom} ({demande.MachineId}) : fiche d'origine \"{connue.Editeur}\", pas CymeDor - génération refusée.");
                        continue;
                    }
                }

                // The expiry chosen in the window applies to every request in the batch. Unlike
                // the single-license path, GraceJours is not assigned here.
                var options = demande.OptionsChoisies.Select(kv => new OptionSelectionnee(kv.Key, kv.Value)).ToList();
                var req = new LicenseRequest
                {
                    MachineId = demande.MachineId,
                    Expiry = frm.ExpirationChoisie,
                    ApplicationCode = demande.ApplicationCode,
                    Options = options,
                    CustomerName = demande.ClientNom,
                    CustomerEmail = demande.ClientEmail,
                    CustomerTelephone = demande.ClientTelephone,
                    CustomerVille = demande.ClientVille
                };

                LblStatus.Foreground = ThemeWpf.OrangeDarkBrush;
                LblStatus.Text = $"Traitement {i + 1}/{aTraiter.Count} : {demande.ClientNom} ({demande.MachineId})...";

                // Each request gets its own temp file, which the finally block below deletes
                // whatever the outcome.
                string cheminTemp = Path.Combine(Path.GetTempPath(), $"licence_{req.MachineId}_{Guid.NewGuid():N}.xdlic");
                try
                {
                    LicenseSigner.WriteLicenseFile(cheminTemp, _rsa, req);

                    var emailSettings = await _imapStore.LoadAsync();
                    // A request is recorded in the base only after its mail is sent. Recording
                    // errors do not change the sent count.
                    if (EmailNotifier.EnvoyerLicenceParEmail(emailSettings, emailDestination, cheminTemp, req.CustomerName, appPourDemande.NecessiteCertificatSignature, out string erreurEmail))
                    {
                        envoyees++;
                        try
                        {
                            await EnregistrerEtNotifierAsync(req, DemandeurAutomatique);
                        }
                        catch
                        {
                            // Historisation/notification ne bloque pas le compte du lot déjà envoyé.
                        }
                    }
                    else
                    {
                        echecs++;
                        dernieresErreurs.Add($"{demande.ClientNom} ({demande.MachineId}) : {erreurEmail}");
                    }
                }
                catch (Exception ex)
                {
                    echecs++;
                    dernieresErreurs.Add($"{demande.ClientNom} ({demande.MachineId}) : {ex.Message}");
                }
                finally
                {
                    try { File.Delete(cheminTemp); } catch { /* fichier temporaire résiduel sans incidence */ }
                }

                // The delay separates consecutive sends and is skipped after the last one. Three
                // requests with a 10-second delay wait twice, 20 seconds in total.
                if (i < aTraiter.Count - 1)
                    await System.Threading.Tasks.Task.Delay(frm.DelaiSecondes * 1000);
            }
        }
        finally
        {
            MenuItemDemandesRecues.IsEnabled = true;
        }

        // The label is green only when nothing failed; ignored requests do not count as failures.
        LblStatus.Foreground = echecs == 0 ? ThemeWpf.SuccessBrush : ThemeWpf.ErrorBrush;
        LblStatus.Text = $"Lot terminé : {envoyees} envoyée(s), {echecs} échec(s)" +
                         (ignorees > 0 ? $", {ignorees} ignorée(s) (aucune adresse email)." : ".");

        // Every failure message from the batch is listed together in one dialog.
        if (dernieresErreurs.Count > 0)
        {
            MessageBox.Show(this,
                "Détail des échecs :" + Environment.NewLine + Environment.NewLine +
                string.Join(Environment.NewLine, dernieresErreurs),
                "Échecs d'envoi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
