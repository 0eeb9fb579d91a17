/*
 * Holds supplier id–name pairs with a search key derived from the name, and local codes with an
 * optional supplier id.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF.Lorritra;

internal sealed record LorritraBeszallito(int Id, string Nev)
{
    public string KeresesiNev => TablaKeresesKezelo.PartnerNevKeresesiErteke(Nev);
}
internal sealed record LorritraHelyiCikkszam(string Kod, int? BeszallitoId);
