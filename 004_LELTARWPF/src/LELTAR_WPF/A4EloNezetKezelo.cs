/*
 * Keeps an A4 preview's Viewbox and ScrollViewer sized for one of two modes, recomputing the
 * layout in Alkalmaz whenever the preview area changes size (and, in the host variant, the host as
 * well). Full-page mode pins the Viewbox height to the available height, so Uniform stretch shows
 * the whole page. Wide mode pins its width to the area width and lets the page scroll vertically.
 * The mode methods only set the szelesNezet flag, reapply the layout and reset the scroll
 * position.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LELTAR_WPF
{
    /// <summary>
    /// Az A4 dokumentum-előnézet nagyítása: teljes lap (a lap egésze látszik) vagy
    /// széles nézet (a lap a terület szélességét tölti ki és függőlegesen görgethető).
    /// </summary>
    internal sealed class A4EloNezetKezelo
    {
        private readonly FrameworkElement terulet;
        private readonly ScrollViewer gorgeto;
        private readonly Viewbox viewbox;
        private readonly ButtonBase? teljesLapGomb;
        private readonly ButtonBase? szelesNezetGomb;
        private readonly FrameworkElement? muveletGombok;
        private bool szelesNezet;

        /// <summary>
        /// In the host variant, muveletGombok is assigned only after the chained constructor has
        /// already run Alkalmaz once, so the button strip's height is first subtracted at the next
        /// size change of the host or the area.
        /// </summary>
        internal A4EloNezetKezelo(
            FrameworkElement host,
            FrameworkElement terulet,
            FrameworkElement muveletGombok,
            ScrollViewer gorgeto,
            Viewbox viewbox)
            : this(terulet, gorgeto, viewbox, null, null)
        {
            this.muveletGombok = muveletGombok;
            host.SizeChanged += (_, _) => Alkalmaz();
        }

        internal A4EloNezetKezelo(
            FrameworkElement terulet,
            ScrollViewer gorgeto,
            Viewbox viewbox,
            ButtonBase? teljesLapGomb,
            ButtonBase? szelesNezetGomb)
        {
            this.terulet = terulet ?? throw new ArgumentNullException(nameof(terulet));
            this.gorgeto = gorgeto ?? throw new ArgumentNullException(nameof(gorgeto));
            this.viewbox = viewbox ?? throw new ArgumentNullException(nameof(viewbox));
            this.teljesLapGomb = teljesLapGomb;
            this.szelesNezetGomb = szelesNezetGomb;
            terulet.SizeChanged += (_, _) => Alkalmaz();
            Alkalmaz();
        }

        /// <summary>Új dokumentum betöltése után: teljes lap, a lap tetejére görgetve.</summary>
        internal void Alaphelyzet()
        {
            szelesNezet = false;
            Alkalmaz();
            gorgeto.ScrollToTop();
            gorgeto.ScrollToLeftEnd();
        }

        internal void TeljesLap()
        {
            szelesNezet = false;
            Alkalmaz();
            gorgeto.ScrollToTop();
        }

        internal void SzelesNezet()
        {
            szelesNezet = true;
            Alkalmaz();
            gorgeto.ScrollToTop();
        }

        /// <summary>
        /// Example: an area 600 high with a 30-high button strip and 5 + 5 vertical margins leaves
        /// 560, which becomes the Viewbox height in full-page mode. A 0 result or an unmeasured
        /// area gives NaN, so the Viewbox then sizes itself.
        /// </summary>
        private void Alkalmaz()
        {
            double szelesseg = terulet.ActualWidth;
            double magassag = terulet.ActualHeight;
            if (muveletGombok != null && muveletGombok.ActualHeight > 0)
            {
                magassag = Math.Max(0, magassag - muveletGombok.ActualHeight - muveletGombok.Margin.Top - muveletGombok.Margin.Bottom);
            }

            gorgeto.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            if (szelesNezet)
            {
                gorgeto.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                viewbox.Stretch = System.Windows.Media.Stretch.Uniform;
                viewbox.StretchDirection = StretchDirection.Both;
                // The system vertical scrollbar width is subtracted to leave room for the Auto
                // scrollbar, so the page still fits the width once the scrollbar shows; horizontal
                // scrolling stays disabled in both modes.
                viewbox.Width = szelesseg > 0 ? Math.Max(0, szelesseg - SystemParameters.VerticalScrollBarWidth) : double.NaN;
                viewbox.Height = double.NaN;
            }
            else
            {
                gorgeto.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                viewbox.Stretch = System.Windows.Media.Stretch.Uniform;
                viewbox.StretchDirection = StretchDirection.Both;
                viewbox.Width = double.NaN;
                viewbox.Height = magassag > 0 ? magassag : double.NaN;
            }

            // Each mode button is disabled while its own mode is active.
            if (teljesLapGomb != null)
                teljesLapGomb.IsEnabled = szelesNezet;
            if (szelesNezetGomb != null)
                szelesNezetGomb.IsEnabled = !szelesNezet;
        }
    }
}
