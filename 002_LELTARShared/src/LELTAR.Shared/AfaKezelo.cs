using System.Data;
using System.Globalization;

namespace LELTAR.Shared;

/// <summary>
/// Segít az <c>afa</c> oszlop értékét egységesen numerikus százalékká alakítani.
/// </summary>
public static class AfaKezelo
{
    /// <summary>
    /// Próbálja kiolvasni a LELTAR adatszoba-sorból az ÁFA százalékot.
    /// A tizedesjeles és ezres tagolású értékeket is elfogadja (pl. "27", "27.5", "27,5%").
    /// </summary>
    public static bool TryAfaSzazalek(DataRow? leltarSor, out decimal afa)
    {
        afa = 0m;
        if (leltarSor == null || leltarSor.Table == null ||
            !leltarSor.Table.Columns.Contains("afa") || leltarSor.IsNull("afa"))
            return false;

        return TryAfaSzazalek(leltarSor["afa"]?.ToString(), out afa);
    }

    /// <summary>
    /// Próbálja egy szöveget érvényes, nemnegatív ÁFA-százalékra alakítani.
    /// </summary>
    public static bool TryAfaSzazalek(string? ertek, out decimal afa)
    {
        afa = 0m;
        if (string.IsNullOrWhiteSpace(ertek)) return false;
        // The percent sign and both normal and non-breaking spaces are removed. Dots become commas
        // so the hu-HU parse reads "27.5", "27,5" and "27,5 %" all as 27.5.
        var normalizalt = ertek.Trim()
            .Replace("%", string.Empty)
            .Replace("\u00A0", string.Empty)
            .Replace(" ", string.Empty)
            .Replace('.', ',');

        var parsed = decimal.TryParse(
            normalizalt,
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.GetCultureInfo("hu-HU"), out var a);
        // Only negatives are rejected here; range checks such as ErvenyesTermekAfaKulcs are left
        // to callers.
        if (!parsed || a < 0m) return false;

        afa = a;
        return true;
    }

    /// <summary>Üzleti termékkártyán rögzíthető, szám formátumú ÁFA-kulcs.</summary>
    public static bool ErvenyesTermekAfaKulcs(decimal afa) =>
        afa == 0m || afa == 5m || afa == 18m || afa == 27m;

    /// <summary>Próbálja kiolvasni és ellenőrizni a termékkártyán megadott ÁFA-kulcsot.</summary>
    public static bool TryTermekAfaKulcs(string? ertek, out decimal afa) =>
        TryAfaSzazalek(ertek, out afa) && ErvenyesTermekAfaKulcs(afa);

    /// <summary>
    /// Excel-importban kiolvassa és érvényesíti az ÁFA-kulcsot.
    /// A „%” jeles bemenet közvetlen százalékérték; a „%” jel nélküli,
    /// 0 és 1 közötti értéket törtként kezeli és százalékra alakítja (pl. 0,27 → 27).
    /// </summary>
    public static bool TryImportAfaSzazalek(string? ertek, out decimal afa)
    {
        if (!TryAfaSzazalek(ertek, out afa)) return false;
        // Example: "0,27" gives 0.27, then 27. "27%" stays 27, while "0,5%" stays 0.5 and fails
        // the key check.
        if (ertek != null && !ertek.Contains('%') && afa > 0m && afa < 1m)
            afa *= 100m;

        return ErvenyesTermekAfaKulcs(afa);
    }
}
