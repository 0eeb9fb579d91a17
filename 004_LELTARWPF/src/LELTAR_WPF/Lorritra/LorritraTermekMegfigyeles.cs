/*
 * Immutable record of one product observation, with optional price and unit data, source and raw
 * text.
 */
namespace LELTAR_WPF.Lorritra;

internal sealed record LorritraTermekMegfigyeles(
    string BelsoId,
    Uri TermekUrl,
    string Nev,
    string? Cikkszam,
    decimal? NettoAr,
    string? Penznem,
    decimal? EgysegMennyiseg,
    string? Mertekegyseg,
    string Kategoria,
    Uri ForrasUrl,
    DateTimeOffset Idopont,
    string EredetiSzoveg)
{
    /// <summary>
    /// Stays null unless set in an object initializer.
    /// </summary>
    public decimal? NyilvanosBruttoAr { get; init; }
}
