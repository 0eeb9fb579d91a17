/*
 * Builds the read-only detail page for a closed or voided goods receipt and keeps that page in
 * step with newer data for the same worksheet. The page stores its scroll position when asked and
 * restores it when the page is loaded again. The builder returns a view object with three parts:
 * the root grid, a callback that saves the scroll position, and a Frissit callback that redraws
 * the page only when the receipt content has changed. The second half of the file connects row
 * details of an intake grid to editor states held in bevetelezesiSorSzerkesztok. It moves each
 * editor's content into and out of recycled row containers. It also saves the changed editor text
 * of Excel import rows into string buffers.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        /// <summary>
        /// Builds the page in root rows 0 to 3: header card, a content slot, the item grid and the
        /// totals frame. The local variables below hold the page state and are captured by the
        /// lambdas. Frissit reassigns bevetelezes, so every later click or refresh works with the
        /// newest receipt.
        /// </summary>
        private LezartBevetelezesNezet LetrehozLezartBevetelezesReszletOldalt(MunkalapAllapot munkalap)
        {
            BevetelezesListaElem bevetelezes = munkalap.LezartBevetelezes;
            Grid gyoker = LetrehozNegysorosOldalGyoker();
            // The title prefix depends on the voided flag. When the document number is blank, "#"
            // plus the id is used instead, so id 42 shows as "#42".
            string fejcim = bevetelezes.Ervenytelenitve ? "ÉRVÉNYTELENÍTETT" : "LEZÁRT";
            TextBlock cim = LetrehozOldalCim($"{fejcim} BEVÉTELEZÉS {(string.IsNullOrWhiteSpace(bevetelezes.Bizonylatszam) ? "#" + bevetelezes.BevetelezesId : bevetelezes.Bizonylatszam)}", 8);
            TextBlock fejlecAdat = new TextBlock
            {
                Text = $"Beszállító: {UresHelyettVonal(bevetelezes.BeszallitoNev)}\r\nSzállítói számlaszám: {UresHelyettVonal(bevetelezes.Szamlaszam)}"
                    + $"\r\nÁru beérkezése: {DatumFelirat(bevetelezes.AruBeerkezese)}    Számla kelte: {DatumFelirat(bevetelezes.SzamlaKelte)}    Lezárva: {DatumIdoFelirat(bevetelezes.Lezarva)}"
                    + $"\r\nTételek: {bevetelezes.Tetelszam}    Bruttó végösszeg: {PenzugyiErtekKezelo.FormazMegjelenitesre(bevetelezes.BruttoOsszeg)} Ft",
                TextWrapping = TextWrapping.Wrap
            };
            StackPanel fejlec = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            fejlec.Children.Add(cim);
            fejlec.Children.Add(fejlecAdat);
            DataGrid tetelRacs = LetrehozAlapAdatRacs(bevetelezes.Tetelek, true, "munkalap:bevetelezes:reszletek");
            tetelRacs.Columns.Add(LetrehozSzovegOszlop("Termék ID", "TermekId", DataGridLength.Auto));
            tetelRacs.Columns.Add(LetrehozSzovegOszlop("Termék", "TermekNev", DataGridLength.Auto));
            tetelRacs.Columns.Add(LetrehozSzovegOszlop("Cikkszám", "Cikkszam", DataGridLength.Auto));
            // The column displays the text with the unit but sorts on the numeric Mennyiseg value,
            // so 9 sorts before 10 and not after it.
            tetelRacs.Columns.Add(new DataGridTextColumn
            {
                Header = "Mennyiség",
                Binding = new Binding("MennyisegEgyseggel"),
                SortMemberPath = "Mennyiseg",
                Width = DataGridLength.Auto,
                ElementStyle = UiStilusEroforrasKezelo.Kotelezo("BevetelezesReszletMennyisegSzovegStilus")
            });
            tetelRacs.Columns.Add(LetrehozSzovegOszlop("ÁFA", "AfaFelirat", DataGridLength.Auto));
            // The format gives thousands grouping and up to 28 decimals without trailing zeros,
            // using the current culture's separators. For example, 1234.5 shows as 1,234.5 Ft
            // under a culture that uses a comma for grouping and a point for decimals.
            tetelRacs.Columns.Add(LetrehozSzovegOszlop("Nettó egységár", "NettoEgysegar", DataGridLength.Auto, "{0:#,0.############################} Ft"));
            tetelRacs.Columns.Add(LetrehozSzovegOszlop("Előző nettó beszerár", "ElozoNettoBeszerzesiAr", DataGridLength.Auto, "{0:#,0.############################} Ft"));
            tetelRacs.Columns.Add(LetrehozSzovegOszlop("Nettó érték", "NettoErtek", DataGridLength.Auto, "{0:#,0.############################} Ft"));
            tetelRacs.Columns.Add(LetrehozSzovegOszlop("Bruttó egységár", "BruttoEgysegar", DataGridLength.Auto, "{0:#,0.############################} Ft"));
            tetelRacs.Columns.Add(LetrehozSzovegOszlop("Bruttó érték", "BruttoErtek", DataGridLength.Auto, "{0:#,0.############################} Ft"));
            // Called before the column bound to AktualisBruttoEladasiAr is added, and called again
            // in Frissit before the items are rebound.
            FrissitBevetelezesEladasiArakat(bevetelezes);
            tetelRacs.Columns.Add(LetrehozSzovegOszlop("Aktuális eladási ár", "AktualisBruttoEladasiAr", DataGridLength.Auto, "{0:#,0.############################} Ft"));
            WrapPanel muveletek = new WrapPanel { Margin = new Thickness(24, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Voided receipts get no Javítás button, only the return and close buttons.
            if (!bevetelezes.Ervenytelenitve)
            {
                Button szerkesztes = LetrehozMuveletGomb("Javítás");
                // The lambda reads the captured bevetelezes variable when it is clicked, so after
                // Frissit it opens the current receipt id.
                szerkesztes.Click += (sender, e) => KerBevetelezesMegnyitast(bevetelezes.BevetelezesId, munkalap.VisszateresiCel);
                muveletek.Children.Add(szerkesztes);
            }
            Button vissza = LetrehozMuveletGomb(munkalap.VisszateresiCel.GombFelirat);
            vissza.Click += (sender, e) => munkalap.VisszateresiCel.Visszater();
            muveletek.Children.Add(vissza);
            Button bezaras = LetrehozMuveletGomb("Munkalap bezárása");
            bezaras.Click += (sender, e) => BezarLezartBevetelezesMunkalapot(munkalap);
            muveletek.Children.Add(bezaras);
            // Slot in root row 1, handed to the sale-price editing setup below.
            ContentControl aru = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
            Grid.SetRow(aru, 1);
            gyoker.Children.Add(aru);
            // Chosen once, at build time. A voided receipt gets a no-op item refresh and no
            // sale-price editing. Otherwise the setup returns the refresh action and reports
            // unsaved price changes into munkalap.MentetlenEladasiAr.
            Action<BevetelezesListaElem> frissitTeteleket = bevetelezes.Ervenytelenitve ? _ => { }
                : BeallitBevetelezesEladasiArSzerkesztest(bevetelezes, tetelRacs, valtozott => munkalap.MentetlenEladasiAr = valtozott, aru);
            // Header layout: row 0 holds the title block in the star column and the buttons in the
            // auto column. Row 1 holds the cost header across both columns. Row 2, added further
            // down, holds the invoice totals.
            Grid fejlecRacs = new Grid();
            fejlecRacs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fejlecRacs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fejlecRacs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fejlecRacs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(fejlec, 0);
            Grid.SetColumn(muveletek, 1);
            fejlecRacs.Children.Add(fejlec);
            fejlecRacs.Children.Add(muveletek);
            // The out action lets Frissit redraw the cost header from a new item list.
            FrameworkElement koltsegFejlec = LetrehozBevetelezesJarulekosKoltsegFejlecet(bevetelezes.Tetelek,
                out Action<IEnumerable<BevetelezesTetelElem>> frissitKoltsegFejlecet, false, false);
            Grid.SetRow(koltsegFejlec, 1);
            Grid.SetColumnSpan(koltsegFejlec, 2);
            fejlecRacs.Children.Add(koltsegFejlec);
            TextBlock szamlaVegosszegek = new TextBlock
            {
                Tag = "Bevetelezes.SzamlaForrasOsszegek",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // Local wrappers over the shared helpers, so the initial render and Frissit fill the
            // same controls the same way.
            void FrissitSzamlaVegosszeget(BevetelezesListaElem aktualis)
            {
                FrissitBevetelezesSzamlaVegosszeg(szamlaVegosszegek, aktualis);
            }
            FrissitSzamlaVegosszeget(bevetelezes);
            fejlecRacs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(szamlaVegosszegek, 2);
            Grid.SetColumnSpan(szamlaVegosszegek, 2);
            fejlecRacs.Children.Add(szamlaVegosszegek);
            Border fejlecKartya = LetrehozLebegoKartyat(new Thickness(18, 14, 18, 16));
            fejlecKartya.Margin = new Thickness(0, 0, 0, 14);
            fejlecKartya.Child = fejlecRacs;
            // The out parameters are the net and gross value targets that FrissitOsszesitoket
            // fills, now and on every refresh.
            Border osszesitoKeret = LetrehozBevetelezesOsszesitoKeretet(out var nettoErtekek, out var bruttoErtekek);
            void FrissitOsszesitoket(BevetelezesListaElem aktualis)
            {
                FrissitBevetelezesOsszesitok(aktualis, nettoErtekek, bruttoErtekek);
            }
            FrissitOsszesitoket(bevetelezes);
            BeallitBevetelezesOsszesitoIgazitast(tetelRacs, osszesitoKeret);

            Grid.SetRow(fejlecKartya, 0);
            Grid.SetRow(tetelRacs, 2);
            Grid.SetRow(osszesitoKeret, 3);
            gyoker.Children.Add(fejlecKartya);
            gyoker.Children.Add(tetelRacs);
            gyoker.Children.Add(osszesitoKeret);

            // Scroll state shared by MegorizGorgetest and the Loaded handler. vanGorgetesiAllapot
            // stays false until the first save, so loading the page before any save restores
            // nothing.
            ScrollViewer gorgeto = null;
            double fuggoleges = 0;
            double vizszintes = 0;
            object felsoTetel = null;
            double felsoSorY = 0;
            bool vanGorgetesiAllapot = false;
            LezartBevetelezesNezet nezet = new LezartBevetelezesNezet
            {
                Gyoker = gyoker,
                MegorizGorgetest = () =>
                {
                    // The first ScrollViewer inside the grid is looked up only once. If the
                    // template has not produced one yet, the method returns without saving
                    // anything and the flag stays unchanged.
                    gorgeto ??= KeresReszletGorgetot(tetelRacs);
                    if (gorgeto == null)
                    {
                        return;
                    }
                    fuggoleges = gorgeto.VerticalOffset;
                    vizszintes = gorgeto.HorizontalOffset;
                    felsoTetel = null;
                    felsoSorY = 0;
                    // Finds the first realized, visible row whose bottom edge is below the top of
                    // the viewport, which is the first row that is at least partly visible. A row
                    // with y = -10 and height 24 has its bottom at 14, so it is chosen, and -10 is
                    // stored.
                    foreach (object elem in tetelRacs.Items)
                    {
                        if (tetelRacs.ItemContainerGenerator.ContainerFromItem(elem) is DataGridRow sor && sor.IsVisible)
                        {
                            double y = sor.TranslatePoint(new Point(0, 0), gorgeto).Y;
                            if (y + sor.ActualHeight > 0)
                            {
                                felsoTetel = elem;
                                felsoSorY = y;
                                break;
                            }
                        }
                    }
                    vanGorgetesiAllapot = true;
                }
            };
            // Generation counter. Unloading, mouse wheel, mouse down and key down each increase
            // it, so a restore queued earlier sees a different number and does nothing.
            int gorgetesGeneracio = 0;
            gyoker.Unloaded += (sender, e) => gorgetesGeneracio++;
            // Felhasználói beavatkozás esetén a függőben lévő visszaállítás elmarad.
            gyoker.PreviewMouseWheel += (sender, e) => gorgetesGeneracio++;
            gyoker.PreviewMouseDown += (sender, e) => gorgetesGeneracio++;
            gyoker.PreviewKeyDown += (sender, e) => gorgetesGeneracio++;
            // Restores only after a save. The handler takes a new generation and runs the restore
            // at Loaded priority, after the reloaded grid has been laid out.
            gyoker.Loaded += (sender, e) =>
            {
                if (!vanGorgetesiAllapot)
                {
                    return;
                }
                int generacio = ++gorgetesGeneracio;
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    if (generacio != gorgetesGeneracio)
                    {
                        return;
                    }
                    // The scroller is looked up again because the visual tree may be different
                    // after reloading.
                    gorgeto = KeresReszletGorgetot(tetelRacs);
                    if (gorgeto == null)
                    {
                        return;
                    }
                    gorgeto.ScrollToVerticalOffset(fuggoleges);
                    gorgeto.ScrollToHorizontalOffset(vizszintes);
                    // With no saved row, or when the content scrolls itself (CanContentScroll),
                    // the restored offsets are left as they are. Only in pixel scrolling is the
                    // saved top row realigned.
                    if (felsoTetel == null || gorgeto.CanContentScroll)
                    {
                        return;
                    }
                    // Forces layout so that ContainerFromItem and TranslatePoint reflect the
                    // offset that was just set.
                    gorgeto.UpdateLayout();
                    if (tetelRacs.ItemContainerGenerator.ContainerFromItem(felsoTetel) is DataGridRow sor)
                    {
                        double y = sor.TranslatePoint(new Point(0, 0), gorgeto).Y;
                        // Shifts by the difference between the row's current and saved positions.
                        // If the row was saved at y = -10 and now sits at y = 30, the view scrolls
                        // 40 further so the row returns to -10.
                        gorgeto.ScrollToVerticalOffset(gorgeto.VerticalOffset + y - felsoSorY);
                    }
                }));
            };
            // Does nothing when the worksheet has no receipt or its content is unchanged, which
            // leaves the grid and its scroll position alone. Otherwise it swaps the captured
            // receipt and redraws the texts, the sale prices, the items, the cost header, the
            // invoice totals and the summaries, in that order.
            nezet.Frissit = () =>
            {
                BevetelezesListaElem friss = munkalap.LezartBevetelezes;
                if (friss == null || AzonosLezartBevetelezesTartalom(bevetelezes, friss))
                {
                    return;
                }
                bevetelezes = friss;
                cim.Text = $"{(bevetelezes.Ervenytelenitve ? "ÉRVÉNYTELENÍTETT" : "LEZÁRT")} BEVÉTELEZÉS {(string.IsNullOrWhiteSpace(bevetelezes.Bizonylatszam) ? "#" + bevetelezes.BevetelezesId : bevetelezes.Bizonylatszam)}";
                fejlecAdat.Text = $"Beszállító: {UresHelyettVonal(bevetelezes.BeszallitoNev)}\r\nSzállítói számlaszám: {UresHelyettVonal(bevetelezes.Szamlaszam)}"
                    + $"\r\nÁru beérkezése: {DatumFelirat(bevetelezes.AruBeerkezese)}    Számla kelte: {DatumFelirat(bevetelezes.SzamlaKelte)}    Lezárva: {DatumIdoFelirat(bevetelezes.Lezarva)}"
                    + $"\r\nTételek: {bevetelezes.Tetelszam}    Bruttó végösszeg: {PenzugyiErtekKezelo.FormazMegjelenitesre(bevetelezes.BruttoOsszeg)} Ft";
                FrissitBevetelezesEladasiArakat(bevetelezes);
                tetelRacs.ItemsSource = bevetelezes.Tetelek;
                frissitTeteleket(bevetelezes);
                frissitKoltsegFejlecet(bevetelezes.Tetelek);
                FrissitSzamlaVegosszeget(bevetelezes);
                FrissitOsszesitoket(bevetelezes);
            };

            return nezet;
        }

        /// <summary>
        /// Depth-first search in pre-order that includes the element itself. It returns the first
        /// ScrollViewer found, or null if there is none.
        /// </summary>
        private static ScrollViewer KeresReszletGorgetot(DependencyObject elem)
        {
            if (elem is ScrollViewer gorgeto)
            {
                return gorgeto;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(elem); i++)
            {
                ScrollViewer kereses = KeresReszletGorgetot(VisualTreeHelper.GetChild(elem, i));
                if (kereses != null)
                {
                    return kereses;
                }
            }
            return null;
        }
        /// <summary>
        /// Header fields are compared first, then the items in order as tuples. The same items in a
        /// different order count as a change. Item fields not listed here, such as Cikkszam or the
        /// previous purchase price, do not cause a redraw.
        /// </summary>
        private static bool AzonosLezartBevetelezesTartalom(BevetelezesListaElem a, BevetelezesListaElem b)
        {
            if (a.Bizonylatszam != b.Bizonylatszam || a.Ervenytelenitve != b.Ervenytelenitve
                || a.BeszallitoNev != b.BeszallitoNev || a.Szamlaszam != b.Szamlaszam
                || a.AruBeerkezese != b.AruBeerkezese || a.SzamlaKelte != b.SzamlaKelte
                || a.Lezarva != b.Lezarva || a.Tetelszam != b.Tetelszam || a.BruttoOsszeg != b.BruttoOsszeg)
            {
                return false;
            }

            return a.Tetelek.Select(t => (t.TermekId, t.TermekNev, t.Mennyiseg, t.Me, t.Afa,
                t.AfaJelleg, t.NettoEgysegar, (t.BefagyasztottNettoErtek, t.BefagyasztottBruttoEgysegar,
                t.BefagyasztottBruttoErtek)))
                .SequenceEqual(b.Tetelek.Select(t => (t.TermekId, t.TermekNev, t.Mennyiseg, t.Me, t.Afa,
                    t.AfaJelleg, t.NettoEgysegar, (t.BefagyasztottNettoErtek, t.BefagyasztottBruttoEgysegar,
                    t.BefagyasztottBruttoErtek))));
        }

        /// <summary>
        /// Null or whitespace shows as a dash; any other text is trimmed.
        /// </summary>
        private static string UresHelyettVonal(string ertek)
        {
            return string.IsNullOrWhiteSpace(ertek) ? "—" : ertek.Trim();
        }

        /// <summary>
        /// DateTime.MinValue stands for a missing date and shows as a dash. The quoted colons are
        /// literal separators between year, month and day, whatever the culture.
        /// </summary>
        private static string DatumFelirat(DateTime datum)
        {
            return datum == DateTime.MinValue ? "—" : datum.ToString("yyyy':'MM':'dd");
        }

        private static string DatumIdoFelirat(DateTime datum)
        {
            return datum == DateTime.MinValue ? "—" : datum.ToString("yyyy':'MM':'dd HH':'mm");
        }

        /// <summary>
        /// Goes through every worksheet that has Excel import state. A row with a registered editor
        /// gets a buffer when its editor has changes, and null when it has none. Rows without an
        /// editing row or without an editor keep their current buffer.
        /// </summary>
        internal void RogzitExcelSorSzerkesztoPuffereket()
        {
            foreach (MunkalapAllapot munkalap in munkalapok)
            {
                ExcelBevetelezesImportAllapot puffer = munkalap.BevetelezesiAdatok?.ExcelImportAllapot;
                if (puffer == null)
                {
                    continue;
                }
                foreach (ExcelBevetelezesSorModel sor in puffer.Sorok)
                {
                    if (sor.SzerkesztesiSor == null
                        || !bevetelezesiSorSzerkesztok.TryGetValue(sor.SzerkesztesiSor, out var allapot))
                    {
                        continue;
                    }
                    sor.SzerkesztesiPuffer = VanSorReszletValtozas(allapot)
                        ? RogzitSorReszletPuffert(allapot) : null;
                }
            }
        }

        /// <summary>
        /// Eight entries in a fixed order, so whatever reads the buffer depends on their positions.
        /// The product-name entry is null when that box is absent. The package and the pending
        /// item-number edits are stored as JSON text.
        /// </summary>
        private static string[] RogzitSorReszletPuffert(BevetelezesSorReszletSzerkesztoAllapot allapot) => new[]
        {
            allapot.Mennyiseg.Text,
            allapot.NettoBeszerzesiAr.Text,
            allapot.UjBruttoEladasiAr.Text,
            allapot.Afa.SelectedItem as string,
            allapot.TermekNev?.Text,
            JsonSerializer.Serialize(allapot.Csomag),
            allapot.Mertekegyseg.Text,
            JsonSerializer.Serialize(allapot.Cikkszamok?.RogzitFuggoSzerkesztest())
        };

        /// <summary>
        /// A missing item-number editor counts as no change.
        /// </summary>
        private static bool VanSorReszletValtozas(BevetelezesSorReszletSzerkesztoAllapot a) =>
            VanTetelReszletValtozas(a) || (a.Cikkszamok?.VanValtozas ?? false);

        /// <summary>
        /// Each current text is compared with its original value. The product name counts only when
        /// its box exists. The VAT choice and the package are compared with object Equals.
        /// </summary>
        private static bool VanTetelReszletValtozas(BevetelezesSorReszletSzerkesztoAllapot a) =>
                a.Mennyiseg.Text != a.EredetiMennyiseg || a.NettoBeszerzesiAr.Text != a.EredetiNetto
                || a.UjBruttoEladasiAr.Text != a.EredetiEladasiAr
                || !Equals(a.Afa.SelectedItem, a.EredetiAfa) || (a.TermekNev != null && a.TermekNev.Text != a.EredetiTermekNev)
                || a.Mertekegyseg.Text != a.EredetiMertekegyseg || !Equals(a.Csomag, a.EredetiCsomag);

        /// <summary>
        /// True when any editor belonging to this grid has a change.
        /// </summary>
        private bool VanBevetelezesSorReszletValtozas(DataGrid racs) =>
            bevetelezesiSorSzerkesztok.Values.Any(a => a.Racs == racs && VanSorReszletValtozas(a));

        /// <summary>
        /// Returns without doing anything when there is no intake data or no grid. A closed intake
        /// makes the grid read-only, but its row details are still wired.
        /// </summary>
        private void BeallitBevetelezesSorReszletSzerkesztest(
            MunkalapAllapot munkalap, DataGrid racs)
        {
            if (munkalap?.BevetelezesiAdatok == null || racs == null)
            {
                return;
            }
            if (munkalap.BevetelezesiAdatok.Lezart)
            {
                racs.IsReadOnly = true;
            }
            racs.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
            // The template is only an empty, stretched ContentControl tagged as the details slot.
            // LoadingRowDetails puts the editor's own content into it, so the editor stays with
            // its data while containers are recycled.
            var sablonGyokere = new FrameworkElementFactory(typeof(ContentControl));
            sablonGyokere.SetValue(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
            sablonGyokere.SetValue(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch);
            sablonGyokere.SetValue(FrameworkElement.TagProperty, BevetelezesSorReszletHelyTag);
            racs.RowDetailsTemplate = new DataTemplate { VisualTree = sablonGyokere };
            racs.LoadingRow += (_, e) =>
            {
                object sorNezet = e.Row.Item;
                // Data-table rows are matched by their underlying DataRow; any other item is
                // matched to the Excel row by reference.
                BevetelezesSorReszletSzerkesztoAllapot allapot = bevetelezesiSorSzerkesztok.Values.FirstOrDefault(
                    b => b.Racs == racs && (sorNezet is DataRowView drv ? b.Sor == drv.Row : b.ExcelSor == sorNezet));
                if (allapot == null)
                {
                    return;
                }
                // The preview refresh is delayed to Loaded priority, after the row has been laid
                // out.
                racs.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    FrissitBevetelezesCikkszamElonezetet(allapot)));
            };
            racs.LoadingRowDetails += (sender, e) =>
            {
                ContentControl reszletElem = e.DetailsElement as ContentControl;
                object sorNezet = e.Row.Item;
                BevetelezesSorReszletSzerkesztoAllapot allapot = bevetelezesiSorSzerkesztok.Values.FirstOrDefault(
                    a => a.Racs == racs && (sorNezet is DataRowView drv ? a.Sor == drv.Row : a.ExcelSor == sorNezet));
                // When no editor matches, the slot is emptied so a recycled container does not
                // show another row's editor.
                if (reszletElem == null || allapot == null || allapot.Racs != racs || sorNezet == null)
                {
                    if (reszletElem is ContentControl hibasHely)
                    {
                        hibasHely.Content = null;
                    }
                    return;
                }
                // Stores which slot and row view show this editor, so UnloadingRowDetails can
                // release the slot later.
                allapot.SorNezet = sorNezet;
                allapot.Hely = reszletElem;
                reszletElem.Content = allapot.Tartalom;
                // Refreshed once now and once more after layout.
                FrissitBevetelezesCikkszamElonezetet(allapot);
                racs.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    FrissitBevetelezesCikkszamElonezetet(allapot)));
            };
            // Removing the content is needed because a WPF element can have only one parent.
            // Otherwise the same Tartalom could not be placed into another container later.
            racs.UnloadingRowDetails += (sender, e) =>
            {
                FrameworkElement hely = e.DetailsElement;
                if (hely is ContentControl keret)
                {
                    keret.Content = null;
                    foreach (BevetelezesSorReszletSzerkesztoAllapot allapot in bevetelezesiSorSzerkesztok.Values
                        .Where(a => a.Hely == keret))
                    {
                        allapot.Hely = null;
                    }
                }
            };
            // When the grid unloads, every editor of this grid is closed. ToList takes a snapshot
            // first, so the loop does not walk the dictionary while editors are being closed.
            racs.Unloaded += (sender, e) =>
            {
                foreach (BevetelezesSorReszletSzerkesztoAllapot allapot in bevetelezesiSorSzerkesztok.Values
                    .Where(a => a.Racs == racs).ToList())
                {
                    BezarBevetelezesSorReszletSzerkesztot(allapot, true);
                }
            };
        }
    }
}
