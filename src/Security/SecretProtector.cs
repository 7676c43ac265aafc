/*
 * Encrypts and decrypts text with Windows DPAPI for the current user, with a fixed extra entropy
 * value, and passes the ciphertext around as Base64. An empty or null input gives an empty string
 * in both directions, and Unprotect also returns an empty string on any failure.
 */
using System.Security.Cryptography;
using System.Text;

namespace GenerateurLicence.Security
{
    /// <summary>
    /// Chiffre/dechiffre un secret via DPAPI Windows (CurrentUser).
    /// Le resultat est lisible uniquement par le meme utilisateur Windows sur la meme machine.
    /// </summary>
    public static class SecretProtector
    {
        /// <summary>
        /// Any ciphertext is bound to these exact bytes, so changing this string makes every
        /// earlier value fail to decrypt and come back empty.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GenerateurLicence.Licence.v1");

        public static string Protect(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            var data = Encoding.UTF8.GetBytes(plainText);
            var encrypted = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        public static string Unprotect(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return "";
            try
            {
                var encrypted = Convert.FromBase64String(cipherText);
                var data = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                // Failures such as bad Base64 or data protected for another user or machine cannot
                // be told apart from empty input.
                return "";
            }
        }
    }
}
