/*
 * Reads the payments of one delivery note from an in-memory DataSet table, validates each row and
 * sorts them by date. The sum and history helpers both go through Olvas, so one malformed row
 * makes all three throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR.Shared;

public sealed record SzallitolevelBefizetes(
    Guid Azonosito,
    DateTime Datum,
    decimal Osszeg,
    DateTime? Visszavonva);

public static class SzallitolevelBefizetesTarolo
{
    public const string TablaNev = "szallitolevel_befizetesek";

    public static IReadOnlyList<SzallitolevelBefizetes> Olvas(DataSet? db, int id)
    {
        var tabla = db?.Tables[TablaNev];
        if (tabla is null)
            return Array.Empty<SzallitolevelBefizetes>();

        // Deleted rows are skipped before any of their columns are read, and the id column must
        // convert to int.
        return tabla.Rows.Cast<DataRow>()
            .Where(r => r.RowState != DataRowState.Deleted && Convert.ToInt32(r["szallitolevel_id"]) == id)
            .Select(r =>
            {
                // The identifier must be 32 hex digits without hyphens (format N), and the date
                // and a positive amount must be present; any failure aborts the whole read.
                if (!Guid.TryParseExact(Convert.ToString(r["azonosito"]), "N", out var azonosito)
                    || r.IsNull("datum")
                    || r.IsNull("osszeg")
                    || Convert.ToDecimal(r["osszeg"]) <= 0)
                {
                    throw new InvalidOperationException("Sérült szállítólevél-befizetés.");
                }

                return new SzallitolevelBefizetes(
                    azonosito,
                    Convert.ToDateTime(r["datum"]),
                    Convert.ToDecimal(r["osszeg"]),
                    r.IsNull("visszavonva") ? null : Convert.ToDateTime(r["visszavonva"]));
            })
            .OrderBy(r => r.Datum)
            .ToArray();
    }

    /// <summary>
    /// Withdrawn payments stay in Olvas but not in the sum: 5000 plus a withdrawn 2000 gives 5000.
    /// </summary>
    public static decimal Osszeg(DataSet? db, int id)
        => Olvas(db, id).Where(r => r.Visszavonva is null).Sum(r => r.Osszeg);

    public static bool VanElozmeny(DataSet? db, int id)
        => Olvas(db, id).Count > 0;
}
