/*
 * Four document search modes: Minden, Bizonylatszam, Partner and Termek.
 */
namespace LELTAR_WPF;

internal enum BizonylatKeresesiMod
{
    Minden,
    Bizonylatszam,
    Partner,
    Termek
}
