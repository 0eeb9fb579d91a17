/*
 * Pairs a NAV invoice summary with its full invoice and a cost flag.
 */
namespace LELTAR_WPF
{
    internal sealed record NavAutomatikusSzamla(
        LELTAR.NAV.NavSzamlaKivonat Kivonat, LELTAR.NAV.NavBejovoSzamla Szamla, bool Koltseg = false);
}
