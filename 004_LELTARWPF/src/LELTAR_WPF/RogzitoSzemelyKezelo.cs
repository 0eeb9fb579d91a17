/*
 * Keeps the logged-in recorder's id in static state and stamps it onto header rows that have a
 * "rogzitette_szemely_id" column. If BeallitAktualisSzemelyt has not set an id before Rair runs,
 * Rair writes DBNull. The file also declares the field descriptor used by a row editor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

/// <summary>
/// Belépés után tárolja az aktuális rögzítő személy azonosítóját, és ráírja a fejlécsorokra.
/// Sikeres belépés nélkül null értéken marad.
/// </summary>
internal static class RogzitoSzemelyKezelo
{
    internal static int? AktualisSzemelyId { get; private set; }

    internal static void BeallitAktualisSzemelyt(int? szemelyId)
    {
        // The pattern lets null through, which clears the id, and rejects zero and negative ids
        // with an exception.
        if (szemelyId is <= 0)
            throw new ArgumentOutOfRangeException(nameof(szemelyId),
                "A rögzítő személy azonosítójának pozitívnak kell lennie.");
        AktualisSzemelyId = szemelyId;
    }

    internal static void Rair(DataRow? fejlecSor)
    {
        // Rows without a table or without the column are left untouched and cause no error.
        if (fejlecSor?.Table == null
            || !fejlecSor.Table.Columns.Contains("rogzitette_szemely_id"))
            return;
        fejlecSor["rogzitette_szemely_id"] = AktualisSzemelyId is int szemelyId
            ? szemelyId : DBNull.Value;
    }
}

/// <summary>
/// Sorszerkesztő mező leírója.
/// </summary>
internal sealed class SorSzerkesztoMezo
{
    internal string Cimke { get; init; }
    internal string OszlopNev { get; init; }
    internal SorSzerkesztoMezoTipus Tipus { get; init; }
    internal BeviteliMezoosztaly Mezoosztaly { get; init; } = BeviteliMezoosztaly.Alap;
    /// <summary>
    /// Unlike the other init-only members, the initial value can be changed after construction.
    /// </summary>
    internal object? KezdetiErtek { get; set; }
    internal bool CsakOlvashato { get; init; }
    internal Func<object?>? AktualisErtekOlvaso { get; init; }
    internal IReadOnlyList<string>? Valasztekok { get; init; }
    internal bool ListaSzabadSzoveg { get; init; }
}
