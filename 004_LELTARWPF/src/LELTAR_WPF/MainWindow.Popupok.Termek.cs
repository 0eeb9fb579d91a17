/*
 * Shows a popup under the clicked button that lists each article number of the button's product,
 * together with its supplier name. The product data is read from the button's DataContext, and the
 * article links come from the same helper class. Only the latest popup is kept in
 * `_termekCikkszamokPopup`: a new click closes the previous one before it builds its own.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF;

public partial class MainWindow
{
    private void TermekCikkszamokGomb_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            !TermekTablaCikkszamMegjelenitesKezelo.TryTermekAdatok(
                button.DataContext,
                out var adatbazis,
                out var azonosito))
        {
            return;
        }

        var kapcsolatok = TermekTablaCikkszamMegjelenitesKezelo.Kapcsolatok(
            adatbazis,
            azonosito);
        // With zero or one link nothing opens, and the click is left unhandled so it can still
        // bubble on.
        if (kapcsolatok.Count <= 1)
        {
            return;
        }

        _termekCikkszamokPopup?.SetCurrentValue(System.Windows.Controls.Primitives.Popup.IsOpenProperty, false);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Cikkszámok", Style = UiStilusEroforrasKezelo.Kotelezo("UiCimStilus"), Margin = new Thickness(0, 0, 0, 7) });
        foreach (var kapcsolat in kapcsolatok)
        {
            panel.Children.Add(new TextBlock { Text = kapcsolat.Cikkszam + " — " + kapcsolat.BeszallitoNev, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
        }
        var border = new Border { Child = panel, Padding = new Thickness(12), MinWidth = 260, MaxWidth = 560 };
        border.Style = UiStilusEroforrasKezelo.Kotelezo("UiPanelBorderStilus");
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = border
        };
        _termekCikkszamokPopup = popup;
        popup.Closed += (_, _) =>
        {
            // The reference check stops a Closed event from an older popup from clearing the field
            // once it already holds the newer popup.
            if (ReferenceEquals(_termekCikkszamokPopup, popup)) _termekCikkszamokPopup = null;
        };
        popup.IsOpen = true;
        e.Handled = true;
    }
}
