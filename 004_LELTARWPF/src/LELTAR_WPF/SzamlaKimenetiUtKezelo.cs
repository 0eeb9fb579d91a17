/*
 * Maps a saved invoice's category to one of two print routes, and before printing checks that the
 * display data still matches the chosen route. Kivalaszt alone decides the route. GombFelirat and
 * Ellenoriz both call it, so a new category has to be added there first.
 */
using System;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal static class SzamlaKimenetiUtKezelo
    {
        /// <summary>
        /// Only the normalized values NORMAL (A4) and SIMPLIFIED (80 mm receipt) are accepted. The
        /// comparison is ordinal, so the value returned by Normalizal must match these spellings
        /// exactly. Any other value throws instead of falling back to a default route.
        /// </summary>
        internal static SzamlaKimenetiUt Kivalaszt(string szamlaKategoria)
        {
            string kategoria = SzamlaKategoriaKezelo.Normalizal(szamlaKategoria);

            if (string.Equals(kategoria, "NORMAL", StringComparison.Ordinal))
                return SzamlaKimenetiUt.A4;

            if (string.Equals(kategoria, "SIMPLIFIED", StringComparison.Ordinal))
                return SzamlaKimenetiUt.Blokk80Mm;

            throw new InvalidOperationException(
                "Ismeretlen számlakategóriához nem választható nyomtatási út: " + kategoria + ".");
        }

        internal static string GombFelirat(string szamlaKategoria)
        {
            return Kivalaszt(szamlaKategoria) == SzamlaKimenetiUt.Blokk80Mm
                ? "80 mm-es számla / nyomtatás"
                : "A4 számla / nyomtatás";
        }

        /// <summary>
        /// Checks run in this order: route match, then final document number, then the category and
        /// payment-method pairing. The pairing check is skipped for correction documents. The first
        /// failing check throws InvalidOperationException.
        /// </summary>
        internal static void Ellenoriz(
            SzamlaMegjelenitesiAdatok adatok,
            SzamlaKimenetiUt elvartKimenetiUt)
        {
            if (adatok == null)
                throw new ArgumentNullException(nameof(adatok));

            SzamlaKimenetiUt valosUt = Kivalaszt(adatok.SzamlaKategoria);
            if (valosUt != elvartKimenetiUt)
            {
                throw new InvalidOperationException(
                    "A mentett számlakategória és a kiválasztott számlakép nem egyezik. " +
                    "A program a nyomtatást biztonsági okból leállította.");
            }

            if (string.IsNullOrWhiteSpace(adatok.Bizonylatszam))
                throw new InvalidOperationException("Végleges számlasorszám nélküli számla nem nyomtatható.");

            if (!adatok.KorrekciosBizonylat &&
                !SzamlaKategoriaKezelo.KategoriaEngedelyezett(adatok.SzamlaKategoria, adatok.FizetesiMod))
            {
                throw new InvalidOperationException(
                    "A mentett számlakategória nem használható a rögzített fizetési móddal.");
            }
        }
    }
}
