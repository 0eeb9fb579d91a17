/*
 * Turns a label field's data source, or its price block, into printable text from a product's
 * data.
 */
using System.Globalization;

namespace LELTAR_WPF;

/// <summary>A címkeobjektum adatforrásából a nyomtatandó szöveg a termék adataiból.</summary>
internal static class CimkeAdatFeloldo
{
    private static readonly CultureInfo Magyar = CultureInfo.GetCultureInfo("hu-HU");

    internal static string Felold(CimkeAdatforras adatforras, string statikusSzoveg, CimkeArFormatum arFormatum,
        CimkeTermekAdatok adat, Guid? kotetlenAzonosito = null)
    {
        ArgumentNullException.ThrowIfNull(adat);
        // For Kotetlen, the product's own free text for the given identifier wins; with no
        // identifier or no match the static text is used, and a null static text becomes an empty
        // string.
        return adatforras switch
        {
            CimkeAdatforras.TermekNev => adat.Nev,
            CimkeAdatforras.SajatVonalkod => adat.SajatVonalkod,
            CimkeAdatforras.Kotetlen => kotetlenAzonosito is { } azonosito &&
                                        adat.KotetlenSzovegek.TryGetValue(azonosito, out var szoveg)
                ? szoveg
                : statikusSzoveg ?? "",
            _ => throw new ArgumentOutOfRangeException(nameof(adatforras))
        };
    }

    internal static string Felold(CimkeArFormatum arFormatum, string mertekegysegFormatum, CimkeTermekAdatok adat)
    {
        ArgumentNullException.ThrowIfNull(adat);
        // The price uses Hungarian digit grouping and at most two decimals, so 1234.5 becomes 1
        // 234,5 Ft. A product-level ArFormatum overrides the argument, and Egysegar appends a
        // slash and the unit: the trimmed format text, or the product's Mertekegyseg when that
        // text is blank.
        var ar = adat.Ar.ToString("#,0.##", Magyar) + " Ft";
        return (adat.ArFormatum ?? arFormatum) == CimkeArFormatum.Egysegar
            ? ar + "/" + (string.IsNullOrWhiteSpace(mertekegysegFormatum) ? adat.Mertekegyseg : mertekegysegFormatum.Trim())
            : ar;
    }
}
