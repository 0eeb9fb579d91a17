/*
 * Builds typed requests that name a saved eÁFA response by a type, a key and a display title, and
 * decides whether a document row may have its tax codes queried. Keys come from invariant
 * yyyy-MM-dd dates or from a JSON of the row's identifying fields, so equal inputs always give
 * equal keys.
 */
using LELTAR.NAV;
using System.Text.Json;
using System.Xml.Linq;

namespace LELTAR_WPF;

/// <summary>Egy mentett eÁFA-válasz megnyitásának típusos kérése.</summary>
internal sealed record NavEafaReszletHivatkozas(string Tipus, string Kulcs, string Cim)
{
    internal static NavEafaReszletHivatkozas Katalogus(DateOnly nap)
        => new("katalogus", Nap(nap), "eÁFA adókódkatalógus");

    internal static NavEafaReszletHivatkozas Vam(DateOnly tol, DateOnly ig)
        => new("vam", Nap(tol) + "/" + Nap(ig), "eÁFA vámhatározatok");

    /// <summary>
    /// The anonymous object's property order fixes the JSON text, so any change to it changes the
    /// key of every existing saved response.
    /// </summary>
    internal static NavEafaReszletHivatkozas Adokod(NavEafaBizonylat bizonylat)
        => new("adokod", JsonSerializer.Serialize(new {
            bizonylat.Forras, bizonylat.Irany, bizonylat.Kibocsato, bizonylat.Azonosito,
            bizonylat.Koteg, bizonylat.Tranzakcio, bizonylat.Modositas }), "eÁFA adókódok · " + bizonylat.Azonosito);

    internal static string Nap(DateOnly nap) => nap.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The raw XML is parsed only for import customs rows whose issuer differs from the tax number,
    /// because of short-circuit evaluation.
    /// </summary>
    internal static bool AdokodLekerdezheto(NavEafaBizonylat? sor, string adoszam)
        => sor is not null && (sor.Forras == NavEafaForras.Szamla && sor.Irany != NavEafaIrany.Ismeretlen
            || (sor.Forras == NavEafaForras.Importvam && (sor.Kibocsato == adoszam
                || (string?)XElement.Parse(sor.NyersXml).Element(NavEafaKliens.Api + "indirectRepresentativeTaxNumber") == adoszam)));
}
