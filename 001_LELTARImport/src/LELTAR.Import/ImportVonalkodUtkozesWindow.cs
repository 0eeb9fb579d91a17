/*
 * A modal window built in code to resolve one barcode conflict. It shows one card per owning
 * product, each with a text box filled in with the conflicting code. Save sends the text of every
 * box, keyed by product row index, to the mentes callback. That map has the same shape that
 * KeszitJavitottMasolatot accepts. If the callback throws, its message is shown and the window
 * stays open; if it succeeds, the dialog closes with true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LELTAR.Import;

internal sealed class ImportVonalkodUtkozesWindow : Window
{
    /// <summary>
    /// The callback does the real validation and saving. Any exception it throws becomes the
    /// message shown in the window.
    /// </summary>
    private readonly Action<IDictionary<int, string>> mentes;
    private readonly TextBlock hiba;
    /// <summary>
    /// Keyed by product row index. Elemezz groups owners by that index, so the keys are unique and
    /// Add does not throw.
    /// </summary>
    private readonly Dictionary<int, TextBox> kodMezok = new();

    internal ImportVonalkodUtkozesWindow(ImportVonalkodUtkozesCsoport csoport, Action<IDictionary<int, string>> mentes)
    {
        this.mentes = mentes ?? throw new ArgumentNullException(nameof(mentes));
        Title = "Adatbázisimport – vonalkódütközés";
        Width = 960;
        Height = 510;
        MinWidth = 660;
        MinHeight = 410;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(245, 246, 250));

        var gyoker = new DockPanel { Margin = new Thickness(18) };
        var fejlec = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        fejlec.Children.Add(new TextBlock
        {
            Text = "Ütköző vonalkód: " + csoport.Kod,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        fejlec.Children.Add(new TextBlock
        {
            Text = "A kód csak egy terméknél maradhat meg. A többinél javítsd, vagy töröld a mező tartalmát. A termék ettől megmarad.",
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        // The header and footer are docked before the ScrollViewer. The ScrollViewer is the last
        // child, so it fills the space that remains.
        DockPanel.SetDock(fejlec, Dock.Top);
        gyoker.Children.Add(fejlec);

        var lab = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        hiba = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        lab.Children.Add(hiba);
        var gombsor = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // IsDefault lets Enter run the save.
        var mentesGomb = new Button { Content = "Javítások mentése", MinWidth = 160, Height = 36, Margin = new Thickness(0, 8, 10, 0), IsDefault = true, Tag = "BarcodeCorrectionSave" };
        mentesGomb.Click += (_, _) => Ment();
        // IsCancel lets Escape or this button close the dialog without a positive result and
        // without calling the callback.
        var megse = new Button { Content = "Mégse", MinWidth = 100, Height = 36, Margin = new Thickness(0, 8, 0, 0), IsCancel = true };
        gombsor.Children.Add(mentesGomb);
        gombsor.Children.Add(megse);
        lab.Children.Add(gombsor);
        DockPanel.SetDock(lab, Dock.Bottom);
        gyoker.Children.Add(lab);

        var tartalom = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var termek in csoport.Tulajdonosok)
        {
            var kartya = new StackPanel { Width = 360, Margin = new Thickness(14) };
            kartya.Children.Add(new TextBlock { Text = termek.ProductName, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            kartya.Children.Add(new TextBlock { Text = "Cikkszám: " + termek.ArticleNumber, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap });
            kartya.Children.Add(new TextBlock { Text = "Forrásazonosító: " + termek.SourceProductId, TextWrapping = TextWrapping.Wrap });
            kartya.Children.Add(new TextBlock { Text = "Terméktörzsbeli vonalkód: " + termek.KnownBarcode, TextWrapping = TextWrapping.Wrap });
            kartya.Children.Add(new TextBlock { Text = "Javított vonalkód", Margin = new Thickness(0, 20, 0, 6) });
            // Each box starts with the conflicting code. A box left unchanged still sends that
            // same code on save.
            var kodMezo = new TextBox { Text = csoport.Kod, MinHeight = 32, Tag = termek.ProductSourceRowIndex };
            kodMezok.Add(termek.ProductSourceRowIndex, kodMezo);
            kartya.Children.Add(kodMezo);
            var kartyaKeret = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 12, 0),
                Child = kartya
            };
            tartalom.Children.Add(kartyaKeret);
        }
        gyoker.Children.Add(new ScrollViewer
        {
            Content = tartalom,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = gyoker;
    }

    private void Ment()
    {
        try
        {
            // Every field is sent, edited or not, so the map always holds one entry per owner.
            mentes(kodMezok.ToDictionary(par => par.Key, par => par.Value.Text));
            // The dialog result is set only after the callback returns without throwing, and
            // setting it closes the dialog.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // On failure the window stays open with the user's edits kept, so they can fix the
            // codes and save again.
            hiba.Text = ex.Message;
        }
    }
}
