/*
 * Builds the article-number column text for product table rows from a DataSet. Rows returned by
 * TermekCikkszamKezelo.CikkszamSorok are grouped by trimmed article number, ignoring case, and
 * each group's supplier names are looked up in an id-to-name index built from the "beszallitok"
 * table. The two WPF converters first take the DataSet and product id from a bound DataRowView
 * through TryTermekAdatok. They then ask for the cell text, a list with one line per number, or
 * whether there is more than one number. Nothing is cached, so every call reads the tables again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Szétválasztott cikkszám és beszállítói hivatkozásainak táblázati megjelenítése.
/// </summary>
internal static class TermekTablaCikkszamMegjelenitesKezelo
{
    /// <summary>
    /// Shown in the cell instead of a single number when a product has two or more distinct article
    /// numbers.
    /// </summary>
    internal const string TobbCikkszamFelirat = "cikkszámok";

    /// <summary>
    /// A termék cikkszám/beszállító kapcsolatait adja vissza, cikkszámonként csoportosítva.
    /// </summary>
    internal static IReadOnlyList<TermekTablaCikkszamKapcsolatMegjelenites> Kapcsolatok(DataSet adatbazis, int termekId)
    {
        // Built once per call and shared by every group's supplier lookup.
        var beszallitoNevek = KeszitBeszallitoNevIndexet(adatbazis);
        // Rows whose "eredeti_cikkszam" is null, empty or whitespace-only are dropped before
        // grouping.
        return TermekCikkszamKezelo.CikkszamSorok(adatbazis, termekId)
            .Where(sor => !sor.IsNull("eredeti_cikkszam") && !string.IsNullOrWhiteSpace(Convert.ToString(sor["eredeti_cikkszam"])))
            .Select(sor =>
            {
                // The key is the trimmed value, so " AB1" and "ab1" fall into one group, and the
                // group shows the spelling of its first row.
                string cikkszam = Convert.ToString(sor["eredeti_cikkszam"])?.Trim() ?? "";
                // Within a group, entries without a supplier are kept only when no entry in the
                // group has one. Ids 3, null, 3 yield just the name for 3, and a group of only
                // nulls yields a single "nincs beszállító". Distinct then drops repeated names,
                // and the rest are joined with "; ".
                int? beszallitoId = BeszallitoId(sor);
                return (Kulcs: cikkszam,
                        BeszallitoId: beszallitoId,
                        Cikkszam: cikkszam);
            })
            .GroupBy(bejegyzes => bejegyzes.Kulcs, StringComparer.OrdinalIgnoreCase)
            .Select(csoport => new TermekTablaCikkszamKapcsolatMegjelenites
            {
                Cikkszam = csoport.First().Cikkszam,
                BeszallitoNev = string.Join("; ",
                    csoport.Where(b => b.BeszallitoId.HasValue || !csoport.Any(k => k.BeszallitoId.HasValue))
                        .Select(b => BeszallitoNev(b.BeszallitoId, beszallitoNevek))
                        .Distinct(StringComparer.OrdinalIgnoreCase))
            })
            .ToList();
    }

    /// <summary>
    /// Gives "" for no numbers, the number itself for exactly one, and TobbCikkszamFelirat for two
    /// or more.
    /// </summary>
    internal static string CellaSzoveg(DataSet adatbazis, int termekId)
    {
        var kapcsolatok = Kapcsolatok(adatbazis, termekId);
        return kapcsolatok.Count switch
        {
            0 => "",
            1 => kapcsolatok[0].Cikkszam,
            _ => TobbCikkszamFelirat
        };
    }

    /// <summary>
    /// Uses the same count rule as CellaSzoveg; the visibility converter uses it to choose between
    /// the single-number and multi-number views.
    /// </summary>
    internal static bool TobbKapcsolat(DataSet adatbazis, int termekId) => Kapcsolatok(adatbazis, termekId).Count > 1;

    /// <summary>
    /// Succeeds only for a DataRowView whose row is in a table that belongs to a DataSet and has a
    /// non-null "azonosito" column. On failure the outputs are null and 0 and must not be used.
    /// </summary>
    internal static bool TryTermekAdatok(object? ertek, out DataSet adatbazis, out int termekId)
    {
        adatbazis = null!;
        termekId = 0;
        if (ertek is not DataRowView drv || drv.Row?.Table?.DataSet == null || !drv.Row.Table.Columns.Contains("azonosito") || drv.Row.IsNull("azonosito"))
            return false;
        adatbazis = drv.Row.Table.DataSet;
        termekId = Convert.ToInt32(drv["azonosito"]);
        return true;
    }

    /// <summary>A sor beszállítójának azonosítója, ha van.</summary>
    private static int? BeszallitoId(DataRow sor)
    {
        // A table without a "beszallito_id" column is treated like a row with no supplier.
        if (!sor.Table.Columns.Contains("beszallito_id") || sor.IsNull("beszallito_id")) return null;
        return Convert.ToInt32(sor["beszallito_id"]);
    }

    /// <summary>
    /// An unknown id 7 gives "ismeretlen beszállító (#7)", so a dangling reference still shows its
    /// id.
    /// </summary>
    private static string BeszallitoNev(int? beszallitoId, IReadOnlyDictionary<int, string> beszallitoNevek)
    {
        if (!beszallitoId.HasValue) return "nincs beszállító";
        return beszallitoNevek.TryGetValue(beszallitoId.Value, out var nev)
            ? nev
            : "ismeretlen beszállító (#" + beszallitoId.Value + ")";
    }

    /// <summary>
    /// A missing DataSet, table or name/id column yields an empty map, and every supplier id then
    /// shows as unknown.
    /// </summary>
    private static IReadOnlyDictionary<int, string> KeszitBeszallitoNevIndexet(DataSet adatbazis)
    {
        var beszallitoNevek = new Dictionary<int, string>();
        var tabla = adatbazis?.Tables["beszallitok"];
        if (tabla == null || !tabla.Columns.Contains("beszallito_id") || !tabla.Columns.Contains("beszallito_nev")) return beszallitoNevek;
        foreach (DataRow sor in tabla.Rows)
        {
            // Skips deleted and detached rows, and rows with a null id or name.
            if (sor.RowState == DataRowState.Deleted || sor.RowState == DataRowState.Detached ||
                sor.IsNull("beszallito_id") || sor.IsNull("beszallito_nev"))
            {
                continue;
            }
            int azonosito = Convert.ToInt32(sor["beszallito_id"]);
            string nev = Convert.ToString(sor["beszallito_nev"])?.Trim() ?? "";
            // Blank names are ignored, and the first name seen for an id wins over later
            // duplicates.
            if (nev.Length > 0 && !beszallitoNevek.ContainsKey(azonosito)) beszallitoNevek.Add(azonosito, nev);
        }
        return beszallitoNevek;
    }
}

/// <summary>A termék sorának cikkszámát cellaszövegként, vagy „reszletek” paraméterrel cikkszám–beszállító soronként jeleníti meg.</summary>
internal sealed class TermekTablaCikkszamSzovegKonverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a readable product row shows empty text.
        if (!TermekTablaCikkszamMegjelenitesKezelo.TryTermekAdatok(value, out var adatbazis, out var termekId))
            return "";
        // Any parameter other than exactly "reszletek", including null, gives the short cell text.
        // With "reszletek", each number gets its own line as "number — suppliers".
        if (!string.Equals(System.Convert.ToString(parameter), "reszletek", StringComparison.Ordinal))
            return TermekTablaCikkszamMegjelenitesKezelo.CellaSzoveg(adatbazis, termekId);
        return string.Join(Environment.NewLine,
            TermekTablaCikkszamMegjelenitesKezelo.Kapcsolatok(adatbazis, termekId)
                .Select(k => k.Cikkszam + " — " + k.BeszallitoNev));
    }
    /// <summary>
    /// The conversion works one way only.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Bind one element with parameter "tobb" and another without it, and exactly one of the two is
/// shown.
/// </summary>
internal sealed class TermekTablaCikkszamLathatosagKonverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var szoveges = string.Equals(System.Convert.ToString(parameter), "tobb", StringComparison.Ordinal);
        bool tobb = TermekTablaCikkszamMegjelenitesKezelo.TryTermekAdatok(value, out var adatbazis, out var termekId)
            && TermekTablaCikkszamMegjelenitesKezelo.TobbKapcsolat(adatbazis, termekId);
        // With "tobb", the element is visible only when the product has several numbers. With any
        // other parameter it is visible only when it does not, which includes a bound value that
        // is not a readable product row.
        return tobb == szoveges ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
