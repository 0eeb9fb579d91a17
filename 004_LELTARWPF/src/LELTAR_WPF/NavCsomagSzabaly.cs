/*
 * Pairs a lookup key made of product, source, item number and two unit names with the conversion
 * tied to it.
 */
namespace LELTAR_WPF
{
    internal sealed record NavCsomagSzabaly(
        NavCsomagSzabalyKulcs Kulcs,
        NavCsomagAtvaltas Atvaltas);

    internal sealed record NavCsomagSzabalyKulcs(
        int TermekId,
        int ForrasId,
        string Cikkszam,
        string NavEgyseg,
        string HelyiEgyseg);
}
