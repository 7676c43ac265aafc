using System.Security.Cryptography;

namespace GenerateurLicence.Security
{
    /// <summary>
    /// Primitives communes : derivation de cle (PBKDF2-SHA256) et chiffrement authentifie
    /// (AES-GCM). Le nonce et le tag sont conserves avec le chiffre : nonce | tag | chiffre.
    /// </summary>
    public static class CryptoHelpers
    {
        private const int Iterations = 100_000;
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] RandomBytes(int count) => RandomNumberGenerator.GetBytes(count);

        public static byte[] DeriveKey(string password, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);

        public static byte[] Encrypt(byte[] key, byte[] plain)
        {
            var result = new byte[NonceSize + TagSize + plain.Length];
            var nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
            return result;
        }

        /// <summary>
        /// A wrong key or altered data fails the tag check and throws CryptographicException.
        /// </summary>
        public static byte[] Decrypt(byte[] key, byte[] data)
        {
            if (data.Length < NonceSize + TagSize) throw new CryptographicException("Donnees chiffrees tronquees.");
            var plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            return plain;
        }
    }
}
