/*
 * Pairs invoice item rows (NavBejovoTetelSor) with local receipt rows (BevetelezesTetelElem) by
 * comparing unit prices, quantities, units, net line totals and the words and numbers in product
 * names. Parok groups both sides by unit price, quantity and unit key, while SorosszegParok groups
 * them by net line total instead. Inside a group, a unique saw-blade size, a lone row on each
 * side, or a mutual best word overlap decides a pair. KiszerelesEgyezik handles an invoice line
 * that counts packs against a receipt line that counts pieces. Name comparisons go through
 * NormalizalNev, so case and diacritics are ignored.
 */
using LELTAR.NAV;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LELTAR_WPF;

internal static class NavArMennyisegParosito
{
    /// <summary>
    /// Words are runs of at least two letters or digits; Szavak also drops runs that contain no
    /// letter.
    /// </summary>
    private static readonly Regex Szominta = new("[\\p{L}\\p{Nd}]{2,}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches integers or decimals with a dot or comma separator, so "2,5" and "2.5" are both
    /// found.
    /// </summary>
    private static readonly Regex Szamminta = new(@"\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures a saw blade's diameter and bore written as "190X30", "190/30" or "190 MM × 30 MM".
    /// </summary>
    private static readonly Regex FureszlapMeretMinta = new(
        @"\b(\d{2,4})\s*(?:MM\s*)?[X×/]\s*(\d{1,3})(?:\s*MM)?\b",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Tooth count after Z or T, as in "Z24"; Meret looks for it only after the size.
    /// </summary>
    private static readonly Regex FogszamMinta = new(@"\b[ZT]\s*(\d{1,3})\b", RegexOptions.CultureInvariant);

    /// <summary>
    /// Csak a „KORFURESZLAP átmérő/furat Z fogszám márka” alakú nevek egyeznek, esetleges PROFESSIONAL
    /// megjelöléssel; az átmérőnek, a furatnak, a fogszámnak és a márkának azonosnak kell lennie.
    /// </summary>
    private static readonly Regex AzonosFureszlapMinta = new(
        @"^KORFURESZLAP\s+(?<atmero>\d{2,4})\s*(?:X|×|/|\s)\s*(?<furat>\d{1,3})(?:\s+\d{1,3})?\s+[ZT]\s*(?<fog>\d{1,3})\s+(?<marka>[A-Z]+)(?:\s+PROFESSIONAL)?\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Positive whole piece count followed by DB. The lookbehind rejects digits that continue a
    /// word or a decimal, so "2,5 DB" gives no match, and [1-9] excludes "0 DB".
    /// </summary>
    private static readonly Regex DarabMinta = new(@"(?<![\w.,])([1-9]\d*)\s*DB\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// Same rule for metre amounts ending in M.
    /// </summary>
    private static readonly Regex MeterMinta = new(@"(?<![\w.,])([1-9]\d*)\s*M\b", RegexOptions.CultureInvariant);

    /// <summary>
    /// True only when both normalized names fully match AzonosFureszlapMinta and agree on diameter,
    /// bore, tooth count and brand. The separator, Z versus T, the optional extra number and
    /// PROFESSIONAL may differ, so "Körfűrészlap 190x30 Z24 ABC" matches "KORFURESZLAP 190/30 T24
    /// ABC PROFESSIONAL".
    /// </summary>
    internal static bool IgazoltFureszlapEgyezik(string nav, string helyi)
    {
        Match a = AzonosFureszlapMinta.Match(NormalizalNev(nav));
        Match b = AzonosFureszlapMinta.Match(NormalizalNev(helyi));
        return a.Success
            && b.Success
            && a.Groups["atmero"].Value == b.Groups["atmero"].Value
            && a.Groups["furat"].Value == b.Groups["furat"].Value
            && a.Groups["fog"].Value == b.Groups["fog"].Value
            && a.Groups["marka"].Value == b.Groups["marka"].Value;
    }

    /// <summary>
    /// Returns the amount only when the name holds exactly one "N M" phrase with N above 1. "KABEL
    /// 50 M" gives 50, while "1 M" or two such phrases give null.
    /// </summary>
    internal static int? MeterTekercsenkent(string nev)
    {
        MatchCollection tal = MeterMinta.Matches(NormalizalNev(nev));
        return tal.Count == 1
            && int.TryParse(tal[0].Groups[1].Value, out int mennyiseg)
            && mennyiseg > 1
                ? mennyiseg
                : null;
    }

    /// <summary>
    /// Same rule for pieces per pack: "CSAVAR 10DB" gives 10, while "1 DB" or "10DB 20DB" give
    /// null.
    /// </summary>
    internal static int? DarabCsomagonkent(string nev)
    {
        MatchCollection tal = DarabMinta.Matches(NormalizalNev(nev));
        return tal.Count == 1
            && int.TryParse(tal[0].Groups[1].Value, out int darab)
            && darab > 1
                ? darab
                : null;
    }

    internal static bool KiszerelesEgyezik(NavBejovoTetelSor bal, BevetelezesTetelElem jobb)
    {
        // Requires a positive invoice quantity (a null one fails as well), a larger receipt
        // quantity, and equal, positive net totals.
        if (bal.Tetel.Mennyiseg is not > 0m
            || jobb.Mennyiseg <= bal.Tetel.Mennyiseg
            || bal.Tetel.NettoOsszeg != jobb.NettoErtek
            || jobb.NettoErtek <= 0m)
        {
            return false;
        }

        string szamlaNev = NormalizalNev(bal.Tetel.Nev);
        int? csomagDarab = DarabCsomagonkent(bal.Tetel.Nev);
        // The receipt quantity divided by the pack size must equal the invoice quantity exactly.
        // Three packs of "CSAVAR 10DB" match 30 pieces, but 31 pieces give 3.1 and fail.
        if (csomagDarab is not int darab || jobb.Mennyiseg / darab != bal.Tetel.Mennyiseg)
        {
            return false;
        }

        string[] kiszereles = Szavak(jobb.TermekNev).ToArray();
        // The receipt name's numbers must appear in the invoice name once its "N DB" phrases are
        // removed, so the pack size itself cannot stand in for an article number.
        var cikk = Szamok(jobb.TermekNev);
        // Every word of the receipt name must occur in the invoice name, and an empty word list
        // fails. NavMasodikSzintKezelo.TetelAkadaly must then return null for the pair under the
        // Kiszereles match kind, given the invoice row's discount amount and rate.
        return kiszereles.Length > 0
            && kiszereles.All(Szavak(szamlaNev).ToHashSet(StringComparer.Ordinal).Contains)
            && cikk.IsSubsetOf(Szamok(DarabMinta.Replace(szamlaNev, "")))
            && NavMasodikSzintKezelo.TetelAkadaly(
                bal,
                jobb,
                NavTetelEgyezes.Kiszereles,
                (bal.KedvezmenyOsszeg, bal.KedvezmenyArany),
                true) is null;
    }

    /// <summary>
    /// Brings numbers to one text form: the comma becomes a dot and G29 drops trailing zeros, so
    /// "1,50" and "1.5" both give "1.5" and "007" gives "7". Text that decimal cannot parse is kept
    /// as written.
    /// </summary>
    private static HashSet<string> Szamok(string nev) => Szamminta
        .Matches(NormalizalNev(nev))
        .Select(m => decimal.TryParse(
            m.Value.Replace(',', '.'),
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out decimal szam) ? szam.ToString("G29", CultureInfo.InvariantCulture) : m.Value)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Lazily yields index pairs. Biztos is true only for pairs decided by a saw-blade size that
    /// occurs once on each side.
    /// </summary>
    internal static IEnumerable<(int Bal, int Jobb, bool Biztos)> Parok(
        NavBejovoTetelSor[] bal,
        BevetelezesTetelElem[] jobb,
        bool[] balAlkalmas,
        bool[] jobbAlkalmas)
    {
        // Receipt rows enter only with TermekId above 0, a valid key and a true eligibility flag.
        // Kulcs value equality groups the rows that share unit price, quantity and unit key.
        var jobbKulcsok = jobb
            .Select((row, i) => (Index: i, Kulcs: row.TermekId > 0
                ? ArKulcs(row.NettoEgysegar, row.Mennyiseg, row.Me)
                : null))
            .Where(row => row.Kulcs is not null && jobbAlkalmas[row.Index])
            .ToLookup(row => row.Kulcs!.Value, row => row.Index);

        var balKulcsok = bal
            .Select((row, i) => (Index: i, Kulcs: ArKulcs(row.Tetel.Egysegar, row.Tetel.Mennyiseg, row.Mertekegyseg)))
            .Where(row => row.Kulcs is not null && balAlkalmas[row.Index])
            .ToLookup(row => row.Kulcs!.Value, row => row.Index);

        foreach (var balCsoport in balKulcsok)
        {
            // The lookup returns an empty sequence for a missing key, so a group with no receipt
            // counterpart is skipped.
            int[] jobbSorok = jobbKulcsok[balCsoport.Key].ToArray();
            if (jobbSorok.Length == 0)
            {
                continue;
            }

            int[] balSorok = balCsoport.ToArray();
            // Recorded before size pairing, because the lone-row rule below applies only to groups
            // that were one-to-one from the start.
            bool egyesAValasztottKulcsban = balSorok.Length == 1 && jobbSorok.Length == 1;
            // Sizes are parsed once per row. The value is null for names that are not saw blades
            // or that lack a full size.
            Dictionary<int, FureszlapMeret?> balMeretek = balSorok.ToDictionary(i => i, i => Meret(bal[i].Tetel.Nev));
            Dictionary<int, FureszlapMeret?> jobbMeretek = jobbSorok.ToDictionary(i => i, i => Meret(jobb[i].TermekNev));
            ILookup<FureszlapMeret, int> balMeretek2 = balSorok.Where(i => balMeretek[i] is not null).ToLookup(i => balMeretek[i]!.Value);
            ILookup<FureszlapMeret, int> jobbMeretek2 = jobbSorok.Where(i => jobbMeretek[i] is not null).ToLookup(i => jobbMeretek[i]!.Value);
            var parosBal = new HashSet<int>();
            var parosJobb = new HashSet<int>();

            // A size found exactly once on each side gives a sure pair. Repeated sizes are left
            // for the later steps.
            foreach (var meret in balMeretek2)
            {
                IEnumerable<int> jobbikMeret = jobbMeretek2[meret.Key];
                if (meret.Count() != 1 || jobbikMeret.Count() != 1)
                {
                    continue;
                }
                int balI = meret.Single();
                int jobbJ = jobbikMeret.Single();
                parosBal.Add(balI);
                parosJobb.Add(jobbJ);
                yield return (balI, jobbJ, true);
            }

            // Rows already paired by size are removed so that no row is paired twice.
            balSorok = balSorok.Where(i => !parosBal.Contains(i)).ToArray();
            jobbSorok = jobbSorok.Where(i => !parosJobb.Contains(i)).ToArray();
            // When an originally one-to-one group was left untouched by size pairing, its two rows
            // pair as unsure unless both carry different sizes. Word matching is skipped in either
            // case.
            if (egyesAValasztottKulcsban && balSorok.Length == 1 && jobbSorok.Length == 1)
            {
                if (MeretiPar(balSorok[0], jobbSorok[0]))
                {
                    yield return (balSorok[0], jobbSorok[0], false);
                }
                continue;
            }

            string[] balSzavak = balSorok.Select(i => bal[i].Tetel.Nev).ToArray();
            string[] jobbSzavak = jobbSorok.Select(i => jobb[i].TermekNev).ToArray();
            // The remaining rows pair by mutual best word overlap, excluding pairs with
            // conflicting sizes. SzoParok returns positions in the reduced arrays, so they are
            // mapped back to original indexes.
            foreach ((int balI, int jobbI) in SzoParok(
                balSzavak,
                jobbSzavak,
                (i, j) => MeretiPar(balSorok[i], jobbSorok[j])))
            {
                yield return (balSorok[balI], jobbSorok[jobbI], false);
            }

            // Two rows are compatible unless both have a size and the sizes differ.
            bool MeretiPar(int i, int j) => balMeretek[i] switch
            {
                null => true,
                var meret when jobbMeretek[j] is { } jobbMeret => meret == jobbMeret,
                _ => true
            };
        }
    }

    internal static IEnumerable<(int Bal, int Jobb)> SorosszegParok(
        NavBejovoTetelSor[] bal,
        BevetelezesTetelElem[] jobb,
        bool[] balAlkalmas,
        bool[] jobbAlkalmas)
    {
        // Receipt rows need a true flag, TermekId above 0, a positive quantity, a non-negative
        // unit price and a unit, and they are grouped by NettoErtek.
        ILookup<decimal, int> jobbOsszegek = jobb
            .Select((row, i) => (row, i))
            .Where(r => jobbAlkalmas[r.i]
                && r.row.TermekId > 0
                && r.row.Mennyiseg > 0
                && r.row.NettoEgysegar >= 0
                && !string.IsNullOrWhiteSpace(r.row.Me))
            .ToLookup(r => r.row.NettoErtek, r => r.i);

        // Invoice rows need a true flag, a positive net total and quantity, a non-negative unit
        // price and a unit.
        ILookup<decimal, int> balOsszegek = bal
            .Select((row, i) => (row, i))
            .Where(r => balAlkalmas[r.i]
                && r.row.Tetel.NettoOsszeg is > 0
                && r.row.Tetel.Mennyiseg is > 0
                && r.row.Tetel.Egysegar >= 0
                && !string.IsNullOrWhiteSpace(r.row.Mertekegyseg))
            .ToLookup(r => r.row.Tetel.NettoOsszeg.Value, r => r.i);

        foreach (var csoport in balOsszegek)
        {
            int[] balSorok = [.. csoport];
            int[] jobbSorok = [.. jobbOsszegek[csoport.Key]];
            if (jobbSorok.Length == 0)
            {
                continue;
            }

            // A lone row on each side pairs directly when the quantities are equal, the units map
            // to the same key and saw-blade sizes do not conflict. Otherwise it falls through to
            // word matching.
            if (balSorok.Length == 1 && jobbSorok.Length == 1)
            {
                int balSor = balSorok[0];
                int jobbSor = jobbSorok[0];
                FureszlapMeret? balMeret = Meret(bal[balSor].Tetel.Nev);
                FureszlapMeret? jobbMeret = Meret(jobb[jobbSor].TermekNev);
                if (bal[balSor].Tetel.Mennyiseg == jobb[jobbSor].Mennyiseg
                    && NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(bal[balSor].Mertekegyseg)
                        == NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(jobb[jobbSor].Me)
                    && (balMeret is null || jobbMeret is null || balMeret == jobbMeret))
                {
                    yield return (balSor, jobbSor);
                    continue;
                }
            }

            // Numbers count as extra tokens here. A pair is allowed only if the names share a word
            // and one number set contains the other or either set is empty: {"6"} fits {"6","40"},
            // but {"6"} does not fit {"8"}.
            string[] balNevek = balSorok.Select(i => bal[i].Tetel.Nev).ToArray();
            string[] jobbNevek = jobbSorok.Select(i => jobb[i].TermekNev).ToArray();
            HashSet<string>[] balCikkszamok = balNevek.Select(Szamok).ToArray();
            HashSet<string>[] jobbCikkszamok = jobbNevek.Select(Szamok).ToArray();
            HashSet<string>[] balSzavak = balNevek.Select(nev => Szavak(nev).ToHashSet(StringComparer.Ordinal)).ToArray();
            HashSet<string>[] jobbSzavak = jobbNevek.Select(nev => Szavak(nev).ToHashSet(StringComparer.Ordinal)).ToArray();
            foreach ((int balI, int jobbI) in SzoParok(
                balNevek,
                jobbNevek,
                (i, j) => balSzavak[i].Overlaps(jobbSzavak[j])
                    && (balCikkszamok[i].Count == 0
                    || jobbCikkszamok[j].Count == 0
                    || balCikkszamok[i].IsSubsetOf(jobbCikkszamok[j])
                    || jobbCikkszamok[j].IsSubsetOf(balCikkszamok[i])),
                true))
            {
                yield return (balSorok[balI], jobbSorok[jobbI]);
            }
        }
    }

    /// <summary>
    /// Returns null when the price is missing or negative, the quantity is not positive, or the
    /// unit has no key, so such rows never join a price group.
    /// </summary>
    private static Kulcs? ArKulcs(decimal? ar, decimal? mennyiseg, string me)
    {
        string egyseg = NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(me);
        return ar is >= 0 && mennyiseg is > 0 && egyseg.Length > 0
            ? new Kulcs(ar.Value, mennyiseg.Value, egyseg)
            : null;
    }

    /// <summary>
    /// A pair's score is the number of distinct tokens the two names share. A pair is returned only
    /// when each side is the other's unique top scorer among compatible candidates.
    /// </summary>
    private static IEnumerable<(int Bal, int Jobb)> SzoParok(string[] bal, string[] jobb, Func<int, int, bool> osszeferek, bool szamokkal = false)
    {
        // Maps each token to the receipt names that contain it. Tokens are distinct within a name,
        // so each shared token adds exactly one to a score.
        var jobbSzavak = jobb
            .SelectMany((nev, i) => HagyomanyosSzavak(nev).Select(szo => (Szo: szo, Index: i)))
            .ToLookup(item => item.Szo, item => item.Index, StringComparer.Ordinal);
        var balLegjobb = new (int Index, int Pont)[bal.Length];
        var jobbLegjobb = new (int Index, int Pont)[jobb.Length];

        for (int i = 0; i < bal.Length; i++)
        {
            // Grouping hits by receipt index counts the shared tokens. Without numbers, "CSAVAR M6
            // HORGANYZOTT" scores 2 against "CSAVAR M6" and 1 against "CSAVAR M8", so the first
            // wins.
            foreach (IGrouping<int, int> talalat in HagyomanyosSzavak(bal[i])
                .SelectMany(szo => jobbSzavak[szo])
                .GroupBy(index => index))
            {
                int j = talalat.Key;
                if (!osszeferek(i, j))
                {
                    continue;
                }

                int pont = talalat.Count();
                FrissitLegjobbat(ref balLegjobb[i], j, pont);
                FrissitLegjobbat(ref jobbLegjobb[j], i, pont);
            }
        }

        for (int i = 0; i < bal.Length; i++)
        {
            (int legjobbJ, int pont) = balLegjobb[i];
            // pont > 0 skips rows that had no candidate (entries start as (0, 0)), legjobbJ >= 0
            // skips ties, and the back-check requires the choice to be mutual.
            if (pont > 0 && legjobbJ >= 0 && jobbLegjobb[legjobbJ].Index == i)
            {
                yield return (i, legjobbJ);
            }
        }

        // Numbers get a "#" prefix, which Szavak tokens cannot contain, so a number never collides
        // with a word.
        IEnumerable<string> HagyomanyosSzavak(string nev) => szamokkal
            ? Szavak(nev).Concat(Szamok(nev).Select(szam => "#" + szam))
            : Szavak(nev);
    }

    /// <summary>
    /// A higher score replaces the best entry. An equal score marks it ambiguous with index -1 but
    /// keeps the score, so only a strictly higher later score clears the tie.
    /// </summary>
    private static void FrissitLegjobbat(ref (int Index, int Pont) legjobb, int index, int pont)
    {
        if (pont > legjobb.Pont)
        {
            legjobb = (index, pont);
        }
        else if (pont == legjobb.Pont)
        {
            legjobb.Index = -1;
        }
    }

    /// <summary>
    /// Returns the distinct tokens of the normalized name that contain a letter, so "190" is
    /// dropped and "Z24" is kept.
    /// </summary>
    private static IEnumerable<string> Szavak(string nev)
    {
        return Szominta
            .Matches(NormalizalNev(nev))
            .Select(m => m.Value)
            .Where(word => word.Any(char.IsLetter))
            .Distinct(StringComparer.Ordinal);
    }

    /// <summary>
    /// Value equality over all three fields lets it serve as a lookup key.
    /// </summary>
    private readonly record struct Kulcs(decimal Ar, decimal Mennyiseg, string Mertekegyseg);

    /// <summary>
    /// The parts keep the matched digit text and are compared as text.
    /// </summary>
    private readonly record struct FureszlapMeret(string Atmero, string Furat, string Fogszam);

    /// <summary>
    /// "Körfűrészlap 190x30 Z24" gives (190, 30, 24). Names without KORFURESZLAP, without a size,
    /// or without a tooth count after the size give null.
    /// </summary>
    private static FureszlapMeret? Meret(string nev)
    {
        string szoveg = NormalizalNev(nev);
        if (!szoveg.Contains("KORFURESZLAP", StringComparison.Ordinal))
        {
            return null;
        }

        Match meret = FureszlapMeretMinta.Match(szoveg);
        if (!meret.Success)
        {
            return null;
        }

        // The search starts after the size, so a Z or T number that appears before it is not taken
        // as the tooth count.
        Match fog = FogszamMinta.Match(szoveg, meret.Index + meret.Length);
        return fog.Success
            ? new FureszlapMeret(meret.Groups[1].Value, meret.Groups[2].Value, fog.Groups[1].Value)
            : null;
    }

    /// <summary>
    /// Decomposes the display form, drops non-spacing marks and uppercases invariantly, so
    /// "Körfűrészlap" becomes "KORFURESZLAP".
    /// </summary>
    private static string NormalizalNev(string nev)
    {
        string normalizalt = NavBejovoTetelSor.NevetMegjelenit(nev).Normalize(NormalizationForm.FormD);
        return new string(normalizalt
            .Where(c => char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .ToArray()).ToUpperInvariant();
    }
}
