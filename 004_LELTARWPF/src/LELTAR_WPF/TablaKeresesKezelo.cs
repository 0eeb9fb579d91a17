/*
 * Static helpers shared by the grid search screens. Sorting keeps one column sorted at a time:
 * KovetkezoRendezesIrany picks the direction, EgyszeruSortKifejezes builds the DataView.Sort
 * string, and BeallitEgyOszloposRendezest applies it and clears the other columns' arrows. Keys
 * typed into the grid are moved into the search box. The search is an iterator that yields one
 * step per row, so TablaKeresesUtemezo can run it in slices and then scroll the match to the top.
 * Partner names are compared without leading punctuation, and name sorting uses a computed column.
 */
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LELTAR_WPF
{
    /// <summary>
    /// A táblázatos keresők közös szabályai: rendezés egy oszlopra, a rendezett oszlopban a keresett
    /// szöveggel kezdődő első sor megkeresése (ha nincs, az első tartalmazó sor), a partnernevek
    /// keresési alakja (a kezdő idézőjelek és írásjelek nélkül).
    /// </summary>
    internal static class TablaKeresesKezelo
    {
        /// <summary>
        /// Computed column added by BiztositPartnerMegjelenitettNevet; PartnerNevRendezes sorts on
        /// it.
        /// </summary>
        internal const string PartnerNevRendezesiOszlop = "partner_nev_rendezesi_ertek";

        /// <summary>
        /// The first column that has a SortDirection; null for a null grid or when no column is
        /// sorted.
        /// </summary>
        internal static DataGridColumn? AktivRendezoOszlop(DataGrid? racs)
            => racs?.Columns.FirstOrDefault(oszlop => oszlop.SortDirection != null);

        /// <summary>
        /// An unsorted or descending column becomes ascending; only an ascending one becomes
        /// descending.
        /// </summary>
        internal static ListSortDirection KovetkezoRendezesIrany(DataGridColumn oszlop)
            => oszlop.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

        /// <summary>
        /// Example: ("nev", Descending) gives "[nev] DESC"; the brackets allow field names with
        /// spaces or special characters.
        /// </summary>
        internal static string EgyszeruSortKifejezes(string mezo, ListSortDirection irany)
            => "[" + mezo + "] " + (irany == ListSortDirection.Descending ? "DESC" : "ASC");

        internal static void BeallitEgyOszloposRendezest(DataView? nezet, DataGrid racs, DataGridColumn oszlop,
            string rendezes, ListSortDirection irany)
        {
            if (nezet != null)
                nezet.Sort = rendezes;
            // Every other column loses its arrow, so AktivRendezoOszlop finds only this one. This
            // runs even when the view is null.
            foreach (DataGridColumn masik in racs.Columns)
                masik.SortDirection = ReferenceEquals(masik, oszlop) ? irany : null;
        }

        internal static bool KereshetoOszlop(DataView? nezet, string? mezo)
            => nezet?.Table != null && !string.IsNullOrWhiteSpace(mezo) && nezet.Table.Columns.Contains(mezo);

        /// <summary>A rácsba gépelt karaktereket a keresőmezőbe írja át.</summary>
        internal static void AtirGepelestKeresobe(TextBox? kereso, TextCompositionEventArgs e)
        {
            // Control characters are ignored, and so is typing while the search box already has
            // focus, because then it receives the keys itself.
            if (kereso == null || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]) || kereso.IsKeyboardFocusWithin)
                return;
            kereso.Text += e.Text;
            kereso.Focus();
            kereso.CaretIndex = kereso.Text.Length;
            // The caret at the end makes further keys append; Handled stops the grid from acting
            // on the character.
            e.Handled = true;
        }

        internal static void FokuszalKeresore(TextBox? kereso, bool teljesKijeloles = false)
        {
            if (kereso == null)
                return;
            kereso.Focus();
            Keyboard.Focus(kereso);
            // With full selection the next keystroke replaces the old text; otherwise typing
            // continues at the end.
            if (teljesKijeloles)
                kereso.SelectAll();
            else
                kereso.CaretIndex = kereso.Text.Length;
        }

        /// <summary>A találat sorát a rács tetejére görgeti, ha közben a találat még érvényes.</summary>
        internal static void GorgetTalalatotTetejere(DataGrid racs, object talalat, Func<bool>? ervenyes = null)
        {
            // The first ScrollIntoView creates the row. The deferred step runs at Background
            // priority after layout and re-checks ervenyes. With item-based scrolling
            // (CanContentScroll) the vertical offset counts items, so a match at index 120 gets
            // offset 120 and becomes the top row. Otherwise it falls back to ScrollIntoView.
            racs.ScrollIntoView(talalat);
            racs.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (ervenyes != null && !ervenyes())
                    return;
                ScrollViewer? gorgeto = KeresGorgetot(racs);
                int index = racs.Items.IndexOf(talalat);
                if (gorgeto != null && index >= 0 && gorgeto.CanContentScroll)
                    gorgeto.ScrollToVerticalOffset(index);
                else
                    racs.ScrollIntoView(talalat);
            }));
        }

        /// <summary>
        /// A keresés lépései: soronként null (a lépés kész), a szöveggel kezdődő első sornál maga a sor;
        /// ha ilyen nincs, a végén az első, a szöveget tartalmazó sor.
        /// </summary>
        internal static IEnumerable<DataRowView> KezdoTalalatKeresesiLepesek(DataView? nezet, string mezo, string? keresett,
            Func<DataRowView, string, string>? ertekFeloldo = null)
        {
            // Nothing is yielded for blank text, a missing table, a blank field, or a field that
            // is not a column when no ertekFeloldo is given.
            string szoveg = keresett?.Trim() ?? "";
            if (nezet?.Table == null || szoveg.Length == 0 || string.IsNullOrWhiteSpace(mezo)
                || (!nezet.Table.Columns.Contains(mezo) && ertekFeloldo == null))
                yield break;

            DataRowView? reszletTalalat = null;
            // Each row gives exactly one step. Searching "ab" over "xab" then "abc": "xab" yields
            // null but is stored as the partial match, and "abc" is yielded and ends the search.
            // Without any prefix match, the first containing row comes after all the nulls.
            foreach (DataRowView sor in nezet)
            {
                if (sor?.Row == null || sor.Row.RowState is DataRowState.Deleted or DataRowState.Detached)
                {
                    // Deleted or detached rows still count as a step, so the steps follow the
                    // view's rows one to one.
                    yield return null!;
                    continue;
                }
                // ertekFeloldo can supply the displayed value instead of the raw column, for
                // example PartnerMegjelenitettKeresesiErtek.
                string ertek = ertekFeloldo != null
                    ? ertekFeloldo(sor, mezo) ?? ""
                    : Convert.ToString(sor.Row[mezo], System.Globalization.CultureInfo.CurrentCulture) ?? "";
                // For the nev field the forms without leading punctuation are also compared, so
                // the value "Abc" in quotes matches the text abc.
                if (ertek.StartsWith(szoveg, StringComparison.CurrentCultureIgnoreCase)
                    || (mezo == "nev" && PartnerNevKeresesiErteke(ertek).StartsWith(PartnerNevKeresesiErteke(szoveg), StringComparison.CurrentCultureIgnoreCase)))
                {
                    yield return sor;
                    yield break;
                }
                if (reszletTalalat == null && ertek.Contains(szoveg, StringComparison.CurrentCultureIgnoreCase))
                    reszletTalalat = sor;
                yield return null!;
            }
            if (reszletTalalat != null)
                yield return reszletTalalat;
        }

        /// <summary>Partnertábla „Adószám / magánszemély” oszlopának megjelenített (és keresett) értéke.</summary>
        internal static string PartnerMegjelenitettKeresesiErtek(DataRowView sor, string mezo)
        {
            DataRow row = sor.Row;
            // A null maganszemely counts as not private. Otherwise the adoszam column wins over
            // the requested field, which is used only when no adoszam column exists.
            if (row.Table.Columns.Contains("maganszemely") && !row.IsNull("maganszemely")
                && Convert.ToBoolean(row["maganszemely"]))
                return "Magánszemély";
            if (row.Table.Columns.Contains("adoszam"))
                return Convert.ToString(row["adoszam"]) ?? "";
            return row.Table.Columns.Contains(mezo) ? Convert.ToString(row[mezo]) ?? "" : "";
        }

        /// <summary>Partnernév keresési alakja: a kezdő idézőjelek, írásjelek és szóközök nélkül.</summary>
        internal static string PartnerNevKeresesiErteke(string? nev)
        {
            string szoveg = (nev ?? "").Trim();
            int kezdet = 0;
            // Example: ' ."Abc Bt' becomes 'Abc Bt'; text made only of punctuation becomes empty.
            while (kezdet < szoveg.Length && !char.IsLetterOrDigit(szoveg[kezdet]))
                kezdet++;
            return szoveg.Substring(kezdet).Trim();
        }

        internal static string PartnerNevKezdete(string? szoveg) => PartnerNevKeresesiErteke(szoveg);

        internal static bool PartnerNevTartalmaz(string? nev, string? keresett)
        {
            string minta = PartnerNevKeresesiErteke(keresett);
            // An empty pattern (blank or only punctuation) matches nothing, unlike Tartalmaz,
            // where an empty filter matches everything.
            if (minta.Length == 0)
                return false;
            // The second test compares the raw trimmed texts, so a search that begins with
            // punctuation still matches a name containing it verbatim.
            return PartnerNevKeresesiErteke(nev).Contains(minta, StringComparison.CurrentCultureIgnoreCase)
                || (nev ?? "").Contains((keresett ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>A partnertábla névszerinti rendezése a név keresési alakja szerint.</summary>
        internal static string PartnerNevRendezes(DataTable tabla, ListSortDirection irany)
        {
            // The column must exist before the sort expression names it; a sort on a missing
            // column would fail.
            BiztositPartnerMegjelenitettNevet(tabla);
            return EgyszeruSortKifejezes(PartnerNevRendezesiOszlop, irany);
        }

        /// <summary>A partnertáblához számított oszlop: a név rendezési és keresési alakja.</summary>
        internal static void BiztositPartnerMegjelenitettNevet(DataTable tabla)
        {
            // The column is added only once, and only when the table has nev. Its expression is
            // re-evaluated by the DataTable whenever nev changes.
            if (tabla == null || !tabla.Columns.Contains("nev") || tabla.Columns.Contains(PartnerNevRendezesiOszlop))
                return;
            // Számított, nem mentett oszlop: a tároló mentés előtt elhagyja.
            var oszlop = new DataColumn(PartnerNevRendezesiOszlop, typeof(string), "TRIM(ISNULL([nev], ''))");
            oszlop.ExtendedProperties[LELTAR.Shared.TermekCikkszamKezelo.NemPerzisztaltOszlopJelolo] = true;
            tabla.Columns.Add(oszlop);
        }

        /// <summary>Szűréshez használt alak: levágott szóközök.</summary>
        internal static string LevalogatottSzoveg(string? szoveg) => (szoveg ?? "").Trim();

        internal static bool Tartalmaz(bool kisNagybetuErzekeny, string? ertek, string? szures)
        {
            // A null or empty filter matches every value; a null value is treated as empty. The
            // filter is not trimmed here.
            if (string.IsNullOrEmpty(szures))
                return true;
            return (ertek ?? "").Contains(szures, kisNagybetuErzekeny ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase);
        }

        private static ScrollViewer? KeresGorgetot(DependencyObject elem)
        {
            // Depth-first through the visual tree, starting with the element itself; the first
            // ScrollViewer found is returned.
            if (elem is ScrollViewer gorgeto)
                return gorgeto;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(elem); i++)
            {
                ScrollViewer? talalat = KeresGorgetot(System.Windows.Media.VisualTreeHelper.GetChild(elem, i));
                if (talalat != null)
                    return talalat;
            }
            return null;
        }
    }
}
