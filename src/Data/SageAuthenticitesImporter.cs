using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace GenerateurLicence.Data;

/// <summary>
/// Importe le fichier AUTHENTICITES du générateur Sage (onglet "Logiciels"),
/// en ne retenant que les lignes du revendeur CymeDor.
/// </summary>
public static class SageAuthenticitesImporter
{
    private const string NomFeuille = "Logiciels";
    private const string RevendeurAttendu = "CymeDor";

    public static List<CustomerRecord> ReadFromWorkbook(string path)
    {
        var imported = new List<CustomerRecord>();
        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheets.FirstOrDefault(s => s.Name.Equals(NomFeuille, StringComparison.OrdinalIgnoreCase));
        if (sheet == null) throw new InvalidOperationException("Ce classeur ne contient pas de feuille nommée \"Logiciels\".");

        int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
        // Row 1 is skipped as the header; data starts at row 2.
        for (int row = 2; row <= lastRow; row++)
        {
            // Column 11 (K) holds the reseller; the trimmed value is compared case-insensitively
            // and rows for any other reseller are skipped.
            var revendeur = sheet.Cell(row, 11).GetString().Trim();
            if (!revendeur.Equals(RevendeurAttendu, StringComparison.OrdinalIgnoreCase)) continue;

            // La colonne F peut être rendue en texte ; on tente d'abord la culture courante
            // puis la culture invariante avant d'ignorer la ligne.
            var dateTexte = sheet.Cell(row, 6).GetString().Trim();
            // The filters run in order: reseller, then date, then serial. A row with a serial but
            // an unreadable date is dropped.
            if (!TryParserDate(dateTexte, out var dateCreation)) continue;

            var numeroSerie = sheet.Cell(row, 3).GetString().Trim();
            if (string.IsNullOrWhiteSpace(numeroSerie)) continue;

            // DLU comes from the column 6 date, rewritten as dd/MM/yyyy whatever the culture it
            // was read in. Email is never set here.
            imported.Add(new CustomerRecord
            {
                Editeur = "Sage",
                Societe = sheet.Cell(row, 1).GetString().Trim(),
                NumeroSerie = numeroSerie,
                ApplicationCode = sheet.Cell(row, 5).GetString().Trim(),
                DLU = dateCreation.ToString("dd/MM/yyyy"),
                CodeAnnuel = sheet.Cell(row, 8).GetString().Trim(),
                Authenticite = sheet.Cell(row, 10).GetString().Trim(),
            });
        }

        return imported;
    }

    /// <summary>
    /// Current culture is tried first, so an ambiguous day/month string takes the local reading;
    /// invariant culture applies only when that fails.
    /// </summary>
    private static bool TryParserDate(string texte, out DateTime date)
        => DateTime.TryParse(texte, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
           || DateTime.TryParse(texte, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Fusionne des clients Sage dans une base existante.
    /// Match sur le couple (n° de série + type de logiciel).
    /// - ajoute les nouveaux ; met à jour les existants ;
    /// - l'email n'est remplacé que si l'import en fournit un.
    /// </summary>
    public static (int Ajoutes, int MisAJour) Merge(List<CustomerRecord> baseExistante, List<CustomerRecord> nouveaux)
    {
        int ajoutes = 0, misAJour = 0;
        foreach (var rec in nouveaux)
        {
            // The key is serial plus ApplicationCode: the same serial with another code gives a
            // separate record.
            var existant = baseExistante.FirstOrDefault(r =>
                r.NumeroSerie.Equals(rec.NumeroSerie, StringComparison.OrdinalIgnoreCase) &&
                r.ApplicationCode.Equals(rec.ApplicationCode, StringComparison.OrdinalIgnoreCase));

            if (existant == null)
            {
                baseExistante.Add(rec);
                ajoutes++;
                continue;
            }

            // Fields are overwritten even with empty strings, and every match counts as an update
            // even when nothing changed. Records from ReadFromWorkbook carry no email, so the
            // existing email is kept for them.
            existant.Editeur = rec.Editeur;
            existant.Societe = rec.Societe;
            existant.DLU = rec.DLU;
            existant.CodeAnnuel = rec.CodeAnnuel;
            existant.Authenticite = rec.Authenticite;
            if (!string.IsNullOrWhiteSpace(rec.Email)) existant.Email = rec.Email;
            misAJour++;
        }

        return (ajoutes, misAJour);
    }
}
