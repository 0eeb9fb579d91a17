using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF;

/// <summary>
/// A MessageBox hangjelzés nélküli megfelelője: ugyanazokkal a gombokkal és visszatérési értékkel,
/// de saját ablakban, így a Windows rendszerhangja nem szólal meg.
/// </summary>
internal static class HangtalanMessageBox
{
    internal static MessageBoxResult Show(
        string uzenet,
        string cim,
        MessageBoxButton gombok = MessageBoxButton.OK,
        MessageBoxImage ikon = MessageBoxImage.None,
        MessageBoxResult alapertelmezett = MessageBoxResult.None)
        => Show(null, uzenet, cim, gombok, ikon, alapertelmezett);

    internal static MessageBoxResult Show(
        Window? tulajdonos,
        string uzenet,
        string cim,
        MessageBoxButton gombok = MessageBoxButton.OK,
        MessageBoxImage ikon = MessageBoxImage.None,
        MessageBoxResult alapertelmezett = MessageBoxResult.None)
    {
        // Buttons appear in this order, and the first one is the fallback default.
        MessageBoxResult[] valaszok = gombok switch
        {
            MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
            MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
            MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
            _ => [MessageBoxResult.OK]
        };
        // This value is returned when the window is closed without a button click.
        MessageBoxResult bezarasErteke = gombok switch
        {
            MessageBoxButton.OK => MessageBoxResult.OK,
            MessageBoxButton.YesNo => MessageBoxResult.No,
            _ => MessageBoxResult.Cancel
        };
        // A default not among the shown buttons falls back to the first button.
        if (Array.IndexOf(valaszok, alapertelmezett) < 0)
        {
            alapertelmezett = valaszok[0];
        }

        MessageBoxResult eredmeny = bezarasErteke;
        var ablak = new Window
        {
            Title = cim ?? string.Empty,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = tulajdonos == null,
            WindowStartupLocation = tulajdonos == null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            MinWidth = 320,
            MaxWidth = 720
        };
        // WPF throws when Owner is set to a window that has not been shown yet, so unloaded owners
        // are ignored.
        if (tulajdonos != null && tulajdonos.IsLoaded)
        {
            ablak.Owner = tulajdonos;
        }

        var gombSor = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        foreach (MessageBoxResult valasz in valaszok)
        {
            var gomb = new Button
            {
                Content = GombFelirat(valasz),
                MinWidth = 80,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = valasz == alapertelmezett,
                IsCancel = valasz == bezarasErteke && valaszok.Length > 1
            };
            gomb.Click += (_, _) =>
            {
                eredmeny = valasz;
                ablak.Close();
            };
            gombSor.Children.Add(gomb);
        }

        var tartalom = new StackPanel { Margin = new Thickness(16) };
        string? ikonSzoveg = IkonSzoveg(ikon);
        if (ikonSzoveg != null)
        {
            tartalom.Children.Add(new TextBlock
            {
                Text = ikonSzoveg,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
        tartalom.Children.Add(new TextBlock
        {
            Text = uzenet ?? string.Empty,
            TextWrapping = TextWrapping.Wrap
        });
        tartalom.Children.Add(gombSor);
        ablak.Content = tartalom;
        ablak.ShowDialog();
        return eredmeny;
    }

    private static string GombFelirat(MessageBoxResult valasz) => valasz switch
    {
        MessageBoxResult.Yes => "Igen",
        MessageBoxResult.No => "Nem",
        MessageBoxResult.Cancel => "Mégse",
        _ => "OK"
    };

    private static string? IkonSzoveg(MessageBoxImage ikon) => ikon switch
    {
        MessageBoxImage.Error => "Hiba",
        MessageBoxImage.Warning => "Figyelmeztetés",
        MessageBoxImage.Question => "Kérdés",
        MessageBoxImage.Information => "Tájékoztatás",
        _ => null
    };
}
