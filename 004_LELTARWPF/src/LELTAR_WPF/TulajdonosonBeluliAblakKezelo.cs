/*
 * Keeps an owned window inside its owner's area. Beallit caps the window's min, max and explicit
 * size to the owner's current size minus a margin on each side. On Loaded, and optionally on every
 * later SizeChanged, it centres the window on the owner and clamps the position so the window
 * stays KulsoMargo away from each owner edge where it fits. VisszaadFokusztBezaraskor is
 * independent of this: it records on Closing whether the window had focus, and after Closed it
 * reactivates the owner through the owner's dispatcher. Both methods only attach handlers and
 * never detach them, so each should be called once per window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace LELTAR_WPF
{
    /// <summary>
    /// A tulajdonossal rendelkező ablakokat a tulajdonos ablak területén belül középre igazítja
    /// és méretüket annak méretéhez korlátozza. A WindowStartupLocation.CenterOwner a WPF-ben csak
    /// megnyitáskor működik, ezért a tartalomváltás utáni méretkövetéshez a SizeChanged is igazít.
    /// </summary>
    internal static class TulajdonosonBeluliAblakKezelo
    {
        /// <summary>
        /// Gap kept between the window and each owner edge, in device-independent units; the
        /// literal 24 in the size limits is twice this value.
        /// </summary>
        private const double KulsoMargo = 12;

        internal static void VisszaadFokusztBezaraskor(Window ablak)
        {
            // Closure state written by the Closing handler and read by the Closed handler, so
            // values taken while the window is still open survive until Closed runs.
            var visszaadFokuszt = false;
            Window? tulajdonos = null;
            ablak.Closing += delegate(object? _, CancelEventArgs _)
            {
                visszaadFokuszt = ablak.IsActive;
                tulajdonos = ablak.Owner;
            };
            // Az aktiváció a Closed után fut külön, ezért a fő ablakot nem az ablak saját eseményéből,
            // hanem a Dispatcher aktuális állapotából kell (újra) előtérbe hozni.
            ablak.Closed += delegate(object? _, EventArgs _)
            {
                if (!visszaadFokuszt || tulajdonos == null ||
                    tulajdonos.Dispatcher.HasShutdownStarted ||
                    tulajdonos.Dispatcher.HasShutdownFinished)
                    return;
                // Queuing at Input priority defers the activation to a later dispatcher pass
                // instead of running it inside the Closed handler.
                tulajdonos.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
                {
                    // Conditions are checked again when the queued call runs, because the owner
                    // may have been hidden, disabled or minimized in the meantime.
                    if (!tulajdonos.IsVisible || !tulajdonos.IsEnabled ||
                        tulajdonos.WindowState == WindowState.Minimized)
                        return;
                    tulajdonos.Activate();
                }));
            };
        }

        /// <summary>
        /// Size limits are applied at once with whatever owner is set, and again on Loaded, when
        /// the owner has been measured and the window's content is laid out; positioning happens
        /// only from Loaded onward. A null window is ignored silently.
        /// </summary>
        internal static void Beallit(Window ablak, bool kovetTartalomMeretet = false)
        {
            if (ablak == null)
                return;

            KorlatozMeretet(ablak);
            ablak.Loaded += delegate(object sender, RoutedEventArgs e)
            {
                KorlatozMeretet(ablak);
                IgazitTulajdonoshoz(ablak);
            };

            // Without content tracking the window is positioned only once, at load.
            if (!kovetTartalomMeretet)
                return;

            // Reentrancy guard: IgazitTulajdonoshoz runs UpdateLayout and moves the window, which
            // could raise SizeChanged again while the handler is still running.
            var igazitasFolyamatban = false;
            ablak.SizeChanged += delegate(object sender, SizeChangedEventArgs e)
            {
                // Size changes before load are ignored, because the Loaded handler performs the
                // first placement.
                if (!ablak.IsLoaded || igazitasFolyamatban)
                    return;
                igazitasFolyamatban = true;
                try
                {
                    IgazitTulajdonoshoz(ablak);
                }
                finally
                {
                    igazitasFolyamatban = false;
                }
            };
        }

        /// <summary>
        /// Example: an 800×600 owner gives MaxWidth 776 and MaxHeight 576; a MinWidth of 900 is
        /// lowered to 776 so that Min never exceeds Max, and an explicit Width of 1000 is trimmed
        /// to 776. A NaN (auto) Width or Height is left as it is. Math.Max(1, …) keeps the limits
        /// positive when the owner is under 24 units.
        /// </summary>
        private static void KorlatozMeretet(Window? ablak)
        {
            var tulajdonos = ablak?.Owner;
            // An owner that is missing or not yet measured (ActualWidth or ActualHeight of 0)
            // leaves the window unchanged.
            if (tulajdonos == null || tulajdonos.ActualWidth <= 0 || tulajdonos.ActualHeight <= 0)
                return;

            var kovetkezoMaxSzelesseg = Math.Max(1, tulajdonos.ActualWidth - 24);
            var kovetkezoMaxMagassag = Math.Max(1, tulajdonos.ActualHeight - 24);
            ablak!.MinWidth = Math.Min(ablak.MinWidth, kovetkezoMaxSzelesseg);
            ablak.MinHeight = Math.Min(ablak.MinHeight, kovetkezoMaxMagassag);
            ablak.MaxWidth = kovetkezoMaxSzelesseg;
            ablak.MaxHeight = kovetkezoMaxMagassag;
            if (!double.IsNaN(ablak.Width) && ablak.Width > kovetkezoMaxSzelesseg)
                ablak.Width = kovetkezoMaxSzelesseg;
            if (!double.IsNaN(ablak.Height) && ablak.Height > kovetkezoMaxMagassag)
                ablak.Height = kovetkezoMaxMagassag;
        }

        /// <summary>
        /// UpdateLayout forces a layout pass first, so that ActualWidth and ActualHeight reflect
        /// the current content. Example: owner Left 100, width 800, window 300 wide gives bal 112,
        /// jobb 100+800−12−300 = 588 and kozepX 100+250 = 350, so Left becomes 350.
        /// </summary>
        private static void IgazitTulajdonoshoz(Window ablak)
        {
            var tulajdonos = ablak?.Owner;
            if (tulajdonos == null || tulajdonos.ActualWidth <= 0 || tulajdonos.ActualHeight <= 0)
                return;

            ablak!.UpdateLayout();
            var szelesseg = Math.Min(ablak.ActualWidth, Math.Max(1, tulajdonos.ActualWidth - 24));
            var magassag = Math.Min(ablak.ActualHeight, Math.Max(1, tulajdonos.ActualHeight - 24));
            var tulajdonosHelye = TulajdonosBalFelso(tulajdonos);
            var bal = tulajdonosHelye.X + KulsoMargo;
            var jobb = tulajdonosHelye.X + tulajdonos.ActualWidth - KulsoMargo - szelesseg;
            var felso = tulajdonosHelye.Y + KulsoMargo;
            var also = tulajdonosHelye.Y + tulajdonos.ActualHeight - KulsoMargo - magassag;
            var kozepX = tulajdonosHelye.X + (tulajdonos.ActualWidth - szelesseg) / 2;
            var kozepY = tulajdonosHelye.Y + (tulajdonos.ActualHeight - magassag) / 2;

            // Manual placement stops WPF's startup positioning from overriding the Left and Top
            // set below.
            ablak.WindowStartupLocation = WindowStartupLocation.Manual;
            ablak.Left = Korlatoz(kozepX, bal, jobb);
            ablak.Top = Korlatoz(kozepY, felso, also);
        }

        /// <summary>
        /// For a maximized owner, the origin of its client area is taken instead. PointToScreen
        /// returns device pixels, and TransformFromDevice converts them to the units that Left and
        /// Top use.
        /// </summary>
        private static Point TulajdonosBalFelso(Window tulajdonos)
        {
            if (tulajdonos.WindowState != WindowState.Maximized)
                return new Point(tulajdonos.Left, tulajdonos.Top);
            var forras = PresentationSource.FromVisual(tulajdonos);
            // Without a composition target (the owner is not shown yet), this falls back to Left
            // and Top.
            if (forras?.CompositionTarget == null)
                return new Point(tulajdonos.Left, tulajdonos.Top);
            return forras.CompositionTarget.TransformFromDevice.Transform(tulajdonos.PointToScreen(new Point(0, 0)));
        }

        /// <summary>
        /// When the window plus the margins does not fit, maximum is below minimum and the minimum
        /// wins. Example: minimum 112 and maximum 100 return 112, which pins the window to the top
        /// or left margin.
        /// </summary>
        private static double Korlatoz(double ertek, double minimum, double maximum)
        {
            if (maximum < minimum)
                return minimum;
            return Math.Max(minimum, Math.Min(maximum, ertek));
        }
    }
}
