using System.Xml.Linq;

namespace LELTAR.NAV;

/// <summary>Egy NAV-számlasor productCodes/productCode elemei fajtájukkal (productCodeCategory).</summary>
internal static class NavTermekKodOlvaso
{
    /// <summary>
    /// Elements match by local name, ignoring namespace. Only the first productCodes is read, and a
    /// row without one yields nothing.
    /// </summary>
    internal static IEnumerable<NavTermekKod> Olvas(XElement sor)
    {
        ArgumentNullException.ThrowIfNull(sor);
        XElement? kodok = sor.Elements().FirstOrDefault(e => e.Name.LocalName == "productCodes");
        if (kodok is null) yield break;
        foreach (XElement kod in kodok.Elements().Where(e => e.Name.LocalName == "productCode"))
        {
            string fajta = Ertek(kod, "productCodeCategory");
            XElement? ertek = kod.Elements().FirstOrDefault(e =>
                e.Name.LocalName is "productCodeValue" or "productCodeOwnValue");
            // Codes without a category or a value element are skipped, but an empty value is kept.
            if (fajta.Length == 0 || ertek is null) continue;
            yield return new NavTermekKod(fajta, ertek.Value.Trim()) { Forras = ertek.Name.LocalName };
        }
    }

    private static string Ertek(XElement szulo, string nev)
        => szulo.Elements().FirstOrDefault(e => e.Name.LocalName == nev)?.Value.Trim() ?? "";
}
