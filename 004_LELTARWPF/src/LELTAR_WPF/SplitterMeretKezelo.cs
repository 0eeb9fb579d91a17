/*
 * Saves and restores the row or column sizes of a GridSplitter's parent Grid under a string key.
 * Setting the attached Kulcs property hooks the splitter: it restores sizes on Loaded and saves
 * after a completed drag or an arrow-key release. AzonnalVisszaallitEsKovet does the same right
 * away, for a given key and optional file path. Without a path, sizes go through
 * DataGridOszlopSorrendKezelo's setting callbacks; with a path, the store is loaded from and saved
 * to that file directly. Each key maps to one invariant-culture GridLength string per definition
 * in the Splitterek dictionary.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LELTAR_WPF;

public static class SplitterMeretKezelo
{
    public static readonly DependencyProperty KulcsProperty = DependencyProperty.RegisterAttached(
        "Kulcs", typeof(string), typeof(SplitterMeretKezelo), new PropertyMetadata(null, KulcsValtozott));

    public static string? GetKulcs(DependencyObject elem) => (string?)elem.GetValue(KulcsProperty);
    public static void SetKulcs(DependencyObject elem, string? ertek) => elem.SetValue(KulcsProperty, ertek);

    private static void KulcsValtozott(DependencyObject elem, DependencyPropertyChangedEventArgs e)
    {
        if (elem is not GridSplitter splitter) return;
        // Handlers are attached only when the previous value was null. A later change from one key
        // to another reuses them, since they read the current key through GetKulcs each time.
        if (e.OldValue is null)
        {
            splitter.Loaded += (_, _) => Visszaallit(splitter, GetKulcs(splitter)!);
            MeretezestKovet(splitter, () => GetKulcs(splitter)!);
        }
        // If Loaded has already happened, waiting for it would miss the new key, so sizes are
        // restored at once.
        if (splitter.IsLoaded) Visszaallit(splitter, GetKulcs(splitter)!);
    }

    internal static void AzonnalVisszaallitEsKovet(GridSplitter splitter, string kulcs, string? fajlUt = null)
    {
        Visszaallit(splitter, kulcs, fajlUt);
        MeretezestKovet(splitter, () => kulcs, fajlUt);
    }

    private static void MeretezestKovet(GridSplitter splitter, Func<string> kulcs, string? fajlUt = null)
    {
        splitter.DragCompleted += (_, args) => { if (!args.Canceled) Ment(splitter, kulcs(), fajlUt); };

        splitter.KeyUp += (_, args) =>
        {
            // A focused GridSplitter can be moved with the arrow keys, so releasing one also
            // counts as a finished resize.
            if (args.Key is Key.Left or Key.Right or Key.Up or Key.Down) Ment(splitter, kulcs(), fajlUt);
        };
    }

    /// <summary>
    /// With Auto direction, a splitter shorter than it is wide resizes rows. For example, 5 high by
    /// 300 wide means rows.
    /// </summary>
    private static bool SorokatMeretez(GridSplitter splitter) =>
        splitter.ResizeDirection == GridResizeDirection.Rows ||
        (splitter.ResizeDirection == GridResizeDirection.Auto && splitter.ActualHeight < splitter.ActualWidth);

    private static void Ment(GridSplitter splitter, string kulcs, string? fajlUt)
    {
        // Nothing is saved for a hidden splitter, one not placed directly in a Grid, or a blank
        // key.
        if (splitter.Visibility != Visibility.Visible || splitter.Parent is not Grid grid || string.IsNullOrWhiteSpace(kulcs)) return;
        if (fajlUt is null)
        {
            DataGridOszlopSorrendKezelo.MentBeallitast(b => Rogzit(grid, kulcs, SorokatMeretez(splitter), b));
            return;
        }
        try
        {
            var tarolo = DataGridOszlopSorrendTarolo.Betolt(fajlUt);
            Rogzit(grid, kulcs, SorokatMeretez(splitter), tarolo);
            DataGridOszlopSorrendTarolo.Ment(fajlUt, tarolo);
        }
        catch
        {
            // a mentés sosem blokkolhatja a felhasználói felületet
        }
    }

    private static void Visszaallit(GridSplitter splitter, string kulcs, string? fajlUt = null)
    {
        if (splitter.Parent is not Grid grid || string.IsNullOrWhiteSpace(kulcs)) return;

        bool sorok = SorokatMeretez(splitter);
        if (fajlUt is not null)
        {
            Alkalmaz(grid, kulcs, sorok, DataGridOszlopSorrendTarolo.Betolt(fajlUt));
            return;
        }
        DataGridOszlopSorrendKezelo.OlvasBeallitast(b =>
        {
            Alkalmaz(grid, kulcs, sorok, b);
            return true;
        });
    }

    internal static void Rogzit(Grid grid, string kulcs, bool sorok, DataGridOszlopSorrendBeallitasok cel)
    {
        var meretek = sorok
            ? grid.RowDefinitions.Select(r => r.Height)
            : grid.ColumnDefinitions.Select(c => c.Width);
        var konverter = new GridLengthConverter();
        cel.Splitterek ??= new Dictionary<string, string[]>();
        // This overwrites any earlier entry for the key. Sizes become strings such as "2*", "Auto"
        // or "150", one per definition in order.
        cel.Splitterek[kulcs] = meretek.Select(m => konverter.ConvertToInvariantString(m)!).ToArray();
    }

    internal static void Alkalmaz(Grid grid, string kulcs, bool sorok, DataGridOszlopSorrendBeallitasok forras)
    {
        // Stored sizes are used only if their count matches the current definitions. For example,
        // 3 saved widths for a 4-column grid leave the layout unchanged.
        if (forras.Splitterek is null || !forras.Splitterek.TryGetValue(kulcs, out var meretek) || meretek is null ||
            meretek.Length != (sorok ? grid.RowDefinitions.Count : grid.ColumnDefinitions.Count))
            return;
        try
        {
            var konverter = new GridLengthConverter();
            var ertekek = meretek.Select(m => (GridLength)konverter.ConvertFromInvariantString(m)!).ToArray();
            // The whole set is rejected if any value is infinite, negative or a zero star, so a
            // partial layout is never applied.
            if (ertekek.Any(m => !double.IsFinite(m.Value) || m.Value < 0 || (m.IsStar && m.Value == 0))) return;
            for (int i = 0; i < ertekek.Length; i++)
            {
                if (sorok) grid.RowDefinitions[i].Height = ertekek[i];
                else grid.ColumnDefinitions[i].Width = ertekek[i];
            }
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException) { }
    }
}
