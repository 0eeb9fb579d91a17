/*
 * Creates NAV request ids and reads their UTC time back, passing a fixed "LELTAR" prefix to the
 * shared NavRequestIdKezelo. The file also declares two records that carry a LELTAR invoice's NAV
 * summary figures and its InvoiceData document.
 */
using System.Xml.Linq;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR.NAV
{
    internal static class LeltarNavRequestIdKezelo
    {
        /// <summary>
        /// The same prefix must be used for creating and for parsing an id, so that its time can be
        /// read back.
        /// </summary>
        private const string Prefix = "LELTAR";

        internal static string Letrehoz(DateTime idopontUtc)
            => NavRequestIdKezelo.Letrehoz(Prefix, idopontUtc);

        internal static DateTime IdopontUtc(string requestId)
            => NavRequestIdKezelo.IdopontUtc(Prefix, requestId);
    }
}

internal sealed record LeltarNavSzamla(
    string Bizonylatszam,
    DateTime Datum,
    string PartnerNev,
    string VevoVatStatus,
    string FizetesiMod,
    decimal NettoVegosszeg,
    decimal AfaVegosszeg,
    decimal BruttoVegosszeg,
    int TetelDarab,
    string InvoiceOperation,
    XDocument InvoiceData);

internal sealed record LeltarNavSzamlaAdatok(
    SzamlaAdatok Szamla,
    string PartnerNev,
    string VevoVatStatus,
    decimal AfaVegosszeg,
    string InvoiceOperation);
