/*
 * Reads the VAT character of DataRow data and checks whether a buyer qualifies for domestic
 * reverse-charge invoicing. Transaction rows carry it as text in afa_jelleg, while worksheet rows
 * carry a boolean forditott_afa flag and a numeric afa_szazalek. Every reader falls back to the
 * normal character, false or an empty label when the row, its table or the column is missing or
 * DBNull, or when conversion fails, so rows from tables without these columns can be passed
 * freely. Normalising, labelling and net-price computation are delegated to AfaJellegSzabalyok.
 */
using System.Data;
using LELTAR.Szamlazas;

namespace LELTAR.Shared;

/// <summary>
/// Kezeli a tételenként felszámított ÁFA, a fordított ÁFA és a hagyományos bizonylatok számlázási jelölését.
/// </summary>
public static class AfaJellegKezelo
{
    public const string Normal = "";
    public const string Forditott = "FAD";
    public const string TranzakcioOszlop = "afa_jelleg";
    public const string MunkalapOszlop = "forditott_afa";
    public const string MunkalapAfaSzazalekOszlop = "afa_szazalek";

    /// <summary>
    /// The case-insensitive comparison runs on the already normalised value from Jelleg.
    /// </summary>
    public static bool ForditottAfa(DataRow sor) =>
        string.Equals(Jelleg(sor), Forditott, StringComparison.OrdinalIgnoreCase);

    public static string Jelleg(DataRow sor)
    {
        // A null row, a row without a table, a table without the column, or a DBNull value all
        // count as normal VAT.
        if (sor == null || sor.Table == null ||
            !sor.Table.Columns.Contains(TranzakcioOszlop) ||
            sor.IsNull(TranzakcioOszlop))
            return Normal;

        return Normalizal(sor[TranzakcioOszlop].ToString());
    }

    public static string Normalizal(string? jelleg) => AfaJellegSzabalyok.Normalizal(jelleg);

    public static bool MunkalapForditottAfa(DataRow sor)
    {
        if (sor == null || sor.Table == null ||
            !sor.Table.Columns.Contains(MunkalapOszlop) ||
            sor.IsNull(MunkalapOszlop))
            return false;

        // Convert.ToBoolean throws on values it cannot interpret, for example the text "igen". The
        // catch turns any such failure into false.
        try
        {
            return Convert.ToBoolean(sor[MunkalapOszlop]);
        }
        catch
        {
            return false;
        }
    }

    public static string AfaFelirat(decimal afa, string? jelleg) =>
        AfaJellegSzabalyok.AfaFelirat(afa, jelleg);

    public static string MunkalapAfaFelirat(DataRow sor)
    {
        // Deleted and detached rows are rejected first, so the later column reads never touch a
        // deleted row's values.
        if (sor == null || sor.RowState == DataRowState.Deleted ||
            sor.RowState == DataRowState.Detached || sor.Table == null ||
            !sor.Table.Columns.Contains(MunkalapAfaSzazalekOszlop) ||
            sor.IsNull(MunkalapAfaSzazalekOszlop))
            return "";

        try
        {
            var afa = Convert.ToDecimal(sor[MunkalapAfaSzazalekOszlop]);
            // For example, afa_szazalek 27 with forditott_afa true yields AfaFelirat(27,
            // Forditott).
            return AfaFelirat(afa, MunkalapForditottAfa(sor) ? Forditott : Normal);
        }
        catch
        {
            return "";
        }
    }

    public static decimal NettoEgysegarFelszamitottArbol(
        decimal felszamitottEgysegar, decimal afaSzazalek, string? jelleg) =>
        AfaJellegSzabalyok.NettoEgysegarFelszamitottArbol(felszamitottEgysegar, afaSzazalek, jelleg);

    /// <summary>
    /// A null sequence counts as empty, and null or deleted rows are skipped. Either the worksheet
    /// flag or the transaction column is enough to mark reverse charge.
    /// </summary>
    public static bool VanForditottAfa(IEnumerable<DataRow> sorok) =>
        (sorok ?? Enumerable.Empty<DataRow>()).Any(sor =>
            sor != null &&
            sor.RowState != DataRowState.Deleted &&
            (MunkalapForditottAfa(sor) || ForditottAfa(sor)));

    /// <summary>
    /// Belföldi fordított adózáshoz az ÁFA tv. 142. § (1) bekezdés t) pont terméknevesítését is figyelembe veszi.
    /// </summary>
    public static bool ErvenyesBelfoldiForditottAfaVevo(DataRow partner, out string hiba)
    {
        hiba = "";
        // The checks run in a fixed order: buyer present, not a private person, Hungarian country,
        // 11-digit tax number, then the VAT code digit. The first check that fails sets hiba and
        // returns false.
        if (partner == null || partner.RowState == DataRowState.Deleted)
        {
            hiba = "Fordított adózású számlához vevő szükséges.";
            return false;
        }

        if (LogikaiErtek(partner, "maganszemely"))
        {
            hiba = "Fordított adózású számla magánszemély részére nem készíthető.";
            return false;
        }

        if (!MagyarOrszag(Szoveg(partner, "orszag")))
        {
            hiba = "A belföldi fordított adózású számlához belföldi adóalany vevő szükséges.";
            return false;
        }

        // Non-digits are stripped, so "12345678-2-41" becomes "12345678241", whose index 8 is '2',
        // and the buyer is accepted.
        var adoszam = new string(Szoveg(partner, "adoszam").Where(char.IsDigit).ToArray());
        if (adoszam.Length != 11)
        {
            hiba = "Fordított adózású számlán a vevő teljes, 11 számjegyű adószáma kötelező.";
            return false;
        }

        switch (adoszam[8])
        {
            case '2':
                return true;
            case '4':
                // A '4' code is accepted only if the separate afa_csoport_adoszam also has 11
                // digits with '5' at index 8.
                var csoportTag = new string(Szoveg(partner, "afa_csoport_adoszam").Where(char.IsDigit).ToArray());
                if (csoportTag.Length == 11 && csoportTag[8] == '5') return true;
                hiba = "A 4-es áfakódú áfacsoport-tagnál a teljes, 5-ös áfakódú áfacsoport-adószám kötelező a belföldi fordított adózáshoz.";
                return false;
            case '1':
                hiba = "A vevő 1-es áfakódja adófizetést kizáró jogállást (például alanyi adómentességet) jelez, ezért a belföldi fordított adózás nem alkalmazható.";
                return false;
            default:
                hiba = $"A vevő adószámának {adoszam[8]}-es áfakódja alapján nem igazolható a belföldi fordított adózás személyi feltétele.";
                return false;
        }
    }

    public static bool MagyarOrszag(string orszag)
    {
        // Null becomes empty and whitespace is trimmed. Only these four spellings count as
        // Hungary, so an empty country fails the buyer check.
        var ertek = (orszag ?? "").Trim();
        return string.Equals(ertek, "Magyarország", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(ertek, "Magyarorszag", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(ertek, "HU", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(ertek, "HUN", StringComparison.OrdinalIgnoreCase);
    }

    private static string Szoveg(DataRow sor, string oszlop) =>
        sor == null || sor.Table == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop)
            ? ""
            : sor[oszlop].ToString().Trim();

    private static bool LogikaiErtek(DataRow sor, string oszlop)
    {
        if (sor == null || sor.Table == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
            return false;

        // An unconvertible value counts as false, so such a partner is not treated as a private
        // person.
        try { return Convert.ToBoolean(sor[oszlop]); }
        catch { return false; }
    }
}
