/*
 * Builds the barcode assignment panel: a title, a wrapping message block, optional action controls
 * and a Cancel button that calls the given callback. The message TextBlock is returned through the
 * out parameter so the caller can update its text later. The panel is created Collapsed, so it
 * stays hidden until the caller changes its Visibility.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace LELTAR_WPF;

internal static class BevetelezesiVonalkodHozzarendelesPanel
{
    internal static Border Letrehoz(
        Action megszakit,
        out TextBlock uzenet,
        UIElement? muveletek = null)
    {
        var cim = new TextBlock
        {
            Text = "Vonalkód hozzárendelés",
            Style = UiStilusEroforrasKezelo.Kotelezo("UiCimStilus")
        };
        uzenet = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 620 };
        var megseGomb = new Button
        {
            Content = "Mégse",
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        megseGomb.Click += (_, _) => megszakit();
        var panel = new StackPanel();
        panel.Children.Add(cim);
        panel.Children.Add(uzenet);
        // Optional actions sit between the message and the Cancel button.
        if (muveletek != null)
        {
            panel.Children.Add(muveletek);
        }

        panel.Children.Add(megseGomb);
        var border = new Border
        {
            Child = panel,
            Padding = new Thickness(20, 15, 16, 12),
            Margin = new Thickness(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            Effect = new DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 5,
                Opacity = 0.36
            },
            Style = UiStilusEroforrasKezelo.Kotelezo("UiPanelBorderStilus")
        };
        // Registers the border in the "Panel" colour group.
        UiSzinBekotes.SetCsoportKulcs(border, "Panel");
        return border;
    }
}
