/*
 * Converts between a Code 128 pattern's total module count and pixel widths: the width for a given
 * number of pixels per module, the most pixels per module that fit in a space, and the nearest
 * whole-module width to a requested one. CimkeZoomAllapot holds the current zoom, its maximum and
 * the allowed levels, and reports whether the maximum is at least 1.
 */
namespace LELTAR_WPF;

internal static class CimkeVonalkodGeometria
{
    internal static int SzuksegesSzelesseg(CimkeCode128Minta minta, int pxPerModule)
    {
        ArgumentNullException.ThrowIfNull(minta);
        if (pxPerModule <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pxPerModule));
        }

        return checked(minta.TeljesModulhossz * pxPerModule);
    }

    internal static int LegnagyobbBeleferoPxPerModule(CimkeCode128Minta minta, int rendelkezesreAlloWidth)
    {
        ArgumentNullException.ThrowIfNull(minta);
        if (rendelkezesreAlloWidth <= 0)
        {
            // No room, or negative room, yields 0, and callers treat that as not fitting.
            return 0;
        }

        // Integer division rounds down; for example, 250 px for 100 modules gives 2.
        return rendelkezesreAlloWidth / minta.TeljesModulhossz;
    }

    internal static CimkeVonalkodMeretezes SnapeltSzelesseg(CimkeCode128Minta minta, int kertWidth)
    {
        ArgumentNullException.ThrowIfNull(minta);
        if (kertWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(kertWidth));
        }

        int modulSzelesseg = minta.TeljesModulhossz;
        // felso is the floor of the ratio, at least 1, and also is one step above it; a tie picks
        // felso. Example: for 100 modules and a request of 250, widths 200 and 300 are both 50
        // away, so 2 px per module wins.
        int felso = Math.Max(1, kertWidth / modulSzelesseg);
        int also = checked(felso + 1);
        int felsoWidth = checked(felso * modulSzelesseg);
        int alsoWidth = checked(also * modulSzelesseg);
        int szelesseg = kertWidth - felsoWidth <= alsoWidth - kertWidth ? felso : also;
        return new CimkeVonalkodMeretezes(checked(szelesseg * modulSzelesseg), szelesseg);
    }
}

internal sealed class CimkeZoomAllapot
{
    internal CimkeZoomAllapot(int maximalisZoom, int aktualisZoom,
        IReadOnlyList<int> engedelyezettZoomok)
    {
        MaximalisZoom = maximalisZoom;
        AktualisZoom = aktualisZoom;
        EngedelyezettZoomok = engedelyezettZoomok;
    }

    public int MaximalisZoom { get; }
    public int AktualisZoom { get; }
    public IReadOnlyList<int> EngedelyezettZoomok { get; }
    /// <summary>
    /// False when MaximalisZoom is 0 or less.
    /// </summary>
    public bool Elfer => MaximalisZoom >= 1;
}
