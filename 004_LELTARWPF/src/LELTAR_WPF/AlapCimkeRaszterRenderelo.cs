/*
 * Implements ICimkeRaszterRenderelo by passing each Keszit call straight to the static
 * CimkeRaszterRenderer.Keszit.
 */
namespace LELTAR_WPF;

internal sealed class AlapCimkeRaszterRenderelo : ICimkeRaszterRenderelo
{
    public CimkeRenderEredmeny Keszit(CimkeRenderTerv terv, CimkeTermekAdatok adat)
    {
        return CimkeRaszterRenderer.Keszit(terv, adat);
    }
}
