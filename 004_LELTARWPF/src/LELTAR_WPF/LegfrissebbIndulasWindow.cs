/*
 * A named manual-reset event lets a started process report that its window has appeared, and a
 * small progress window runs a startup task. The starting side creates LegfrissebbIndulasiJelzes
 * and polls VarAsync; the started side calls FigyelMegjelenest or Jelez with the same Kulcs to set
 * the event. LegfrissebbIndulasWindow launches its delegate on the first ContentRendered and shows
 * status texts through Allapot and elapsed seconds. It closes itself when the delegate ends and
 * sets ExitCode to 12 if the delegate threw.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LELTAR_WPF;

internal sealed class LegfrissebbIndulasiJelzes : IDisposable
{
    internal const string Kornyezet = "LELTAR_LATEST_READY";
    internal const string EngedelyKornyezet = "LELTAR_LATEST_ACCEPTED";
    private const string Prefix = @"Local\LELTAR-Legfrissebb-";
    private readonly EventWaitHandle jelzes;
    /// <summary>
    /// The key is a GUID in "N" format (32 hex digits, no hyphens), which Jelez and
    /// FigyelMegjelenest demand before building the event name.
    /// </summary>
    internal string Kulcs { get; } = Guid.NewGuid().ToString("N");

    internal LegfrissebbIndulasiJelzes()
    {
        // The event starts unsignaled and is named in the session-local namespace. Manual reset
        // keeps it set once signaled, so a later poll still sees it.
        jelzes = new(false, EventResetMode.ManualReset, Prefix + Kulcs);
    }

    /// <summary>
    /// Each pass checks kilepett first, then the event, then the deadline. The result is true as
    /// soon as the event is set, false once kilepett reports true, or a TimeoutException after
    /// hatarido.
    /// </summary>
    internal async Task<bool> VarAsync(Func<bool> kilepett, TimeSpan hatarido)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!kilepett())
        {
            if (jelzes.WaitOne(0)) return true;
            if (watch.Elapsed >= hatarido)
                throw new TimeoutException("A LELTÁR indítása a szokásosnál tovább tart. A programot nem állítottuk le; ellenőrizd, nem vár-e válaszra egy másik ablakban.");
            // Polling every 100 ms with no blocking wait; ConfigureAwait(false) lets the loop
            // continue off the caller's context.
            await Task.Delay(100).ConfigureAwait(false);
        }
        return false;
    }

    internal static void FigyelMegjelenest(Window window, string kulcs)
    {
        // A malformed key attaches no handler, so nothing is ever signaled.
        if (!Guid.TryParseExact(kulcs, "N", out _)) return;
        EventHandler shown = null!;
        // The handler unsubscribes itself first so only the first ContentRendered signals; the
        // null! placeholder lets the lambda refer to its own delegate.
        shown = (_, _) =>
        {
            window.ContentRendered -= shown;
            Jelez(kulcs);
        };
        window.ContentRendered += shown;
    }

    internal static bool Jelez(string kulcs)
    {
        // The name is rebuilt from the parsed GUID, so an uppercase key still maps to the
        // lowercase name that ToString("N") produced on the creating side.
        if (!Guid.TryParseExact(kulcs, "N", out Guid rendszerkulcs)) return false;
        try
        {
            using EventWaitHandle jelzes = EventWaitHandle.OpenExisting(Prefix + rendszerkulcs.ToString("N"));
            return jelzes.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public void Dispose() => jelzes.Dispose();
}

internal sealed class LegfrissebbIndulasWindow : Window
{
    /// <summary>
    /// Receives the Allapot callback for status text, which it may call from any thread.
    /// </summary>
    private readonly Func<Action<string>, Task> indit;
    private readonly Stopwatch watch = new();
    private readonly TextBlock allapot;
    private readonly TextBlock ido;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// These flags drive Closing. Before the start a close is refused, and during the run the
    /// window only hides. After the finally block sets befejezodott, the close goes through.
    /// </summary>
    private bool elkezdodott;
    private bool befejezodott;
    internal int ExitCode { get; private set; }

    internal LegfrissebbIndulasWindow(Func<Action<string>, Task> indit)
    {
        this.indit = indit;
        Title = "LELTÁR – indítás";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Style = null;
        Background = Brushes.White;
        Foreground = Brushes.Black;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        // RegisterName needs a name scope, which a window built in code without XAML does not have
        // by default.
        NameScope.SetNameScope(this, new NameScope());
        StackPanel root = new() { Margin = new Thickness(24, 18, 24, 20) };
        root.Children.Add(new TextBlock { Text = "LELTÁR indítása…", FontSize = 20, FontWeight = FontWeights.SemiBold });
        allapot = new TextBlock { Text = "Egy pillanat…", Margin = new Thickness(0, 10, 0, 10), TextWrapping = TextWrapping.Wrap };
        RegisterName("allapot", allapot);
        root.Children.Add(allapot);
        ProgressBar folyamat = new() { IsIndeterminate = true, Height = 6 };
        RegisterName("folyamat", folyamat);
        root.Children.Add(folyamat);
        ido = new TextBlock { Text = "0 mp", Foreground = Brushes.DimGray, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 7, 0, 0) };
        root.Children.Add(ido);
        Content = root;
        timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        // DispatcherTimer ticks on the UI thread; seconds are truncated, so 3.9 s shows "3 mp".
        timer.Tick += (_, _) => ido.Text = $"{(int)watch.Elapsed.TotalSeconds} mp";
        ContentRendered += Indit;
        Closing += (_, e) =>
        {
            if (befejezodott) return;
            e.Cancel = true;
            if (elkezdodott) Hide();
        };
    }

    private void Allapot(string text)
    {
        // Calls from other threads are queued with BeginInvoke and not waited on.
        if (Dispatcher.CheckAccess()) allapot.Text = text;
        else Dispatcher.BeginInvoke(() => allapot.Text = text);
    }

    /// <summary>
    /// async void because it is an event handler; the catch below keeps indit's exceptions from
    /// reaching the dispatcher. The guard and unsubscribe make it run once.
    /// </summary>
    private async void Indit(object? sender, EventArgs e)
    {
        if (elkezdodott) return;
        elkezdodott = true;
        ContentRendered -= Indit;
        watch.Start();
        timer.Start();
        try
        {
            await indit(Allapot);
        }
        catch (Exception ex)
        {
            // 12 is the same failure code TryKiadas uses.
            ExitCode = 12;
            HangtalanMessageBox.Show(ex.Message, "A LELTÁR indítása", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            timer.Stop();
            // befejezodott must be set before Close, otherwise the Closing handler would cancel
            // it.
            befejezodott = true;
            Close();
        }
    }
}
