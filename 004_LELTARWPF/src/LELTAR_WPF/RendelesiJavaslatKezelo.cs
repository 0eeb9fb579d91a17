/*
 * Builds a reorder suggestion list from a DataSet without changing it. It scans the "leltar"
 * product table for products whose known stock is below a positive minimum, and also keeps
 * products whose stock is unknown. Each kept product gets its supplier sources from an index that
 * ForrasIndex builds from three tables: "beforr" rows matched to suppliers by name,
 * product-to-supplier article links, and closed, non-voided receipts whose transactions add up to
 * a positive stock change. For each supplier group the index keeps the entry with the latest known
 * date. Every table is read through AktivSorok, so deleted and detached rows are ignored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR_WPF;

/// <summary>
/// Az aktuális termékkészlet, a minimumkészlet és az ismert beszerzési források
/// összevetéséből elkészíti a rendelendő termékek listáját. A szolgáltatás nem írja
/// a logikai munkaadatbázist, ezért bármikor újraszámolható.
/// </summary>
public static class RendelesiJavaslatKezelo
{
    /// <summary>
    /// Visszaadja az alacsony készletű termékeket és az ismert beszállítóikat.
    /// Ha van aktív készletkampány és egy termékhez nincs benne legalább egy
    /// azonosított sor, a készlet nem tekinthető igazoltnak.
    /// </summary>
    public static IReadOnlyList<RendelesiJavaslatSor> Keszit(DataSet adatbazis)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);

        // The product table and both its monitoring columns are required, and a missing one throws
        // instead of returning an empty list. Other tables may be absent, because AktivSorok turns
        // a null table into no rows.
        var termekek = adatbazis.Tables["leltar"];
        if (termekek == null
            || !termekek.Columns.Contains("minimum_keszlet")
            || !termekek.Columns.Contains("nem_kivanatos"))
            throw new InvalidOperationException(
                "Hiányzik a készletfigyelés terméktörzse vagy mezője.");

        var forrasIndex = ForrasIndex(adatbazis);
        // The active campaign row may be null. In that case the unverified flag on every row is
        // false, whatever the campaign set contains.
        DataRow aktivKampany = KeszletKorrekcioKezelo
            .AktivLeltarkampanySorKeresese(adatbazis);
        var kampanybanLeltarozva = KeszletKorrekcioKezelo
            .KampanybanLeltarozottTermekAzonositok(adatbazis, aktivKampany);

        var sorok = new List<RendelesiJavaslatSor>();
        foreach (var sor in AktivSorok(termekek))
        {
            // A row is skipped when it is inactive, not stock-managed, flagged unwanted, or lacks
            // a minimum or an id.
            if (!KeszletKorrekcioKezelo.TermekBoolErteke(sor, "aktiv", true)
                || !LELTAR.Shared.TermekKeszletkezelesKezelo.Keszletkezelt(sor)
                || KeszletKorrekcioKezelo.TermekBoolErteke(sor, "nem_kivanatos", false)
                || sor.IsNull("minimum_keszlet")
                || sor.IsNull("azonosito"))
                continue;

            var minimum = Convert.ToDecimal(sor["minimum_keszlet"]);
            // A zero or negative minimum means the product is not monitored.
            if (minimum <= 0) continue;
            decimal? keszlet = sor.IsNull("mennyi") ? null
                : Convert.ToDecimal(sor["mennyi"]);
            // This is a lifted comparison: with an unknown stock, null >= minimum is false, so the
            // product stays in the list with a null shortage. With stock 3 and minimum 5, the row
            // is kept and Rendelendo becomes 2.
            if (keszlet >= minimum) continue;

            var termekId = Convert.ToInt32(sor["azonosito"]);
            // Sources are ordered by display name, ignoring case, then by group key to give a
            // stable order. A product with no index entry gets an empty array.
            var forrasok = forrasIndex.TryGetValue(termekId, out var csoportonkenti)
                ? csoportonkenti.Values
                    .OrderBy(f => f.MegjelenitettNev,
                        StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(f => f.CsoportKulcs, StringComparer.Ordinal)
                    .ToArray()
                : [];

            sorok.Add(new RendelesiJavaslatSor(
                termekId,
                Szoveg(sor, "nev"),
                Szoveg(sor, "me"),
                keszlet,
                minimum,
                keszlet is null ? null : minimum - keszlet.Value,
                aktivKampany != null && !kampanybanLeltarozva.Contains(termekId),
                forrasok));
        }

        return Array.AsReadOnly(sorok
            .OrderBy(s => s.TermekNev, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s.TermekId)
            .ToArray());
    }

    /// <summary>
    /// Több forrás esetében a legfrissebb ismert beszerzést választja.
    /// </summary>
    private static Dictionary<int, Dictionary<string, RendelesiJavaslatForras>>
        ForrasIndex(DataSet adatbazis)
    {
        // Maps a product id to its sources, keyed by each source's CsoportKulcs with an ordinal
        // comparison.
        var eredmeny = new Dictionary<int, Dictionary<string, RendelesiJavaslatForras>>();
        // Maps a supplier id to its trimmed name. Rows without an id or with a blank name are
        // dropped. For duplicate ids, the first row wins.
        var beszallitok = AktivSorok(adatbazis.Tables["beszallitok"])
            .Where(s => !s.IsNull("beszallito_id")
                && !string.IsNullOrWhiteSpace(Szoveg(s, "beszallito_nev")))
            .GroupBy(s => Convert.ToInt32(s["beszallito_id"]))
            .ToDictionary(g => g.Key,
                g => Szoveg(g.First(), "beszallito_nev").Trim());
        var megjelenitettNevek =
            BevetelezesListaKezelo.KeszitBeszallitoNevIndexet(
                adatbazis.Tables["beszallitok"]);
        // A reverse lookup from name to ids that ignores case. A name shared by several suppliers
        // yields all their ids.
        var beszallitoNevIndex = beszallitok.ToLookup(
            pair => pair.Value,
            pair => pair.Key,
            StringComparer.CurrentCultureIgnoreCase);

        // The "sorsz" value is used as the product id. An unmatched name is still added, with no
        // supplier id. A matched name adds one source per matching supplier.
        foreach (var sor in AktivSorok(adatbazis.Tables["beforr"]))
        {
            if (sor.IsNull("sorsz")) continue;
            int forrasSorszam = Convert.ToInt32(sor["sorsz"]);
            string nev = Szoveg(sor, "beforr").Trim();
            var azonositok = beszallitoNevIndex[nev].ToArray();
            if (azonositok.Length == 0)
            {
                Felvesz(forrasSorszam, null, nev);
                continue;
            }
            foreach (int beszallitoId in azonositok)
                Felvesz(forrasSorszam, beszallitoId, nev);
        }

        // Article links add only suppliers known from the supplier table, and they carry no date.
        foreach (var kapcsolat in AktivSorok(adatbazis.Tables["termek_cikkszamok"]))
        {
            if (kapcsolat.IsNull("termek_id") || kapcsolat.IsNull("beszallito_id"))
                continue;
            int beszallitoId = Convert.ToInt32(kapcsolat["beszallito_id"]);
            if (beszallitok.TryGetValue(beszallitoId, out var nev))
                Felvesz(Convert.ToInt32(kapcsolat["termek_id"]), beszallitoId, nev);
        }

        // A hiányos vagy lezáratlan beszerzés készletváltozása nem számít forrásnak.
        var bevetelezes = AktivSorok(adatbazis.Tables["bevetelezesek"])
            .Where(s => !s.IsNull("bevetelezes_id") && !s.IsNull("beszallito_id")
                && KeszletKorrekcioKezelo.TermekBoolErteke(s, "lezart", false)
                && !KeszletKorrekcioKezelo.TermekBoolErteke(s, "ervenytelenitve", false))
            .ToDictionary(s => Convert.ToInt32(s["bevetelezes_id"]));
        // Transactions are summed per (receipt, product) pair before being judged.
        var beszerzesek = new Dictionary<(int BevetelezesId, int TermekId), BeszerzesAllapot>();
        foreach (var tranzakcio in AktivSorok(adatbazis.Tables["tranzakciok"]))
        {
            if (tranzakcio.IsNull("termek_id") || tranzakcio.IsNull("kapcsolt_id")
                || !string.Equals(Szoveg(tranzakcio, "kapcsolt_tipus"),
                    "bevetelezes", StringComparison.OrdinalIgnoreCase))
                continue;
            var kulcs = (Convert.ToInt32(tranzakcio["kapcsolt_id"]),
                Convert.ToInt32(tranzakcio["termek_id"]));
            // Transactions of open, voided or unknown receipts are ignored.
            if (!bevetelezes.ContainsKey(kulcs.Item1))
                continue;
            if (!beszerzesek.TryGetValue(kulcs, out var allapot))
                beszerzesek.Add(kulcs, allapot = new BeszerzesAllapot());
            // A single null stock change marks the whole pair as incomplete.
            if (tranzakcio.IsNull("keszletvaltozas"))
                allapot.Hianyos = true;
            else
                allapot.Mennyiseg += Convert.ToDecimal(tranzakcio["keszletvaltozas"]);
            // Datum returns MinValue for a null time, so it never advances UtolsoIdopont, which
            // starts at MinValue.
            DateTime idopont = Datum(tranzakcio, "idopont");
            if (idopont > allapot.UtolsoIdopont) allapot.UtolsoIdopont = idopont;
        }

        foreach (var beszerzes in beszerzesek)
        {
            // Pairs that are incomplete or net to zero or less are skipped. For example, +5 and -5
            // give 0 and are not counted as a source.
            if (beszerzes.Value.Hianyos || beszerzes.Value.Mennyiseg <= 0)
                continue;
            var fejlec = bevetelezes[beszerzes.Key.Item1];
            int beszallitoId = Convert.ToInt32(fejlec["beszallito_id"]);
            if (!beszallitok.TryGetValue(beszallitoId, out var nev))
                continue;
            // The arrival date on the receipt header comes first, with the latest transaction time
            // as the fallback. If both are missing, the source gets no date.
            DateTime datum = Datum(fejlec, "aru_beerkezese");
            if (datum == DateTime.MinValue)
                datum = beszerzes.Value.UtolsoIdopont;
            Felvesz(beszerzes.Key.Item2, beszallitoId, nev,
                datum == DateTime.MinValue ? null : datum);
        }

        return eredmeny;

        // The current supplier name replaces the passed name when the id is known. A name that is
        // still blank adds nothing.
        void Felvesz(int termekId, int? beszallitoId, string nev,
            DateTime? datum = null)
        {
            if (beszallitoId.HasValue
                && beszallitok.TryGetValue(beszallitoId.Value, out var aktualisNev))
                nev = aktualisNev;
            if (string.IsNullOrWhiteSpace(nev))
                return;

            // The short display name is looked up by supplier id. Sources without an id get null.
            string? megjelenitettNev = beszallitoId.HasValue
                ? megjelenitettNevek.GetValueOrDefault(beszallitoId.Value).Rovid
                : null;
            var forras = new RendelesiJavaslatForras(
                beszallitoId, nev, datum, megjelenitettNev);
            if (!eredmeny.TryGetValue(termekId, out var beszallitonkenti))
                eredmeny.Add(termekId,
                    beszallitonkenti = new Dictionary<string, RendelesiJavaslatForras>(
                        StringComparer.Ordinal));
            // The existing entry is kept unless the new one is dated and the existing one is not,
            // or the new date is strictly later. An equal date or an undated newcomer leaves the
            // existing entry in place.
            if (beszallitonkenti.TryGetValue(forras.CsoportKulcs, out var jelenlegi)
                && !(datum > jelenlegi.UtolsoBeszerzes)
                && (datum is null || jelenlegi.UtolsoBeszerzes is not null))
                return;
            beszallitonkenti[forras.CsoportKulcs] = forras;
        }
    }

    /// <summary>
    /// A null table yields an empty sequence, so optional tables need no separate check.
    /// </summary>
    private static IEnumerable<DataRow> AktivSorok(DataTable? tabla)
        => tabla?.Rows.Cast<DataRow>().Where(s =>
            s.RowState != DataRowState.Deleted
            && s.RowState != DataRowState.Detached)
        ?? [];

    /// <summary>
    /// DBNull becomes an empty string, so callers can trim and compare without null checks.
    /// </summary>
    private static string Szoveg(DataRow sor, string oszlop)
        => sor.IsNull(oszlop) ? "" : Convert.ToString(sor[oszlop]) ?? "";

    /// <summary>
    /// MinValue stands for "no date", and the receipt loop checks for it.
    /// </summary>
    private static DateTime Datum(DataRow sor, string oszlop)
        => sor.IsNull(oszlop) ? DateTime.MinValue : Convert.ToDateTime(sor[oszlop]);

    /// <summary>
    /// This is a class, not a struct, so the instance taken from the dictionary can be updated in
    /// place while transactions are summed.
    /// </summary>
    private sealed class BeszerzesAllapot
    {
        internal decimal Mennyiseg;
        internal bool Hianyos;
        internal DateTime UtolsoIdopont;
    }
}
