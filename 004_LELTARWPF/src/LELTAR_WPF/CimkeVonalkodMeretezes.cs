/*
 * Holds a barcode width together with the whole number of pixels per module it was built from.
 */
namespace LELTAR_WPF;

internal sealed class CimkeVonalkodMeretezes
{
    internal CimkeVonalkodMeretezes(int szelesseg, int pxPerModule)
    {
        Szelesseg = szelesseg;
        PxPerModule = pxPerModule;
    }

    public int Szelesseg { get; }
    public int PxPerModule { get; }
}
