/*
 * Gives a shared, mostly opaque light background to visible, non-empty TextBlocks when they are
 * loaded, unless the TextBlock or some visual ancestor already shows a background or is one of the
 * listed controls. Aktival registers a single class-level Loaded handler for all TextBlocks. Each
 * TextBlock is then checked once, when it loads. The Kihagyas attached property lets an element
 * opt out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// Betöltéskor áttetsző hátteret ad a háttér nélküli szövegblokkoknak, ha a környezetük sem
/// biztosít hátteret. A kézzel adott ecseteket nem írja felül; a Kihagyas csatolt
/// tulajdonsággal egyes elemek kivehetők.
/// </summary>
internal static class SzovegHatterBiztosito
{
    /// <summary>
    /// Attached bool with a default of false. Only the TextBlock's own value is checked, so setting
    /// it on a container does not exempt its children.
    /// </summary>
    public static readonly DependencyProperty KihagyasProperty =
        DependencyProperty.RegisterAttached(
            "Kihagyas",
            typeof(bool),
            typeof(SzovegHatterBiztosito),
            new FrameworkPropertyMetadata(false));

    private static readonly SolidColorBrush AutomatikusHatter = LetrehozAutomatikusHattert();
    /// <summary>
    /// Static flag that makes Aktival register the handler only once.
    /// </summary>
    private static bool aktivalva;

    public static void SetKihagyas(DependencyObject elem, bool ertek)
    {
        elem.SetValue(KihagyasProperty, ertek);
    }

    public static bool GetKihagyas(DependencyObject elem)
    {
        return (bool)elem.GetValue(KihagyasProperty);
    }

    internal static void Aktival()
    {
        if (aktivalva)
        {
            return;
        }

        aktivalva = true;
        // The handler runs for every TextBlock in the application. The final true means it also
        // runs when another handler has already marked Loaded as handled.
        EventManager.RegisterClassHandler(
            typeof(TextBlock),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(TextBlock_Loaded),
            true);
    }

    private static void TextBlock_Loaded(object sender, RoutedEventArgs e)
    {
        // Each condition skips the TextBlock: opted out, not visible, fully transparent, blank
        // text, a visible background of its own, or an ancestor that provides one.
        if (sender is not TextBlock szoveg ||
            GetKihagyas(szoveg) ||
            szoveg.Visibility != Visibility.Visible ||
            szoveg.Opacity <= 0 ||
            string.IsNullOrWhiteSpace(szoveg.Text) ||
            LathatoHatter(szoveg.Background) ||
            VanHatteretBiztositoKornyezet(szoveg))
        {
            return;
        }

        szoveg.Background = AutomatikusHatter;
        // Padding is added only when it is exactly zero on every side, so text with explicit
        // padding keeps its layout.
        if (szoveg.Padding == new Thickness(0))
        {
            szoveg.Padding = new Thickness(3, 1, 3, 1);
        }
    }

    private static bool VanHatteretBiztositoKornyezet(TextBlock szoveg)
    {
        // Walks the visual tree up to the root. The first matching ancestor ends the search with
        // true.
        DependencyObject szulo = VisualTreeHelper.GetParent(szoveg);
        while (szulo is not null)
        {
            if (szulo is ButtonBase ||
                szulo is DataGrid ||
                szulo is DataGridCell ||
                szulo is DataGridColumnHeader ||
                szulo is DataGridRow ||
                szulo is TextBoxBase ||
                szulo is PasswordBox ||
                szulo is ComboBox ||
                szulo is MenuItem ||
                szulo is TabItem ||
                szulo is ToolTip)
            {
                return true;
            }

            if (szulo is Border border && LathatoHatter(border.Background))
            {
                return true;
            }

            if (szulo is Panel panel && LathatoHatter(panel.Background))
            {
                return true;
            }

            if (szulo is Control kontrol && LathatoHatter(kontrol.Background))
            {
                return true;
            }

            szulo = VisualTreeHelper.GetParent(szulo);
        }

        return false;
    }

    private static bool LathatoHatter(Brush ecset)
    {
        // A brush counts as visible only when its opacity is at least 0.2 and some color has an
        // alpha of at least 64 out of 255. Image and other brush types always count as not
        // visible.
        if (ecset is null || ecset.Opacity < 0.2)
        {
            return false;
        }

        if (ecset is SolidColorBrush tomorEcset)
        {
            return tomorEcset.Color.A >= 64;
        }

        if (ecset is GradientBrush gradiens)
        {
            foreach (GradientStop allomas in gradiens.GradientStops)
            {
                // One sufficiently opaque stop is enough, even if the other stops are transparent.
                if (allomas.Color.A >= 64)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static SolidColorBrush LetrehozAutomatikusHattert()
    {
        // Alpha 190 out of 255 is about 75% opaque. Freezing makes the single instance shareable
        // across all TextBlocks.
        var ecset = new SolidColorBrush(Color.FromArgb(190, 253, 251, 247));
        ecset.Freeze();
        return ecset;
    }
}
