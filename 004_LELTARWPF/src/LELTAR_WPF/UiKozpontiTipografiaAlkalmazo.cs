/*
 * Writes the shared typography resources (three font sizes and the title font weight) under the
 * keys that styles reference dynamically. Alkalmaz validates the whole settings object and throws
 * before writing any key if it is invalid. The Try methods update one value at a time and return
 * false instead of throwing, checking the range or name themselves.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>
    /// A közös tipográfiai DynamicResource-erőforrásokat (betűméretek, címek betűvastagsága) írja
    /// a megadott erőforrás-szótárba.
    /// </summary>
    internal static class UiKozpontiTipografiaAlkalmazo
    {
        internal static void Alkalmaz(ResourceDictionary eroforrasok, LeltarDataGridStilusBeallitasok beallitasok)
        {
            if (eroforrasok == null)
                throw new ArgumentNullException(nameof(eroforrasok));
            if (beallitasok == null)
                throw new ArgumentNullException(nameof(beallitasok));

            // Validation and normalization run on the object returned by Masolat, not on
            // beallitasok itself, and the resources are written from that result.
            var normalizalt = beallitasok.Masolat();
            // On failure, the message returned by the check becomes the ArgumentException text,
            // and no resource has been written yet.
            if (!normalizalt.TryEllenorizEsNormalizal(out var hiba))
                throw new ArgumentException(hiba, nameof(beallitasok));

            eroforrasok["UiAltalanosBetumeret"] = normalizalt.AltalanosBetumeret;
            eroforrasok["UiGombBetumeret"] = normalizalt.GombBetumeret;
            eroforrasok["UiCimBetumeret"] = normalizalt.CimBetumeret;
            eroforrasok["UiCimBetuvastagsag"] = Betuvastagsag(normalizalt.CimBetuvastagsag);
        }

        /// <summary>Egyetlen betűméret-erőforrást ír, ha a név ismert és az érték a megengedett tartományban van.</summary>
        internal static bool TryAlkalmazEgyMeretet(
            ResourceDictionary eroforrasok,
            string tulajdonsagNev,
            double ertek)
        {
            // Non-finite values, unknown property names and out-of-range values all return false
            // and write nothing. Example: "CimBetumeret" with 40 fails, while "GombBetumeret" with
            // 14 writes UiGombBetumeret.
            if (eroforrasok == null || double.IsNaN(ertek) || double.IsInfinity(ertek))
                return false;

            string kulcs;
            switch (tulajdonsagNev)
            {
                // The bounds are inclusive: 10–24 for the general and button sizes, 12–36 for the
                // title size.
                case "AltalanosBetumeret" when ertek >= 10 && ertek <= 24:
                    kulcs = "UiAltalanosBetumeret";
                    break;
                case "GombBetumeret" when ertek >= 10 && ertek <= 24:
                    kulcs = "UiGombBetumeret";
                    break;
                case "CimBetumeret" when ertek >= 12 && ertek <= 36:
                    kulcs = "UiCimBetumeret";
                    break;
                default:
                    return false;
            }

            eroforrasok[kulcs] = ertek;
            return true;
        }

        internal static bool TryAlkalmazCimBetuvastagsagot(ResourceDictionary? eroforrasok, string? ertek)
        {
            if (eroforrasok == null || !LeltarDataGridStilusBeallitasok.ErvenyesCimBetuvastagsag(ertek))
                return false;

            eroforrasok["UiCimBetuvastagsag"] = Betuvastagsag(ertek);
            return true;
        }

        /// <summary>
        /// Only the exact strings "Normal" and "Bold" map to their weights; any other value,
        /// including null, gives SemiBold.
        /// </summary>
        private static FontWeight Betuvastagsag(string? ertek)
        {
            return ertek switch
            {
                "Normal" => FontWeights.Normal,
                "Bold" => FontWeights.Bold,
                _ => FontWeights.SemiBold
            };
        }
    }
}
