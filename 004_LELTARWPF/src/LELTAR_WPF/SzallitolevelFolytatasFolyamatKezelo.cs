/*
 * Runs the continuation decision for a delivery note and turns it into a simple result for the
 * caller. KeszitFolytatasInditasiEredmenyt decides the state. An already open worksheet or a newly
 * prepared one is handed to the matching callback and reported as success, while every other state
 * copies its message fields into a failure result.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LELTAR_WPF
{
    /// <summary>
    /// Sikeres is true only when the existing-worksheet or new-worksheet branch was taken.
    /// Otherwise Uzenet, Cim, Hiba and Tajekoztato describe the failure.
    /// </summary>
    internal sealed class SzallitolevelFolytatasFolyamatEredmeny
    {
        internal bool Sikeres { get; set; }
        internal string? Uzenet { get; set; }
        internal string? Cim { get; set; }
        internal bool Hiba { get; set; }
        internal bool Tajekoztato { get; set; }
    }

    internal static class SzallitolevelFolytatasFolyamatKezelo
    {
        internal static SzallitolevelFolytatasFolyamatEredmeny Indit(
            DataSet adatbazis,
            IEnumerable<EladasiMunkalapAdatok>? nyitottEladasiAdatok,
            int nyitottMunkalapokSzama,
            int maximalisNyitottMunkalapokSzama,
            int szallitolevelId,
            Action<EladasiMunkalapAdatok>? meglevoMunkalapMegnyitasa,
            Action<SzallitolevelFolytatasiMunkalapAllapot>? ujMunkalapMegnyitasa)
        {
            SzallitolevelFolytatasInditasEredmeny elozetes =
                SzallitolevelFolytatasKezelo.KeszitFolytatasInditasiEredmenyt(
                    adatbazis, nyitottEladasiAdatok, nyitottMunkalapokSzama,
                    maximalisNyitottMunkalapokSzama, szallitolevelId);

            switch (elozetes.Allapot)
            {
                case SzallitolevelFolytatasInditasAllapot.MeglevoMunkalap:
                    // Both callbacks are optional, and success is reported even when the callback
                    // is null. The state guarantees that the matching field is set.
                    meglevoMunkalapMegnyitasa?.Invoke(elozetes.MeglevoEladasiAdatok!);
                    return SikeresEredmeny();

                case SzallitolevelFolytatasInditasAllapot.UjMunkalap:
                    ujMunkalapMegnyitasa?.Invoke(elozetes.UjMunkalap!);
                    return SikeresEredmeny();

                // The too-many-worksheets and Hiba states produced by
                // KeszitFolytatasInditasiEredmenyt end up here.
                default:
                    return new SzallitolevelFolytatasFolyamatEredmeny
                    {
                        Sikeres = false,
                        Uzenet = elozetes.Uzenet,
                        Cim = elozetes.Cim,
                        Hiba = elozetes.Hiba,
                        Tajekoztato = elozetes.Tajekoztato
                    };
            }
        }

        private static SzallitolevelFolytatasFolyamatEredmeny SikeresEredmeny() =>
            new SzallitolevelFolytatasFolyamatEredmeny { Sikeres = true };
    }
}
