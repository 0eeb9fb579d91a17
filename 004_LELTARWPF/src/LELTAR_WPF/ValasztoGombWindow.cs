using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>Kérdés egy sor gombbal: a megnyomott gomb értéke lesz a választás, a Mégse elveti.</summary>
    internal sealed class ValasztoGombWindow : Window
    {
        internal ValasztoGombWindow(string cim, string szoveg, IEnumerable<ValasztoGombElem> elemek)
        {
            Title = cim;
            Width = 460;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            var gombok = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            // A null list still shows the window, with only the Mégse button.
            foreach (ValasztoGombElem elem in elemek ?? Enumerable.Empty<ValasztoGombElem>())
            {
                var gomb = new Button { Content = elem.Felirat, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
                // Each iteration has its own elem, so every button returns its own value.
                gomb.Click += (_, _) =>
                {
                    KivalasztottErtek = elem.Ertek;
                    DialogResult = true;
                };
                gombok.Children.Add(gomb);
            }
            // IsCancel lets Esc or this button close with DialogResult false, leaving
            // KivalasztottErtek empty.
            gombok.Children.Add(new Button { Content = "Mégse", IsCancel = true, MinWidth = 90, Padding = new Thickness(10, 4, 10, 4) });

            var tartalom = new StackPanel { Margin = new Thickness(16) };
            tartalom.Children.Add(new TextBlock { Text = szoveg, TextWrapping = TextWrapping.Wrap });
            tartalom.Children.Add(gombok);
            Content = tartalom;
        }

        /// <summary>A megnyomott gomb értéke.</summary>
        internal string KivalasztottErtek { get; private set; } = "";
    }
}
