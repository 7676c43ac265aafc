/*
 * Handles login at startup: it loads the remembered credentials and tries a silent server login,
 * and if that fails it opens the login window with the remembered email filled in. Either path
 * sets the shared LicenceSession rights and the credentials that later server requests reuse.
 * Returns false only when the window closes without a result.
 */
using GenerateurLicence.WpfUI;

namespace GenerateurLicence.Licensing;

/// <summary>Garantit qu'une session valide est établie avant d'afficher l'interface, au démarrage.</summary>
public static class LicenceGate
{
    public static bool Ensure()
    {
        var settings = LicenceSettings.Load();

        // Tentative automatique avec le dernier email/mot de passe mémorisé. Un échec bascule sur le
        // formulaire manuel ci-dessous, avec l'email pré-rempli.
        var client = new LicenceClient(LicenceClient.UrlServeur);
        if (settings.EstRenseigne)
        {
            // This blocks until the attempt ends. Any failure yields null and falls through to the
            // window.
            var resultat = client
                .EssayerConnexionAsync(settings.Email, settings.MotDePasseEnClair, settings.Identifiant)
                .GetAwaiter().GetResult();
            if (resultat is not null)
            {
                // The display name is the personal identifier when one exists, otherwise the
                // email.
                LicenceSession.Current.Definir(resultat, settings.Identifiant.Length > 0 ? settings.Identifiant : settings.Email);
                LicenceSession.Current.DefinirIdentifiants(settings.Email, settings.MotDePasseEnClair, settings.Identifiant);
                return true;
            }
        }

        var window = new LicenceLoginWindow(settings.EstRenseigne ? settings.Email : null);
        // Remembered credentials were rejected, so the window explains why it opened.
        if (settings.EstRenseigne)
            window.AfficherErreurInitiale("Vos identifiants mémorisés ne sont plus valides — reconnectez-vous.");
        if (window.ShowDialog() == true && window.Resultat is not null)
        {
            LicenceSession.Current.Definir(window.Resultat, window.NomAffiche);
            LicenceSession.Current.DefinirIdentifiants(window.EmailUtilise, window.MotDePasseUtilise, window.IdentifiantUtilise);
            return true;
        }
        return false;
    }
}
