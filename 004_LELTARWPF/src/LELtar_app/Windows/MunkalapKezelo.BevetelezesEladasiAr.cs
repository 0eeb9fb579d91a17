using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        // wl: egy lezárt bevételezési tétel eladási ár szerkesztőjének környezete (BevetelezesArSzerkeszto.Megnyit).
        private sealed class wl
        {
            public BevetelezesArSzerkeszto gim = null!;
            public BevetelezesTetelElem? tetel;
            public TextBox ar = null!;
            public TextBlock hiba = null!;
            public Grid tartalom = null!;
            public StackPanel termekPanel = null!;
            public Button ment = null!;
            public Button megse = null!;
            public Button bezarGomb = null!;
            public decimal? kezdetiAr;
            public bool voltBevitel;

            // A szerkesztő oszlopai a rács oszlopait követik; az ármező az "Aktuális eladási ár" oszlop alá kerül.
            internal void gio()
            {
                var oszlopok = gim.racs.Columns.OrderBy(o => o.DisplayIndex).ToList();
                for (int i = 0; i < oszlopok.Count && i < tartalom.ColumnDefinitions.Count; i++)
                {
                    double szelesseg = SorReszletOszlopSzelesseg(oszlopok[i]);
                    if (tartalom.ColumnDefinitions[i].Width.Value != szelesseg)
                        tartalom.ColumnDefinitions[i].Width = new GridLength(szelesseg);
                }
                int arOszlop = Math.Max(0, oszlopok.FindIndex(o => Equals(o.Header, "Aktuális eladási ár")));
                if (Grid.GetColumn(ar) != arOszlop)
                    Grid.SetColumn(ar, arOszlop);
            }

            internal void gip(object? sender, EventArgs e) => gio();

            // Kezdőérték: a termék jelenlegi eladási ára.
            internal void giq()
            {
                ar.Text = kezdetiAr.HasValue ? PenzugyiErtekKezelo.FormazMegjelenitesre(kezdetiAr.Value) : "";
                gir(ar, null);
            }

            internal void gir(object? sender, TextChangedEventArgs? e)
            {
                tetel!.PiszkozatEladasiArBevitel = ar.Text;
                bool ervenyes = TryParseDecimalBevitel(ar.Text, out decimal uj);
                bool modositott = ervenyes ? uj != kezdetiAr : !string.IsNullOrWhiteSpace(ar.Text) || kezdetiAr.HasValue;
                voltBevitel |= modositott;
                string? hibaSzoveg = !voltBevitel ? null
                    : ervenyes ? TermekEladasiArKezelo.EllenorzesiHiba(uj)
                    : "Az eladási árnak pozitív számnak kell lennie.";
                ment.IsEnabled = modositott && hibaSzoveg == null;
                hiba.Text = hibaSzoveg ?? "";
                hiba.Visibility = hibaSzoveg == null ? Visibility.Collapsed : Visibility.Visible;
                gim.valtozasJelzese?.Invoke(modositott);
            }

            // A termékpanel nem szélesebb a rácsnál.
            internal void gis(object? sender, EventArgs e)
            {
                double szelesseg = Math.Max(0, gim.racs.ActualWidth);
                if (szelesseg > 0 && termekPanel.MaxWidth != szelesseg)
                    termekPanel.MaxWidth = szelesseg;
            }

            internal void git(object sender, RoutedEventArgs e)
            {
                if (!TryParseDecimalBevitel(ar.Text, out decimal uj))
                    return;
                try
                {
                    if (gim.tulajdonos.TermekEladasiArMenteseKerve == null)
                        throw new InvalidOperationException("Az eladási ár mentése nem elérhető.");
                    gim.tulajdonos.TermekEladasiArMenteseKerve(tetel!.TermekId, uj);
                }
                catch (InvalidOperationException ex)
                {
                    hiba.Text = ex.Message;
                    hiba.Visibility = Visibility.Visible;
                    return;
                }
                tetel.AktualisBruttoEladasiAr = uj;
                kezdetiAr = uj;
                if (gim.Bezar())
                    gim.racs.Items.Refresh();
            }
        }
    }
}
