using System.Data;
using System.Globalization;

namespace LELTAR.Shared;

/// <summary>
/// A tranzakciósor rögzített készletváltozása dönti el a tétel jellegét: nulla változás esetén
/// szolgáltatás, más érték esetén termék, hiányzó érték esetén egyéb.
/// </summary>
public static class BizonylatTetelJelleg
{
    public const string Termek = "TERMEK";
    public const string Szolgaltatas = "SZOLGALTATAS";
    public const string Egyeb = "EGYEB";

    public static string TranzakcioJellege(DataRow tranzakcioSor)
    {
        // A missing row, table, column or null value always gives EGYEB.
        if (tranzakcioSor?.Table == null || !tranzakcioSor.Table.Columns.Contains("keszletvaltozas") || tranzakcioSor.IsNull("keszletvaltozas"))
            return Egyeb;
        // Any non-zero change, including a negative one, is TERMEK.
        return Convert.ToDecimal(tranzakcioSor["keszletvaltozas"], CultureInfo.InvariantCulture) == 0m ? Szolgaltatas : Termek;
    }

    public static string Normalizal(string? jelleg)
    {
        var ertek = (jelleg ?? string.Empty).Trim().ToUpperInvariant();
        // Matching ignores case and surrounding spaces. Every other value, including null, becomes
        // EGYEB.
        return ertek is Termek or Szolgaltatas ? ertek : Egyeb;
    }
}
