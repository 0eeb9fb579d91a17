/*
 * Pairs a preview grid of source rows with a second grid whose columns are target fields, each
 * headed by a combo box that picks the source column feeding it. BeallitForrast loads one shared
 * row list into both grids and builds the preview columns. BeallitOszlopokat builds the target
 * columns and preselects sources from a preferred index or a header-matching function. It keeps
 * each source, and each pair group, used by at most one selector, and Hozzarendelesek reads the
 * choices back. Scroll handlers keep both grids, a shared vertical scroll bar and a header scroll
 * viewer in step, with timers deferring work until after layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LELTAR.Import.UI;

[SuppressMessage("Major Bug", "S3459:Unassigned members should be removed", Justification = "WPF lifecycle initializes UI controls and generated routing fields.")]
public partial class OszlopEgyeztetoNezet : UserControl
{
    /// <summary>
    /// Attached binding state of a target column, defaulting to Kotetlen; each header panel binds
    /// its own copy to its column's value, so the panel reflects the column's state.
    /// </summary>
    public static readonly DependencyProperty KotesAllapotProperty =
        DependencyProperty.RegisterAttached(
            "KotesAllapot",
            typeof(ImportOszlopKotesAllapot),
            typeof(OszlopEgyeztetoNezet),
            new PropertyMetadata(ImportOszlopKotesAllapot.Kotetlen));

    /// <summary>
    /// Set while this code moves a scroll viewer itself, so DataGrids_ScrollChanged ignores those
    /// events instead of mirroring them back to the grid that caused them.
    /// </summary>
    private bool _isScrolling;
    /// <summary>
    /// First ScrollViewer found inside each grid's visual tree; it is looked up lazily and cleared
    /// on unload, so a reloaded control searches the tree again.
    /// </summary>
    private ScrollViewer? _svPreviewCache;
    private ScrollViewer? _svMappedCache;
    /// <summary>
    /// Pending deferred actions, one per purpose; scheduling a new one through Utemez stops the
    /// previous one, so only the latest request runs.
    /// </summary>
    private DispatcherTimer? _resetTimer;
    private DispatcherTimer? _scrollTimer;

    public static ImportOszlopKotesAllapot GetKotesAllapot(DependencyObject element)
    {
        return (ImportOszlopKotesAllapot)element.GetValue(KotesAllapotProperty);
    }

    public static void SetKotesAllapot(DependencyObject element, ImportOszlopKotesAllapot value)
    {
        element.SetValue(KotesAllapotProperty, value);
    }

    public event EventHandler? HozzarendelesValtozott;

    /// <summary>
    /// Target field name to its source selector; it starts empty, so Hozzarendelesek returns an
    /// empty dictionary until BeallitOszlopokat runs.
    /// </summary>
    private IReadOnlyDictionary<string, ComboBox> _mappingSelectors =
        new Dictionary<string, ComboBox>();

    public OszlopEgyeztetoNezet()
    {
        InitializeComponent();

        // Takarítás eltávolításkor: az időzítők leállnak, a gyorsítótárazott görgetők törlődnek.
        Unloaded += (_, _) =>
        {
            _resetTimer?.Stop();
            _scrollTimer?.Stop();
            _resetTimer = null;
            _scrollTimer = null;
            _svPreviewCache = null;
            _svMappedCache = null;
        };
    }

    /// <summary>
    /// Nagy gridekre pontosan a Dispatcher ciklusa után kell futtatni a scroll nullákat vagy méreteket.
    /// </summary>
    private void Utemez(ref DispatcherTimer? pending, int milliseconds, Action action)
    {
        // Takes the caller's field by ref so repeated requests collapse: the older timer is
        // stopped and replaced.
        pending?.Stop();

        var timer = new DispatcherTimer(DispatcherPriority.Loaded, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(milliseconds),
        };

        // Declared before assignment so the lambda can unsubscribe itself, making each timer fire
        // exactly once.
        EventHandler handler = null!;

        handler = (_, _) =>
        {
            timer.Stop();
            timer.Tick -= handler;

            // An action whose timer fires after the control has left the tree is dropped.
            if (IsLoaded)
            {
                action();
            }
        };

        timer.Tick += handler;
        pending = timer;
        timer.Start();
    }

    /// <summary>
    /// Selector index 0 is the empty entry, so index 3 maps to source column 2, and index 0 or -1
    /// maps to null.
    /// </summary>
    public IReadOnlyDictionary<string, int?> Hozzarendelesek()
    {
        // Célmező -> 0-alapú forrásindex; üres választásnál null.
        return _mappingSelectors.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.SelectedIndex <= 0 ? (int?)null : pair.Value.SelectedIndex - 1);
    }

    public void BeallitForrast(string[] headers, IEnumerable<string[]> rows, bool resetScroll = true)
    {
        // Rows are materialized once and both grids share the same list; each row is a string
        // array indexed by source column position.
        var rowsList = rows.ToList();
        DataGridPreview.ItemsSource = rowsList;
        DataGridMapped.ItemsSource = rowsList;
        
        // A forrás előkép oszlopainak generálása.
        GeneratePreviewColumns(headers);

        // resetScroll nélkül a görgetési pozíció megmarad.
        if (resetScroll)
        {
            // The reset runs on a 1 ms timer and the scroll bar range update on a 250 ms timer,
            // both after the grids have had a layout pass.
            ResetGridScrollPositions();
            UpdateSyncScrollBar();
        }
    }

    /// <summary>
    /// Célmezőnként forrásoszlop-választót és célparaméter oszlopot állít be.
    /// preferredSource a választó indexét adja (0 = üres, n = n-edik forrásoszlop).
    /// autoMatch(target, normalizedHeader) a normalizált fejlécek alapján egyeztet;
    /// automaticOnly esetén ez az automatikus egyeztetés nem fut.
    /// </summary>
    public void BeallitOszlopokat(
        string[] targetFields,
        string[] sourceHeaders,
        Func<string, int> preferredSource,
        Func<string, string, bool> autoMatch,
        Func<string, string?>? pairGroup = null,
        Func<string, string>? normalize = null,
        bool automaticOnly = false)
    {
        // Both the mapped grid's columns and the header panels are rebuilt from scratch on every
        // call.
        DataGridMapped.Columns.Clear();
        MappingHeadersControl.Items.Clear();

        // Entry 0 is the empty choice, so source column k sits at index k + 1 in every selector;
        // all selectors share this one list.
        var sourceItems = new List<string> { "-- Üres --" };
        sourceItems.AddRange(sourceHeaders);

        var allComboBoxes = new List<ComboBox>();
        var comboBoxesByTargetField = new Dictionary<string, ComboBox>();
        var targetPanelStyle = (Style)Resources["ImportOszlopValasztoPanelStilus"];
        var targetCellStyle = (Style)Resources["ImportCelOszlopSzovegStilus"];
        // The live dictionary is published before the loop, so it fills as selectors are created.
        _mappingSelectors = comboBoxesByTargetField;

        // Oszlopállapotok a kötési jelöléshez.
        var columnStates =
            new List<(DataGridTextColumn Column, ComboBox Combo, string? PairGroup)>();

        foreach (var targetField in targetFields)
        {
            var targetFieldPairGroup = pairGroup?.Invoke(targetField);

            var targetColumn = new DataGridTextColumn
            {
                Width = new DataGridLength(150, DataGridLengthUnitType.Pixel),
                MinWidth = 120,
                Header = targetField,
                CanUserSort = false,
                ElementStyle = targetCellStyle,
            };

            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 1, 0),
                Style = targetPanelStyle,
            };
            // The panel's width follows the column's actual width, keeping each selector above its
            // own column.
            BindingOperations.SetBinding(
                panel,
                FrameworkElement.WidthProperty,
                new Binding("ActualWidth") { Source = targetColumn });

            // Path "(0)" refers to the attached property passed as the parameter, copying the
            // column's binding state onto the panel.
            BindingOperations.SetBinding(
                panel,
                OszlopEgyeztetoNezet.KotesAllapotProperty,
                new Binding
                {
                    Source = targetColumn,
                    Path = new PropertyPath("(0)", OszlopEgyeztetoNezet.KotesAllapotProperty),
                });

            var comboSource = new ComboBox
            {
                ItemsSource = sourceItems,
                SelectedIndex = 0,
                Margin = new Thickness(2),
                MaxDropDownHeight = 1600
            };
            AutomationProperties.SetName(comboSource, targetField);

            allComboBoxes.Add(comboSource);
            comboBoxesByTargetField[targetField] = comboSource;
            columnStates.Add((targetColumn, comboSource, targetFieldPairGroup));

            // The preferred index is checked only against earlier selectors: Take(Count - 1)
            // excludes the current one. If field A already holds index 2 and field B also prefers
            // 2, B stays empty and falls through to header matching; the same happens when another
            // member of B's pair group already has a source.
            int profileSourceIndex = preferredSource(targetField);
            if (profileSourceIndex > 0)
            {
                bool sourceUsed = allComboBoxes.Take(allComboBoxes.Count - 1).Any(cb => cb.SelectedIndex == profileSourceIndex);
                bool pairConflict = targetFieldPairGroup != null && comboBoxesByTargetField.Any(kvp => kvp.Key != targetField && pairGroup!(kvp.Key) == targetFieldPairGroup && kvp.Value.SelectedIndex > 0);
                if (!sourceUsed && !pairConflict)
                {
                    comboSource.SelectedIndex = profileSourceIndex;
                }
            }

            // Header matching runs only when nothing was preselected and automaticOnly is false;
            // it scans source headers in order and takes the first match that passes the same
            // used-source and pair-group checks.
            if (comboSource.SelectedIndex <= 0 && !automaticOnly)
            {
                // Normalizált fejlécek alapú egyeztetés
                for (int i = 1; i < sourceItems.Count; i++)
                {
                    string normalizedHeader = normalize == null ? sourceItems[i] : normalize(sourceItems[i]);
                    if (autoMatch(targetField, normalizedHeader))
                    {
                        // Ellenőrizzük, hogy ez a forrás nem volt-e már kiválasztva!
                        bool sourceUsed = allComboBoxes.Take(allComboBoxes.Count - 1).Any(cb => cb.SelectedIndex == i);
                        // Egy párcsoportból csak egy tag kaphat forrást.
                        bool pairConflict = targetFieldPairGroup != null && comboBoxesByTargetField.Any(kvp => kvp.Key != targetField && pairGroup!(kvp.Key) == targetFieldPairGroup && kvp.Value.SelectedIndex > 0);
                        if (!sourceUsed && !pairConflict)
                        {
                            comboSource.SelectedIndex = i;
                            break;
                        }
                    }
                }
            }

            // Attached after the initial selection, so preselection does not fire it. Choosing a
            // source clears that source from every other selector and clears the other members of
            // the same pair group. Those resets raise their own SelectionChanged, which rebinds
            // their columns and raises HozzarendelesValtozott again.
            comboSource.SelectionChanged += (s, e) =>
                {
                    int idx = comboSource.SelectedIndex;
                    if (idx > 0)
                    {
                        foreach (var cb in allComboBoxes)
                        {
                            if (cb != comboSource && cb.SelectedIndex == idx)
                            {
                                cb.SelectedIndex = 0;
                            }
                        }

                        if (targetFieldPairGroup != null)
                        {
                            foreach (var kvp in comboBoxesByTargetField)
                            {
                                if (kvp.Key != targetField && pairGroup!(kvp.Key) == targetFieldPairGroup && kvp.Value.SelectedIndex > 0)
                                {
                                    kvp.Value.SelectedIndex = 0;
                                }
                            }
                        }
                    }

                    if (idx <= 0)
                    {
                        // With no path and a string source, every cell in the column shows an
                        // empty text.
                        targetColumn.Binding = new Binding
                        {
                            Source = string.Empty,
                        };
                    }
                    else
                    {
                        // The column binds to a position in the row array, e.g. selector index 3
                        // shows row[2].
                        targetColumn.Binding = new Binding($"[{comboSource.SelectedIndex - 1}]");
                    }

                    RefreshMappingStates();
                    HozzarendelesValtozott?.Invoke(this, EventArgs.Empty);
                };

            // Gives preselected columns their binding, since the handler above has not run for
            // them.
            targetColumn.Binding = comboSource.SelectedIndex > 0
                ? new Binding($"[{comboSource.SelectedIndex - 1}]")
                : new Binding { Source = string.Empty };

            panel.Children.Add(comboSource);
            MappingHeadersControl.Items.Add(panel);

            DataGridMapped.Columns.Add(targetColumn);
        }

        // A column is Kotott when its own selector has a source. It is KotottParu when its
        // selector is empty but another member of its pair group has one, and Kotetlen otherwise.
        // For group "X" with fields A and B and only A chosen, A is Kotott and B is KotottParu.
        void RefreshMappingStates()
        {
            var duplicateGroups = new HashSet<string>(
                columnStates
                    .Where(entry => entry.Combo.SelectedIndex > 0)
                    .Select(entry => entry.PairGroup)
                    .Where(group => group != null)!);

            foreach (var (column, combo, itemPairGroup) in columnStates)
            {
                var state = ImportOszlopKotesAllapot.Kotetlen;

                if (combo.SelectedIndex > 0)
                {
                    state = ImportOszlopKotesAllapot.Kotott;
                }
                else if (itemPairGroup != null && duplicateGroups.Contains(itemPairGroup))
                {
                    state = ImportOszlopKotesAllapot.KotottParu;
                }

                SetKotesAllapot(column, state);
            }
        }

        // Sets the states once after all columns exist; the selection handler keeps them current
        // afterwards.
        RefreshMappingStates();
    }

    private void GeneratePreviewColumns(string[] headers)
    {
        DataGridPreview.Columns.Clear();
        for (int i = 0; i < headers.Length; i++)
        {
            // Each preview column binds to position i of the row array, so the header count
            // decides how many columns appear.
            DataGridPreview.Columns.Add(new DataGridTextColumn
            {
                Header = headers[i],
                Binding = new Binding($"[{i}]"),
                Width = new DataGridLength(150, DataGridLengthUnitType.Pixel),
                MaxWidth = 250,
                CanUserSort = false
            });
        }
    }

    // Közös görgetés és fejléc-szinkron a célmezők panel és a forrás fájl panel között
    private void SyncScrollBar_Scroll(object sender, ScrollEventArgs e)
    {
        // The shared scroll bar drives both grids to the same vertical offset, with the flag
        // suppressing the mirror logic in DataGrids_ScrollChanged.
        _isScrolling = true;
        var svPreview = GetCachedScrollViewer(DataGridPreview, ref _svPreviewCache);
        var svMapped = GetCachedScrollViewer(DataGridMapped, ref _svMappedCache);
        if (svPreview != null) svPreview.ScrollToVerticalOffset(e.NewValue);
        if (svMapped != null) svMapped.ScrollToVerticalOffset(e.NewValue);
        _isScrolling = false;
    }

    private void DataGrids_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_isScrolling) return;

        // The scroll bar range follows whichever grid changed: extent 1000 and viewport 300 give
        // Maximum 700, and it never drops below 0.
        if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0 || e.VerticalChange != 0)
        {
            SyncScrollBar.Maximum = Math.Max(0, e.ExtentHeight - e.ViewportHeight);
            SyncScrollBar.ViewportSize = e.ViewportHeight;
            SyncScrollBar.Value = e.VerticalOffset;
        }

        // Only the mapped grid drives the header row horizontally; the 0.1 tolerance skips moves
        // that would change nothing.
        if (sender == DataGridMapped && HeaderScrollViewer != null)
        {
            if (Math.Abs(HeaderScrollViewer.HorizontalOffset - e.HorizontalOffset) > 0.1)
            {
                HeaderScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
        }

        // Events without vertical movement stop here; otherwise the other grid is moved to the
        // same offset.
        if (Math.Abs(e.VerticalChange) == 0) return;

        ScrollViewer? targetScrollViewer = sender == DataGridPreview 
            ? GetCachedScrollViewer(DataGridMapped, ref _svMappedCache) 
            : GetCachedScrollViewer(DataGridPreview, ref _svPreviewCache);

        if (targetScrollViewer != null)
        {
            if (Math.Abs(targetScrollViewer.VerticalOffset - e.VerticalOffset) > 0.1)
            {
                _isScrolling = true;
                targetScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                _isScrolling = false;
            }
        }
    }

    private ScrollViewer? GetCachedScrollViewer(DependencyObject depObj, ref ScrollViewer? cache)
    {
        // A null result is not stored, so lookup repeats until the grid's template has produced a
        // ScrollViewer.
        if (cache == null)
        {
            cache = GetScrollViewer(depObj);
        }
        return cache;
    }

    private ScrollViewer? GetScrollViewer(DependencyObject depObj)
    {
        // Depth-first search that returns the first ScrollViewer found, including depObj itself.
        if (depObj is ScrollViewer sv) return sv;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
        {
            var child = VisualTreeHelper.GetChild(depObj, i);
            var foundSv = GetScrollViewer(child);
            if (foundSv != null) return foundSv;
        }
        return null;
    }

    private void UpdateSyncScrollBar()
    {
        Utemez(ref _scrollTimer, 250, () =>
        {
            // The range is taken from the preview grid only; LargeChange equals one viewport
            // height, so a page click moves by one screen.
            var sv = GetCachedScrollViewer(DataGridPreview, ref _svPreviewCache);
            if (sv != null)
            {
                SyncScrollBar.Minimum = 0;
                SyncScrollBar.Maximum = sv.ScrollableHeight;
                SyncScrollBar.ViewportSize = sv.ViewportHeight;
                SyncScrollBar.LargeChange = sv.ViewportHeight;
                SyncScrollBar.SmallChange = 1;
                
                if (DataGridMapped.ItemsSource != null)
                {
                    // Refreshes the mapped grid's items after the range update.
                    DataGridMapped.Items.Refresh();
                }
            }
        });
    }

    private void ResetGridScrollPositions()
    {
        Utemez(ref _resetTimer, 1, () =>
        {
            // The flag is held while both grids, the header row and the scroll bar are set back to
            // zero.
            _isScrolling = true;
            
            var svPreview = GetCachedScrollViewer(DataGridPreview, ref _svPreviewCache);
            var svMapped = GetCachedScrollViewer(DataGridMapped, ref _svMappedCache);

            if (svPreview != null)
            {
                svPreview.ScrollToVerticalOffset(0);
                svPreview.ScrollToHorizontalOffset(0);
            }

            if (svMapped != null)
            {
                svMapped.ScrollToVerticalOffset(0);
                svMapped.ScrollToHorizontalOffset(0);
            }

            if (HeaderScrollViewer != null)
            {
                HeaderScrollViewer.ScrollToHorizontalOffset(0);
            }

            SyncScrollBar.Value = 0;
            
            _isScrolling = false;
        });
    }
}

/// <summary>
/// Binding state of a target column as set by RefreshMappingStates: no source, own source, or empty
/// while a pair-group member has a source.
/// </summary>
public enum ImportOszlopKotesAllapot
{
    Kotetlen,
    Kotott,
    KotottParu
}
