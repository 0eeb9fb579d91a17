/*
 * A product-picking dialog over a DataTable. The grid shows a DataView that hides inactive rows
 * unless they are allowed and can also be narrowed by category. Typed text jumps to matches in the
 * column chosen by sorting, and a scanned barcode selects its product. Constructor flags decide
 * which context-menu items exist: new product from an invoice line, new product from a selected
 * row, sample choice, or row deletion. Accepting by button, double-click or the sample menu item
 * first finishes any scheduled search, then stores the selected row in KivalasztottTermek and sets
 * DialogResult to true. Most handlers cancel the scheduled search with
 * TablaKeresesUtemezo.Megszakit before they change the selection themselves.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LELTAR_WPF
{
    public partial class KorrekcioTermekValasztoWindow
    {
        private readonly DataTable? _leltar;
        private readonly DataView? _view;
        private readonly TablaKeresoOszlopKezelo _keresoOszlop;
        private readonly bool _inaktivakIs;

        /// <summary>
        /// Passes no creation callbacks, so no "new product" items are added, and the default flags
        /// mean the row-deletion menu is attached.
        /// </summary>
        public KorrekcioTermekValasztoWindow(DataTable leltar, string? muveletCim = null) : this(leltar, muveletCim, null, null) { }

        internal KorrekcioTermekValasztoWindow(DataTable leltar, string? muveletCim, Func<Window, int?>? ujTermekLetrehozasa,
            Func<Window, DataRow, int?>? ujTermekMintabol = null, bool mintaValasztas = false, bool inaktivakIs = false,
            bool csakValasztas = false, bool kategoriaSzures = false)
        {
            _leltar = leltar;
            _inaktivakIs = inaktivakIs;

            InitializeComponent();

            if (!string.IsNullOrWhiteSpace(muveletCim))
            {
                Title = muveletCim;
                cimSzoveg.Text = muveletCim;
            }

            // A null table leaves _view null, and the methods below that need the view return
            // early or use null-conditional access.
            _view = leltar == null ? null : new DataView(leltar);
            termekGrid.ItemsSource = _view;
            _keresoOszlop = new TablaKeresoOszlopKezelo(termekGrid, keresesText, keresesOszlopCimke);
            // The handler is not stored in a field, and scanned codes are acted on only while the
            // window is visible and enabled.
            new VonalkodBevitelKezelo(this, KijelolBeolvasottTermeket, () => IsVisible && IsEnabled);
            // Any selection change, including a manual one, hides the barcode status message.
            termekGrid.SelectionChanged += (_, _) => vonalkodAllapot.Visibility = Visibility.Collapsed;

            if (ujTermekLetrehozasa != null)
            {
                var ujTermek = new MenuItem { Header = "Új termék a számlatételből" };
                ujTermek.Click += (_, _) => UjTermeketValaszt(ujTermekLetrehozasa(this));
                termekGrid.ContextMenu = new ContextMenu { Items = { ujTermek } };
            }
            if (ujTermekMintabol != null)
            {
                // When both callbacks are given, this item is appended to the menu that already
                // holds the invoice item.
                var menu = termekGrid.ContextMenu ?? (termekGrid.ContextMenu = new ContextMenu());
                var mintabol = new MenuItem { Header = "Új termék ebből", IsEnabled = false };
                menu.Items.Add(mintabol);
                // The item is enabled only if a row is selected at the moment the menu opens.
                menu.Opened += (_, _) => mintabol.IsEnabled = termekGrid.SelectedItem is DataRowView;
                mintabol.Click += (_, _) =>
                {
                    if (termekGrid.SelectedItem is DataRowView sor) UjTermeketValaszt(ujTermekMintabol(this, sor.Row));
                };
            }
            // Sample-choice mode replaces the whole context menu, including any items added above,
            // and gets no deletion item; choose-only mode also gets no deletion item.
            if (mintaValasztas)
                BeallitMintaValasztoMenut();
            else if (!csakValasztas)
                TermekTablaTorlesMenu.Kapcsol(termekGrid, sor => TermekTablaTorlesMenu.TorolTulajdonoson(this, sor));
            if (csakValasztas) hozzaadasGomb.Content = "Kiválasztás";

            if (kategoriaSzures)
            {
                keresesOszlop.MaxWidth = 280;
                kategoriaCombo.Visibility = Visibility.Visible;
                kategoriaCombo.ItemsSource = TermekTablaSzuresKezelo.KategoriaValasztek(_leltar);
                // Index 0 means "no category filter" both in FrissitAlapSzurest and in
                // UjTermeketValaszt.
                kategoriaCombo.SelectedIndex = 0;
                kategoriaCombo.SelectionChanged += KategoriaCombo_SelectionChanged;
            }

            // Applied once before the window is shown, so inactive rows are already hidden at
            // first display.
            FrissitAlapSzurest();

            // The default sort and the search-box focus are queued on the dispatcher at Input
            // priority once the window has loaded.
            Loaded += (_, _) =>
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
                {
                    BiztositAlapRendezest();
                    TablaKeresesKezelo.FokuszalKeresore(keresesText);
                });
        }

        /// <summary>A dialógus lezárásakor visszaadott termék-összes-adatú rekord.</summary>
        public DataRow? KivalasztottTermek { get; private set; }

        /// <summary>
        /// The barcode is looked up in the whole DataSet, and the single hit is then searched for
        /// in the filtered view. Zero hits shows "no product", more than one shows "several
        /// products", and one hit that the filter hides shows "not selectable here".
        /// </summary>
        private void KijelolBeolvasottTermeket(string kod)
        {
            TablaKeresesUtemezo.Megszakit(termekGrid);
            var termekek = MunkalapUzletiLogika.KeresTermekeketVonalkodAlapjan(_leltar?.DataSet, kod);
            var talalat = termekek.Count == 1
                ? _view?.Cast<DataRowView>().FirstOrDefault(sor => sor.Row == termekek[0])
                : null;
            if (talalat == null)
            {
                termekGrid.SelectedItem = null;
                vonalkodAllapot.Text = termekek.Count > 1
                    ? "A vonalkód több termékhez tartozik. Válaszd ki a terméket kézzel."
                    : termekek.Count == 1
                        ? "A beolvasott termék ebben a választóban nem választható."
                        : "A beolvasott vonalkódhoz nincs termék.";
                vonalkodAllapot.Visibility = Visibility.Visible;
            }
            else
            {
                vonalkodAllapot.Visibility = Visibility.Collapsed;
                termekGrid.SelectedItem = talalat;
                // Scrolling happens only while the window is visible, the same row is still
                // selected and no search is running.
                TablaKeresesKezelo.GorgetTalalatotTetejere(termekGrid, talalat, () => IsVisible && ReferenceEquals(termekGrid.SelectedItem, talalat) && !TablaKeresesUtemezo.Folyamatban(termekGrid));
            }
        }

        /// <summary>
        /// In this mode the only context-menu item accepts the selected row exactly as the button
        /// does. A right-click first cancels the pending search and hands the click to
        /// KijelolJobbklikkeltSort.
        /// </summary>
        private void BeallitMintaValasztoMenut()
        {
            hozzaadasGomb.Content = "Minta kiválasztása";
            var ujTermek = new MenuItem { Header = "Új termék ebből a mintából", IsEnabled = false };
            void UjTermeketMegkezd(object sender, MouseButtonEventArgs e)
            {
                TablaKeresesUtemezo.Megszakit(termekGrid);
                TermekTablaTorlesMenu.KijelolJobbklikkeltSort(sender, e);
            }
            termekGrid.ContextMenu = new ContextMenu { Items = { ujTermek } };
            termekGrid.PreviewMouseRightButtonDown += UjTermeketMegkezd;
            termekGrid.ContextMenu.Opened += (_, _) => ujTermek.IsEnabled = termekGrid.SelectedItem is DataRowView;
            ujTermek.Click += (_, _) =>
            {
                TablaKeresesUtemezo.Megszakit(termekGrid);
                Elfogad();
            };
        }

        private void UjTermeketValaszt(int? termekId)
        {
            // A null id, meaning the callback created nothing, leaves the selection unchanged.
            if (termekId is not int id) return;
            DataRowView? UjSor() => termekGrid.Items.OfType<DataRowView>().FirstOrDefault(sor => sor.Row.Field<int>("azonosito") == id);
            var talalat = UjSor();
            if (talalat == null && kategoriaCombo.SelectedIndex > 0)
            {
                // A friss új terméket a kategóriaszűrő kiszűrhetné; ilyenkor szűretlen nézetre váltunk, és úgy választjuk ki.
                kategoriaCombo.SelectedIndex = 0;
                // Setting the index to 0 raises KategoriaCombo_SelectionChanged, which re-filters
                // the view synchronously, so the retry sees the unfiltered rows. For example, a
                // new product with id 57 hidden by category "X" is found only after this reset.
                talalat = UjSor();
            }
            if (talalat == null) return;
            TablaKeresesUtemezo.Megszakit(termekGrid);
            termekGrid.SelectedItem = talalat;
            termekGrid.ScrollIntoView(talalat);
        }

        private void KeresesText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The null check covers TextChanged firing while the XAML is still loading, before the
            // named elements are assigned.
            if (vonalkodAllapot != null) vonalkodAllapot.Visibility = Visibility.Collapsed;
            GorgetKeresesiTalalatra();
        }

        private void KategoriaCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The order matters: cancel the old search, re-filter, then rerun the search on the
            // newly filtered view.
            TablaKeresesUtemezo.Megszakit(termekGrid);
            vonalkodAllapot.Visibility = Visibility.Collapsed;
            FrissitAlapSzurest();
            GorgetKeresesiTalalatra();
        }

        private void FrissitAlapSzurest()
        {
            if (_view == null) return;

            // If the table has an "aktiv" column and inactive rows are not allowed, the base
            // filter is "aktiv = true"; otherwise it is an empty string.
            var belso = !_inaktivakIs && _leltar!.Columns.Contains("aktiv") ? "aktiv = true" : "";
            var kat = kategoriaCombo.SelectedIndex > 0 ? kategoriaCombo.SelectedItem as string : null;
            TermekTablaSzuresKezelo.SzukitKategoriara(_view, kat, belso);
        }

        /// <summary>Nyíláskor, ha még nincs aktív rendezés, név szerint növekvő sorrendbe rendez.</summary>
        private void BiztositAlapRendezest()
        {
            // Does nothing when a column is already sorted or when no column has the
            // SortMemberPath "nev", compared case-insensitively.
            if (_view == null || TablaKeresesKezelo.AktivRendezoOszlop(termekGrid) != null) return;
            var nevOszlop = termekGrid.Columns.FirstOrDefault(oszlop => string.Equals(oszlop.SortMemberPath, "nev", StringComparison.OrdinalIgnoreCase));
            if (nevOszlop == null) return;
            TablaKeresesKezelo.BeallitEgyOszloposRendezest(_view, termekGrid, nevOszlop, TablaKeresesKezelo.EgyszeruSortKifejezes("nev", System.ComponentModel.ListSortDirection.Ascending), System.ComponentModel.ListSortDirection.Ascending);
            _keresoOszlop.FrissitFeliratot();
        }

        private void TermekGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (_view == null || e.Column == null) return;

            var oszlop = e.Column.SortMemberPath;
            // Columns that do not map to a table column keep the DataGrid's own sorting, because
            // e.Handled stays false.
            if (string.IsNullOrWhiteSpace(oszlop) || _view.Table?.Columns.Contains(oszlop) != true) return;

            e.Handled = true;
            var irany = TablaKeresesKezelo.KovetkezoRendezesIrany(e.Column);
            TablaKeresesKezelo.BeallitEgyOszloposRendezest(
                _view,
                termekGrid,
                e.Column,
                TablaKeresesKezelo.EgyszeruSortKifejezes(oszlop, irany),
                irany);
            // The sorted column becomes the search column, so the current text is searched again
            // in that column and focus returns to the search box.
            _keresoOszlop.Valaszt(e.Column);
            GorgetKeresesiTalalatra();
            TablaKeresesKezelo.FokuszalKeresore(keresesText, true);
        }

        private void TermekGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => TablaKeresesKezelo.AtirGepelestKeresobe(keresesText, e);

        private void GorgetKeresesiTalalatra()
        {
            TablaKeresesUtemezo.Megszakit(termekGrid);
            if (_view == null || string.IsNullOrWhiteSpace(keresesText?.Text)) return;

            var rendezett = _keresoOszlop?.AktivOszlop;
            var mezo = rendezett?.SortMemberPath;
            // A search needs non-blank text and an active search column.
            if (string.IsNullOrWhiteSpace(mezo)) return;

            var szoveg = keresesText.Text;
            // The search text is captured now, and the last delegate keeps the search valid only
            // while the same column is still the active search column.
            TablaKeresesUtemezo.Keres(termekGrid, keresesText, _view, () => TablaKeresesKezelo.KezdoTalalatKeresesiLepesek(_view, mezo, szoveg), () => ReferenceEquals(rendezett, _keresoOszlop?.AktivOszlop));
        }

        private void TermekGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The double-clicked row is selected through the search-column helper before the
            // dialog accepts it.
            _keresoOszlop.KijelolElsoKattintottSort();
            Elfogad();
        }

        private void Hozzaadas_Click(object sender, RoutedEventArgs e)
        {
            Elfogad();
        }

        private void Elfogad()
        {
            // If the scheduled search cannot be finished now, the dialog stays open.
            if (!TablaKeresesUtemezo.BefejezMost(termekGrid)) return;

            if (termekGrid.SelectedItem is not DataRowView sor) return;
            KivalasztottTermek = sor.Row;
            // Setting DialogResult closes a window that was shown with ShowDialog.
            DialogResult = true;
        }

        private void Megse_Click(object sender, RoutedEventArgs e)
        {
            // KivalasztottTermek stays unset on cancel.
            DialogResult = false;
        }
    }
}
