/*
 * Carries the result of a successful partner NAV check over to every open sales worksheet whose
 * partner is among the affected ids. The file also declares an internal, settable delegate
 * property with the check's signature.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LELTAR.NAV;

namespace LELTAR_WPF
{
    public partial class MainWindow : Window
    {
        internal Func<DataSet?, int, Task<SzamlaPartnerNavEloellenorzesEredmeny>>?
            PartnerNavEllenorzoTesztCelra { get; set; }

        private void AtvezetNyitottMunkalapokPartnerFrissiteset(
            SzamlaPartnerNavEloellenorzesEredmeny? eredmeny)
        {
            if (eredmeny?.Sikeres != true)
            {
                return;
            }

            // The set holds every affected id plus the result's own PartnerId. For example,
            // ErintettPartnerIdk {3} and PartnerId 7 give {3, 7}, so worksheets on partner 3 or
            // partner 7 are both moved to partner 7 with the new name.
            var alias = new HashSet<int>(eredmeny.ErintettPartnerIdk)
            {
                eredmeny.PartnerId
            };
            foreach (var munkalap in munkalapKezelo.NyitottEladasiAdatok)
            {
                // Worksheets with no partner, and null entries, are skipped.
                if (munkalap?.PartnerId == null ||
                    !alias.Contains(munkalap.PartnerId.Value))
                {
                    continue;
                }

                AtvezetSzamlaMunkalapPartnerFrissitest(
                    munkalap,
                    munkalap.PartnerId.Value,
                    eredmeny.PartnerId,
                    eredmeny.PartnerNev);
            }
        }

        internal static void AtvezetSzamlaMunkalapPartnerFrissitest(
            EladasiMunkalapAdatok? eladasiAdatok,
            int eredetiPartnerId,
            int frissitettPartnerId,
            string frissitettPartnerNev)
        {
            if (eladasiAdatok == null)
            {
                return;
            }

            // The single original id is wrapped in a set so that the shared Atvezet routine, which
            // takes a set of ids, can serve one worksheet at a time.
            PartnerNavMunkalapFrissites.Atvezet(
                eladasiAdatok,
                new HashSet<int> { eredetiPartnerId },
                frissitettPartnerId,
                frissitettPartnerNev);
        }
    }
}
