using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace GenerateurLicence.Data;

public static class ExternalBaseImporter
{
    /// <summary>
    /// Importe les lignes de la feuille "BASE" d'un classeur externe (.xlsx).
    /// Colonne F=§ (NumeroSerie), ..., O=Logiciels (= TypeProduit), lignes 3 à fin.
    /// </summary>
    public static List<CustomerRecord> ReadFromWorkbook(string path)
    {
        var imported = new List<CustomerRecord>();
        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheets.FirstOrDefault(s =>
            s.Name.Equals("BASE", StringComparison.OrdinalIgnoreCase));
        if (sheet == null) throw new InvalidOperationException("Ce classeur ne contient pas de feuille nommée \"BASE\".");

        // LastRowUsed returns null on an empty sheet; 0 then makes the loop below run zero times.
        int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;

        // Rows 1 and 2 are never read; data is taken from row 3 onwards.
        for (int row = 3; row <= lastRow; row++)
        {
            var numeroSerie = sheet.Cell(row, "F").GetString().Trim();
            // Rows with no serial number in column F are dropped, since the merge matches on that
            // value only.
            if (string.IsNullOrWhiteSpace(numeroSerie)) continue;

            imported.Add(new CustomerRecord
            {
                Editeur = "CymeDor",
                NumeroSerie = numeroSerie,
                Societe = sheet.Cell(row, "B").GetString(),
                Ville = sheet.Cell(row, "C").GetString(),
                Telephone = sheet.Cell(row, "D").GetString(),
                Email = sheet.Cell(row, "E").GetString(),
                MAJ = sheet.Cell(row, "G").GetString(),
                DLU = sheet.Cell(row, "H").GetString(),
                Authenticite = sheet.Cell(row, "I").GetString(),
                Operateur = sheet.Cell(row, "J").GetString(),
                Demandeur = sheet.Cell(row, "K").GetString(),
                DateCreation = sheet.Cell(row, "L").GetString(),
                ColonneM = sheet.Cell(row, "M").GetString(),
                Poste = sheet.Cell(row, "N").GetString(),
                TypeProduit = sheet.Cell(row, "O").GetString(),
                ImporteDepuisAncienGenerateur = true
            });
        }

        return imported;
    }

    /// <summary>
    /// Fusionne des clients importés dans une base existante. Match sur le n° de série.
    /// - ajoute les nouveaux clients ;
    /// - si le client existant a un email, seul l'éditeur est mis à jour ;
    /// - sinon la ligne importée remplace l'existante si sa date de création est égale ou plus récente.
    /// </summary>
    public static (int Ajoutes, int MisAJour) Merge(
        List<CustomerRecord> baseExistante, List<CustomerRecord> nouveaux)
    {
        int ajoutes = 0, misAJour = 0;

        foreach (var rec in nouveaux)
        {
            // Linear search per imported row: 200 imported against 5000 existing costs up to a
            // million comparisons. Duplicate serials inside the import: the first one is added and
            // later ones then match it.
            var existant = baseExistante.FirstOrDefault(r =>
                r.NumeroSerie.Equals(rec.NumeroSerie, StringComparison.OrdinalIgnoreCase));

            if (existant == null)
            {
                baseExistante.Add(rec);
                ajoutes++;
            }
            else if (!string.IsNullOrWhiteSpace(existant.Email))
            {
                // An existing record with an email keeps every other field and is not counted in
                // MisAJour, so this case never shows in the returned totals.
                existant.Editeur = rec.Editeur;
            }
            else if (EstPlusRecentOuEgal(rec.DateCreation, existant.DateCreation))
            {
                // A replaced record moves to the end of the list; list order is not preserved.
                baseExistante.Remove(existant);
                baseExistante.Add(rec);
                misAJour++;
            }
            
            // si la date importée est antérieure => on ignore cette ligne
        }

        return (ajoutes, misAJour);
    }

    /// <summary>
    /// Precedence: both dates readable, compare them; only the imported one readable, import wins;
    /// only the existing one readable, existing wins; neither readable, import wins. TryParse uses
    /// the current culture here, so a day/month string can be read differently on another machine.
    /// </summary>
    private static bool EstPlusRecentOuEgal(string dateImportee, string dateExistante)
    {
        bool importParsee = DateTime.TryParse(dateImportee, out var dImp);
        bool existantParse = DateTime.TryParse(dateExistante, out var dExi);

        if (importParsee && existantParse) return dImp >= dExi;
        if (importParsee) return true;   // une date renseignée prime sur une date absente/illisible
        if (existantParse) return false; // conserve les dates déjà connues plutôt que d'en effacer
        return true;
    }
}
