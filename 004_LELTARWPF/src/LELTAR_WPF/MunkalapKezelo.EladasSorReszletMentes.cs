/*
 * Handles the sales-line detail editor and the Excel goods-receipt view of a worksheet.
 * Double-clicking a data cell closes quick entry and opens the detail editor focused on the
 * clicked column. Closing that editor clears its host and collapses the row details. Saving goes
 * through MentEladasTetelSzerkesztest, which validates a dictionary of edited values and writes
 * them into the DataRow, using TrySzamolEladasKedvezmenyHarmast to turn whichever price field was
 * edited last into a discounted unit price. The shared field _aktivEladasSorReszletSzerkeszto
 * holds the single open editor, and ElfogadAktivEladasTetelSzerkesztoket commits every open editor
 * in a fixed order before the sales data is used.
 */
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;
using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        /// <summary>
        /// Shows the message in the editor's error area, then focuses the offending field and
        /// selects its text so it can be retyped. It always returns false, so a validating caller
        /// can return its result directly.
        /// </summary>
        static bool JelezEladasSorReszletHibat(EladasSorReszletSzerkesztoAllapot allapot, string uzenet, TextBox mezo)
        {
            MutatAdatbeviteliHibat(allapot.Hiba, uzenet);
            mezo.Focus();
            mezo.SelectAll();
            return false;
        }

        /// <summary>
        /// A blank field counts as success with a null value, meaning no discount. Only text that
        /// TryParseDecimalBevitel rejects gives false.
        /// </summary>
        static bool TryOlvasEladasKedvezmenyMezot(TextBox mezo, out decimal? ertek)
        {
            ertek = null;

            if (string.IsNullOrWhiteSpace(mezo.Text))
            {
                return true;
            }

            if (!TryParseDecimalBevitel(mezo.Text, out decimal ertekSzam))
            {
                return false;
            }

            ertek = ertekSzam;
            return true;
        }

        /// <summary>
        /// Acts only when the given state is still the active editor, so a stale or already closed
        /// state is ignored. The host stored in the state is cleared, and so is any host found by
        /// searching the row's current container, when that is a different control. Row details are
        /// collapsed only when the item is still in the grid.
        /// </summary>
        void BezarEladasSorReszletSzerkesztot(EladasSorReszletSzerkesztoAllapot allapot)
        {
            if (allapot == null || !ReferenceEquals(_aktivEladasSorReszletSzerkeszto, allapot))
            {
                return;
            }

            ContentControl? megjeleniteniHely = allapot.Hely;
            // ContainerFromItem gives no container for a row that has not been generated, and then
            // the search receives null and returns null.
            ContentControl? keresettHely = KeresEladasSorReszletHelyet(allapot.Racs?.ItemContainerGenerator.ContainerFromItem(allapot.SorNezet) as DataGridRow);

            if (megjeleniteniHely != null)
            {
                megjeleniteniHely.Content = null;
            }

            if (keresettHely != null && !ReferenceEquals(keresettHely, megjeleniteniHely))
            {
                keresettHely.Content = null;
            }

            allapot.Hely = null;
            _aktivEladasSorReszletSzerkeszto = null;
            TorolSzerkesztettEladasOsszeget();

            if (allapot.Racs != null && allapot.SorNezet != null && allapot.Racs.Items.Contains(allapot.SorNezet))
            {
                allapot.Racs.SetDetailsVisibilityForItem(allapot.SorNezet, Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first ContentControl whose Tag text equals
        /// EladasSorReszletHelyTag, compared ordinally. Each child is tested before its own
        /// descendants are searched, and the search returns null for a null root or when nothing
        /// matches.
        /// </summary>
        static ContentControl? KeresEladasSorReszletHelyet(DependencyObject? gyoker)
        {
            if (gyoker == null)
            {
                return null;
            }

            int gyermekekSzama = System.Windows.Media.VisualTreeHelper.GetChildrenCount(gyoker);
            for (int i = 0; i < gyermekekSzama; i++)
            {
                DependencyObject gyermek = System.Windows.Media.VisualTreeHelper.GetChild(gyoker, i);
                if (gyermek is ContentControl kezelo
                    && string.Equals(kezelo.Tag?.ToString(), EladasSorReszletHelyTag, StringComparison.Ordinal))
                {
                    return kezelo;
                }

                ContentControl? talalat = KeresEladasSorReszletHelyet(gyermek);
                if (talalat != null)
                {
                    return talalat;
                }
            }

            return null;
        }

        /// <summary>
        /// Falls back to the quantity field when the column has no matching field. Focusing is
        /// queued on the dispatcher so that it runs after the current work, and it is skipped if
        /// the field is no longer visible by then.
        /// </summary>
        static void FokuszalEladasSorReszletSzerkesztore(EladasSorReszletSzerkesztoAllapot allapot, string? kezdoFokuszOszlop)
        {
            TextBox? mezo = EladasSorReszletMezo(allapot, kezdoFokuszOszlop) ?? allapot?.Mennyiseg;
            if (mezo == null)
            {
                return;
            }

            _ = mezo.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (mezo.IsVisible)
                {
                    mezo.Focus();
                    mezo.SelectAll();
                }
            }));
        }

        /// <summary>
        /// Maps a data column name to its editor TextBox with exact, case-sensitive matching; any
        /// other name, or a missing state, gives null.
        /// </summary>
        static TextBox? EladasSorReszletMezo(EladasSorReszletSzerkesztoAllapot? allapot, string? oszlopNev)
        {
            if (allapot == null || string.IsNullOrEmpty(oszlopNev))
            {
                return null;
            }

            if (string.Equals(oszlopNev, "mennyiség", StringComparison.Ordinal))
            {
                return allapot.Mennyiseg;
            }

            if (string.Equals(oszlopNev, "BRUTTO", StringComparison.Ordinal))
            {
                return allapot.Brutto;
            }

            if (string.Equals(oszlopNev, "eredeti_brutto_egysegar", StringComparison.Ordinal))
            {
                return allapot.EredetiBrutto;
            }

            if (string.Equals(oszlopNev, "kedvezmeny_szazalek", StringComparison.Ordinal))
            {
                return allapot.KedvezmenySzazalek;
            }

            if (string.Equals(oszlopNev, "kedvezmeny_egysegosszeg", StringComparison.Ordinal))
            {
                return allapot.KedvezmenyEgysegOsszeg;
            }

            return null;
        }

        /// <summary>
        /// Null is shown as an empty field rather than as zero.
        /// </summary>
        static string FormazEladasMezot(decimal? ertek)
        {
            return ertek.HasValue
                ? PenzugyiErtekKezelo.FormazMegjelenitesre(ertek.Value)
                : "";
        }

        /// <summary>
        /// Returns true when no detail editor is open; otherwise it returns the save result, so a
        /// failed validation keeps the editor open.
        /// </summary>
        internal bool ElfogadAktivEladasSorReszletSzerkesztot()
        {
            return _aktivEladasSorReszletSzerkeszto == null || MentEladasSorReszletSzerkesztot(_aktivEladasSorReszletSzerkeszto);
        }

        /// <summary>
        /// Commits pending edits in order: quick-entry adorner, detail editor, general-discount
        /// input, then the grid's cell and row. It stops at the first refusal. Data that does not
        /// belong to the active worksheet is left alone and reported as accepted.
        /// </summary>
        internal bool ElfogadAktivEladasTetelSzerkesztoket(EladasiMunkalapAdatok? eladasiAdatok)
        {
            if (eladasiAdatok == null || aktivMunkalap == null || !ReferenceEquals(aktivMunkalap.EladasiAdatok, eladasiAdatok))
            {
                return true;
            }

            if (_aktivTetelGyorsFelviteliAdorner != null
                && !_aktivTetelGyorsFelviteliAdorner.KenyszeritettElfogadas())
            {
                return false;
            }

            if (!ElfogadAktivEladasSorReszletSzerkesztot())
            {
                return false;
            }

            // A null delegate yields null, which is not false, so this step passes when no
            // general-discount input is wired.
            if (elfogadAltalanosKedvezmenyBevitelt?.Invoke() == false)
            {
                return false;
            }

            if (aktivEladasRacs != null)
            {
                // Both commits run before the check, so the row commit is attempted even when the
                // cell commit fails.
                bool cellaElfogadva = aktivEladasRacs.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                bool sorElfogadva = aktivEladasRacs.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                if (!cellaElfogadva || !sorElfogadva)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The event is marked handled only when the editor actually opened, so other double-clicks
        /// keep the grid's default behaviour. The clicked column's SortMemberPath tells the editor
        /// which field to focus.
        /// </summary>
        void EladasTetelRacs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataGridCell? cella = SorSzerkesztoAdorner.KeresKattintottAdatCellat(e.OriginalSource);
            if (cella == null)
            {
                return;
            }

            if (sender is not DataGrid racs)
            {
                return;
            }

            ZarBeAktivTetelGyorsFelvitelt();
            if (NyitEladasSorReszletSzerkesztot(aktivMunkalap, racs, cella.Column.SortMemberPath))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Derives the discounted unit price, discount amount and percentage from whichever of the
        /// three was edited, taking the undiscounted price as the base. It returns false for an
        /// unknown source column or an out-of-range value. For example, with an original of 1000
        /// and BRUTTO 800, the amount is 200 and the percentage is 200 / 1000 * 100 = 20, both
        /// passed through HivatalosErtek.
        /// </summary>
        internal static bool TrySzamolEladasKedvezmenyHarmast(
            decimal eredetiBrutto,
            string? forrasOszlop,
            decimal? forrasErtek,
            out decimal? szazalek,
            out decimal? egysegOsszeg,
            out decimal kedvezmenyesBrutto)
        {
            szazalek = null;
            egysegOsszeg = null;
            kedvezmenyesBrutto = eredetiBrutto;

            // A missing percentage counts as 0 and is only accepted when it lies between 0 and
            // 100, inclusive.
            if (string.Equals(forrasOszlop, "kedvezmeny_szazalek", StringComparison.Ordinal))
            {
                decimal kedvezmenySzazalek = forrasErtek ?? 0m;
                if (kedvezmenySzazalek < 0m || kedvezmenySzazalek > 100m)
                {
                    return false;
                }

                egysegOsszeg = MunkalapUzletiLogika.KedvezmenyEgysegOsszeg(eredetiBrutto, kedvezmenySzazalek);
                kedvezmenyesBrutto = MunkalapUzletiLogika.KedvezmenyesArKedvezmenyOsszegbol(eredetiBrutto, egysegOsszeg.Value);
            }
            else if (string.Equals(forrasOszlop, "kedvezmeny_egysegosszeg", StringComparison.Ordinal))
            {
                // The discount amount may not exceed the original price, so the discounted price
                // cannot become negative.
                decimal kedvezmenyOsszeg = forrasErtek ?? 0m;
                if (kedvezmenyOsszeg < 0m || kedvezmenyOsszeg > eredetiBrutto)
                {
                    return false;
                }

                kedvezmenyesBrutto = MunkalapUzletiLogika.KedvezmenyesArKedvezmenyOsszegbol(eredetiBrutto, kedvezmenyOsszeg);
                egysegOsszeg = MunkalapUzletiLogika.KedvezmenyesArKedvezmenyOsszegbol(eredetiBrutto, kedvezmenyesBrutto);
            }
            else if (string.Equals(forrasOszlop, "BRUTTO", StringComparison.Ordinal))
            {
                // A price at or above the original leaves the amount null, which the check below
                // turns into "no discount".
                if (!forrasErtek.HasValue || forrasErtek.Value < 0m)
                {
                    return false;
                }

                kedvezmenyesBrutto = PenzugyiErtekKezelo.HivatalosErtek(forrasErtek.Value);
                if (kedvezmenyesBrutto < eredetiBrutto)
                {
                    egysegOsszeg = PenzugyiErtekKezelo.HivatalosErtek(eredetiBrutto - kedvezmenyesBrutto);
                }
            }
            else
            {
                return false;
            }

            // A zero or missing discount, or a zero original price, clears both outputs and still
            // succeeds; the zero-price check also keeps the percentage division from dividing by
            // zero.
            if (!egysegOsszeg.HasValue || egysegOsszeg.Value <= 0m || eredetiBrutto <= 0m)
            {
                szazalek = null;
                egysegOsszeg = null;
                return true;
            }

            szazalek = PenzugyiErtekKezelo.HivatalosErtek(egysegOsszeg.Value / eredetiBrutto * 100m);
            return true;
        }

        /// <summary>
        /// Returns null when the row's table lacks the column or the cell is DBNull; otherwise
        /// Convert.ToDecimal converts the stored value.
        /// </summary>
        static decimal? EladasDecimalisErtek(DataRow sor, string oszlopNev)
        {
            return sor.Table.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
                ? Convert.ToDecimal(sor[oszlopNev])
                : null;
        }

        /// <summary>
        /// Line total from quantity and unit price via HivatalosSorOsszeg; null unless both cells
        /// hold values.
        /// </summary>
        static decimal? EladasBruttoErtekSzamitott(DataRow sor)
        {
            decimal? mennyiseg = EladasDecimalisErtek(sor, "mennyiség");
            decimal? brutto = EladasDecimalisErtek(sor, "BRUTTO");
            return mennyiseg.HasValue && brutto.HasValue
                ? PenzugyiErtekKezelo.HivatalosSorOsszeg(mennyiseg.Value, brutto.Value)
                : null;
        }

        /// <summary>
        /// Same as the full overload, with no sales data passed to the business-logic calls.
        /// </summary>
        internal static string? MentEladasTetelSzerkesztest(DataRow sor, IReadOnlyDictionary<string, object?> ertekek, string? utolsoModositottOszlopNev)
        {
            return MentEladasTetelSzerkesztest(null, sor, ertekek, utolsoModositottOszlopNev);
        }

        /// <summary>
        /// Validates the edited values and returns a user-facing Hungarian message on the first
        /// failure, or null after writing the row. Quantity must be a nonzero decimal and may be
        /// negative. BRUTTO must be a non-negative decimal. Discount fields may be absent or null,
        /// but if present they must be decimals within range.
        /// </summary>
        internal static string? MentEladasTetelSzerkesztest(
            EladasiMunkalapAdatok? eladasiAdatok,
            DataRow sor,
            IReadOnlyDictionary<string, object?> ertekek,
            string? utolsoModositottOszlopNev)
        {
            if (!ertekek.TryGetValue("mennyiség", out object? mennyisegObj) || mennyisegObj is not decimal || (decimal)mennyisegObj == 0m)
            {
                return "A mennyiség nem lehet 0.";
            }

            decimal mennyiseg = (decimal)mennyisegObj;
            if (!ertekek.TryGetValue("BRUTTO", out object? bruttoObj) || bruttoObj is not decimal || (decimal)bruttoObj < 0m)
            {
                return "A bruttó egységár nem lehet negatív.";
            }

            decimal brutto = (decimal)bruttoObj;
            if (!TryKedvezmenyErtek(ertekek, "kedvezmeny_szazalek", out decimal? szazalekMeret)
                || szazalekMeret.HasValue && (szazalekMeret.Value < 0m || szazalekMeret.Value > 100m))
            {
                return "A kedvezmény 0 és 100 közötti százalék lehet.";
            }

            if (!TryKedvezmenyErtek(ertekek, "kedvezmeny_egysegosszeg", out decimal? egysegOsszegMeret)
                || egysegOsszegMeret.HasValue && egysegOsszegMeret.Value < 0m)
            {
                return "A forintkedvezmény nem lehet negatív.";
            }

            // The base price starts from the row's stored original price, or the edited unit price
            // when none is stored. An edited original value replaces both.
            decimal eredetiBrutto = EladasDecimalisErtek(sor, "eredeti_brutto_egysegar") ?? brutto;
            if (ertekek.TryGetValue("eredeti_brutto_egysegar", out object? eredetiBruttoObj)
                && (eredetiBruttoObj is not decimal || (decimal)eredetiBruttoObj < 0m))
            {
                return "A kedvezmény nélküli bruttó egységár nem lehet negatív.";
            }

            // eredetiBruttoObj is null when the key was absent, so this applies only to a valid
            // edited original.
            if (eredetiBruttoObj is decimal ertek)
            {
                eredetiBrutto = ertek;
            }

            bool eredetiModositott = MunkalapUzletiLogika.SorEredetiBruttoEgysegar(sor) != eredetiBrutto;
            // The price is recalculated only when the last edited column is one of the three price
            // fields; otherwise the edited BRUTTO is written as it stands.
            bool tenylegesAratModositottak =
                string.Equals(utolsoModositottOszlopNev, "kedvezmeny_szazalek", StringComparison.Ordinal) ||
                string.Equals(utolsoModositottOszlopNev, "kedvezmeny_egysegosszeg", StringComparison.Ordinal) ||
                string.Equals(utolsoModositottOszlopNev, "BRUTTO", StringComparison.Ordinal);

            if (tenylegesAratModositottak)
            {
                // The edited column decides the source value: the percentage, the forint amount,
                // or the edited unit price.
                decimal? forrasErtek = string.Equals(utolsoModositottOszlopNev, "kedvezmeny_szazalek", StringComparison.Ordinal)
                    ? szazalekMeret
                    : string.Equals(utolsoModositottOszlopNev, "kedvezmeny_egysegosszeg", StringComparison.Ordinal)
                        ? egysegOsszegMeret
                        : brutto;

                decimal ujBrutto;
                if (!TrySzamolEladasKedvezmenyHarmast(eredetiBrutto, utolsoModositottOszlopNev, forrasErtek, out _, out _, out ujBrutto))
                {
                    return string.Equals(utolsoModositottOszlopNev, "kedvezmeny_egysegosszeg", StringComparison.Ordinal)
                        ? "A forintkedvezmény nem lehet nagyobb a bruttó egységárnál."
                        : "A kedvezmény értéke érvénytelen.";
                }

                brutto = ujBrutto;
            }

            // Read before the write below, because once the new quantity is stored the comparison
            // would always see no change.
            bool mennyisegModositott = sor.IsNull("mennyiség") || Convert.ToDecimal(sor["mennyiség"]) != mennyiseg;
            sor["mennyiség"] = mennyiseg;
            if (eredetiModositott)
            {
                sor["eredeti_brutto_egysegar"] = eredetiBrutto;
            }
            // A recalculated price goes through BeallitTetelTenylegesArat; otherwise BRUTTO is
            // stored directly and the discount display columns are refreshed from the row.
            if (tenylegesAratModositottak)
            {
                MunkalapUzletiLogika.BeallitTetelTenylegesArat(eladasiAdatok, sor, brutto);
            }
            else
            {
                sor["BRUTTO"] = brutto;
                MunkalapUzletiLogika.FrissitEladasKedvezmenyMegjelenitest(sor);
            }
            // Only quantity or original-price changes are marked as saved-item modifications here.
            if (mennyisegModositott || eredetiModositott)
            {
                MunkalapUzletiLogika.JelolMentettTetelModositast(eladasiAdatok, sor);
            }

            return null;
        }

        /// <summary>
        /// An absent or null entry succeeds with null. Any other non-decimal object fails, which
        /// the caller reports as a range error.
        /// </summary>
        static bool TryKedvezmenyErtek(IReadOnlyDictionary<string, object?> ertekek, string oszlopNev, out decimal? ertek)
        {
            ertek = null;
            if (!ertekek.TryGetValue(oszlopNev, out object? ertekObj) || ertekObj == null)
            {
                return true;
            }

            if (ertekObj is not decimal ertekSzam)
            {
                return false;
            }

            ertek = ertekSzam;
            return true;
        }

        /// <summary>
        /// Builds the receipt area in one of two modes. With the column mapping open, the preview
        /// grid becomes the source grid and there is no body grid. Otherwise a single work grid
        /// serves both roles, and the product-search and barcode panels are layered over it.
        /// </summary>
        FrameworkElement LetrehozExcelBevetelezesReszt(
            MunkalapAllapot munkalap, ExcelBevetelezesImportAllapot allapot, Grid panelHordozo, out DataGrid racs)
        {
            if (allapot.MappingNyitva)
            {
                FrameworkElement mappingNezet = LetrehozExcelBevetelezesEloNezetet(allapot, out DataGrid forrasRacs);
                aktivExcelBevetelezesForrasRacs = forrasRacs;
                aktivExcelBevetelezesTorzsRacs = null;
                racs = forrasRacs;
                return mappingNezet;
            }

            Grid munkaNezet = new Grid();
            DataGrid munkaRacs = LetrehozExcelBevetelezesRacsot(munkalap, allapot);
            aktivExcelBevetelezesForrasRacs = munkaRacs;
            aktivExcelBevetelezesTorzsRacs = munkaRacs;
            racs = munkaRacs;
            munkaNezet.Children.Add(munkaRacs);

            Border termekKeresoPanel = LetrehozExcelTermekKeresoPanelt(munkalap, allapot, munkaRacs);
            System.Windows.Controls.Panel.SetZIndex(termekKeresoPanel, 15);
            // The search panel goes into the outer host and spans all its rows, so it can overlay
            // more than the grid itself.
            Grid.SetRowSpan(termekKeresoPanel, panelHordozo.RowDefinitions.Count);
            panelHordozo.Children.Add(termekKeresoPanel);

            Border vonalkodPanel = LetrehozExcelVonalkodHozzarendelesPanelt();
            System.Windows.Controls.Panel.SetZIndex(vonalkodPanel, 20);
            munkaNezet.Children.Add(vonalkodPanel);

            // The lambda captures this variable rather than its value, so updates run with null
            // until Loaded finds the grid's ScrollViewer and then use it.
            ScrollViewer? gorgeto = null;
            Action frissitIllesztest = () => FrissitExcelTermekKeresoGeometriat(munkaRacs, gorgeto);
            munkaRacs.Loaded += (_, _) =>
            {
                gorgeto = KeresGyermek<ScrollViewer>(munkaRacs);
                if (gorgeto != null)
                {
                    // Only horizontal scrolling or a viewport width change triggers a refit;
                    // purely vertical scrolling is ignored.
                    gorgeto.ScrollChanged += (_, args) =>
                    {
                        if (args.HorizontalChange != 0d || args.ViewportWidthChange != 0d)
                        {
                            frissitIllesztest();
                        }
                    };
                }
                frissitIllesztest();
            };
            // Every layout pass also refits the panel geometry, keeping it aligned after resizes
            // and column changes.
            munkaRacs.LayoutUpdated += (_, _) => frissitIllesztest();

            return munkaNezet;
        }
    }
}
