/*
 * Adds drag-to-resize for DataGrid column header grippers, switched on per grid by the attached
 * Aktiv property, which creates one handler per grid. The handler watches the grid's preview mouse
 * events: a single left press on a gripper Thumb starts a drag and captures the mouse, each move
 * rewrites the column's width, and release either saves the result through a callback or restores
 * the starting state. A double-click on a gripper forgets the saved width and re-sizes the column
 * automatically. With FejlecMinimum or TartalomMinimum on the grid, a dragged size becomes the
 * column's MinWidth while Width stays Auto or SizeToHeader. While a drag starts scrolled to the
 * right, the extent width is held in TartottGorgetesiSzelesseg and applied as a row minimum until
 * the user scrolls horizontally again.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace LELTAR_WPF;

public sealed class DataGridOszlopEloMeretezes
{
    /// <summary>
    /// One handler per grid; weak keys let a discarded grid be collected along with its handler.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, DataGridOszlopEloMeretezes> kezelok =
        new();
    /// <summary>
    /// A column's MinWidth as it was before the first manual minimum was set. The entry is never
    /// removed, so repeated drags always fall back to that first value.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridColumn, SorMeret> alapMinimumok =
        new();
    /// <summary>
    /// A row's own MinWidth, kept only while a positive held width is applied to the row.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridRow, SorMeret> sorMeretek =
        new();
    private readonly DataGrid racs;
    private readonly Action<DataGridColumn> ment;
    private readonly Action<DataGridColumn> elfelejt;
    /// <summary>
    /// The drag in progress, or null. Its presence blocks a second drag and switches on the wheel,
    /// cursor and move handling.
    /// </summary>
    private Huzas? huzas;
    private ScrollViewer? gorgeto;

    public static readonly DependencyProperty AktivProperty =
        DependencyProperty.RegisterAttached(
            "Aktiv",
            typeof(bool),
            typeof(DataGridOszlopEloMeretezes),
            new PropertyMetadata(false, AktivValtozott));

    public static readonly DependencyProperty TartottGorgetesiSzelessegProperty =
        DependencyProperty.RegisterAttached(
            "TartottGorgetesiSzelesseg",
            typeof(double),
            typeof(DataGridOszlopEloMeretezes),
            new FrameworkPropertyMetadata(
                0.0,
                FrameworkPropertyMetadataOptions.AffectsArrange,
                TartottSzelessegValtozott));

    /// <summary>
    /// Tartalom-alapú minimum: sosem lehet keskenyebb a sorok által igényelt szélességnél,
    /// tehát egyetlen rekord sem szorulhat le.
    /// </summary>
    public static readonly DependencyProperty TartalomMinimumProperty =
        DependencyProperty.RegisterAttached(
            "TartalomMinimum",
            typeof(bool),
            typeof(DataGridOszlopEloMeretezes),
            new PropertyMetadata(false));

    /// <summary>
    /// Fejléc-alapú minimum: sosem lehet keskenyebb a fejlécszövegnél.
    /// </summary>
    public static readonly DependencyProperty FejlecMinimumProperty =
        DependencyProperty.RegisterAttached(
            "FejlecMinimum",
            typeof(bool),
            typeof(DataGridOszlopEloMeretezes),
            new PropertyMetadata(false));

    /// <summary>
    /// Kiegészítés a <see cref="TartalomMinimumProperty"/>-hez: a konkrét oszlopot felül lehet
    /// bírálni, így egy <c>TartalomMinimum</c> táblázaton belül is lehetnek tartalomhoz igazodó
    /// oszlopok (pl. a megjegyzés).
    /// </summary>
    public static readonly DependencyProperty TartalomnalKeskenyithetoProperty =
        DependencyProperty.RegisterAttached(
            "TartalomnalKeskenyitheto",
            typeof(bool),
            typeof(DataGridOszlopEloMeretezes),
            new PropertyMetadata(false));

    /// <summary>
    /// Mouse X is measured against the window's root visual, so positions stay comparable while the
    /// grid's own layout shifts during a drag.
    /// </summary>
    private IInputElement EgerMeresiAlap =>
        PresentationSource.FromVisual(racs)?.RootVisual as IInputElement ?? racs;

    /// <summary>
    /// Érvényes-e rá a <see cref="TartalomMinimumProperty"/>, azaz a tartalomhoz igazodó szélesség.
    /// A <see cref="TartalomnalKeskenyithetoProperty"/> ezt egyenként felülírja — nem csak a
    /// csillagos méretet, hanem (lásd <see cref="Mozgat"/>) a kézi húzást is.
    /// </summary>
    internal static bool TartalomMinimumErvenyes(DataGrid racs, DataGridColumn oszlop) =>
        GetTartalomMinimum(racs) && !GetTartalomnalKeskenyitheto(oszlop);

    /// <summary>
    /// Igaz, ha a kézi szélesség minimumként érvényesül (fejléc- vagy tartalomminimum esetén).
    /// </summary>
    internal static bool KeziSzelessegMinimumkent(DataGrid racs, DataGridColumn oszlop) =>
        GetFejlecMinimum(racs) || TartalomMinimumErvenyes(racs, oszlop);

    /// <summary>
    /// Cancels any drag without saving, drops the held scroll width and re-sizes every Auto column
    /// to its current content.
    /// </summary>
    internal static void UjramerTartalmat(DataGrid racs)
    {
        if (kezelok.TryGetValue(racs, out var kezelo))
            kezelo.Lezar(false);

        SetTartottGorgetesiSzelesseg(racs, 0.0);

        foreach (var oszlop in racs.Columns)
        {
            if (oszlop.Width.IsAuto)
                UjramerOszlopot(oszlop);
        }
    }

    /// <summary>
    /// Going through 0 forces a real change, so the column measures its content again.
    /// </summary>
    internal static void UjramerOszlopot(DataGridColumn oszlop)
    {
        // PropertyChanged: a Width setter csak azonos DataGridLength-re kihagyná.
        oszlop.Width = new DataGridLength(0.0);
        oszlop.Width = DataGridLength.Auto;
    }

    /// <summary>
    /// Without a minimum mode the size becomes a fixed pixel width. Otherwise it raises MinWidth,
    /// never below the column's original minimum, and leaves Width auto-sized. For example, a base
    /// minimum of 20 and a drag to 150 gives MinWidth 150 with Width Auto.
    /// </summary>
    internal static void BeallitSzelesseget(DataGrid racs, DataGridColumn oszlop, double szelesseg)
    {
        if (!KeziSzelessegMinimumkent(racs, oszlop))
        {
            oszlop.Width = new DataGridLength(szelesseg);
            return;
        }

        var alapMinimum = alapMinimumok.GetValue(oszlop, c => new SorMeret(c.MinWidth));
        oszlop.MinWidth = Math.Max(alapMinimum.MinWidth, szelesseg);

        oszlop.Width = GetFejlecMinimum(racs)
            ? DataGridLength.SizeToHeader
            : DataGridLength.Auto;
    }

    /// <summary>
    /// Columns that were never given a manual minimum keep their current MinWidth.
    /// </summary>
    internal static void VisszaallitAlapMinimumot(DataGridColumn oszlop)
    {
        if (alapMinimumok.TryGetValue(oszlop, out var alapMinimum))
            oszlop.MinWidth = alapMinimum.MinWidth;
    }

    public static double GetTartottGorgetesiSzelesseg(DependencyObject elem) =>
        (double)elem.GetValue(TartottGorgetesiSzelessegProperty);

    public static void SetTartottGorgetesiSzelesseg(DependencyObject elem, double ertek) =>
        elem.SetValue(TartottGorgetesiSzelessegProperty, ertek);

    /// <summary>
    /// A tartott görgetési szélességet a sor minimális szélességeként érvényesíti; nulla esetén
    /// visszaállítja a sor eredeti minimumát.
    /// </summary>
    private static void TartottSzelessegValtozott(
        DependencyObject elem, DependencyPropertyChangedEventArgs e)
    {
        // The callback only acts on rows; the value on the grid itself has no effect here.
        if (elem is not DataGridRow sor)
            return;

        if (e.NewValue is double szelesseg && szelesseg > 0)
        {
            // SetCurrentValue changes the effective MinWidth without replacing a style or binding
            // on it.
            var alapMinimum = sorMeretek.GetValue(sor, r => new SorMeret(r.MinWidth));
            sor.SetCurrentValue(FrameworkElement.MinWidthProperty,
                Math.Max(alapMinimum.MinWidth, szelesseg));
        }
        else if (sorMeretek.TryGetValue(sor, out var alapMinimum))
        {
            sor.SetCurrentValue(FrameworkElement.MinWidthProperty, alapMinimum.MinWidth);
            sorMeretek.Remove(sor);
        }
    }

    public static bool GetAktiv(DependencyObject elem) => (bool)elem.GetValue(AktivProperty);

    public static void SetAktiv(DependencyObject elem, bool ertek) =>
        elem.SetValue(AktivProperty, ertek);

    private static void AktivValtozott(DependencyObject elem, DependencyPropertyChangedEventArgs e)
    {
        if (elem is not DataGrid racs)
            return;

        // GetValue creates a handler only when none exists, so switching on again reuses the same
        // handler and its subscriptions.
        if (e.NewValue is true)
            kezelok.GetValue(racs, r => new DataGridOszlopEloMeretezes(r));
        else if (kezelok.TryGetValue(racs, out var kezelo))
        {
            kezelo.Lezar(false);
            SetTartottGorgetesiSzelesseg(racs, 0.0);
        }
    }

    public static bool GetFejlecMinimum(DependencyObject elem) =>
        (bool)elem.GetValue(FejlecMinimumProperty);

    public static void SetFejlecMinimum(DependencyObject elem, bool ertek) =>
        elem.SetValue(FejlecMinimumProperty, ertek);

    public static bool GetTartalomMinimum(DependencyObject elem) =>
        (bool)elem.GetValue(TartalomMinimumProperty);

    public static void SetTartalomMinimum(DependencyObject elem, bool ertek) =>
        elem.SetValue(TartalomMinimumProperty, ertek);

    public static bool GetTartalomnalKeskenyitheto(DependencyObject elem) =>
        (bool)elem.GetValue(TartalomnalKeskenyithetoProperty);

    public static void SetTartalomnalKeskenyitheto(DependencyObject elem, bool ertek) =>
        elem.SetValue(TartalomnalKeskenyithetoProperty, ertek);

    internal DataGridOszlopEloMeretezes(
        DataGrid racs,
        Action<DataGridColumn>? ment = null,
        Action<DataGridColumn>? elfelejt = null)
    {
        this.racs = racs;
        // Without callbacks, widths are saved to and removed from the grid's persisted column
        // settings.
        this.ment = ment ?? (oszlop =>
            DataGridOszlopSorrendKezelo.MentAktualisOszlopSzelesseget(racs, oszlop));
        this.elfelejt = elfelejt ?? (oszlop =>
            DataGridOszlopSorrendKezelo.TorolMentettOszlopSzelesseget(racs, oszlop));

        SetTartottGorgetesiSzelesseg(racs, 0.0);
        racs.PreviewMouseDown += EgerLenyomva;
        racs.PreviewMouseMove += EgerMozog;
        racs.PreviewMouseUp += EgerFelengedve;
        // Wheel scrolling is swallowed during a drag so the offset cannot change under the
        // pointer.
        racs.PreviewMouseWheel += (_, e) =>
        {
            if (huzas is not null)
                e.Handled = true;
        };
        racs.QueryCursor += (_, e) =>
        {
            if (huzas is null)
                return;

            e.Cursor = Cursors.SizeWE;
            e.Handled = true;
        };
        racs.LostMouseCapture += (_, e) =>
        {
            // Only a loss of the grid's own capture cancels the drag.
            if (ReferenceEquals(e.OriginalSource, racs))
                Lezar(false);
        };
        racs.Unloaded += (_, _) =>
        {
            Lezar(false);
            SetTartottGorgetesiSzelesseg(racs, 0.0);
            if (gorgeto is not null)
                gorgeto.ScrollChanged -= GorgetesValtozott;

            gorgeto = null;
        };
        racs.IsVisibleChanged += (_, _) =>
        {
            if (!racs.IsVisible)
                Lezar(false);
        };
    }

    private void EgerLenyomva(object sender, MouseButtonEventArgs e)
    {
        if (!GetAktiv(racs) || e.ChangedButton != MouseButton.Left)
            return;

        var forras = e.OriginalSource as DependencyObject;
        // A double-click is handled only when it hit a resizable gripper; triple and later clicks
        // are ignored.
        if (e.ClickCount == 2)
        {
            e.Handled = AutomatikusraAllit(forras);
            return;
        }

        if (e.ClickCount != 1 || !Kezd(forras, e.GetPosition(EgerMeresiAlap).X))
            return;

        // Kezd has already recorded the drag, so a failed capture must cancel it again.
        if (!racs.CaptureMouse())
        {
            Lezar(false);
            return;
        }

        Mouse.UpdateCursor();
        e.Handled = true;
    }

    private void EgerMozog(object sender, MouseEventArgs e)
    {
        if (huzas is null)
            return;

        // Moves with the button up are swallowed but do not resize; the handled flag also keeps
        // other handlers from reacting to the drag.
        if (e.LeftButton == MouseButtonState.Pressed)
            Mozgat(e.GetPosition(EgerMeresiAlap).X);

        e.Handled = true;
    }

    private void EgerFelengedve(object sender, MouseButtonEventArgs e)
    {
        if (huzas is null || e.ChangedButton != MouseButton.Left)
            return;

        // The release position is applied once more before the result is saved or reverted.
        Mozgat(e.GetPosition(EgerMeresiAlap).X);
        Lezar(true);
        e.Handled = true;
    }

    /// <summary>
    /// Records a snapshot of the column, the mouse X and the view key, and keeps the subscription
    /// to the template's scroll viewer current. Returns false when the source is not a usable
    /// gripper.
    /// </summary>
    internal bool Kezd(DependencyObject? forras, double egerX)
    {
        var oszlop = KeresOszlopot(forras);
        if (oszlop is null)
            return false;

        var kezdetiGorgetes = GetTartottGorgetesiSzelesseg(racs);
        huzas = new Huzas(
            oszlop,
            oszlop.Width,
            oszlop.MinWidth,
            oszlop.ActualWidth,
            egerX,
            DataGridOszlopSorrendKezelo.GetNezetKulcs(racs),
            kezdetiGorgetes);

        // The template can be replaced, so the scroll viewer is looked up again on each drag and
        // the ScrollChanged subscription moves with it.
        var gorgeto = racs.Template?.FindName("DG_ScrollViewer", racs) as ScrollViewer;
        if (!ReferenceEquals(this.gorgeto, gorgeto))
        {
            if (this.gorgeto is not null)
                this.gorgeto.ScrollChanged -= GorgetesValtozott;

            this.gorgeto = gorgeto;
            if (this.gorgeto is not null)
                this.gorgeto.ScrollChanged += GorgetesValtozott;
        }

        // When scrolled right, rows are held at least as wide as the current extent. For example,
        // an extent of 1200 and no held width gives 1200, so narrowing a column does not shrink
        // the rows under the current offset.
        if (gorgeto?.HorizontalOffset > 0)
        {
            SetTartottGorgetesiSzelesseg(
                racs,
                Math.Max(kezdetiGorgetes, gorgeto.ExtentWidth));
        }

        return true;
    }

    private void GorgetesValtozott(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles up from nested scroll viewers, for example inside cells; only the
        // grid's own viewer counts.
        if (!ReferenceEquals(e.OriginalSource, gorgeto))
            return;

        if (huzas is null)
        {
            // After a drag, the held width is dropped as soon as the user scrolls horizontally or
            // the offset is back at the left edge.
            if ((e.HorizontalChange != 0 || e.HorizontalOffset <= 0.1)
                && GetTartottGorgetesiSzelesseg(racs) > 0)
            {
                SetTartottGorgetesiSzelesseg(racs, 0.0);
            }
        }
    }

    /// <summary>
    /// Returns false when the source is not a usable gripper, so the double-click is left to other
    /// handlers.
    /// </summary>
    internal bool AutomatikusraAllit(DependencyObject? forras)
    {
        var oszlop = KeresOszlopot(forras);
        if (oszlop is null)
            return false;

        elfelejt(oszlop);
        VisszaallitAlapMinimumot(oszlop);
        UjramerOszlopot(oszlop);
        return true;
    }

    private DataGridColumn? KeresOszlopot(DependencyObject? forras)
    {
        // Ignores the press while a drag is already running or when the grid does not allow
        // resizing.
        if (huzas is not null || !racs.CanUserResizeColumns)
            return null;

        // Walks up to the nearest gripper, header or grid. A source that is not a Visual, such as
        // text content, ends the walk and gives null.
        while (forras is Visual
            && forras is not Thumb and not DataGridColumnHeader and not DataGrid)
        {
            forras = VisualTreeHelper.GetParent(forras);
        }

        if (forras is not Thumb thumb
            || thumb.TemplatedParent is not DataGridColumnHeader fejlec
            || !thumb.IsVisible)
            return null;

        // Thumb.TemplatedParent != VisualParent
        var parent = fejlec as DependencyObject;
        do
            parent = VisualTreeHelper.GetParent(parent);
        while (parent is not null and not DataGrid);

        // A gripper inside a nested grid belongs to another grid and is rejected.
        if (!ReferenceEquals(parent, racs))
            return null;

        // The left gripper resizes the nearest visible column before the header in display order.
        // Example: for DisplayIndex 3 with column 2 collapsed, column 1 is resized. A header
        // without a column, where int.MaxValue applies, picks the last visible column.
        DataGridColumn? oszlop = thumb.Name switch
        {
            "PART_RightHeaderGripper" => fejlec.Column,
            "PART_LeftHeaderGripper" => racs.Columns
                .Where(c => c.Visibility == Visibility.Visible
                    && c.DisplayIndex < (fejlec.Column?.DisplayIndex ?? int.MaxValue))
                .MaxBy(c => c.DisplayIndex),
            _ => null,
        };

        if (oszlop is null
            || !oszlop.CanUserResize
            || oszlop.Visibility != Visibility.Visible
            || !racs.Columns.Contains(oszlop))
            return null;

        return oszlop;
    }

    internal void Mozgat(double egerX)
    {
        if (this.huzas is not { } huzas)
            return;

        // Cancels the drag when the column was removed or the view key changed since the drag
        // began.
        if (!racs.Columns.Contains(huzas.Oszlop)
            || huzas.NezetKulcs != DataGridOszlopSorrendKezelo.GetNezetKulcs(racs))
        {
            Lezar(false);
            return;
        }

        var oszlop = huzas.Oszlop;
        if (KeziSzelessegMinimumkent(racs, oszlop))
        {
            // The content floor is the column's desired width, only when the content minimum
            // applies and that value is finite.
            var tartalom = TartalomMinimumErvenyes(racs, oszlop) && double.IsFinite(oszlop.Width.DesiredValue)
                ? oszlop.Width.DesiredValue
                : 0;
            // Example: a start width of 120, a move of -50 and a content width of 90 give max(90,
            // 70) = 90; MaxWidth caps the result.
            var szelesseg = Math.Min(
                oszlop.MaxWidth,
                Math.Max(tartalom, huzas.KezdetiSzelesseg + egerX - huzas.KezdetiEgerX));

            BeallitSzelesseget(racs, oszlop, szelesseg);
            return;
        }

        // The starting width is ActualWidth, so Star and Auto columns become fixed pixel widths
        // once the pointer moves far enough.
        var alapSzelesseg = oszlop.Width.IsAbsolute ? oszlop.Width.Value : huzas.KezdetiSzelesseg;
        // Math.Max on the upper bound keeps Math.Clamp from throwing when MaxWidth is below
        // MinWidth.
        var minMaxSzelesseg = Math.Clamp(
            huzas.KezdetiSzelesseg + (egerX - huzas.KezdetiEgerX), oszlop.MinWidth, Math.Max(oszlop.MinWidth, oszlop.MaxWidth));

        // Changes of 0.1 pixel or less are ignored to avoid needless layout passes.
        if (Math.Abs(minMaxSzelesseg - alapSzelesseg) > 0.1)
            oszlop.Width = new DataGridLength(minMaxSzelesseg);
    }

    internal void Lezar(bool mentes)
    {
        if (this.huzas is not { } huzas)
            return;

        // The drag is cleared first, because releasing capture raises LostMouseCapture, which
        // calls Lezar again; that call must find nothing to do.
        this.huzas = null;
        if (racs.IsMouseCaptured)
        {
            racs.ReleaseMouseCapture();
            Mouse.UpdateCursor();
        }

        var oszlop = huzas.Oszlop;
        if (mentes && racs.Columns.Contains(oszlop) && huzas.NezetKulcs == DataGridOszlopSorrendKezelo.GetNezetKulcs(racs))
        {
            // In a minimum mode, a change means the minimum moved by more than 0.1 pixel or the
            // width unit changed. Otherwise it means a fixed width that differs from the starting
            // width by more than 0.1 pixel.
            var valtozott =
                KeziSzelessegMinimumkent(racs, oszlop)
                ? Math.Abs(oszlop.MinWidth - huzas.EredetiMinimum) > 0.1
                    || oszlop.Width.UnitType != huzas.EredetiSzelesseg.UnitType
                : oszlop.Width.IsAbsolute
                    && Math.Abs(oszlop.Width.Value - huzas.KezdetiSzelesseg) > 0.1;

            if (valtozott)
            {
                // A saved drag keeps the new size and the current held scroll width.
                ment(oszlop);
                return;
            }
        }

        // Cancelled or unchanged drags restore the minimum, width and held scroll width from the
        // snapshot.
        if (KeziSzelessegMinimumkent(racs, oszlop))
            oszlop.MinWidth = huzas.EredetiMinimum;

        if (oszlop.Width != huzas.EredetiSzelesseg)
            oszlop.Width = huzas.EredetiSzelesseg;

        SetTartottGorgetesiSzelesseg(racs, huzas.EredetiGorgetesiSzelesseg);
    }

    /// <summary>
    /// ConditionalWeakTable only takes reference types as values, so the double is wrapped in a
    /// record.
    /// </summary>
    private sealed record SorMeret(double MinWidth);

    /// <summary>
    /// Snapshot taken by Kezd: the column's Width, MinWidth and ActualWidth, the mouse X, the view
    /// key and the held scroll width at the start of the drag.
    /// </summary>
    private sealed record Huzas(
        DataGridColumn Oszlop,
        DataGridLength EredetiSzelesseg,
        double EredetiMinimum,
        double KezdetiSzelesseg,
        double KezdetiEgerX,
        string NezetKulcs,
        double EredetiGorgetesiSzelesseg);
}
