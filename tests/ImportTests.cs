/*
 * Checks both Excel importers on workbooks built in a temporary folder that is deleted after each
 * test, then checks their merge rules into an existing customer list. The reading tests check
 * which rows are kept and how cells map to record fields. The merging tests check the match keys,
 * the counts of added and updated records, and which side wins.
 */
using ClosedXML.Excel;
using GenerateurLicence.Data;

namespace GenerateurLicence.Tests;

/// <summary>Both Excel imports, on workbooks written here with ClosedXML.</summary>
public class ImportTests : IDisposable
{
    private readonly string _dossier = Directory.CreateTempSubdirectory("glic-").FullName;

    public void Dispose() => Directory.Delete(_dossier, true);

    /// <summary>
    /// Writes the given cells as text into one sheet of a new, uniquely named workbook and returns
    /// its path. With no cells it gives an empty sheet, which is enough to test the sheet-name
    /// check.
    /// </summary>
    private string Classeur(string feuille, params (int Ligne, string Colonne, string Valeur)[] cellules)
    {
        var chemin = Path.Combine(_dossier, Guid.NewGuid().ToString("N") + ".xlsx");
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet(feuille);
        foreach (var (ligne, colonne, valeur) in cellules)
            sheet.Cell(ligne, colonne).Value = valeur;
        workbook.SaveAs(chemin);
        return chemin;
    }

    [Fact]
    public void BaseExterne_LitLesLignesAvecNumeroDeSerieDepuisLaTroisieme()
    {
        // Only rows 3 and 5 must come back: row 2 sits above the data start, and row 4 has no
        // serial number in column F.
        var chemin = Classeur("base",
            (2, "F", "EN-TETE"),
            (3, "B", "Dupont SA"), (3, "E", "compta@dupont.example.com"), (3, "F", " PC-1 "), (3, "O", "Consolidation (20)"),
            (4, "B", "Sans numéro"),
            (5, "B", "Martin"), (5, "F", "PC-2"), (5, "L", "2024-01-05"));

        var lignes = ExternalBaseImporter.ReadFromWorkbook(chemin);

        Assert.Equal(new[] { "PC-1", "PC-2" }, lignes.Select(l => l.NumeroSerie));
        // The company comes from B, the email from E and the product from O. The editor and the
        // imported flag are not in the sheet, so the importer must fill them in.
        Assert.Equal(("Dupont SA", "compta@dupont.example.com", "Consolidation (20)", "CymeDor", true),
            (lignes[0].Societe, lignes[0].Email, lignes[0].TypeProduit, lignes[0].Editeur, lignes[0].ImporteDepuisAncienGenerateur));
        Assert.Equal("2024-01-05", lignes[1].DateCreation);

        var erreur = Assert.Throws<InvalidOperationException>(() => ExternalBaseImporter.ReadFromWorkbook(Classeur("Feuil1")));
        Assert.Contains("BASE", erreur.Message);
    }

    [Fact]
    public void BaseExterne_FusionSelonEmailEtDate()
    {
        // There is one existing record per rule, matched on serial number with case ignored. A
        // record with an email keeps its identity and only takes the imported editor. Equal dates
        // let the import replace it, while an older or unreadable import date keeps the old
        // record. With no date on either side the import wins, and an unknown serial is appended.
        var existante = new List<CustomerRecord>
        {
            new() { NumeroSerie = "AVEC-EMAIL", Email = "a@example.com", Societe = "Ancienne", Editeur = "X" },
            new() { NumeroSerie = "PLUS-RECENT", Societe = "Ancienne", DateCreation = "2024-01-01" },
            new() { NumeroSerie = "PLUS-ANCIEN", Societe = "Ancienne", DateCreation = "2024-06-01" },
            new() { NumeroSerie = "DATE-CONNUE", Societe = "Ancienne", DateCreation = "2024-06-01" },
            new() { NumeroSerie = "SANS-DATE", Societe = "Ancienne" },
        };
        var importees = new List<CustomerRecord>
        {
            new() { NumeroSerie = "avec-email", Societe = "Nouvelle", Editeur = "CymeDor" },
            new() { NumeroSerie = "PLUS-RECENT", Societe = "Nouvelle", DateCreation = "2024-01-01" },
            new() { NumeroSerie = "PLUS-ANCIEN", Societe = "Nouvelle", DateCreation = "2024-01-01" },
            new() { NumeroSerie = "DATE-CONNUE", Societe = "Nouvelle", DateCreation = "illisible" },
            new() { NumeroSerie = "SANS-DATE", Societe = "Nouvelle", DateCreation = "" },
            new() { NumeroSerie = "NOUVEAU", Societe = "Nouvelle" },
        };

        var (ajoutes, misAJour) = ExternalBaseImporter.Merge(existante, importees);

        Assert.Equal((1, 2), (ajoutes, misAJour));
        var parSerie = existante.ToDictionary(r => r.NumeroSerie);
        Assert.Equal(("Ancienne", "CymeDor"), (parSerie["AVEC-EMAIL"].Societe, parSerie["AVEC-EMAIL"].Editeur));
        Assert.Equal("Nouvelle", parSerie["PLUS-RECENT"].Societe);
        Assert.Equal("Ancienne", parSerie["PLUS-ANCIEN"].Societe);
        Assert.Equal("Ancienne", parSerie["DATE-CONNUE"].Societe);
        Assert.Equal("Nouvelle", parSerie["SANS-DATE"].Societe);
        Assert.Equal("Nouvelle", parSerie["NOUVEAU"].Societe);
    }

    [Fact]
    public void AuthenticitesSage_NeGardentQueLesLignesCymeDorDateesEtNumerotees()
    {
        // Only row 2 must survive. Rows 1 and 5 have no serial in C, row 3 names another editor in
        // K, and row 4's date in F cannot be read. Row 2's K value differs from the expected
        // editor only by case and surrounding spaces.
        var chemin = Classeur("Logiciels",
            (1, "A", "Société"), (1, "K", "CymeDor"),
            (2, "A", " Dupont SA "), (2, "C", "S-1"), (2, "E", "LIASSE"), (2, "F", "2025-03-31"), (2, "H", "CA-1"), (2, "J", "AUTH-1"), (2, "K", " cymedor "),
            (3, "A", "Autre revendeur"), (3, "C", "S-2"), (3, "F", "2025-03-31"), (3, "K", "Autre"),
            (4, "A", "Date illisible"), (4, "C", "S-3"), (4, "F", "bientôt"), (4, "K", "CymeDor"),
            (5, "A", "Sans numéro"), (5, "F", "2025-03-31"), (5, "K", "CymeDor"));

        var ligne = Assert.Single(SageAuthenticitesImporter.ReadFromWorkbook(chemin));

        // The company is trimmed, the F date is rewritten as dd/MM/yyyy in DLU, and Email stays
        // empty.
        Assert.Equal(("Sage", "Dupont SA", "S-1", "LIASSE", "31/03/2025", "CA-1", "AUTH-1", ""),
            (ligne.Editeur, ligne.Societe, ligne.NumeroSerie, ligne.ApplicationCode, ligne.DLU, ligne.CodeAnnuel, ligne.Authenticite, ligne.Email));
        Assert.Throws<InvalidOperationException>(() => SageAuthenticitesImporter.ReadFromWorkbook(Classeur("BASE")));
    }

    [Fact]
    public void AuthenticitesSage_FusionSurNumeroEtApplication()
    {
        // Matching uses serial number and application code together, with case ignored. The first
        // import updates record 0 but leaves the email and telephone it does not carry. The second
        // import overwrites an email, and the PAIE row is a new pair, so it is appended.
        var existante = new List<CustomerRecord>
        {
            new() { NumeroSerie = "S-1", ApplicationCode = "LIASSE", Email = "garde@example.com", Societe = "Ancienne", Telephone = "01" },
            new() { NumeroSerie = "S-2", ApplicationCode = "LIASSE", Email = "ancien@example.com" },
        };
        var importees = new List<CustomerRecord>
        {
            new() { NumeroSerie = "s-1", ApplicationCode = "liasse", Societe = "Nouvelle", Editeur = "Sage", DLU = "31/03/2025" },
            new() { NumeroSerie = "S-2", ApplicationCode = "LIASSE", Email = "nouveau@example.com" },
            new() { NumeroSerie = "S-1", ApplicationCode = "PAIE", Societe = "Autre produit" },
        };

        var (ajoutes, misAJour) = SageAuthenticitesImporter.Merge(existante, importees);

        Assert.Equal((1, 2), (ajoutes, misAJour));
        Assert.Equal(("Nouvelle", "Sage", "31/03/2025", "garde@example.com", "01"),
            (existante[0].Societe, existante[0].Editeur, existante[0].DLU, existante[0].Email, existante[0].Telephone));
        Assert.Equal("nouveau@example.com", existante[1].Email);
        Assert.Equal("PAIE", existante[2].ApplicationCode);
    }
}
