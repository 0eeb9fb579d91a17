/*
 * Attached properties that restore and persist a DataGrid's column order and widths under the view
 * key set in NezetKulcs. The first time a key is set on a grid, handlers are attached for loading,
 * column changes, user reordering and header resize drags. All grids share one lazily loaded
 * settings object. Every access to it is inside a lock, and each change is written back as the
 * whole file through `MentBeallitast`. While a saved layout is being applied, a flag stops the
 * reorder handler from saving it straight back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Media;

namespace LELTAR_WPF
{
    public static class DataGridOszlopSorrendKezelo
    {
        /// <summary>
        /// Guards the shared settings object; file writes in `MentBeallitast` also happen while it
        /// is held.
        /// </summary>
        private static readonly object Zar = new();
        private static DataGridOszlopSorrendBeallitasok? beallitasok;
        /// <summary>
        /// Loaded from disk on first use and then reused for the life of the process.
        /// </summary>
        private static DataGridOszlopSorrendBeallitasok Beallitasok => beallitasok ??= DataGridOszlopSorrendTarolo.Betolt();
        /// <summary>
        /// Holds per-grid resize-drag state. The table does not keep the grid alive.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGrid, Meretezes> meretezesek = new();

        public static readonly DependencyProperty NezetKulcsProperty =
            DependencyProperty.RegisterAttached("NezetKulcs", typeof(string), typeof(DataGridOszlopSorrendKezelo), new PropertyMetadata(null, NezetKulcsValtozott));

        public static readonly DependencyProperty OszlopKulcsProperty =
            DependencyProperty.RegisterAttached("OszlopKulcs", typeof(string), typeof(DataGridOszlopSorrendKezelo), new PropertyMetadata(null));

        /// <summary>
        /// Set once handlers are attached, so changing the view key again does not attach them a
        /// second time.
        /// </summary>
        private static readonly DependencyProperty BekotveProperty =
            DependencyProperty.RegisterAttached("Bekotve", typeof(bool), typeof(DataGridOszlopSorrendKezelo), new PropertyMetadata(false));
        /// <summary>
        /// True while a saved layout is being applied, so `Racs_ColumnReordered` ignores the
        /// DisplayIndex changes made then.
        /// </summary>
        private static readonly DependencyProperty AlkalmazasFolyamatbanProperty =
            DependencyProperty.RegisterAttached("AlkalmazasFolyamatban", typeof(bool), typeof(DataGridOszlopSorrendKezelo), new PropertyMetadata(false));

        public static void SetNezetKulcs(DependencyObject elem, string ertek) { if (elem != null) elem.SetValue(NezetKulcsProperty, ertek); }
        public static string? GetNezetKulcs(DependencyObject elem) => (string?)elem.GetValue(NezetKulcsProperty);
        public static void SetOszlopKulcs(DependencyObject elem, string ertek) => elem.SetValue(OszlopKulcsProperty, ertek);
        public static string? GetOszlopKulcs(DependencyObject elem) => (string?)elem.GetValue(OszlopKulcsProperty);

        /// <summary>
        /// Frozen columns keep their current leading positions. Saved keys then follow in saved
        /// order, skipping unknown keys and frozen columns, and every other column follows in its
        /// current display order. Example: displayed [A,B,C,D] with one frozen column and saved
        /// [C,X,B] gives [A,C,B,D], so DisplayIndex becomes 0 to 3.
        /// </summary>
        internal static void Alkalmaz(DataGrid racs, IEnumerable<string> mentettSorrend)
        {
            if (racs == null || mentettSorrend == null || racs.Columns.Count == 0) return;

            // An identifier shared by two or more columns is dropped here, so each saved key maps
            // to exactly one column. Such columns end up in the trailing group.
            var oszlopok = racs.Columns.Select(oszlop => (Oszlop: oszlop, Kulcs: OszlopAzonosito(oszlop)))
                .Where(elem => !string.IsNullOrWhiteSpace(elem.Kulcs))
                .GroupBy(elem => elem.Kulcs!, StringComparer.Ordinal)
                .Where(csoport => csoport.Count() == 1)
                .ToDictionary(csoport => csoport.Key, csoport => csoport.Single().Oszlop, StringComparer.Ordinal);

            List<DataGridColumn> celSorrend = racs.Columns.OrderBy(oszlop => oszlop.DisplayIndex).Take(racs.FrozenColumnCount).ToList();
            foreach (string kulcs in mentettSorrend.Distinct(StringComparer.Ordinal))
                if (oszlopok.TryGetValue(kulcs, out DataGridColumn? oszlop) && !celSorrend.Contains(oszlop)) celSorrend.Add(oszlop);
            celSorrend.AddRange(racs.Columns.OrderBy(oszlop => oszlop.DisplayIndex).Where(oszlop => !celSorrend.Contains(oszlop)));
            for (int i = 0; i < celSorrend.Count; i++) celSorrend[i].DisplayIndex = i;
        }

        /// <summary>
        /// Captures the current display order as identifiers, dropping blank ones and keeping the
        /// first of any duplicates, then records widths for all columns. A blank view key makes
        /// `Rogzit` throw.
        /// </summary>
        internal static void RogzitAktualisSorrendet(DataGrid racs, string nezetKulcs, DataGridOszlopSorrendBeallitasok celBeallitasok)
        {
            if (racs == null) throw new ArgumentNullException(nameof(racs));
            if (celBeallitasok == null) throw new ArgumentNullException(nameof(celBeallitasok));

            List<string> keszSorrend = racs.Columns.OrderBy(oszlop => oszlop.DisplayIndex).Select(OszlopAzonosito).Where(kulcs => !string.IsNullOrWhiteSpace(kulcs)).Select(kulcs => kulcs!).Distinct(StringComparer.Ordinal).ToList();
            celBeallitasok.Rogzit(nezetKulcs, keszSorrend);
            RogzitSzelessegeket(racs, nezetKulcs, celBeallitasok);
        }

        /// <summary>
        /// Only adds or overwrites entries, so widths of columns not visited stay stored. The width
        /// taken is MinWidth when the grid's header-minimum setting applies to a SizeToHeader
        /// column or a content minimum is in effect. Otherwise it is the absolute Width, or else
        /// ActualWidth. It is stored only if positive and finite, and only when an explicit column
        /// list was given, the width is absolute, or the header minimum applies. So a full capture
        /// skips an Auto or Star column, but a drag passing that column stores its ActualWidth, for
        /// example 120.
        /// </summary>
        internal static void RogzitSzelessegeket(DataGrid racs, string kulcs,
            DataGridOszlopSorrendBeallitasok cel, IEnumerable<DataGridColumn>? oszlopok = null)
        {
            if (string.IsNullOrWhiteSpace(kulcs)) return;
            // The dictionary may be null after deserialization.
            cel.Szelessegek ??= new Dictionary<string, Dictionary<string, double>>();
            if (!cel.Szelessegek.TryGetValue(kulcs, out Dictionary<string, double>? felbontasok) || felbontasok == null)
                cel.Szelessegek[kulcs] = felbontasok = new Dictionary<string, double>();
            foreach (DataGridColumn oszlop in oszlopok ?? racs.Columns)
            {
                string? azonosito = OszlopAzonosito(oszlop);
                bool fejlecMinimum = DataGridOszlopEloMeretezes.GetFejlecMinimum(racs) && oszlop.Width.IsSizeToHeader;
                double szelesseg = fejlecMinimum || DataGridOszlopEloMeretezes.TartalomMinimumErvenyes(racs, oszlop) ? oszlop.MinWidth : oszlop.Width.IsAbsolute ? oszlop.Width.Value : oszlop.ActualWidth;
                if (!string.IsNullOrWhiteSpace(azonosito) && ((oszlopok != null || oszlop.Width.IsAbsolute) || fejlecMinimum) && double.IsFinite(szelesseg) && szelesseg > 0)
                    felbontasok[azonosito] = szelesseg;
            }
        }

        /// <summary>
        /// Returns null when the grid's key or the column identifier is blank, when no entry
        /// exists, or when the stored value is not positive and finite. `forras` replaces the
        /// shared settings, but the read still takes the lock.
        /// </summary>
        internal static double? MentettSzelesseg(DataGrid racs, DataGridColumn oszlop, DataGridOszlopSorrendBeallitasok? forras = null)
        {
            string? kulcs = GetNezetKulcs(racs);
            string? azonosito = OszlopAzonosito(oszlop);
            if (string.IsNullOrWhiteSpace(kulcs) || string.IsNullOrWhiteSpace(azonosito)) return null;
            return OlvasBeallitast<double?>(b => (forras ?? b).Szelessegek is { } osszes && osszes.TryGetValue(kulcs, out Dictionary<string, double>? felbontasok) && felbontasok != null && felbontasok.TryGetValue(azonosito, out double szelesseg) && double.IsFinite(szelesseg) && szelesseg > 0 ? szelesseg : null);
        }

        /// <summary>
        /// Columns without a saved width are left untouched.
        /// </summary>
        internal static void AlkalmazSzelessegeket(DataGrid racs, DataGridOszlopSorrendBeallitasok? forras = null)
        {
            foreach (DataGridColumn oszlop in racs.Columns)
                if (MentettSzelesseg(racs, oszlop, forras) is { } szelesseg)
                    DataGridOszlopEloMeretezes.BeallitSzelesseget(racs, oszlop, szelesseg);
        }

        /// <summary>
        /// Removes every saved width for the view and writes the file. Each column is then reset to
        /// Auto after its base minimum is restored. A null view key removes the "" entry instead.
        /// </summary>
        internal static void TorolMentettSzelessegeket(DataGrid racs)
        {
            MentBeallitast(beallitas => beallitas.Szelessegek?.Remove(GetNezetKulcs(racs) ?? ""));
            foreach (DataGridColumn oszlop in racs.Columns)
            {
                DataGridOszlopEloMeretezes.VisszaallitAlapMinimumot(oszlop);
                oszlop.Width = DataGridLength.Auto;
            }
        }

        /// <summary>
        /// Removes one column's width and drops the view's entry once it is empty. Without `cel`
        /// the shared settings are changed and saved; with `cel` only that object changes and
        /// nothing is written.
        /// </summary>
        internal static void TorolMentettOszlopSzelesseget(DataGrid racs, DataGridColumn oszlop, DataGridOszlopSorrendBeallitasok? cel = null)
        {
            string? kulcs = GetNezetKulcs(racs);
            string? azonosito = OszlopAzonosito(oszlop);
            if (string.IsNullOrWhiteSpace(kulcs) || string.IsNullOrWhiteSpace(azonosito)) return;
            void Torol(DataGridOszlopSorrendBeallitasok beallitas)
            {
                if (beallitas.Szelessegek?.TryGetValue(kulcs, out Dictionary<string, double>? felbontasok) == true && felbontasok != null)
                {
                    _ = felbontasok.Remove(azonosito);
                    if (felbontasok.Count == 0) _ = beallitas.Szelessegek.Remove(kulcs);
                }
            }
            if (cel == null) MentBeallitast(Torol); else Torol(cel);
        }

        /// <summary>
        /// Uses the full-capture rules, so only absolute or header-minimum widths are stored. With
        /// no view key nothing is recorded, but the file is still rewritten.
        /// </summary>
        internal static void MentAktualisSzelessegeket(DataGrid racs) =>
            MentBeallitast(beallitas => RogzitSzelessegeket(racs, GetNezetKulcs(racs)!, beallitas));

        /// <summary>
        /// Because the column is passed explicitly, its current width is stored even when it is
        /// Auto or Star.
        /// </summary>
        internal static void MentAktualisOszlopSzelesseget(DataGrid racs, DataGridColumn oszlop) =>
            MentBeallitast(beallitas => RogzitSzelessegeket(racs, GetNezetKulcs(racs)!, beallitas, new[] { oszlop }));

        internal static T OlvasBeallitast<T>(Func<DataGridOszlopSorrendBeallitasok, T> olvas)
        { lock (Zar) return olvas(Beallitasok); }

        /// <summary>
        /// Applies the change and writes the whole settings file in one locked step. Any exception,
        /// including one from `modificacio`, is swallowed so callers carry on. A null `modositas`
        /// only saves the current state.
        /// </summary>
        internal static void MentBeallitast(Action<DataGridOszlopSorrendBeallitasok>? modositas = null)
        {
            try { lock (Zar) { modositas?.Invoke(Beallitasok); DataGridOszlopSorrendTarolo.Ment(Beallitasok); } }
            catch { }
        }

        private static void NezetKulcsValtozott(DependencyObject? elem, DependencyPropertyChangedEventArgs e)
        {
            if (elem is not DataGrid racs) return;
            if (!(bool)racs.GetValue(BekotveProperty))
            {
                racs.SetValue(BekotveProperty, true);
                racs.Loaded += Racs_Loaded;
                racs.AutoGeneratedColumns += Racs_AutoGeneratedColumns;
                racs.ColumnReordered += Racs_ColumnReordered;
                // Each collection change queues a reapply at Loaded priority, so it runs after the
                // change handler returns rather than mid-update.
                racs.Columns.CollectionChanged += (_, _) => racs.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => AlkalmazMentettSorrendet(racs)));
                // Reacts only to thumbs inside a column header. It snapshots every column's
                // ActualWidth and the current view key at the start of the drag. handledEventsToo
                // makes it run even if the event was already marked handled.
                racs.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, args) =>
                {
                    if (!OszlopFejlecbolJon(args.OriginalSource as DependencyObject))
                        return;
                    var allapot = meretezesek.GetValue(racs, _ => new Meretezes());
                    allapot.Kulcs = GetNezetKulcs(racs);
                    allapot.Kezdeti = racs.Columns.ToDictionary(c => c, c => c.ActualWidth);
                }), handledEventsToo: true);
                racs.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, args) =>
                {
                    // The snapshot is cleared before any other check, so a completion without a
                    // matching start does nothing. A column counts as changed only if it moved by
                    // more than 0.1: 100 to 100.05 is ignored, while 100 to 140 is saved. Canceled
                    // drags and drags during which the view key changed save nothing.
                    if (!meretezesek.TryGetValue(racs, out Meretezes? allapot) || allapot.Kezdeti == null)
                        return;
                    Dictionary<DataGridColumn, double> kezdeti = allapot.Kezdeti;
                    allapot.Kezdeti = null;
                    if (args.Canceled || allapot.Kulcs != GetNezetKulcs(racs)) return;
                    DataGridColumn[] valtozott = racs.Columns.Where(c => kezdeti.TryGetValue(c, out double régi) && Math.Abs(c.ActualWidth - régi) > 0.1).ToArray();
                    if (valtozott.Length > 0) MentBeallitast(b => RogzitSzelessegeket(racs, allapot.Kulcs!, b, valtozott));
                }), handledEventsToo: true);
            }
            // Runs on every key change, including the first, so the new view's layout is applied
            // immediately.
            AlkalmazMentettSorrendet(racs);
        }

        /// <summary>
        /// Walks up the visual parents from the source. It returns true if a column header is
        /// reached first and false if the DataGrid itself is reached first.
        /// </summary>
        private static bool OszlopFejlecbolJon(DependencyObject? elem)
        {
            for (; elem != null; elem = VisualTreeHelper.GetParent(elem))
            {
                if (elem is DataGridColumnHeader) return true;
                if (elem is DataGrid) return false;
            }
            return false;
        }

        private static void Racs_Loaded(object sender, RoutedEventArgs e) => AlkalmazMentettSorrendet(sender as DataGrid);
        private static void Racs_AutoGeneratedColumns(object? sender, EventArgs e) => AlkalmazMentettSorrendet(sender as DataGrid);

        /// <summary>
        /// Records the new order and all widths into the shared settings under the lock. The file
        /// write is deferred to Background priority.
        /// </summary>
        private static void Racs_ColumnReordered(object? sender, DataGridColumnEventArgs e)
        {
            if (sender is not DataGrid racs || (bool)racs.GetValue(AlkalmazasFolyamatbanProperty)) return;
            string? kulcs = GetNezetKulcs(racs);
            if (string.IsNullOrWhiteSpace(kulcs)) return;
            lock (Zar) RogzitAktualisSorrendet(racs, kulcs!, Beallitasok);
            racs.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => MentBeallitast()));
        }

        /// <summary>
        /// The order is copied under the lock, so `Alkalmaz` works on a snapshot outside it. The
        /// finally block clears the flag even when applying throws.
        /// </summary>
        private static void AlkalmazMentettSorrendet(DataGrid? racs)
        {
            string? kulcs = racs == null ? null : GetNezetKulcs(racs);
            if (string.IsNullOrWhiteSpace(kulcs)) return;
            IReadOnlyList<string> sorrend;
            lock (Zar) sorrend = Beallitasok.Keres(kulcs!).ToArray();
            racs!.SetValue(AlkalmazasFolyamatbanProperty, true);
            try { Alkalmaz(racs, sorrend); AlkalmazSzelessegeket(racs); }
            finally { racs.SetValue(AlkalmazasFolyamatbanProperty, false); }
        }

        /// <summary>
        /// Identifier precedence is OszlopKulcs, then SortMemberPath, then the binding path of a
        /// bound column. A column with none of these gets null and is never reordered from saved
        /// data or given a saved width.
        /// </summary>
        private static string? OszlopAzonosito(DataGridColumn oszlop)
            => GetOszlopKulcs(oszlop) is { } kulcs && !string.IsNullOrWhiteSpace(kulcs)
            ? kulcs
            : !string.IsNullOrWhiteSpace(oszlop.SortMemberPath) ? oszlop.SortMemberPath
            : oszlop is DataGridBoundColumn kotottOszlop && kotottOszlop.Binding is Binding binding && !string.IsNullOrWhiteSpace(binding.Path?.Path) ? binding.Path!.Path : null;

        /// <summary>
        /// Kulcs is the view key at drag start. Kezdeti holds the width snapshot and is null when
        /// no drag is pending.
        /// </summary>
        private sealed class Meretezes { internal string? Kulcs; internal Dictionary<DataGridColumn, double>? Kezdeti; }
    }
}
