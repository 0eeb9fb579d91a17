/*
 * Once Aktival has been called, every TextBlock that loads is checked a single time. If it is
 * visible, has text, has not opted out through the Kihagyas attached property, and has no visible
 * background of its own or from an ancestor, it gets one shared, frozen, partly transparent brush
 * and a small padding. A TextBlock that becomes visible or gains text later is not rechecked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LELTAR.Import;

/// <summary>
/// Betöltéskor félig áttetsző hátteret ad azoknak a látható, szöveget tartalmazó
/// TextBlockoknak, amelyeknek sem saját, sem környezetükből származó hátterük nincs.
/// </summary>
internal static class SzovegHatterBiztosito
{
    /// <summary>
    /// Setting this to true on a TextBlock exempts it. Only the TextBlock's own value is read, not
    /// an ancestor's.
    /// </summary>
    public static readonly DependencyProperty KihagyasProperty =
        DependencyProperty.RegisterAttached(
            "Kihagyas",
            typeof(bool),
            typeof(SzovegHatterBiztosito),
            new FrameworkPropertyMetadata(false));
    private static readonly SolidColorBrush AutomatikusHatter =
        LetrehozAutomatikusHattert();
    /// <summary>
    /// Makes repeated Aktival calls no-ops, so the class handler is registered only once.
    /// </summary>
    private static bool aktivalva;

    public static void SetKihagyas(DependencyObject elem, bool ertek) =>
        elem.SetValue(KihagyasProperty, ertek);

    public static bool GetKihagyas(DependencyObject elem) =>
        (bool)elem.GetValue(KihagyasProperty);

    internal static void Aktival()
    {
        if (aktivalva)
            return;

        aktivalva = true;
        // The final true makes the handler run even when another handler has already marked Loaded
        // as handled.
        EventManager.RegisterClassHandler(
            typeof(TextBlock),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(TextBlock_Loaded),
            true);
    }

    private static void TextBlock_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBlock szoveg
            || GetKihagyas(szoveg)
            || szoveg.Visibility != Visibility.Visible
            || szoveg.Opacity <= 0
            || string.IsNullOrWhiteSpace(szoveg.Text)
            || LathatoHatter(szoveg.Background)
            || VanHatteretBiztositoKornyezet(szoveg))
        {
            return;
        }

        szoveg.Background = AutomatikusHatter;
        // Padding is added only when it is still zero, so explicit padding is kept.
        if (szoveg.Padding == new Thickness(0))
            szoveg.Padding = new Thickness(3, 1, 3, 1);
    }

    /// <summary>
    /// Igaz, ha a szöveg olyan vezérlőben van, amely saját megjelenést ad,
    /// vagy valamelyik szülőjének látható háttere van.
    /// </summary>
    private static bool VanHatteretBiztositoKornyezet(TextBlock szoveg)
    {
        DependencyObject? szulo = VisualTreeHelper.GetParent(szoveg);
        while (szulo is not null)
        {
            // Walks every ancestor up to the root and stops at the first match. A listed control
            // type counts regardless of its brush, while Border, Panel and Control count only with
            // a visible background.
            if (szulo is ButtonBase
                or DataGrid
                or DataGridCell
                or DataGridColumnHeader
                or DataGridRow
                or TextBoxBase
                or PasswordBox
                or ComboBox
                or MenuItem
                or TabItem
                or ToolTip)
            {
                return true;
            }

            if (szulo is Border pemelyBorder && LathatoHatter(pemelyBorder.Background))
                return true;
            if (szulo is Panel tarolo && LathatoHatter(tarolo.Background))
                return true;
            if (szulo is Control vezerlo && LathatoHatter(vezerlo.Background))
                return true;

            szulo = VisualTreeHelper.GetParent(szulo);
        }

        return false;
    }

    private static bool LathatoHatter(Brush? ecset)
    {
        // A brush counts as visible only with opacity of at least 0.2 and, for a solid colour, an
        // alpha of at least 64 out of 255. A gradient counts if any stop reaches that alpha. For
        // example, a solid brush with alpha 50 returns false. Any other brush type also returns
        // false.
        if (ecset is null || ecset.Opacity < 0.2)
            return false;

        if (ecset is SolidColorBrush egyszinu)
            return egyszinu.Color.A >= 64;

        if (ecset is GradientBrush gradiens)
        {
            foreach (GradientStop lepes in gradiens.GradientStops)
            {
                if (lepes.Color.A >= 64)
                    return true;
            }
        }

        return false;
    }

    private static SolidColorBrush LetrehozAutomatikusHattert()
    {
        // An alpha of 190 out of 255 keeps the text's surroundings slightly visible. Freezing
        // allows the single instance to be shared by every TextBlock.
        SolidColorBrush ecset = new(Color.FromArgb(190, 253, 251, 247));
        ecset.Freeze();
        return ecset;
    }
}
