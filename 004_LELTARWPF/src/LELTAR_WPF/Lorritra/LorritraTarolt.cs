/*
 * Holds the stored daily state and wraps it with a running flag and a message.
 */
using System;

namespace LELTAR_WPF.Lorritra;

internal sealed record LorritraNapiTaroltAllapot(int Verzio = 1, DateOnly? ProbaltNap = null, LorritraLetoltesEredmeny? Eredmeny = null,
    LorritraLetoltesEredmeny? Reszleges = null, string Uzenet = "");
internal sealed record LorritraNapiAllapot(LorritraNapiTaroltAllapot Tarolt, bool Fut, string Uzenet);
