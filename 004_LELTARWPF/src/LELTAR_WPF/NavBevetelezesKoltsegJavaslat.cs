/*
 * Immutable record carrying one suggested cost line's serial number, name, amounts and rate.
 */
namespace LELTAR_WPF
{
    internal sealed record NavBevetelezesKoltsegJavaslat(
        int Sorszam, string Nev, decimal Netto, decimal Afa, decimal Brutto, decimal AfaSzazalek);
}
