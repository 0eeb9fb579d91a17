/*
 * Holds the compiled patterns, word lists, text normalizers and small holder types that the import
 * handler's other parts use to read sizes, masses, saw-blade data and brand words from product
 * names and to match article numbers. The word lists and most patterns are written in unaccented
 * letters, so text first goes through DiakritikaNelkul and a case change before it can match them.
 * Metal twist-drill names get a rewritten ranking form in which grade marks become plain words and
 * the first free number gets a millimetre unit.
 */
using ExcelDataReader;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LELTAR_WPF;

internal static partial class ExcelBevetelezesImportKezelo
{
    /// <summary>
    /// Matches a group of two or more numbers joined by x, × or *, each with an optional unit and
    /// the whole optionally led by a diameter sign, such as "Ø10x20x3 mm". The lookarounds keep a
    /// match from starting or ending inside a word or number.
    /// </summary>
    private static readonly Regex NevMeretcsoportMinta = new(
        @"(?<![\p{L}\p{N}])(?:[Ø⌀D]\s*)?(?:(?:[0-9]+(?:[\.,][0-9]+)?)\s*(?:MM|CM|M)?\s*[X×*]\s*)+(?:[0-9]+(?:[\.,][0-9]+)?)\s*(?:MM|CM|M)?(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a diameter/bore pair such as "190/30". Slash and dash are also barred on both sides,
    /// so a chain such as "190/30/20" gives no match at all.
    /// </summary>
    private static readonly Regex KorfureszlapFuratparMinta = new(
        @"(?<![\p{L}\p{N}/\-])(?<atmero>[0-9]+(?:[\.,][0-9]+)?\s*(?:MM|CM|M)?)\s*/\s*(?<furat>[0-9]+(?:[\.,][0-9]+)?\s*(?:MM|CM|M)?)(?![\p{L}\p{N}/\-])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Both branches fill the same group, so "T48", "48T" and "48 FOG" all give a tooth count of
    /// 48.
    /// </summary>
    private static readonly Regex KorfureszlapFogszamMinta = new(
        @"(?<![\p{L}\p{N}])(?:T\s*(?<fog>[0-9]+)|(?<fog>[0-9]+)\s*(?:T|FOG))(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Reads the number and its optional unit from each element of a size group.
    /// </summary>
    private static readonly Regex NevMeretcsoportElemMinta = new(
        @"(?<szam>[0-9]+(?:[\.,][0-9]+)?)\s*(?<egyseg>MM|CM|M)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A single size counts only with a unit, as in "Ø 8 mm" or "12cm". A bare "8" is left to the
    /// bare-number pattern.
    /// </summary>
    private static readonly Regex NevOnalloMeretMinta = new(
        @"(?<![\p{L}\p{N}])(?:[Ø⌀D]\s*)?(?<szam>[0-9]+(?:[\.,][0-9]+)?)\s*(?<egyseg>MM|CM|M)(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A diameter sign with no unit, as in "Ø8,5". The trailing lookahead bars . and , so
    /// backtracking cannot cut "8.5" down to "8".
    /// </summary>
    private static readonly Regex NevOnalloAtmeroMinta = new(
        @"(?<![\p{L}\p{N}])[Ø⌀]\s*(?<szam>[0-9]+(?:[.,][0-9]+)?)(?![\p{L}\p{N}.,])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored at the end, so it is tested on the text just before a number. "szelesseg: " gives
    /// the role for the value that follows.
    /// </summary>
    private static readonly Regex NevMeretSzerepMinta = new(
        @"(?<![\p{L}\p{N}])(?<szerep>atmero|hossz(?:usag)?|szelesseg|magassag|vastagsag|melyseg)\s*[:=]?\s*\z",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NevTomegMinta = new(
        @"(?<![\p{L}\p{N}])(?<szam>[0-9]+(?:[\.,][0-9]+)?)\s*(?<egyseg>KG|G)(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A bare number with an optional diameter sign. It skips ranges, fractions and percentages
    /// such as "10-12", "3/4" and "50%".
    /// </summary>
    private static readonly Regex NevCsupaszMeretMinta = new(
        @"(?<![\p{L}\p{N}\-/])(?:(?<atmerojel>[Ø⌀D])\s*)?(?<szam>[0-9]+(?:[\.,][0-9]+)?)(?![\p{L}\p{N}\-/%])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Tests a whole token with no spaces: "8X10MM", "12CM" and "D8.5" pass. A plain "8" fails,
    /// because the second branch needs a unit and the third needs a D or Ø.
    /// </summary>
    private static readonly Regex NevMeretTokenMinta = new(
        @"^(?:[DØ]?[0-9]+(?:X[0-9]+)+(?:MM|CM|M)?|[DØ]?[0-9]+(?:MM|CM|M)|[DØ][0-9]+(?:[\.,][0-9]+)?)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NevBetusSzoMinta = new(
        @"\p{L}+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A token starts with a letter or digit and may then carry -, . or /, so "AB-12/3.5" stays one
    /// token.
    /// </summary>
    private static readonly Regex BejovoCikkszamTokenMinta = new(
        @"[\p{L}\p{N}][\p{L}\p{N}\-\./]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Units, grades, materials, colours, size words and set words, all uppercase and unaccented.
    /// The comparison is ordinal, so lookups must use the same form.
    /// </summary>
    private static readonly HashSet<string> NemMarkaVegszavak = new(StringComparer.Ordinal)
    {
        "MM", "CM", "M", "DB", "DARAB", "PRO", "PROFI", "PROFESSZIONALIS", "PREMIUM", "STANDARD", "BASIC", "EXTRA", "PLUS", "MAX", "MINI",
        "HSS", "SDS", "SDSPLUS", "IPARI", "UNIVERZALIS", "KULTERI", "BELTERI", "EROSITETT", "HORGANYZOTT",
        "GALVANIZALT", "ROZSDAMENTES", "INOX", "ACEL", "ALUMINIUM", "MUANYAG", "FA", "FEM", "FEHER",
        "FEKETE", "SZURKE", "PIROS", "KEK", "ZOLD", "SARGA", "BARNA", "NARANCS", "NARANCSSARGA", "EZUST",
        "ARANY", "KICSI", "NAGY", "HOSSZU", "ROVID", "VEKONY", "VASTAG", "CSOMAG", "KESZLET", "SZETT", "SZET", "GERENDA"
    };
    private static readonly HashSet<string> KiemeltNevAzonositasZajszavak = new(StringComparer.Ordinal)
    {
        "MM", "CM", "M", "DB", "DARAB"
    };
    /// <summary>
    /// Short uppercase word endings. The comparison is ordinal, so lookups must be uppercase and
    /// unaccented.
    /// </summary>
    private static readonly HashSet<string> NevRagozasiToldalekok = new(StringComparer.Ordinal)
    {
        "K", "AK", "EK", "OK", "BA", "BE", "BAN", "BEN", "BOL", "RA", "RE", "ROL", "TOL", "NAK", "NEK",
        "NAL", "NEL", "VAL", "VEL", "HOZ", "HEZ", "ON", "EN", "AT", "ET", "OT", "T", "ERT", "IG",
        "KENT", "KOR", "OS", "ES"
    };
    /// <summary>
    /// Words that may stand before a type or model number.
    /// </summary>
    private static readonly HashSet<string> TipusszamJeloloSzavak = new(StringComparer.Ordinal)
    {
        "TIPUS", "TYPE", "MODEL", "MODELL", "MOD", "CIKK", "CIKKSZAM", "SKU", "KOD", "CODE", "NO", "NR"
    };

    /// <summary>
    /// True when the text names another tool kind: wood, concrete or stone drills, taps, mills,
    /// reamers, any saw word, core, countersink or centre drills, step drills, or sets. The \w*
    /// forms also catch suffixed variants.
    /// </summary>
    private static bool MasFajtaFuroVagyHssSzerszam(string szoveg)
        => Regex.IsMatch(DiakritikaNelkul(szoveg).ToUpperInvariant(),
            @"\b(?:FAFURO|BETONFURO|KOZETFURO|MENETFURO\w*|MARO\w*|DORZSAR\w*|\w*FURESZ\w*|KORONAFURO\w*|SULLYESZTO\w*|KOZPONTFURO\w*|LEPCSOS|KESZLET|SZETT)\b",
            RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns a rewritten ranking name only when the name has an HSS grade or a metal twist-drill
    /// word and neither the name nor the category names another tool kind. In every other case it
    /// returns the name unchanged, or "" for null. Example: "HSS-G fémcsigafúró 8,5" becomes
    /// roughly "FEMCSIGAFURO  HSS GJEL   8,5 MM ".
    /// </summary>
    private static string FemCsigafuroRangsorolasiNev(string nev, string kategoria = "")
    {
        string nyers = DiakritikaNelkul(nev).ToUpperInvariant();
        // HSS grades count when they are followed by a word boundary or a digit, so "HSSG10"
        // matches as well as "HSS".
        if (!Regex.IsMatch(nyers, @"\b(?:HSS[GRE]?(?=\b|\d)|HSSE?CO(?=\b|\d)|(?:FEM)?CSIGAFURO\b|FEMFURO\b)")
            || MasFajtaFuroVagyHssSzerszam(nyers + " " + kategoria))
        {
            return nev ?? "";
        }

        // The cobalt forms must run before the plain grade rewrite. Otherwise "HSS-E-CO8" would
        // first turn into " HSS EJEL -CO8", and the cobalt patterns would no longer see it. Only 5
        // and 8 percent get their own word.
        nyers = Regex.Replace(nyers, @"\bCO\s*(?<p>5|8)\s*%|\bHSS(?:[\s\p{Pd}]*E)?[\s\p{Pd}]*CO(?<p>5|8)\b",
            m => " HSS KOBALT " + (m.Groups["p"].Value == "5" ? "OTKOBALT " : "NYOLCKOBALT "));
        // Cobalt grades without a percentage, such as "HSSCO".
        nyers = Regex.Replace(nyers, @"\bHSS(?:[\s\p{Pd}]*E)?[\s\p{Pd}]*CO(?=\b|\d)", " HSS KOBALT ");
        // "HSS-G" and "HSSG10" become " HSS GJEL " and " HSS GJEL 10", which keeps the grade
        // letter as a separate word.
        nyers = Regex.Replace(nyers, @"\bHSS[\s\p{Pd}]*(?<jeloles>[GRE])(?=\b|\d)", m => " HSS " + m.Groups["jeloles"].Value + "JEL ");
        // The drill words are removed here and put back once as a prefix, so every rewritten name
        // starts with the same token.
        nyers = Regex.Replace(nyers, @"\b(?:FEM)?CSIGAFURO\b|\bFEMFURO\b", " ");
        nyers = Regex.Replace(nyers, @"\bCENTRO\s+DRILL\b", "CENTRODRILL");
        nyers = "FEMCSIGAFURO " + nyers;
        // Only the first qualifying number is handled. Numbers right after DIN, ISO, TIPUS or TYPE
        // are skipped, so in "DIN 338 8" the 338 is passed over and only the 8 gets the unit.
        foreach (Match meret in Regex.Matches(nyers, @"(?<![\p{L}\d])\d+(?:[.,]\d+)?(?![\d.,])"))
        {
            if (Regex.IsMatch(nyers[..meret.Index].TrimEnd(), @"\b(?:DIN|ISO|TIPUS|TYPE)$"))
                continue;

            // If the number already has a unit, a multiplier or a percent sign, the loop stops
            // without inserting anything.
            if (Regex.IsMatch(nyers[(meret.Index + meret.Length)..].TrimStart(), @"^(?:MM|CM|M|DB)\b|^[X×*]\s*\d|^%"))
                break;

            // The insert shifts the string, but the loop ends at once, so the old match positions
            // are never used again.
            nyers = nyers.Insert(meret.Index + meret.Length, " MM ");
            break;
        }

        return nyers;
    }

    /// <summary>
    /// Result is lowercase and unaccented, with inner whitespace runs collapsed to one space and
    /// the ends trimmed: "  Ár   Lista " gives "ar lista".
    /// </summary>
    private static string NormalizalNev(string? szoveg)
    {
        string ekezetmentes = DiakritikaNelkul(szoveg).ToLowerInvariant().Trim();
        StringBuilder sb = new();
        bool elozoSzokoz = false;
        foreach (char ch in ekezetmentes)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!elozoSzokoz)
                {
                    sb.Append(' ');
                    elozoSzokoz = true;
                }
                continue;
            }

            sb.Append(ch);
            elozoSzokoz = false;
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Keeps only letters and digits, so "HSS-G 8,5" gives "hssg85".
    /// </summary>
    private static string NormalizalKulcs(string? szoveg)
    {
        string ekezetmentes = DiakritikaNelkul(szoveg).ToLowerInvariant();
        return new string(ekezetmentes.Where(char.IsLetterOrDigit).ToArray());
    }

    private static string DiakritikaNelkul(string? szoveg)
    {
        // Form D splits each accented letter into a base letter and a combining mark. The marks
        // are then dropped, so "ő" becomes "o", and null input gives "".
        string ekezetes = (szoveg ?? "").Normalize(NormalizationForm.FormD);
        StringBuilder sb = new();
        foreach (char c in ekezetes)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// An ordinal check, so it is case-sensitive.
    /// </summary>
    private static bool TartalmazBarmelyiket(string szoveg, params string[] mintak)
        => mintak.Any(minta => szoveg.Contains(minta, StringComparison.Ordinal));

    /// <summary>
    /// Start and length give where the number sits in the name. EgysegMm is the size of one of the
    /// matched units in millimetres.
    /// </summary>
    private readonly record struct MegjeloltNevMeret(
        string Szerep,
        int Kezdet,
        int Hossz,
        decimal Mm,
        decimal EgysegMm);

    /// <summary>
    /// Returns null when the number can't be read, isn't a valid size, or its unit can't be
    /// converted. Adding eltolas to the group index maps a match made in a substring back to a
    /// position in the full name.
    /// </summary>
    private static MegjeloltNevMeret? MegjeloltMeretKeszitese(
        string szerep,
        Group szam,
        string egyseg,
        int eltolas)
    {
        // Under IgnoreCase the captured unit may be lowercase, so it is made uppercase before
        // conversion.
        egyseg = egyseg.ToUpperInvariant();
        if (!TryOlvasMeretSzamot(szam.Value, out decimal ertek)
            || !ErvenyesMeret(ertek)
            || !TryMillimeterben(ertek, egyseg, out decimal mm)
            || !TryMillimeterben(decimal.One, egyseg, out decimal egysegMm))
        {
            return null;
        }

        return new MegjeloltNevMeret(szerep, eltolas + szam.Index, szam.Length, mm, egysegMm);
    }

    private sealed class CikkszamIndexBejegyzes
    {
        internal int TermekId { get; set; }
        internal string NormalizaltCikkszam { get; set; } = "";
        internal int? BeszallitoId { get; set; }
        internal bool Munkameneti { get; set; }
    }

    private sealed class CikkszamTalalatEredmeny
    {
        internal List<DataRow> KontextusTalalatok { get; } = new();
        internal List<DataRow> BeszallitoNelkulTalalatok { get; } = new();
        internal List<DataRow> MunkamenetiTalalatok { get; } = new();
        internal List<DataRow> OsszesTalalat { get; } = new();
    }

    /// <summary>
    /// VanMeret also counts uncertain bare sizes, while VanBiztosMeret ignores them.
    /// </summary>
    private sealed class NevMeretProfil
    {
        internal List<decimal[]> Csoportok { get; } = new();
        internal List<decimal> OnalloMeretek { get; } = new();
        internal List<decimal> CsupaszMeretek { get; } = new();
        internal List<decimal> BizonytalanCsupaszMeretek { get; } = new();
        internal bool Korfureszlap { get; set; }
        internal int? Fogszam { get; set; }
        internal bool VanMeret => Csoportok.Count > 0 || OnalloMeretek.Count > 0 || CsupaszMeretek.Count > 0 || BizonytalanCsupaszMeretek.Count > 0;
        internal bool VanBiztosMeret => Csoportok.Count > 0 || OnalloMeretek.Count > 0 || CsupaszMeretek.Count > 0;
    }

    private sealed class NevSzoElofordulas
    {
        internal string Ertek { get; set; } = "";
        internal string Normalizalt { get; set; } = "";
        internal int Kezdet { get; set; }
        internal int Hossz { get; set; }
    }

    private sealed class MarkaJellemzo
    {
        internal string Normalizalt { get; set; } = "";
        internal string MegjelenitesiNev { get; set; } = "";
        internal string[] NormalizaltSzavak { get; set; } = Array.Empty<string>();
        internal HashSet<int> TermekIds { get; } = new();
        internal List<DataRow> Termekek { get; } = new();
    }

    /// <summary>
    /// Vegszo is the last word, or null when there are no words. ElozoSzo is the next-to-last word
    /// and needs at least two words.
    /// </summary>
    private sealed class MarkaJeloltSor
    {
        internal string Nev { get; set; } = "";
        internal List<NevSzoElofordulas> Szavak { get; set; } = new();
        internal DataRow? Termek { get; set; }
        internal NevSzoElofordulas? Vegszo => Szavak.LastOrDefault();
        internal NevSzoElofordulas? ElozoSzo => Szavak.Count >= 2 ? Szavak[^2] : null;
    }

    private sealed class CikkszamSzerkezet
    {
        internal int TermekId { get; set; }
        internal string AlakKulcs { get; set; } = "";
        internal string[] Szamcsoportok { get; set; } = Array.Empty<string>();
        internal string[] KoztesReszek { get; set; } = Array.Empty<string>();
    }

    private sealed class CikkszamKeplet
    {
        internal string RegexMinta { get; set; } = "";
    }
}
