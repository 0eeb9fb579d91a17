/*
 * Suggests whether a price change looks like a change in package size. It divides the larger of
 * the two net prices by the smaller and rounds the result to the nearest whole number. The
 * suggestion is accepted when that multiplier is at least 2 and lies within 5% of the exact ratio.
 */
namespace LELTAR.Szamlazas;

public static class CsomagArJavaslat
{
    /// <summary>Kizárólag egész szorzóra kerekíthető ismert egységár esetén ad javaslatot.</summary>
    public static (bool Csomagolas, int Szorzo)? Keres(decimal ujNettoAr, decimal korabbiNettoAr)
    {
        if (ujNettoAr <= 0m || korabbiNettoAr <= 0m) return null;
        try
        {
            var csomagolas = ujNettoAr < korabbiNettoAr;
            var szorzo = csomagolas ? korabbiNettoAr / ujNettoAr : ujNettoAr / korabbiNettoAr;
            var kerekitett = decimal.Round(szorzo, 0, MidpointRounding.AwayFromZero);
            // Example: new price 10, old price 31 gives csomagolas true and a ratio of 3.1. This
            // rounds to 3, and the deviation 0.1/3 ≈ 0.033 ≤ 0.05, so the result is (true, 3).
            return kerekitett >= 2m && kerekitett <= int.MaxValue &&
                   Math.Abs(szorzo - kerekitett) / kerekitett <= 0.05m
                ? (csomagolas, (int) kerekitett)
                : null;
        }
        catch (OverflowException)
        {
            // Dividing by a very small price can overflow the decimal range; that case gives no
            // suggestion.
            return null;
        }
    }
}
