/*
 * Runs a main window whose operating-system window stays maximized while it draws its own inner
 * window inside it. Windowed and full modes differ only in the inner rectangle: its position comes
 * from BelsoAblakEltolas, its size from Vaszon, and its rounded edges from a set of clip
 * geometries. Moving and resizing capture the mouse on a header or grip, then on every render
 * frame read the cursor, compute a rectangle and move the cursor back when the rectangle was held
 * in place. A window-message hook turns system minimize requests into a reverse animation followed
 * by a real minimize. Switching modes cross-fades from a screen snapshot, and startup work is
 * deferred until the dispatcher is idle.
 */
using LELTAR.NAV;
using LELTAR.Szamlazas;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Printing;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using MimeKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using HtmlAgilityPack;
using System.Security.Cryptography;
using ExcelDataReader;
using WpfImage = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using PrintDialog = System.Windows.Controls.PrintDialog;
using Path = System.IO.Path;
using Button = System.Windows.Controls.Button;
using TreeView = System.Windows.Controls.TreeView;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using Point = System.Windows.Point;
using CheckBox = System.Windows.Controls.CheckBox;
using Binding = System.Windows.Data.Binding;

namespace LELTAR_WPF
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Enters full layout first, so the frames and wallpaper placement are computed for the work
    /// area before anything is shown.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        GoToMaximized();
        FrissitAblakkereteket();
        FrissitAsztalHatterElhelyezest();
        // The current database object is captured here and compared again later, so the deferred
        // network startup only runs if no other database was opened in the meantime.
        var indulasiAdatbazis = _adatbazis;
        // ContextIdle runs after the pending loading and render work, so the four startup calls do
        // not delay the first frame; none of them run when automatic external connections are
        // disabled.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(_adatbazis, indulasiAdatbazis) || !App.AutomatikusKulsoKapcsolatEngedelyezve)
                return;

            InditNavHalozatFigyelest();
            bizonylatMegjelenito.FolytatFuggobenLevoNavTranzakciokat(indulasiAdatbazis);
            InditAutomatikusElesNavTortenetiLekerdezest(indulasiAdatbazis, false);
            FolytatNavEafaHatterfeltoltest();
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        // With animations off, the window jumps straight to its end state and ContentRendered is
        // detached, so its handler never starts the takeover; marking it as started still lets
        // MainWindow_StateChanged call it after later restores.
        if (!FoAblakAnimaciokEngedelyezve)
        {
            AllitDesktopTakeoverVegallapotot();
            indulasiAnimacioMarElindult = true;
            indulasiAnimacioContentRenderedreVar = false;
            ContentRendered -= MainWindow_ContentRendered;
            return;
        }

        // With animations on, only the fade is prepared here; the animation itself starts in
        // MainWindow_ContentRendered, once the first frame exists.
        PrepareStartupFade();
        indulasiAnimacioContentRenderedreVar = true;
    }

    /// <summary>
    /// The flag is cleared and the handler detached before the animation starts, so a repeated
    /// ContentRendered does nothing; setting indulasiAnimacioMarElindult afterwards lets later
    /// restores replay the takeover.
    /// </summary>
    private void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        if (!indulasiAnimacioContentRenderedreVar)
            return;

        indulasiAnimacioContentRenderedreVar = false;
        ContentRendered -= MainWindow_ContentRendered;
        StartDesktopTakeoverAnimation();
        indulasiAnimacioMarElindult = true;
    }

    /// <summary>
    /// Returns a task that completes on the next CompositionTarget.Rendering callback. The handler
    /// removes itself first, so it completes once; callers await it so that a layout change has
    /// been drawn before they continue.
    /// </summary>
    private static Task VarKovetkezoKirajzolasra()
    {
        var kesz = new TaskCompletionSource<bool>();
        EventHandler? kezelo = null;
        kezelo = (_, _) =>
        {
            CompositionTarget.Rendering -= kezelo;
            kesz.TrySetResult(true);
        };
        CompositionTarget.Rendering += kezelo;
        return kesz.Task;
    }

    private void KilepesMenu_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Ignored while a mode switch is animating and while minimized.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (windowBoundsAnimationRunning || WindowState == WindowState.Minimized)
            return;

        // After a minimize started by TalcaraAnimaciovalAsync, the restore is forced back to
        // Maximized, because the inner window needs a maximized host in both modes. Setting
        // WindowState raises this event again, and with the flag already cleared that second call
        // falls through to the refresh below.
        if (restoreMaximizedAfterMinimize)
        {
            restoreMaximizedAfterMinimize = false;
            if (WindowState != WindowState.Maximized)
            {
                WindowState = WindowState.Maximized;
                return;
            }
        }

        // Refreshes the button glyph, frames and wallpaper after a restore, and replays the
        // takeover animation once startup has run it.
        Topmost = false;
        FrissitMeretGombot();
        FrissitAblakkereteket();
        FrissitAsztalHatterElhelyezestKesleltetve();
        if (indulasiAnimacioMarElindult)
            StartDesktopTakeoverAnimation();
    }

    private async void Talcara_Click(object sender, RoutedEventArgs e)
    {
        await TalcaraAnimaciovalAsync();
    }

    /// <summary>
    /// Takes the HwndSource from the visual and falls back to the window handle if that fails. The
    /// hook is what lets minimize requests from the system be intercepted;
    /// EltavolitNativAblakUzenetKezelot removes it and clears the field, so a second removal call
    /// does nothing.
    /// </summary>
    private void MainWindow_SourceInitialized(object? sender, EventArgs e)
    {
        mainWindowHwndSource = PresentationSource.FromVisual(this) as HwndSource;
        if (mainWindowHwndSource is null)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            mainWindowHwndSource = HwndSource.FromHwnd(hwnd);
        }

        mainWindowHwndSource?.AddHook(MainWindow_NativAblakUzenet);
    }

    private void EltavolitNativAblakUzenetKezelot()
    {
        if (mainWindowHwndSource is not null)
        {
            mainWindowHwndSource.RemoveHook(MainWindow_NativAblakUzenet);
            mainWindowHwndSource = null;
        }
    }

    /// <summary>
    /// Acts only on the system-command minimize. While sajatMinimalizalasEngedelyezve is set, the
    /// command passes through untouched. Otherwise handled is set so the default minimize is
    /// suppressed, and the animated minimize is queued on the dispatcher unless one is already
    /// running.
    /// </summary>
    private nint MainWindow_NativAblakUzenet(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WmSysCommand)
            return nint.Zero;

        // The low four bits of wParam are cleared before comparing, for example 0xF022 & 0xFFF0 =
        // 0xF020.
        var parancs = unchecked((int)wParam.ToInt64()) & 0xFFF0;
        if (parancs != ScMinimize || sajatMinimalizalasEngedelyezve)
            return nint.Zero;

        handled = true;
        if (!talcaraAnimacioFut)
        {
            _ = Dispatcher.BeginInvoke(
                new Action(() => _ = TalcaraAnimaciovalAsync()));
        }

        return nint.Zero;
    }

    /// <summary>
    /// Does nothing if already running or minimized. restoreMaximizedAfterMinimize tells
    /// MainWindow_StateChanged to bring the window back as Maximized. The real minimize happens
    /// only after the reverse animation and with sajatMinimalizalasEngedelyezve set, so the hook
    /// lets it through. The finally block resets both guard flags even if the animation throws.
    /// </summary>
    private async Task TalcaraAnimaciovalAsync()
    {
        if (talcaraAnimacioFut || WindowState == WindowState.Minimized)
            return;

        talcaraAnimacioFut = true;
        restoreMaximizedAfterMinimize = true;
        try
        {
            // Bounds are saved before the animation changes anything, so a later switch to
            // windowed mode gets the current rectangle back.
            if (!maximizedMode)
                SaveWindowedBounds();

            await StartDesktopTakeoverAnimationBackwards();
            Topmost = false;
            sajatMinimalizalasEngedelyezve = true;
            WindowState = WindowState.Minimized;
        }
        finally
        {
            sajatMinimalizalasEngedelyezve = false;
            talcaraAnimacioFut = false;
        }
    }

    private void Meret_Click(object sender, RoutedEventArgs e)
    {
        ToggleWindowState();
    }

    /// <summary>
    /// A double click toggles the mode. A single press starts the custom drag only in windowed mode
    /// and outside a mode-switch animation; in full mode the event is left unhandled.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        if (e.ClickCount == 2)
        {
            ToggleWindowState();
            return;
        }

        if (!maximizedMode && !windowBoundsAnimationRunning)
        {
            KezdSajatAblakMozgatast(sender as UIElement);
            e.Handled = true;
        }
    }

    /// <summary>
    /// One last step at the final cursor position runs before ending, so the window ends where the
    /// mouse was released even if no frame ran since the last move.
    /// </summary>
    private void Header_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || !sajatAblakMozgatasAktiv)
            return;

        VegrehajtSajatAblakMozgatasiLepest();
        BefejezSajatAblakMozgatast();
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture ends the drag, so the per-frame handler does not stay attached.
    /// </summary>
    private void Header_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (sajatAblakMozgatasAktiv)
            BefejezSajatAblakMozgatast();
    }

    /// <summary>
    /// Needs both the cursor's screen position and a successful capture. The grab offset is the
    /// cursor in host coordinates minus the inner window's top-left corner. For example, a cursor
    /// at (350,120) over a window at (300,100) gives (50,20), and each frame then places the corner
    /// at the cursor minus that offset. The last-position fields start at the current corner, so a
    /// frame with an unmoved cursor changes nothing.
    /// </summary>
    private void KezdSajatAblakMozgatast(UIElement? fogoElem)
    {
        if (sajatAblakMozgatasAktiv || fogoElem is null || !GetCursorPos(out var eger))
            return;

        if (!fogoElem.CaptureMouse())
            return;

        sajatAblakMozgatastFogoElem = fogoElem;
        var egerBelsoAblakban = AtlatszoHordozo.PointFromScreen(new Point(eger.X, eger.Y));
        sajatAblakFogasiEltolas = new Point(
            egerBelsoAblakban.X - windowedLeft,
            egerBelsoAblakban.Y - windowedTop);
        sajatAblakUtolsoBal = windowedLeft;
        sajatAblakUtolsoFelso = windowedTop;
        sajatAblakMozgatasAktiv = true;
        interaktivAblakMozgatas = true;
        CompositionTarget.Rendering += MainWindow_SajatAblakMozgatasKepkocka;
    }

    /// <summary>
    /// Also ends the drag when the left button is no longer pressed, which covers a release that
    /// MouseLeftButtonUp never received.
    /// </summary>
    private void MainWindow_SajatAblakMozgatasKepkocka(object? sender, EventArgs e)
    {
        if (!sajatAblakMozgatasAktiv)
            return;

        VegrehajtSajatAblakMozgatasiLepest();

        if (Mouse.LeftButton != MouseButtonState.Pressed)
            BefejezSajatAblakMozgatast();
    }

    /// <summary>
    /// Moves smaller than 0.01 DIP are skipped. The stored last position is read back from
    /// windowedLeft/windowedTop rather than the requested values, because
    /// AlkalmazBelsoAblakTeglalapot may fit the rectangle into the work area.
    /// </summary>
    private void VegrehajtSajatAblakMozgatasiLepest()
    {
        if (!sajatAblakMozgatasAktiv || !GetCursorPos(out var eger))
            return;

        var egerBelsoAblakban = AtlatszoHordozo.PointFromScreen(new Point(eger.X, eger.Y));
        var bal = egerBelsoAblakban.X - sajatAblakFogasiEltolas.X;
        var felso = egerBelsoAblakban.Y - sajatAblakFogasiEltolas.Y;
        if (Math.Abs(bal - sajatAblakUtolsoBal) < 0.01 && Math.Abs(felso - sajatAblakUtolsoFelso) < 0.01)
            return;

        AlkalmazBelsoAblakTeglalapot(bal, felso, windowedWidth, windowedHeight);
        sajatAblakUtolsoBal = windowedLeft;
        sajatAblakUtolsoFelso = windowedTop;

        // When the applied corner differs from the request, the cursor is moved to the corner plus
        // the grab offset, so the window keeps its grip point. For example, a requested left of
        // -40 kept at 0 with an x offset of 50 puts the cursor at x 50 in host coordinates,
        // converted to screen pixels and rounded.
        if (Math.Abs(bal - windowedLeft) >= 0.01 || Math.Abs(felso - windowedTop) >= 0.01)
        {
            var kenyszeritettEgerBelsoAblakban = new Point(
                windowedLeft + sajatAblakFogasiEltolas.X,
                windowedTop + sajatAblakFogasiEltolas.Y);
            var kenyszeritettKepernyoPont = AtlatszoHordozo.PointToScreen(kenyszeritettEgerBelsoAblakban);
            SetCursorPos(
                (int)Math.Round(kenyszeritettKepernyoPont.X),
                (int)Math.Round(kenyszeritettKepernyoPont.Y));
        }
    }

    /// <summary>
    /// Needs a left press in windowed mode, no resize already running, a FrameworkElement sender
    /// and a string Tag. The Tag is matched by the substrings Bal, Jobb, Felso and Also, so a
    /// corner grip's Tag names two edges.
    /// </summary>
    private void BelsoAtmeretezo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left ||
            maximizedMode ||
            sajatAblakMeretezesAktiv ||
            sender is not FrameworkElement fogoElem ||
            fogoElem.Tag is not string irany ||
            !GetCursorPos(out var eger))
        {
            return;
        }

        if (!fogoElem.CaptureMouse())
            return;

        sajatAblakMeretezesAktiv = true;
        sajatAblakMeretezestFogoElem = fogoElem;
        sajatAblakMeretezesIrany = irany;
        var egerBelsoAblakban = AtlatszoHordozo.PointFromScreen(new Point(eger.X, eger.Y));
        sajatAblakMeretezesUtolsoEgerHely = egerBelsoAblakban;
        // On each axis the grab offset is the distance from the cursor to the dragged edge, and 0
        // on an axis the Tag does not name. For example, with Jobb, left 100, width 800 and the
        // cursor at x 903, the x offset is 3.
        sajatAblakMeretezesFogasiEltolas = new Point(
            irany.Contains("Bal") ? egerBelsoAblakban.X - windowedLeft
            : irany.Contains("Jobb") ? egerBelsoAblakban.X - (windowedLeft + windowedWidth)
            : 0d,
            irany.Contains("Felso") ? egerBelsoAblakban.Y - windowedTop
            : irany.Contains("Also") ? egerBelsoAblakban.Y - (windowedTop + windowedHeight)
            : 0d);
        interaktivAblakMozgatas = true;
        CompositionTarget.Rendering += MainWindow_SajatAblakMeretezesKepkocka;
        e.Handled = true;
    }

    private void BelsoAtmeretezo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || !sajatAblakMeretezesAktiv)
            return;

        VegrehajtSajatAblakMeretezesiLepest();
        BefejezSajatAblakMeretezest();
        e.Handled = true;
    }

    private void MainWindow_SajatAblakMeretezesKepkocka(object? sender, EventArgs e)
    {
        if (!sajatAblakMeretezesAktiv)
            return;

        VegrehajtSajatAblakMeretezesiLepest();

        if (Mouse.LeftButton != MouseButtonState.Pressed)
            BefejezSajatAblakMeretezest();
    }

    /// <summary>
    /// Works from the cursor's movement since the last recorded position, not from an absolute
    /// position. BelsoAblakGeometria.Meretez applies that movement to the named edges, given the
    /// work area and the minimum sizes.
    /// </summary>
    private void VegrehajtSajatAblakMeretezesiLepest()
    {
        if (!sajatAblakMeretezesAktiv ||
            string.IsNullOrWhiteSpace(sajatAblakMeretezesIrany) ||
            !GetCursorPos(out var eger))
        {
            return;
        }

        var egerBelsoAblakban = AtlatszoHordozo.PointFromScreen(new Point(eger.X, eger.Y));
        var dx = egerBelsoAblakban.X - sajatAblakMeretezesUtolsoEgerHely.X;
        var dy = egerBelsoAblakban.Y - sajatAblakMeretezesUtolsoEgerHely.Y;
        _ = TryGetMonitorMunkateruletAHordozoban(out var munkaterules);
        var eredetiTeglalap = new Rect(windowedLeft, windowedTop, windowedWidth, windowedHeight);
        var ujTeglalap = BelsoAblakGeometria.Meretez(
            eredetiTeglalap,
            new Vector(dx, dy),
            sajatAblakMeretezesIrany,
            munkaterules,
            BelsoAblakMinimalisSzelesseg,
            BelsoAblakMinimalisMagassag);
        var bal = ujTeglalap.Left;
        var felso = ujTeglalap.Top;
        var szelesseg = ujTeglalap.Width;
        var magassag = ujTeglalap.Height;

        // An edge counts as limited when it moved by something other than the mouse delta. For
        // example, dragging Bal by dx -30 while the new Left is only 10 less than before leaves a
        // difference of 20, which is at least 0.01, so the horizontal axis is limited.
        var korlatVizszintes = sajatAblakMeretezesIrany.Contains("Bal")
            ? Math.Abs(ujTeglalap.Left - eredetiTeglalap.Left - dx) >= 0.01
            : sajatAblakMeretezesIrany.Contains("Jobb")
                && Math.Abs(ujTeglalap.Right - eredetiTeglalap.Right - dx) >= 0.01;
        var korlatFuggoleges = sajatAblakMeretezesIrany.Contains("Felso")
            ? Math.Abs(ujTeglalap.Top - eredetiTeglalap.Top - dy) >= 0.01
            : sajatAblakMeretezesIrany.Contains("Also")
                && Math.Abs(ujTeglalap.Bottom - eredetiTeglalap.Bottom - dy) >= 0.01;
        // On a limited axis, the recorded mouse position is set to the limited edge plus the grab
        // offset, so the next delta is measured from the edge. Without this, moving back would
        // start resizing at once even though the cursor is away from the edge. Unlimited axes keep
        // the real mouse coordinate.
        var vivottEgerBelsoAblakban = egerBelsoAblakban;
        if (korlatVizszintes)
        {
            vivottEgerBelsoAblakban.X = (sajatAblakMeretezesIrany.Contains("Bal") ? bal : bal + szelesseg)
                + sajatAblakMeretezesFogasiEltolas.X;
        }

        if (korlatFuggoleges)
        {
            vivottEgerBelsoAblakban.Y = (sajatAblakMeretezesIrany.Contains("Felso") ? felso : felso + magassag)
                + sajatAblakMeretezesFogasiEltolas.Y;
        }

        // The position is recorded before applying, and the rectangle is applied only if some side
        // changed by at least 0.01.
        sajatAblakMeretezesUtolsoEgerHely = vivottEgerBelsoAblakban;
        if (Math.Abs(bal - windowedLeft) >= 0.01 || Math.Abs(felso - windowedTop) >= 0.01 ||
            Math.Abs(szelesseg - windowedWidth) >= 0.01 || Math.Abs(magassag - windowedHeight) >= 0.01)
        {
            AlkalmazBelsoAblakTeglalapot(bal, felso, szelesseg, magassag);
        }

        // The cursor is moved only when an axis was limited, so it stays on the held edge.
        if (korlatVizszintes || korlatFuggoleges)
        {
            var kenyszeritettKepernyoPont = AtlatszoHordozo.PointToScreen(vivottEgerBelsoAblakban);
            SetCursorPos(
                (int)Math.Round(kenyszeritettKepernyoPont.X),
                (int)Math.Round(kenyszeritettKepernyoPont.Y));
        }
    }

    private void BelsoAtmeretezo_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (sajatAblakMeretezesAktiv)
            BefejezSajatAblakMeretezest();
    }

    /// <summary>
    /// State is cleared before capture is released: releasing capture can raise LostMouseCapture,
    /// which calls back here and then returns at the flag check. Afterwards the wallpaper placement
    /// is refreshed and the new bounds are saved.
    /// </summary>
    private void BefejezSajatAblakMeretezest()
    {
        if (!sajatAblakMeretezesAktiv)
            return;

        sajatAblakMeretezesAktiv = false;
        sajatAblakMeretezesIrany = null;
        interaktivAblakMozgatas = false;
        CompositionTarget.Rendering -= MainWindow_SajatAblakMeretezesKepkocka;
        var fogoElem = sajatAblakMeretezestFogoElem;
        sajatAblakMeretezestFogoElem = null;
        fogoElem?.ReleaseMouseCapture();
        FrissitAsztalHatterElhelyezest();
        SaveWindowedBounds();
    }

    /// <summary>
    /// Fits the rectangle into the monitor work area when one is available and otherwise uses it as
    /// given. It then updates the clips, size and translation, and stores the result in the
    /// windowed fields, which the move and resize steps read back to detect adjustments.
    /// </summary>
    private void AlkalmazBelsoAblakTeglalapot(
        double bal,
        double felso,
        double szelesseg,
        double magassag)
    {
        if (TryGetMonitorMunkateruletAHordozoban(out var munkateruleti))
        {
            var beillesztett = BelsoAblakGeometria.Beilleszt(
                new Rect(bal, felso, szelesseg, magassag),
                munkateruleti);
            bal = beillesztett.Left;
            felso = beillesztett.Top;
            szelesseg = beillesztett.Width;
            magassag = beillesztett.Height;
        }

        AlkalmazBelsoAblakKivagast(bal, felso, szelesseg, magassag, lekerekitett: true);

        Vaszon.Width = szelesseg;
        Vaszon.Height = magassag;
        BelsoAblakEltolas.X = bal;
        BelsoAblakEltolas.Y = felso;
        windowedLeft = bal;
        windowedTop = felso;
        windowedWidth = szelesseg;
        windowedHeight = magassag;
    }

    /// <summary>
    /// Builds nested rounded rectangles: the wallpaper clip is in host coordinates at (bal,felso),
    /// and the others are local at (0,0). The content is inset by the frame thickness on every
    /// side, and the inner radius is the outer radius minus that thickness, never below 0. For
    /// example, a radius of 12 with a thickness of 2 on an 800-wide window gives an inner radius of
    /// 10 and an inner width of 796. With lekerekitett false, both values are 0, so every clip is a
    /// plain rectangle.
    /// </summary>
    private void AlkalmazBelsoAblakKivagast(
        double bal,
        double felso,
        double szelesseg,
        double magassag,
        bool lekerekitett)
    {
        var kulsoSugar = lekerekitett ? BelsoAblakSarokSugar : 0d;
        var keretVastagsag = lekerekitett ? BelsoAblakDiszKeretVastagsag : 0d;
        var belsoSugar = Math.Max(0d, kulsoSugar - keretVastagsag);
        var belsoSzelesseg = Math.Max(0d, szelesseg - 2d * keretVastagsag);
        var belsoMagassag = Math.Max(0d, magassag - 2d * keretVastagsag);

        WallpaperKivagas.Rect = new Rect(bal, felso, szelesseg, magassag);
        WallpaperKivagas.RadiusX = kulsoSugar;
        WallpaperKivagas.RadiusY = kulsoSugar;

        VaszonKivagas.Rect = new Rect(0, 0, szelesseg, magassag);
        VaszonKivagas.RadiusX = kulsoSugar;
        VaszonKivagas.RadiusY = kulsoSugar;

        ablakTartalom.Margin = new Thickness(keretVastagsag);
        AblakTartalomKivagas.Rect = new Rect(0, 0, belsoSzelesseg, belsoMagassag);
        AblakTartalomKivagas.RadiusX = belsoSugar;
        AblakTartalomKivagas.RadiusY = belsoSugar;

        // These two geometries describe the outer and inner edges of the decorative frame band.
        DiszKeretKulsoGeometria.Rect = new Rect(0, 0, szelesseg, magassag);
        DiszKeretKulsoGeometria.RadiusX = kulsoSugar;
        DiszKeretKulsoGeometria.RadiusY = kulsoSugar;

        DiszKeretBelsoGeometria.Rect = new Rect(
            keretVastagsag,
            keretVastagsag,
            belsoSzelesseg,
            belsoMagassag);
        DiszKeretBelsoGeometria.RadiusX = belsoSugar;
        DiszKeretBelsoGeometria.RadiusY = belsoSugar;
    }

    /// <summary>
    /// Same order as BefejezSajatAblakMeretezest: state and the frame handler are cleared before
    /// capture is released, and the bounds are saved afterwards.
    /// </summary>
    private void BefejezSajatAblakMozgatast()
    {
        if (!sajatAblakMozgatasAktiv)
            return;

        sajatAblakMozgatasAktiv = false;
        interaktivAblakMozgatas = false;
        CompositionTarget.Rendering -= MainWindow_SajatAblakMozgatasKepkocka;

        var fogoElem = sajatAblakMozgatastFogoElem;
        sajatAblakMozgatastFogoElem = null;
        fogoElem?.ReleaseMouseCapture();

        FrissitAsztalHatterElhelyezest();
        SaveWindowedBounds();
    }

    /// <summary>
    /// windowBoundsAnimationRunning blocks re-entry, including double clicks during a switch.
    /// Without animations the mode changes directly, and the wallpaper placement is deferred to
    /// Loaded priority so that layout has run first; the size button is disabled until the finally
    /// block.
    /// </summary>
    private async void ToggleWindowState()
    {
        if (windowBoundsAnimationRunning)
            return;

        if (!FoAblakAnimaciokEngedelyezve)
        {
            windowBoundsAnimationRunning = true;
            meret_gomb.IsEnabled = false;
            try
            {
                if (maximizedMode)
                    GoToWindowed();
                else
                    GoToMaximized();
                FrissitAblakkereteket();
                await Dispatcher.InvokeAsync(FrissitAsztalHatterElhelyezest, DispatcherPriority.Loaded);
            }
            finally
            {
                meret_gomb.IsEnabled = true;
                windowBoundsAnimationRunning = false;
            }
            return;
        }

        if (maximizedMode)
            await SwitchWindowBoundsWithCrossFade(GoToWindowed);
        else
            await SwitchWindowBoundsWithCrossFade(GoToMaximized);
    }

    /// <summary>
    /// Bounds are saved before the mode flag flips, because SaveWindowedBounds returns early in
    /// full mode. maximizedMode, not WindowState, tells the two modes apart.
    /// </summary>
    private void GoToMaximized()
    {
        if (!maximizedMode)
            SaveWindowedBounds();

        maximizedMode = true;
        Topmost = false;
        WindowState = WindowState.Maximized;
        AlkalmazTeljesMeretuAblakotAMunkateruletre();
        FrissitMeretGombot();
    }

    /// <summary>
    /// Fills the work area with an unrounded inner window. If the work area is unavailable, the
    /// host's own size at its origin is used; if the host has not been laid out yet, nothing
    /// changes.
    /// </summary>
    private void AlkalmazTeljesMeretuAblakotAMunkateruletre()
    {
        if (!TryGetMonitorMunkateruletAHordozoban(out var munkateruleti))
        {
            if (AtlatszoHordozo.ActualWidth <= 0 || AtlatszoHordozo.ActualHeight <= 0)
                return;

            munkateruleti = new Rect(0, 0, AtlatszoHordozo.ActualWidth, AtlatszoHordozo.ActualHeight);
        }

        Vaszon.HorizontalAlignment = HorizontalAlignment.Left;
        Vaszon.VerticalAlignment = VerticalAlignment.Top;
        Vaszon.Width = munkateruleti.Width;
        Vaszon.Height = munkateruleti.Height;
        BelsoAblakEltolas.X = munkateruleti.Left;
        BelsoAblakEltolas.Y = munkateruleti.Top;
        AlkalmazBelsoAblakKivagast(
            munkateruleti.Left,
            munkateruleti.Top,
            munkateruleti.Width,
            munkateruleti.Height,
            lekerekitett: false);
    }

    /// <summary>
    /// The system window stays maximized. The inner window returns to the saved bounds, with
    /// defaults when they are unusable, and those bounds are fitted by
    /// AlkalmazBelsoAblakTeglalapot.
    /// </summary>
    private void GoToWindowed()
    {
        maximizedMode = false;
        WindowState = WindowState.Maximized;
        Topmost = false;
        EnsureWindowedBounds();
        Vaszon.HorizontalAlignment = HorizontalAlignment.Left;
        Vaszon.VerticalAlignment = VerticalAlignment.Top;
        AlkalmazBelsoAblakTeglalapot(windowedLeft, windowedTop, windowedWidth, windowedHeight);
        FrissitMeretGombot();
    }

    /// <summary>
    /// Saves only in windowed mode and only when Vaszon's actual size meets the minimums, so a
    /// canvas that has not been laid out yet does not overwrite good bounds with zeros.
    /// </summary>
    private void SaveWindowedBounds()
    {
        if (maximizedMode)
            return;

        if (Vaszon.ActualWidth < BelsoAblakMinimalisSzelesseg || Vaszon.ActualHeight < BelsoAblakMinimalisMagassag)
            return;

        windowedLeft = BelsoAblakEltolas.X;
        windowedTop = BelsoAblakEltolas.Y;
        windowedWidth = Vaszon.ActualWidth;
        windowedHeight = Vaszon.ActualHeight;
    }

    /// <summary>
    /// When the saved size is under the minimum, for example 0×0 before any save, it defaults to
    /// 1200×800 centred on the primary screen. On a 1920×1080 screen that gives left 360 and top
    /// 140.
    /// </summary>
    private void EnsureWindowedBounds()
    {
        if (windowedWidth >= BelsoAblakMinimalisSzelesseg && windowedHeight >= BelsoAblakMinimalisMagassag)
            return;

        windowedWidth = 1200;
        windowedHeight = 800;
        windowedLeft = (SystemParameters.PrimaryScreenWidth - windowedWidth) / 2;
        windowedTop = (SystemParameters.PrimaryScreenHeight - windowedHeight) / 2;
    }

    /// <summary>
    /// Returns while meret_gomb is not yet set; otherwise the button shows one of two glyphs
    /// depending on the mode.
    /// </summary>
    private void FrissitMeretGombot()
    {
        if (meret_gomb is null)
            return;

        var maximalizaltElrendezesAktiv = maximizedMode;
        meret_gomb.Content = maximalizaltElrendezesAktiv ? "\uE923" : "\uE922";
    }

    /// <summary>
    /// Waits one frame so the current layout is on screen, then snapshots it. If the snapshot
    /// fails, it falls back to fading the whole window out for 0.16 s, switching, and fading back
    /// in for 0.20 s; that early return still runs the finally block.
    /// </summary>
    private async Task SwitchWindowBoundsWithCrossFade(Action changeBounds)
    {
        windowBoundsAnimationRunning = true;
        WpfImage? regiElrendezesKep = null;
        var eredetiHitTest = Vaszon.IsHitTestVisible;

        try
        {
            await VarKovetkezoKirajzolasra();
            regiElrendezesKep = KeszitAblakAtmenetiPillanatkepet();

            meret_gomb.IsEnabled = false;

            if (regiElrendezesKep is null)
            {
                await AnimateWindowOpacityTo(0, 0.16, EasingMode.EaseIn);
                changeBounds();
                FrissitAblakkereteket();
                await Dispatcher.InvokeAsync(FrissitAsztalHatterElhelyezest, DispatcherPriority.Loaded);
                await AnimateWindowOpacityTo(1, 0.20, EasingMode.EaseOut);
                return;
            }

            // The snapshot sits above everything while the live content is hidden beneath it.
            // Running opacity animations are cleared first, because an active animation would
            // override the local values set here.
            Panel.SetZIndex(regiElrendezesKep, 10000);
            AtlatszoHordozo.Children.Add(regiElrendezesKep);

            Vaszon.BeginAnimation(UIElement.OpacityProperty, null);
            WallpaperBorder.BeginAnimation(UIElement.OpacityProperty, null);
            Vaszon.Opacity = 0;
            WallpaperBorder.Opacity = 0;
            Vaszon.IsHitTestVisible = false;

            // After the switch, it waits for layout at Loaded priority and for one frame, then
            // shows the live content. One more frame ensures it has been drawn before the snapshot
            // fades and reveals it.
            changeBounds();
            FrissitAblakkereteket();
            await Dispatcher.InvokeAsync(FrissitAsztalHatterElhelyezest, DispatcherPriority.Loaded);
            await VarKovetkezoKirajzolasra();

            WallpaperBorder.Opacity = 1;
            Vaszon.Opacity = 1;

            await VarKovetkezoKirajzolasra();
            await EltuntetRegiAblakPillanatkepet(regiElrendezesKep);
        }
        finally
        {
            // Runs on every path: it removes the snapshot and restores opacity, hit testing, the
            // button and the guard flag.
            if (regiElrendezesKep is not null)
            {
                regiElrendezesKep.BeginAnimation(UIElement.OpacityProperty, null);
                AtlatszoHordozo.Children.Remove(regiElrendezesKep);
            }

            Vaszon.BeginAnimation(UIElement.OpacityProperty, null);
            WallpaperBorder.BeginAnimation(UIElement.OpacityProperty, null);
            Vaszon.Opacity = 1;
            WallpaperBorder.Opacity = 1;
            Vaszon.IsHitTestVisible = eredetiHitTest;
            meret_gomb.IsEnabled = true;
            windowBoundsAnimationRunning = false;
        }
    }

    /// <summary>
    /// Copies the host's screen area through GDI, so anything drawn over that area is captured too.
    /// Any failure returns null, which makes the caller use the plain fade.
    /// </summary>
    private WpfImage? KeszitAblakAtmenetiPillanatkepet()
    {
        if (AtlatszoHordozo is null || AtlatszoHordozo.ActualWidth <= 0 || AtlatszoHordozo.ActualHeight <= 0)
            return null;

        var screenDc = IntPtr.Zero;
        var memDc = IntPtr.Zero;
        var bitmap = IntPtr.Zero;
        var eredetibitmap = IntPtr.Zero;

        try
        {
            var dpi = VisualTreeHelper.GetDpi(AtlatszoHordozo);
            // The pixel size is the DIP size times the DPI scale, rounded up with a minimum of 1.
            // For example, 1280.5 DIP at 1.25 gives 1600.625, which becomes 1601. PointToScreen
            // already returns screen pixels, so the origin is only rounded.
            int pixelSzelesseg = Math.Max(1, (int)Math.Ceiling(AtlatszoHordozo.ActualWidth * dpi.DpiScaleX));
            int pixelMagassag = Math.Max(1, (int)Math.Ceiling(AtlatszoHordozo.ActualHeight * dpi.DpiScaleY));
            var koordinatak = AtlatszoHordozo.PointToScreen(new Point(0, 0));
            int left = (int)Math.Round(koordinatak.X);
            int top = (int)Math.Round(koordinatak.Y);

            screenDc = NativeGetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero)
                return null;

            memDc = NativeCreateCompatibleDC(screenDc);
            bitmap = NativeCreateCompatibleBitmap(screenDc, pixelSzelesseg, pixelMagassag);
            if (memDc == IntPtr.Zero || bitmap == IntPtr.Zero)
                return null;

            eredetibitmap = NativeSelectObject(memDc, bitmap);

            if (!NativeBitBlt(
                memDc,
                0,
                0,
                pixelSzelesseg,
                pixelMagassag,
                screenDc,
                left,
                top,
                0x40CC0020))
            {
                return null;
            }

            // The image is sized in DIPs with Stretch.Fill, so the captured pixels map back onto
            // exactly the host area; Freeze makes the source immutable.
            var forras = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                bitmap,
                IntPtr.Zero,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            forras.Freeze();

            return new WpfImage
            {
                Source = forras,
                Width = AtlatszoHordozo.ActualWidth,
                Height = AtlatszoHordozo.ActualHeight,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Stretch = Stretch.Fill,
                IsHitTestVisible = false,
                Opacity = 1,
                SnapsToDevicePixels = true
            };
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // GDI objects are released in reverse order: the original bitmap is selected back into
            // the memory DC before the captured bitmap is deleted, then the DC is deleted and the
            // screen DC released. This runs on every return path, including the early nulls.
            if (eredetibitmap != IntPtr.Zero && memDc != IntPtr.Zero)
                NativeSelectObject(memDc, eredetibitmap);
            if (bitmap != IntPtr.Zero)
                NativeDeleteObject(bitmap);
            if (memDc != IntPtr.Zero)
                NativeDeleteDC(memDc);
            if (screenDc != IntPtr.Zero)
                NativeReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>
    /// A per-frame fade driven by a Stopwatch: opacity is 1 minus elapsed time over 0.44 s, so at
    /// 0.11 s it is 0.75. At progress 1 or more, it sets 0, detaches itself and completes the task.
    /// Any existing animation is cleared first so that the local Opacity writes take effect.
    /// </summary>
    private Task EltuntetRegiAblakPillanatkepet(WpfImage regiElrendezesKep)
    {
        var kesz = new TaskCompletionSource<bool>();
        var idozito = Stopwatch.StartNew();
        const double idotartamMasodpercben = 0.44;
        EventHandler? kepkockaAnimacio = null;
        kepkockaAnimacio = (_, _) =>
        {
            var haladas = idozito.Elapsed.TotalSeconds / idotartamMasodpercben;
            if (haladas >= 1)
            {
                regiElrendezesKep.Opacity = 0;
                CompositionTarget.Rendering -= kepkockaAnimacio;
                idozito.Stop();
                kesz.TrySetResult(true);
                return;
            }

            if (haladas < 0)
                haladas = 0;

            regiElrendezesKep.Opacity = 1 - haladas;
        };
        regiElrendezesKep.BeginAnimation(UIElement.OpacityProperty, null);
        regiElrendezesKep.Opacity = 1;
        CompositionTarget.Rendering += kepkockaAnimacio;
        return kesz.Task;
    }
}
}
