/*
 * Holds the factories a sender needs, each fixed at construction. They load settings per
 * environment, load issuer settings with tax-number parts, and create an HttpClient per
 * environment. An optional archive root can also be set at initialization.
 */
using System.Net.Http;

namespace LELTAR.NAV;

internal sealed class NavBekuldoFuggosegek
{
    internal NavBekuldoFuggosegek(
        Func<NavKornyezet, NavSettings> beallitasBetolto,
        Func<(SupplierSettings Beallitasok, TaxNumberParts Reszek)> kibocsatoBetolto,
        Func<NavKornyezet, HttpClient> httpKliensLetrehozo)
    {
        BeallitasBetolto = beallitasBetolto;
        KibocsatoBetolto = kibocsatoBetolto;
        HttpKliensLetrehozo = httpKliensLetrehozo;
    }

    internal Func<NavKornyezet, NavSettings> BeallitasBetolto { get; }

    internal Func<(SupplierSettings Beallitasok, TaxNumberParts Reszek)> KibocsatoBetolto { get; }

    internal Func<NavKornyezet, HttpClient> HttpKliensLetrehozo { get; }

    internal string? BejovoArchivumGyoker { get; init; }
}
