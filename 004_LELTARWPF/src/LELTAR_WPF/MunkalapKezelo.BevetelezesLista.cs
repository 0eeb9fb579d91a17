/*
 * Builds the bevételezés list page of the MunkalapKezelo control: a four-row grid with a header, a
 * search bar, a data grid over bevetelezesListaElemek and a row of bottom buttons. It also handles
 * search filtering, custom sorting, deletion of set-aside entries and opening entries by
 * double-click. The fields bevetelezesKeresoOszlop and bevetelezesKeresoSzoveg keep the search
 * column and text across rebuilds. The page reads them when it is built and writes them whenever
 * the user changes the search. The list is filtered through a ListCollectionView whose Filter
 * calls BevetelezesKeresesMegfelel for each item. The switching buttons clear the product filter
 * and rebuild the page through MutatBevetelezesekListat.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace LELTAR_WPF
{
    /// <summary>
    /// Kod alapú asztali munkalapok keretében működő vezérlő.
    /// </summary>
    public partial class MunkalapKezelo : UserControl
    {
        /// <summary>
        /// Bevételezések lista betöltése.
        /// </summary>
        private Grid LetrehozBevetelezesekListaOldalt()
        {
            Grid oldal = LetrehozNegysorosOldalGyoker();
            // Row 1 holds the search bar, so its height is overridden to size to its content.
            oldal.RowDefinitions[1].Height = GridLength.Auto;

            // The flag is captured once so that the title, the hint text and the toggle button's
            // label agree, and so that the toggle at the bottom can invert the value this page was
            // built with.
            bool felretettLista = bevetelezesFelretettListaAktiv;
            string fejlecFelirat = felretettLista ? "FÉLRETETT BEVÉTELEZÉSEK" : "BEVÉTELEZÉSEK";
            // A non-empty product filter label is appended after an en dash, e.g. "BEVÉTELEZÉSEK –
            // X", so the user can see that the list is narrowed.
            TextBlock cim = LetrehozOldalCim(string.IsNullOrEmpty(BevetelezesTermekSzuresFelirat)
                ? fejlecFelirat
                : fejlecFelirat + " – " + BevetelezesTermekSzuresFelirat, 5);
            TextBlock leiras = new TextBlock
            {
                Text = felretettLista
                    ? "Dupla kattintással a félretett bevételezés a saját munkalapján folytatható."
                    : "A véglegesített bevételezések dupla kattintással a saját munkalapjukon nyílnak meg.",
                TextWrapping = TextWrapping.Wrap
            };
            StackPanel fejlecPanel = new StackPanel();
            fejlecPanel.Children.Add(cim);
            fejlecPanel.Children.Add(leiras);
            Border fejlecKeret = new Border
            {
                Padding = new Thickness(12, 9, 12, 10),
                Margin = new Thickness(0, 0, 0, EladasMuveletGombKoz + 4),
                Child = fejlecPanel
            };
            KotiPanelSzinCsoporthoz(fejlecKeret);

            DataGrid racs = LetrehozAlapAdatRacs(bevetelezesListaElemek, true, "munkalap:bevetelezes:lista");
            racs.MouseDoubleClick += BevetelezesListaRacs_MouseDoubleClick;
            // This static handler replaces the grid's default sorting; a second Sorting handler is
            // attached further down and runs after this one.
            racs.Sorting += BevetelezesListaRacs_Sorting;

            ContextMenu racsMenu = new ContextMenu();
            MenuItem torles = new MenuItem
            {
                Header = "Bevételezés törlése",
                IsEnabled = false
            };
            racsMenu.Items.Add(torles);
            racs.ContextMenu = racsMenu;
            // A right-click selects the row under the pointer so the context menu acts on that
            // row; right-clicking outside any row sets SelectedItem to null, which leaves deletion
            // disabled.
            racs.PreviewMouseRightButtonDown += (_, e) =>
            {
                DependencyObject? forras = e.OriginalSource as DependencyObject;
                DataGridRow? sor = forras != null ? ItemsControl.ContainerFromElement(racs, forras) as DataGridRow : null;
                racs.SelectedItem = sor?.Item;
            };
            // Csak félretett (nem lezárt, nem érvénytelenített) bevételezés törölhető.
            racsMenu.Opened += (_, _) =>
            {
                torles.IsEnabled = racs.SelectedItem is BevetelezesListaElem { Lezart: false, Ervenytelenitve: false };
            };
            torles.Click += (_, _) =>
            {
                // The state is checked again at click time, and only the entry's id is passed on;
                // with no subscriber to FelretettBevetelezesTorleseKerve nothing happens.
                if (racs.SelectedItem is BevetelezesListaElem { Lezart: false, Ervenytelenitve: false } elem)
                    FelretettBevetelezesTorleseKerve?.Invoke(elem.BevetelezesId);
            };

            racs.Columns.Add(LetrehozSzovegOszlop("Bizonylatszám", "Bizonylatszam", szelesseg: DataGridLength.Auto));
            racs.Columns.Add(LetrehozSzovegOszlop("Állapot", "Allapot", szelesseg: DataGridLength.Auto));
            racs.Columns.Add(LetrehozSzovegOszlop("Azonosító", "BevetelezesId", szelesseg: DataGridLength.Auto));
            DataGridColumn beszallitoNevOszlop = LetrehozSzovegOszlop("Beszállító", "BeszallitoMegjelenitettNev", szelesseg: DataGridLength.Auto);
            // The column binds to the display name but is registered with the order manager under
            // the key "BeszallitoNev".
            DataGridOszlopSorrendKezelo.SetOszlopKulcs(beszallitoNevOszlop, "BeszallitoNev");
            racs.Columns.Add(beszallitoNevOszlop);
            racs.Columns.Add(LetrehozSzovegOszlop("Számlaszám", "Szamlaszam", szelesseg: DataGridLength.Auto));
            racs.Columns.Add(LetrehozSzovegOszlop("Áru beérkezése", "AruBeerkezese", szelesseg: DataGridLength.Auto, formatum: "{0:yyyy:MM:dd}"));
            racs.Columns.Add(LetrehozSzovegOszlop("Számla kelte", "SzamlaKelte", szelesseg: DataGridLength.Auto, formatum: "{0:yyyy:MM:dd}"));
            racs.Columns.Add(LetrehozSzovegOszlop("Módosítva", "Modositva", szelesseg: DataGridLength.Auto, formatum: "{0:yyyy:MM:dd HH:mm}"));
            racs.Columns.Add(LetrehozSzovegOszlop("Tételek", "Tetelszam", szelesseg: DataGridLength.Auto));
            // Shows group separators and only the fraction digits that are present, so 1234.50 is
            // shown with one decimal digit followed by " Ft".
            racs.Columns.Add(LetrehozSzovegOszlop("Bruttó végösszeg", "BruttoOsszeg", szelesseg: DataGridLength.Auto, formatum: "{0:#,0.############################} Ft"));

            // These values are snapshots taken before any control exists, because the handlers
            // attached below overwrite the fields; Loaded re-applies the snapshots over any change
            // made between construction and loading.
            string keresettMezo = bevetelezesKeresoOszlop;
            string keresettSzoveg = bevetelezesKeresoSzoveg;
            Nullable<int> termekSzures = BevetelezesTermekSzuresAzonosito;
            string termekFelirat = BevetelezesTermekSzuresFelirat;
            // Declared early because the Loaded handler captures them; they are assigned later in
            // this method, before Loaded can run.
            ListCollectionView nezet = null;
            ComboBox oszlopKivalaszto = null;
            TextBox keresoSzoveg = null;
            oldal.Loaded += (_, _) =>
            {
                // Column reordering runs first, so the saved search column is selected in the
                // final column layout.
                TablaOszlopSorrendKezelo.RendezOszlopokat(racs);

                // The saved column is re-selected only if some column still has that sort path,
                // and only if it is not already selected.
                if (racs.Columns.Any(c => c.SortMemberPath == keresettMezo))
                {
                    if (oszlopKivalaszto.SelectedItem != racs.Columns.First(c => c.SortMemberPath == keresettMezo))
                    {
                        oszlopKivalaszto.SelectedItem = racs.Columns.First(c => c.SortMemberPath == keresettMezo);
                    }
                }

                // Setting Text raises TextChanged, which writes the text back to the field and
                // refreshes the filter.
                keresoSzoveg.Text = keresettSzoveg;
                // The product filter fields are restored only when a label was present at build
                // time.
                if (termekFelirat != null)
                {
                    BevetelezesTermekSzuresAzonosito = termekSzures;
                    BevetelezesTermekSzuresFelirat = termekFelirat;
                }
            };

            nezet = new ListCollectionView(bevetelezesListaElemek);
            racs.ItemsSource = nezet;
            racs.Tag = "BevetelezesLista.Racs";

            WrapPanel kereso = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            TextBlock oszlopCimke = new TextBlock
            {
                Text = "Keresés oszlopa:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            Button osszesGomb = null;
            // The "all" button appears only while a product filter label is active; it clears the
            // filter and rebuilds the same kind of list.
            if (!string.IsNullOrEmpty(BevetelezesTermekSzuresFelirat))
            {
                osszesGomb = LetrehozMuveletGomb("Összes bevételezés");
                osszesGomb.Tag = "BevetelezesLista.Osszes";
                osszesGomb.Margin = new Thickness(12, 0, 0, 0);
                osszesGomb.Click += (_, _) =>
                {
                    BevetelezesTermekSzuresAzonosito = null;
                    BevetelezesTermekSzuresFelirat = null;
                    MutatBevetelezesekListat(bevetelezesFelretettListaAktiv);
                };
            }

            // The combo lists the grid's own column objects, which lets the filter read their
            // SortMemberPath directly. It falls back to the supplier column, and Single throws
            // unless exactly one column has that path.
            oszlopKivalaszto = new ComboBox
            {
                Tag = "BevetelezesLista.Oszlop",
                MinWidth = 160,
                ItemsSource = racs.Columns,
                DisplayMemberPath = "Header",
                SelectedItem = racs.Columns.FirstOrDefault(c => c.SortMemberPath == keresettMezo)
                    ?? racs.Columns.Single(c => c.SortMemberPath == "BeszallitoMegjelenitettNev")
            };

            keresoSzoveg = new TextBox
            {
                Tag = "BevetelezesLista.Kereso",
                Text = keresettSzoveg,
                MinWidth = 240,
                MinHeight = 28,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Keresés a kiválasztott oszlopban"
            };

            kereso.Children.Add(oszlopCimke);
            kereso.Children.Add(oszlopKivalaszto);
            kereso.Children.Add(keresoSzoveg);

            // The filter reads the combo and the text box each time it runs, so calling Refresh
            // applies their current values; if no column is selected it passes null as the field.
            nezet.Filter = obj => BevetelezesKeresesMegfelel(
                (BevetelezesListaElem)obj,
                oszlopKivalaszto.SelectedItem is DataGridColumn oszlop
                    ? oszlop.SortMemberPath
                    : null,
                keresoSzoveg.Text);

            keresoSzoveg.TextChanged += (_, _) =>
            {
                // The ?? "" keeps the saved text non-null for the next rebuild.
                bevetelezesKeresoSzoveg = keresoSzoveg.Text ?? "";
                nezet.Refresh();
            };

            oszlopKivalaszto.SelectionChanged += (_, _) =>
            {
                bevetelezesKeresoOszlop = oszlopKivalaszto.SelectedItem is DataGridColumn oszlop
                    ? oszlop.SortMemberPath
                    : null;
                nezet.Refresh();
            };

            // This is deferred at Background priority so it runs after the sort has been applied.
            // It stores the sorted column as the search column for the next rebuild but leaves the
            // combo's current selection unchanged.
            racs.Sorting += (_, e) => oldal.Dispatcher.BeginInvoke(new Action(() =>
            {
                bevetelezesKeresoOszlop = e.Column?.SortMemberPath;
                nezet.Refresh();
            }), DispatcherPriority.Background);

            if (osszesGomb != null)
            {
                kereso.Children.Add(osszesGomb);
            }

            Grid.SetRow(kereso, 1);
            oldal.Children.Add(kereso);

            Button ujGomb = LetrehozMuveletGomb("Új bevételezés");
            ujGomb.Click += UjBevetelezes_Click;
            StackPanel alsoGombok = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            alsoGombok.Children.Add(ujGomb);

            // The button names the other list; clicking it clears the product filter and shows the
            // opposite list.
            Button felretettGomb = LetrehozMuveletGomb(felretettLista ? "Véglegesített bevételezések" : "Félretett bevételezések");
            felretettGomb.Margin = new Thickness(12, 0, 0, 0);
            felretettGomb.Click += (_, _) =>
            {
                BevetelezesTermekSzuresAzonosito = null;
                BevetelezesTermekSzuresFelirat = null;
                MutatBevetelezesekListat(!felretettLista);
            };
            alsoGombok.Children.Add(felretettGomb);

            Grid.SetRow(fejlecKeret, 0);
            Grid.SetRow(racs, 2);
            Grid.SetRow(alsoGombok, 3);
            oldal.Children.Add(fejlecKeret);
            oldal.Children.Add(racs);
            oldal.Children.Add(alsoGombok);
            return oldal;
        }

        /// <summary>
        /// Bevételezés lista-elem ellenőrzése a szűrőbeállítások alapján.
        /// </summary>
        internal static bool BevetelezesKeresesMegfelel(BevetelezesListaElem elem, string mezo, string szoveg)
        {
            // Empty or whitespace-only search text matches every entry.
            if (string.IsNullOrWhiteSpace(szoveg))
            {
                return true;
            }

            // Both supplier keys search the full name and the short name, so a match in either one
            // is enough.
            if (mezo == "BeszallitoMegjelenitettNev" || mezo == "BeszallitoNev")
            {
                return TablaKeresesKezelo.PartnerNevTartalmaz(elem.BeszallitoNev, szoveg)
                    || TablaKeresesKezelo.PartnerNevTartalmaz(elem.BeszallitoRovidNev, szoveg);
            }

            // Any other field is looked up by property name via reflection; for a null or unknown
            // name the value is null, Convert.ToString returns "", and so non-blank search text
            // cannot match.
            object ertek = typeof(BevetelezesListaElem).GetProperty(mezo ?? "")?.GetValue(elem);
            // Values are formatted the way the grid displays them: Modositva with its time, other
            // dates as a date only, and decimals with " Ft", so users can search for what they
            // see.
            string megjelenitett = ertek switch
            {
                DateTime idopont => mezo == "Modositva"
                    ? KijelzesiFormatumKezelo.FormazDatumIdopontot(idopont)
                    : KijelzesiFormatumKezelo.FormazDatumot(idopont),
                decimal osszeg => PenzugyiErtekKezelo.FormazMegjelenitesre(osszeg) + " Ft",
                _ => Convert.ToString(ertek, CultureInfo.CurrentCulture) ?? ""
            };
            // A case-insensitive substring test on the trimmed text; for example " 12 " matches
            // the number "B-0125".
            return megjelenitett.IndexOf(szoveg.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static void BevetelezesListaRacs_Sorting(object sender, DataGridSortingEventArgs e)
        {
            DataGrid racs = sender as DataGrid;
            string mezo = e?.Column?.SortMemberPath;
            if (racs == null || string.IsNullOrWhiteSpace(mezo))
            {
                return;
            }

            // The direction toggles from the column's current arrow: ascending becomes descending,
            // while none or descending becomes ascending.
            ListSortDirection irany = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            // Marking the event handled stops the grid's built-in sort, so only the descriptions
            // added below take effect.
            e.Handled = true;
            foreach (DataGridColumn oszlop in racs.Columns)
            {
                if (!ReferenceEquals(oszlop, e.Column))
                {
                    oszlop.SortDirection = null;
                }
            }
            e.Column.SortDirection = irany;

            // Ties are broken by AruBeerkezese descending and then BevetelezesId descending, and a
            // tie-breaker is skipped when it is already the primary key. For example, sorting by
            // Allapot ascending gives [Allapot asc, AruBeerkezese desc, BevetelezesId desc].
            racs.Items.SortDescriptions.Clear();
            racs.Items.SortDescriptions.Add(new SortDescription(mezo, irany));
            if (!string.Equals(mezo, "AruBeerkezese", StringComparison.Ordinal))
            {
                racs.Items.SortDescriptions.Add(new SortDescription("AruBeerkezese", ListSortDirection.Descending));
            }
            if (!string.Equals(mezo, "BevetelezesId", StringComparison.Ordinal))
            {
                racs.Items.SortDescriptions.Add(new SortDescription("BevetelezesId", ListSortDirection.Descending));
            }
        }

        /// <summary>
        /// A kiválasztott bevételezés megnyitása dupla kattintásra.
        /// </summary>
        private void BevetelezesListaRacs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            BevetelezesListaElem elem = (sender as DataGrid)?.SelectedItem as BevetelezesListaElem;
            if (elem != null)
            {
                // Closed or invalidated entries open in a read-only detail view. A return target
                // built from the current view state lets that view come back to this list.
                if (elem.Lezart || elem.Ervenytelenitve)
                {
                    AlnezetVisszateresiCel visszateresiCel = KeszitBevetelezesListaVisszateresiCelt(KeszitAktualisNezetVisszaallitast());
                    MutatLezartBevetelezesReszleteket(elem, visszateresiCel);
                }
                else
                {
                    // Open entries are reopened for continuation by their id.
                    KerBevetelezesMegnyitast(elem.BevetelezesId, null);
                }
            }
        }
    }
}
