/*
 * Edits one item record (name, article numbers, barcodes, gross sale price, VAT key, unit,
 * category and several flags), either as a plain form or re-hosted inside a DataGrid row-details
 * area. The constructor fills the controls from optional initial data according to the mode.
 * Mentes_Click validates the input in a fixed order, builds an UjTermekAdatok, runs the optional
 * barcode check and raises MentesKerve. BeallitTablaElrendezest moves the fields into a canvas
 * aligned under the grid's column headers and keeps that alignment on every LayoutUpdated. In that
 * layout, a snapshot of the starting values decides whether the apply button shows;
 * LezarTablaElrendezest or Unloaded restores the column minimum widths it changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

public partial class TermekAdatSzerkeszto : UserControl
{
    /// <summary>
    /// Selects titles and button texts, whether the price is prefilled, and whether the table
    /// layout may edit the active and stock-managed flags.
    /// </summary>
    private readonly TermekAblakMod _mod;
    private readonly VonalkodUtkozesTerv _vonalkodUtkozes;
    /// <summary>
    /// Holds the starting price only in Modositas mode; Mentes_Click skips the final price-input
    /// check when the entered price equals this value.
    /// </summary>
    private readonly decimal? _kezdetiAr;
    /// <summary>
    /// Used only to seed the editable table checkbox; `== true` below means a null value shows as
    /// unchecked.
    /// </summary>
    private readonly bool? kezdetiNemKivanatos;
    /// <summary>
    /// Stays null outside the table layout; both TablaAllapot and the saved data then carry null
    /// for this flag.
    /// </summary>
    private CheckBox nemKivanatosTablaJelolo;
    /// <summary>
    /// Seeds the editable active checkbox; `!= false` below means a null value shows as checked.
    /// </summary>
    private readonly bool? kezdetiAktiv;
    private CheckBox aktivTablaJelolo;
    /// <summary>
    /// True only when the table layout is built in Modositas mode; it re-enables the stock-managed
    /// box and sets KeszletkezelesModositando on save.
    /// </summary>
    private bool tablaAllapotSzerkesztes;
    /// <summary>
    /// Assigned in BeallitTablaElrendezest, so FrissitMentettVonalkodokat does nothing before the
    /// table layout exists.
    /// </summary>
    private Action<IReadOnlyList<string>> mentettVonalkodokFrissitese;
    /// <summary>
    /// Closure that ends the table layout; LezarTablaElrendezest clears it so it runs at most once.
    /// </summary>
    private Action tablaElrendezesLezarasa;
    /// <summary>
    /// Null in form mode, where CikkszamSzoveg and VonalkodSzoveg read the text boxes instead.
    /// </summary>
    private AzonositoMezoLista? cikkszamMezok;
    private AzonositoMezoLista? vonalkodMezok;
    /// <summary>
    /// Receives the original and new value when an article-number field asks to save; the table
    /// layout throws InvalidOperationException if it is unset.
    /// </summary>
    internal Action<string, string>? CikkszamMenteseKerve { get; set; }
    internal Action<string>? KulsoVonalkodTorleseKerve { get; set; }
    internal event Action? KulsoVonalkodHozzaadasKerve;
    internal void FrissitMentettVonalkodokat(IReadOnlyList<string> kodok) => mentettVonalkodokFrissitese?.Invoke(kodok);
    /// <summary>
    /// Only acts when CimkekTartalom already holds a TermekCimkekPanel; it hands that panel the
    /// parent of the save button.
    /// </summary>
    internal void OsszevonCimkeMuveletiSort()
    {
        if (CimkekTartalom.Content is TermekCimkekPanel panel)
            panel.BeallitMuveletiSort((FrameworkElement)MentesButton.Parent);
    }
    internal void LezarTablaElrendezest()
    {
        // The field is copied and cleared before invoking, so a second or re-entrant call finds
        // null and does nothing.
        var lezaras = tablaElrendezesLezarasa;
        tablaElrendezesLezarasa = null;
        lezaras?.Invoke();
    }

    public TermekAdatSzerkeszto(IEnumerable<string> kategoriak)
        : this(kategoriak, null, TermekAblakMod.Letrehozas)
    {
    }

    internal TermekAdatSzerkeszto(IEnumerable<string> kategoriak, UjTermekAdatok? kezdetiAdatok)
        : this(kategoriak, kezdetiAdatok, TermekAblakMod.Letrehozas)
    {
    }

    internal TermekAdatSzerkeszto(
        IEnumerable<string> kategoriak,
        UjTermekAdatok? kezdetiAdatok,
        TermekAblakMod mod)
    {
        _mod = mod;
        kezdetiNemKivanatos = kezdetiAdatok?.NemKivanatos;
        kezdetiAktiv = kezdetiAdatok?.Aktiv;
        _vonalkodUtkozes = kezdetiAdatok?.VonalkodUtkozes;
        // Only modification starts with the stored price; creation and copying start with an empty
        // price box.
        _kezdetiAr = mod == TermekAblakMod.Modositas ? kezdetiAdatok?.BruttoEladasiAr : null;
        // Must run before any named control is touched, because the XAML creates them.
        InitializeComponent();

        // A null category list counts as empty; blanks are dropped and duplicates are merged
        // case-insensitively, keeping the first spelling, e.g. "Ital", "ital", " " gives one
        // "Ital" entry.
        foreach (var kategoria in (kategoriak ?? Enumerable.Empty<string>())
            .Where(ertek => !string.IsNullOrWhiteSpace(ertek))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(ertek => ertek))
            KategoriaComboBox.Items.Add(kategoria);

        BeviteliKorlatKezelo.Korlatoz(ArTextBox, BeviteliMezoosztaly.PenzugyiErtek);

        // The first VAT option is preselected; BeallitKezdetiAdatokat later replaces this if the
        // initial VAT matches an item.
        AfaComboBox.ItemsSource = AfaValasztekKezelo.Valasztek(kezdetiAdatok?.Afa, false);
        AfaComboBox.SelectedIndex = AfaComboBox.Items.Count > 0 ? 0 : -1;
        // FAD stays enabled when the initial data has it set, or when the option list returned for
        // a null VAT with the second argument true contains "FAD".
        if (kezdetiAdatok?.Fad != true
            && !AfaValasztekKezelo.Valasztek(null, true).Contains("FAD"))
            FadCheckBox.IsEnabled = false;
        // Defaults set before the initial data, which may override them.
        MertekegysegComboBox.SelectedIndex = 0;
        KeszletkezeltCheckBox.IsChecked = true;
        if (_mod == TermekAblakMod.Modositas)
        {
            CimTextBlock.Text = "Termék módosítása";
            MentesButton.Content = "Módosítás mentése";
            CikkszamFeliratTextBlock.Text = "Cikkszámok";
            VonalkodFeliratTextBlock.Text = "Külső vonalkódok";
            // Locked in the modification form; BeallitTablaElrendezest unlocks it again for table
            // editing.
            KeszletkezeltCheckBox.IsEnabled = false;
        }
        else if (_mod == TermekAblakMod.Masolas)
        {
            CimTextBlock.Text = "Új termék létrehozása másolás alapján";
            MentesButton.Content = "Létrehozás";
        }
        BeallitKezdetiAdatokat(kezdetiAdatok);

        // Puts the caret in the name box as soon as the control is shown.
        Loaded += (_, _) => NevTextBox.Focus();
    }

    /// <summary>
    /// Existing entries are split and normalized, the new code is appended as given, and duplicates
    /// are dropped ignoring case, keeping the first, e.g. "A1; b2" plus "B2" stays "A1; b2".
    /// </summary>
    internal void BeirBeolvasottVonalkodot(string kod)
    {
        if (string.IsNullOrWhiteSpace(kod)) return;
        var lista = FeldarabolVonalkodListat(VonalkodTextBox.Text)
            .Concat(new[] { kod })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        VonalkodTextBox.Text = string.Join("; ", lista);
        VonalkodTextBox.CaretIndex = VonalkodTextBox.Text.Length;
        VonalkodTextBox.Focus();
    }

    /// <summary>Táblán belüli szerkesztésnél a szerkesztőt a beolvasott vonalkód fogadásához láthatóvá teszi.</summary>
    internal void MutatTablaResztBeolvasottVonalkoddal()
    {
        BringIntoView();
    }

    /// <summary>A beolvasott, már termékhez tartozó vonalkódot a bevitel után írja a vonalkódok közé; az ütközést mentéskor a vonalkód-ellenőrzés dönti el.</summary>
    internal void TalaloVonalkodBeirasaUtemezve(System.Data.DataRow talalat, string vonalkod)
    {
        if (talalat is null || string.IsNullOrWhiteSpace(vonalkod)) return;
        // Posted at Input priority, so the write runs after the current input event is processed;
        // the found row is only checked for null.
        Dispatcher.BeginInvoke(() => BeirBeolvasottVonalkodot(vonalkod), System.Windows.Threading.DispatcherPriority.Input);
    }

    internal void BeallitTablaElrendezest(DataGrid racs)
    {
        tablaAllapotSzerkesztes = _mod == TermekAblakMod.Modositas;
        if (tablaAllapotSzerkesztes)
            KeszletkezeltCheckBox.IsEnabled = true;
        // Read before the text boxes are detached, so the field lists start with the values
        // BeallitKezdetiAdatokat placed there.
        var cikkszamok = TermekCikkszamKezelo.FeldarabolCikkszamListat(CikkTextBox.Text).ToArray();
        var vonalkodok = FeldarabolVonalkodListat(VonalkodTextBox.Text).ToArray();
        ((Panel)CikkTextBox.Parent).Children.Remove(CikkTextBox);
        ((Panel)VonalkodTextBox.Parent).Children.Remove(VonalkodTextBox);
        cikkszamMezok = new AzonositoMezoLista(cikkszamok, "TermekCikkszam", true, "Cikkszám hozzáadás", CikkTextBox, mezoSzelesseg: 220);
        vonalkodMezok = new AzonositoMezoLista(vonalkodok, "TermekKulsoVonalkod", false, "Vonalkód hozzáadás", VonalkodTextBox, mezoSzelesseg: 220);
        // Keeps the row details from scrolling horizontally with the columns.
        racs.AreRowDetailsFrozen = true;
        // Article-number saves go straight to the outer callback with both the old and new value.
        cikkszamMezok.MentesKerve = (eredeti, uj) =>
        {
            if (CikkszamMenteseKerve is null)
                throw new InvalidOperationException("A cikkszám mentése nem elérhető.");
            CikkszamMenteseKerve(eredeti, uj);
        };
        // For barcodes, a save request only forwards the original value as a deletion; the new
        // value is ignored.
        vonalkodMezok.MentesKerve = (eredeti, _) =>
        {
            if (KulsoVonalkodTorleseKerve is null)
                throw new InvalidOperationException("A vonalkód törlése nem elérhető.");
            KulsoVonalkodTorleseKerve(eredeti);
        };
        vonalkodMezok.HozzaadasKerve += () => KulsoVonalkodHozzaadasKerve?.Invoke();
        // Each entry pairs a control with its caption and the column SortMemberPath it must sit
        // under; that path is also the key into csoportok.
        var mezok = new List<(FrameworkElement Mezo, string Felirat, string Ertek)>
        {
            (NevTextBox, "Név", "nev"),
            (ArTextBox, "Bruttó ár", "ar"),
            (AfaComboBox, "ÁFA", "afa"),
            (FadCheckBox, "FAD", "fad"),
            (MertekegysegComboBox, "m.e.", "me"),
            (KategoriaComboBox, "Kategória", "kat_str"),
            (KeszletkezeltCheckBox, "Készletkezelt", "keszletkezelt"),
        };
        // Every further checkbox column with a SortMemberPath and a Binding gets a disabled
        // checkbox mirroring the row's value, except the two flags this editor may change.
        foreach (var oszlop in racs.Columns.OfType<DataGridCheckBoxColumn>())
        {
            if (mezok.Any(m => m.Ertek == oszlop.SortMemberPath)
                || string.IsNullOrEmpty(oszlop.SortMemberPath)
                || oszlop.Binding is not Binding binding)
                continue;
            var jelolo = new CheckBox
            {
                IsEnabled = false,
                Tag = oszlop.SortMemberPath,
                Style = UiStilusEroforrasKezelo.Kotelezo("LeltarCheckBoxStilus"),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            if (oszlop.SortMemberPath == "nem_kivanatos" && _mod == TermekAblakMod.Modositas)
            {
                nemKivanatosTablaJelolo = jelolo;
                jelolo.IsEnabled = true;
                jelolo.IsChecked = kezdetiNemKivanatos == true;
            }
            else if (oszlop.SortMemberPath == "aktiv" && tablaAllapotSzerkesztes)
            {
                aktivTablaJelolo = jelolo;
                jelolo.IsEnabled = true;
                jelolo.IsChecked = kezdetiAktiv != false;
            }
            else
            {
                // One-way binding on the column's path, so the mirror box only displays the value
                // and never writes back.
                jelolo.SetBinding(CheckBox.IsCheckedProperty, new Binding
                {
                    Path = binding.Path,
                    Mode = BindingMode.OneWay,
                });
            }
            // The column header text becomes the caption and tooltip for the added checkbox.
            mezok.Add((jelolo, Convert.ToString(oszlop.Header)!, oszlop.SortMemberPath!));
        }
        foreach (var mezo in mezok)
        {
            // An element can have only one parent, so each field is removed from its XAML panel
            // before being re-hosted.
            if (mezo.Mezo.Parent is Panel szulo) szulo.Children.Remove(mezo.Mezo);
            mezo.Mezo.Margin = new Thickness(2, 2, 2, 2);
            mezo.Mezo.ToolTip = mezo.Felirat;
            if (mezo.Mezo is ComboBox valaszto) valaszto.SetResourceReference(FrameworkElement.StyleProperty, "TermekTablaKeskenyValasztoStilus");
            else if (mezo.Mezo is TextBox beviteliMezo) beviteliMezo.SetResourceReference(FrameworkElement.StyleProperty, "TermekTablaBeviteliMezoStilus");
        }
        // Their texts are removed because the caption above each group labels them.
        foreach (var mezo in new[] { FadCheckBox, KeszletkezeltCheckBox })
        {
            mezo.Content = null;
            mezo.HorizontalAlignment = HorizontalAlignment.Center;
            mezo.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        // Rows: 0 column-aligned fields, 1 identifier lists, 2 error text, 3 tags content, 4
        // buttons.
        var panel = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        for (var i = 0; i < 5; i++)
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A canvas lets each group be placed at the exact X of its column header; the height of 60
        // is replaced by the measured tallest group.
        var oszlopSor = new Canvas { Height = 60, ClipToBounds = true };
        var csoportok = new Dictionary<string, StackPanel>();
        foreach (var mezo in mezok)
        {
            // Starts collapsed; FrissitTablaEgysoros shows it once its column header is found
            // visible.
            var csoport = new StackPanel { Visibility = Visibility.Collapsed, ClipToBounds = true };
            csoport.Children.Add(new TextBlock
            {
                Text = mezo.Felirat,
                Margin = new Thickness(2, 2, 2, 0),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                ToolTip = mezo.Felirat
            });
            mezo.Mezo.MinHeight = 28;
            csoport.Children.Add(mezo.Mezo);
            oszlopSor.Children.Add(csoport);
            // Dictionary.Add needs each field key to be distinct.
            csoportok.Add(mezo.Ertek, csoport);
        }
        var lista = new StackPanel { Margin = new Thickness(2, 4, 2, 0) };
        lista.Children.Add(new TextBlock { Text = "Cikkszámok" });
        lista.Children.Add(cikkszamMezok);
        lista.Children.Add(new TextBlock { Text = "Külső vonalkódok", Margin = new Thickness(0, 6, 0, 0) });
        lista.Children.Add(vonalkodMezok);
        panel.Children.Add(oszlopSor);
        panel.Children.Add(lista);
        Grid.SetRow(lista, 1);
        ((Panel)HibaTextBlock.Parent).Children.Remove(HibaTextBlock);
        panel.Children.Add(HibaTextBlock);
        Grid.SetRow(HibaTextBlock, 2);
        var gomb = (StackPanel)MentesButton.Parent;
        ((Panel)gomb.Parent).Children.Remove(gomb);
        gomb.Margin = new Thickness(2, 4, 2, 4);
        gomb.HorizontalAlignment = HorizontalAlignment.Right;
        // The save button becomes "Alkalmaz" in the table layout.
        MentesButton.Content = "Alkalmaz";
        panel.Children.Add(gomb);
        Grid.SetRow(gomb, 4);
        ((Panel)CimkekTartalom.Parent).Children.Remove(CimkekTartalom);
        panel.Children.Add(CimkekTartalom);
        Grid.SetRow(CimkekTartalom, 3);
        // Replacing Content drops the XAML root layout that the fields were just taken out of.
        Content = panel;

        // Starting snapshot; entries 1 and 2 are rewritten when the saved identifier lists change,
        // so already saved edits no longer count as pending.
        var kezdetiAllapot = TablaAllapot();
        // The VAT column is sized to fit all its options, while other selector columns only fit
        // the current text.
        var afaOszlop = racs.Columns.FirstOrDefault(o => o.SortMemberPath == "afa");
        // Original MinWidth of each selector column, recorded before widening so it can be
        // restored later.
        var valasztoMinimumok = new Dictionary<DataGridColumn, double>();
        foreach (var mezo in mezok.Where(m => m.Mezo is ComboBox))
        {
            var oszlop = racs.Columns.FirstOrDefault(o => o.SortMemberPath == mezo.Ertek);
            if (oszlop is not null)
                valasztoMinimumok[oszlop] = oszlop.MinWidth;
        }

        // Shared by the closing closure, the Unloaded handler and FrissitTablaEgysoros; once
        // false, column alignment stops.
        var elrendezesAktiv = true;
        tablaElrendezesLezarasa = () =>
        {
            elrendezesAktiv = false;
            foreach (var oszlop in valasztoMinimumok)
                oszlop.Key.MinWidth = oszlop.Value;
        };
        // If the control unloads without an explicit close, the column minimums are still
        // restored; after a close this does nothing.
        Unloaded += (_, _) =>
        {
            if (!elrendezesAktiv) return;
            foreach (var oszlop in valasztoMinimumok)
                oszlop.Key.MinWidth = oszlop.Value;
        };
        mentettVonalkodokFrissitese = kodok => vonalkodMezok.FrissitMentettErtekeket(kodok);
        cikkszamMezok.MentettAllapotValtozott += () => { kezdetiAllapot[1] = string.Join("; ", cikkszamMezok.MentettErtekek); TablaAllapotValtozott(); };
        vonalkodMezok.MentettAllapotValtozott += () => { kezdetiAllapot[2] = string.Join("; ", vonalkodMezok.MentettErtekek); TablaAllapotValtozott(); };
        // The first check finds no difference, so the apply button starts hidden and the cancel
        // button reads "Bezárás".
        TablaAllapotValtozott();
        cikkszamMezok.Valtozott += TablaAllapotValtozott;
        vonalkodMezok.Valtozott += TablaAllapotValtozott;
        // Handlers on this control catch text, selection and check events bubbling from any child,
        // including the checkboxes created above.
        AddHandler(TextBoxBase.TextChangedEvent, (TextChangedEventHandler)((_, _) => TablaAllapotValtozott()));
        AddHandler(Selector.SelectionChangedEvent, (SelectionChangedEventHandler)((_, _) => TablaAllapotValtozott()));
        AddHandler(CheckBox.CheckedEvent, (RoutedEventHandler)((_, _) => TablaAllapotValtozott()));
        AddHandler(CheckBox.UncheckedEvent, (RoutedEventHandler)((_, _) => TablaAllapotValtozott()));

        // Element order matters: index 1 is the article text and index 2 the barcode text, which
        // the saved-state handlers overwrite.
        object[] TablaAllapot() =>
        [
            NevTextBox.Text,
            CikkszamSzoveg(),
            VonalkodSzoveg(),
            ArTextBox.Text,
            ComboBoxSzoveg(AfaComboBox),
            MertekegysegComboBox.Text,
            KategoriaComboBox.Text,
            FadCheckBox.IsChecked,
            KeszletkezeltCheckBox.IsChecked,
            nemKivanatosTablaJelolo?.IsChecked,
            aktivTablaJelolo?.IsChecked
        ];
        // SequenceEqual compares element by element with Equals, so typing a change and then
        // undoing it hides the apply button again.
        void TablaAllapotValtozott()
        {
            var valtozott = !kezdetiAllapot.SequenceEqual(TablaAllapot());
            MentesButton.Visibility = valtozott ? Visibility.Visible : Visibility.Collapsed;
            MegseButton.Content = valtozott ? "Mégse" : "Bezárás";
        }
        // Fits the panel to the visible grid content width minus the row header and 8 pixels, e.g.
        // 900 − 20 − 8 = 872, never below 1.
        void FrissitTablaElrendezest()
        {
            // Skips until the panel is measured and actually sits inside this grid.
            if (panel.ActualWidth <= 0 || !racs.IsAncestorOf(panel))
                return;

            // Looks up the grid's template parts by name; if either is absent the width is left
            // alone.
            var gorgetoSav = racs.Template?.FindName("DG_ScrollViewer", racs) as ScrollViewer;
            var tartalom = gorgetoSav?.Template?.FindName(
                "PART_ScrollContentPresenter", gorgetoSav) as ScrollContentPresenter;
            if (tartalom is null)
                return;
            var szelesseg = Math.Max(1, tartalom.ActualWidth - racs.RowHeaderActualWidth - 8);
            // The 0.5 tolerance stops tiny rounding differences from causing a new layout pass
            // after every LayoutUpdated.
            if (double.IsNaN(panel.Width) || Math.Abs(panel.Width - szelesseg) > 0.5)
                panel.Width = szelesseg;
        }
        // Places each group at its header's X with the column's width, collapses groups whose
        // column is missing, hidden or has no header, and sizes the canvas to the tallest group.
        void FrissitTablaEgysoros()
        {
            if (!elrendezesAktiv || !racs.IsAncestorOf(oszlopSor))
                return;
            // Headers are keyed by their column so each field finds its header directly.
            var fejlecek = EnumerateColumnHeaders(racs)
                .Where(f => f.Column is not null)
                .ToDictionary(f => f.Column, f => f);
            var maxMagassag = 0.0;
            foreach (var mezo in mezok)
            {
                var csoport = csoportok[mezo.Ertek];
                var oszlop = racs.Columns.FirstOrDefault(o => o.SortMemberPath == mezo.Ertek);
                if (oszlop is null || oszlop.Visibility != Visibility.Visible || !fejlecek.TryGetValue(oszlop, out var fejlec))
                {
                    csoport.Visibility = Visibility.Collapsed;
                    continue;
                }
                csoport.Visibility = Visibility.Visible;
                if (mezo.Mezo is ComboBox valaszto)
                {
                    // Selector columns not recorded at setup have their current minimum captured
                    // the first time they are seen.
                    if (!valasztoMinimumok.TryGetValue(oszlop, out var minimum))
                        valasztoMinimumok[oszlop] = minimum = oszlop.MinWidth;
                    var kijeloltElem = (object)ComboBoxSzoveg(valaszto);
                    IEnumerable<object> elemek = oszlop == afaOszlop
                        ? valaszto.Items.Cast<object>()
                        : [kijeloltElem];
                    // The column MinWidth is raised or lowered to whatever this sizing returns,
                    // starting from the recorded base minimum.
                    var szelesseg = KeskenyTablaValasztoMeretezes.Minimum(
                        valaszto,
                        elemek,
                        minimum);
                    if (Math.Abs(oszlop.MinWidth - szelesseg) > 0.1)
                        oszlop.MinWidth = szelesseg;
                }
                // The header's top-left corner converted into canvas coordinates gives the group's
                // left edge.
                var pozicio = fejlec.TranslatePoint(new Point(), oszlopSor);
                if (double.IsNaN(Canvas.GetLeft(csoport)) || Math.Abs(Canvas.GetLeft(csoport) - pozicio.X) > 0.1)
                    Canvas.SetLeft(csoport, pozicio.X);
                if (double.IsNaN(csoport.Width) || Math.Abs(csoport.Width - oszlop.ActualWidth) > 0.1)
                    csoport.Width = oszlop.ActualWidth;
                // Uses the last measured height plus 4; a result of 4 or less means nothing
                // visible was measured, so the canvas height is kept.
                maxMagassag = Math.Max(maxMagassag, csoport.DesiredSize.Height + 4);
            }
            if (maxMagassag > 4 && Math.Abs(oszlopSor.Height - maxMagassag) > 0.1)
                oszlopSor.Height = maxMagassag;
        }
        // Both updates run after every layout pass; their tolerance checks keep them from
        // retriggering layout endlessly.
        LayoutUpdated += (_, _) =>
        {
            FrissitTablaElrendezest();
            FrissitTablaEgysoros();
        };
    }

    private void BeallitKezdetiAdatokat(UjTermekAdatok? kezdetiAdatok)
    {
        // With no initial data the defaults set in the constructor remain.
        if (kezdetiAdatok is null) return;
        NevTextBox.Text = kezdetiAdatok.Nev ?? "";
        CikkTextBox.Text = string.Join("; ", kezdetiAdatok.Cikkszamok ?? Array.Empty<string>());
        // The single barcode and the barcode list are merged, normalized, emptied entries dropped
        // and duplicates removed ignoring case.
        VonalkodTextBox.Text = string.Join("; ", new[] { kezdetiAdatok.Vonalkod }
            .Concat(kezdetiAdatok.Vonalkodok ?? Array.Empty<string>())
            .Select(VonalkodKezelo.Normalizal)
            .Where(kod => kod.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        ArTextBox.Text = _mod == TermekAblakMod.Modositas && kezdetiAdatok.BruttoEladasiAr.HasValue
            ? PenzugyiErtekKezelo.FormazMegjelenitesre(kezdetiAdatok.BruttoEladasiAr.Value)
            : "";
        FadCheckBox.IsChecked = kezdetiAdatok.Fad;
        KeszletkezeltCheckBox.IsChecked = kezdetiAdatok.Keszletkezelt;
        // KivalasztComboBoxErteket returns without changes for a blank value, so the preselected
        // first VAT item stays.
        KivalasztComboBoxErteket(AfaComboBox, AfaValasztekKezelo.Normalizal(kezdetiAdatok.Afa)!);
        KivalasztComboBoxErteket(MertekegysegComboBox, kezdetiAdatok.Mertekegyseg);
        if (!string.IsNullOrWhiteSpace(kezdetiAdatok.Kategoria))
            KategoriaComboBox.Text = kezdetiAdatok.Kategoria.Trim();
    }

    /// <summary>
    /// The result properties are set only after Mentes_Click passes every check.
    /// </summary>
    public string TermekNev { get; private set; }
    public string Cikkszam { get; private set; }
    public string Vonalkod { get; private set; }
    public decimal? BruttoAr { get; private set; }
    public string Afa { get; private set; }
    public bool Fad { get; private set; }
    public string Mertekegyseg { get; private set; }
    public string Kategoria { get; private set; }
    public bool Keszletkezelt { get; private set; }
    internal UjTermekAdatok? TermekAdatok { get; private set; }
    /// <summary>
    /// A false result stops saving without a message; an exception is shown at the barcode field.
    /// </summary>
    internal Func<UjTermekAdatok, bool>? VonalkodEllenorzes { get; set; }
    internal event Action<UjTermekAdatok>? MentesKerve;
    internal event Action? MegseKerve;

    private void Megse_Click(object sender, RoutedEventArgs e) => MegseKerve?.Invoke();

    /// <summary>
    /// Checks run in order: article numbers, name, price, VAT key, price input rules, unit; the
    /// first failure shows its message and focuses its field.
    /// </summary>
    private void Mentes_Click(object sender, RoutedEventArgs e)
    {
        HibaTextBlock.Visibility = Visibility.Collapsed;
        try
        {
            // Only runs in the table layout, where article-number fields exist.
            cikkszamMezok?.EllenorizCikkszamokat();
        }
        catch (Exception ex)
        {
            Hiba(ex.Message, MentesButton);
            return;
        }
        var nev = NevTextBox.Text.Trim();
        var cikkszam = CikkszamSzoveg();
        var vonalkod = VonalkodSzoveg();
        var afa = ComboBoxSzoveg(AfaComboBox);
        var me = ComboBoxSzoveg(MertekegysegComboBox);
        decimal? bruttoAr = null;
        if (nev.Length == 0)
        {
            Hiba("A termék nevét ki kell tölteni.", NevTextBox);
            return;
        }
        // An empty price is allowed and saved as null; "0" or a negative number fails the check
        // below.
        if (!string.IsNullOrWhiteSpace(ArTextBox.Text))
        {
            if (!TryDecimal(ArTextBox.Text, out var ar) || ar <= 0)
            {
                Hiba("A megadott bruttó eladási árnak nullánál nagyobbnak kell lennie.", ArTextBox);
                return;
            }
            bruttoAr = ar;
        }
        if (!AfaKezelo.TryTermekAfaKulcs(afa, out _))
        {
            Hiba("Az ÁFA-kulcs csak 0%, 5%, 18% vagy 27% lehet.", AfaComboBox);
            return;
        }
        // The final input rule runs only for a price that was entered and differs from the
        // starting one.
        if (bruttoAr is not null && bruttoAr != _kezdetiAr
            && !BeviteliKorlatKezelo.ErvenyesVeglegesBevitel(
                ArTextBox,
                out var arHiba))
        {
            Hiba(arHiba, ArTextBox);
            return;
        }
        if (me.Length == 0)
        {
            Hiba("A mértékegységet ki kell tölteni.", MertekegysegComboBox);
            return;
        }
        TermekNev = nev;
        Cikkszam = cikkszam;
        Vonalkod = vonalkod;
        BruttoAr = bruttoAr;
        Afa = afa;
        Fad = FadCheckBox.IsChecked == true;
        Mertekegyseg = me;
        Kategoria = ComboBoxSzoveg(KategoriaComboBox);
        Keszletkezelt = KeszletkezeltCheckBox.IsChecked == true;
        // The single barcode is always null here; all codes travel in Vonalkodok, and the mode
        // decides whether barcodes and stock management may be changed.
        TermekAdatok = new UjTermekAdatok
        {
            VonalkodUtkozes = _vonalkodUtkozes,
            Nev = TermekNev,
            Cikkszamok = TermekCikkszamKezelo.FeldarabolCikkszamListat(Cikkszam),
            CikkszamCserek = cikkszamMezok?.CikkszamCserek,
            BruttoEladasiAr = BruttoAr,
            Afa = Afa,
            Fad = Fad,
            NemKivanatos = nemKivanatosTablaJelolo?.IsChecked,
            Aktiv = aktivTablaJelolo?.IsChecked,
            Mertekegyseg = Mertekegyseg,
            Kategoria = Kategoria,
            Keszletkezelt = Keszletkezelt,
            NettoBeszerzesiAr = null,
            Vonalkod = null,
            Vonalkodok = FeldarabolVonalkodListat(Vonalkod),
            VonalkodokModositando = _mod == TermekAblakMod.Modositas,
            KeszletkezelesModositando = tablaAllapotSzerkesztes,
        };
        if (VonalkodEllenorzes is not null)
        {
            try
            {
                if (!VonalkodEllenorzes(TermekAdatok)) return;
                // In form mode the text box is rewritten from whatever barcode list TermekAdatok
                // holds after the check.
                if (vonalkodMezok is null)
                    VonalkodTextBox.Text = string.Join("; ", TermekAdatok.Vonalkodok ?? Array.Empty<string>());
            }
            catch (Exception ex)
            {
                Hiba(ex.Message, VonalkodTextBox);
                return;
            }
        }
        try
        {
            // Exceptions thrown by listeners are shown as an error at the save button.
            MentesKerve?.Invoke(TermekAdatok);
        }
        catch (Exception ex)
        {
            Hiba(ex.Message, MentesButton);
        }
    }

    /// <summary>
    /// The table layout joins the field values with "; "; the form returns the raw trimmed text,
    /// not split.
    /// </summary>
    private string CikkszamSzoveg() => cikkszamMezok is not null
        ? string.Join("; ", cikkszamMezok.Ertekek)
        : CikkTextBox.Text.Trim();

    private string VonalkodSzoveg() => vonalkodMezok is not null
        ? string.Join("; ", vonalkodMezok.Ertekek)
        : VonalkodTextBox.Text.Trim();

    /// <summary>
    /// A ComboBoxItem gives its content, a non-editable string selection gives that string, and
    /// otherwise the typed text is used.
    /// </summary>
    private static string ComboBoxSzoveg(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem item)
            return Convert.ToString(item.Content)?.Trim() ?? "";
        if (!comboBox.IsEditable && comboBox.SelectedItem is string szoveg)
            return szoveg.Trim();
        return (comboBox.Text ?? "").Trim();
    }

    /// <summary>
    /// Matches trimmed item text ignoring case under the current culture; with no match an editable
    /// box takes the text, a non-editable one keeps its selection.
    /// </summary>
    private static void KivalasztComboBoxErteket(ComboBox comboBox, string ertek)
    {
        if (comboBox is null || string.IsNullOrWhiteSpace(ertek)) return;
        var keresett = ertek.Trim();
        foreach (var elem in comboBox.Items)
        {
            var szoveg = elem is ComboBoxItem item
                ? Convert.ToString(item.Content)?.Trim() ?? ""
                : Convert.ToString(elem)?.Trim() ?? "";
            if (!string.Equals(szoveg, keresett, StringComparison.CurrentCultureIgnoreCase))
                continue;

            comboBox.SelectedItem = elem;
            return;
        }
        if (comboBox.IsEditable)
            comboBox.Text = keresett;
    }

    private static bool TryDecimal(string szoveg, out decimal ertek)
    {
        // Normal and non-breaking spaces are removed first, so "1 234" parses as 1234; the display
        // culture is tried before the invariant culture.
        var feldolgozas = (szoveg ?? "").Trim().Replace(" ", "").Replace("\u00a0", "");
        return decimal.TryParse(feldolgozas, System.Globalization.NumberStyles.Number, PenzugyiErtekKezelo.KijelzesiKultura, out ertek)
               || decimal.TryParse(feldolgozas, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out ertek);
    }

    /// <summary>
    /// Splits on semicolons and line breaks, normalizes each code, drops empties and removes
    /// duplicates ignoring case, keeping the first occurrence.
    /// </summary>
    private static IReadOnlyList<string> FeldarabolVonalkodListat(string? vonalkodok) =>
        (vonalkodok ?? "")
        .Split([';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
        .Select(VonalkodKezelo.Normalizal)
        .Where(kod => kod.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Shows the message in the shared error text and moves focus to the offending field.
    /// </summary>
    private void Hiba(string uzenet, Control mezo)
    {
        HibaTextBlock.Text = uzenet;
        HibaTextBlock.Visibility = Visibility.Visible;
        mezo.Focus();
    }

    /// <summary>
    /// Walks the visual tree depth-first and lazily, yields each column header without descending
    /// into it, and skips DataGridRow subtrees, so row contents, including this editor in row
    /// details, are never searched.
    /// </summary>
    internal static IEnumerable<DataGridColumnHeader> EnumerateColumnHeaders(DependencyObject gyoker)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(gyoker); i++)
        {
            var gyermek = VisualTreeHelper.GetChild(gyoker, i);
            if (gyermek is DataGridColumnHeader oszlopFejlec)
            {
                yield return oszlopFejlec;
                continue;
            }
            if (gyermek is DataGridRow)
                continue;
            foreach (var alFejlec in EnumerateColumnHeaders(gyermek))
                yield return alFejlec;
        }
    }
}
