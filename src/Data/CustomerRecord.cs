namespace GenerateurLicence.Data;

using System.Text.Json.Serialization;

/// <summary>
/// One row of the shared customer base, stored as JSON by CustomerBaseStore; every property except
/// IsSelectedForTraitement is persisted.
/// </summary>
public class CustomerRecord
{
    /// <summary>
    /// Strings default to empty, so stored JSON that lacks a field deserializes with empty values
    /// rather than null.
    /// </summary>
    public string Editeur { get; set; } = "";
    public string Societe { get; set; } = "";
    public string Ville { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string Email { get; set; } = "";
    public string NumeroSerie { get; set; } = "";
    public string MAJ { get; set; } = "";
    public string DLU { get; set; } = "";
    public string Authenticite { get; set; } = "";
    public string Operateur { get; set; } = "";

    /// <summary>Demandeur (technicien) à l'origine de la demande.</summary>
    public string Demandeur { get; set; } = "";
    public string DateCreation { get; set; } = "";

    public string ColonneM { get; set; } = "";
    public string Poste { get; set; } = "";
    public string TypeProduit { get; set; } = "";

    /// <summary>Code de l'application concernée (voir <see cref="ApplicationDefinition.Code"/>).</summary>
    public string ApplicationCode { get; set; } = "";

    public string CodeAnnuel { get; set; } = "";

    /// <summary>Code permettant de désinstaller la licence côté client.</summary>
    public string CodeDesinstallation { get; set; } = "";

    /// <summary>
    /// Bool flags default to false when they are absent from stored JSON.
    /// </summary>
    public bool ImporteDepuisAncienGenerateur { get; set; }

    /// <summary>Le client a demandé à n'être jamais relancé pour un nouvel abonnement après expiration de ses licences.</summary>
    public bool DluSuiviDesactive { get; set; }

    /// <summary>Le serveur a confirmé que la licence de ce produit est absente (révoquée).</summary>
    public bool LicenceSupprimeeConfirmee { get; set; }

    /// <summary>
    /// Sélection d'une fiche client pour les traitements groupés (modifier identité,
    /// marquer emails de confiance, supprimer).
    /// NE PAS sérialiser : la sélection n'est pas persistée avec les fiches clients.
    /// </summary>
    [JsonIgnore]
    public bool IsSelectedForTraitement { get; set; }
}
