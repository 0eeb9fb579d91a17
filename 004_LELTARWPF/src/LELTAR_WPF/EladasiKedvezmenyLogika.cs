using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    /// <summary>
    /// Az eladási sor kedvezményének két alakja közötti átszámítás: százalék és egységre jutó összeg.
    /// A munkalap üzleti szabályait használja (0–100%, hivatalos pontosság).
    /// </summary>
    internal static class EladasiKedvezmenyLogika
    {
        /// <summary>Kedvezményszázalék olvasása; üres mező 0%. Hamis, ha a szöveg nem érvényes százalék.</summary>
        internal static bool TryOlvasSzazalek(string? szoveg, out decimal szazalek, out bool ures, out string hiba)
        {
            szazalek = 0m;
            hiba = "";
            // A blank field is accepted as 0 with ures set, so callers can tell an empty field
            // from an explicit 0.
            ures = string.IsNullOrWhiteSpace(szoveg);
            if (ures)
                return true;
            // Precision is checked before parsing, so too many decimals gets its own message
            // rather than the range message.
            if (!BeviteliPontossag.ErvenyesTizedesszam(szoveg, BeviteliMezoosztaly.Szazalek))
            {
                hiba = BeviteliPontossag.TulSokTizedesUzenet(BeviteliMezoosztaly.Szazalek);
                return false;
            }
            if (!TryParse(szoveg, out decimal ertek)
                || !MunkalapUzletiLogika.ErvenyesKedvezmenySzazalek(ertek))
            {
                hiba = "A kedvezmény 0 és 100 közötti százalék lehet.";
                return false;
            }
            szazalek = ertek;
            return true;
        }

        /// <summary>Egységre jutó kedvezményösszeg olvasása; üres mező 0. Hamis, ha nem érvényes nemnegatív összeg.</summary>
        internal static bool TryOlvasOsszeg(string? szoveg, out decimal osszeg, out bool ures, out string hiba)
        {
            osszeg = 0m;
            hiba = "";
            ures = string.IsNullOrWhiteSpace(szoveg);
            if (ures)
                return true;
            if (!BeviteliPontossag.ErvenyesTizedesszam(szoveg, BeviteliMezoosztaly.Egysegar))
            {
                hiba = BeviteliPontossag.TulSokTizedesUzenet(BeviteliMezoosztaly.Egysegar);
                return false;
            }
            // Zero is allowed and there is no upper bound here. Capping to the unit price happens
            // in OsszegbolSzazalek.
            if (!TryParse(szoveg, out decimal ertek) || ertek < 0m)
            {
                hiba = "A kedvezmény összege nem lehet negatív.";
                return false;
            }
            osszeg = ertek;
            return true;
        }

        private static bool TryParse(string? szoveg, out decimal ertek)
        {
            // Ordinary, no-break (U+00A0) and narrow no-break (U+202F) spaces are removed as
            // thousands separators. The display culture is tried first; the invariant culture with
            // comma turned into a dot is the fallback.
            string tisztitott = (szoveg ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
            return decimal.TryParse(tisztitott, System.Globalization.NumberStyles.Number, PenzugyiErtekKezelo.KijelzesiKultura, out ertek)
                || decimal.TryParse(tisztitott.Replace(',', '.'), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out ertek);
        }

        /// <summary>Az egységárra jutó kedvezményösszeg a százalékból.</summary>
        internal static decimal SzazalekbolOsszeg(decimal egysegAr, decimal szazalek)
            => MunkalapUzletiLogika.ErvenyesKedvezmenySzazalek(szazalek) && egysegAr > 0m
                ? MunkalapUzletiLogika.KedvezmenyEgysegOsszeg(egysegAr, szazalek)
                : 0m;

        /// <summary>A kedvezményszázalék az egységre jutó összegből (legfeljebb 100%).</summary>
        internal static decimal OsszegbolSzazalek(decimal egysegAr, decimal osszeg)
        {
            // A zero or negative price or amount gives 0%, which also avoids dividing by zero.
            if (egysegAr <= 0m || osszeg <= 0m)
                return 0m;
            // The amount is capped at the unit price, so the result never exceeds 100%. Example:
            // price 2000, amount 500 gives 25%; amount 2500 gives 100%.
            return PenzugyiErtekKezelo.HivatalosErtek(Math.Min(osszeg, egysegAr) / egysegAr * 100m);
        }
    }
}
