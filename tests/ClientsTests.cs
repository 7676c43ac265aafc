/*
 * Tests the sign-in client and the data client against the in-process GLLF server, and against a
 * loopback port where nothing listens. Together they pin down which calls throw and which fall
 * back to null or an empty string.
 */
using GenerateurLicence.Licensing;

namespace GenerateurLicence.Tests;

public class ClientsTests : IClassFixture<ServeurGllf>
{
    private readonly ServeurGllf _serveur;

    public ClientsTests(ServeurGllf serveur) => _serveur = serveur;

    /// <summary>An address on this machine where nothing listens.</summary>
    private static string AdresseSansServeur() => $"http://127.0.0.1:{ServeurGllf.PortLibre()}";

    [Fact]
    public async Task Connexion_RefuseeParLeServeur()
    {
        var client = new LicenceClient(_serveur.Url);
        Assert.Null(await client.ConnexionAsync("operateur@example.com", "secret"));

        var injoignable = new LicenceClient(AdresseSansServeur());
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => injoignable.ConnexionAsync("operateur@example.com", "secret"));
        // The Essayer variant returns null for the connection failure that the plain call throws,
        // the same result as a refusal.
        Assert.Null(await injoignable.EssayerConnexionAsync("operateur@example.com", "secret"));
    }

    [Fact]
    public async Task Definir_LeveUneExceptionSiLeServeurRefuseOuEstInjoignable()
    {
        // An empty key makes the server answer 400, and the client turns that status into an
        // InvalidOperationException whose message carries the code.
        var erreur = await Assert.ThrowsAsync<InvalidOperationException>(() => _serveur.Client.DefinirAsync("", "[]"));
        Assert.Contains("(400)", erreur.Message);

        var injoignable = new GllfDonneeClient(AdresseSansServeur());
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => injoignable.DefinirAsync("Demandeurs", "[]"));
        // Reading from an unreachable server yields an empty string, while writing throws.
        Assert.Equal("", await injoignable.ObtenirAsync("Demandeurs"));
    }

    [Fact]
    public async Task VerifierMaintenant_AboutitEtRapporteUnRefus()
    {
        await _serveur.Client.VerifierMaintenantAsync();

        var erreur = await Assert.ThrowsAsync<InvalidOperationException>(() => new GllfDonneeClient(_serveur.Url + "/inconnu").VerifierMaintenantAsync());
        Assert.Equal("Vérification impossible.", erreur.Message);
    }
}
