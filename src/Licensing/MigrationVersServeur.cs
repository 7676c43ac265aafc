using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using GenerateurLicence.Security;

namespace GenerateurLicence.Licensing;

/// <summary>
/// Migration ponctuelle des donnees administrateur locales (AppData) vers le serveur partage.
///
/// base_clients.enc (chiffre) est migree en premier : le fichier est dechiffre avec une cle
/// derivee d'une passphrase fixe propre a cette migration + sel fixe, puis son contenu est
/// envoye au serveur.
///
/// Le fichier d'origine n'est JAMAIS supprime par cette migration : il reste intact en
/// sauvegarde locale jusqu'à ce qu'on décide explicitement du contraire.
/// </summary>
public static class MigrationVersServeur
{
    /// <summary>
    /// Passphrase fixe, propre à cette migration.
    /// Ne sert qu'à lire le .enc d'origine : aucun utilisateur n'est jamais invité
    /// à saisir cette valeur.
    /// </summary>
    private const string FixedPassphrase = "<MIGRATION_PASSPHRASE_PLACEHOLDER>";
    /// <summary>
    /// The [..16] range needs at least 16 characters; the salt is the UTF-8 bytes of those
    /// characters.
    /// </summary>
    private static readonly byte[] FixedSalt =
        Encoding.UTF8.GetBytes("<MIGRATION_SALT_PLACEHOLDER>"[..16]);

    /// <summary>
    /// Lance la migration dans l'ordre documenté (base_clients d'abord), puis les données des
    /// techniciens (demandeurs, demandes en attente, emails vérifiés).
    /// Ignore en silence chaque clé s'il n'existe pas de fichier .enc/.json correspondant,
    /// ou si cette clé a déjà une valeur sur le serveur (pas de remplacement
    /// silencieux, fusion manuelle par l'administrateur au besoin).
    /// En cas d'erreur de déchiffrement/lecture d'un fichier d'origine, l'élément concerné est
    /// abandonné en signalant l'erreur, sans supprimer l'original.
    /// </summary>
    public static async Task ExecuterSiNecessaireAsync(GllfDonneeClient client, string dataDir)
    {
        // Base clients goes first. Each step catches its own errors, so a failure in one does not
        // stop the later steps.
        await MigrerBaseClientsAsync(client, Path.Combine(dataDir, "base_clients.enc"));

        // Les trois fichiers suivants sont en clair sur disque : leur contenu est envoyé tel quel.
        await MigrerListeJsonAsync(client, "Demandeurs",
            Path.Combine(dataDir, "demandeurs.json"));
        await MigrerListeJsonAsync(client, "PendingRequests",
            Path.Combine(dataDir, "demandes_en_attente.json"));
        await MigrerListeJsonAsync(client, "VerifiedEmails",
            Path.Combine(dataDir, "emails_verifies.json"));
    }

    private static async Task MigrerBaseClientsAsync(GllfDonneeClient client, string cheminLocal)
    {
        try
        {
            if (!File.Exists(cheminLocal)) return;

            // Skips when the server already holds a value, so existing shared data is never
            // overwritten.
            string existant = await client.ObtenirAsync("BaseClients");
            if (!string.IsNullOrEmpty(existant)) return;

            string json = File.ReadAllText(cheminLocal);
            Envelope? envelope = JsonSerializer.Deserialize<Envelope>(json);
            if (envelope is null) return;

            byte[] cle = CryptoHelpers.DeriveKey(FixedPassphrase, FixedSalt);
            byte[] cipherBuf = Convert.FromBase64String(envelope.DataBase64);
            byte[] plainBuf = CryptoHelpers.Decrypt(cle, cipherBuf);
            string records = Encoding.UTF8.GetString(plainBuf);

            // The decrypted text is sent unparsed, so it must already be the JSON list that
            // CustomerBaseStore reads.
            await client.DefinirAsync("BaseClients", records);
        }
        catch (Exception ex)
        {
            // Any failure (bad JSON, missing or invalid Base64, decryption, server call) ends only
            // this step and leaves the local file untouched.
            MessageBox.Show(
                "Échec de la migration de la base clients vers le serveur partagé : " + ex.Message +
                "\n\nVos données locales restent intactes (rien n'a été supprimé) - " +
                "contactez le support avant de continuer.",
                "Migration - Base clients", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Lit le fichier d'origine (clair) puis pousse son contenu au serveur via
    /// <see cref="GllfDonneeClient.DefinirAsync"/>. Ne touche jamais l'original, quelle
    /// que soit l'issue.
    /// </summary>
    private static async Task MigrerListeJsonAsync(
        GllfDonneeClient client, string cle, string cheminLocal)
    {
        try
        {
            if (!File.Exists(cheminLocal)) return;

            string existant = await client.ObtenirAsync(cle);
            if (!string.IsNullOrEmpty(existant)) return; // Serveur déjà alimenté : pas d'écrasement silencieux.

            string contenu = File.ReadAllText(cheminLocal);
            // An empty list counts as nothing to migrate, and the server key stays unset.
            if (string.IsNullOrWhiteSpace(contenu) || contenu.Trim() == "[]") return; // Absent/vide : rien à migrer.

            // The content is sent without validation; malformed JSON reaches the server as-is.
            await client.DefinirAsync(cle, contenu);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Échec de la migration de « {cle} » vers le serveur partagé : " + ex.Message +
                "\n\nVos données locales restent intactes (rien n'a été supprimé) - " +
                "contactez le support avant de continuer.",
                "Migration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Shape of the encrypted local file's JSON. A missing DataBase64 makes FromBase64String throw,
    /// and that error is reported.
    /// </summary>
    private record Envelope(
        [property: JsonPropertyName("SaltBase64")] string SaltBase64,
        [property: JsonPropertyName("DataBase64")] string DataBase64);
}
