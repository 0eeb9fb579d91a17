using System.Windows;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// A képernyő DPI-skálázásának kiegyenlítése a címke-előnézetekhez: a visszaadott X/Y szorzóval a
/// raszterpixelek a képernyőn is egy-egy fizikai pixelre esnek.
/// </summary>
internal static class CimkeKepernyoMeret
{
    internal static Vector Lekerdez(Visual vizualis)
    {
        ArgumentNullException.ThrowIfNull(vizualis);
        var dpi = VisualTreeHelper.GetDpi(vizualis);
        return dpi.DpiScaleX > 0 && dpi.DpiScaleY > 0
            ? new Vector(1.0 / dpi.DpiScaleX, 1.0 / dpi.DpiScaleY)
            : new Vector(1.0, 1.0);
    }
}
