/*
 * Draws one shared title across the headers of two DataGrid columns as an adorner on the grid.
 * Csatol creates the adorner on Loaded and removes it on Unloaded. While it is attached, every
 * LayoutUpdated runs Frissit. Frissit keeps the two columns adjacent, measures their headers and a
 * button on the second header in grid coordinates, and invalidates only when something changed.
 * OnRender paints a header-styled band over that area, leaves the button's area uncovered and
 * centres the title in the wider free side.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace LELTAR_WPF
{
    /// <summary>
    /// DataGrid feletti adorner: ket oszlop fejlece fole kozos cimet rajzol, es a ket oszlopot
    /// egymas mellett tartja. A masodik oszlop fejlecen levo gomb helyet szabadon hagyja.
    /// </summary>
    internal sealed class DataGridKozosFejlec : Adorner
    {
        private readonly DataGrid grid;
        private readonly DataGridColumn elso;
        private readonly DataGridColumn masodik;
        private readonly string cim;
        /// <summary>
        /// Union of both header rectangles in grid coordinates; Rect.Empty means nothing is drawn.
        /// </summary>
        private Rect hely;
        /// <summary>
        /// First column's header, whose fonts, brushes and template parts OnRender borrows; Frissit
        /// also compares it by reference to detect a new header instance.
        /// </summary>
        private DataGridColumnHeader stilus;
        /// <summary>
        /// Button bounds in grid coordinates, or Rect.Empty when the second header has no visible
        /// button.
        /// </summary>
        private Rect gombHelye = Rect.Empty;

        private DataGridKozosFejlec(DataGrid grid, DataGridColumn elso, DataGridColumn masodik, string cim)
            : base(grid)
        {
            this.grid = grid;
            this.elso = elso;
            this.masodik = masodik;
            this.cim = cim;
            // Mouse input passes through to the real headers and the button underneath.
            IsHitTestVisible = false;
        }

        /// <summary>
        /// The captured locals hold at most one adorner per grid. The rajz != null check stops a
        /// repeated Loaded from adding a second adorner, and Unloaded clears both locals so a later
        /// Loaded attaches a fresh one.
        /// </summary>
        internal static void Csatol(DataGrid grid, DataGridColumn elso, DataGridColumn masodik, string cim)
        {
            DataGridKozosFejlec rajz = null;
            AdornerLayer layer = null;
            // One delegate instance is kept so the -= in Unloaded detaches the same handler that
            // Loaded added.
            EventHandler frissites = (_, _) => rajz?.Frissit();
            grid.Loaded += delegate
            {
                layer = AdornerLayer.GetAdornerLayer(grid);
                // GetAdornerLayer returns null when no adorner layer exists above the grid; the
                // title is then not drawn for that load.
                if (layer == null || rajz != null)
                {
                    return;
                }

                rajz = new DataGridKozosFejlec(grid, elso, masodik, cim);
                layer.Add(rajz);
                grid.LayoutUpdated += frissites;
                // Computes the position at once instead of waiting for the next layout pass.
                rajz.Frissit();
            };
            grid.Unloaded += delegate
            {
                grid.LayoutUpdated -= frissites;
                if (rajz != null)
                {
                    layer?.Remove(rajz);
                }

                rajz = null;
                layer = null;
            };
        }

        /// <summary>
        /// Depth-first search that does not descend into a match, so elements of the same type
        /// nested inside a match are not yielded.
        /// </summary>
        private static IEnumerable<T> Leszarmazottak<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var gyerek = VisualTreeHelper.GetChild(parent, i);
                if (gyerek is T talalat)
                {
                    yield return talalat;
                    continue;
                }

                foreach (var azUnoka in Leszarmazottak<T>(gyerek))
                {
                    yield return azUnoka;
                }
            }
        }

        private void Frissit()
        {
            // jobb is the column shown earlier. If it sits at display index 2 and the other at 5,
            // the other is moved to 3. The next pass finds them adjacent, so this does not loop.
            var jobb = elso.DisplayIndex < masodik.DisplayIndex ? elso : masodik;
            var bal = ReferenceEquals(jobb, elso) ? masodik : elso;
            if (elso.Visibility == Visibility.Visible && masodik.Visibility == Visibility.Visible
                && bal.DisplayIndex != jobb.DisplayIndex + 1)
            {
                bal.DisplayIndex = jobb.DisplayIndex + 1;
            }

            var fejlecek = Leszarmazottak<DataGridColumnHeader>(grid).ToArray();
            var elsoFejlec = fejlecek.FirstOrDefault(h => ReferenceEquals(h.Column, elso));
            var masodikFejlec = fejlecek.FirstOrDefault(h => ReferenceEquals(h.Column, masodik));

            var hely = Rect.Empty;
            var gombHelye = Rect.Empty;
            // If either header is not realized or not visible, hely stays Empty and the title
            // disappears.
            if (elsoFejlec != null && masodikFejlec != null && elsoFejlec.IsVisible && masodikFejlec.IsVisible)
            {
                var elsoPont = elsoFejlec.TransformToAncestor(grid).Transform(new Point());
                var masodikPont = masodikFejlec.TransformToAncestor(grid).Transform(new Point());
                var x = Math.Min(elsoPont.X, masodikPont.X);
                // Example: first header at x=100 with width 80, second at x=180 with width 60:
                // x=100, width = max(180, 240) - 100 = 140.
                hely = new Rect(x,
                    Math.Min(elsoPont.Y, masodikPont.Y),
                    Math.Max(elsoPont.X + elsoFejlec.ActualWidth, masodikPont.X + masodikFejlec.ActualWidth) - x,
                    Math.Max(elsoFejlec.ActualHeight, masodikFejlec.ActualHeight));
                // The button is recognised by its Tag referring to the second column.
                var gomb = Leszarmazottak<Button>(masodikFejlec).FirstOrDefault(e => e.IsVisible && ReferenceEquals(e.Tag, masodik));
                if (gomb != null)
                {
                    gombHelye = gomb.TransformToAncestor(grid).TransformBounds(new Rect(gomb.RenderSize));
                }
            }

            // LayoutUpdated fires often, so an unchanged state skips InvalidateVisual and avoids
            // needless render passes.
            if (hely == this.hely && gombHelye == this.gombHelye && ReferenceEquals(stilus, elsoFejlec))
            {
                return;
            }

            this.hely = hely;
            this.gombHelye = gombHelye;
            stilus = elsoFejlec;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (hely.IsEmpty || stilus == null)
            {
                return;
            }

            var szoveg = new FormattedText(cim,
                CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(stilus.FontFamily, stilus.FontStyle, stilus.FontWeight, stilus.FontStretch),
                stilus.FontSize, stilus.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // The band is clipped to the grid's bounds so it cannot spill outside the grid when
            // the headers are partly outside.
            var kivagasHelye = Rect.Intersect(hely, new Rect(0, 0, grid.ActualWidth, grid.ActualHeight));
            if (kivagasHelye.IsEmpty)
            {
                return;
            }

            var gombSavja = Rect.Intersect(hely, gombHelye);
            Geometry kivagasGeometria = new RectangleGeometry(kivagasHelye);
            var szovegHelye = hely;
            // Example: band 100..240 with the button at 210..230 gives bal=110 and jobb=10, so the
            // text goes in 100..210.
            if (!gombSavja.IsEmpty)
            {
                kivagasGeometria = new CombinedGeometry(GeometryCombineMode.Exclude, kivagasGeometria, new RectangleGeometry(gombSavja));
                var bal = gombSavja.Left - hely.Left;
                var jobb = hely.Right - gombSavja.Right;
                szovegHelye = bal >= jobb
                    ? new Rect(hely.Left, hely.Top, bal, hely.Height)
                    : new Rect(gombSavja.Right, hely.Top, jobb, hely.Height);
            }

            dc.PushClip(kivagasGeometria);
            // Background and border come from these named template parts when the header template
            // has them, otherwise from the header's own properties; the pen is at least 1 wide.
            var normalHatter = stilus.Template?.FindName("HeaderNormalBackground", stilus) as Border;
            var keret = stilus.Template?.FindName("columnHeaderBorder", stilus) as Border;
            dc.DrawRectangle(normalHatter?.Background ?? stilus.Background,
                new Pen(keret?.BorderBrush ?? stilus.BorderBrush, Math.Max(1, keret?.BorderThickness.Left ?? stilus.BorderThickness.Left)),
                hely);
            dc.PushClip(new RectangleGeometry(szovegHelye));
            // Text is centred horizontally in its own area and vertically in the band; the inner
            // clip cuts off text wider than that area.
            dc.DrawText(szoveg, new Point(szovegHelye.X + (szovegHelye.Width - szoveg.Width) / 2, hely.Y + (hely.Height - szoveg.Height) / 2));
            // Pops the text clip first, then the outer band clip, in reverse order of pushing.
            dc.Pop();
            dc.Pop();
        }
    }
}
