/*
 * Runs the main window's close sequence and draws the user's Windows desktop wallpaper behind the
 * window content so it lines up with the real desktop. On the first Closing pass the handler
 * checks the license mode, unsaved NAV input and worksheet drafts, then cancels the close, fades
 * the window out and queues a second Close that passes straight through because
 * closeAnimationPlayed is set. LoadWindowsWallpaper reads the wallpaper path, placement,
 * background color and the stored vertical position and offset from the registry.
 * BeallitAsztalHatterMeretezest then finds the monitor under the window, redraws a monitor-sized
 * drawing only when the cache flag or the monitor rectangle changed, and shifts the image so the
 * monitor's corner matches the window's coordinates. Changes to the vertical position are written
 * to the registry and go through FrissitAsztalHatterElhelyezestKesleltetve, which merges repeated
 * requests into one queued refresh.
 */
using LELTAR_WPF.Licenc;
using Microsoft.Win32;
using System;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Interop;

namespace LELTAR_WPF;

public partial class MainWindow : Window
{
    /// <summary>
    /// This handler runs twice for one successful close. The first pass checks, cancels, animates
    /// and queues Close. The second pass sees closeAnimationPlayed and returns without cancelling,
    /// so the window really closes. Every early return that sets e.Cancel leaves the flag false, so
    /// the next close attempt runs all checks again.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (closeAnimationPlayed)
        {
            return;
        }

        // When Aktiv is null the whole expression is null, which does not equal CsakOlvashato, so
        // a missing gate is handled like normal (writable) mode.
        bool csakOlvashato = BizonylatLicencKapu.Aktiv?.HasznalatiAllapot().Mod == LicencHasznalatiMod.CsakOlvashato;
        if (csakOlvashato)
        {
            // Nothing can be saved in read-only mode, so the user can only choose to discard. The
            // == true tests make a missing manager or view count as having no data.
            bool csakolvasoModbanNemMenthetoAdatVan =
                (munkalapKezelo?.VanAdatbazisCserehezLezarandoMunkafelulet == true)
                || (navBejovoSzamlakNezet?.VanMentetlenNavBevitel == true);
            if (csakolvasoModbanNemMenthetoAdatVan)
            {
                if (!FelhasznaloiIgenNemKerdesFigyelmeztetes(
                        "A LELTÁR csak olvasható módban fut. Bezárod a programot? A korábban mentett piszkozatok megmaradnak, a mentetlen módosítások elvesznek.",
                        "Kilépés mentés nélkül"))
                {
                    // Declining the question keeps the window open with nothing saved or stopped.
                    e.Cancel = true;
                    return;
                }
            }
        }
        else if (navBejovoSzamlakNezet?.MentBevetelezesiMunkalapSzerkesztest() == false)
        {
            // In writable mode the NAV view's pending cell edit is committed first. Only an
            // explicit false stops the close; a missing view yields null and passes.
            e.Cancel = true;
            FelhasznaloiUzenetMegjelenitese("Az éppen szerkesztett cella értéke nem menthető. Javítsd a jelzett bevitelt.", "Piszkozatmentés", MessageBoxImage.Warning);
            return;
        }

        // The automatic draft save runs only in writable mode. If it fails, the user sees either
        // the popup listing unsaved worksheets or the stored piszkozatMentesHiba text, and the
        // window stays open.
        if (!csakOlvashato
            && !MentMunkalapokatAutomatikusan())
        {
            e.Cancel = true;
            if (munkalapKezelo?.VanMentetlenMunkalapTartalom == true)
            {
                MutatMentetlenMunkalapFigyelmeztetest();
            }
            else
            {
                FelhasznaloiUzenetMegjelenitese($"A munkalap-piszkozatok mentése még nem sikerült.{Environment.NewLine}{Environment.NewLine}{piszkozatMentesHiba}", "Piszkozatmentés", MessageBoxImage.Warning);
            }

            return;
        }

        // A false result cancels without a message here. A null result (no munkalapKezelo) lets
        // the close continue.
        if (munkalapKezelo?.TryMentStilustProgramBezaraskor() == false)
        {
            e.Cancel = true;
            return;
        }

        // The close is cancelled even on the success path so the fade can play first. Setting both
        // flags before the await means the queued Close at the end already finds them set.
        // IsEnabled = false blocks input during the fade.
        e.Cancel = true;
        IsEnabled = false;
        szabalyosBezarasEngedelyezve = true;
        closeAnimationPlayed = true;

        // Background NAV upload, the autosave timer and the daily stock-value work are stopped
        // before the fade, so none of them runs against a window that is about to close.
        FelfuggesztNavEafaHatterfeltoltest();

        excelAutomatikusMentesIdozito?.Stop();
        LeallitNapiKeszleterteket();

        // The reverse fade normally ends at 0.10 + 0.40 = 0.50 s. The one-second delay still lets
        // the close go ahead if the animation's Completed event never arrives.
        if (FoAblakAnimaciokEngedelyezve)
        {
            await Task.WhenAny(
                StartDesktopTakeoverAnimationBackwards(),
                Task.Delay(TimeSpan.FromSeconds(1)));
        }

        Topmost = false;
        // Close is queued with BeginInvoke rather than called inside this Closing handler, so it
        // runs after the handler has returned.
        Dispatcher.BeginInvoke(() => Close());
    }

    /// <summary>
    /// Closing and reopening the popup makes it show again with the rebuilt list even if it was
    /// already open. Without a popup the warning is simply not shown.
    /// </summary>
    private void MutatMentetlenMunkalapFigyelmeztetest()
    {
        if (mentetlenMunkalapPopup is null)
        {
            return;
        }

        mentetlenMunkalapPopup.IsOpen = false;
        FrissitMentetlenMunkalapListat();
        mentetlenMunkalapPopup.IsOpen = true;
    }

    private void MentetlenMunkalapErtem_Click(object sender, RoutedEventArgs e)
    {
        // Assumes the popup exists whenever its button can be clicked.
        mentetlenMunkalapPopup!.IsOpen = false;
    }

    /// <summary>
    /// Any exception, including one thrown while loading the bitmap, leaves a color-only background
    /// at opacity 0 instead of propagating.
    /// </summary>
    private void LoadWindowsWallpaper()
    {
        try
        {
            string? wallpaperPath = null;
            using (RegistryKey? desktopKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
            {
                if (desktopKey != null)
                {
                    wallpaperPath = desktopKey.GetValue("Wallpaper")?.ToString();
                    // Placement is read from WallpaperStyle and TileWallpaper together. Tiling
                    // takes precedence over the style.
                    asztalHatterElhelyezes = MeghatarozAsztalHatterElhelyezest(
                        desktopKey.GetValue("WallpaperStyle")?.ToString(),
                        desktopKey.GetValue("TileWallpaper")?.ToString());
                }
            }

            asztalHatterSzin = OlvasWindowsAsztalHatterSzint();
            // The percentage defaults to 100 and is clamped to 0–100. The pixel offset defaults to
            // 0 and is not clamped.
            asztalHatterFuggolegesHelySzazalek = OlvasAsztalHatterFuggolegesHelySzazalek();
            asztalHatterFuggolegesEltolasPixel = OlvasHatterBeallitast(
                HatterFuggolegesEltolasRegisztraciosNev,
                0);

            // Fallback: TranscodedWallpaper cache
            if (string.IsNullOrEmpty(wallpaperPath) || !File.Exists(wallpaperPath))
            {
                // Used when the registry path is empty or points to a file that no longer exists.
                string transcodedPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Windows", "Themes", "TranscodedWallpaper");

                if (File.Exists(transcodedPath))
                {
                    wallpaperPath = transcodedPath;
                }
            }

            if (!string.IsNullOrEmpty(wallpaperPath) && File.Exists(wallpaperPath))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole file at EndInit, so the file is not kept open.
                // IgnoreImageCache makes a changed file at the same path, such as
                // TranscodedWallpaper, load fresh instead of being served from the image cache.
                // Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = new Uri(wallpaperPath);
                bitmap.EndInit();
                bitmap.Freeze();

                asztalHatterForrasKep = bitmap;
                // Clears the cache so the next sizing pass redraws with the new bitmap even if the
                // monitor is unchanged.
                asztalHatterMonitorKepErvenyes = false;
                WallpaperBorder.Background = new SolidColorBrush(asztalHatterSzin);
                BeallitAsztalHatterMeretezest();
                // Starts hidden; StartDesktopTakeoverAnimation fades it in.
                WallpaperBorder.Opacity = 0;
            }
            else
            {
                // With no usable image, only the Windows desktop color is shown, and the cached
                // drawing is dropped so it cannot reappear.
                asztalHatterForrasKep = null;
                asztalHatterMonitorRajz = null;
                asztalHatterMonitorKepErvenyes = false;
                WallpaperImage.Source = null;
                WallpaperBorder.Background = new SolidColorBrush(asztalHatterSzin);
                WallpaperBorder.Opacity = 0;
            }
        }
        catch (Exception)
        {
            asztalHatterForrasKep = null;
            asztalHatterMonitorRajz = null;
            asztalHatterMonitorKepErvenyes = false;
            WallpaperImage.Source = null;
            WallpaperBorder.Background = new SolidColorBrush(asztalHatterSzin);
            WallpaperBorder.Opacity = 0;
        }
    }

    /// <summary>
    /// Clamps to 0–100, for example −5 becomes 0, 130 becomes 100 and 40 stays 40.
    /// </summary>
    private static int NormalizalAsztalHatterFuggolegesHelySzazalek(int ertek)
    {
        if (ertek < 0)
        {
            return 0;
        }

        if (ertek > 100)
        {
            return 100;
        }

        return ertek;
    }

    private static int OlvasAsztalHatterFuggolegesHelySzazalek()
    {
        return NormalizalAsztalHatterFuggolegesHelySzazalek(OlvasHatterBeallitast(
            HatterFuggolegesHelyRegisztraciosNev,
            100));
    }

    /// <summary>
    /// The value is parsed through ToString, so both DWORD and string registry values work. A
    /// missing key, missing value, unparsable value or exception all return alapErtek.
    /// </summary>
    private static int OlvasHatterBeallitast(string nev, int alapErtek)
    {
        try
        {
            using RegistryKey? kulcs = Registry.CurrentUser.OpenSubKey(HatterBeallitasokRegisztraciosKulcs);
            if (kulcs?.GetValue(nev) is object ertek && int.TryParse(ertek.ToString(), out int beallitas))
            {
                return beallitas;
            }
        }
        catch (Exception)
        {
        }

        return alapErtek;
    }

    /// <summary>
    /// CreateSubKey creates the key if it does not exist. Write failures are swallowed, so the
    /// in-memory setting still changes even if it is not persisted.
    /// </summary>
    private static void MentiHatterBeallitast(string nev, int ertek)
    {
        try
        {
            using RegistryKey? kulcs = Registry.CurrentUser.CreateSubKey(HatterBeallitasokRegisztraciosKulcs);
            kulcs?.SetValue(nev, ertek, RegistryValueKind.DWord);
        }
        catch (Exception)
        {
        }
    }

    internal int GetAsztalHatterFuggolegesHelySzazalek()
    {
        return asztalHatterFuggolegesHelySzazalek;
    }

    /// <summary>
    /// Choosing a percentage always resets the pixel offset. The early return needs both values
    /// unchanged: current 100 with offset 40, new value 100, still writes 100 and 0 and schedules a
    /// redraw.
    /// </summary>
    internal void AllitAsztalHatterFuggolegesHelySzazalek(int ujErtek)
    {
        int beallitas = NormalizalAsztalHatterFuggolegesHelySzazalek(ujErtek);
        if (beallitas == asztalHatterFuggolegesHelySzazalek && asztalHatterFuggolegesEltolasPixel == 0)
        {
            return;
        }

        asztalHatterFuggolegesHelySzazalek = beallitas;
        asztalHatterFuggolegesEltolasPixel = 0;
        MentiHatterBeallitast(HatterFuggolegesHelyRegisztraciosNev, beallitas);
        MentiHatterBeallitast(HatterFuggolegesEltolasRegisztraciosNev, 0);
        asztalHatterMonitorKepErvenyes = false;
        FrissitAsztalHatterElhelyezestKesleltetve();
    }

    private void EltolAsztalHatterFuggolegesen(int deltaPixel)
    {
        // The sum is computed in long and clamped, so int.MaxValue + 10 stays at int.MaxValue
        // instead of wrapping. An unchanged result skips the registry write and the redraw.
        long berendezettEltolas = (long)asztalHatterFuggolegesEltolasPixel + deltaPixel;
        int beallitas = (int)Math.Clamp(berendezettEltolas, int.MinValue, int.MaxValue);
        if (beallitas == asztalHatterFuggolegesEltolasPixel)
        {
            return;
        }

        asztalHatterFuggolegesEltolasPixel = beallitas;
        MentiHatterBeallitast(HatterFuggolegesEltolasRegisztraciosNev, beallitas);
        asztalHatterMonitorKepErvenyes = false;
        FrissitAsztalHatterElhelyezestKesleltetve();
    }

    /// <summary>
    /// The Background value is parsed as whitespace-separated red, green and blue parts. Fewer than
    /// three parts, or a part outside 0–255, falls back to the fixed default color.
    /// </summary>
    private static Color OlvasWindowsAsztalHatterSzint()
    {
        try
        {
            using RegistryKey? colorsKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Colors");
            string? background = colorsKey?.GetValue("Background")?.ToString();
            string[]? rgbReszek = background?.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (rgbReszek is not null
                && rgbReszek.Length >= 3
                && byte.TryParse(rgbReszek[0], out byte r)
                && byte.TryParse(rgbReszek[1], out byte g)
                && byte.TryParse(rgbReszek[2], out byte b))
            {
                return Color.FromRgb(r, g, b);
            }
        }
        catch (Exception)
        {
        }

        return (Color)ColorConverter.ConvertFromString("#D6D1C7")!;
    }

    /// <summary>
    /// Maps style "0", "2", "6", "10" and "22" to the matching placement. Any other or missing
    /// style falls back to Kitoltes, the same as "10".
    /// </summary>
    private static AsztalHatterElhelyezes MeghatarozAsztalHatterElhelyezest(string? wallpaperStyle, string? tileWallpaper)
    {
        if (string.Equals(tileWallpaper, "1", StringComparison.Ordinal))
        {
            return AsztalHatterElhelyezes.Csempe;
        }

        return wallpaperStyle switch
        {
            "0" => AsztalHatterElhelyezes.Kozepre,
            "2" => AsztalHatterElhelyezes.Nyujtas,
            "6" => AsztalHatterElhelyezes.Illesztes,
            "10" => AsztalHatterElhelyezes.Kitoltes,
            "22" => AsztalHatterElhelyezes.Atfogas,
            _ => AsztalHatterElhelyezes.Kitoltes
        };
    }

    /// <summary>
    /// Nothing happens until there is an image, the window is loaded and it has a composition
    /// target. Later refresh calls retry. Monitor bounds are in device pixels: the drawing is built
    /// at that size, then both monitor corners are converted to WPF units relative to
    /// AtlatszoHordozo, so the image's top-left sits on the monitor's top-left.
    /// </summary>
    private void BeallitAsztalHatterMeretezest()
    {
        PresentationSource? prezentacioForras = PresentationSource.FromVisual(this);
        if (asztalHatterForrasKep is null
            || !IsLoaded
            || prezentacioForras?.CompositionTarget is null)
        {
            return;
        }

        Point atlatszoHordozoKepernyoKezdete = AtlatszoHordozo.PointToScreen(new Point(0, 0));
        IntPtr monitorKezelo = MonitorFromWindow(
            new WindowInteropHelper(this).Handle,
            2u);

        // GetMonitorInfo needs the struct size filled in before the call. Without it the call
        // fails and sizing stops here.
        MonitorInfo monitorListaElem = new()
        {
            Meret = Marshal.SizeOf<MonitorInfo>()
        };
        if (monitorKezelo == IntPtr.Zero || !GetMonitorInfo(monitorKezelo, ref monitorListaElem))
        {
            return;
        }

        BiztositTeljesMonitorraRajzoltHattert(monitorListaElem.MonitorTerulet);
        // Source can still be null when the monitor rectangle has no area, because the drawing
        // step then returns before assigning it.
        if (WallpaperImage.Source is null)
        {
            return;
        }

        Matrix eszkozbolWpfbe = prezentacioForras.CompositionTarget.TransformFromDevice;
        // The carrier's screen origin is subtracted in device pixels before scaling. For example,
        // at 144 DPI, monitor left 0 and carrier screen x 300 gives −300 device pixels, which is
        // −200 WPF units.
        Point monitorBalFelsoWpfkoordinatan = eszkozbolWpfbe.Transform(new Point(
            monitorListaElem.MonitorTerulet.Bal - atlatszoHordozoKepernyoKezdete.X,
            monitorListaElem.MonitorTerulet.Felso - atlatszoHordozoKepernyoKezdete.Y));
        Point monitorJobbAljaWpfkoordinatan = eszkozbolWpfbe.Transform(new Point(
            monitorListaElem.MonitorTerulet.Jobb - atlatszoHordozoKepernyoKezdete.X,
            monitorListaElem.MonitorTerulet.Also - atlatszoHordozoKepernyoKezdete.Y));

        double monitorSzelesseg = monitorJobbAljaWpfkoordinatan.X - monitorBalFelsoWpfkoordinatan.X;
        double monitorMagassag = monitorJobbAljaWpfkoordinatan.Y - monitorBalFelsoWpfkoordinatan.Y;
        AlkalmazAsztalHatterElhelyezest(
            monitorSzelesseg,
            monitorMagassag,
            monitorBalFelsoWpfkoordinatan.X,
            monitorBalFelsoWpfkoordinatan.Y);
    }

    /// <summary>
    /// Stretch.Fill is used because the drawing already has the monitor's exact size. Width and
    /// height are written only when they differ by more than 0.01, so repeated calls with the same
    /// size leave them untouched. The matrix is a pure translation.
    /// </summary>
    private void AlkalmazAsztalHatterElhelyezest(double monitorSzelesseg, double monitorMagassag, double eltolasX, double eltolasY)
    {
        WallpaperImage.Stretch = Stretch.Fill;
        if (double.IsNaN(WallpaperImage.Width) || Math.Abs(WallpaperImage.Width - monitorSzelesseg) > 0.01)
        {
            WallpaperImage.Width = monitorSzelesseg;
        }

        if (double.IsNaN(WallpaperImage.Height) || Math.Abs(WallpaperImage.Height - monitorMagassag) > 0.01)
        {
            WallpaperImage.Height = monitorMagassag;
        }

        WallpaperTranszformacio.Matrix = new Matrix(1, 0, 0, 1, eltolasX, eltolasY);
    }

    /// <summary>
    /// Redraws only when the cache is invalid or the monitor rectangle changed, so moving within
    /// one monitor reuses the drawing. The clip cuts off any content pushed past the monitor edges
    /// by fill scaling or the vertical offset.
    /// </summary>
    private void BiztositTeljesMonitorraRajzoltHattert(KepernyoTeglalap monitorTerulet)
    {
        if (asztalHatterForrasKep is null)
        {
            WallpaperImage.Source = null;
            asztalHatterMonitorRajz = null;
            return;
        }

        if (asztalHatterMonitorKepErvenyes && AzonosKepernyoTeglalap(asztalHatterMonitorKepTerulet, monitorTerulet))
        {
            return;
        }

        int monitorSzelesseg = monitorTerulet.Jobb - monitorTerulet.Bal;
        int monitorMagassag = monitorTerulet.Also - monitorTerulet.Felso;
        if (monitorSzelesseg <= 0 || monitorMagassag <= 0)
        {
            return;
        }

        // The same DrawingGroup is reused and Open replaces its content. A new DrawingImage is
        // created only when the current source does not already wrap this group.
        asztalHatterMonitorRajz ??= new DrawingGroup();

        Rect horgonyvonal = new(0, 0, monitorSzelesseg, monitorMagassag);
        if (asztalHatterMonitorRajz.ClipGeometry is not RectangleGeometry korabbiVagas || korabbiVagas.Rect != horgonyvonal)
        {
            asztalHatterMonitorRajz.ClipGeometry = new RectangleGeometry(horgonyvonal);
        }

        using (DrawingContext dc = asztalHatterMonitorRajz.Open())
        {
            // The color fill is drawn before the transform is pushed, so it still covers the whole
            // monitor when the wallpaper is shifted.
            dc.DrawRectangle(new SolidColorBrush(asztalHatterSzin), null, new Rect(0, 0, monitorSzelesseg, monitorMagassag));

            dc.PushTransform(new TranslateTransform(0, asztalHatterFuggolegesEltolasPixel));

            RajzolWindowsSzerintiMonitorHattert(dc, asztalHatterForrasKep, monitorTerulet);

            dc.Pop();
        }

        if (WallpaperImage.Source is not DrawingImage aktualisRajz || !ReferenceEquals(aktualisRajz.Drawing, asztalHatterMonitorRajz))
        {
            WallpaperImage.Source = new DrawingImage(asztalHatterMonitorRajz);
        }

        asztalHatterMonitorKepTerulet = monitorTerulet;
        asztalHatterMonitorKepErvenyes = true;
    }

    /// <summary>
    /// Each placement draws in monitor-local pixels. The default branch covers Kitoltes and any
    /// other value, filling the monitor and using the stored vertical percentage. For Illesztes the
    /// passed 50 has no effect, because fitting never overflows the height.
    /// </summary>
    private void RajzolWindowsSzerintiMonitorHattert(DrawingContext dc, BitmapSource forras, KepernyoTeglalap monitorTerulet)
    {
        double monitorSzelesseg = monitorTerulet.Jobb - monitorTerulet.Bal;
        double monitorMagassag = monitorTerulet.Also - monitorTerulet.Felso;

        switch (asztalHatterElhelyezes)
        {
            case AsztalHatterElhelyezes.Kozepre:
                // Native pixel size, centered and rounded to whole pixels. For example, a
                // 1000-pixel-wide image on a 1920-pixel monitor starts at x = 460.
                dc.DrawImage(forras, new Rect(
                    Math.Round((monitorSzelesseg - forras.PixelWidth) / 2),
                    Math.Round((monitorMagassag - forras.PixelHeight) / 2),
                    forras.PixelWidth,
                    forras.PixelHeight));
                break;
            case AsztalHatterElhelyezes.Csempe:
                RajzolCsempezettWindowsHattert(dc, forras, monitorTerulet);
                break;
            case AsztalHatterElhelyezes.Nyujtas:
                dc.DrawImage(forras, new Rect(0, 0, monitorSzelesseg, monitorMagassag));
                break;
            case AsztalHatterElhelyezes.Illesztes:
                RajzolMeretAranyosan(dc, forras, monitorSzelesseg, monitorMagassag, false, 0, 0, 50);
                break;
            case AsztalHatterElhelyezes.Atfogas:
                RajzolAtfogoWindowsHattert(dc, forras, monitorTerulet);
                break;
            default:
                RajzolMeretAranyosan(
                    dc,
                    forras,
                    monitorSzelesseg,
                    monitorMagassag,
                    true,
                    0,
                    0,
                    asztalHatterFuggolegesHelySzazalek);
                break;
        }
    }

    /// <summary>
    /// Max covers the target and Min fits inside it. Horizontal placement is always centered. When
    /// a covering image is taller than the target, the percentage picks the visible band. For
    /// example, a 1000×1000 image on a 1920×1080 target scales by 1.92 to 1920×1920, overflowing by
    /// 840. At 100% the top is −840 (bottom edges align), at 50% it is −420, and at 0% it is 0.
    /// </summary>
    private static void RajzolMeretAranyosan(
        DrawingContext dc,
        BitmapSource forras,
        double celSzelesseg,
        double celMagassag,
        bool kitoltes,
        double eltolasX,
        double eltolasY,
        int fuggolegesHelySzazalek)
    {
        double szelessegArany = celSzelesseg / forras.PixelWidth;
        double magassagArany = celMagassag / forras.PixelHeight;
        double aranySzorzo = kitoltes
            ? Math.Max(szelessegArany, magassagArany)
            : Math.Min(szelessegArany, magassagArany);
        double rajzoltSzelesseg = forras.PixelWidth * aranySzorzo;
        double rajzoltMagassag = forras.PixelHeight * aranySzorzo;
        double rajzBalFelso = eltolasX + (celSzelesseg - rajzoltSzelesseg) / 2;
        double rajzTeljesFelso;

        if (kitoltes && rajzoltMagassag > celMagassag)
        {
            double fuggolegesMaradek = rajzoltMagassag - celMagassag;
            double fuggolegesArany = NormalizalAsztalHatterFuggolegesHelySzazalek(fuggolegesHelySzazalek) / 100d;
            rajzTeljesFelso = eltolasY - fuggolegesMaradek * fuggolegesArany;
        }
        else
        {
            rajzTeljesFelso = eltolasY + (celMagassag - rajzoltMagassag) / 2;
        }

        dc.DrawImage(forras, new Rect(
            rajzBalFelso,
            rajzTeljesFelso,
            rajzoltSzelesseg,
            rajzoltMagassag));
    }

    /// <summary>
    /// Tiles are aligned to the virtual screen origin, so they continue seamlessly across monitors.
    /// For example, with virtual left 0, monitor left 1920 and a 500-pixel tile, 1920 % 500 = 420.
    /// The first tile starts at x = −420 and the next at 80, matching virtual x = 2000.
    /// </summary>
    private static void RajzolCsempezettWindowsHattert(DrawingContext dc, BitmapSource forras, KepernyoTeglalap monitorTerulet)
    {
        int virtualisBal = GetSystemMetrics(SmXVirtualScreen);
        int virtualisFelso = GetSystemMetrics(SmYVirtualScreen);
        double kepSzelesseg = forras.PixelWidth;
        double kepMagassag = forras.PixelHeight;
        double monitorSzelesseg = monitorTerulet.Jobb - monitorTerulet.Bal;
        double monitorMagassag = monitorTerulet.Also - monitorTerulet.Felso;

        double kezdoX = -PozitivMaradek(monitorTerulet.Bal - virtualisBal, kepSzelesseg);
        double kezdoY = -PozitivMaradek(monitorTerulet.Felso - virtualisFelso, kepMagassag);

        for (double y = kezdoY; y < monitorMagassag; y += kepMagassag)
        {
            for (double x = kezdoX; x < monitorSzelesseg; x += kepSzelesseg)
            {
                dc.DrawImage(forras, new Rect(x, y, kepSzelesseg, kepMagassag));
            }
        }
    }

    /// <summary>
    /// The image is scaled to cover the whole virtual screen and centered on it, then shifted by
    /// the monitor's origin so each monitor shows its own part. If the virtual size is not
    /// positive, only the background color remains.
    /// </summary>
    private static void RajzolAtfogoWindowsHattert(DrawingContext dc, BitmapSource forras, KepernyoTeglalap monitorTerulet)
    {
        int virtualisBal = GetSystemMetrics(SmXVirtualScreen);
        int virtualisFelso = GetSystemMetrics(SmYVirtualScreen);
        int virtualisSzelesseg = GetSystemMetrics(SmCxVirtualScreen);
        int virtualisMagassag = GetSystemMetrics(SmCyVirtualScreen);
        if (virtualisSzelesseg <= 0 || virtualisMagassag <= 0)
        {
            return;
        }

        double arany = Math.Max(
            (double)virtualisSzelesseg / forras.PixelWidth,
            (double)virtualisMagassag / forras.PixelHeight);
        double rajzoltSzelesseg = forras.PixelWidth * arany;
        double rajzoltMagassag = forras.PixelHeight * arany;
        double virtualisRajzBalFelso = virtualisBal + (virtualisSzelesseg - rajzoltSzelesseg) / 2;
        double virtualisRajzTeljesFelso = virtualisFelso + (virtualisMagassag - rajzoltMagassag) / 2;

        dc.DrawImage(forras, new Rect(
            virtualisRajzBalFelso - monitorTerulet.Bal,
            virtualisRajzTeljesFelso - monitorTerulet.Felso,
            rajzoltSzelesseg,
            rajzoltMagassag));
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so −300 % 500 gives −300, which this turns into 200.
    /// Non-negative input is returned unchanged.
    /// </summary>
    private static double PozitivMaradek(double ertek, double oszto)
    {
        double maradek = ertek % oszto;
        return maradek < 0 ? maradek + oszto : maradek;
    }

    /// <summary>
    /// Compares all four edges exactly. This is the cache key used to decide whether to redraw.
    /// </summary>
    private static bool AzonosKepernyoTeglalap(KepernyoTeglalap elso, KepernyoTeglalap masodik)
    {
        return elso.Bal == masodik.Bal
            && elso.Felso == masodik.Felso
            && elso.Jobb == masodik.Jobb
            && elso.Also == masodik.Also;
    }

    /// <summary>
    /// Placing the wallpaper first, then re-applying the stored window rectangle for the current
    /// mode, keeps the background and the inner window in step.
    /// </summary>
    private void FrissitAsztalHatterElhelyezest()
    {
        BeallitAsztalHatterMeretezest();

        if (maximizedMode)
        {
            AlkalmazTeljesMeretuAblakotAMunkateruletre();
        }
        else
        {
            AlkalmazBelsoAblakTeglalapot(
                windowedLeft,
                windowedTop,
                windowedWidth,
                windowedHeight);
        }
    }

    /// <summary>
    /// Converts the monitor's Munkaterulet rectangle from screen pixels into AtlatszoHordozo
    /// coordinates. It returns false, with Rect.Empty, when the window is not loaded, the carrier
    /// or monitor is missing, GetMonitorInfo fails, or the converted size is not positive.
    /// </summary>
    private bool TryGetMonitorMunkateruletAHordozoban(out Rect munkaterulet)
    {
        munkaterulet = Rect.Empty;

        if (!IsLoaded || AtlatszoHordozo is null)
        {
            return false;
        }

        IntPtr monitorKezelo = MonitorFromWindow(
            new WindowInteropHelper(this).Handle,
            2u);

        MonitorInfo monitorAdat = new()
        {
            Meret = Marshal.SizeOf<MonitorInfo>()
        };

        if (monitorKezelo == IntPtr.Zero
            || !GetMonitorInfo(monitorKezelo, ref monitorAdat))
        {
            return false;
        }

        Point altalakitottElsoPont = AtlatszoHordozo.PointFromScreen(new Point(
            monitorAdat.Munkaterulet.Bal,
            monitorAdat.Munkaterulet.Felso));
        Point altalakitottMasodikPont = AtlatszoHordozo.PointFromScreen(new Point(
            monitorAdat.Munkaterulet.Jobb,
            monitorAdat.Munkaterulet.Also));

        double munkateruletSzelesseg = altalakitottMasodikPont.X - altalakitottElsoPont.X;
        double munkateruletMagassag = altalakitottMasodikPont.Y - altalakitottElsoPont.Y;
        if (munkateruletSzelesseg <= 0 || munkateruletMagassag <= 0)
        {
            return false;
        }

        munkaterulet = new Rect(
            altalakitottElsoPont.X,
            altalakitottElsoPont.Y,
            munkateruletSzelesseg,
            munkateruletMagassag);
        return true;
    }

    private void FrissitAsztalHatterElhelyezestKesleltetve()
    {
        // The flag merges any number of calls made before the dispatcher runs into one refresh. It
        // is cleared before the refresh runs, so a call made during the refresh can queue another
        // one. Loaded priority is below Render, so queued layout and render work runs first.
        if (!IsLoaded || asztalHatterFrissitesVarakozik)
        {
            return;
        }

        asztalHatterFrissitesVarakozik = true;

        Dispatcher.BeginInvoke(() =>
        {
            asztalHatterFrissitesVarakozik = false;
            FrissitAsztalHatterElhelyezest();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void MainWindow_HelyVagyMeretValtozott(object? sender, EventArgs e)
    {
        // No refresh happens while an interactive window move is in progress.
        if (!IsLoaded || interaktivAblakMozgatas)
        {
            return;
        }

        FrissitAsztalHatterElhelyezest();
    }

    private void FrissitAblakkereteket()
    {
        if (ablakDiszKeret is null || atmeretezoKeret is null)
        {
            return;
        }

        // Frames and handles are hidden when either the custom maximizedMode or the WPF Maximized
        // state is active. The move-bar cursor depends only on maximizedMode.
        bool teljesMeretu = maximizedMode || WindowState == WindowState.Maximized;

        if (ablakMozgatoSav is not null)
        {
            ablakMozgatoSav.Cursor = maximizedMode ? Cursors.Arrow : Cursors.SizeAll;
        }

        ablakDiszKeret.Visibility = teljesMeretu ? Visibility.Collapsed : Visibility.Visible;
        atmeretezoKeret.Visibility = teljesMeretu ? Visibility.Collapsed : Visibility.Visible;
        belsoAtmeretezoFogantyuk.Visibility = teljesMeretu ? Visibility.Collapsed : Visibility.Visible;
    }
    private void PrepareStartupFade()
    {
        // The wallpaper and every other child of Vaszon start fully transparent, ready for the
        // takeover fade-in.
        WallpaperBorder.Opacity = 0;

        foreach (UIElement Child in Vaszon.Children)
        {
            if (Child == WallpaperBorder)
            {
                continue;
            }

            Child.Opacity = 0;
        }
    }

    private void AllitDesktopTakeoverVegallapotot()
    {
        // Passing null removes any animation that is still holding its value. Without that, the
        // held value would override the local Opacity = 1.
        WallpaperBorder.BeginAnimation(UIElement.OpacityProperty, null);
        WallpaperBorder.Opacity = 1;

        foreach (UIElement Child in Vaszon.Children)
        {
            if (Child == WallpaperBorder)
            {
                continue;
            }

            Child.BeginAnimation(UIElement.OpacityProperty, null);
            Child.Opacity = 1;
        }
    }

    private void StartDesktopTakeoverAnimation()
    {
        // The wallpaper fades in over 0.42 s. Content starts 0.16 s later and runs for 0.36 s, so
        // everything is opaque by 0.52 s. Animating from the current opacity avoids a jump.
        Duration wallpaperDuration = new(TimeSpan.FromSeconds(0.42));
        Duration contentDuration = new(TimeSpan.FromSeconds(0.36));

        DoubleAnimation wallpaperAnim = new()
        {
            From = WallpaperBorder.Opacity,
            To = 1,
            Duration = wallpaperDuration,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        WallpaperBorder.BeginAnimation(UIElement.OpacityProperty, wallpaperAnim);

        foreach (UIElement Child in Vaszon.Children)
        {
            if (Child == WallpaperBorder)
            {
                continue;
            }

            DoubleAnimation contentAnim = new()
            {
                From = Child.Opacity,
                To = 1,
                BeginTime = TimeSpan.FromSeconds(0.16),
                Duration = contentDuration,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            Child.BeginAnimation(UIElement.OpacityProperty, contentAnim);
        }
    }

    private Task StartDesktopTakeoverAnimationBackwards()
    {
        TaskCompletionSource<bool> finished = new();

        // Content fades out over 0.28 s. The wallpaper starts at 0.10 s and ends at 0.50 s, so it
        // finishes last.
        Duration contentDuration = new(TimeSpan.FromSeconds(0.28));
        Duration wallpaperDuration = new(TimeSpan.FromSeconds(0.40));

        foreach (UIElement Child in Vaszon.Children)
        {
            if (Child == WallpaperBorder)
            {
                continue;
            }

            DoubleAnimation contentAnim = new()
            {
                From = Child.Opacity,
                To = 0,
                Duration = contentDuration,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            Child.BeginAnimation(UIElement.OpacityProperty, contentAnim);
        }

        DoubleAnimation wallpaperAnim = new()
        {
            From = WallpaperBorder.Opacity,
            To = 0,
            BeginTime = TimeSpan.FromSeconds(0.10),
            Duration = wallpaperDuration,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };

        // Only the wallpaper animation completes the task. Because it ends last, all content is
        // already transparent when the task finishes.
        wallpaperAnim.Completed += (s, e) => finished.SetResult(true);

        WallpaperBorder.BeginAnimation(UIElement.OpacityProperty, wallpaperAnim);

        return finished.Task;
    }

    private void Bezar_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    internal bool ElokeszitIndulasra()
    {
        // If the database load fails, closeAnimationPlayed is set so a later Closing neither
        // cancels nor animates. The daily work is stopped and App is told the shutdown is orderly
        // before returning false.
        if (!BetoltAdatbazis())
        {
            closeAnimationPlayed = true;
            LeallitNapiKeszleterteket();
            (System.Windows.Application.Current as App)?.JelziSzabalyosLeallast();
            return false;
        }

        FrissitTechnikaiNavZarFigyelmeztetest();
        // The wallpaper is loaded only after a successful database load, and before reporting
        // success to the caller.
        LoadWindowsWallpaper();
        return true;
    }
}
