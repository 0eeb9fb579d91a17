/*
 * The Aktiv attached property swaps a window's native frame for a WindowChrome with a 40-unit
 * caption. It keeps per-window state in an AblakAllapot stored in the private Allapot attached
 * property. Setting Aktiv detaches any earlier hook, subscribes SourceInitialized and Closed, and
 * tries to hook at once; hooking needs an HWND, so it is retried from SourceInitialized.
 * StateChanged then drives the state object. A minimized window without a taskbar button is hidden
 * through a DWM attribute and replaced by a small button-bar window at the bottom of its monitor's
 * work area. Leaving the minimized state undoes both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace LELTAR_WPF;

/// <summary>
/// Az ablak natív keretét saját <see cref="WindowChrome"/>-ra cseréli, így a címsort az
/// <see cref="AblakCimsor"/> adja.
/// <br/>
/// Tálcagomb nélküli ablak lekicsinyítéskor elrejtődik, helyette a képernyő alján egy kis
/// gombsáv jelenik meg, amelyről az ablak visszahozható vagy bezárható.
/// </summary>
public static class AblakElrendezesiAjanloTiltas
{
    /// <summary>
    /// Caption height of both the hooked window and each button bar, and also the minimum row
    /// height in the bar layout.
    /// </summary>
    private const double CimsorMagassag = 40;

    public static readonly DependencyProperty AktivProperty =
        DependencyProperty.RegisterAttached("Aktiv", typeof(bool), typeof(AblakElrendezesiAjanloTiltas), new PropertyMetadata(false, AktivValtozott));

    /// <summary>
    /// Only this class holds the key, so outside code can read SajatCimsor but never set it.
    /// </summary>
    private static readonly DependencyPropertyKey SajatCimsorPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("SajatCimsor", typeof(bool), typeof(AblakElrendezesiAjanloTiltas), new PropertyMetadata(false));

    /// <summary>
    /// Igaz, ha a csatolt tulajdonság bekötötte az ablakot, vagyis nincs saját <see cref="WindowChrome"/>-ja.
    /// </summary>
    public static readonly DependencyProperty SajatCimsorProperty = SajatCimsorPropertyKey.DependencyProperty;

    /// <summary>Az ablakothoz kötött, <see cref="DependencyProperty"/>-n tárolt, belső állapot kulcsa.</summary>
    private static readonly DependencyProperty AllapotProperty =
        DependencyProperty.RegisterAttached("Allapot", typeof(AblakAllapot), typeof(AblakElrendezesiAjanloTiltas));

    /// <summary>Egy bekötött ablak állapota.</summary>
    private sealed class AblakAllapot(Window ablak, nint hwnd)
    {
        private readonly Window celAblak = ablak;
        private readonly nint ablakHwnd = hwnd;
        /// <summary>
        /// Non-null while a bar is shown, which also stops repeated Minimized notifications from
        /// creating a second bar.
        /// </summary>
        private LekicsinyitettAblakGombsav? gombsav;
        /// <summary>
        /// True only after the DWM attribute was set successfully, so Levalaszt resets it only
        /// then.
        /// </summary>
        private bool elrejtve;

        /// <summary>A lekicsinyítés előtti teljes képernyős / sima állapot, ebbe jön vissza.</summary>
        internal WindowState VisszaallitasiAllapot { get; private set; }

        internal void AllapotValtozott(object? sender, EventArgs e)
        {
            // Any non-minimized state (Normal or Maximized) becomes the restore target, and any
            // bar is removed. Bekot calls this once right after hooking, so the target starts as
            // the current state.
            if (celAblak.WindowState != WindowState.Minimized)
            {
                VisszaallitasiAllapot = celAblak.WindowState;
                Levalaszt();
                return;
            }
            if (celAblak.ShowInTaskbar || gombsav is not null)
            {
                return;
            }
            // Tálcagomb nélküli ablakot elrejtünk, helyette a gombsáv jelenik meg.
            int tiltas = 1;
            // A failing HRESULT throws here, before elrejtve is set and before any bar exists. The
            // reset in Levalaszt ignores its result.
            Marshal.ThrowExceptionForHR(DwmSetWindowAttribute(ablakHwnd, 13, ref tiltas, sizeof(int)));
            elrejtve = true;
            gombsav = new LekicsinyitettAblakGombsav(celAblak);
            gombsav.Show();
        }

        /// <summary>Visszaállítja/eldobja a lekicsinyítésre emelt elemeket. Többször is meghívható.</summary>
        internal void Levalaszt()
        {
            if (elrejtve)
            {
                int tiltas = 0;
                DwmSetWindowAttribute(ablakHwnd, 13, ref tiltas, sizeof(int));
                elrejtve = false;
            }
            // The field is cleared before Close, so a repeated call finds nothing to close.
            LekicsinyitettAblakGombsav? s = gombsav;
            gombsav = null;
            s?.BezarBelso();
        }
    }

    /// <summary>
    /// A lekicsinyített, elrejtett ablak helyett megjelenő kis ablak, benne az ablak címsorával.
    /// A sávok a monitor munkaterületének alján, sorokba rendezve helyezkednek el.
    /// </summary>
    private sealed class LekicsinyitettAblakGombsav : Window
    {
        /// <summary>
        /// Set only by BezarBelso; without it the Closing handler cancels every close.
        /// </summary>
        private bool belsoBezaras;
        /// <summary>
        /// Keeps repeated Closing events from queueing more than one close of the target window.
        /// </summary>
        private bool bezarasUtemezve;
        /// <summary>
        /// Slot index among bars with the same Owner, counted from 0.
        /// </summary>
        private readonly int sorszam;
        private readonly Rect munkaterulet;

        /// <summary>
        /// Each thread keeps its own list, so bars created on different dispatcher threads are laid
        /// out separately.
        /// </summary>
        [ThreadStatic]
        private static List<LekicsinyitettAblakGombsav>? gombsavok;

        internal void BezarBelso()
        {
            belsoBezaras = true;
            Close();
        }

        internal LekicsinyitettAblakGombsav(Window ablak)
        {
            Title = ablak.Title;
            Owner = ablak.Owner;
            ShowInTaskbar = false;
            ShowActivated = false;
            Opacity = ablak.Opacity;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Width = 320;
            MinHeight = 40;
            SizeToContent = SizeToContent.Height;
            SetBinding(FontSizeProperty, new Binding(nameof(FontSize)) { Source = ablak });
            SetBinding(FontFamilyProperty, new Binding(nameof(FontFamily)) { Source = ablak });
            WindowStartupLocation = WindowStartupLocation.Manual;
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = CimsorMagassag,
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false,
                ResizeBorderThickness = new Thickness(0),
            });
            Content = new AblakCimsor { CelAblak = ablak };
            // User closes (for example Alt+F4) are cancelled. The target window is closed later on
            // the dispatcher, and that close is skipped if an internal close happened first.
            // Closing the target then closes this bar through AblakBezarult.
            Closing += (_, e) =>
            {
                if (belsoBezaras)
                {
                    return;
                }
                e.Cancel = true;
                if (bezarasUtemezve)
                {
                    return;
                }
                // A felhasználó által bezárt sáv helyett a célablakot zárjuk be, ütemezve.
                bezarasUtemezve = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    bezarasUtemezve = false;
                    if (!belsoBezaras)
                    {
                        ablak.Close();
                    }
                }));
            };
            // Remaining bars keep their slot numbers, so a freed slot stays empty until a new bar
            // takes it. Only the positions are recomputed.
            Closed += delegate
            {
                gombsavok?.Remove(this);
                IgazitGombsavokat();
            };

            // GetMonitorInfo requires the struct size in its first field. If the call fails,
            // SystemParameters.WorkArea of the primary monitor is used instead.
            MonitorAdat monitor = new()
            {
                Meret = Marshal.SizeOf<MonitorAdat>(),
            };
            Rect munkaTerulet = SystemParameters.WorkArea;
            nint tulajHwnd = new WindowInteropHelper(ablak.Owner ?? ablak).Handle;
            nint monitorHwnd = MonitorFromWindow(tulajHwnd, 2);
            if (GetMonitorInfo(monitorHwnd, ref monitor))
            {
                // A monitor munkaterülete fizikai képpontban jön, ezt eszközfüggetlen képpontra számoljuk át.
                Matrix tukor = HwndSource.FromHwnd(tulajHwnd)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                Point bal = tukor.Transform(new Point(monitor.Munkaterulet.Bal, monitor.Munkaterulet.Felso));
                Point jobb = tukor.Transform(new Point(monitor.Munkaterulet.Jobb, monitor.Munkaterulet.Also));
                munkaTerulet = new Rect(bal, jobb);
            }
            gombsavok ??= [];
            // The lowest free slot is taken. With slots {0, 1, 3} already used, sorszam goes 0 → 1
            // → 2.
            HashSet<int> foglaltak = gombsavok.Where(w => w.Owner == Owner).Select(w => w.sorszam).ToHashSet();
            while (foglaltak.Contains(sorszam))
            {
                sorszam++;
            }
            gombsavok.Add(this);
            munkaterulet = munkaTerulet;
            // With SizeToContent the real height arrives only after measuring, and row heights
            // depend on ActualHeight, so each size change re-runs the layout.
            SizeChanged += (_, _) => IgazitGombsavokat();
            IgazitGombsavokat();
        }

        /// <summary>Sorban a képernyő aljától; a sávok soronként a legmagasabb sáv magasságával kerülnek egymás fölé.</summary>
        private static void IgazitGombsavokat()
        {
            if (gombsavok is null)
            {
                return;
            }
            foreach (LekicsinyitettAblakGombsav sav in gombsavok.ToArray())
            {
                // Bars that fit across the work area, at least 1. A width of 1920 over 320 gives 6
                // columns, so slot 7 falls in row 1, column 1.
                int oszlopok = Math.Max(1, (int)(sav.munkaterulet.Width / sav.Width));
                int sor = sav.sorszam / oszlopok;
                // Sums the tallest height of each row up to this bar's row, each at least 40,
                // counting only bars with the same Owner. With rows of 40 and 56, a row-1 bar's
                // top is the bottom minus 96.
                double fenntart = gombsavok.Where(w => w.Owner == sav.Owner)
                    .GroupBy(w => w.sorszam / oszlopok)
                    .Where(g => g.Key <= sor)
                    .Sum(g => g.Max(w => Math.Max(CimsorMagassag, w.ActualHeight)));
                // Column times width: slot 7 with 6 columns sits 320 units right of the work-area
                // left edge.
                sav.Left = sav.munkaterulet.Left + sav.sorszam % oszlopok * sav.Width;
                sav.Top = sav.munkaterulet.Bottom - fenntart;
            }
        }
    }

    /// <summary>Visszahozza a lekicsinyített ablakot a lekicsinyítés előtti állapotába.</summary>
    internal static void Visszaallit(Window ablak)
    {
        // Falls back to Normal for a window that was never hooked.
        ablak.WindowState = (ablak.GetValue(AllapotProperty) as AblakAllapot)?.VisszaallitasiAllapot ?? WindowState.Normal;
        ablak.Activate();
    }

    public static bool GetAktiv(DependencyObject elem)
    {
        return (bool)elem.GetValue(AktivProperty);
    }

    public static void SetAktiv(DependencyObject elem, bool ertek)
    {
        elem.SetValue(AktivProperty, ertek);
    }

    public static bool GetSajatCimsor(DependencyObject elem)
    {
        return (bool)elem.GetValue(SajatCimsorProperty);
    }

    private static void AktivValtozott(DependencyObject elem, DependencyPropertyChangedEventArgs e)
    {
        if (elem is not Window ablak)
        {
            return;
        }
        // Detaching first removes the handlers, so re-enabling never subscribes them twice.
        // Objects that are not a Window are ignored.
        Levalaszt(ablak);
        if (!(bool)e.NewValue)
        {
            return;
        }
        // Bekot returns without an HWND, so for a window that is not shown yet the
        // SourceInitialized handler performs the hook.
        ablak.SourceInitialized += ForrasLetrejott;
        ablak.Closed += AblakBezarult;
        Bekot(ablak);
    }

    private static void ForrasLetrejott(object? sender, EventArgs e)
    {
        Bekot((Window)sender!);
    }

    /// <summary>Bezáráskor leválasztja az állapotot, a keretet nem állítja vissza.</summary>
    private static void AblakBezarult(object? sender, EventArgs e)
    {
        // Keeps the WindowChrome on closing, so SajatCimsor stays true after close.
        Levalaszt((Window)sender!, false);
    }

    private static void Bekot(Window ablak)
    {
        // Skips windows that are already hooked, borderless, or carry their own WindowChrome. This
        // also makes the SourceInitialized call a no-op after an earlier successful hook.
        if (ablak.GetValue(AllapotProperty) is not null
            || ablak.WindowStyle == WindowStyle.None
            || WindowChrome.GetWindowChrome(ablak) is not null)
        {
            return;
        }
        nint hwnd = new WindowInteropHelper(ablak).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }
        AblakAllapot allapot = new(ablak, hwnd);
        ablak.SetValue(AllapotProperty, allapot);
        ablak.SetValue(SajatCimsorPropertyKey, true);
        WindowChrome.SetWindowChrome(ablak,
            new WindowChrome
            {
                CaptionHeight = CimsorMagassag,
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false,
                ResizeBorderThickness = ablak.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip
                        ? SystemParameters.WindowResizeBorderThickness : new Thickness(0),
            });
        ablak.StateChanged += allapot.AllapotValtozott;
        // Records the current state, and hides the window at once if it is already minimized
        // without a taskbar button.
        allapot.AllapotValtozott(ablak, EventArgs.Empty);
    }

    private static void Levalaszt(Window ablak, bool visszaallitKeretet = true)
    {
        ablak.SourceInitialized -= ForrasLetrejott;
        ablak.Closed -= AblakBezarult;
        // Removing handlers that were never added has no effect, so this works on unhooked windows
        // too. The Allapot value is cleared in every case.
        if (ablak.GetValue(AllapotProperty) is AblakAllapot allapot)
        {
            ablak.StateChanged -= allapot.AllapotValtozott;
            allapot.Levalaszt();
            if (visszaallitKeretet)
            {
                WindowChrome.SetWindowChrome(ablak, null);
                ablak.SetValue(SajatCimsorPropertyKey, false);
            }
        }
        ablak.ClearValue(AllapotProperty);
    }

    #region Natív ablak- és monitorlekérdezések

    #pragma warning disable SYSLIB1054
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int tulajdonsag, ref int ertek, int meret);
    #pragma warning restore SYSLIB1054

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint jelzok);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorAdat adat);

    /// <summary>
    /// Matches the Win32 RECT layout: left, top, right, bottom in device pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativTeglalap
    {
        public int Bal;
        public int Felso;
        public int Jobb;
        public int Also;
    }

    /// <summary>
    /// Matches the Win32 MONITORINFO layout: size, monitor rectangle, work-area rectangle, flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorAdat
    {
        public int Meret;
        public NativTeglalap Terulet;
        public NativTeglalap Munkaterulet;
        public uint Jelzok;
    }

    #endregion
}
