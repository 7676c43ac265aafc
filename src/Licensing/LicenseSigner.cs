using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace GenerateurLicence.Licensing;

public static class LicenseSigner
{
    public const string FileHeader = "TELVOMEX-LICENCE-V1";

    // Payload signe : tout sauf la signature elle-meme et les metadonnees
    // non-critiques (nom/email/telephone client).
    public static string BuildPayload(LicenseRequest req)
    {
        // Any change to field order, separator or date format breaks every signature issued
        // before.
        string dateStr = req.Expiry.ToString("yyyyMMdd");
        return $"{req.MachineId}|{dateStr}|{req.ApplicationCode}|{req.OptionsSerialisees}";
    }

    public static string Sign(RSA rsa, LicenseRequest req)
    {
        string payload = BuildPayload(req);
        // Encoding.ASCII turns non-ASCII characters into '?', so the signed bytes can differ from
        // the text.
        byte[] data = Encoding.ASCII.GetBytes(payload);
        // RSA PKCS#1 v1.5 over SHA-256; Convert.ToHexString yields uppercase hex.
        byte[] sig = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToHexString(sig);
    }

    /// <summary>
    /// Ecrit un fichier de licence au format texte simple, auto-descriptif.
    /// La cle publique n'est PAS embarquee ici.
    /// </summary>
    public static void WriteLicenseFile(string path, RSA rsa, LicenseRequest req)
    {
        string signature = Sign(rsa, req);
        var sb = new StringBuilder();
        sb.AppendLine(FileHeader);
        sb.AppendLine($"MACHINE_ID={req.MachineId}");
        sb.AppendLine($"EXPIRY={req.Expiry:yyyyMMdd}");
        sb.AppendLine($"APPLICATION={req.ApplicationCode}");
        sb.AppendLine($"OPTIONS={req.OptionsSerialisees}");
        sb.AppendLine($"CUSTOMER={req.CustomerName}");
        sb.AppendLine($"EMAIL={req.CustomerEmail}");
        sb.AppendLine($"TELEPHONE={req.CustomerTelephone}");
        sb.AppendLine($"VILLE={req.CustomerVille}");
        sb.AppendLine($"GRACE_JOURS={req.GraceJours}");
        sb.AppendLine($"SIGNATURE={signature}");
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
    }

    /// <summary>
    /// Calcule le code de desinstallation d'une licence. Dérivé du payload signe
    /// et du hex de signature.
    /// </summary>
    public static string CalculerCodeDesinstallation(LicenseRequest req, string signatureHex)
    {
        // Same fields as BuildPayload plus the signature hex; both must stay in step.
        string payload = $"{req.MachineId}|{req.Expiry:yyyyMMdd}|{req.ApplicationCode}|{req.OptionsSerialisees}|{signatureHex}";
        string hash = Convert.ToHexString(
            SHA256.HashData(Encoding.ASCII.GetBytes(payload))).Substring(0, 12);
        // Takes the first 12 hex characters of the hash, grouped 4-4-4, for example
        // ABCD-EF01-2345.
        return $"{hash[..4]}-{hash.Substring(4, 4)}-{hash.Substring(8, 4)}";
    }
    
    
}
