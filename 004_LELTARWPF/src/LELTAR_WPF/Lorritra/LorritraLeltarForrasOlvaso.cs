/*
 * Reads inventory products with their article codes, and the suppliers, from a DataSet. Deleted
 * and detached rows are skipped, and a missing column or DBNull value counts as absent. Olvas
 * groups code rows by product id, ordered by descending code-row id with null ids last, and pairs
 * each inventory row with its group. A product without codes gets an empty list from the lookup.
 */
using System.Data;
namespace LELTAR_WPF.Lorritra;

internal static class LorritraLeltarForrasOlvaso
{
    internal static IReadOnlyList<LorritraLeltarTermek> Olvas(DataSet adatbazis)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        var codes = Sorok(adatbazis.Tables["termek_cikkszamok"])
            .Where(r => !r.IsNull("termek_id"))
            .OrderByDescending(r => r.IsNull("termek_cikkszam_id") ? int.MinValue : Convert.ToInt32(r["termek_cikkszam_id"]))
            .ToLookup(r => Convert.ToInt32(r["termek_id"]));
        return Sorok(adatbazis.Tables["leltar"]).Select(r => OlvasSort(r, codes[Convert.ToInt32(r["azonosito"])])).ToArray();
    }

    internal static LorritraLeltarTermek? OlvasTermeket(DataSet adatbazis, int id)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        // Find needs a primary key on the table. The method gives null when the table, the row or
        // a live row state is missing.
        return adatbazis.Tables["leltar"]?.Rows.Find(id) is { RowState: not DataRowState.Detached and not DataRowState.Deleted } r
            ? OlvasSort(r, LELTAR.Shared.TermekCikkszamKezelo.CikkszamSorok(adatbazis, id))
            : null;
    }

    private static LorritraLeltarTermek OlvasSort(DataRow r, IEnumerable<DataRow> codes)
    {
        int id = Convert.ToInt32(r["azonosito"]);
        string name = Szoveg(r, "nev");
        decimal? net = Ertek(r, "netto") is { } n ? Convert.ToDecimal(n) : null;
        string unit = Szoveg(r, "me");
        // A missing or null flag reads as false.
        bool active = Ertek(r, "aktiv") is { } a && Convert.ToBoolean(a);
        bool stock = Ertek(r, "keszletkezelt") is { } k && Convert.ToBoolean(k);
        return new(id, name, net, unit, active, stock, codes.Select(c => new LorritraHelyiCikkszam(
            Szoveg(c, "eredeti_cikkszam"), Ertek(c, "beszallito_id") is { } s ? Convert.ToInt32(s) : null)).ToArray())
        {
            BruttoEladasiAr = Ertek(r, "ar") is { } p ? Convert.ToDecimal(p) : null
        };
    }

    internal static IReadOnlyList<LorritraBeszallito> Beszallitok(DataSet adatbazis) =>
        Sorok(adatbazis.Tables["beszallitok"]).Select(r => new LorritraBeszallito(Convert.ToInt32(r["beszallito_id"]), Szoveg(r, "beszallito_nev"))).OrderBy(b => b.Nev).ToArray();

    private static IEnumerable<DataRow> Sorok(DataTable? tabla) => tabla is null ? [] : tabla.Rows.Cast<DataRow>().Where(r => r.RowState is not DataRowState.Detached and not DataRowState.Deleted);
    private static object? Ertek(DataRow r, string c) => r.Table.Columns.Contains(c) && !r.IsNull(c) ? r[c] : null;
    /// <summary>
    /// Returns an empty string for a missing column or null value.
    /// </summary>
    private static string Szoveg(DataRow r, string c) => Convert.ToString(Ertek(r, c)) ?? "";
}
