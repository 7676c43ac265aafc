using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GenerateurLicence.Licensing;

/// <summary>Lecture/écriture d'une donnée sauvegardée côté serveur GLLF, authentifiée par le compte de
/// l'opérateur actuellement connecté à l'application.</summary>
public class GllfDonneeClient
{
    private readonly string _urlBase;
    private readonly HttpClient _http;

    public GllfDonneeClient(string urlBase = "https://licence.example")
    {
        // The trailing slash is trimmed so that adding "/gllf/..." never yields a double slash.
        _urlBase = urlBase.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>Lit la valeur de <paramref name="cle"/> (chaîne JSON brute) depuis le serveur. Renvoie
    /// une chaîne vide si aucune donnée n'a encore été enregistrée pour cette clé ou en cas
    /// d'erreur.</summary>
    public async Task<string> ObtenirAsync(string cle)
    {
        try
        {
            // Every call re-sends the stored email and plaintext password; the server keeps no
            // token, so DefinirIdentifiants must have run first.
            var session = LicenceSession.Current;
            var response = await _http.PostAsJsonAsync(_urlBase + "/gllf/donnee/obtenir", new
            {
                email = session.EmailCompte,
                motDePasse = session.MotDePasseCompteEnClair,
                identifiant = session.IdentifiantUtilise,
                cle,
            });
            // A refusal, a network failure or a bad body all end up as "", so callers cannot tell
            // them apart from a key that was never saved.
            if (!response.IsSuccessStatusCode) return "";
            var body = await response.Content.ReadFromJsonAsync<ReponseJson>();
            return body?.Json ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Remplace la valeur de <paramref name="cle"/> par <paramref name="json"/> sur le serveur
    /// (chaîne JSON brute, déjà sérialisée par l'appelant). Lève une exception si le serveur refuse.</summary>
    public async Task DefinirAsync(string cle, string json)
    {
        // Unlike ObtenirAsync, errors are not caught here: network failures and refusals both
        // reach the caller, so a failed save is never lost silently.
        var session = LicenceSession.Current;
        var response = await _http.PostAsJsonAsync(_urlBase + "/gllf/donnee/definir", new
        {
            email = session.EmailCompte,
            motDePasse = session.MotDePasseCompteEnClair,
            identifiant = session.IdentifiantUtilise,
            cle,
            json,
        });
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Impossible d'enregistrer « {cle} » sur le serveur ({(int)response.StatusCode}).");
    }

    private record ReponseJson(string Json);

    /// <summary>Demande au serveur de relever la boîte de réception maintenant. Lève une exception
    /// portant le message du serveur en cas de refus.</summary>
    public async Task VerifierMaintenantAsync()
    {
        var session = LicenceSession.Current;
        var response = await _http.PostAsJsonAsync(_urlBase + "/gllf/imap/verifier-maintenant", new
        {
            email = session.EmailCompte,
            motDePasse = session.MotDePasseCompteEnClair,
            identifiant = session.IdentifiantUtilise,
        });
        if (!response.IsSuccessStatusCode)
        {
            // The raw response body is used as the error text, so whatever the server sends
            // becomes the message the user sees.
            var message = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
                ? "Vérification impossible." : message);
        }
    }
}
