/*
 * Computes an invoice's payment due date from its issue date and payment method. A bank transfer
 * is due a fixed number of days after the issue date, and any other method is due on the issue
 * date. A user-entered date replaces either. Every result is cut to the date part, and an override
 * is kept only when it differs from the computed default.
 */
using System;
using System.Globalization;
using System.Text;

namespace LELTAR_WPF
{
    public static class SzamlaFizetesiHataridoSzabaly
    {
        /// <summary>
        /// Days added to the issue date when the payment method counts as a transfer; the window's
        /// description text shows this same value.
        /// </summary>
        public const int AtutalasAlapertelmezettNapok = 8;

        public static DateTime AlapertelmezettHatarido(
            DateTime szamlaKelte,
            string? fizetesiMod)
        {
            var kelte = szamlaKelte.Date;

            // The time of day is dropped first, so an invoice issued on day D with a transfer
            // method is due at midnight on day D+8.
            return AtutalasE(fizetesiMod)
                ? kelte.AddDays(AtutalasAlapertelmezettNapok)
                : kelte;
        }

        public static DateTime VeglegesHatarido(
            DateTime szamlaKelte,
            string? fizetesiMod,
            DateTime? felhasznaloAltalMegadottHatarido)
        {
            // The user's date wins whenever it is present, and its time part is removed as well.
            return (felhasznaloAltalMegadottHatarido
                ?? AlapertelmezettHatarido(szamlaKelte, fizetesiMod)).Date;
        }

        public static bool FigyelmeztetestIgenyel(
            DateTime szamlaKelte,
            DateTime fizetesiHatarido)
        {
            return fizetesiHatarido.Date < szamlaKelte.Date;
        }

        /// <summary>
        /// Returns null when the chosen date equals the computed default, so callers store only
        /// real overrides; both sides are compared by date alone.
        /// </summary>
        public static DateTime? FelulirasHaElterAzAlapertektol(
            DateTime szamlaKelte,
            string fizetesiMod,
            DateTime kivalasztottHatarido)
        {
            var alapertelmezett = AlapertelmezettHatarido(szamlaKelte, fizetesiMod);

            return kivalasztottHatarido.Date == alapertelmezett.Date
                ? null
                : kivalasztottHatarido.Date;
        }

        public static bool AtutalasE(string? fizetesiMod)
        {
            if (string.IsNullOrWhiteSpace(fizetesiMod))
                return false;

            // Example: "  Átutalás " loses its accent, is trimmed and uppercased to "ATUTALAS",
            // and matches. Inner spacing is not collapsed, so "banki  átutalás" with two spaces
            // does not match.
            var normalizalt = EkezetNelkul(fizetesiMod)
                .Trim()
                .ToUpperInvariant();

            return normalizalt == "ATUTALAS" || normalizalt == "BANKI ATUTALAS";
        }

        private static string EkezetNelkul(string ertek)
        {
            // Decomposes to Form D so each accented letter splits into a base letter plus a
            // non-spacing mark, drops the marks, then recomposes to Form C.
            var bontott = ertek.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(bontott.Length);

            foreach (var karakter in bontott)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(karakter)
                    != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(karakter);
                }
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
