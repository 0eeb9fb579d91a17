/*
 * Draws a small vector icon: a filled disc of the given colour with white text centred on it,
 * built as geometry.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace LELTAR_WPF.IconKezelo;

/// <summary>
/// A főablak (MainWindow.xaml: xmlns:icon) kis jelölőikonjai vektorosan: színes kör, rajta egy-két betűs jel.
/// </summary>
internal static class IkonKeszito
{
    internal static ImageSource JelIkon(string jel, Color szin, double meret = 16)
    {
        DrawingGroup rajz = new();
        rajz.Children.Add(new GeometryDrawing(new SolidColorBrush(szin), null,
            new EllipseGeometry(new Point(meret / 2, meret / 2), meret / 2, meret / 2)));
        // Text height is 60% of the icon size, which is 9.6 at the default 16; centring uses the
        // measured text box.
        FormattedText szoveg = new(jel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), meret * 0.6, Brushes.White, 1.0);
        rajz.Children.Add(new GeometryDrawing(Brushes.White, null,
            szoveg.BuildGeometry(new Point((meret - szoveg.Width) / 2, (meret - szoveg.Height) / 2))));
        // Freezing makes the image unmodifiable, which also lets WPF share it across threads.
        DrawingImage kep = new(rajz);
        kep.Freeze();
        return kep;
    }
}
