/*
 * Finds inventory rows that match a NAV invoice item name by splitting each name around its
 * two-part size into a family text, a diameter and a length. Keres learns which inventory family a
 * NAV family maps to from NAV/inventory name pairs. It uses the current pairs first and fetches
 * earlier pairs only if the current ones show fewer than two sizes. MentettMintak supplies such
 * pairs from closed receipts of one supplier whose saved NAV source was bound by hand. Felismer
 * normalizes both kinds of names so that families compare as plain strings.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal static class NavTermekNevMintak
{
    internal static IReadOnlyList<DataRow> Keres(
        string navNev, DataTable? leltar,
        IEnumerable<(string Nav, string Leltaros)> aktualis,
        Func<IEnumerable<(string Nav, string Leltaros)>> elozo,
        bool csakPontosMeret)
    {
        // A missing table or an unparsable NAV name gives an empty result.
        if (leltar is null || Felismer(navNev, true) is not { } keresett) return Array.Empty<DataRow>();
        var peldak = MeretesuPeldak(aktualis, keresett).ToArray();
        // elozo is invoked only here, so earlier pairs are fetched only when the current ones show
        // fewer than two distinct sizes.
        if (peldak.Select(m => (m.Atmero, m.Hossz)).Distinct().Count() < 2)
            peldak = peldak.Concat(MeretesuPeldak(elozo(), keresett)).ToArray();
        // Take(2) is enough to tell one family from several.
        var csaladok = peldak.Select(m => m.Csalad).Distinct().Take(2).ToArray();
        // The mapping is used only if all examples point to one inventory family and cover at
        // least two distinct sizes.
        if (csaladok.Length != 1 || peldak.Select(m => (m.Atmero, m.Hossz)).Distinct().Count() < 2)
            return Array.Empty<DataRow>();
        // Keeps the searched NAV sizes but swaps in the inventory family.
        var cel = keresett with { Csalad = csaladok[0] };
        var elerheto = leltar.AsEnumerable().Where(ExcelBevetelezesImportKezelo.ElerhetoTermek)
            .Select(sor => (Sor: sor, Jelolt: Felismer(sor.Field<string>("nev")!, false)));
        // Record equality compares family, diameter and length together. At most two rows are
        // returned, which is enough to tell a single match from several.
        if (csakPontosMeret) return elerheto.Where(j => j.Jelolt == cel).Select(j => j.Sor).Take(2).ToArray();
        var jeloltek = elerheto.Where(j => j.Jelolt is { } m && m.Csalad == cel.Csalad).ToArray();
        // Rows with the same diameter are preferred. If there are none, the whole family is ranked
        // instead.
        var csaladtagok = jeloltek.Where(j => j.Jelolt!.Atmero == cel.Atmero).ToArray();
        // Ranking is by nearest diameter, then nearest length, then shorter length. For a 6x40
        // target, 6x35 and 6x45 tie at distance 5, so 6x35 comes first. At most eight rows are
        // returned.
        return (csaladtagok.Length == 0 ? jeloltek : csaladtagok).OrderBy(j => Math.Abs(j.Jelolt!.Atmero - cel.Atmero))
            .ThenBy(j => Math.Abs(j.Jelolt!.Hossz - cel.Hossz)).ThenBy(j => j.Jelolt!.Hossz)
            .Select(j => j.Sor).Take(8).ToArray();
    }

    static MeretesNev? Felismer(string nev, bool nav)
    {
        if (ExcelBevetelezesImportKezelo.EgyetlenKetTaguNevMeret(nev) is not ({ } egyezes, var ellenorzott, var meret)) return null;
        string elotag = nev[..egyezes.Index], utotag = nev[(egyezes.Index + egyezes.Length)..];
        if (nav)
        {
            if (ellenorzott == decimal.Truncate(ellenorzott) && meret == decimal.Truncate(meret) &&
                ellenorzott is > 0 and < 100 && meret is > 0 and < 1000)
            {
                // For example, sizes 5 and 50 give the token "5050", which is removed only as a
                // whole word.
                string kodos = $"{ellenorzott.ToString("0", CultureInfo.InvariantCulture)}{meret.ToString("000", CultureInfo.InvariantCulture)}";
                elotag = Regex.Replace(elotag, $@"\b{kodos}\b", "");
            }
            // Drops packing notes such as "(200 pcs/box)" from the NAV suffix.
            utotag = Regex.Replace(utotag, @"\(\s*\d+\s*(?:db|pcs)\s*/[^)]*\)", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        elotag = Szavak(elotag); utotag = Szavak(utotag);
        // For diameters 5, 6 and 8, a trailing number equal to five times the diameter (6 gives
        // 30) becomes "#". This way every size of this NAV family yields the same suffix.
        if (nav && elotag == "KO UC S LAPOS PRO FAST" && (ellenorzott == 5 || ellenorzott == 6 || ellenorzott == 8))
        {
            decimal szamErtek = ellenorzott * 5;
            string szam = szamErtek.ToString("0", CultureInfo.InvariantCulture);
            if (utotag == "ES LAPOSFEJŰ FORGÁCSLAPCSAVAR TORX " + szam || utotag == "ES LAPOSFEJŰ FAFORGÁCSLAPCSAVAR TORX " + szam)
                utotag = "ES LAPOSFEJŰ FORGÁCSLAPCSAVAR TORX#";
        }
        string csalad = elotag + "|" + utotag;
        // When both parts are empty, the family is just "|", and the name counts as unrecognized.
        return csalad.Length <= 1 ? null : new MeretesNev(csalad, ellenorzott, meret);
    }

    /// <summary>
    /// Uppercases and turns each run of non-letters and non-digits into one space, so "ko-uc s."
    /// becomes "KO UC S".
    /// </summary>
    static string Szavak(string szoveg) =>
        Regex.Replace(szoveg.ToUpperInvariant(), @"[^\p{L}\p{Nd}]+", " ").Trim();

    static IEnumerable<MeretesNev> MeretesuPeldak(IEnumerable<(string Nav, string Leltaros)> peldak, MeretesNev keresett)
    {
        // A pair counts only if its NAV side is in the searched family and its inventory side
        // parses to identical sizes. The inventory parse is yielded so that its family is learned.
        foreach (var (navNev, leltarNev) in peldak)
            if (Felismer(navNev, true) is { } nav && nav.Csalad == keresett.Csalad &&
                Felismer(leltarNev, false) is { } leltar && leltar.Atmero == nav.Atmero && leltar.Hossz == nav.Hossz)
                yield return leltar;
    }

    internal static IEnumerable<(string Nav, string Leltaros)> MentettMintak(
        DataSet db, int beszallitoId, Func<int, int, string, string?>? gyorsitarbol = null)
    {
        var fejlecek = db.Tables["bevetelezesek"];
        var tetelek = db.Tables["bizonylat_tetelek"];
        // Without both tables and the source column, the iterator yields nothing.
        if (fejlecek is null || tetelek?.Columns.Contains("nav_tetel_forras") != true) yield break;
        var azonositok = fejlecek.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted
            && r.Field<int?>("beszallito_id") == beszallitoId && r.Field<bool>("lezart")
            && (!fejlecek.Columns.Contains("ervenytelenitve") || r.Field<bool?>("ervenytelenitve") != true))
            .Select(r => r.Field<int>("bevetelezes_id")).ToHashSet();
        if (azonositok.Count == 0) yield break;
        foreach (var sor in tetelek.AsEnumerable())
        {
            if (sor.RowState == DataRowState.Deleted || sor.Field<string>("bizonylat_tipus") != "bevetelezes" ||
                !azonositok.Contains(sor.Field<int>("bizonylat_id"))) continue;
            if (sor.Field<int?>("termek_id") is not > 0 || sor.Field<string>("nav_tetel_forras") is not { } forras) continue;
            var metaadat = BevetelezesNavForras.OlvasMetaadat(forras);
            if (metaadat is null) continue;
            int termekId = sor.Field<int>("termek_id");
            // Only sources bound by hand to this product are used as examples.
            if (!NavMentettForrasParosito.KezzelKotottForras(metaadat.Kulcs, termekId)) continue;
            // The NAV name stored in the metadata wins. Otherwise the optional cache is asked with
            // receipt id, product id and key, and blank names are skipped.
            if ((metaadat.NavNev ?? gyorsitarbol?.Invoke(sor.Field<int>("bizonylat_id"), termekId, metaadat.Kulcs)) is { } nev &&
                !string.IsNullOrWhiteSpace(nev))
                yield return (nev, sor.Field<string>("termek_nev")!);
        }
    }

    /// <summary>
    /// Value equality of this record is what the == comparison in Keres relies on.
    /// </summary>
    sealed record MeretesNev(string Csalad, decimal Atmero, decimal Hossz);
}

/// <summary>
/// Being a record struct, two instances are equal when all three members are equal.
/// </summary>
internal readonly record struct NavTetelPar(int Bal, int Jobb, NavTetelEgyezes Egyezes);
