/*
 * Builds the editor for one receiving worksheet as a root grid: a header card, the item area and
 * the action buttons. The header card holds the supplier, the two dates, the invoice number, the
 * extra-cost fields and the invoice fields. The item area is either a plain item grid or, when an
 * Excel import state exists, the Excel import section. The worksheet's closed flag switches the
 * layout between normal editing and correcting a closed receipt, and changes which buttons show.
 * Each event handler is a method of one BevetelezesMunkalapNezet object, which receives the
 * controls and refresh delegates built here, and all data-source subscriptions are removed when
 * the button panel unloads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using DatePicker = System.Windows.Controls.DatePicker;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        /// <summary>
        /// Reads the receiving data and its closed flag from the worksheet and returns the filled
        /// root grid. When the data is closed, it builds the correction layout; when the data
        /// carries an Excel import state, it builds the Excel item section.
        /// </summary>
        private Grid LetrehozBevetelezesMunkalapot(MunkalapAllapot munkalap)
        {
            var gyoker = LetrehozMunkalapSzerkesztoGyoker();
            var bevetelezesiAdatok = munkalap.BevetelezesiAdatok;
            var lezartJavitas = bevetelezesiAdatok.Lezart;
            var excelImportAllapot = bevetelezesiAdatok.ExcelImportAllapot;
            // The view object starts with only the core state; the tuple assignments further down
            // give it the controls and delegates, and the first refresh call runs only after that.
            var nezet = new BevetelezesMunkalapNezet { kezelo = this, munkalap = munkalap, bevetelezesiAdatok = bevetelezesiAdatok, lezartJavitas = lezartJavitas, excelImportAllapot = excelImportAllapot, gyoker = gyoker };
            var tetelHozzaadasa = LetrehozMuveletGomb("Termék hozzáadása");
            var felretesz = LetrehozMuveletGomb("Félretesz");
            var excelImportGomb = LetrehozMuveletGomb("Excelből importálás…");
            // Adding single items is only offered when there is no Excel import state.
            tetelHozzaadasa.Visibility = excelImportAllapot == null ? Visibility.Visible : Visibility.Collapsed;
            var fejlecAllapot = new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            // These delegates start as null because closures created earlier (the cost-field
            // callback, the invoice-field callback) read them later, at call time, after they are
            // assigned.
            Action frissitFejlecAllapot = null;
            var folytatasGomb = LetrehozMuveletGomb("Folytatom a megkezdettet");
            folytatasGomb.Visibility = Visibility.Collapsed;
            folytatasGomb.HorizontalAlignment = HorizontalAlignment.Left;
            folytatasGomb.Margin = new Thickness(0, 8, 0, 0);
            folytatasGomb.Click += nezet.FolytatasKattintas;
            Action frissitJavitasGomb = null;
            Action frissitVegosszegAllapot = null;
            var fejlecErvenyes = false;
            var fejlecTiltasUzenet = "";
            Action frissitExcelImportGombAllapot = nezet.ExcelImportGombFrissitese;
            // The card is the floating frame for the whole header; its content grid goes into it
            // further down.
            var kartya = LetrehozLebegoMunkalapKartyat(munkalap, new Thickness(18, 14, 18, 16));
            var tartalom = new Grid();
            // The header grid has two rows (title row, form row) and three columns: the title
            // stretches in column 0 and the status text sits in the auto-width column 2.
            tartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tartalom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tartalom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tartalom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // In the correction layout the title has zero bottom spacing and a different caption,
            // so the form sits closer to it.
            var munkalapCim = LetrehozOldalCim(
                lezartJavitas ? "BEVÉTELEZÉS JAVÍTÁSA" : "BEVÉTELEZÉS",
                lezartJavitas ? 0 : 14);
            munkalapCim.VerticalAlignment = VerticalAlignment.Center;
            tartalom.Children.Add(munkalapCim);
            // This bar only exists in the correction layout; it is handed to the bottom check bar
            // and later receives the save, discard and void buttons.
            var javitasiSav = lezartJavitas ? new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right } : null;
            var munkalapAllapot = new TextBlock
            {
                Text = lezartJavitas ? "LEZÁRT" : "NYITOTT",
                Margin = new Thickness(12, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(munkalapAllapot, 2);
            tartalom.Children.Add(munkalapAllapot);
            // Eight columns hold four label/control pairs: the supplier at columns 0–1, the
            // arrival date at 2–3, the invoice date at 4–5 and the invoice number at 6–7. The
            // controls have minimum widths of 220, 135 and 135, and the number field a fixed 180.
            var urlapSor = new Grid
            {
                Margin = lezartJavitas
                    ? new Thickness(0, 4, 0, 0)
                    : new Thickness(0, 30, 0, 0)
            };
            urlapSor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            urlapSor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 220 });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 135 });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 135 });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            urlapSor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            var forrasFelirat = LetrehozUrlapFelirat("Beszállító:");
            Grid.SetColumn(forrasFelirat, 0);
            urlapSor.Children.Add(forrasFelirat);
            // The supplier cell is a nested grid so the selector can stretch beside the
            // fixed-width new-supplier button.
            var forrasSor = new Grid { Margin = new Thickness(8, 0, 20, 0) };
            forrasSor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            forrasSor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Starts on the entry found for the stored supplier id; the Tag strings on these
            // fields give each field a fixed key.
            var forrasValaszto = new ComboBox
            {
                MinHeight = 30,
                ItemsSource = beveteliForrasok,
                SelectedItem = KeresBeveteliForrast(bevetelezesiAdatok.BeszallitoId),
                IsEditable = false,
                Tag = "Bevetelezes.Beszallito"
            };
            // Typing into the closed combo box matches items by their KeresesiNev property rather
            // than by the displayed text.
            TextSearch.SetTextPath(forrasValaszto, nameof(BeveteliForrasValasztekElem.KeresesiNev));
            BeszallitoValasztoKereses.Csatol<BeveteliForrasValasztekElem>(forrasValaszto,
                f => f.Nev,
                f => f.MegjelenitettNev);
            // The item template binds MegjelenitettNev with wrapping, so long supplier names break
            // onto several lines inside the drop-down.
            var megjelenitettNevSablon = new FrameworkElementFactory(typeof(TextBlock));
            megjelenitettNevSablon.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(BeveteliForrasValasztekElem.MegjelenitettNev)));
            megjelenitettNevSablon.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            forrasValaszto.ItemTemplate = new DataTemplate { VisualTree = megjelenitettNevSablon };
            // Size changes of the root and of the supplier label are routed to the view object
            // alongside the selection handler.
            gyoker.SizeChanged += nezet.GyokerMeretValtozott;
            forrasFelirat.SizeChanged += nezet.FeliratMeretValtozott;
            forrasValaszto.SelectionChanged += nezet.ForrasValtozott;
            Grid.SetColumn(forrasValaszto, 0);
            forrasSor.Children.Add(forrasValaszto);
            var ujBeszallitoGomb = new Button
            {
                BorderThickness = new Thickness(1),
                Width = 34,
                MinHeight = 30,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "Új beszállító felvétele",
                VerticalAlignment = VerticalAlignment.Center
            };
            ujBeszallitoGomb.SetResourceReference(Button.TemplateProperty, "BevetelezesBeszallitoHozzaadasSablon");
            ujBeszallitoGomb.SetResourceReference(Button.BackgroundProperty, "BevetelezesBeszallitoHozzaadasHatterEcset");
            AutomationProperties.SetName(ujBeszallitoGomb, "Új beszállító felvétele");
            ujBeszallitoGomb.Click += nezet.UjBeszallitoKattintas;
            Grid.SetColumn(ujBeszallitoGomb, 1);
            forrasSor.Children.Add(ujBeszallitoGomb);
            Grid.SetColumn(forrasSor, 1);
            urlapSor.Children.Add(forrasSor);
            var beerkezesFelirat = LetrehozUrlapFelirat("Áru beérkezése:");
            Grid.SetColumn(beerkezesFelirat, 2);
            urlapSor.Children.Add(beerkezesFelirat);
            // Both date pickers start from the stored dates and use the short date format; changes
            // go to separate view handlers.
            var beerkezesValaszto = new DatePicker
            {
                Tag = "Bevetelezes.AruBeerkezese",
                MinHeight = 30,
                SelectedDate = bevetelezesiAdatok.AruBeerkezese,
                Margin = new Thickness(8, 0, 20, 0),
                SelectedDateFormat = DatePickerFormat.Short
            };
            beerkezesValaszto.SelectedDateChanged += nezet.BeerkezesValtozott;
            Grid.SetColumn(beerkezesValaszto, 3);
            urlapSor.Children.Add(beerkezesValaszto);
            var kelteFelirat = LetrehozUrlapFelirat("Számla kelte:");
            Grid.SetColumn(kelteFelirat, 4);
            urlapSor.Children.Add(kelteFelirat);
            var kelteValaszto = new DatePicker
            {
                Tag = "Bevetelezes.SzamlaKelte",
                MinHeight = 30,
                SelectedDate = bevetelezesiAdatok.SzamlaKelte,
                Margin = new Thickness(8, 0, 20, 0),
                SelectedDateFormat = DatePickerFormat.Short
            };
            kelteValaszto.SelectedDateChanged += nezet.KelteValtozott;
            Grid.SetColumn(kelteValaszto, 5);
            urlapSor.Children.Add(kelteValaszto);
            var szamFelirat = LetrehozUrlapFelirat("Számlaszám:");
            Grid.SetColumn(szamFelirat, 6);
            urlapSor.Children.Add(szamFelirat);
            var szamMezo = new TextBox
            {
                Tag = "Bevetelezes.Szamlaszam",
                MinHeight = 30,
                Text = bevetelezesiAdatok.Szamlaszam,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            szamMezo.TextChanged += nezet.SzamlaszamValtozott;
            Grid.SetColumn(szamMezo, 7);
            urlapSor.Children.Add(szamMezo);
            // The cost fields can report changes before the header refresh delegate exists, hence
            // the null-conditional call.
            var koltsegMezok = LetrehozBevetelezesJarulekosKoltsegMezoket(
                bevetelezesiAdatok,
                () => frissitFejlecAllapot?.Invoke());
            if (lezartJavitas)
            {
                koltsegMezok.Margin = new Thickness(0, 6, 0, 0);
            }
            // The cost fields take row 1 across all eight columns, under the label/control pairs.
            Grid.SetRow(koltsegMezok, 1);
            Grid.SetColumnSpan(koltsegMezok, 8);
            urlapSor.Children.Add(koltsegMezok);
            // Two more auto rows are appended: row 2 for the header status text and row 3 for the
            // hidden continue button.
            urlapSor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(fejlecAllapot, 2);
            Grid.SetColumnSpan(fejlecAllapot, 8);
            urlapSor.Children.Add(fejlecAllapot);
            urlapSor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(folytatasGomb, 3);
            Grid.SetColumnSpan(folytatasGomb, 8);
            urlapSor.Children.Add(folytatasGomb);
            // Assigned through the out parameter of the next call; the change callback reads it,
            // and the correction-button and header delegates, at call time, so they must all be
            // set before the invoice fields report a change.
            Action frissitSzamlaEllenorzest = null;
            var szamlaMezok = LetrehozBevetelezesSzamlaMezoket(
                bevetelezesiAdatok,
                () =>
                {
                    frissitSzamlaEllenorzest();
                    frissitJavitasGomb();
                    frissitFejlecAllapot();
                },
                out frissitSzamlaEllenorzest,
                out TextBlock fadAllapot,
                out var osszegUgyanaz);
            // Only now can the header refresh be bound; the cost-field callback starts calling it
            // from this point.
            frissitFejlecAllapot = nezet.FejlecAllapotFrissitese;
            Grid.SetRow(urlapSor, 1);
            Grid.SetColumnSpan(urlapSor, 3);
            // In the normal layout the fixed eight-column form is broken up. The title and each
            // label/control pair move into one wrap panel, so they flow onto new lines when the
            // card is narrow.
            if (!lezartJavitas)
            {
                var fejlecMuvelet = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                // An element can only have one parent in WPF, so the title is taken out of the
                // header grid before it goes into the wrap panel.
                tartalom.Children.Remove(munkalapCim);
                munkalapCim.Margin = new Thickness(0, 0, 20, 4);
                fejlecMuvelet.Children.Add(munkalapCim);
                var urlapElemek = new (FrameworkElement, FrameworkElement, double)[]
                {
                    (forrasFelirat, forrasSor, 220d),
                    (beerkezesFelirat, beerkezesValaszto, 135d),
                    (kelteFelirat, kelteValaszto, 135d),
                    (szamFelirat, szamMezo, 180d)
                };
                // Each pair is taken out of the form grid and put into its own two-column block.
                // The date pickers and the supplier cell size to content with their minimum width,
                // while the number field is fixed; for example the invoice number gets exactly
                // 180.
                foreach (var (felirat, kontroli, minSzelesseg) in urlapElemek)
                {
                    urlapSor.Children.Remove(felirat);
                    urlapSor.Children.Remove(kontroli);
                    var blokk = new Grid
                    {
                        Margin = new Thickness(0, 0, 0, 4),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    blokk.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    blokk.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = kontroli is DatePicker || kontroli == forrasSor ? GridLength.Auto : new GridLength(minSzelesseg),
                        MinWidth = minSzelesseg
                    });
                    Grid.SetColumn(felirat, 0);
                    Grid.SetColumn(kontroli, 1);
                    blokk.Children.Add(felirat);
                    blokk.Children.Add(kontroli);
                    fejlecMuvelet.Children.Add(blokk);
                }
                // The wrap panel takes the freed header row 0; the form grid keeps only its cost,
                // status and continue rows.
                tartalom.Children.Add(fejlecMuvelet);
                urlapSor.Margin = new Thickness(0);
                // With the columns cleared the form grid has a single implicit column, so the
                // spans of 8 set earlier are cut back to 1.
                urlapSor.ColumnDefinitions.Clear();
                Grid.SetColumnSpan(koltsegMezok, 1);
                Grid.SetColumnSpan(fejlecAllapot, 1);
                Grid.SetColumnSpan(folytatasGomb, 1);
            }
            tartalom.Children.Add(urlapSor);
            //az oldal fenti részénél maradunk, és a többit egy külön Grid-be tesszük

            kartya.Child = tartalom;
            // The header card is row 0 of the root; the item area goes to row 2 and, in the normal
            // layout, the buttons to row 3.
            Grid.SetRow(kartya, 0);
            gyoker.Children.Add(kartya);

            var tetelTabla = bevetelezesiAdatok.TetelTabla;
            DataGrid tetelRacs;
            FrameworkElement tetelResz;
            // Without an Excel import the item area is just the data grid. Otherwise the Excel
            // section is built and hands back its own grid through the out parameter, so the code
            // below always has a grid to configure.
            if (excelImportAllapot == null)
            {
                tetelRacs = LetrehozBevetelezesTetelRacs(munkalap);
                tetelResz = tetelRacs;
            }
            else
            {
                tetelResz = LetrehozExcelBevetelezesReszt(munkalap, excelImportAllapot, gyoker, out tetelRacs);
            }
            // The active grid is also stored on the control itself.
            aktivBevetelezesRacs = tetelRacs;
            // While the Excel column mapping is open, no row-detail editor is attached.
            if (excelImportAllapot == null || !excelImportAllapot.MappingNyitva)
            {
                BeallitBevetelezesSorReszletSzerkesztest(munkalap, tetelRacs);
            }
            // For a closed correction without Excel, automatic column sizing is turned off. The
            // grid is stretched to its container and its first column is made star-sized, so that
            // column takes the spare width.
            if (lezartJavitas && excelImportAllapot == null)
            {
                DataGridAutomatikusOszlopSzelesseg.SetAktiv(tetelRacs, false);
                tetelRacs.ClearValue(FrameworkElement.WidthProperty);
                tetelRacs.HorizontalAlignment = HorizontalAlignment.Stretch;
                tetelRacs.VerticalAlignment = VerticalAlignment.Stretch;
                if (tetelRacs.Columns.Count > 0)
                {
                    tetelRacs.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                }
            }
            // Row 0 (star) holds the items and row 1 (auto) the summary; in the correction layout
            // row 1 instead gets the summary-plus-buttons grid.
            var tetelSzerkesztes = new Grid();
            tetelSzerkesztes.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            tetelSzerkesztes.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tetelSzerkesztes.Children.Add(tetelResz);
            // The two summary builders are cast to Border below, so both must return a Border or
            // the cast throws.
            var bevetelezesOsszesitoSav = excelImportAllapot == null
                ? LetrehozBevetelezesOsszesitest(bevetelezesiAdatok)
                : LetrehozExcelBevetelezesOsszesitest(bevetelezesiAdatok);
            BeallitBevetelezesOsszesitoIgazitast(tetelRacs, (Border)bevetelezesOsszesitoSav);
            BekotBevetelezesSzamitottVegosszegeket(szamlaMezok, (Border)bevetelezesOsszesitoSav);
            // In the correction layout the summary stretches; otherwise it is left-aligned and its
            // width is bound to the grid's actual width.
            var osszesitoSorTarto = new Grid { HorizontalAlignment = lezartJavitas ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
            osszesitoSorTarto.Children.Add(LetrehozBevetelezesEllenorzoAlsoSavot(szamlaMezok, bevetelezesOsszesitoSav, gyoker, osszegUgyanaz, javitasiSav));
            if (!lezartJavitas)
            {
                osszesitoSorTarto.SetBinding(WidthProperty, new System.Windows.Data.Binding(nameof(DataGrid.ActualWidth))
                {
                    Source = tetelRacs
                });
                Grid.SetRow(osszesitoSorTarto, 1);
                tetelSzerkesztes.Children.Add(osszesitoSorTarto);
            }
            Grid.SetRow(tetelSzerkesztes, 2);
            gyoker.Children.Add(tetelSzerkesztes);

            // The right-top obstacle size is zero, so the panel reserves no corner space and only
            // lays out its children with 6 vertical spacing.
            var gombTarto = new JobbFelsoAkadalytKeruloPanel
            {
                JobbFelsoAkadalySzelesseg = 0,
                JobbFelsoAkadalyMagassag = 0,
                FuggolegesElemKoz = 6,
                Margin = lezartJavitas
                    ? new Thickness(0, 8, 16, 0)
                    : new Thickness(0, EladasMuveletGombKoz, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = lezartJavitas ? VerticalAlignment.Center : VerticalAlignment.Top
            };
            tetelHozzaadasa.Click += nezet.TetelHozzaadasaKattintas;
            var kijeloltTetelModositasa = LetrehozMuveletGomb("Kijelölt tétel módosítása");
            // Editing a selected item is hidden only while the Excel mapping is open.
            kijeloltTetelModositasa.Visibility = excelImportAllapot == null || !excelImportAllapot.MappingNyitva
                ? Visibility.Visible
                : Visibility.Collapsed;
            kijeloltTetelModositasa.ToolTip = "A szerkesztő a kijelölt sor alatt nyílik meg.";
            kijeloltTetelModositasa.Click += nezet.TetelModositasaKattintas;
            var kijeloltTetelTorlese = LetrehozMuveletGomb("Kijelölt tétel törlése");
            // Deleting a single item is offered only for an open receipt without an Excel import.
            kijeloltTetelTorlese.Visibility = lezartJavitas || excelImportAllapot != null
                ? Visibility.Collapsed
                : Visibility.Visible;
            // The delete and set-aside buttons carry the adorner's edit-preserving click flag; the
            // return button uses the accepting flag and the discard-changes button the rejecting
            // one.
            SorSzerkesztoAdorner.SetSzerkesztestMegorzoKattintas(kijeloltTetelTorlese, true);
            kijeloltTetelTorlese.Click += nezet.TetelTorleseKattintas;
            // For the plain grid the modify button follows the selection, and it is also refreshed
            // once now so its initial state matches the current selection.
            if (excelImportAllapot == null)
            {
                tetelRacs.SelectionChanged += (_, _) => FrissitKijeloltTetelModositasGombAllapotot(
                                                           kijeloltTetelModositasa,
                                                           tetelRacs,
                                                           false);
                FrissitKijeloltTetelModositasGombAllapotot(kijeloltTetelModositasa, tetelRacs, false);
            }
            excelImportGomb.Click += nezet.ExcelImportKattintas;
            // The caption follows the mode. Excel with the mapping open gives "Oszlopegyeztetés
            // kész", Excel otherwise "Véglegesít", a closed correction "Javítás mentése", and a
            // normal receipt "Véglegesít".
            var bezar = LetrehozMuveletGomb(excelImportAllapot != null
                ? excelImportAllapot.MappingNyitva ? "Oszlopegyeztetés kész" : "Véglegesít"
                : lezartJavitas ? "Javítás mentése" : "Véglegesít");
            // The tooltip stays visible while this button is disabled.
            ToolTipService.SetShowOnDisabled(bezar, true);
            bezar.Click += nezet.BezarKattintas;
            var excelImportElvetes = LetrehozMuveletGomb("Exceles tételek elvetése");
            excelImportElvetes.Style = UiStilusEroforrasKezelo.Kotelezo("UiVeszelyesGombSzinStilus");
            excelImportElvetes.Visibility = excelImportAllapot != null ? Visibility.Visible : Visibility.Collapsed;
            excelImportElvetes.Click += nezet.ExcelTetelekElveteseKattintas;
            felretesz.Visibility = lezartJavitas ? Visibility.Collapsed : Visibility.Visible;
            SorSzerkesztoAdorner.SetSzerkesztestMegorzoKattintas(felretesz, true);
            felretesz.Click += nezet.FelretetelKattintas;
            // A receipt that already has an id offers deletion; an unsaved one only offers
            // discarding.
            var bevetelezesTorlese = LetrehozMuveletGomb(bevetelezesiAdatok.BevetelezesId.HasValue ? "Bevételezés törlése" : "Elvetés");
            bevetelezesTorlese.Style = UiStilusEroforrasKezelo.Kotelezo("UiVeszelyesGombSzinStilus");
            bevetelezesTorlese.Visibility = lezartJavitas ? Visibility.Collapsed : Visibility.Visible;
            bevetelezesTorlese.Margin = new Thickness(EladasMuveletGombKoz, 0, 0, 0);
            // The delete, void and return buttons are marked right-aligned within the button
            // panel.
            JobbFelsoAkadalytKeruloPanel.SetJobbraIgazitott(bevetelezesTorlese, true);
            bevetelezesTorlese.Click += nezet.ElvetesKattintas;
            var bevetelezesErvenytelenites = LetrehozMuveletGomb("Bevételezés érvénytelenítése");
            bevetelezesErvenytelenites.Style = UiStilusEroforrasKezelo.Kotelezo("UiVeszelyesGombSzinStilus");
            bevetelezesErvenytelenites.Visibility = lezartJavitas ? Visibility.Visible : Visibility.Collapsed;
            bevetelezesErvenytelenites.Margin = new Thickness(EladasMuveletGombKoz, 0, 0, 0);
            JobbFelsoAkadalytKeruloPanel.SetJobbraIgazitott(bevetelezesErvenytelenites, true);
            bevetelezesErvenytelenites.Click += nezet.SztornoKattintas;
            // A return button exists only for an open receipt whose worksheet has a return target,
            // and its caption comes from that target.
            Button visszateresGomb = null;
            var visszateresiCel = munkalap.VisszateresiCel;
            if (!lezartJavitas && visszateresiCel != null)
            {
                visszateresGomb = LetrehozMuveletGomb(visszateresiCel.GombFelirat);
                SorSzerkesztoAdorner.SetSzerkesztestElfogadoKattintas(visszateresGomb, true);
                visszateresGomb.Margin = new Thickness(EladasMuveletGombKoz, 0, 0, 0);
                JobbFelsoAkadalytKeruloPanel.SetJobbraIgazitott(visszateresGomb, true);
                visszateresGomb.Click += nezet.VisszaKattintas;
            }
            // The first three buttons get a right margin of the shared button spacing.
            tetelHozzaadasa.Margin = new Thickness(0, 0, EladasMuveletGombKoz, 0);
            kijeloltTetelModositasa.Margin = new Thickness(0, 0, EladasMuveletGombKoz, 0);
            kijeloltTetelTorlese.Margin = new Thickness(0, 0, EladasMuveletGombKoz, 0);
            gombTarto.Children.Add(tetelHozzaadasa);
            gombTarto.Children.Add(kijeloltTetelModositasa);
            gombTarto.Children.Add(kijeloltTetelTorlese);
            gombTarto.Children.Add(excelImportGomb);
            gombTarto.Children.Add(excelImportElvetes);
            Button valtozasokElvetese = null;
            // In the correction layout the save, discard and void buttons go into the correction
            // bar rather than the button panel, and the discard-changes button only exists here.
            if (lezartJavitas)
            {
                valtozasokElvetese = LetrehozMuveletGomb("Változások elvetése");
                SorSzerkesztoAdorner.SetSzerkesztestElvetoKattintas(valtozasokElvetese, true);
                valtozasokElvetese.Click += nezet.ValtozasokElveteseKattintas;
                HozzaadJavitasiAlsoGombot(javitasiSav, bezar);
                HozzaadJavitasiAlsoGombot(javitasiSav, valtozasokElvetese);
                HozzaadJavitasiAlsoGombot(javitasiSav, bevetelezesErvenytelenites);
            }
            else
            {
                gombTarto.Children.Add(bezar);
                gombTarto.Children.Add(felretesz);
                // Only in Excel mode does an autosave status text sit between the action buttons
                // and the delete button, tied to its own loaded and unloaded handlers.
                if (excelImportAllapot != null)
                {
                    var mentesAllapot = new TextBlock
                    {
                        Tag = "ExcelAutomatikusMentesAllapot",
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 480,
                        Margin = new Thickness(EladasMuveletGombKoz, 0, EladasMuveletGombKoz, 0)
                    };
                    var mentesKijelzo = new MentesAllapotKijelzo { mentesAllapot = mentesAllapot, nezet = nezet };
                    mentesAllapot.Loaded += mentesKijelzo.Betoltve;
                    mentesAllapot.Unloaded += mentesKijelzo.Kirakva;
                    gombTarto.Children.Add(mentesAllapot);
                }
                gombTarto.Children.Add(bevetelezesTorlese);
                gombTarto.Children.Add(bevetelezesErvenytelenites);
                if (visszateresGomb != null)
                {
                    gombTarto.Children.Add(visszateresGomb);
                }
            }
            // The refresh delegates are bound to view methods only now, so the closures created
            // earlier pick them up when they run.
            Action frissitMuveletGombAllapot = nezet.FrissitMuveletGombokat;
            frissitJavitasGomb = nezet.FrissitJavitasGombot;
            frissitVegosszegAllapot = nezet.FrissitOsszesGombot;
            // Also stored on the control so that other members can refresh the correction button.
            frissitBevetelezesJavitasGomb = frissitJavitasGomb;
            DataRowChangeEventHandler tetelValtozas = nezet.TetelSorValtozott;
            // Any change or deletion in the item table triggers the view's item handler.
            tetelTabla.RowChanged += tetelValtozas;
            tetelTabla.RowDeleted += tetelValtozas;
            // The master table watched for changes is the Excel database's "leltar" table when
            // there is one, otherwise the control's product table; it may be null, and then it is
            // not watched.
            var fadTorzs = excelImportAllapot?.Adatbazis?.Tables["leltar"] ?? termekTabla;
            DataRowChangeEventHandler torzsValtozas = nezet.TorzsSorValtozott;
            if (fadTorzs != null) fadTorzs.RowChanged += torzsValtozas;
            // Invoice-total changes refresh all buttons, while extra-cost changes refresh only the
            // correction button.
            EventHandler vegosszegValtozas = (_, _) => frissitVegosszegAllapot();
            EventHandler koltsegValtozas = (_, _) => frissitJavitasGomb();
            bevetelezesiAdatok.SzamlaVegosszegekValtoztak += vegosszegValtozas;
            bevetelezesiAdatok.JarulekosKoltsegekValtoztak += koltsegValtozas;
            // Remembers which Excel rows got the property handler, so they can be unsubscribed
            // even after rows leave the collection.
            var fadFigyeltSorok = new HashSet<ExcelBevetelezesSorModel>();
            PropertyChangedEventHandler excelFadValtozas = (_, _) => frissitVegosszegAllapot();
            // Resyncs by first detaching from every remembered row and then attaching to each
            // current row. This way a row present before and after a collection change ends up
            // with exactly one subscription.
            Action szinkronizalFadFigyelest = () =>
            {
                foreach (var sor in fadFigyeltSorok.ToList())
                {
                    sor.PropertyChanged -= excelFadValtozas;
                }
                fadFigyeltSorok.Clear();
                // Without an Excel import nothing is tracked, so the set stays empty.
                if (excelImportAllapot == null)
                {
                    return;
                }
                foreach (var sor in excelImportAllapot.Sorok)
                {
                    fadFigyeltSorok.Add(sor);
                    sor.PropertyChanged += excelFadValtozas;
                }
            };
            // Adding or removing Excel rows resyncs the per-row subscriptions and then recomputes
            // the totals.
            NotifyCollectionChangedEventHandler excelSorokValtozas = (_, _) =>
            {
                szinkronizalFadFigyelest();
                frissitVegosszegAllapot();
            };
            if (excelImportAllapot != null)
            {
                szinkronizalFadFigyelest();
                excelImportAllapot.Sorok.CollectionChanged += excelSorokValtozas;
                // The end of identification also refreshes the totals, using the same handler as
                // the invoice totals.
                excelImportAllapot.AzonositasBefejezodott += vegosszegValtozas;
            }
            // The button panel's unload detaches every subscription made above, so the data
            // objects stop calling into this view.
            gombTarto.Unloaded += (_, _) =>
            {
                tetelTabla.RowChanged -= tetelValtozas;
                tetelTabla.RowDeleted -= tetelValtozas;
                if (fadTorzs != null) fadTorzs.RowChanged -= torzsValtozas;
                bevetelezesiAdatok.SzamlaVegosszegekValtoztak -= vegosszegValtozas;
                bevetelezesiAdatok.JarulekosKoltsegekValtoztak -= koltsegValtozas;
                foreach (var sor in fadFigyeltSorok.ToList()) sor.PropertyChanged -= excelFadValtozas;
                if (excelImportAllapot != null)
                {
                    excelImportAllapot.Sorok.CollectionChanged -= excelSorokValtozas;
                    excelImportAllapot.AzonositasBefejezodott -= vegosszegValtozas;
                }
            };
            (nezet.tetelRacs, nezet.tetelTabla, nezet.fadTorzs, nezet.bezar, nezet.felretesz, nezet.folytatasGomb, nezet.tetelHozzaadasa) = (tetelRacs, tetelTabla, fadTorzs, bezar, felretesz, folytatasGomb, tetelHozzaadasa);
            (nezet.kijeloltTetelModositasa, nezet.kijeloltTetelTorlese, nezet.valtozasokElvetese, nezet.excelImportGomb, nezet.fejlecAllapot, nezet.fadAllapot) = (kijeloltTetelModositasa, kijeloltTetelTorlese, valtozasokElvetese, excelImportGomb, fejlecAllapot, fadAllapot);
            (nezet.forrasSor, nezet.forrasFelirat, nezet.forrasValaszto, nezet.beerkezesValaszto, nezet.kelteValaszto, nezet.szamMezo, nezet.visszateresiCel) = (forrasSor, forrasFelirat, forrasValaszto, beerkezesValaszto, kelteValaszto, szamMezo, visszateresiCel);
            (nezet.frissitFejlecAllapot, nezet.frissitJavitasGomb, nezet.frissitMuveletGombAllapot, nezet.frissitVegosszegAllapot, nezet.frissitSzamlaEllenorzest, nezet.frissitExcelImportGombAllapot) = (frissitFejlecAllapot, frissitJavitasGomb, frissitMuveletGombAllapot, frissitVegosszegAllapot, frissitSzamlaEllenorzest, frissitExcelImportGombAllapot);
            (nezet.fadFigyeltSorok, nezet.excelFadValtozas, nezet.szinkronizalFadFigyelest, nezet.excelSorokValtozas, nezet.tetelValtozas, nezet.torzsValtozas, nezet.koltsegValtozas, nezet.vegosszegValtozas) = (fadFigyeltSorok, excelFadValtozas, szinkronizalFadFigyelest, excelSorokValtozas, tetelValtozas, torzsValtozas, koltsegValtozas, vegosszegValtozas);
            // Runs after all tuple assignments, because the view's button logic reads the controls
            // and delegates just handed to it.
            frissitMuveletGombAllapot();
            // In the correction layout the summary sits above the button panel in row 1 of the
            // item area; otherwise the panel goes into row 3 of the root.
            if (lezartJavitas)
            {
                var lezartJavitasTartalom = new Grid();
                lezartJavitasTartalom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                lezartJavitasTartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                lezartJavitasTartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(gombTarto, 1);
                Grid.SetRow(osszesitoSorTarto, 0);
                lezartJavitasTartalom.Children.Add(gombTarto);
                lezartJavitasTartalom.Children.Add(osszesitoSorTarto);
                Grid.SetRow(lezartJavitasTartalom, 1);
                tetelSzerkesztes.Children.Add(lezartJavitasTartalom);
            }
            else
            {
                Grid.SetRow(gombTarto, 3);
                gyoker.Children.Add(gombTarto);
            }
            // The header status is refreshed last, once every control and delegate it may read is
            // in place.
            frissitFejlecAllapot();
            return gyoker;
        }
    }
}
