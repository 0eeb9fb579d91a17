/*
 * Builds a warning text that lists locked invoices in a DataSet. It scans the "szamlak" table,
 * asks the lock helper about each live row, and collects trimmed invoice numbers. Uzenet turns
 * that list into a one-line message that shows at most three numbers, and an empty result means
 * there is nothing to show.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR_WPF;

/// <summary>
/// Figyelmeztető szöveget állít elő a technikailag zárolt számlákról.
/// </summary>
internal static class TechnikaiNavZarFigyelmeztetesKezelo
{
    internal static IReadOnlyList<string> ZaroltSzamlaszamok(DataSet adatbazis)
    {
        // A missing DataSet or table gives null here, and the check below turns that into an empty
        // list.
        DataTable szamlak = adatbazis?.Tables["szamlak"];

        if (szamlak == null
            || !szamlak.Columns.Contains(TechnikaiNavRendezesZarKezelo.OszlopNev))
        {
            return Array.Empty<string>();
        }

        // Deleted rows are skipped before any values are read, because reading a deleted row's
        // current values throws. Rows without a number are then dropped, duplicates are merged,
        // and an ordinal sort keeps the order the same on every call.
        return szamlak.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && TechnikaiNavRendezesZarKezelo.Zarolt(sor))
            .Select(Szamlaszam)
            .Where(szamlaszam => szamlaszam.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(szamlaszam => szamlaszam, StringComparer.Ordinal)
            .ToArray();
    }

    internal static string Uzenet(DataSet adatbazis)
    {
        IReadOnlyList<string> szamlaszamok = ZaroltSzamlaszamok(adatbazis);

        if (szamlaszamok.Count == 0)
        {
            return string.Empty;
        }

        // Example: five numbers A to E give "TECHNIKAILAG ZÁROLT SZÁMLÁK (5): A, B, C, …".
        string minták = string.Join(", ", szamlaszamok.Take(3));

        if (szamlaszamok.Count > 3)
        {
            minták += ", …";
        }

        // A single number uses the singular heading and no count.
        return szamlaszamok.Count == 1
            ? "TECHNIKAILAG ZÁROLT SZÁMLA: " + minták
            : "TECHNIKAILAG ZÁROLT SZÁMLÁK (" + szamlaszamok.Count + "): " + minták;
    }

    private static string Szamlaszam(DataRow sor)
    {
        // Returns empty when the column is missing or the cell is null, and the caller then
        // filters that value out.
        if (sor?.Table == null
            || !sor.Table.Columns.Contains("bizonylatszam")
            || sor.IsNull("bizonylatszam"))
        {
            return string.Empty;
        }

        return Convert.ToString(sor["bizonylatszam"])?.Trim() ?? string.Empty;
    }
}
