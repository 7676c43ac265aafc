/*
 * Follows the licence chain from the first administrator's master key to a signed file, which is
 * then checked with the public key written next to the encrypted private key. The tests also cover
 * the key store's failures and the options text format. Each test instance works in its own
 * temporary folder, removed on dispose.
 */
using System.Security.Cryptography;
using System.Text;
using GenerateurLicence.Licensing;
using GenerateurLicence.Security;

namespace GenerateurLicence.Tests;

public class LicenceTests : IDisposable
{
    private readonly string _dossier = Directory.CreateTempSubdirectory("glic-").FullName;

    public void Dispose() => Directory.Delete(_dossier, true);

    /// <summary>
    /// Every field the file writes is filled, so each one can be checked against its line.
    /// </summary>
    private static LicenseRequest Demande() => new()
    {
        MachineId = "PC-0042",
        ApplicationCode = "LIASSE_FISCALE",
        Expiry = new DateOnly(2030, 6, 30),
        Options = new() { new("SAGE"), new("CONSOLIDATION", "20") },
        CustomerName = "Dupont SA",
        CustomerEmail = "compta@dupont.example.com",
        CustomerTelephone = "0102030405",
        CustomerVille = "Lyon",
        GraceJours = 15,
    };

    [Fact]
    public void LicenceSigneeParLaCleDuPremierAdministrateur_SeVerifieAvecLaClePublique()
    {
        var masterKey = new UserStore(Path.Combine(_dossier, "users.json")).CreateFirstAdmin("admin", "motdepasse1");
        var keyStore = new PrivateKeyStore(Path.Combine(_dossier, "private_key.enc"));
        keyStore.GenerateAndSave(masterKey);
        using var rsa = keyStore.LoadDecrypted(masterKey);

        var req = Demande();
        var fichier = Path.Combine(_dossier, "licence.xdlic");
        LicenseSigner.WriteLicenseFile(fichier, rsa, req);

        var lignes = File.ReadAllLines(fichier);
        Assert.Equal(LicenseSigner.FileHeader, lignes[0]);
        // Every line after the header is KEY=VALUE, and splitting at the first '=' leaves any
        // later '=' inside the value.
        var champs = lignes.Skip(1).ToDictionary(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..]);
        Assert.Equal("PC-0042", champs["MACHINE_ID"]);
        Assert.Equal("20300630", champs["EXPIRY"]);
        Assert.Equal("LIASSE_FISCALE", champs["APPLICATION"]);
        Assert.Equal("SAGE;CONSOLIDATION:20", champs["OPTIONS"]);
        Assert.Equal("Dupont SA", champs["CUSTOMER"]);
        Assert.Equal("compta@dupont.example.com", champs["EMAIL"]);
        Assert.Equal("0102030405", champs["TELEPHONE"]);
        Assert.Equal("Lyon", champs["VILLE"]);
        Assert.Equal("15", champs["GRACE_JOURS"]);

        using var publique = RSA.Create();
        // The public key file is expected in the same folder as the encrypted private key, under
        // the name PrivateKeyStore exposes.
        publique.ImportFromPem(File.ReadAllText(Path.Combine(_dossier, PrivateKeyStore.NomFichierClePublique)));
        var signature = Convert.FromHexString(champs["SIGNATURE"]);
        // The hex SIGNATURE covers the ASCII bytes of BuildPayload, signed with SHA-256 and PKCS#1
        // v1.5 padding. Moving the expiry by one day must break the signature, which shows the
        // date is inside the signed payload.
        Assert.True(publique.VerifyData(Encoding.ASCII.GetBytes(LicenseSigner.BuildPayload(req)), signature,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        req.Expiry = req.Expiry.AddDays(1);
        Assert.False(publique.VerifyData(Encoding.ASCII.GetBytes(LicenseSigner.BuildPayload(req)), signature,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", LicenseSigner.CalculerCodeDesinstallation(req, champs["SIGNATURE"]));
    }

    [Fact]
    public void CleePrivee_RefuseUneAutreCleMaitreEtUnFichierAbsent()
    {
        var keyStore = new PrivateKeyStore(Path.Combine(_dossier, "private_key.enc"));
        // With no key file yet, loading fails with an I/O error; once a key is saved, a different
        // master key fails in decryption instead.
        Assert.ThrowsAny<IOException>(() => keyStore.LoadDecrypted(CryptoHelpers.RandomBytes(32)));
        keyStore.GenerateAndSave(CryptoHelpers.RandomBytes(32));
        Assert.ThrowsAny<CryptographicException>(() => keyStore.LoadDecrypted(CryptoHelpers.RandomBytes(32)));
    }

    [Fact]
    public void FormatOptions_AllerRetour()
    {
        var options = new List<OptionSelectionnee> { new("SAGE"), new("CONSOLIDATION", "20"), new("URL", "a:b") };
        var texte = LicenseOptionsFormat.Serialiser(options);
        // Only the first ':' separates name from value, so a value may itself contain colons.
        Assert.Equal("SAGE;CONSOLIDATION:20;URL:a:b", texte);
        Assert.Equal(options, LicenseOptionsFormat.Parser(texte));
        // Empty segments are skipped, and null parses to an empty list.
        Assert.Equal(options.Take(1), LicenseOptionsFormat.Parser(";SAGE;;"));
        Assert.Empty(LicenseOptionsFormat.Parser(null));
    }
}
