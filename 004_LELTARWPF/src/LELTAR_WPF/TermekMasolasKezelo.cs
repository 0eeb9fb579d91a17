/*
 * Creates a new product from an existing leltar row. KeszitMasolatAdatokat builds a prefilled
 * UjTermekAdatok draft from the source: name, VAT, unit, category, stock handling and article
 * numbers, with both prices left empty. The caller's editor function may change or cancel the
 * draft. Masol records it through TorzsRogzitesKezelo.RogzitUjTermeket, placed after the source
 * row, then looks up the new row by the returned id.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Szerkeszthető mintából új terméket épít közvetlenül a terméktörzsbe,
/// a szerkesztett cikkszámokkal együtt.
/// </summary>
internal static class TermekMasolasKezelo
{
    /// <summary>
    /// Teljes másolási folyamat.
    /// 1) A minta másolatának előzetes adatait a szerkesztő mutatja be (rögzítés nélkül).
    /// 2) Csak OK esetén rögzíti az új terméket.
    /// 3) Az új terméksort adja vissza; a kijelölést a hívó UI végzi.
    /// </summary>
    internal static DataRow? SzerkesztEsMasol(DataSet? adatbazis, DataRow minta, Func<UjTermekAdatok, UjTermekAdatok?> szerkeszto, Action adatbazisMentese)
    {
        // If the editor returns null the copy is cancelled: null is returned and nothing is
        // recorded.
        if (szerkeszto is null) throw new ArgumentNullException(nameof(szerkeszto));
        UjTermekAdatok? szerkesztettAdatok = szerkeszto(KeszitMasolatAdatokat(adatbazis, minta));
        return szerkesztettAdatok is null ? null : Masol(adatbazis, minta, szerkesztettAdatok, adatbazisMentese);
    }

    internal static UjTermekAdatok KeszitMasolatAdatokat(DataSet? adatbazis, DataRow minta)
    {
        if (minta is null) throw new ArgumentNullException(nameof(minta));
        // The source id must be convertible to int; it is used to fetch the source's article
        // numbers.
        int mintaId = Convert.ToInt32(minta["azonosito"]);
        // Az árak nem kerülnek át a másolatba; azokat újra meg kell adni.
        return new UjTermekAdatok
        {
            Nev = Szoveg(minta, "nev"),
            Cikkszamok = TermekCikkszamKezelo.EredetiCikkszamok(adatbazis, mintaId),
            BruttoEladasiAr = null,
            Afa = Szoveg(minta, "afa"),
            Fad = Logikai(minta, "fad"),
            Mertekegyseg = Szoveg(minta, "me"),
            Kategoria = Szoveg(minta, "kat_str"),
            Keszletkezelt = TermekKeszletkezelesKezelo.Keszletkezelt(minta),
            NettoBeszerzesiAr = null
        };
    }

    internal static DataRow? Masol(DataSet? adatbazis, DataRow minta, UjTermekAdatok szerkesztettAdatok, Action adatbazisMentese)
    {
        if (adatbazis is null) throw new ArgumentNullException(nameof(adatbazis));
        if (szerkesztettAdatok is null) throw new ArgumentNullException(nameof(szerkesztettAdatok));
        // Only rows of a table named exactly "leltar" (ordinal, case-sensitive) can be copied.
        if (minta?.Table is null || !string.Equals(minta.Table.TableName, "leltar", StringComparison.Ordinal))
            throw new InvalidOperationException("Másoláshoz egy terméktörzsbeli sort kell kijelölni.");

        // The new product is placed right after the source. For example, a source at index 4 gives
        // position 5. A row not found in its table (IndexOf returns -1) passes null.
        int mintaIndex = minta.Table.Rows.IndexOf(minta);
        int ujId = TorzsRogzitesKezelo.RogzitUjTermeket(adatbazis, szerkesztettAdatok, adatbazisMentese, mintaIndex >= 0 ? mintaIndex + 1 : null);
        DataTable? leltar = adatbazis.Tables["leltar"];
        // Returns null if no non-deleted row carries the new id.
        return leltar?.Rows.Cast<DataRow>().FirstOrDefault(sor => sor.RowState != DataRowState.Deleted
            && !sor.IsNull("azonosito") && Convert.ToInt32(sor["azonosito"]) == ujId);
    }

    private static string Szoveg(DataRow sor, string oszlop)
    {
        // A missing column or null value yields an empty string instead of an exception.
        return sor.Table!.Columns.Contains(oszlop) && !sor.IsNull(oszlop) ? sor[oszlop].ToString()! : "";
    }

    private static decimal? Decimalis(DataRow sor, string oszlop)
    {
        return sor.Table!.Columns.Contains(oszlop) && !sor.IsNull(oszlop) ? Convert.ToDecimal(sor[oszlop]) : null;
    }

    private static bool Logikai(DataRow sor, string oszlop)
    {
        return sor.Table!.Columns.Contains(oszlop) && !sor.IsNull(oszlop) && Convert.ToBoolean(sor[oszlop]);
    }
}
