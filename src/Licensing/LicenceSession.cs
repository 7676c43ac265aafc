using System;
using System.Collections.Generic;
using System.Linq;

namespace GenerateurLicence.Licensing;

/// <summary>Session de connexion établie au démarrage de l'application (voir LicenceGate).</summary>
public sealed class LicenceSession
{
    public static LicenceSession Current { get; } = new();

    private LicenceSession() { }

    public bool EstConnecte { get; private set; }
    public DateTime ExpirationUtc { get; private set; }
    public string CompteId { get; private set; } = "";
    public string Type { get; private set; } = "Compte";
    public string NomAffiche { get; private set; } = "";

    /// <summary>Email + mot de passe (en clair, en mémoire) actuellement utilisés par ce client —
    /// nécessaires aux requêtes authentifiées vers le serveur GLLF (voir <see cref="GllfDonneeClient"/>).</summary>
    public string EmailCompte { get; private set; } = "";
    public string MotDePasseCompteEnClair { get; private set; } = "";
    public string IdentifiantUtilise { get; private set; } = "";

    /// <summary>
    /// Ordinal comparison, so option codes are case-sensitive.
    /// </summary>
    private HashSet<string> _options = new(StringComparer.Ordinal);

    public bool EstConnexionRacine => Type == "Compte";

    /// <summary>
    /// Replaces the whole previous session state, including the option set, rather than merging
    /// into it.
    /// </summary>
    public void Definir(ResultatConnexion resultat, string nomAffiche)
    {
        EstConnecte = true;
        ExpirationUtc = resultat.ExpirationUtc;
        CompteId = resultat.CompteId;
        Type = resultat.Type;
        NomAffiche = nomAffiche;
        _options = resultat.Options.Select(o => o.OptionCode).ToHashSet(StringComparer.Ordinal);
    }

    public void DefinirIdentifiants(string email, string motDePasseEnClair, string identifiant)
    {
        EmailCompte = email;
        MotDePasseCompteEnClair = motDePasseEnClair;
        IdentifiantUtilise = identifiant;
    }

    /// <summary>
    /// Returns false before Definir has run, whatever options are known.
    /// </summary>
    public bool APermission(string optionCode) => EstConnecte && _options.Contains(optionCode);
}
