/*
 * Derives each product's current net purchase unit price from closed goods-receipt transactions
 * and keeps the leltar.netto column in line with it. Every public method goes through
 * KeresJelolteket. It reads the bevetelezesek and tranzakciok tables of the same DataSet, builds
 * one price candidate per receipt, product and price, and picks the latest candidate per product.
 * The lookups return that price, optionally skipping one receipt or keeping only receipts before a
 * given one. Frissit writes the price into leltar, and KeresInvariansHibat reports the first
 * product whose stored netto disagrees.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR.Shared;

/// <summary>
/// A leltár törzslap nettó beszerzési ára a számviteli bejegyzések és outputok
/// gyors, nem számviteli adata. Bármely beszerzési esemény idősoros valósága
/// továbbra is a véglegesített bevételezés sorkészlete; az oszlop csak a
/// tényleges esemény legutolsó érvényes nettó egységárát tükrözi.
/// </summary>
public static class BeszerzesiArCacheKezelo
{
    /// <summary>
    /// Returns null when the product has no candidate, including when required tables or columns
    /// are missing; kihagyandoBevetelezesId computes the price as if that receipt were not posted.
    /// </summary>
    public static decimal? KeresLegutobbiErvenyesNettoEgysegar(
        DataSet? adatbazis, int termekId, int? kihagyandoBevetelezesId = null)
        => KeresJelolteket(adatbazis, kihagyandoBevetelezesId).TryGetValue(termekId, out ArJelolt jelolt)
            ? jelolt.NettoEgysegar
            : null;

    /// <summary>
    /// Egy adott bevételezés előtti beszerzési ár: minden törzsadat, beleértve
    /// az áru beérkezési dátumát is, csak az adott bevételezést megelőző eredeti
    /// sorokból származik.
    /// </summary>
    public static decimal? KeresBevetelezesElottiNettoEgysegar(
        DataSet? adatbazis, int termekId, int bevetelezesId)
        => KeresJelolteket(adatbazis, bevetelezesElott: bevetelezesId)
            .TryGetValue(termekId, out ArJelolt jelolt)
            ? jelolt.NettoEgysegar
            : null;

    /// <summary>
    /// Uses the same cutoff as the single-product variant for every product the given receipt
    /// touches; products absent from that receipt get no entry.
    /// </summary>
    public static IReadOnlyDictionary<int, decimal> KeresBevetelezesElottiNettoEgysegarakat(
        DataSet? adatbazis, int bevetelezesId)
        => KeresJelolteket(adatbazis, bevetelezesElott: bevetelezesId)
            .ToDictionary(par => par.Key, par => par.Value.NettoEgysegar);

    /// <summary>
    /// Returns true only when it actually changed the cell. A missing leltar row, a missing netto
    /// column, no derivable price or an equal stored value all return false. Rows.Find needs a
    /// primary key on leltar that holds the product id.
    /// </summary>
    public static bool Frissit(DataSet? adatbazis, int termekId)
    {
        DataTable? leltar = adatbazis?.Tables["leltar"];
        DataRow? cel = leltar?.Rows.Find(termekId);
        decimal? ar = KeresLegutobbiErvenyesNettoEgysegar(adatbazis, termekId);
        if (cel == null || !leltar!.Columns.Contains("netto") || !ar.HasValue) return false;
        if (!cel.IsNull("netto") && Convert.ToDecimal(cel["netto"]) == ar.Value) return false;
        cel["netto"] = ar.Value;
        return true;
    }

    /// <summary>
    /// Returns null when every checked product matches; only products with a candidate are checked,
    /// so leltar rows with no posted receipt are never flagged.
    /// </summary>
    public static string? KeresInvariansHibat(DataSet? adatbazis)
    {
        DataTable? leltar = adatbazis?.Tables["leltar"];
        if (leltar == null || !leltar.Columns.Contains("azonosito") || !leltar.Columns.Contains("netto"))
            return null;
        foreach (KeyValuePair<int, ArJelolt> par in KeresJelolteket(adatbazis))
        {
            DataRow? sor = leltar.Rows.Find(par.Key);
            // A missing or deleted leltar row, or an empty netto, counts as a mismatch just like a
            // different value.
            if (sor == null || sor.RowState == DataRowState.Deleted || sor.IsNull("netto")
                || Convert.ToDecimal(sor["netto"]) != par.Value.NettoEgysegar)
                return "A leltar.netto beszerzési ár cache eltér az aktuális érvényes bevételezési történettől. Termékazonosító: "
                    + par.Key.ToString() + "; várt nettó egységár: "
                    + par.Value.NettoEgysegar.ToString() + ".";
        }
        return null;
    }

    /// <summary>
    /// kihagyandoBevetelezesId drops one receipt header entirely, and bevetelezesElott keeps only
    /// candidates that come before that receipt for each product; both may be null.
    /// </summary>
    private static Dictionary<int, ArJelolt> KeresJelolteket(DataSet? adatbazis,
        int? kihagyandoBevetelezesId = null, int? bevetelezesElott = null)
    {
        DataTable? bevetelezesek = adatbazis?.Tables["bevetelezesek"];
        DataTable? tranzakciok = adatbazis?.Tables["tranzakciok"];
        if (bevetelezesek == null || tranzakciok == null
            || !bevetelezesek.Columns.Contains("bevetelezes_id")
            || !tranzakciok.Columns.Contains("termek_id")
            || !tranzakciok.Columns.Contains("kapcsolt_id")
            || !tranzakciok.Columns.Contains("kapcsolt_tipus")
            || !tranzakciok.Columns.Contains("keszletvaltozas")
            || !tranzakciok.Columns.Contains("netto_beszerzesi_egysegar"))
            return new Dictionary<int, ArJelolt>();

        // The dictionary is keyed by bevetelezes_id, so duplicate ids among valid headers make
        // ToDictionary throw.
        Dictionary<int, DataRow> ervenyesFejlecek = bevetelezesek.Rows.Cast<DataRow>()
            .Where(ErvenyesLezartBevetelezes)
            .Where(sor => !kihagyandoBevetelezesId.HasValue
                          || Convert.ToInt32(sor["bevetelezes_id"]) != kihagyandoBevetelezesId.Value)
            .ToDictionary(sor => Convert.ToInt32(sor["bevetelezes_id"]));

        // A missing tranzakcio_id or idopont column, or a null value in one, reads as 0 or
        // DateTime.MinValue.
        var esemenyek = tranzakciok.Rows.Cast<DataRow>()
            .Where(AktivSor)
            .Where(sor => !sor.IsNull("termek_id") && !sor.IsNull("kapcsolt_id")
                          && !sor.IsNull("keszletvaltozas")
                          && !sor.IsNull("netto_beszerzesi_egysegar")
                          && string.Equals(Convert.ToString(sor["kapcsolt_tipus"]),
                              "bevetelezes", StringComparison.OrdinalIgnoreCase)
                          && ervenyesFejlecek.ContainsKey(Convert.ToInt32(sor["kapcsolt_id"])))
            .Select(sor => new
            {
                Sor = sor,
                BevetId = Convert.ToInt32(sor["kapcsolt_id"]),
                TermekId = Convert.ToInt32(sor["termek_id"]),
                Netto = Convert.ToDecimal(sor["netto_beszerzesi_egysegar"]),
                Mennyiseg = Convert.ToDecimal(sor["keszletvaltozas"]),
                Sorrend = Egesz(sor, "tranzakcio_id"),
                Idopont = Datum(sor, "idopont")
            })
            .ToList();

        // Takes the first transaction by tranzakcio_id for each receipt and product as the anchor
        // for the before-receipt comparison.
        var eredetiTranzakciok = esemenyek
            .GroupBy(elem => (elem.BevetId, elem.TermekId))
            .ToDictionary(g => g.Key, g => g.OrderBy(elem => elem.Sorrend).First());

        // Rows with the same receipt, product and price are summed so that corrections cancel. For
        // example, +10 then -10 at 5.00 gives 0 and drops that price, while +10 at 5.00 and +4 at
        // 6.00 yield two candidates.
        var jeloltek = esemenyek.GroupBy(elem => (elem.BevetId, elem.TermekId, elem.Netto))
            .Where(csoport => csoport.Sum(elem => elem.Mennyiseg) > 0)
            .Select(csoport =>
            {
                // The receipt's aru_beerkezese date is the effect time. Without it, the candidate
                // falls back to its latest transaction time, and its original time falls back to
                // the first transaction's time.
                DateTime hatas = Datum(ervenyesFejlecek[csoport.Key.BevetId],
                    "aru_beerkezese");
                var eredeti = eredetiTranzakciok[(csoport.Key.BevetId, csoport.Key.TermekId)];
                return new ArJelolt
                {
                    TermekId = csoport.Key.TermekId,
                    BevetelezesId = csoport.Key.BevetId,
                    NettoEgysegar = csoport.Key.Netto,
                    HatasIdopontja = hatas == DateTime.MinValue
                        ? csoport.Max(elem => elem.Idopont)
                        : hatas,
                    Sorrend = csoport.Max(elem => elem.Sorrend),
                    EredetiSorrend = eredeti.Sorrend,
                    EredetiHatasIdopontja = hatas == DateTime.MinValue ? eredeti.Idopont : hatas
                };
            });

        if (bevetelezesElott.HasValue)
        {
            var osszesJelolt = jeloltek.ToList();
            // For each product, the boundary is the given receipt's own latest candidate; products
            // not in that receipt get no boundary and therefore no candidates.
            var hatarok = osszesJelolt.Where(j => j.BevetelezesId == bevetelezesElott.Value)
                .GroupBy(j => j.TermekId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(j => j.HatasIdopontja)
                    .ThenByDescending(j => j.Sorrend).First());
            // Candidates from other receipts stay only if their original time is earlier than the
            // boundary's, or equal with a smaller first id. For example, on the same arrival date
            // a candidate with id 7 stays against a boundary with 12.
            jeloltek = osszesJelolt.Where(j => j.BevetelezesId != bevetelezesElott.Value
                && hatarok.TryGetValue(j.TermekId, out ArJelolt? hatar)
                && (j.EredetiHatasIdopontja < hatar.EredetiHatasIdopontja
                    || (j.EredetiHatasIdopontja == hatar.EredetiHatasIdopontja
                        && j.EredetiSorrend < hatar.EredetiSorrend)));
        }

        // The winner per product has the latest effect time, then the highest tranzakcio_id; two
        // receipts dated the same day with ids 30 and 41 resolve to 41.
        return jeloltek.GroupBy(jelolt => jelolt.TermekId)
            .ToDictionary(
                csoport => csoport.Key,
                csoport => csoport.OrderByDescending(jelolt => jelolt.HatasIdopontja)
                    .ThenByDescending(jelolt => jelolt.Sorrend).First());
    }

    /// <summary>
    /// A header counts when it is active, closed (or there is no lezart column) and not invalidated
    /// (no column or a null value counts as not invalidated).
    /// </summary>
    private static bool ErvenyesLezartBevetelezes(DataRow sor)
        => AktivSor(sor) && !sor.IsNull("bevetelezes_id")
           && (!sor.Table.Columns.Contains("lezart")
               || (!sor.IsNull("lezart") && Convert.ToBoolean(sor["lezart"])))
           && (!sor.Table.Columns.Contains("ervenytelenitve")
               || sor.IsNull("ervenytelenitve")
               || !Convert.ToBoolean(sor["ervenytelenitve"]));

    private static bool AktivSor(DataRow sor)
        => sor != null && sor.RowState != DataRowState.Deleted
           && sor.RowState != DataRowState.Detached;

    private static int Egesz(DataRow sor, string oszlop)
        => !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop)
            ? 0 : Convert.ToInt32(sor[oszlop]);

    private static DateTime Datum(DataRow sor, string oszlop)
        => !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop)
            ? DateTime.MinValue : Convert.ToDateTime(sor[oszlop]);

    /// <summary>
    /// Sorrend and HatasIdopontja rank candidates for the final pick, while the Eredeti values
    /// describe the receipt's first transaction and drive the before-receipt cutoff.
    /// </summary>
    private sealed class ArJelolt
    {
        public int TermekId { get; set; }
        public int BevetelezesId { get; set; }
        public decimal NettoEgysegar { get; set; }
        public DateTime HatasIdopontja { get; set; }
        public int Sorrend { get; set; }
        public int EredetiSorrend { get; set; }
        public DateTime EredetiHatasIdopontja { get; set; }
    }
}
