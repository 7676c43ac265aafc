using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GenerateurLicence.Licensing;

/// <summary>Option accordée à la connexion : code de l'option et valeur associée.</summary>
public record OptionAccordee(string OptionCode, string Valeur);

/// <summary>
/// Deserialized from the /connexion response; property names must match the server's JSON fields.
/// </summary>
public record ResultatConnexion(
    string CompteId,
    string Type,      // "Compte" = connexion par le compte principal
    DateTime ExpirationUtc,
    List<OptionAccordee> Options)
{
    /// <summary>
    /// Only the option code is checked here; the option's value is ignored.
    /// </summary>
    public bool APermission(string optionCode) => Options.Any(o => o.OptionCode == optionCode);

    /// <summary>Vrai si l'utilisateur connecté est le compte principal, et non un identifiant
    /// complémentaire.</summary>
    public bool EstConnexionRacine => Type == "Compte";
}

/// <summary>Authentifie l'utilisateur, par email + mot de passe, auprès du serveur GLLF, qui renvoie les
/// droits accordés à son compte (validité et options).</summary>
public class LicenceClient
{
    private const string ApplicationCode = "GLLF";

    /// <summary>Adresse du serveur GLLF : la variable d'environnement GLLF_URL si elle est définie,
    /// sinon l'adresse par défaut des clients.</summary>
    public static string UrlServeur =>
        Environment.GetEnvironmentVariable("GLLF_URL") is { Length: > 0 } url ? url : "https://licence.example";

    private readonly string _urlBase;
    private readonly HttpClient _http;

    public LicenceClient(string urlBase = "https://licence.example")
    {
        _urlBase = urlBase.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<ResultatConnexion?> ConnexionAsync(string email, string motDePasse, string? identifiant = null)
    {
        // ApplicationCode tells the server which application's rights to return; identifiant is
        // sent as null for a plain account login.
        var response = await _http.PostAsJsonAsync(_urlBase + "/connexion", new
        {
            codeApplication = ApplicationCode,
            email,
            motDePasse,
            identifiant,
        });
        // Any non-success status, including wrong credentials, gives null; network errors still
        // throw here, which is why EssayerConnexionAsync exists.
        if (!response.IsSuccessStatusCode) return null;
        return await response.Content.ReadFromJsonAsync<ResultatConnexion>();
    }

    /// <summary>Variante silencieuse de <see cref="ConnexionAsync"/> pour une tentative automatique avec des
    /// identifiants déjà mémorisés (voir <see cref="LicenceGate"/>) : toute panne de réseau ou erreur
    /// renvoie simplement <c>null</c>.</summary>
    public async Task<ResultatConnexion?> EssayerConnexionAsync(string email, string motDePasse, string? identifiant = null)
    {
        try
        {
            return await ConnexionAsync(email, motDePasse, identifiant);
        }
        catch
        {
            return null;
        }
    }
}
