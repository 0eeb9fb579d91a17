/*
 * Carries three settable decimal totals, NettoOsszesen, AfaOsszesen and BruttoOsszesen, with no
 * logic.
 */
using System.Text.Json;

namespace LELTAR_WPF
{
    internal sealed class BevetelezesOsszegzes
    {
        internal decimal NettoOsszesen { get; set; }

        internal decimal AfaOsszesen { get; set; }

        internal decimal BruttoOsszesen { get; set; }
    }
}
