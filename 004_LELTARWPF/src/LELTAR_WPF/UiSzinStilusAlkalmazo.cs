using System.Windows;
using System.Windows.Media;

namespace LELTAR_WPF
{
    /// <summary>
    /// A felületi stíluscsoportok színeit (UiSzinBeallitasok) ecsetként írja a megadott erőforrás-szótárba.
    /// Az erőforráskulcs: "Ui" + csoportkulcs + mezőkulcs, például UiHibaAlapSzoveg.
    /// </summary>
    internal static class UiSzinStilusAlkalmazo
    {
        internal static string EroforrasKulcs(string csoportKulcs, string mezoKulcs) => "Ui" + csoportKulcs + mezoKulcs;

        internal static void Alkalmaz(ResourceDictionary eroforrasok, UiSzinBeallitasok szinek)
        {
            if (eroforrasok == null)
                throw new ArgumentNullException(nameof(eroforrasok));
            if (szinek == null)
                throw new ArgumentNullException(nameof(szinek));

            // Null Csoportok applies nothing, and null groups are skipped. The first invalid field
            // throws after earlier fields were already written.
            foreach (var csoport in szinek.Csoportok ?? new List<UiSzinCsoportBeallitas>())
            {
                if (csoport == null)
                    continue;
                foreach (var mezo in csoport.Mezok)
                {
                    if (!TryAlkalmazEgySzin(eroforrasok, csoport.Kulcs, mezo.Kulcs, mezo.Ertek, out var hiba))
                        throw new ArgumentException(hiba, nameof(szinek));
                }
            }
        }

        /// <summary>Egy szín ecsetjét írja, ha a csoport ismeri a mezőt és az érték érvényes szín.</summary>
        internal static bool TryAlkalmazEgySzin(
            ResourceDictionary? eroforrasok,
            string? csoportKulcs,
            string? mezoKulcs,
            string? ertek,
            out string? hiba)
        {
            hiba = null;
            if (eroforrasok == null || string.IsNullOrEmpty(csoportKulcs) ||
                !UiSzinCsoportKatalogus.ErvenyesMezoKulcs(csoportKulcs, mezoKulcs))
            {
                hiba = "Ismeretlen színmező: " + csoportKulcs + "/" + mezoKulcs;
                return false;
            }

            Color szin;
            try
            {
                // A null value is parsed as an empty string. Only FormatException is turned into a
                // false result.
                szin = (Color)ColorConverter.ConvertFromString(ertek ?? "")!;
            }
            catch (FormatException)
            {
                hiba = "Érvénytelen szín: " + ertek;
                return false;
            }

            var ecset = new SolidColorBrush(szin);
            // A frozen brush is immutable, so changing a color means writing a new brush.
            ecset.Freeze();
            // Overwrites any existing resource under the key, for example "UiHibaAlapSzoveg".
            eroforrasok[EroforrasKulcs(csoportKulcs, mezoKulcs!)] = ecset;
            return true;
        }
    }
}
