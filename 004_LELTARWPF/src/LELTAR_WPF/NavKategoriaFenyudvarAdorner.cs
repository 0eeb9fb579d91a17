/*
 * Two visual helpers for NAV category buttons: a converter that returns a brightened copy of a
 * background brush, and an adorner that paints a soft white glow just outside a button. The
 * adorner adds itself to the button's adorner layer when the button loads and removes itself on
 * unload. It also follows the button's visibility. Eltavolit must be called to unhook its event
 * handlers for good.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>A kapott ecsetet egy áttetsző fehér réteggel kivilágosított háttérecsetté alakítja.</summary>
internal sealed class NavKategoriaHatterFenyKonverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The value brush and a white layer with alpha 0x2E are drawn over the same unit square.
        // The DrawingBrush stretches this square to the target, so the tint lies evenly over the
        // original. If the value is not a Brush, only the white layer has a fill.
        var keret = new RectangleGeometry(new Rect(0, 0, 1, 1));
        var rajz = new DrawingGroup();
        rajz.Children.Add(new GeometryDrawing(value as Brush, null, keret));
        rajz.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF)), null, keret));
        return new DrawingBrush(rajz);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A gomb köré rajzolt, kifelé halványuló fényudvar; az adornerrétegben a gomb fölött jelenik meg.</summary>
internal sealed class NavKategoriaFenyudvarAdorner : Adorner
{
    const int FenyudvarSzelesseg = 7;
    readonly Button gomb;
    AdornerLayer? reteg;

    internal NavKategoriaFenyudvarAdorner(Button gomb) : base(gomb)
    {
        this.gomb = gomb;
        // Hit testing is off so clicks over the glow reach the controls underneath.
        IsHitTestVisible = false;
        gomb.Loaded += Gomb_Betoltve;
        gomb.Unloaded += Gomb_Kirakva;
        gomb.IsVisibleChanged += Gomb_LathatosagValtozott;
        FrissitLathatosagot();
        if (gomb.IsLoaded) Hozzaad();
    }

    internal void Eltavolit()
    {
        gomb.Loaded -= Gomb_Betoltve;
        gomb.Unloaded -= Gomb_Kirakva;
        gomb.IsVisibleChanged -= Gomb_LathatosagValtozott;
        EltavolitARetegbol();
    }

    void Gomb_Betoltve(object sender, RoutedEventArgs e) => Hozzaad();

    void Gomb_Kirakva(object sender, RoutedEventArgs e) => EltavolitARetegbol();

    void Gomb_LathatosagValtozott(object sender, DependencyPropertyChangedEventArgs e) => FrissitLathatosagot();

    void FrissitLathatosagot() => Visibility = gomb.IsVisible ? Visibility.Visible : Visibility.Collapsed;

    void Hozzaad()
    {
        // Prevents a second add. If no adorner layer is found, reteg stays null and the next
        // Loaded tries again.
        if (reteg != null) return;
        reteg = AdornerLayer.GetAdornerLayer(gomb);
        reteg?.Add(this);
    }

    void EltavolitARetegbol()
    {
        reteg?.Remove(this);
        reteg = null;
    }

    protected override void OnRender(DrawingContext rajz)
    {
        var meret = gomb.RenderSize;
        if (meret.Width <= 0 || meret.Height <= 0) return;

        // The corner radius comes from a Border at the root of the template, so the glow follows
        // rounded corners; otherwise the corners are square.
        var sugar = VisualTreeHelper.GetChildrenCount(gomb) > 0 && VisualTreeHelper.GetChild(gomb, 0) is Border paragrafus ? paragrafus.CornerRadius.TopLeft : 0;
        var alak = new Rect(meret);
        var keret = alak;
        keret.Inflate(FenyudvarSzelesseg, FenyudvarSzelesseg);
        // The clip cuts the button's own shape out of the inflated frame, so the glow is painted
        // only outside the button and never tints its face.
        rajz.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(keret), new RectangleGeometry(alak, sugar, sugar)));

        for (int i = FenyudvarSzelesseg; i > 0; i--)
        {
            var nagyitas = alak;
            nagyitas.Inflate(i, i);
            // Opacity runs from 0.03 on the outermost ring (i = 7) to 0.15 on the innermost (i =
            // 1). The rings overlap, so brightness builds toward the edge and fades outward. The
            // corner radius grows with i to keep the corners concentric.
            rajz.PushOpacity(0.03 + (0.02 * (FenyudvarSzelesseg - i)));
            rajz.DrawRoundedRectangle(Brushes.White, null, nagyitas, sugar + i, sugar + i);
            rajz.Pop();
        }
        rajz.Pop();
    }
}
