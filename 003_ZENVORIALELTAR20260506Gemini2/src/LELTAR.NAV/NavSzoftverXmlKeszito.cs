/*
 * Builds the software element that identifies the submitting program in NAV requests from
 * NavSzoftverAdatok. It first rejects an identifier that is not exactly 18 digits, capital A–Z
 * letters or hyphens, then copies the fields in a fixed order.
 */
using System.Xml.Linq;

namespace LELTAR.NAV;

/// <summary>A kérések software eleme (softwareId, név, működés, verzió, fejlesztő).</summary>
internal static class NavSzoftverXmlKeszito
{
    internal static XElement Keszit(XNamespace api, NavSzoftverAdatok adatok)
    {
        ArgumentNullException.ThrowIfNull(adatok);
        // A lowercase letter or an accented capital falls outside these ranges, so such an id
        // fails even at 18 characters.
        if (adatok.Azonosito.Length != 18 || !adatok.Azonosito.All(c => c is (>= '0' and <= '9') or (>= 'A' and <= 'Z') or '-'))
            throw new ArgumentException("A NAV softwareId 18 karakteres, nagybetűkből, számjegyekből és kötőjelből áll.");
        return new XElement(api + "software",
            new XElement(api + "softwareId", adatok.Azonosito),
            new XElement(api + "softwareName", adatok.Nev),
            new XElement(api + "softwareOperation", adatok.Mukodes),
            new XElement(api + "softwareMainVersion", adatok.Foverzio),
            new XElement(api + "softwareDevName", adatok.FejlesztoNev),
            new XElement(api + "softwareDevContact", adatok.FejlesztoKapcsolat),
            adatok.FejlesztoOrszagKod.Length == 0 ? null
                : new XElement(api + "softwareDevCountryCode", adatok.FejlesztoOrszagKod),
            adatok.FejlesztoAdoszam.Length == 0 ? null
                : new XElement(api + "softwareDevTaxNumber", adatok.FejlesztoAdoszam));
    }
}
