/*
 * Filters stock events to an inclusive time window and orders them by event time, then by source
 * order, so the result never depends on the clock.
 */
namespace LELTAR.Shared;

/// <summary>
/// Rendszeridő-független, determinisztikus készletesemény-rendezés: időpont, majd forrássorrend szerint.
/// </summary>
internal static class TortenetiKeszletEsemenyRendezo
{
    internal static KeszletEsemeny[] Rendez(
        TortenetiKeszletBemenet bemenet,
        DateTime? kezdet,
        DateTime? pillanatig)
    {
        // Events lacking either time are dropped, and a null kezdet or pillanatig leaves that side
        // of the window open.
        return bemenet.Esemenyek
            .Where(e => e.Idopont.HasValue && e.TaroltIdopont.HasValue
                && (!kezdet.HasValue || e.Idopont.Value >= kezdet.Value)
                && (!pillanatig.HasValue || e.Idopont.Value <= pillanatig.Value))
            .OrderBy(e => e.Idopont)
            .ThenBy(e => e.ForrasSorrend)
            .ToArray();
    }
}
