/*
 * Runs the main window's table viewer, which has a left and a right DataGrid. Each grid is bound
 * to a new DataView over a DataTable that is looked up by name in _adatbazis. The left column can
 * be collapsed, and each grid gets its own column-layout key. For "leltar" there are category and
 * transaction-date filters, and there is incremental search for "leltar" and "partnerek".
 * Switching the right table, whether from a tab or from code, goes through MutatJobbTablat: it
 * resets search state and labels, rebinds the grid, refreshes the filter panels and buttons, and
 * queues search preparation at Loaded dispatcher priority. Deferred work checks that
 * _jobbTablaView is still the same object, so work meant for a replaced view is dropped. The
 * _termekSzuroVezerlokFrissulnek flag silences the filter handlers while code itself refills the
 * filter controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LELTAR_WPF
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector
    {
        private void SzamlazasIdomeresMenu_Click(object sender, RoutedEventArgs e)
        {
            FejlesztoiIdomeres.Aktiv = szamlazasIdomeresMenu.IsChecked;
        }

        private void BalTablaKapcsolo_Click(object sender, RoutedEventArgs e)
        {
            // Column indexes 0 and 2 are the two table columns; the column between them is never
            // resized here.
            var balOszlop = tablaPanelekRacs.ColumnDefinitions[0];
            var jobbOszlop = tablaPanelekRacs.ColumnDefinitions[2];
            // True when the panel is collapsed right now, so this names the state after the click:
            // true means the panel is about to be shown.
            bool balOldalLathato = balTablaPanel.Visibility == Visibility.Collapsed;

            if (balOldalLathato)
            {
                // Restores the sizes that the collapse branch saved, so the user's last splitter
                // position comes back.
                balOszlop.MinWidth = _balTablaNyitottMinimum;
                balOszlop.Width = _balTablaNyitottSzelesseg;
                jobbOszlop.Width = _jobbTablaNyitottSzelesseg;
                balTablaPanel.Visibility = Visibility.Visible;
            }
            else
            {
                // Saves the current widths, including any splitter dragging, before zeroing them.
                // MinWidth must be cleared as well, because a WPF column never gets narrower than
                // its MinWidth, so Width 0 alone would leave it open.
                _balTablaNyitottSzelesseg = balOszlop.Width;
                _jobbTablaNyitottSzelesseg = jobbOszlop.Width;
                _balTablaNyitottMinimum = balOszlop.MinWidth;
                balTablaPanel.Visibility = Visibility.Collapsed;
                balOszlop.MinWidth = 0;
                balOszlop.Width = new GridLength(0);
                // With the left column at zero, a single star width gives the right column all the
                // remaining space.
                jobbOszlop.Width = new GridLength(1, GridUnitType.Star);
            }

            // The splitter only works while both columns are open; dragging it with the left
            // column collapsed would change the saved layout.
            tablaPanelSplitter.IsEnabled = balOldalLathato;
            // The arrow points in the direction the next click will move the panel.
            balTablaKapcsolo.Content = balOldalLathato ? "‹" : "›";
            balTablaKapcsolo.ToolTip = balOldalLathato
                ? "Bal oldali táblák összecsukása"
                : "Bal oldali táblák kinyitása";
        }

        /// <summary>
        /// Other external views are closed before this panel is shown. Search preparation is queued
        /// last; it runs at Loaded priority, so by then the grid can pass the IsVisible check
        /// inside the queued callback.
        /// </summary>
        private void MegnyitTablaMegjelenitot()
        {
            BezarKulsoNezeteket();
            tablaMegjelenitoPanel.Visibility = Visibility.Visible;
            munkalapKezelo.KulsoNezetLathatosagaValtozott(true);
            BiztositAktualisTablaNezeteket(false);
            UtemezJobbTablaKeresesElokeszitest();
            FrissitBeallitasokGombLathatosagat();
        }

        private void TablaMegjelenitoBezar_Click(object sender, RoutedEventArgs e)
        {
            // After closing, munkalapKezelo is told that an external view is still visible only if
            // the document viewer remains open.
            tablaMegjelenitoPanel.Visibility = Visibility.Collapsed;
            munkalapKezelo.KulsoNezetLathatosagaValtozott(
                bizonylatMegjelenito.Visibility == Visibility.Visible);
            FrissitBeallitasokGombLathatosagat();
            FrissitFejlecKijelolestAktivNezetAlapjan();
        }

        private void BalTablaGomb_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds the table name as a string is handled; anything else
            // is ignored.
            if (!(sender is Button gomb && gomb.Tag is string tablaNev))
                return;

            MutatBalTablat(tablaNev);
        }

        private void OszlopSzelessegAutoKapcsolo_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, and only true means auto; null is treated like false, giving
            // fixed widths.
            bool autoAllapot = oszlopSzelessegAutoKapcsolo.IsChecked == true;
            if (autoAllapot)
            {
                // Saved widths are cleared first, so automatic sizing starts without the stored
                // fixed layout.
                DataGridOszlopSorrendKezelo.TorolMentettSzelessegeket(jobbTablaGrid);
                DataGridAutomatikusOszlopSzelesseg.SetAktiv(jobbTablaGrid, true);
            }
            else
            {
                // Each column is first pinned to its current ActualWidth, so turning auto sizing
                // off keeps the layout the user sees. Those widths are then saved under the grid's
                // view key.
                foreach (DataGridColumn oszlop in jobbTablaGrid.Columns)
                    DataGridOszlopEloMeretezes.BeallitSzelesseget(jobbTablaGrid, oszlop, oszlop.ActualWidth);

                DataGridAutomatikusOszlopSzelesseg.SetAktiv(jobbTablaGrid, false);
                DataGridOszlopSorrendKezelo.MentAktualisSzelessegeket(jobbTablaGrid);
            }

            oszlopSzelessegAutoKapcsolo.Content = autoAllapot
                ? "Oszlopszélesség - Auto"
                : "Oszlopszélesség - Fix";
        }

        private void FrissitFuggoNezetekTorzsValtozasUtan()
        {
            FrissitMunkalapValasztekokat();
            FrissitBizonylatMegjelenitoHaNyitva();
            FrissitAdatbazisMuveletMenuket();
        }

        private void JobbTablaFulek_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so a selector nested inside a tab would also reach this
            // handler; only the tab control's own changes with a TabItem carrying a string Tag
            // switch the table.
            if (!ReferenceEquals(e.Source, jobbTablaFulek) ||
                !(jobbTablaFulek.SelectedItem is TabItem ful) ||
                !(ful.Tag is string tablaNev))
            {
                return;
            }

            MutatJobbTablat(tablaNev);
        }

        private void FrissitTablaMegjelenito()
        {
            BiztositAktualisTablaNezeteket(true);
        }

        /// <summary>
        /// Depth-first walk of the visual tree. It returns the element itself if it is a
        /// ScrollViewer, otherwise the first one found in child order, or null if the subtree has
        /// none.
        /// </summary>
        private static ScrollViewer KeresTablaGorgetot(DependencyObject elem)
        {
            if (elem is ScrollViewer gorgeto)
                return gorgeto;

            int gyerekDb = VisualTreeHelper.GetChildrenCount(elem);
            for (int i = 0; i < gyerekDb; i++)
            {
                var talalat = KeresTablaGorgetot(VisualTreeHelper.GetChild(elem, i));
                if (talalat != null)
                    return talalat;
            }

            return null;
        }

        private void MutatBalTablat(string tablaNev)
        {
            // An open partner row is closed only when it belongs to the left grid; a partner row
            // in the right grid stays open.
            if (ReferenceEquals(aktivPartnerRacs, balTablaGrid))
                BezarPartnerSort();

            // A null name becomes "", which KeresTabla treats as blank, so no table is bound.
            _balTablaNev = tablaNev ?? "";
            // The key is built from the table name, for example "leltar" gives
            // "fotabla:bal:leltar". Each left table therefore keeps its own column order and
            // widths, separate from the same table on the right.
            DataGridOszlopSorrendKezelo.SetNezetKulcs(balTablaGrid,
                "fotabla:bal:" + _balTablaNev);
            // Names that PartnerTipusTablaKezelo knows get a table built from the "partnerek"
            // table (null is passed if no database is loaded); all other names are looked up
            // directly.
            bool sajatPartnerTipus = PartnerTipusTablaKezelo.Tipus(_balTablaNev) != null;
            var tabla = sajatPartnerTipus
                ? PartnerTipusTablaKezelo.Keszit(_adatbazis?.Tables["partnerek"], _balTablaNev)
                : KeresTabla(_balTablaNev);

            if (balTablaCim != null)
            {
                // Two names get fixed titles. Any other name is shown as is, with " (nincs
                // betöltve)" appended when no table was found.
                balTablaCim.Text = _balTablaNev switch
                {
                    "koltsegpartnerek" => "Költségpartnerek",
                    "beszallitok" => "Beszállítók",
                    _ => tabla != null ? _balTablaNev : _balTablaNev + " (nincs betöltve)"
                };
            }

            BeallitTablaRacsForrast(balTablaGrid, tabla);
            // The menu is cleared on every switch so the previous table's menu does not carry
            // over. It is then set again only for partner-type tables, or attached through
            // TermekTablaTorlesMenu for "leltar".
            balTablaGrid.ContextMenu = null;
            if (sajatPartnerTipus)
                balTablaGrid.ContextMenu = PartnerTipusMenu(balTablaGrid);
            if (string.Equals(_balTablaNev, "leltar", StringComparison.Ordinal))
            {
                TermekTablaTorlesMenu.Kapcsol(balTablaGrid,
                    sor => TorolTorzsTermeket(sor));
            }

            FrissitBalTablaGombKiemelest();
        }

        private void MutatJobbTablat(string tablaNev)
        {
            // Before the table changes, the centring scroll is stopped, the row editor and partner
            // row are closed, and both search columns are forgotten. The remembered columns belong
            // to the old column set, which BeallitTablaRacsForrast clears.
            termekTablaKozepreGorgeto?.Leallit();
            termekTablaSorSzerkeszto?.Bezar();
            BezarPartnerSort();
            _termekTablaKeresesiOszlop = null;
            _partnerTablaKeresesiOszlop = null;
            if (partnerTablaKeresesCimke != null)
                partnerTablaKeresesCimke.Text = "Keresés:";
            if (termekTablaKeresesCimke != null)
                termekTablaKeresesCimke.Text = "Keresés:";

            _jobbTablaNev = tablaNev ?? "";
            DataGridOszlopSorrendKezelo.SetNezetKulcs(jobbTablaGrid,
                "fotabla:jobb:" + _jobbTablaNev);
            var tabla = KeresTabla(_jobbTablaNev);
            // For "partnerek" the displayed-name data is prepared before the grid is bound to the
            // table.
            if (_jobbTablaNev == "partnerek" && tabla != null)
                TablaKeresesKezelo.BiztositPartnerMegjelenitettNevet(tabla);
            // A new DataView replaces _jobbTablaView. This change of identity is what makes queued
            // search work for the previous view exit early.
            _jobbTablaView = BeallitTablaRacsForrast(jobbTablaGrid, tabla);
            // A new view starts with no RowFilter, so the supplier-only toggle has to be applied
            // again.
            if (_jobbTablaNev == "partnerek")
                AlkalmazBeszallitoSzurot();
            BeallitJobbTablaHelyiMenut();
            FrissitTermekSzuroPanelt(tabla);
            FrissitTablaTorzsFelvitelGombot();
            FrissitTermekCsoportosMuveletekGombLathatosagat();
            UtemezJobbTablaKeresesElokeszitest();
        }

        /// <summary>
        /// Runs after the grid has regenerated its columns for the new source. This is the first
        /// point where header templates can be set and a search column can be chosen from the real
        /// columns.
        /// </summary>
        private void JobbTablaGrid_AutoGeneratedColumns(object sender, EventArgs e)
        {
            BeallitTablaFejlecSablont((DataGrid)sender);
            UtemezJobbTablaKeresesElokeszitest();
        }

        private void BeallitTablaFejlecSablont(DataGrid racs)
        {
            // FindResource throws if the resource key cannot be resolved.
            var sablon = (DataTemplate)FindResource("TablaKetSorFejlecSablon");
            foreach (DataGridColumn oszlop in racs.Columns)
                oszlop.HeaderTemplate = sablon;
        }

        private void UtemezJobbTablaKeresesElokeszitest()
        {
            // Only "leltar" and "partnerek" support search; every other table skips the
            // preparation.
            if (!JobbTablaKeresheto(_jobbTablaNev))
                return;

            // The view is captured now. The callback, run at Loaded priority after pending layout,
            // does nothing if the table was switched in the meantime or the grid is hidden.
            var nezet = _jobbTablaView;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(nezet, _jobbTablaView) || !jobbTablaGrid.IsVisible)
                    return;

                BiztositJobbTablaKeresesiAlapot();
                // Focus moves to the search box only when no row editor is open; false means the
                // existing text is not selected.
                if (termekTablaSorSzerkeszto?.Szerkeszto == null)
                    FokuszJobbTablaKeresore(false);
            }), DispatcherPriority.Loaded);
        }

        private void BiztositJobbTablaKeresesiAlapot()
        {
            // The default sort is ensured first, so that with no user sort AktivRendezoOszlop
            // returns the "nev" column and it becomes the search column.
            BiztositJobbTablaAlapRendezest();

            var aktivRendezoOszlop = TablaKeresesKezelo.AktivRendezoOszlop(jobbTablaGrid);
            // A search column is picked only when none is set or the remembered one is no longer
            // among the grid's columns, for example after regeneration. torol false keeps the text
            // already typed.
            if (_jobbTablaNev == "leltar" &&
                (_termekTablaKeresesiOszlop == null ||
                 !jobbTablaGrid.Columns.Contains(_termekTablaKeresesiOszlop)))
            {
                BeallitTermekTablaKeresesiOszlopot(aktivRendezoOszlop, torol: false);
            }
            else if (_jobbTablaNev == "partnerek" &&
                     (_partnerTablaKeresesiOszlop == null ||
                      !jobbTablaGrid.Columns.Contains(_partnerTablaKeresesiOszlop)))
            {
                BeallitPartnerTablaKeresesiOszlopotCore(aktivRendezoOszlop, torol: false);
            }
        }

        /// <summary>
        /// Kijelöli a megadott terméket a leltár táblában, majd középre görgeti.
        /// </summary>
        private void KijelolTermeketTablaNezetben(DataRow termek)
        {
            // Does nothing for a null row or while the table viewer panel is hidden.
            if (termek == null || tablaMegjelenitoPanel.Visibility != Visibility.Visible)
                return;

            // Any pending search is stopped so it cannot move the selection away from the product.
            TablaKeresesUtemezo.Megszakit(jobbTablaGrid);
            var leltarFul = jobbTablaFulek.Items.OfType<TabItem>()
                .FirstOrDefault(ful => string.Equals(ful.Tag as string, "leltar", StringComparison.Ordinal));
            // Selecting the "leltar" tab switches the table through the tab's SelectionChanged
            // handler. MutatJobbTablat is called directly only when that tab is already selected,
            // or missing, and another table is showing.
            if (leltarFul != null && !ReferenceEquals(jobbTablaFulek.SelectedItem, leltarFul))
            {
                jobbTablaFulek.SelectedItem = leltarFul;
            }
            else if (!string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal))
            {
                MutatJobbTablat("leltar");
            }

            // Items holds only rows that pass the current filters. If the product is filtered out,
            // the filters are reset and the lookup is repeated once; this happens only for
            // "leltar".
            var jelenlegiNezetSor = jobbTablaGrid.Items.OfType<DataRowView>()
                .FirstOrDefault(nezetSor => ReferenceEquals(nezetSor.Row, termek));
            if (jelenlegiNezetSor == null && string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal))
            {
                AlaphelyzetbeAllitTermekSzuroket();
                AlkalmazTermekTablaSzurest();
                jelenlegiNezetSor = jobbTablaGrid.Items.OfType<DataRowView>()
                    .FirstOrDefault(nezetSor => ReferenceEquals(nezetSor.Row, termek));
            }
            // If the row is still not in the view, for example because it belongs to another
            // table, nothing is selected.
            if (jelenlegiNezetSor == null)
                return;

            jobbTablaGrid.SelectedItem = jelenlegiNezetSor;
            jobbTablaGrid.Focus();
            // The centring scroller is created once, on first use, and reused for later
            // selections.
            if (termekTablaKozepreGorgeto == null)
                termekTablaKozepreGorgeto = new DataGridSorKozepreGorgeto(jobbTablaGrid, true);

            termekTablaKozepreGorgeto.KijelolEsKozepreGorget(jelenlegiNezetSor);
        }

        private void FrissitTermekCsoportosMuveletekGombLathatosagat()
        {
            if (termekCsoportosMuveletekGomb == null)
                return;

            termekCsoportosMuveletekGomb.Visibility = string.Equals(
                    _jobbTablaNev,
                    "leltar",
                    StringComparison.Ordinal)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Csak a nyitott törzstábla gyűjtőfeliratát adja vissza. Ha egy táblához nincs
        /// alkalmazásszintű felvitel-felirat, a gomb ilyenkor sem jelenik meg.
        /// </summary>
        internal static string TablaTorzsFelvitelGombFelirata(string tablaNev)
        {
            // The comparison is ordinal and case-sensitive, so "Leltar" gets "" like any unknown
            // name.
            if (string.Equals(tablaNev, "leltar", StringComparison.Ordinal))
                return "Új termék";
            if (string.Equals(tablaNev, "partnerek", StringComparison.Ordinal))
                return "Új partner";

            return "";
        }

        private void FrissitTablaTorzsFelvitelGombot()
        {
            if (tablaTorzsFelvitelGomb == null)
                return;

            string felirat = TablaTorzsFelvitelGombFelirata(_jobbTablaNev);
            tablaTorzsFelvitelGomb.Content = felirat;
            // An empty label hides the button, so only the two named tables show it.
            tablaTorzsFelvitelGomb.Visibility = string.IsNullOrEmpty(felirat)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void TablaTorzsFelvitelGomb_Click(object sender, RoutedEventArgs e)
        {
            // For any other table the click does nothing.
            if (string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal))
                LetrehozUjTermeket(true, null, null, true, TermekAblakMod.Letrehozas);
            else if (string.Equals(_jobbTablaNev, "partnerek", StringComparison.Ordinal))
                LetrehozUjPartnert();
        }

        private DataTable KeresTabla(string tablaNev)
        {
            // Returns null for a blank name, when no database is loaded, or when the set has no
            // table with that name.
            if (string.IsNullOrWhiteSpace(tablaNev) || _adatbazis == null)
                return null;

            return _adatbazis.Tables.Contains(tablaNev)
                ? _adatbazis.Tables[tablaNev]
                : null;
        }

        private DataView BeallitTablaRacsForrast(DataGrid racs, DataTable tabla)
        {
            if (racs == null)
                return null;

            racs.ItemsSource = null;
            racs.Columns.Clear();
            var nezet = tabla == null ? null : new DataView(tabla);
            racs.ItemsSource = nezet;
            return nezet;
        }

        private void FrissitTermekSzuroPanelt(DataTable tabla)
        {
            // The public entry point always lets the filter step scroll the grid.
            FrissitTermekSzuroPaneltCore(tabla, gorget: true);
        }

        private void FrissitTermekSzuroPaneltCore(DataTable tabla, bool gorget)
        {
            if (termekSzuroPanel == null)
                return;

            // The product filter panel is shown only for "leltar" and the search panel only for
            // "partnerek". For any other table, or a null table, the method stops after setting
            // visibility.
            bool leltarNezet = string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal);
            bool partnerNezet = string.Equals(_jobbTablaNev, "partnerek", StringComparison.Ordinal);
            termekSzuroPanel.Visibility = leltarNezet
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (tablaKeresoPanel != null)
            {
                tablaKeresoPanel.Visibility = partnerNezet
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            if (!leltarNezet || tabla == null)
                return;

            // Categories and the date range are refreshed before filtering, so the filter reads
            // the updated selections.
            FeltoltTermekKategoriaSzurot(tabla);
            FrissitTranzakcioIdoszakSzurot();
            AlkalmazTermekTablaSzurestCore(gorget);
        }

        private void FrissitTranzakcioIdoszakSzurot()
        {
            DataTable[] tranzakcioTablak = KeresTranzakcioTablakat();
            try
            {
                // Any exception is swallowed, and the label then shows "nincs tranzakció" just as
                // for empty tables.
                _legkorabbiTranzakcioIdopont = TermekTranzakcioSzuresKezelo.LegkorabbiTranzakcioIdopont(tranzakcioTablak);
            }
            catch
            {
                _legkorabbiTranzakcioIdopont = null;
            }

            if (legkorabbiTranzakcioText != null)
            {
                // The colons are quoted so they appear as literal characters instead of the
                // culture's time separator.
                legkorabbiTranzakcioText.Text = _legkorabbiTranzakcioIdopont.HasValue
                    ? "Tranzakciók kezdete: " + _legkorabbiTranzakcioIdopont.Value.ToString("yyyy':'MM':'dd HH':'mm")
                    : "Tranzakciók kezdete: nincs tranzakció";
            }

            // The flag stops the DatePicker's selection change from reaching
            // TermekTranzakcioDatum_Valtozott. The finally block clears it even if setting the
            // picker throws.
            _termekSzuroVezerlokFrissulnek = true;
            try
            {
                if (termekTranzakcioIdoszakKezdeteDatePicker != null)
                {
                    DateTime? legkorabbiNap = _legkorabbiTranzakcioIdopont?.Date;
                    // The earliest transaction's day becomes the lower bound only if it is not
                    // later than today; otherwise there is no lower bound, and today is used as
                    // the earliest day that can be chosen.
                    DateTime? kezdoHatar = legkorabbiNap.HasValue && legkorabbiNap.Value <= DateTime.Today
                        ? legkorabbiNap
                        : null;
                    DateTime legkorabbiValaszthato = kezdoHatar ?? DateTime.Today;
                    DateTime? kivalasztott = termekTranzakcioIdoszakKezdeteDatePicker.SelectedDate;
                    // An empty selection, or one outside the range from the earliest day to today,
                    // is replaced by the earliest day. With no transactions at all the fallback is
                    // today. The selection is cleared before the display range changes and set
                    // again after it.
                    if (!kivalasztott.HasValue ||
                        kivalasztott.Value.Date < legkorabbiValaszthato ||
                        kivalasztott.Value.Date > DateTime.Today)
                    {
                        termekTranzakcioIdoszakKezdeteDatePicker.SelectedDate = null;
                        kivalasztott = legkorabbiValaszthato;
                    }

                    termekTranzakcioIdoszakKezdeteDatePicker.DisplayDateStart = kezdoHatar;
                    termekTranzakcioIdoszakKezdeteDatePicker.DisplayDateEnd = DateTime.Today;
                    termekTranzakcioIdoszakKezdeteDatePicker.SelectedDate = kivalasztott;
                }
            }
            finally
            {
                _termekSzuroVezerlokFrissulnek = false;
            }
        }

        private void FeltoltTermekKategoriaSzurot(DataTable tabla)
        {
            if (termekKategoriaSzuroCombo == null)
                return;

            // Index 0 counts as no category chosen; any other selection is remembered by its text
            // so it can be restored after the list is rebuilt.
            string elozoKategoria = termekKategoriaSzuroCombo.SelectedIndex > 0
                ? termekKategoriaSzuroCombo.SelectedItem as string
                : "";
            List<string> kategoriak = TermekTablaSzuresKezelo.KategoriaValasztek(tabla);
            _termekSzuroVezerlokFrissulnek = true;
            try
            {
                termekKategoriaSzuroCombo.ItemsSource = kategoriak;
                // The previous category is found again with a case-insensitive, current-culture
                // match. If it no longer exists, FindIndex gives -1 and the combo falls back to
                // index 0.
                int index = string.IsNullOrWhiteSpace(elozoKategoria)
                    ? 0
                    : kategoriak.FindIndex(ertek =>
                        string.Equals(ertek, elozoKategoria, StringComparison.CurrentCultureIgnoreCase));
                termekKategoriaSzuroCombo.SelectedIndex = index >= 0 ? index : 0;
            }
            finally
            {
                _termekSzuroVezerlokFrissulnek = false;
            }
        }

        private void TermekTablaSzuro_Valtozott(object sender, RoutedEventArgs e)
        {
            // Changes made by code while the filter controls are being refilled are ignored.
            if (_termekSzuroVezerlokFrissulnek)
                return;

            // Typing in the product search box only scrolls to a match; the other filter controls
            // re-filter the rows.
            if (ReferenceEquals(sender, termekTablaKeresesTextBox))
            {
                GorgetJobbTablaKeresesiTalalatra();
                return;
            }

            AlkalmazTermekTablaSzurest();
        }

        private void TablaKeresesTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (ReferenceEquals(sender, tablaKeresesTextBox))
                GorgetJobbTablaKeresesiTalalatra();
        }

        private void CsakBeszallitok_Click(object sender, RoutedEventArgs e)
        {
            if (_jobbTablaNev != "partnerek")
                return;

            // The partner row is closed before the filter changes only if it is open in the right
            // grid.
            if (ReferenceEquals(aktivPartnerRacs, jobbTablaGrid))
                BezarPartnerSort();

            AlkalmazBeszallitoSzurot();
            GorgetJobbTablaKeresesiTalalatra();
        }

        private void AlkalmazBeszallitoSzurot()
        {
            if (_jobbTablaView == null)
                return;

            bool csakBeszallitok = csakBeszallitokKapcsolo?.IsChecked == true;
            // The filter keeps rows whose partner_tipus is 'beszallito'; an empty string removes
            // the filter.
            _jobbTablaView.RowFilter = csakBeszallitok
                ? "[partner_tipus] = 'beszallito'"
                : "";
        }

        private static bool JobbTablaKeresheto(string tablaNev)
        {
            return string.Equals(tablaNev, "leltar", StringComparison.Ordinal) ||
                   string.Equals(tablaNev, "partnerek", StringComparison.Ordinal);
        }

        /// <summary>
        /// Each searchable table has its own search box; every other table gets null.
        /// </summary>
        private TextBox AktivJobbTablaKeresesTextBox()
        {
            if (string.Equals(_jobbTablaNev, "leltar", StringComparison.Ordinal))
                return termekTablaKeresesTextBox;
            if (string.Equals(_jobbTablaNev, "partnerek", StringComparison.Ordinal))
                return tablaKeresesTextBox;

            return null;
        }

        private void GorgetJobbTablaKeresesiTalalatra()
        {
            // Running scrolling and searching stop on every keystroke, even when the current table
            // cannot be searched.
            termekTablaKozepreGorgeto?.Megszakit();
            TablaKeresesUtemezo.Megszakit(jobbTablaGrid);
            if (_jobbTablaView == null || jobbTablaGrid == null || !JobbTablaKeresheto(_jobbTablaNev))
                return;

            TextBox kereso = AktivJobbTablaKeresesTextBox();
            BiztositJobbTablaKeresesiAlapot();
            // The text is trimmed; an empty search stops here, after the sort and search column
            // have been ensured.
            string keresett = kereso?.Text?.Trim() ?? "";
            if (keresett.Length == 0)
                return;

            // The explicitly chosen column for the current table is used first; otherwise the
            // active sort column is used. Its SortMemberPath names the field, and if it is blank
            // there is no search.
            DataGridColumn keresesiOszlop = _jobbTablaNev == "leltar" && _termekTablaKeresesiOszlop != null
                ? _termekTablaKeresesiOszlop
                : _jobbTablaNev == "partnerek" && _partnerTablaKeresesiOszlop != null
                    ? _partnerTablaKeresesiOszlop
                    : TablaKeresesKezelo.AktivRendezoOszlop(jobbTablaGrid);
            string keresesiMezo = keresesiOszlop?.SortMemberPath;
            if (string.IsNullOrWhiteSpace(keresesiMezo))
                return;

            Func<DataRowView, string, string> ertekFeloldo = null;
            // Only the partner column "adoszam_maganszemely" gets a value resolver; every other
            // field is searched with a null resolver.
            if (string.Equals(_jobbTablaNev, "partnerek", StringComparison.Ordinal) &&
                string.Equals(keresesiMezo, "adoszam_maganszemely", StringComparison.Ordinal))
            {
                ertekFeloldo = TablaKeresesKezelo.PartnerMegjelenitettKeresesiErtek;
            }

            DataView nezet = _jobbTablaView;
            // The scheduler is given a factory for the search steps and a predicate that is true
            // only while both the captured view and the search box are still the current ones.
            TablaKeresesUtemezo.Keres(jobbTablaGrid, kereso, nezet,
                () => TablaKeresesKezelo.KezdoTalalatKeresesiLepesek(nezet, keresesiMezo, keresett, ertekFeloldo),
                () => ReferenceEquals(nezet, _jobbTablaView) &&
                      ReferenceEquals(kereso, AktivJobbTablaKeresesTextBox()),
                null);
        }

        private void BiztositJobbTablaAlapRendezest()
        {
            if (_jobbTablaView == null || jobbTablaGrid == null || !JobbTablaKeresheto(_jobbTablaNev))
                return;

            // A sort chosen by the user is left alone. Only when there is no sort and a column
            // bound to "nev" exists (case-insensitive) is an ascending sort on it applied.
            if (TablaKeresesKezelo.AktivRendezoOszlop(jobbTablaGrid) != null)
                return;

            var nevOszlop = jobbTablaGrid.Columns
                .FirstOrDefault(oszlop => string.Equals(oszlop.SortMemberPath, "nev", StringComparison.OrdinalIgnoreCase));
            if (nevOszlop == null)
                return;

            TablaKeresesKezelo.BeallitEgyOszloposRendezest(_jobbTablaView, jobbTablaGrid, nevOszlop,
                TablaKeresesKezelo.EgyszeruSortKifejezes("nev", ListSortDirection.Ascending),
                ListSortDirection.Ascending);
        }

        private void FokuszJobbTablaKeresore(bool teljesKijeloles)
        {
            if (!JobbTablaKeresheto(_jobbTablaNev))
                return;

            TablaKeresesKezelo.FokuszalKeresore(AktivJobbTablaKeresesTextBox(), teljesKijeloles);
        }

        private void JobbTablaGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typing inside the product editor stays in the editor; all other typing on the grid
            // is forwarded to the active search box.
            if (KeresJobbTablaSzulo<TermekAdatSzerkeszto>(e.OriginalSource as DependencyObject) != null)
                return;

            if (!ReferenceEquals(sender, jobbTablaGrid) || !JobbTablaKeresheto(_jobbTablaNev))
                return;

            TablaKeresesKezelo.AtirGepelestKeresobe(AktivJobbTablaKeresesTextBox(), e);
        }

        private void JobbTablaGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on jobbTablaGrid while "leltar" or "partnerek" is shown, and not inside
            // the product editor, are considered.
            if (!ReferenceEquals(sender, jobbTablaGrid) ||
                (_jobbTablaNev != "leltar" && _jobbTablaNev != "partnerek") ||
                KeresJobbTablaSzulo<TermekAdatSzerkeszto>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }

            var cella = KeresJobbTablaSzulo<DataGridCell>(e.OriginalSource as DependencyObject);
            // The cell must not be editing and its nearest DataGrid must be this grid, so a cell
            // in a nested grid does not count. The event is not marked handled, so the click still
            // selects as usual.
            if (cella == null || cella.IsEditing ||
                !ReferenceEquals(KeresJobbTablaSzulo<DataGrid>(cella), jobbTablaGrid))
            {
                return;
            }

            // A direct click on a cell stops the pending centring and search so they do not
            // override the user's choice.
            termekTablaKozepreGorgeto?.Megszakit();
            TablaKeresesUtemezo.Megszakit(jobbTablaGrid);
        }

        private void BeallitPartnerTablaKeresesiOszlopot(DataGridColumn oszlop)
        {
            // Choosing the column directly also clears the search text; the automatic choice keeps
            // it.
            BeallitPartnerTablaKeresesiOszlopotCore(oszlop, torol: true);
        }

        private void BeallitPartnerTablaKeresesiOszlopotCore(DataGridColumn oszlop, bool torol)
        {
            // A partner column is accepted only if TablaKeresesKezelo reports its field as
            // searchable in the current view. The product variant below only requires the field to
            // exist in the table.
            if (oszlop == null || !TablaKeresesKezelo.KereshetoOszlop(_jobbTablaView, oszlop.SortMemberPath))
                return;

            _partnerTablaKeresesiOszlop = oszlop;
            // A null header turns into an empty string, which gives "Keresés – :".
            partnerTablaKeresesCimke.Text = "Keresés – " + Convert.ToString(oszlop.Header) + ":";
            if (torol)
                tablaKeresesTextBox.Clear();
        }

        private void BeallitTermekTablaKeresesiOszlopot(DataGridColumn oszlop, bool torol)
        {
            if (oszlop == null || _jobbTablaView?.Table.Columns.Contains(oszlop.SortMemberPath) != true)
                return;

            _termekTablaKeresesiOszlop = oszlop;
            termekTablaKeresesCimke.Text = "Keresés – " + Convert.ToString(oszlop.Header) + ":";
            if (torol)
                termekTablaKeresesTextBox.Clear();
        }

        private void TermekTranzakcioDatum_Valtozott(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the date changes made by FrissitTranzakcioIdoszakSzurot while the flag is
            // set.
            if (_termekSzuroVezerlokFrissulnek)
                return;

            AlkalmazTermekTablaSzurest();
        }

        private void TermekTablaSzuresTorlese_Click(object sender, RoutedEventArgs e)
        {
            // The filters are reset, the rows are filtered again, and focus returns to the product
            // search box.
            AlaphelyzetbeAllitTermekSzuroket();
            AlkalmazTermekTablaSzurest();
            termekTablaKeresesTextBox?.Focus();
        }
    }
}
