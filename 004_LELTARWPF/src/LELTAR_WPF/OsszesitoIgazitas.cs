/*
 * Lines up the summary row under the receipt item grid by sizing the first three columns of the
 * summary's content grid from the item grid's column positions. This places the summary's net and
 * gross cells beneath the item grid's net and gross columns. The fields must be assigned before
 * use. KeresOszlopot can locate the two target columns, and IgazitOszlopokhoz, shaped as an event
 * handler, recomputes the widths each time it is raised.
 */
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>
    /// A bevételezési tételrács alatti összesítő sor igazítása: az összesítő rács
    /// nettó és bruttó oszlopa a tételrács nettó és bruttó oszlopa alá kerül.
    /// </summary>
    internal sealed class OsszesitoIgazitas
    {
        internal DataGrid racs = null!;
        internal Border osszesito = null!;
        internal DataGridColumn? netto;
        internal DataGridColumn? brutto;
        internal Grid tartalom = null!;

        /// <summary>
        /// Returns the first column whose header text matches fejlec or whose SortMemberPath
        /// matches mezo, or null if none does.
        /// </summary>
        internal DataGridColumn? KeresOszlopot(string fejlec, string mezo)
        {
            foreach (DataGridColumn oszlop in racs.Columns)
            {
                if (string.Equals(oszlop.Header as string, fejlec, StringComparison.CurrentCulture)
                    || string.Equals(oszlop.SortMemberPath, mezo, StringComparison.Ordinal))
                {
                    return oszlop;
                }
            }
            return null;
        }

        internal void IgazitOszlopokhoz(object? sender, EventArgs e)
        {
            if (netto == null || brutto == null || tartalom == null || tartalom.ColumnDefinitions.Count < 3)
                return;

            double bal = 0;
            double nettoBal = -1, bruttoBal = -1;
            // Offsets are summed over visible columns in display order, so reordered or hidden
            // columns are handled. For example, widths 120 and 80 before net (90) and then gross
            // give nettoBal 200 and bruttoBal 290.
            foreach (DataGridColumn oszlop in racs.Columns.OrderBy(o => o.DisplayIndex))
            {
                if (oszlop.Visibility != Visibility.Visible) continue;
                if (ReferenceEquals(oszlop, netto)) nettoBal = bal;
                if (ReferenceEquals(oszlop, brutto)) bruttoBal = bal;
                bal += oszlop.ActualWidth;
            }
            // Nothing changes if either column is hidden or gross comes before net.
            if (nettoBal < 0 || bruttoBal < 0 || bruttoBal < nettoBal)
                return;

            double eltolas = racs.HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row) ? racs.RowHeaderActualWidth : 0;
            // Width 0 runs from the border's inner edge to the net column. With a row header of
            // 20, nettoBal 200, padding 4 and border 1, this gives 215.
            var elso = new GridLength(Math.Max(0, eltolas + nettoBal - osszesito.Padding.Left - osszesito.BorderThickness.Left));
            var masodik = new GridLength(Math.Max(0, bruttoBal - nettoBal));
            var harmadik = new GridLength(Math.Max(0, brutto.ActualWidth));
            // Each width is assigned only when it differs from the current value.
            if (tartalom.ColumnDefinitions[0].Width != elso) tartalom.ColumnDefinitions[0].Width = elso;
            if (tartalom.ColumnDefinitions[1].Width != masodik) tartalom.ColumnDefinitions[1].Width = masodik;
            if (tartalom.ColumnDefinitions[2].Width != harmadik) tartalom.ColumnDefinitions[2].Width = harmadik;
        }
    }
}
