using System;
using System.Globalization;
using LELTAR.Szamlazas;

namespace LELTAR.Shared;

/// <summary>
/// A program pénzügyi értékeinek egységes kezelését biztosítja.
///
/// A belső számítások pontosabbak lehetnek, mint amennyi
/// a különböző fogyasztókhoz továbbított érték.
/// Ezt a típust csak akkor kell használni, amikor egy számított érték
/// hivatalos, rögzíthető vagy megjeleníthető formába kerül.
/// </summary>
public static class PenzugyiErtekKezelo
{
    public const int HivatalosTizedesjegyek = 4;
    /// <summary>
    /// The group separator and decimal point come from the culture. Fraction digits are optional,
    /// so 1234.5000m prints as "1,234.5" under the invariant culture.
    /// </summary>
    public const string MegjelenitesiFormatum = "#,0.############################";
    public const string MegjelenitesiStringFormatum = "{0:" + MegjelenitesiFormatum + "}";
    /// <summary>
    /// Meant for string.Format; it appends a space and "Ft" after the number.
    /// </summary>
    public const string MegjelenitesiFtStringFormatum = MegjelenitesiStringFormatum + " Ft";
    /// <summary>
    /// Same as the money format but without grouping, so 1234.5000m gives "1234.5".
    /// </summary>
    public const string MennyisegMegjelenitesiFormatum = "0.############################";
    public const string MennyisegMegjelenitesiStringFormatum = "{0:" + MennyisegMegjelenitesiFormatum + "}";

    public static CultureInfo KijelzesiKultura => PenzugyiSzabalyok.KijelzesiKultura;

    /// <summary>
    /// The value is forwarded unchanged; the rounding rules live in PenzugyiSzabalyok.
    /// </summary>
    public static decimal HivatalosErtek(decimal ertek)
    {
        return PenzugyiSzabalyok.HivatalosErtek(ertek);
    }

    public static decimal HivatalosSorOsszeg(decimal mennyiseg, decimal egysegar)
    {
        return PenzugyiSzabalyok.HivatalosSorOsszeg(mennyiseg, egysegar);
    }

    public static string FormazMegjelenitesre(decimal ertek)
    {
        return PenzugyiSzabalyok.FormazMegjelenitesre(ertek);
    }

    public static string FormazMegjelenitesre(decimal ertek, IFormatProvider formatProvider)
    {
        return PenzugyiSzabalyok.FormazMegjelenitesre(ertek, formatProvider);
    }

    /// <summary>
    /// Mennyiséget pénzügyi pontossággal, maradék nulla nélkül jelenít meg.
    /// </summary>
    public static string FormazMennyisegetMegjelenitesre(decimal ertek)
    {
        return PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(ertek);
    }

    /// <summary>
    /// Szóközös csoportosítást használó számformátumot ad a megadott formátumszolgáltató alapján.
    /// </summary>
    public static NumberFormatInfo SzokozosCsoportositastHasznaloFormatum(IFormatProvider formatProvider)
    {
        return PenzugyiSzabalyok.SzokozosCsoportositastHasznaloFormatum(formatProvider);
    }
}
