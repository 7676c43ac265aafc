using System.IO;
using System.Windows;
using GenerateurLicence.Data;
using GenerateurLicence.Licensing;
using GenerateurLicence.Security;
using GenerateurLicence.WpfUI;

namespace GenerateurLicence;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // La connexion GLLF bloque sur un appel asynchrone : elle doit passer avant que le
        // dispatcher WPF ne tourne, sinon la reconnexion automatique se bloque.
        if (!LicenceGate.Ensure())
            return;

        var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GenerateurLicence");
        Directory.CreateDirectory(dossier);
        var client = new GllfDonneeClient(LicenceClient.UrlServeur);
        MigrationVersServeur.ExecuterSiNecessaireAsync(client, dossier).GetAwaiter().GetResult();

        // L'application reste en ShutdownMode OnExplicitShutdown tant que la fenêtre de connexion
        // locale est affichée : sa fermeture n'arrête donc pas l'application.
        var app = new App();
        app.InitializeComponent();

        var users = new UserStore(Path.Combine(dossier, "users.json"));
        var keyStore = new PrivateKeyStore(Path.Combine(dossier, "private_key.enc"));
        var login = new LoginWindow(users, keyStore);
        if (login.ShowDialog() != true || login.MasterKey is null)
            return;

        var main = new MainWindow(keyStore, new CustomerBaseStore(client), new EmailSettingsStore(client),
            new DemandeurListStore(client), new ImapSettingsStore(client), new PendingRequestsStore(client),
            new VerifiedEmailsStore(client), client, users, login.MasterKey, login.IsAdmin, login.Username);
        app.MainWindow = main;
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Run(main);
    }
}
