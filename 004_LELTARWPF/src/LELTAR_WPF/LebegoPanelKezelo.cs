/*
 * Keeps a floating Border inside a work area by setting its Width, Height, MaxWidth, MaxHeight and
 * top-left Margin from a rectangle. The host calls Frissit with the work-area size. Two Thumbs
 * move or resize the panel: Kezd snapshots its state, Huz updates the live rectangle, and Befejez
 * either restores the snapshot or keeps and saves the result. The result is restored when the drag
 * is cancelled, unchanged, or the panel unloads. The desired rectangle is loaded and saved under a
 * key in shared settings unless callbacks are supplied.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LELTAR_WPF
{
    /// <summary>Lebegő panel áthelyezése és átméretezése; a panel nem hagyja el a munkaterületet,
    /// átméretezéskor minimális méret marad, a végleges helyzet mentésre kerül.</summary>
    internal sealed class LebegoPanelKezelo
    {
        private readonly Border panel;
        /// <summary>
        /// kivant is the desired rectangle as loaded or last saved and is never clamped, while
        /// aktualis is the clamped rectangle actually applied.
        /// </summary>
        private Rect? kivant;
        private Rect aktualis;
        private Size terulet;
        private bool huzas, valtozott;
        private Rect? korabbiKivant;
        private double korabbiSzelesseg, korabbiMagassag, korabbiMaxSzelesseg, korabbiMaxMagassag;
        private Thickness korabbiMargo;
        internal System.Action<Rect> Mentes { get; set; }

        internal LebegoPanelKezelo(Border panel, Thumb mozgat, Thumb meretez,
            string kulcs, Func<Rect?>? betolt = null, Action<Rect>? ment = null)
        {
            this.panel = panel;
            // The default loader reads this key from the DataGridOszlopSorrendKezelo settings
            // through Olvas.
            kivant = (betolt ?? (() => DataGridOszlopSorrendKezelo.OlvasBeallitast(b => Olvas(b, kulcs))))();
            Mentes = ment ?? (r => DataGridOszlopSorrendKezelo.MentBeallitast(b => Rogzit(b, kulcs, r)));

            mozgat.DragStarted += (_, _) => Kezd();
            meretez.DragStarted += (_, _) => Kezd();
            mozgat.DragDelta += (_, e) => Huz(e.HorizontalChange, e.VerticalChange, false);
            meretez.DragDelta += (_, e) => Huz(e.HorizontalChange, e.VerticalChange, true);
            mozgat.DragCompleted += (_, e) => Befejez(e.Canceled);
            meretez.DragCompleted += (_, e) => Befejez(e.Canceled);
            // Unloading during a drag counts as a cancel and restores the snapshot.
            panel.Unloaded += (_, _) => Befejez(true);
        }

        /// <summary>Munkaterület-méretváltozáskor a panelt a munkaterületen belülre igazítja.</summary>
        internal bool Frissit(Size munkaterulet)
        {
            terulet = munkaterulet;
            // Returns false for a non-finite or non-positive area, and when there is neither a
            // desired rectangle nor a drag, leaving the panel as laid out.
            if (!double.IsFinite(terulet.Width) || !double.IsFinite(terulet.Height)
                || terulet.Width <= 0 || terulet.Height <= 0 || (kivant == null && !huzas))
                return false;

            // Only the applied rectangle is clamped, so shrinking and then enlarging the area
            // brings back the desired size.
            aktualis = Korlatoz(huzas ? aktualis : kivant!.Value, terulet);
            Alkalmaz(aktualis);
            return true;
        }

        private void Kezd()
        {
            // A second start, an unmeasured panel or an unknown work area is ignored.
            if (huzas || panel.ActualWidth <= 0 || panel.ActualHeight <= 0 || terulet.Width <= 0 || terulet.Height <= 0) return;
            korabbiKivant = kivant;
            korabbiSzelesseg = panel.Width;
            korabbiMagassag = panel.Height;
            korabbiMargo = panel.Margin;
            korabbiMaxSzelesseg = panel.MaxWidth;
            korabbiMaxMagassag = panel.MaxHeight;
            aktualis = new Rect(panel.Margin.Left, panel.Margin.Top, panel.ActualWidth, panel.ActualHeight);
            huzas = true; valtozott = false;
        }

        private void Huz(double x, double y, bool meretez)
        {
            if (!huzas || !double.IsFinite(x) || !double.IsFinite(y)) return;
            var elozo = aktualis;
            if (meretez)
            {
                // Resizing keeps the top-left corner fixed. In a 1000-wide area with Left 700
                // there are 300 units of room, so the minimum becomes min(420, 300) = 300 and the
                // width stays 300.
                var maxSzel = terulet.Width - aktualis.Left;
                var maxMag = terulet.Height - aktualis.Top;
                aktualis = new Rect(aktualis.Left, aktualis.Top,
                    Math.Clamp(aktualis.Width + x, Math.Min(420, maxSzel), maxSzel),
                    Math.Clamp(aktualis.Height + y, Math.Min(220, maxMag), maxMag));
            }
            else aktualis = Korlatoz(new Rect(aktualis.Left + x, aktualis.Top + y, aktualis.Width, aktualis.Height), terulet);
            valtozott |= aktualis != elozo;
            Alkalmaz(aktualis);
        }

        private void Befejez(bool megszakitva)
        {
            if (!huzas) return;
            huzas = false;
            // A drag that ends where it started is handled like a cancel, so nothing is saved.
            if (megszakitva || !valtozott)
            {
                kivant = korabbiKivant;
                panel.MaxWidth = korabbiMaxSzelesseg; panel.MaxHeight = korabbiMaxMagassag;
                panel.Width = korabbiSzelesseg; panel.Height = korabbiMagassag; panel.Margin = korabbiMargo;
                Frissit(terulet);
            }
            else
            {
                kivant = aktualis;
                Mentes(aktualis);
            }
        }

        private void Alkalmaz(Rect r)
        {
            // These maxima stop layout from growing the panel past the work-area edge from its
            // Margin offset.
            panel.MaxWidth = Math.Max(0, terulet.Width - r.Left);
            panel.MaxHeight = Math.Max(0, terulet.Height - r.Top);
            panel.Width = r.Width; panel.Height = r.Height; panel.Margin = new Thickness(r.Left, r.Top, 0, 0);
        }

        internal static Rect Korlatoz(Rect r, Size terulet)
        {
            // For a (900, 50, 300, 200) rectangle in a 1000×600 area, the width stays 300 and Left
            // is clamped to 700. A rectangle wider than the area is shrunk to the area width with
            // Left 0.
            var szel = Math.Min(r.Width, terulet.Width); var mag = Math.Min(r.Height, terulet.Height);
            return new(Math.Clamp(r.Left, 0, terulet.Width - szel), Math.Clamp(r.Top, 0, terulet.Height - mag), szel, mag);
        }

        /// <summary>
        /// Accepts exactly four finite numbers with a non-negative position and a positive size,
        /// and returns null for anything else.
        /// </summary>
        internal static Rect? Olvas(DataGridOszlopSorrendBeallitasok b, string kulcs) =>
            b.Panelek != null && b.Panelek.TryGetValue(kulcs, out var a) && a is { Length: 4 } &&
            a.All(double.IsFinite) && a[0] >= 0 && a[1] >= 0 && a[2] > 0 && a[3] > 0 ? new Rect(a[0], a[1], a[2], a[3]) : null;
        /// <summary>
        /// Creates the dictionary on first save and stores left, top, width and height in the order
        /// Olvas reads them.
        /// </summary>
        internal static void Rogzit(DataGridOszlopSorrendBeallitasok b, string kulcs, Rect r) =>
            (b.Panelek ?? (b.Panelek = new())) [kulcs] = [r.Left, r.Top, r.Width, r.Height];
    }

    internal sealed class LegfrissebbValtozat
    {
        public int Formatum { get; set; }
        public string? ProgramId { get; set; }
    }
}
