using System;
using System.Collections.Generic;
using System.Linq;

namespace GenerateurLicence.Licensing;

/// <summary>Format canonique des options d'une licence : les options portent leur code et leur valeur,
/// formatées "code:valeur;code:valeur" — une option sans valeur est écrite par son seul code et relue
/// avec une valeur vide.</summary>
public static class LicenseOptionsFormat
{
    public static string Serialiser(List<OptionSelectionnee> options)
    {
        var parties = new List<string>();
        foreach (var o in options)
            parties.Add(string.IsNullOrEmpty(o.Value) ? o.Code : o.Code + ":" + o.Value);
        return string.Join(";", parties);
    }

    public static List<OptionSelectionnee> Parser(string? serialise)
    {
        var resultat = new List<OptionSelectionnee>();
        if (string.IsNullOrWhiteSpace(serialise)) return resultat;
        // Empty segments such as ";;" are dropped, so a trailing separator does no harm.
        foreach (var partie in serialise.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first colon separates the code; "A:x:y" gives code "A" and value "x:y". A
            // ';' inside a value cannot survive a round trip.
            var idx = partie.IndexOf(':');
            resultat.Add(idx < 0
                ? new OptionSelectionnee(partie, "")
                : new OptionSelectionnee(partie[..idx], partie[(idx + 1)..]));
        }
        return resultat;
    }
}
