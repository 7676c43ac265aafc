/*
 * Keeps a JSON file of user accounts, with per-user permission lists and a minimum password
 * length, and protects a master key. CreateFirstAdmin generates that key once. Each account stores
 * a key wrapped under a key derived from its own password and salt, and TryLogin unwraps it. The
 * key returned by CreateFirstAdmin or a login is what AddOrResetUser takes to add or reset further
 * accounts. Changes are written out by Save, which rewrites the whole file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace GenerateurLicence.Security
{
    public class UserRecord
    {
        public string Username { get; set; } = "";
        public string SaltBase64 { get; set; } = "";
        public string WrappedMasterKeyBase64 { get; set; } = "";
        public bool IsAdmin { get; set; }
        /// <summary>
        /// Codes d applications pour lesquelles cet utilisateur peut generer une licence.
        /// Ignore pour un admin (acces a tout).
        /// </summary>
        public List<string> ApplicationsAutorisees { get; set; } = new();
        /// <summary>
        /// Codes de traitements de base autorises pour cet utilisateur.
        /// Ignore pour un admin (acces a tout).
        /// </summary>
        public List<string> TraitementsBaseAutorises { get; set; } = new();
    }

    public class UserStoreData
    {
        public List<UserRecord> Users { get; set; } = new();
        public int LongueurMinimaleMotDePasse { get; set; } = 8;
    }

    public class UserStore
    {
        private readonly string _path;
        private UserStoreData _data = new();

        public UserStore(string path)
        {
            _path = path;
            // With no file, the store starts empty, and the file is first created by a later Save.
            if (File.Exists(_path))
            {
                var json = File.ReadAllText(_path);
                // A JSON literal null deserializes to null, hence the fallback to empty data;
                // malformed JSON throws out of the constructor.
                _data = JsonSerializer.Deserialize<UserStoreData>(json) ?? new UserStoreData();
            }
        }

        public bool HasAnyUser => _data.Users.Count > 0;
        public IReadOnlyList<UserRecord> Users => _data.Users;
        public int LongueurMinimaleMotDePasse => _data.LongueurMinimaleMotDePasse;

        public void SetLongueurMinimaleMotDePasse(int longueur)
        {
            // Clamps to at least 1, so 0 or -5 are stored as 1, and larger values are kept as
            // given.
            _data.LongueurMinimaleMotDePasse = Math.Max(1, longueur);
            Save();
        }

        private void Save()
        {
            var json = JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_path, json);
        }

        public byte[] CreateFirstAdmin(string username, string password)
        {
            // Allowed only on an empty store, so a second call throws before any key is generated
            // or anything is written.
            if (HasAnyUser) throw new InvalidOperationException("Des utilisateurs existent deja.");
            var masterKey = CryptoHelpers.RandomBytes(32);
            AddUserInternal(username, password, isAdmin: true, masterKey);
            Save();
            return masterKey;
        }

        public byte[]? TryLogin(string username, string password)
        {
            // Usernames match with ordinal case-insensitive comparison, so "Admin" and "admin" are
            // the same account in every lookup of this class.
            var record = _data.Users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            // An unknown user and a CryptographicException raised in the steps below both give
            // null, so callers cannot tell them apart; a non-null result is the unwrapped key
            // bytes.
            if (record == null) return null;
            try
            {
                var salt = Convert.FromBase64String(record.SaltBase64);
                var pwKey = CryptoHelpers.DeriveKey(password, salt);
                var wrapped = Convert.FromBase64String(record.WrappedMasterKeyBase64);
                return CryptoHelpers.Decrypt(pwKey, wrapped);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        public bool UserExists(string username)
            => _data.Users.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Ajoute un utilisateur (ou reinitialise son mot de passe s'il existe deja).
        /// </summary>
        public void AddOrResetUser(byte[] masterKey, string username, string password, bool isAdmin)
        {
            var existant = _data.Users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            // Replacing the record rather than updating it also clears both permission lists and
            // moves the user to the end of the list; IsAdmin takes the new argument.
            if (existant != null) _data.Users.Remove(existant);
            AddUserInternal(username, password, isAdmin, masterKey);
            Save();
        }

        public void SetApplicationsAutorisees(string username, List<string> codes)
        {
            var user = _data.Users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            if (user == null) return;
            // The caller's list object itself is stored, so later changes to it alter the record
            // in memory; unknown usernames are ignored without saving.
            user.ApplicationsAutorisees = codes;
            Save();
        }

        public List<string> GetApplicationsAutorisees(string username)
            => _data.Users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase))?.ApplicationsAutorisees ?? new List<string>();

        public bool PeutGenererPour(string username, bool isAdmin, string applicationCode)
        {
            // The admin flag comes from the caller, not from the stored record, and allows every
            // code; otherwise the code must appear in the user's list, compared ignoring case.
            if (isAdmin) return true;
            var user = _data.Users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            return user != null && user.ApplicationsAutorisees.Any(c => c.Equals(applicationCode, StringComparison.OrdinalIgnoreCase));
        }

        public void SetTraitementsBaseAutorises(string username, List<string> codes)
        {
            var user = _data.Users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            if (user == null) return;
            user.TraitementsBaseAutorises = codes;
            Save();
        }

        public List<string> GetTraitementsBaseAutorises(string username)
            => _data.Users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase))?.TraitementsBaseAutorises ?? new List<string>();

        public bool PeutEffectuerTraitementBase(string username, bool isAdmin, string traitementCode)
        {
            // Same rule as PeutGenererPour, applied to the base treatment list.
            if (isAdmin) return true;
            var user = _data.Users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            return user != null && user.TraitementsBaseAutorises.Any(c => c.Equals(traitementCode, StringComparison.OrdinalIgnoreCase));
        }

        public void RemoveUser(string username)
        {
            // Only removing an admin while at most one admin exists is blocked: with two admins
            // either may go, and non-admins can always be removed.
            if (_data.Users.Count(u => u.IsAdmin) <= 1 &&
                _data.Users.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase) && u.IsAdmin))
                throw new InvalidOperationException("Impossible de supprimer le dernier administrateur.");
            // An unknown name removes nothing but the file is still rewritten.
            _data.Users.RemoveAll(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            Save();
        }

        private void AddUserInternal(string username, string password, bool isAdmin, byte[] masterKey)
        {
            // A fresh 16-byte salt on each call means the same password gives a different salt and
            // wrapped value each time an account is added or reset.
            var salt = CryptoHelpers.RandomBytes(16);
            var pwKey = CryptoHelpers.DeriveKey(password, salt);
            var wrapped = CryptoHelpers.Encrypt(pwKey, masterKey);
            _data.Users.Add(new UserRecord
            {
                Username = username,
                SaltBase64 = Convert.ToBase64String(salt),
                WrappedMasterKeyBase64 = Convert.ToBase64String(wrapped),
                IsAdmin = isAdmin
            });
        }
    }
}
