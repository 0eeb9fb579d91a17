/*
 * Drives a dialog that builds either a full reversal or a modification of an existing document. It
 * loads the original document and its current state, then lets the user type returned quantities
 * and new gross unit prices into text boxes laid over the rows of the current-items grid, add
 * products, or edit the correction grid. All of this input ends up as correction lines in one
 * observable collection. Returned quantities become quantity-change lines through
 * HozzaadMennyisegValtozast, while new prices are rebuilt from scratch as price-difference lines
 * on every FrissitOsszegeket pass, which also recomputes the totals and rewrites the
 * returned-quantity boxes. Saving revalidates every overlay box, commits pending grid edits and
 * drains the dispatcher before handing the lines to the shared save routine.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    public partial class BizonylatKorrekcioWindow : Window
    {
        /// <summary>
        /// Re-entry guard shared by the layout and refresh passes. While it is set, the
        /// returned-quantity TextChanged handler ignores changes, so text written by the code is
        /// not taken as user input. It also stops a layout pass triggered from inside
        /// IgazitVisszahozottMezoket from starting another pass.
        /// </summary>
        private bool visszahozottFrissites = false;

        private readonly System.Data.DataSet _adatbazis;
        private readonly BizonylatListaElem _eredeti;
        private readonly string _korrekcioTipus;
        private readonly BizonylatAktualisAllapot _aktualis;

        /// <summary>
        /// Overlay state for the current-items grid, keyed by the row's item. There is one input
        /// box per item, the last value parsed from it and the last error message. Entries are
        /// created lazily and never removed by the layout pass.
        /// </summary>
        private readonly Dictionary<BizonylatKorrekcioTetel, TextBox> ujEgysegarBevitelek = new();
        private readonly Dictionary<BizonylatKorrekcioTetel, decimal> ujEgysegarak = new();
        /// <summary>
        /// Maps each item with a new price to the price-difference line currently in
        /// _korrekcioTetelek. This lets the next recalculation remove exactly those lines before
        /// rebuilding them.
        /// </summary>
        private readonly Dictionary<BizonylatKorrekcioTetel, BizonylatKorrekcioTetel> ujArKorrekciok = new();
        private readonly Dictionary<BizonylatKorrekcioTetel, string> ujEgysegarHibak = new();
        private readonly Dictionary<BizonylatKorrekcioTetel, decimal> visszahozottMennyisegek = new();
        private readonly Dictionary<BizonylatKorrekcioTetel, TextBox> visszahozottBevitelek = new();
        private readonly Dictionary<BizonylatKorrekcioTetel, string> visszahozottHibak = new();
        /// <summary>
        /// Items whose returned quantity was derived from correction lines
        /// (SzinkronizalVisszahozottMennyiseget) rather than typed by the user. For these items,
        /// validation skips the decimal-precision check. Typing in the item's box removes it from
        /// this set.
        /// </summary>
        private readonly HashSet<BizonylatKorrekcioTetel> szamitottVisszahozottMennyisegek = new();

        /// <summary>
        /// Aligns the new-price boxes with the visible rows. The panel's first grid row is sized to
        /// the header bottom, so the canvas origin sits just under the column headers. The height
        /// is only written when it differs by more than 0.1, which keeps each layout pass from
        /// triggering another resize.
        /// </summary>
        private void IgazitUjEgysegarMezoket(double fejlecAlja)
        {
            if (Math.Abs(ujEgysegarPanel.RowDefinitions[0].ActualHeight - fejlecAlja) > 0.1)
                ujEgysegarPanel.RowDefinitions[0].Height = new GridLength(Math.Max(0, fejlecAlja));

            // Only row containers owned directly by aktualisGrid are kept. Rows of any nested
            // items control found deeper in the visual tree are filtered out.
            var sorok = KorrekcioGyermekek<DataGridRow>(aktualisGrid)
                .Where(s => ItemsControl.ItemsControlFromItemContainer(s) == aktualisGrid)
                .ToArray();
            var tetelek = sorok.Select(s => s.Item).OfType<BizonylatKorrekcioTetel>().ToHashSet();

            // Boxes whose item has no realized row, for example because it is scrolled out of
            // view, are hidden instead of removed. They keep their text and handlers until the row
            // reappears.
            foreach (var par in ujEgysegarBevitelek.Where(p => !tetelek.Contains(p.Key)))
                par.Value.Visibility = Visibility.Hidden;

            foreach (var sor in sorok)
            {
                // Price-difference lines and rows with zero or negative quantity get no box,
                // matching the rules in TryBeallitUjEgysegarat.
                if (sor.Item is not BizonylatKorrekcioTetel tetel ||
                    tetel.Arkulonbozet || tetel.Mennyiseg <= 0m)
                {
                    continue;
                }

                if (!ujEgysegarBevitelek.TryGetValue(tetel, out var beviteliMezo))
                {
                    beviteliMezo = new TextBox
                    {
                        Width = ujEgysegarPanel.Width,
                        DataContext = tetel,
                        Tag = "Korrekcio.UjEgysegar",
                        ToolTip = "Új bruttó egységár (Ft)",
                        VerticalContentAlignment = VerticalAlignment.Center
                    };
                    beviteliMezo.SetBinding(Control.FontSizeProperty,
                        new Binding("FontSize") { Source = aktualisGrid });
                    beviteliMezo.SetBinding(Control.FontFamilyProperty,
                        new Binding("FontFamily") { Source = aktualisGrid });
                    BeviteliKorlatKezelo.Korlatoz(beviteliMezo, BeviteliMezoosztaly.Osszeg);
                    // Each keystroke revalidates the text. A valid value clears the item's error
                    // and triggers a full recalculation through TryBeallitUjEgysegarat. An invalid
                    // value stores a message prefixed with the product name.
                    beviteliMezo.TextChanged += (_, _) =>
                    {
                        if (TryBeallitUjEgysegarat(tetel, beviteliMezo.Text, out var hiba))
                            ujEgysegarHibak.Remove(tetel);
                        else
                            ujEgysegarHibak[tetel] = tetel.TermekNev + ": " + hiba;
                        FrissitKorrekcioBeviteliHibat();
                    };
                    ujEgysegarBevitelek.Add(tetel, beviteliMezo);
                    ujEgysegarMezok.Children.Add(beviteliMezo);
                }

                beviteliMezo.Visibility = Visibility.Visible;
                // The row's Y position is measured relative to the grid and then shifted up by the
                // header bottom, because the canvas starts there. The extra 2 pixels, together
                // with the height reduced by 4 below, leave a 2-pixel gap above and below the box
                // inside the row.
                Canvas.SetTop(beviteliMezo, sor.TranslatePoint(new Point(), aktualisGrid).Y - fejlecAlja + 2);
                double magassag = KorrekcioGyermekek<DataGridCellsPresenter>(sor).FirstOrDefault()?.ActualHeight
                                  ?? sor.ActualHeight;
                beviteliMezo.Height = Math.Max(0, magassag - 4);
            }
        }

        /// <summary>
        /// Validates and records a new gross unit price for one current item, then recalculates.
        /// Blank text removes any earlier price for the item. Negative values, unparsable text and
        /// text failing the amount precision rule are rejected, and nothing is changed in that
        /// case.
        /// </summary>
        internal bool TryBeallitUjEgysegarat(BizonylatKorrekcioTetel tetel, string szoveg, out string hiba)
        {
            hiba = "";
            // Reversals and rows that are not in the current state, are price-difference lines or
            // have no positive quantity cannot take a new price.
            if (_korrekcioTipus == "ervenytelenites" || tetel == null ||
                !_aktualis.Tetelek.Contains(tetel) || tetel.Arkulonbozet || tetel.Mennyiseg <= 0m)
            {
                hiba = "Ennek a sornak az egységára nem módosítható.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(szoveg))
            {
                ujEgysegarak.Remove(tetel);
            }
            else if (!KorrekcioErtekModositasWindow.TryParseErteket(szoveg, out var ertek)
                     || ertek < 0m
                     || !BeviteliPontossag.ErvenyesTizedesszam(szoveg, BeviteliMezoosztaly.Osszeg))
            {
                hiba = "Adj meg nemnegatív bruttó egységárat, legfeljebb 4 tizedesjeggyel.";
                return false;
            }
            else
            {
                ujEgysegarak[tetel] = ertek;
            }

            FrissitOsszegeket();
            return true;
        }

        /// <summary>
        /// Rebuilds the price-difference lines from ujEgysegarak. All lines from the previous pass
        /// are removed first, so no earlier price line survives a change or is counted twice.
        /// </summary>
        private void FrissitUjEgysegarKorrekciokat()
        {
            foreach (var korrekcio in ujArKorrekciok.Values)
                _korrekcioTetelek.Remove(korrekcio);
            ujArKorrekciok.Clear();

            foreach (var par in ujEgysegarak)
            {
                // The price difference applies to the quantity that will remain after the other
                // corrections. Example: 5 on the document with 2 returned gives 3. If everything
                // is returned, the item is skipped.
                decimal tervMennyiseg = TervezettMennyiseg(par.Key);
                if (tervMennyiseg <= 0m)
                    continue;

                // A quantity-change line for the remaining quantity is used as the base, and a
                // price-difference line is derived from it with the new price.
                var korrekcio = BizonylatKorrekcioKezelo.KeszitArkulonbozetTetelt(
                    BizonylatKorrekcioKezelo.KeszitMennyisegValtoztatoTetelt(par.Key, tervMennyiseg),
                    par.Value);
                // A line with zero net and zero gross unit price is left out, so it never appears
                // in the grid or the totals.
                if (korrekcio.BruttoEgysegar == 0m && korrekcio.NettoEgysegar == 0m) continue;
                ujArKorrekciok.Add(par.Key, korrekcio);
                _korrekcioTetelek.Add(korrekcio);
            }
        }

        /// <summary>
        /// Re-runs the new-price validation on every box, including hidden ones, when saving. The
        /// first failure is shown and its box is focused. Each successful pass also recalculates
        /// the totals.
        /// </summary>
        private bool EllenorizUjEgysegarMezoket()
        {
            foreach (var par in ujEgysegarBevitelek)
            {
                if (!TryBeallitUjEgysegarat(par.Key, par.Value.Text, out var hiba))
                {
                    visszahozottHiba.Text = par.Key.TermekNev + ": " + hiba;
                    par.Value.Focus();
                    return false;
                }
            }
            return true;
        }

        private void FrissitKorrekcioBeviteliHibat()
        {
            // Returned-quantity errors come before new-price errors, so when both exist, a
            // returned-quantity message is shown.
            visszahozottHiba.Text = visszahozottHibak.Values.Concat(ujEgysegarHibak.Values).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// For a reversal, both overlay panels are collapsed and no layout hook is added, so no
        /// input boxes are ever created. Otherwise every layout pass of the current-items grid
        /// repositions the boxes.
        /// </summary>
        private void BeallitVisszahozottMennyisegMezoket()
        {
            if (_korrekcioTipus == "ervenytelenites")
            {
                visszahozottPanel.Visibility = Visibility.Collapsed;
                ujEgysegarPanel.Visibility = Visibility.Collapsed;
                return;
            }

            aktualisGrid.LayoutUpdated += delegate { IgazitVisszahozottMezoket(); };
        }

        /// <summary>
        /// Validates a returned quantity for one current item and turns the difference from the
        /// previous value into a quantity-change line. When ujBevitel is false, the
        /// decimal-precision check is skipped. Blank text counts as 0.
        /// </summary>
        internal bool TryBeallitVisszahozottMennyiseget(BizonylatKorrekcioTetel tetel, string szoveg,
            out string hiba, bool ujBevitel = true)
        {
            hiba = "";
            if (_korrekcioTipus == "ervenytelenites" || tetel == null ||
                !_aktualis.Tetelek.Contains(tetel) || tetel.Arkulonbozet || tetel.Mennyiseg <= 0m)
            {
                hiba = "Ebből a tételből nincs visszavehető mennyiség.";
                return false;
            }

            decimal ertek = 0m;
            if (!string.IsNullOrWhiteSpace(szoveg) &&
                (!KorrekcioErtekModositasWindow.TryParseErteket(szoveg, out ertek) ||
                 (ujBevitel && !BeviteliPontossag.ErvenyesTizedesszam(szoveg, BeviteliMezoosztaly.Mennyiseg))))
            {
                hiba = "Adj meg érvényes mennyiséget, legfeljebb 3 tizedesjeggyel.";
                return false;
            }

            // The allowed maximum adds back this item's earlier returned amount, because that
            // amount is already subtracted in TervezettMennyiseg. Example: 5 on the document with
            // 2 returned earlier gives a planned quantity of 3 and a maximum of 3 + 2 = 5.
            visszahozottMennyisegek.TryGetValue(tetel, out decimal korabbi);
            decimal max = TervezettMennyiseg(tetel) + korabbi;
            if (ertek < 0m || ertek > max)
            {
                hiba = "A visszahozott mennyiség 0 és " +
                       PenzugyiErtekKezelo.FormazMennyisegetMegjelenitesre(Math.Max(0m, max)) +
                       " közötti lehet.";
                return false;
            }

            visszahozottMennyisegek[tetel] = ertek;
            // Only the change is posted. Changing the return from 2 to 3 adds a change of -1, and
            // clearing it from 3 to 0 adds +3. Re-applying the same text adds nothing, which is
            // what makes the revalidation on save repeatable.
            if (korabbi != ertek)
                HozzaadMennyisegValtozast(tetel, korabbi - ertek);
            return true;
        }

        /// <summary>
        /// Layout pass for the returned-quantity boxes. It works the same way as the new-price pass
        /// and then calls that pass with the same header offset.
        /// </summary>
        private void IgazitVisszahozottMezoket()
        {
            if (visszahozottFrissites)
                return;

            visszahozottFrissites = true;
            try
            {
                var fejlec = KorrekcioGyermekek<DataGridColumnHeadersPresenter>(aktualisGrid).FirstOrDefault();
                // When the header presenter is not found, for example before the template is
                // applied, a 40-pixel header height is assumed.
                double fejlecAlja = fejlec == null
                    ? 40
                    : fejlec.TranslatePoint(new Point(), aktualisGrid).Y + fejlec.ActualHeight;
                if (Math.Abs(visszahozottPanel.RowDefinitions[0].ActualHeight - fejlecAlja) > 0.1)
                    visszahozottPanel.RowDefinitions[0].Height = new GridLength(Math.Max(0, fejlecAlja));

                var sorok = KorrekcioGyermekek<DataGridRow>(aktualisGrid)
                    .Where(sor => ItemsControl.ItemsControlFromItemContainer(sor) == aktualisGrid)
                    .ToArray();
                var lathatoTetelek = sorok.Select(sor => sor.Item).OfType<BizonylatKorrekcioTetel>().ToHashSet();
                foreach (var par in visszahozottBevitelek.Where(par => !lathatoTetelek.Contains(par.Key)))
                    par.Value.Visibility = Visibility.Hidden;

                foreach (var sor in sorok)
                {
                    if (sor.Item is not BizonylatKorrekcioTetel tetel ||
                        tetel.Arkulonbozet || tetel.Mennyiseg <= 0m)
                    {
                        continue;
                    }
                    if (!visszahozottBevitelek.TryGetValue(tetel, out var beviteliMezo))
                    {
                        beviteliMezo = new TextBox
                        {
                            Width = visszahozottPanel.Width,
                            DataContext = tetel,
                            Tag = "Korrekcio.VisszahozottMennyiseg",
                            VerticalContentAlignment = VerticalAlignment.Center
                        };
                        beviteliMezo.SetBinding(Control.FontSizeProperty,
                            new Binding("FontSize") { Source = aktualisGrid });
                        beviteliMezo.SetBinding(Control.FontFamilyProperty,
                            new Binding("FontFamily") { Source = aktualisGrid });
                        BeviteliKorlatKezelo.Korlatoz(beviteliMezo, BeviteliMezoosztaly.Mennyiseg);
                        // Ignored while the guard flag is set, so the initial text and refreshed
                        // text do not re-post changes. User typing marks the value as typed, which
                        // turns the precision check back on, and the error is shown both in the
                        // shared label and as the box tooltip.
                        beviteliMezo.TextChanged += (_, _) =>
                        {
                            if (visszahozottFrissites)
                                return;
                            szamitottVisszahozottMennyisegek.Remove(tetel);
                            if (TryBeallitVisszahozottMennyiseget(tetel, beviteliMezo.Text, out var hiba, true))
                                visszahozottHibak.Remove(tetel);
                            else
                                visszahozottHibak[tetel] = tetel.TermekNev + ": " + hiba;
                            FrissitKorrekcioBeviteliHibat();
                            beviteliMezo.ToolTip = string.IsNullOrEmpty(hiba) ? null : hiba;
                        };
                        visszahozottBevitelek.Add(tetel, beviteliMezo);
                        visszahozottMezok.Children.Add(beviteliMezo);
                        // A new box starts with any quantity already recorded for its item.
                        // Because the guard flag is set here, assigning the text does not run the
                        // validation.
                        visszahozottMennyisegek.TryGetValue(tetel, out var meglevo);
                        beviteliMezo.Text = meglevo == 0m
                            ? ""
                            : PenzugyiErtekKezelo.FormazMennyisegetMegjelenitesre(meglevo);
                    }
                    beviteliMezo.Visibility = Visibility.Visible;
                    double top = sor.TranslatePoint(new Point(), aktualisGrid).Y - fejlecAlja;
                    double magassag = KorrekcioGyermekek<DataGridCellsPresenter>(sor).FirstOrDefault()?.ActualHeight
                                      ?? sor.ActualHeight;
                    Canvas.SetTop(beviteliMezo, top + 2);
                    beviteliMezo.Height = Math.Max(0, magassag - 4);
                }
                IgazitUjEgysegarMezoket(fejlecAlja);
            }
            finally
            {
                visszahozottFrissites = false;
            }
        }

        /// <summary>
        /// Writes the recorded returned quantities back into the boxes, showing zero as empty text.
        /// Boxes with keyboard focus or a pending error are skipped, so text the user is still
        /// editing is not overwritten.
        /// </summary>
        private void FrissitVisszahozottMezoket()
        {
            if (visszahozottFrissites)
                return;

            visszahozottFrissites = true;
            try
            {
                foreach (var par in visszahozottBevitelek)
                {
                    if (par.Value.IsKeyboardFocusWithin || visszahozottHibak.ContainsKey(par.Key))
                        continue;
                    visszahozottMennyisegek.TryGetValue(par.Key, out var ertek);
                    par.Value.Text = ertek == 0m
                        ? ""
                        : PenzugyiErtekKezelo.FormazMennyisegetMegjelenitesre(ertek);
                }
            }
            finally
            {
                visszahozottFrissites = false;
            }
        }

        /// <summary>
        /// Revalidates every returned-quantity box from its current text when saving. Derived
        /// values skip the precision check. The first failure is shown and its box is focused.
        /// </summary>
        private bool EllenorizVisszahozottMezoket()
        {
            foreach (var par in visszahozottBevitelek)
            {
                if (!TryBeallitVisszahozottMennyiseget(par.Key, par.Value.Text, out var hiba,
                        !szamitottVisszahozottMennyisegek.Contains(par.Key)))
                {
                    visszahozottHiba.Text = par.Key.TermekNev + ": " + hiba;
                    par.Value.Focus();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drops the recorded returned quantity, derived flag and error for every item that
        /// UgyanazATetel matches with the given correction line. The error label is then refreshed.
        /// </summary>
        private void TorolVisszahozottBevitelt(BizonylatKorrekcioTetel korrekcio)
        {
            foreach (var tetel in visszahozottMennyisegek.Keys.Where(tetel =>
                         BizonylatKorrekcioKezelo.UgyanazATetel(tetel, korrekcio)).ToArray())
            {
                visszahozottMennyisegek.Remove(tetel);
                szamitottVisszahozottMennyisegek.Remove(tetel);
                visszahozottHibak.Remove(tetel);
            }
            visszahozottHiba.Text = visszahozottHibak.Values.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Derives an item's returned quantity from its correction lines as the negated net change,
        /// with a floor of zero. Example: lines of -3 and +1 give a net of -2, so 2 is returned,
        /// while a net of +1 gives 0. The value is marked as derived and the boxes are refreshed.
        /// </summary>
        private void SzinkronizalVisszahozottMennyiseget(BizonylatKorrekcioTetel tetel)
        {
            decimal valtozas = _korrekcioTetelek.Where(korrekcio =>
                BizonylatKorrekcioKezelo.UgyanazATetel(korrekcio, tetel)).Sum(korrekcio => korrekcio.Mennyiseg);
            visszahozottMennyisegek[tetel] = Math.Max(0m, -valtozas);
            szamitottVisszahozottMennyisegek.Add(tetel);
            visszahozottHibak.Remove(tetel);
            visszahozottHiba.Text = visszahozottHibak.Values.FirstOrDefault() ?? "";
            FrissitVisszahozottMezoket();
        }

        /// <summary>
        /// Lazy depth-first walk of the visual tree below the root, excluding the root itself. A
        /// matching element is yielded and its children are still searched.
        /// </summary>
        private static IEnumerable<T> KorrekcioGyermekek<T>(DependencyObject gyoker) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(gyoker); i++)
            {
                var gyermek = VisualTreeHelper.GetChild(gyoker, i);
                if (gyermek is T talalat)
                    yield return talalat;
                foreach (var unoka in KorrekcioGyermekek<T>(gyermek))
                    yield return unoka;
            }
        }
        /// <summary>
        /// Bound to korrekcioGrid, so adding or removing lines updates that grid directly.
        /// </summary>
        private readonly ObservableCollection<BizonylatKorrekcioTetel> _korrekcioTetelek = new();

        public BizonylatKorrekcioWindow(System.Data.DataSet adatbazis, BizonylatListaElem bizonylat, string korrekcioTipus)
        {
            _adatbazis = adatbazis;
            _korrekcioTipus = korrekcioTipus;
            // The original document and its current state are resolved before InitializeComponent,
            // because Betolt reads both.
            _eredeti = BizonylatKorrekcioKezelo.KeresEredetiBizonylatot(adatbazis, bizonylat);
            _aktualis = BizonylatKorrekcioKezelo.KeszitAktualisAllapotot(adatbazis, _eredeti);

            InitializeComponent();
            Betolt();
            // Subscribed only after Betolt has made the initial selection, which already refreshes
            // the format and totals itself.
            fizetesiModCombo.SelectionChanged += (_, _) =>
            {
                FrissitSzamlaFormat();
                FrissitOsszegeket();
            };
        }

        public int UjBizonylatId { get; private set; }

        /// <summary>
        /// One product ID per correction line, so a product can appear more than once.
        /// </summary>
        internal IEnumerable<int> NyitottKorrekcioTermekAzonositok =>
            _korrekcioTetelek.Select(tetel => tetel.TermekId);

        private void Betolt()
        {
            bool storno = _korrekcioTipus == "ervenytelenites";
            cimText.Text = storno ? "ÉRVÉNYTELENÍTÉS (SZTORNÓ)" : "MÓDOSÍTÁS";
            Title = storno ? "Érvénytelenítés (sztornó)" : "Módosítás";
            eredetiText.Text = _eredeti?.Cim ?? "";
            // Falls back to the original document's partner name and then to a dash when the
            // current state has no partner name.
            partnerText.Text = !string.IsNullOrWhiteSpace(_aktualis.PartnerNev)
                ? _aktualis.PartnerNev
                : (_eredeti?.PartnerNev ?? "—");
            eredetiFizetesiModText.Text = _eredeti?.FizetesiModFelirat ?? "—";
            aktualisAllapotText.Text =
                PenzugyiErtekKezelo.FormazMegjelenitesre(_aktualis.BruttoVegosszeg) +
                " Ft; " + _aktualis.ModositasokSzama + " korábbi módosítás";
            aktualisGrid.ItemsSource = _aktualis.Tetelek;
            korrekcioGrid.ItemsSource = _korrekcioTetelek;
            korrekcioGrid.PreparingCellForEdit += KorrekcioGrid_PreparingCellForEdit;

            fizetesiModCombo.Items.Clear();
            fizetesiModCombo.Items.Add(new FizetesiModElem("Készpénz", "keszpenz"));
            fizetesiModCombo.Items.Add(new FizetesiModElem("Bankkártya", "bankkartya"));
            // Bank transfer is offered only when the original is an invoice.
            if (_eredeti?.TipusKulcs == "szamla")
                fizetesiModCombo.Items.Add(new FizetesiModElem("Átutalás", "atutalas"));
            fizetesiModCombo.DisplayMemberPath = "Felirat";
            fizetesiModCombo.SelectedValuePath = "Ertek";
            // Preselects the original payment method. If it is not offered, the first entry is
            // selected instead.
            var kivalasztott = fizetesiModCombo.Items.OfType<FizetesiModElem>()
                                  .FirstOrDefault(elem => elem.Ertek == _eredeti?.FizetesiMod) ??
                               fizetesiModCombo.Items.OfType<FizetesiModElem>().FirstOrDefault();
            fizetesiModCombo.SelectedItem = kivalasztott;

            // A reversal fills the correction lines in one step, disables the modification
            // buttons, makes the grid read-only and fixes the reason text.
            if (storno)
            {
                foreach (var korrekcio in BizonylatKorrekcioKezelo.KeszitStornoTeteleket(_adatbazis, _eredeti))
                    _korrekcioTetelek.Add(korrekcio);
                modositasGombok.IsEnabled = false;
                korrekcioGrid.IsReadOnly = true;
                okText.Text = "Teljes érvénytelenítés";
            }

            FrissitSzamlaFormat();
            FrissitOsszegeket();
            // Hooked last, so the first layout pass already sees the loaded items and totals.
            BeallitVisszahozottMennyisegMezoket();
        }

        private void FrissitSzamlaFormat()
        {
            bool szamla = _eredeti?.TipusKulcs == "szamla";
            szamlaFormaPanel.Visibility = szamla ? Visibility.Visible : Visibility.Collapsed;
            if (!szamla)
                return;
            szamlaFormaText.Text = SzamlaKategoriaKezelo.Normalizal(_eredeti.SzamlaKategoria) == "SIMPLIFIED"
                ? "Egyszerűsített (80 mm) · az eredeti számla szerint"
                : "Normál (A4) · az eredeti számla szerint";
        }

        private void Cim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Quantity the item will have after the pending corrections: its current quantity plus the
        /// quantities of all correction lines that UgyanazATetel matches. Example: 5 plus a -2 line
        /// gives 3.
        /// </summary>
        private decimal TervezettMennyiseg(BizonylatKorrekcioTetel tetel)
        {
            return tetel.Mennyiseg + _korrekcioTetelek
                .Where(korrekcio => BizonylatKorrekcioKezelo.UgyanazATetel(korrekcio, tetel))
                .Sum(korrekcio => korrekcio.Mennyiseg);
        }

        /// <summary>
        /// Posts the change through the shared helper, which edits the correction collection, and
        /// then recalculates everything.
        /// </summary>
        private void HozzaadMennyisegValtozast(BizonylatKorrekcioTetel tetel, decimal valtozas)
        {
            BizonylatKorrekcioKezelo.HozzaadMennyisegValtozast(_korrekcioTetelek, tetel, valtozas);
            FrissitOsszegeket();
        }

        private void TermekHozzaadas_Click(object sender, RoutedEventArgs e)
        {
            // Two modal steps: pick a product from the inventory table, then enter the quantity,
            // starting at 1. Cancelling either step adds nothing.
            var valaszto = new KorrekcioTermekValasztoWindow(_adatbazis?.Tables["leltar"])
            {
                Owner = this
            };
            if (valaszto.ShowDialog() != true || valaszto.KivalasztottTermek == null)
                return;

            var input = new KorrekcioErtekModositasWindow(
                KorrekcioErtekTipus.HozzaadottMennyiseg,
                Convert.ToString(valaszto.KivalasztottTermek["nev"]),
                1m,
                Convert.ToString(valaszto.KivalasztottTermek["me"]))
            {
                Owner = this
            };
            if (input.ShowDialog() != true)
                return;

            HozzaadKivalasztottTermeket(valaszto.KivalasztottTermek, input.UjErtek);
        }

        /// <summary>
        /// Adds a product quantity in two parts. As much as was removed earlier from an item of
        /// ordinary VAT nature is restored at the original line's prices. Any remainder is added at
        /// the product's current price and VAT.
        /// </summary>
        internal void HozzaadKivalasztottTermeket(DataRow termek, decimal mennyiseg)
        {
            if (mennyiseg <= 0m)
                throw new ArgumentOutOfRangeException(nameof(mennyiseg));

            int termekId = Convert.ToInt32(termek["azonosito"]);
            // Example: 5 originally, 3 currently and a pending -1 give 5 - 3 - (-1) = 3
            // restorable. Adding 4 would then restore 3 at the original price and add 1 at the
            // current price.
            decimal potolhato = PotolhatoMennyiseg(termekId);
            _aktualis.EredetiTetelekTermekenkent.TryGetValue(termekId, out var eredetiTetel);
            decimal egyszerusitheto = eredetiTetel == null || AfaJellegKezelo.Normalizal(eredetiTetel.AfaJelleg) != ""
                ? 0m
                : Math.Min(mennyiseg, Math.Max(0m, potolhato));
            decimal ujAfa = 0m;
            // The product's VAT rate is only needed for the remainder. It is checked before either
            // part is posted, so a failure adds nothing.
            if (mennyiseg > egyszerusitheto && !AfaKezelo.TryAfaSzazalek(termek, out ujAfa))
            {
                HangtalanMessageBox.Show(this, "A kiválasztott termék áfakulcsa nem értelmezhető.", "Módosítás",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                return;
            }

            if (egyszerusitheto > 0m)
            {
                // The template line has quantity 1. The actual amount travels as the change
                // argument.
                HozzaadMennyisegValtozast(new BizonylatKorrekcioTetel
                {
                    TermekId = eredetiTetel.TermekId,
                    TermekNev = eredetiTetel.TermekNev,
                    Mennyiseg = 1m,
                    Me = eredetiTetel.Me,
                    Afa = eredetiTetel.Afa,
                    AfaJelleg = eredetiTetel.AfaJelleg,
                    NettoEgysegar = eredetiTetel.NettoEgysegar,
                    BruttoEgysegar = eredetiTetel.BruttoEgysegar
                }, egyszerusitheto);
                mennyiseg -= egyszerusitheto;
                if (mennyiseg == 0m) return;
            }

            // The current gross price is rounded to its official value, with a missing price taken
            // as 0, and the net price is derived from it with the product's VAT rate.
            decimal ar = PenzugyiErtekKezelo.HivatalosErtek(termek.IsNull("ar") ? 0m : Convert.ToDecimal(termek["ar"]));
            decimal nettoAr = AfaJellegKezelo.NettoEgysegarFelszamitottArbol(ar, ujAfa, "");
            HozzaadMennyisegValtozast(new BizonylatKorrekcioTetel
            {
                TermekId = termekId,
                TermekNev = termek.IsNull("nev") ? "" : termek["nev"].ToString(),
                Mennyiseg = 1m,
                Me = termek.IsNull("me") ? "" : termek["me"].ToString(),
                Afa = ujAfa,
                NettoEgysegar = nettoAr,
                BruttoEgysegar = ar
            }, mennyiseg);
        }

        /// <summary>
        /// Restorable quantity of a product: its original total minus its current total minus what
        /// the pending correction lines already add. The result can be negative.
        /// </summary>
        private decimal PotolhatoMennyiseg(int termekId)
        {
            _aktualis.EredetiOsszMennyisegTermekenkent.TryGetValue(termekId, out decimal eredeti);

            decimal aktualis = _aktualis.Tetelek
                .Where(tetel => tetel.TermekId == termekId)
                .Sum(tetel => tetel.Mennyiseg);

            decimal aKorrekcioban = _korrekcioTetelek
                .Where(tetel => tetel.TermekId == termekId)
                .Sum(tetel => tetel.Mennyiseg);

            return eredeti - aktualis - aKorrekcioban;
        }

        private void KorrekcioGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Deferred to background priority so it runs after the edited value has reached the
            // item. The gross unit price is then rounded to its official value, and the net price
            // is recomputed from it with the line's VAT and VAT nature.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                var tetel = e.Row?.Item as BizonylatKorrekcioTetel;
                if (tetel != null)
                {
                    tetel.BruttoEgysegar = PenzugyiErtekKezelo.HivatalosErtek(tetel.BruttoEgysegar);
                    tetel.NettoEgysegar = AfaJellegKezelo.NettoEgysegarFelszamitottArbol(tetel.BruttoEgysegar, tetel.Afa, tetel.AfaJelleg);
                }
                FrissitOsszegeket();
            }));
        }

        /// <summary>
        /// Central recalculation. It rebuilds the price lines first because they feed the
        /// correction total, shows the correction, the result (current total plus correction) and
        /// the previously settled amount, and finally refreshes the returned-quantity boxes.
        /// </summary>
        private void FrissitOsszegeket()
        {
            FrissitUjEgysegarKorrekciokat();
            decimal korrekcioBrutto = BizonylatKorrekcioKezelo.TervezettKorrekcioBrutto(
                _adatbazis, _eredeti, _korrekcioTetelek, _korrekcioTipus == "ervenytelenites");
            decimal eredmenyBrutto = _aktualis.BruttoVegosszeg + korrekcioBrutto;

            korrekcioOsszegText.Text = PenzugyiErtekKezelo.FormazMegjelenitesre(korrekcioBrutto) + " Ft";
            eredmenyOsszegText.Text = "Eredmény: " +
                                      PenzugyiErtekKezelo.FormazMegjelenitesre(eredmenyBrutto) + " Ft";
            korabbanFizetettText.Text = "Korábban rendezett: " +
                                        PenzugyiErtekKezelo.FormazMegjelenitesre(_aktualis.KorabbanFizetettOsszeg) +
                                        " Ft";

            var fizetesiMod = (fizetesiModCombo.SelectedItem as FizetesiModElem)?.Ertek;
            // The payable text is only updated when a payment method is selected. A negative
            // result is labelled as change to give back.
            if (!string.IsNullOrWhiteSpace(fizetesiMod))
            {
                decimal fizetendo = FizetesiOsszegKezelo.KiszamitKorrekcioFizetendoOsszeget(
                    eredmenyBrutto,
                    _aktualis.KorabbanFizetettOsszeg,
                    fizetesiMod);

                fizetendoText.Text = (fizetendo < 0m ? "Visszajáró összeg: " : "Fizetendő: ") +
                                     PenzugyiErtekKezelo.FormazMegjelenitesre(fizetendo) + " Ft";
            }
            FrissitVisszahozottMezoket();
        }

        private void Rogzites_Click(object sender, RoutedEventArgs e)
        {
            // Both overlay sets are revalidated before anything is committed, so an invalid box
            // stops the save and receives focus.
            if (!EllenorizVisszahozottMezoket() ||
                !EllenorizUjEgysegarMezoket())
            {
                return;
            }
            // Commits the pending cell edit and then the row edit of the correction grid.
            korrekcioGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            korrekcioGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Blocks until the dispatcher has processed queued work down to background priority,
            // including the deferred CellEditEnding rounding, so the lines are final when saved.
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
            var fizetesiMod = (fizetesiModCombo.SelectedItem as FizetesiModElem)?.Ertek;
            var eredmeny = Ment(fizetesiMod);

            // A failed save shows the returned message as a warning and keeps the dialog open for
            // changes.
            if (!eredmeny.Sikeres)
            {
                HangtalanMessageBox.Show(this, eredmeny.Uzenet, eredmeny.Cim,
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                return;
            }

            // On success the new document ID is exposed to the caller, and setting DialogResult
            // closes the dialog.
            UjBizonylatId = eredmeny.UjBizonylatId;
            HangtalanMessageBox.Show(this, eredmeny.Uzenet, eredmeny.Cim,
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
            DialogResult = true;
        }

        /// <summary>
        /// Passes the lines, reason and payment method (the original's method if none is selected)
        /// to the shared save routine. It also passes a callback that persists the data set through
        /// the SQLite service, with a flag telling whether the original is a receipt.
        /// </summary>
        private BizonylatKorrekcioMentesEredmeny Ment(string fizetesiMod)
        {
            return BizonylatKorrekcioKezelo.MentKorrekciot(
                _adatbazis,
                _eredeti,
                _korrekcioTipus,
                _korrekcioTetelek,
                okText.Text,
                fizetesiMod ?? _eredeti?.FizetesiMod,
                () => SqliteAdatbazisService.MentBizonylatKorrekciotAtomikusan(
                    _adatbazis,
                    _eredeti?.TipusKulcs == "nyugta"),
                _eredeti.SzamlaKategoria);
        }

        private void Megse_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        /// <summary>
        /// Applies input restrictions to the grid's editing text box based on the column header.
        /// Headers starting with "Mennyiség" get the quantity rules, and headers containing
        /// "egységár" in any letter case get the amount rules.
        /// </summary>
        private static void KorrekcioGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            var szerkeszto = KeresTextBoxot(e?.EditingElement);
            if (szerkeszto == null)
                return;

            string fejlec = e.Column?.Header as string ?? "";
            if (fejlec.StartsWith("Mennyiség", StringComparison.Ordinal))
                BeviteliKorlatKezelo.Korlatoz(szerkeszto, BeviteliMezoosztaly.Mennyiseg);
            else if (fejlec.Contains("egységár", StringComparison.OrdinalIgnoreCase))
                BeviteliKorlatKezelo.Korlatoz(szerkeszto, BeviteliMezoosztaly.Osszeg);
        }

        /// <summary>
        /// Depth-first search returning the root itself if it is a TextBox, otherwise the first
        /// TextBox found below it, or null.
        /// </summary>
        private static TextBox KeresTextBoxot(DependencyObject gyoker)
        {
            if (gyoker == null)
                return null;
            if (gyoker is TextBox szerkeszto)
                return szerkeszto;

            int gyermekek = VisualTreeHelper.GetChildrenCount(gyoker);
            for (int i = 0; i < gyermekek; i++)
            {
                var talalat = KeresTextBoxot(VisualTreeHelper.GetChild(gyoker, i));
                if (talalat != null)
                    return talalat;
            }
            return null;
        }

        /// <summary>
        /// Label and value pair for the payment method combo box. DisplayMemberPath and
        /// SelectedValuePath refer to these property names by string.
        /// </summary>
        private sealed class FizetesiModElem
        {
            internal FizetesiModElem(string felirat, string ertek)
            {
                Felirat = felirat;
                Ertek = ertek;
            }

            public string Felirat { get; }
            public string Ertek { get; }
        }
    }
}
