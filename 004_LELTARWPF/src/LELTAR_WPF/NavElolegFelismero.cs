/*
 * Classifies an incoming NAV invoice as an advance invoice, an invoice containing an advance line,
 * an advance settlement, or none of these. It uses header data first and falls back to normalized
 * line texts. AruBevetelezheto uses this result to decide whether goods can be received, and
 * Felirat and ReszletesFelirat turn it into labels.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using LELTAR.NAV;
namespace LELTAR_WPF;

/// <summary>NAV-előleg felismerése részletes tételsorból vagy atomi kulcsszavakból.</summary>
internal static class NavElolegFelismero
{
    /// <summary>Előlegtétel, amelynek nettó összege nem pozitív.</summary>
    internal static bool ElolegLevonas(NavBejovoTetel sor) =>
        sor?.Eloleg == true && sor.NettoOsszeg is <= 0;

    /// <summary>
    /// Igaz, ha a számla árutételei bevételezhetők.
    /// </summary>
    internal static bool AruBevetelezheto(NavBejovoSzamla invoice,
        int? kotegIndex = null)
    {
        // An invoice with no marking is receivable. A marked one needs a non-advance, non-SERVICE
        // line with positive quantity, and at least one advance line, with every advance line
        // netting zero or less. Example: a 5-unit goods line plus an advance line of -1000 gives
        // true.
        NavElolegJeloles jeloles = Felismer(invoice, kotegIndex);
        if (jeloles == NavElolegJeloles.Nincs) return true;
        bool vanArusor = invoice.Tetelek.Any(
            t => !t.Eloleg && t.Mennyiseg > 0 && t.Jelleg != "SERVICE");
        return vanArusor &&
            (invoice.Tetelek.Any(t => t.Eloleg) &&
                invoice.Tetelek.Where(t => t.Eloleg).All(ElolegLevonas));
    }


    /// <summary>
    /// NAV-előleg jelölés felismerése a fejadatokból, ennek hiányában a
    /// tételszövegekből. Negatív összeg, mennyiség vagy egységár, illetve
    /// elszámolásra utaló tételszöveg kizárja a szövegalapú jelölést.
    /// </summary>
    internal static NavElolegJeloles Felismer(NavBejovoSzamla invoice,
        int? kotegIndex = null)
    {
        if (invoice?.Tetelek == null || invoice.Tetelek.Count == 0)
            return NavElolegJeloles.Nincs;
        try
        {
            var fejAdat = NavBejovoSzamlaOlvaso.OlvasElolegAdatokat(invoice, kotegIndex);
            bool erotlenTetel = invoice.Tetelek.Any(t =>
                t.NettoOsszeg < 0 || t.BruttoOsszeg < 0 || t.Mennyiseg < 0 || t.Egysegar < 0);
            // Item3 wins outright. With Item1, any negative amount, quantity or unit price lowers
            // Elolegszamla to ElolegetTartalmaz.
            if (fejAdat.Item3) return NavElolegJeloles.ElolegElszamolas;
            if (fejAdat.Item1)
                return fejAdat.Item2 && !erotlenTetel ? NavElolegJeloles.Elolegszamla : NavElolegJeloles.ElolegetTartalmaz;
            // Item4 or any negative value stops the text-based guess.
            if (fejAdat.Item4 || erotlenTetel)
                return NavElolegJeloles.Nincs;
            string[] szovegek = invoice.Tetelek.Select(t => Normalizal(t.Nev)).ToArray();
            // A settlement word in any line rules out the guess. For example, "ELOLEG ELSZAMOLAS"
            // matches ELSZAM and gives Nincs.
            if (szovegek.Any(n => Regex.IsMatch(n,
                    @"\b(?:ELSZAM\w*|BESZAM\w*|LEVON\w*|VISSZAFIZET\w*|VISSZAUTAL\w*)\b",
                    RegexOptions.CultureInvariant)))
                return NavElolegJeloles.Nincs;
            int elolegTetelekSzama = szovegek.Count(n => Regex.IsMatch(n,
                @"^\s*ELOLEG(?:SZAMLA)?\b", RegexOptions.CultureInvariant));
            // "Előlegszámla" normalizes to "ELOLEGSZAMLA" and matches. If every line matches, the
            // result is ElolegGyanus; if only some do, it is ElolegtetelGyanus.
            return elolegTetelekSzama == 0 ? NavElolegJeloles.Nincs :
                elolegTetelekSzama == szovegek.Length ? NavElolegJeloles.ElolegGyanus :
                NavElolegJeloles.ElolegtetelGyanus;
        }
        catch (Exception ex) when (ex is XmlException
            or InvalidOperationException or ArgumentException) { return NavElolegJeloles.Nincs; }
    }

    internal static string Felirat(NavElolegJeloles value) => value switch
    {
        NavElolegJeloles.Elolegszamla => "Előlegszámla",
        NavElolegJeloles.ElolegElszamolas => "Előlegelszámolás",
        NavElolegJeloles.ElolegetTartalmaz => "Előlegtételt tartalmaz",
        NavElolegJeloles.ElolegGyanus => "Előlegszámla?",
        NavElolegJeloles.ElolegtetelGyanus => "Előlegtétel?",
        _ => ""
    };

    internal static string ReszletesFelirat(NavElolegJeloles value) => value switch
    {
        NavElolegJeloles.ElolegGyanus => "Előlegszámlára utaló tételszöveg alapján",
        NavElolegJeloles.ElolegtetelGyanus => "Előlegre utaló tételszöveg alapján",
        _ => Felirat(value)
    };

    /// <summary>
    /// Decodes HTML entities, splits accented letters with FormD, drops the combining marks and
    /// uppercases the rest, so accents never affect the patterns.
    /// </summary>
    private static string Normalizal(string value) =>
        new string(WebUtility.HtmlDecode(value ?? "")
            .Normalize(NormalizationForm.FormD)
            .Where(c => char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .ToArray())
        .ToUpperInvariant();
}
