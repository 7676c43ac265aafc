using System;
using System.IO;
using System.Text.Json;
using GenerateurLicence.Security;

namespace GenerateurLicence.Licensing;

/// <summary>
/// Email + mot de passe mémorisés pour la reconnexion automatique au démarrage (mot de passe stocké
/// protégé par <c>SecretProtector</c>).
/// </summary>
public sealed class LicenceSettings
{
    public string Email { get; set; } = "";
    /// <summary>Identifiant personnel utilisé à la connexion, s'il y en a un.</summary>
    public string Identifiant { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GenerateurLicence", "licence.json");

    /// <summary>
    /// A saved identifier is not required; email plus protected password is enough for the
    /// automatic attempt.
    /// </summary>
    public bool EstRenseigne => Email.Length > 0 && ProtectedPassword.Length > 0;

    public static LicenceSettings Load()
    {
        try
        {
            // A file that is corrupt or unreadable is treated as absent: empty settings, so the
            // user is sent to the manual form.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LicenceSettings>(File.ReadAllText(FilePath)) ?? new LicenceSettings();
        }
        catch { }
        return new LicenceSettings();
    }

    /// <summary>Oublie les identifiants mémorisés : la prochaine connexion repassera par le formulaire
    /// manuel (voir <c>LicenceGate</c>).</summary>
    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The password is written only in its protected form; Email and Identifiant are stored
            // in plain JSON.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Decrypted again on each read, never cached.
    /// </summary>
    public string MotDePasseEnClair => SecretProtector.Unprotect(ProtectedPassword);

    public void Definir(string email, string motDePasseEnClair, string identifiant = "")
    {
        Email = email;
        ProtectedPassword = SecretProtector.Protect(motDePasseEnClair);
        Identifiant = identifiant;
    }
}
