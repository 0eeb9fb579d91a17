using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LELTAR_WPF
{
    /// <summary>
    /// Csoportos termékművelethez választott érték: a meglévő értékek közül választunk,
    /// kézi érték csak akkor írható be, ha a hívó megengedi.
    /// </summary>
    internal sealed class CsoportosErtekValasztoWindow : Window
    {
        private readonly List<CsoportosErtekValasztoElem> elemek;
        private readonly ListBox lista = new() { MinHeight = 180, Margin = new Thickness(0, 8, 0, 8) };
        private readonly TextBox kereso = new() { Margin = new Thickness(0, 8, 0, 0) };
        private readonly bool szerkesztheto;
        private readonly bool partnerNevKereses;

        internal CsoportosErtekValasztoWindow(string cim, string leiras, IEnumerable<CsoportosErtekValasztoElem> ertekek,
            bool szerkesztheto, bool partnerNevKereses = false)
        {
            elemek = (ertekek ?? Enumerable.Empty<CsoportosErtekValasztoElem>())
                .OrderBy(e => e.Szoveg, StringComparer.CurrentCultureIgnoreCase).ToList();
            this.szerkesztheto = szerkesztheto;
            this.partnerNevKereses = partnerNevKereses;
            Title = cim;
            Width = 460;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
            var megse = new Button { Content = "Mégse", IsCancel = true, MinWidth = 80 };
            ok.Click += (_, _) => Elfogad();
            lista.MouseDoubleClick += (_, _) => Elfogad(true);
            kereso.TextChanged += (_, _) => Szur();
            kereso.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Down && lista.Items.Count > 0)
                {
                    lista.SelectedIndex = Math.Min(lista.SelectedIndex + 1, lista.Items.Count - 1);
                    e.Handled = true;
                }
            };

            var gombok = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            gombok.Children.Add(ok);
            gombok.Children.Add(megse);
            var tartalom = new StackPanel { Margin = new Thickness(12) };
            tartalom.Children.Add(new TextBlock { Text = leiras, TextWrapping = TextWrapping.Wrap });
            tartalom.Children.Add(kereso);
            tartalom.Children.Add(lista);
            tartalom.Children.Add(gombok);
            Content = tartalom;
            Szur();
            Loaded += (_, _) => kereso.Focus();
        }

        /// <summary>
        /// A kiválasztott elem értéke; szerkeszthető módban a beírt szöveg, hacsak egy elem nem egyezik vele
        /// (vagy a listában duplán kattintottak).
        /// </summary>
        internal object? KivalasztottErtek { get; private set; }

        private void Szur()
        {
            string keresett = kereso.Text.Trim();
            IEnumerable<CsoportosErtekValasztoElem> talalatok = elemek;
            if (keresett.Length > 0)
            {
                talalatok = partnerNevKereses
                    ? elemek.Where(e => TablaKeresesKezelo.PartnerNevTartalmaz(e.Szoveg, keresett))
                    : elemek.Where(e => e.Szoveg.Contains(keresett, StringComparison.CurrentCultureIgnoreCase));
            }
            lista.ItemsSource = talalatok.ToList();
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;
        }

        private void Elfogad(bool listabol = false)
        {
            string beirt = kereso.Text.Trim();
            if (szerkesztheto && beirt.Length > 0 && !listabol)
            {
                KivalasztottErtek = elemek.FirstOrDefault(e => string.Equals(e.Szoveg, beirt, StringComparison.CurrentCultureIgnoreCase))?.Ertek
                    ?? beirt;
            }
            else if (lista.SelectedItem is CsoportosErtekValasztoElem elem)
            {
                KivalasztottErtek = elem.Ertek;
            }
            else
            {
                return;
            }
            DialogResult = true;
        }
    }
}
