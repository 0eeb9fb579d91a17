/*
 * One record shape for an eÁFA source entry and for a local invoice-store extract, so the two can
 * be compared field by field. It carries source, direction, identifiers, dates, amounts and the
 * raw XML.
 */
namespace LELTAR_WPF;

/// <summary>Egy eÁFA-forrásrekord vagy helyi számlatári kivonat egységes alakja az összevetéshez.</summary>
internal sealed record NavEafaBizonylat(
    NavEafaForras Forras,
    NavEafaIrany Irany,
    string Azonosito,
    string Kibocsato,
    int? Koteg,
    string Muvelet,
    string EredetiSzam,
    int? Modositas,
    DateOnly? Kiallitas,
    DateOnly? Teljesites,
    DateTime? IktatasUtc,
    string Tranzakcio,
    NavEafaOsszeg[] Osszegek,
    bool Elerheto,
    string NyersXml)
{
    /// <summary>
    /// Kept outside the positional parameters, so it defaults to empty and is set only through an
    /// initializer.
    /// </summary>
    internal string Kategoria { get; init; } = "";
}
