/*
 * Builds a drop-down popup under an add button that shows one card per label template, each card
 * holding a scaled preview and the template name. Building the preview and making the choice are
 * left to the two callbacks. Clicking a card calls kivalaszt; the popup closes on true and shows a
 * retry message on false. Escape, Cancel and a successful choice all close through one method,
 * which first returns focus to the add button. On opening, focus goes to the first enabled card,
 * or to Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LELTAR_WPF;

internal sealed class CimkeSablonValasztoPopup : Popup
{
    /// <summary>
    /// Kept so that closing can return keyboard focus to the button the popup hangs from.
    /// </summary>
    private readonly Button hozzaadas;

    internal CimkeSablonValasztoPopup(
        Button hozzaadas,
        IReadOnlyList<CimkeSablon> sablonok,
        Func<CimkeSablon, FrameworkElement> elonezet,
        Func<CimkeSablon, bool> kivalaszt)
    {
        this.hozzaadas = hozzaadas;
        PlacementTarget = hozzaadas;
        Placement = PlacementMode.Bottom;
        // With StaysOpen false, a click outside closes the popup without going through
        // LezarasVisszalep, so focus is not moved back in that case.
        StaysOpen = false;
        AllowsTransparency = true;

        DockPanel panel = new DockPanel();
        TextBlock cim = new TextBlock
        {
            Text = "Címkesablon kiválasztása",
            Margin = new Thickness(0, 0, 0, 8)
        };
        // SetResourceReference looks the style up dynamically, so it follows later changes to the
        // resources.
        cim.SetResourceReference(TextBlock.StyleProperty, "UiCimStilus");
        DockPanel.SetDock(cim, Dock.Top);
        panel.Children.Add(cim);

        StackPanel also = new StackPanel();
        // One message area serves the whole popup: a failed choice on any card writes the same
        // text here, and nothing in this class hides it again.
        TextBlock elonezetHiba = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap
        };
        elonezetHiba.SetResourceReference(TextBlock.StyleProperty, "UiHibaStilus");
        also.Children.Add(elonezetHiba);
        Button megse = new Button
        {
            Content = "Mégse",
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        megse.SetResourceReference(StyleProperty, "UiMasodlagosGombSzinStilus");
        megse.Click += (_, e) =>
        {
            e.Handled = true;
            LezarasVisszalep();
        };
        also.Children.Add(megse);
        DockPanel.SetDock(also, Dock.Bottom);
        panel.Children.Add(also);

        WrapPanel kartyak = new WrapPanel();
        foreach (CimkeSablon sablon in sablonok)
        {
            StackPanel tartalom = new StackPanel();
            // Tag carries the template id, while the click handler below uses the captured sablon.
            Button kartya = new Button
            {
                Tag = sablon.Azonosito,
                MaxWidth = 238,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(8),
                VerticalAlignment = VerticalAlignment.Top,
                Content = tartalom
            };
            kartya.SetResourceReference(StyleProperty, "UiValasztoGombSzinStilus");
            // A failing preview does not stop the list. The card shows the exception message and
            // is disabled, and the name is still added below it.
            try
            {
                // DownOnly shrinks a large preview to fit within 220 by 120 but never enlarges a
                // small one.
                tartalom.Children.Add(new Viewbox
                {
                    MaxWidth = 220,
                    MaxHeight = 120,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    Child = elonezet(sablon)
                });
            }
            catch (Exception ex)
            {
                TextBlock hibaSzoveg = new TextBlock
                {
                    Text = ex.Message,
                    TextWrapping = TextWrapping.Wrap
                };
                hibaSzoveg.SetResourceReference(TextBlock.StyleProperty, "UiHibaStilus");
                tartalom.Children.Add(hibaSzoveg);
                kartya.IsEnabled = false;
            }

            tartalom.Children.Add(new TextBlock
            {
                Text = sablon.Nev,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 2)
            });
            kartya.Click += (_, e) =>
            {
                e.Handled = true;
                // kivalaszt decides success; on false the popup stays open, so the user can try
                // again or pick another card.
                if (kivalaszt(sablon))
                {
                    LezarasVisszalep();
                }
                else
                {
                    elonezetHiba.Text = "A címke hozzárendelése nem sikerült. Próbálja újra.";
                    elonezetHiba.Visibility = Visibility.Visible;
                }
            };
            kartyak.Children.Add(kartya);
        }

        // Example: a work area 900 high gives min(360, max(120, 740)) = 360, and one 250 high
        // gives max(120, 90) = 120, so the list is never capped below 120.
        ScrollViewer gorguloTartalom = new ScrollViewer
        {
            Content = kartyak,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = Math.Min(360, Math.Max(120, SystemParameters.WorkArea.Height - 160))
        };
        panel.Children.Add(gorguloTartalom);

        Border keret = new Border
        {
            Child = panel,
            MaxWidth = Math.Min(536, SystemParameters.WorkArea.Width - 24)
        };
        keret.SetResourceReference(Border.StyleProperty, "UiPanelFedettBorderStilus");
        // PreviewKeyDown on the border sees Escape before the focused card or button handles it.
        keret.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            LezarasVisszalep();
        };
        Child = keret;
        // Cycle keeps Tab moving inside the popup.
        KeyboardNavigation.SetTabNavigation(keret, KeyboardNavigationMode.Cycle);
        // Focus is set on Opened, once the content is shown; if every card is disabled, Cancel
        // gets the focus.
        Opened += (_, _) =>
            (kartyak.Children.OfType<Button>().FirstOrDefault(c => c.IsEnabled) ?? megse).Focus();
    }

    private void LezarasVisszalep()
    {
        // Focus moves to the add button before the popup closes, so keyboard focus is not left on
        // content that is being hidden.
        hozzaadas.Focus();
        IsOpen = false;
    }
}
