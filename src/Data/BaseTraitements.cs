/*
 * Lists the batch actions offered on customer records, pairing each stable code constant with the
 * French label shown to the user.
 */
namespace GenerateurLicence.Data;

public static class BaseTraitements
{
    public const string Supprimer = "SUPPRIMER";
    public const string MarquerEmailConfiance = "MARQUER_EMAIL_CONFIANCE";
    public const string ModifierIdentiteClient = "MODIFIER_IDENTITE_CLIENT";

    public static readonly (string Code, string Libelle)[] Tous =
    {
        (Supprimer, "Supprimer les lignes cochées"),
        (MarquerEmailConfiance, "Ajouter les emails aux adresses de confiance"),
        (ModifierIdentiteClient, "Modifier Société/Ville/Email/Téléphone d'une fiche"),
    };
}
