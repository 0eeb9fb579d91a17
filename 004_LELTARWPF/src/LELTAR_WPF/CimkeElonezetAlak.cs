using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// Csak megjelenítési alakbeállítás; a kerek előnézet nem módosítja a nyomtatási
/// koordinátákat vagy a geometriából elkészített valós tartalmat.
/// </summary>
internal static class CimkeElonezetAlak
{
    internal static void Kerekit(Canvas kep, double ketMillimeter)
    {
        // The radius is capped at half the shorter side; for example, a 30×20 canvas asking for 12
        // gets 10.
        var sugar = Math.Min(ketMillimeter, Math.Min(kep.Width, kep.Height) / 2d);
        kep.Clip = new RectangleGeometry(new Rect(0, 0, kep.Width, kep.Height), sugar, sugar);
    }
}
