using System.IO;
using System.Security.Cryptography;

namespace GenerateurLicence.Security
{
    /// <summary>
    /// Cle privee RSA de signature des licences, conservee chiffree sous la cle maitre des
    /// utilisateurs (voir UserStore). La cle publique est ecrite en clair a cote, au format PEM :
    /// les applications s'en servent pour verifier les licences.
    /// </summary>
    public class PrivateKeyStore
    {
        public const string NomFichierClePublique = "public_key.pem";

        private readonly string _path;

        public PrivateKeyStore(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Throws when the file is missing, and CryptographicException when the master key is not
        /// the one the key was saved under.
        /// </summary>
        public RSA LoadDecrypted(byte[] masterKey)
        {
            var pkcs8 = CryptoHelpers.Decrypt(masterKey, File.ReadAllBytes(_path));
            var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(pkcs8, out _);
            return rsa;
        }

        /// <summary>
        /// Cree une nouvelle cle RSA 2048, l'enregistre chiffree sous la cle maitre et ecrit la cle
        /// publique dans le meme dossier.
        /// </summary>
        public void GenerateAndSave(byte[] masterKey)
        {
            using var rsa = RSA.Create(2048);
            var dossier = Path.GetDirectoryName(Path.GetFullPath(_path))!;
            Directory.CreateDirectory(dossier);
            File.WriteAllBytes(_path, CryptoHelpers.Encrypt(masterKey, rsa.ExportPkcs8PrivateKey()));
            File.WriteAllText(Path.Combine(dossier, NomFichierClePublique), rsa.ExportSubjectPublicKeyInfoPem());
        }
    }
}
