/*
 * Tests the user store, backed by a JSON file in a per-instance temporary folder. It covers the
 * first administrator, login, adding and resetting users, removing administrators, per-user rights
 * and reloading. A successful login returns the 32-byte master key made for the first
 * administrator, and every user gets the same key; a failed login returns null.
 */
using GenerateurLicence.Security;

namespace GenerateurLicence.Tests;

public class UserStoreTests : IDisposable
{
    private readonly string _dossier = Directory.CreateTempSubdirectory("glic-").FullName;
    private string Fichier => Path.Combine(_dossier, "users.json");

    public void Dispose() => Directory.Delete(_dossier, true);

    [Fact]
    public void PremierAdministrateur_SeConnecteQuelleQueSoitLaCasseDuNom()
    {
        var store = new UserStore(Fichier);
        Assert.False(store.HasAnyUser);
        var masterKey = store.CreateFirstAdmin("Admin", "motdepasse1");

        Assert.Equal(32, masterKey.Length);
        // User names match ignoring case, while passwords are case-sensitive.
        Assert.Equal(masterKey, store.TryLogin("Admin", "motdepasse1"));
        Assert.Equal(masterKey, store.TryLogin("aDMIN", "motdepasse1"));
        Assert.Null(store.TryLogin("Admin", "Motdepasse1"));
        Assert.Null(store.TryLogin("inconnu", "motdepasse1"));
        Assert.True(store.Users.Single().IsAdmin);
        // Once any user exists, creating a first administrator again throws.
        Assert.Throws<InvalidOperationException>(() => store.CreateFirstAdmin("autre", "motdepasse2"));
    }

    [Fact]
    public void AjoutEtReinitialisation_GardentLaCleMaitreEtRemettentLesDroitsAZero()
    {
        var store = new UserStore(Fichier);
        var masterKey = store.CreateFirstAdmin("admin", "motdepasse1");
        store.AddOrResetUser(masterKey, "tech", "ancien-mdp", isAdmin: false);
        store.SetApplicationsAutorisees("tech", new List<string> { "LIASSE_FISCALE" });

        // Adding an existing name in another case resets that user: the old password stops
        // working, the count stays at two, and the allowed applications are cleared.
        store.AddOrResetUser(masterKey, "TECH", "nouveau-mdp", isAdmin: false);

        Assert.Equal(2, store.Users.Count);
        Assert.Null(store.TryLogin("tech", "ancien-mdp"));
        Assert.Equal(masterKey, store.TryLogin("tech", "nouveau-mdp"));
        Assert.Empty(store.GetApplicationsAutorisees("tech"));
    }

    [Fact]
    public void DernierAdministrateur_NePeutPasEtreSupprime()
    {
        var store = new UserStore(Fichier);
        var masterKey = store.CreateFirstAdmin("admin", "motdepasse1");
        store.AddOrResetUser(masterKey, "tech", "motdepasse2", isAdmin: false);

        // Removing the only administrator throws; once a second administrator exists, the first
        // one can be removed.
        Assert.Throws<InvalidOperationException>(() => store.RemoveUser("ADMIN"));
        store.RemoveUser("tech");
        store.AddOrResetUser(masterKey, "admin2", "motdepasse3", isAdmin: true);
        store.RemoveUser("admin");

        Assert.Equal("admin2", store.Users.Single().Username);
    }

    [Fact]
    public void Droits_LAdministrateurAToutLeTechnicienSaListe()
    {
        var store = new UserStore(Fichier);
        var masterKey = store.CreateFirstAdmin("admin", "motdepasse1");
        store.AddOrResetUser(masterKey, "tech", "motdepasse2", isAdmin: false);
        store.SetApplicationsAutorisees("tech", new List<string> { "LIASSE_FISCALE" });
        store.SetTraitementsBaseAutorises("tech", new List<string> { "SUPPRIMER" });

        // With the admin flag set, every code is allowed. A technician passes only for codes in
        // their own list, compared ignoring case, and an unknown user fails.
        Assert.True(store.PeutGenererPour("admin", true, "AUTRE"));
        Assert.True(store.PeutGenererPour("Tech", false, "liasse_fiscale"));
        Assert.False(store.PeutGenererPour("tech", false, "AUTRE"));
        Assert.False(store.PeutGenererPour("inconnu", false, "LIASSE_FISCALE"));
        Assert.True(store.PeutEffectuerTraitementBase("admin", true, "MODIFIER_IDENTITE_CLIENT"));
        Assert.True(store.PeutEffectuerTraitementBase("tech", false, "supprimer"));
        Assert.False(store.PeutEffectuerTraitementBase("tech", false, "MODIFIER_IDENTITE_CLIENT"));
    }

    [Fact]
    public void Rechargement_RetrouveUtilisateursDroitsEtLongueurMinimale()
    {
        var store = new UserStore(Fichier);
        var masterKey = store.CreateFirstAdmin("admin", "motdepasse1");
        store.AddOrResetUser(masterKey, "tech", "motdepasse2", isAdmin: false);
        store.SetTraitementsBaseAutorises("tech", new List<string> { "SUPPRIMER" });
        // A minimum length of zero comes back as one after reloading.
        store.SetLongueurMinimaleMotDePasse(0);

        // A second store on the same file sees the users, rights and master key written by the
        // first, without any explicit save, so each change reaches the file as it is made.
        var relu = new UserStore(Fichier);

        Assert.Equal(1, relu.LongueurMinimaleMotDePasse);
        Assert.Equal(new[] { "admin", "tech" }, relu.Users.Select(u => u.Username));
        Assert.Equal(new[] { "SUPPRIMER" }, relu.GetTraitementsBaseAutorises("tech"));
        Assert.Equal(masterKey, relu.TryLogin("tech", "motdepasse2"));
    }
}
