// Stand-in for the GLLF server (not the real one), for running the program and its tests here.
// - POST /connexion, the licence and sign-in service: always refused (401).
// - POST /gllf/donnee/obtenir and /gllf/donnee/definir: the key/value data store every store of
//   the program relies on, kept in memory for the life of the process.
// - POST /gllf/imap/verifier-maintenant: answers 200 and reads no mailbox; the program then finds
//   whatever the "PendingRequests" key holds.
// Start: dotnet run --project stubs/GllfServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;

namespace GllfServer;

public static class Program
{
    public static void Main(string[] args) => Creer(args).Run();

    public static WebApplication Creer(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var donnees = new ConcurrentDictionary<string, string>();

        app.MapPost("/connexion", () => Results.Unauthorized());

        app.MapPost("/gllf/donnee/obtenir", (RequeteDonnee requete) =>
            string.IsNullOrEmpty(requete.Cle)
                ? Results.BadRequest("Clé manquante.")
                : Results.Ok(new { json = donnees.GetValueOrDefault(requete.Cle, "") }));

        app.MapPost("/gllf/donnee/definir", (RequeteDonnee requete) =>
        {
            if (string.IsNullOrEmpty(requete.Cle)) return Results.BadRequest("Clé manquante.");
            donnees[requete.Cle] = requete.Json ?? "";
            return Results.Ok();
        });

        app.MapPost("/gllf/imap/verifier-maintenant", () => Results.Ok());

        return app;
    }

    public record RequeteDonnee(string? Cle, string? Json);
}
