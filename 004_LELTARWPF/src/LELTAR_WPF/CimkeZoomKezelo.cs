/*
 * Computes the integer zoom choices for a label preview and which one stays selected. The result
 * is an empty state (0, 0, no zooms) when the content size is not positive, a view size is NaN, or
 * not even zoom 1 fits.
 */
namespace LELTAR_WPF;

/// <summary>Egész szorzós nagyítás: a legnagyobb zoom, amellyel a tartalom (a margókkal) elfér a nézetben.</summary>
internal static class CimkeZoomKezelo
{
    internal static CimkeZoomAllapot Kiszamit(double nezetWidth, double nezetHeight, int tartalomWidth,
        int tartalomHeight, int aktualisZoom, double vizszintesMargo, double fuggolegesMargo, double tartalek)
    {
        if (tartalomWidth <= 0 || tartalomHeight <= 0 || double.IsNaN(nezetWidth) || double.IsNaN(nezetHeight))
            return new CimkeZoomAllapot(0, 0, Array.Empty<int>());
        // Example: a 500 × 300 view with margins of 10 and a reserve of 4 leaves 476 × 276. A 100
        // × 60 label then allows min(4.76, 4.6), floored to 4, so zooms 1–4 are offered, and a
        // current zoom of 6 falls back to 4.
        var szelesseg = nezetWidth - (2 * vizszintesMargo) - tartalek;
        var magassag = nezetHeight - (2 * fuggolegesMargo) - tartalek;
        var maximalis = (int)Math.Floor(Math.Min(szelesseg / tartalomWidth, magassag / tartalomHeight));
        if (maximalis < 1)
            return new CimkeZoomAllapot(0, 0, Array.Empty<int>());
        var zoomok = Enumerable.Range(1, maximalis).ToArray();
        var aktualis = aktualisZoom >= 1 && aktualisZoom <= maximalis ? aktualisZoom : maximalis;
        return new CimkeZoomAllapot(maximalis, aktualis, zoomok);
    }
}
