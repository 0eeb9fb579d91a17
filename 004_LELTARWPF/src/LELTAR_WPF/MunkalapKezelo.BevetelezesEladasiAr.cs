/*
 * Runs the inline sale-price editor for a closed receipt line. The editor's columns are kept
 * aligned with the grid. The typed price is validated on every change against the starting price,
 * and saving is enabled only for a changed, valid value. Saving calls the owner's
 * TermekEladasiArMenteseKerve callback, updates the line and the starting price, and refreshes the
 * grid once the editor closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        // Egy lezárt bevételezési tétel eladási ár szerkesztőjének környezete (BevetelezesArSzerkeszto.Megnyit).
        private sealed class BevetelezesEladasiArSzerkesztoKornyezet
        {
            public BevetelezesArSzerkeszto szerkeszto = null!;
            public BevetelezesTetelElem? tetel;
            public TextBox ar = null!;
            public TextBlock hiba = null!;
            public Grid tartalom = null!;
            public StackPanel termekPanel = null!;
            public Button ment = null!;
            public Button megse = null!;
            public Button bezarGomb = null!;
            public decimal? kezdetiAr;
            /// <summary>
            /// Becomes true at the first modification and stays true, so error text appears only
            /// after the user has changed something.
            /// </summary>
            public bool voltBevitel;

            // A szerkesztő oszlopai a rács oszlopait követik; az ármező az "Aktuális eladási ár" oszlop alá kerül.
            internal void IgazitOszlopokat()
            {
                var oszlopok = szerkeszto.racs.Columns.OrderBy(o => o.DisplayIndex).ToList();
                // Only columns present in both the grid and the editor layout are sized. A width
                // is assigned only when it differs, so the layout-change handler that calls this
                // does not trigger fresh layout passes each time.
                for (int i = 0; i < oszlopok.Count && i < tartalom.ColumnDefinitions.Count; i++)
                {
                    double szelesseg = SorReszletOszlopSzelesseg(oszlopok[i]);
                    if (tartalom.ColumnDefinitions[i].Width.Value != szelesseg)
                        tartalom.ColumnDefinitions[i].Width = new GridLength(szelesseg);
                }
                // If no column has that header, FindIndex returns -1 and Math.Max clamps it to
                // column 0.
                int arOszlop = Math.Max(0, oszlopok.FindIndex(o => Equals(o.Header, "Aktuális eladási ár")));
                if (Grid.GetColumn(ar) != arOszlop)
                    Grid.SetColumn(ar, arOszlop);
            }

            internal void TartalomElrendezesValtozott(object? sender, EventArgs e) => IgazitOszlopokat();

            // Kezdőérték: a termék jelenlegi eladási ára.
            internal void BeallitKezdetiArat()
            {
                ar.Text = kezdetiAr.HasValue ? PenzugyiErtekKezelo.FormazMegjelenitesre(kezdetiAr.Value) : "";
                // Calls the change handler directly so the draft text, the save button and the
                // error state match the initial price.
                ArMezoValtozott(ar, null);
            }

            internal void ArMezoValtozott(object? sender, TextChangedEventArgs? e)
            {
                tetel!.PiszkozatEladasiArBevitel = ar.Text;
                bool ervenyes = TryParseDecimalBevitel(ar.Text, out decimal uj);
                // Example: with a starting price of 1000, typing 1000 is unmodified and 1200 is
                // modified. Text that does not parse counts as modified when it is non-blank or
                // when there was a starting price.
                bool modositott = ervenyes ? uj != kezdetiAr : !string.IsNullOrWhiteSpace(ar.Text) || kezdetiAr.HasValue;
                voltBevitel |= modositott;
                string? hibaSzoveg = !voltBevitel ? null
                    : ervenyes ? TermekEladasiArKezelo.EllenorzesiHiba(uj)
                    : "Az eladási árnak pozitív számnak kell lennie.";
                ment.IsEnabled = modositott && hibaSzoveg == null;
                hiba.Text = hibaSzoveg ?? "";
                hiba.Visibility = hibaSzoveg == null ? Visibility.Collapsed : Visibility.Visible;
                szerkeszto.valtozasJelzese?.Invoke(modositott);
            }

            // A termékpanel nem szélesebb a rácsnál.
            internal void TermekPanelElrendezesValtozott(object? sender, EventArgs e)
            {
                double szelesseg = Math.Max(0, szerkeszto.racs.ActualWidth);
                // While the grid has zero width (not yet measured), the existing limit is left
                // unchanged.
                if (szelesseg > 0 && termekPanel.MaxWidth != szelesseg)
                    termekPanel.MaxWidth = szelesseg;
            }

            internal void MentesKattintas(object sender, RoutedEventArgs e)
            {
                // Unparsable text silently stops the save. ArMezoValtozott normally keeps the
                // button disabled in that case.
                if (!TryParseDecimalBevitel(ar.Text, out decimal uj))
                    return;
                try
                {
                    if (szerkeszto.tulajdonos.TermekEladasiArMenteseKerve == null)
                        throw new InvalidOperationException("Az eladási ár mentése nem elérhető.");
                    szerkeszto.tulajdonos.TermekEladasiArMenteseKerve(tetel!.TermekId, uj);
                }
                catch (InvalidOperationException ex)
                {
                    hiba.Text = ex.Message;
                    hiba.Visibility = Visibility.Visible;
                    return;
                }
                tetel.AktualisBruttoEladasiAr = uj;
                kezdetiAr = uj;
                // The grid items are refreshed only if the editor actually closed.
                if (szerkeszto.Bezar())
                    szerkeszto.racs.Items.Refresh();
            }
        }
    }
}
