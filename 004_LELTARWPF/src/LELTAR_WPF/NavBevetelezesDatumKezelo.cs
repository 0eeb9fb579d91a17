/*
 * Returns the invoice date, else the goods arrival date, with time dropped; DateTime.MinValue
 * means unset, giving null.
 */
namespace LELTAR_WPF
{
    internal static class NavBevetelezesDatumKezelo
    {
        internal static DateTime? CelDatum(BevetelezesListaElem? elem)
        {
            if (elem is null) return null;
            if (elem.SzamlaKelte != DateTime.MinValue) return elem.SzamlaKelte.Date;
            if (elem.AruBeerkezese != DateTime.MinValue) return elem.AruBeerkezese.Date;
            return null;
        }
    }
}
