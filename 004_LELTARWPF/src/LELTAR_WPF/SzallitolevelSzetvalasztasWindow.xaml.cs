/*
 * Lets the user split a document's items into two parts with a divider that moves with the mouse.
 * Items below the divider go to the newer delivery note. Moving over the grid previews the
 * divider, and a click or drag fixes it. The save button is enabled only when the divider is fixed
 * and every item below it has a date. Saving passes the transaction IDs below the divider to the
 * callback; success closes the dialog with a true result, and failure shows the callback's
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Szállítólevél szétválasztása: a bizonylat tételei egy elválasztóval két részre oszthatók, az elválasztó
    /// alatti tételek kerülnek az újabb szállítólevélre. A módosító műveletet a hívó oldal biztosítja (visszahívás),
    /// az ablak csak a felületet és a választást kezeli.
    /// </summary>
    public partial class SzallitolevelSzetvalasztasWindow : Window
    {
        /// <summary>
        /// Items sorted once; the divider index always refers to this order.
        /// </summary>
        private readonly List<SzallitolevelTetelElem> _tetelek;
        private readonly Func<IReadOnlyCollection<int>, SzallitolevelOsszevonasiEredmeny> _mentes;
        /// <summary>
        /// Index of the first item below the divider; -1 means none is set yet, and accepted values
        /// are 1..Count-1 so neither part is empty.
        /// </summary>
        private int _hatar = -1;
        /// <summary>
        /// True after a click or drag; until then the divider follows the hovering mouse.
        /// </summary>
        private bool _rogzitett;

        internal SzallitolevelSzetvalasztasWindow(SzallitolevelListaElem forras, Func<IReadOnlyCollection<int>, SzallitolevelOsszevonasiEredmeny> mentes)
        {
            _mentes = mentes ?? throw new ArgumentNullException(nameof(mentes));
            // Nullable dates sort first, and ties are broken by the first transaction ID.
            _tetelek = forras.Tetelek
                .OrderBy(tetel => tetel.ElsoIdopont)
                .ThenBy(tetel => tetel.TranzakcioAzonositok.FirstOrDefault())
                .ToList();

            InitializeComponent();
            forrasText.Text = forras.Bizonylatszam + " – " + forras.PartnerNev;
            tetelGrid.ItemsSource = _tetelek;
            // Stays disabled until BeallitElvalasztot accepts a fixed divider with dated items.
            mentesGomb.IsEnabled = false;
        }

        internal void BeallitElvalasztot(int hatar, bool rogzitett)
        {
            // Out-of-range values are ignored and keep the previous state; with 5 items only 1..4
            // is accepted.
            if (hatar <= 0 || hatar >= _tetelek.Count)
            {
                return;
            }

            _hatar = hatar;
            _rogzitett = rogzitett;
            hibaText.Text = "";

            var ujabbTetelek = _tetelek
                .Skip(_hatar)
                .ToList();

            // The list cannot be empty here because hatar is below Count, so All is not trivially
            // true.
            var datumosak = ujabbTetelek.All(tetel => tetel.ElsoIdopont.HasValue);
            datumText.Text = datumosak
                ? "Az újabb szállítólevél kezdődátuma: " + KijelzesiFormatumKezelo.FormazDatumot(ujabbTetelek.Min(tetel => tetel.ElsoIdopont!.Value)) + (rogzitett ? "" : " – kattintással rögzítsd")
                : "Az elválasztó alatt dátum nélküli tétel van.";

            mentesGomb.IsEnabled = rogzitett && datumosak;
            FrissitElvalasztoHelyet();
        }

        private void TetelGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // An unfixed divider tracks hovering, while a fixed one moves only by dragging with
            // the left button, which also fixes it again.
            if (!_rogzitett || e.LeftButton == MouseButtonState.Pressed)
            {
                ElvalasztoEgerhez(e, e.LeftButton == MouseButtonState.Pressed);
            }
        }

        private void TetelGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it routing further once the divider has been set.
            if (ElvalasztoEgerhez(e, rogzitett: true))
            {
                e.Handled = true;
            }
        }

        /// <summary>A kurzor alatti sor elé vagy mögé húzza az elválasztót; a sor alsó felétől az utána következő kezdődjön.</summary>
        private bool ElvalasztoEgerhez(MouseEventArgs e, bool rogzitett)
        {
            // Resolves whatever element is under the cursor to its row; over the header or empty
            // space there is none.
            var sor = ItemsControl.ContainerFromElement(tetelGrid, e.OriginalSource as DependencyObject) as DataGridRow;
            if (sor is null || _tetelek.Count < 2)
            {
                return false;
            }

            var index = sor.GetIndex();
            // In the top half of row 3 the result is 3, so row 3 goes below; in the bottom half it
            // is 4. Clamp turns 0 into 1 and Count into Count-1.
            var hatar = e.GetPosition(sor).Y < sor.ActualHeight / 2 ? index : index + 1;
            BeallitElvalasztot(Math.Clamp(hatar, 1, _tetelek.Count - 1), rogzitett);
            return true;
        }

        private void TetelGrid_LayoutUpdated(object? sender, EventArgs e)
        {
            // Scrolling and row realization move the rows, so the line is repositioned after every
            // layout pass.
            FrissitElvalasztoHelyet();
        }

        /// <summary>Horizontális elválasztóvonal: az elválasztó sor határánál, fél sor magasan (görgetési nézethez igazítva).</summary>
        private void FrissitElvalasztoHelyet()
        {
            if (elvalaszto is null || _hatar < 1)
            {
                return;
            }

            // A virtualized row has no container, so the row above is used and its bottom is taken
            // instead.
            var felso = tetelGrid.ItemContainerGenerator.ContainerFromIndex(_hatar) as DataGridRow;
            var also = tetelGrid.ItemContainerGenerator.ContainerFromIndex(_hatar - 1) as DataGridRow;
            var sor = felso ?? also;
            if (sor is null)
            {
                elvalaszto.Visibility = Visibility.Collapsed;
                return;
            }

            // A vonal középen metssze a két sort: a felső sor teteje, illetve a felsőt megelőző sor alja (ugyanoda esnek).
            var teteje = sor.TranslatePoint(new Point(0, felso is null ? sor.ActualHeight : 0), elvalasztoReteg).Y;
            // Falls back to 32 when the header height is automatic (NaN).
            var fejlecAlja = double.IsNaN(tetelGrid.ColumnHeaderHeight) ? 32 : tetelGrid.ColumnHeaderHeight;
            // Hides the line when it would lie under the header or below the layer.
            elvalaszto.Visibility = teteje >= fejlecAlja && teteje <= elvalasztoReteg.ActualHeight ? Visibility.Visible : Visibility.Collapsed;
            elvalaszto.Height = tetelGrid.RowHeight / 2;
            // Leaves room for the vertical scrollbar and never goes negative.
            elvalaszto.Width = Math.Max(0, tetelGrid.ActualWidth - SystemParameters.VerticalScrollBarWidth);
            Canvas.SetTop(elvalaszto, teteje - elvalaszto.Height / 2);
        }

        private void Szetvalasztas_Click(object sender, RoutedEventArgs e)
        {
            // Checks the same conditions that enable the button before the callback runs.
            if (!_rogzitett || _hatar <= 0 || _hatar >= _tetelek.Count || _tetelek.Skip(_hatar).Any(tetel => !tetel.ElsoIdopont.HasValue))
            {
                return;
            }

            mentesGomb.IsEnabled = false;
            try
            {
                // Transaction IDs of all items below the divider, with duplicates removed.
                var eredmeny = _mentes(_tetelek.Skip(_hatar).SelectMany(tetel => tetel.TranzakcioAzonositok).Distinct().ToList());
                if (eredmeny.Sikeres)
                {
                    DialogResult = true;
                }
                else
                {
                    hibaText.Text = eredmeny.Uzenet;
                }
            }
            finally
            {
                // Re-enabled even on failure or exception, so the user can retry.
                mentesGomb.IsEnabled = true;
            }
        }
    }
}
