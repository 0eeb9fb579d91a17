using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF;

/// <summary>A kiválasztott visszaváltási pont és megőrzött mappája.</summary>
internal sealed record VisszavaltasiPontValasztas(VisszavaltasiPont Pont, string CsomagMappa);

/// <summary>
/// A megőrzött program–adatbázis párok listája. A kiválasztott pontra visszaváltási kérést rögzít
/// (a jóváhagyáskori adatbázis-hashsel); a csere a program újraindításakor történik.
/// </summary>
internal sealed class VisszavaltasWindow : Window
{
    private readonly VisszavaltasiPontTarolo store;
    private readonly ListBox lista;

    internal VisszavaltasiPontValasztas? KivalasztottPont { get; private set; }

    internal VisszavaltasWindow(VisszavaltasiPontTarolo store)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        Title = "Visszaváltás";
        Width = 640;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        lista = new ListBox { MinHeight = 200 };
        var hibak = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        // A listing failure is shown in the window instead of stopping it; the list then stays
        // empty.
        try
        {
            lista.ItemsSource = store.Listaz();
            // ListazasiHibak is filled by Listaz, so it is read only after that call.
            if (store.ListazasiHibak.Count > 0)
                hibak.Text = "Nem ellenőrizhető pontok:\r\n" + string.Join("\r\n", store.ListazasiHibak);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            hibak.Text = ex.Message;
        }

        var visszavaltas = new Button { Content = "Visszaváltás", IsDefault = true, MinWidth = 100 };
        visszavaltas.Click += Visszavaltas_Click;
        var megse = new Button { Content = "Mégse", IsCancel = true, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
        var gombok = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        gombok.Children.Add(visszavaltas);
        gombok.Children.Add(megse);

        var tartalom = new DockPanel { Margin = new Thickness(16) };
        var cim = new TextBlock
        {
            Text = "Válaszd ki a megőrzött program–adatbázis párt, amelyre a LELTÁR visszaváltson:",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // In a DockPanel the last child fills the remaining space, so the list is added last.
        // Buttons are added before the error text, so they sit at the very bottom with the errors
        // above them.
        DockPanel.SetDock(cim, Dock.Top);
        DockPanel.SetDock(gombok, Dock.Bottom);
        DockPanel.SetDock(hibak, Dock.Bottom);
        tartalom.Children.Add(cim);
        tartalom.Children.Add(gombok);
        tartalom.Children.Add(hibak);
        tartalom.Children.Add(lista);
        Content = tartalom;
    }

    private void Visszavaltas_Click(object sender, RoutedEventArgs e)
    {
        if (lista.SelectedItem is not VisszavaltasiPont pont)
        {
            HangtalanMessageBox.Show(this, "Válassz egy visszaváltási pontot.", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // No is the default answer, so Enter does not start a restart by accident.
        if (HangtalanMessageBox.Show(this,
                "A program újraindul, és az aktív adatbázis helyére ez az állapot kerül:\r\n\r\n" + pont +
                "\r\n\r\nA mostani állapotot a csere előtt megőrizzük. Folytatod?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The hash taken now becomes the expected state. The request is rejected if the
            // database has changed in the meantime, and the later swap checks against this same
            // hash.
            store.KerVisszavaltast(pont.Id, store.AktivHash());
            KivalasztottPont = new VisszavaltasiPontValasztas(pont, store.PontMappa(pont.Id));
            // DialogResult is set only after the request is written; on an error the window stays
            // open for another choice.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            HangtalanMessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
