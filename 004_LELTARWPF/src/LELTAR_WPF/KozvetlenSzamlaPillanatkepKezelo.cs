/*
 * Passes a snapshot recording call, with header row, optional customer row, issuer settings,
 * timestamp and optional overridden deadline, unchanged to SzamlaPillanatkepRogzito.Rogzit.
 */
using System;
using System.Data;

namespace LELTAR_WPF
{
    internal static class KozvetlenSzamlaPillanatkepKezelo
    {
        internal const string LezaraskorForras = "LEZARASKOR";

        internal static void Rogzit(DataRow szamlaFejlec, DataRow? vevoSor, SzamlakibocsatoBeallitasok kibocsato, DateTime pillanatkepRogzitve, DateTime? felulirtFizetesiHatarido = null)
        {
            SzamlaPillanatkepRogzito.Rogzit(szamlaFejlec, vevoSor, kibocsato, pillanatkepRogzitve, felulirtFizetesiHatarido);
        }
    }
}
