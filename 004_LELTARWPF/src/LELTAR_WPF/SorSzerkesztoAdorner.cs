/*
 * Overlays a whole DataGrid row with its own editing controls drawn on a Canvas inside an adorner,
 * one control or group of controls per covered grid cell. The constructor prepares the grid first:
 * it turns off column virtualization so every cell is realized, widens list columns to fit their
 * options, and hides the original cell content. It then builds the controls and hooks window mouse
 * and grid layout events. Enter, Escape and clicks outside the overlay lead to Mentes, which
 * collects and validates the values and hands them to the caller's callback, or to Megse. Both
 * paths end in Eltavolit, which puts every temporary grid change back and detaches the adorner.
 * Mutat is the entry point: it builds the adorner and adds it to the row's adorner layer, or
 * returns null when that is not possible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LELTAR.Szamlazas;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Row-level editor shown on top of one DataGridRow. It owns a single Border child that holds the
/// Canvas, and it keeps lists of every temporary change made to the grid so that Eltavolit can undo
/// them.
/// </summary>
internal sealed class SorSzerkesztoAdorner : Adorner
{
    /// <summary>
    /// Marker attached properties are read with ReadLocalValue while walking up from the clicked
    /// element, so only a locally set value counts, on the element itself or on any ancestor.
    /// Megorzo keeps the editor open, Elveto cancels it, and Elfogado saves and closes it.
    /// </summary>
    private static readonly DependencyProperty SzerkesztestMegorzoKattintasProperty =
        DependencyProperty.RegisterAttached("SzerkesztestMegorzoKattintas", typeof(bool), typeof(SorSzerkesztoAdorner), new PropertyMetadata(false));
    private static readonly DependencyProperty SzerkesztestElvetoKattintasProperty =
        DependencyProperty.RegisterAttached("SzerkesztestElvetoKattintas", typeof(bool), typeof(SorSzerkesztoAdorner), new PropertyMetadata(false));
    private static readonly DependencyProperty SzerkesztestElfogadoKattintasProperty =
        DependencyProperty.RegisterAttached("SzerkesztestElfogadoKattintas", typeof(bool), typeof(SorSzerkesztoAdorner), new PropertyMetadata(false));

    internal static void SetSzerkesztestMegorzoKattintas(DependencyObject elem, bool ertek) =>
        elem.SetValue(SzerkesztestMegorzoKattintasProperty, ertek);

    /// <summary>
    /// Felfuggeszt closes the overlay through Eltavolit alone, so neither the cancel callback nor
    /// the new-row deletion runs; Bezarult is still raised.
    /// </summary>
    internal bool Felfuggesztett { get; private set; }
    /// <summary>
    /// When set, Escape calls this instead of Megse, so the caller decides what cancelling means.
    /// </summary>
    internal Action? EscapeKezelo { get; set; }
    internal void Felfuggeszt()
    {
        Felfuggesztett = true;
        Eltavolit();
    }

    internal static void SetSzerkesztestElvetoKattintas(DependencyObject elem, bool ertek) =>
        elem.SetValue(SzerkesztestElvetoKattintasProperty, ertek);

    internal static void SetSzerkesztestElfogadoKattintas(DependencyObject elem, bool ertek)
    {
        if (elem is null) throw new ArgumentNullException(nameof(elem));
        elem.SetValue(SzerkesztestElfogadoKattintasProperty, ertek);
    }
    /// <summary>
    /// Set by the user-edit event handlers and left alone during programmatic value updates; reset
    /// to null after a save that keeps the editor open.
    /// </summary>
    internal string? UtolsoModositottOszlopNev { get; private set; }

    /// <summary>
    /// Pairs are added in DisplayIndex order of the covered cells, and within a shared cell in
    /// field order. The focus fallback and Mentes both rely on this order.
    /// </summary>
    private readonly List<(SorSzerkesztoMezo Mezo, Control Vezerlo)> _mezoVezerlok = new();
    /// <summary>
    /// Holds each column's original Width so that VisszaallitAtmenetiRacsAllapotot can undo the
    /// widening done for list fields.
    /// </summary>
    private readonly List<(DataGridColumn Oszlop, DataGridLength Szelesseg)> _atmenetilegSzelesitettOszlopok = new();
    /// <summary>
    /// Holds each original cell content with its opacity before it was set to zero, so that the
    /// opacity can be restored.
    /// </summary>
    private readonly List<(FrameworkElement Tartalom, double Opacity)> _elrejtettCellaTartalmak = new();
    /// <summary>
    /// One entry per covered cell, kept so that FrissitCellaGeometriakat can move backgrounds and
    /// controls when the grid layout changes.
    /// </summary>
    private readonly List<CellaElrendezes> _cellaElrendezesek = new();
    /// <summary>
    /// X of the leftmost covered cell within the row. Canvas coordinates are measured from this
    /// point, and GetDesiredTransform shifts the whole adorner right by it.
    /// </summary>
    private double _balEltolas;
    private readonly Border _keret;
    private readonly Canvas _vaszon;
    private readonly TextBlock _hibaSzoveg;
    private readonly Func<IReadOnlyDictionary<string, object?>, string?> _onMentes;
    private readonly Action? _onMegse;
    /// <summary>
    /// Quick-entry focus chain of column names. When it is set, Enter steps through it and an
    /// outside click saves instead of cancelling.
    /// </summary>
    private readonly IReadOnlyList<string>? _fokuszLanc;
    private readonly bool _zarasSikeresMentesUtan;
    private readonly bool _ujSorTorlesMegszakitaskor;
    private readonly DataRow? _sorAdat;
    private readonly DataGrid _racs;
    private readonly DataGridRow _sorKontener;
    private readonly bool _eredetiOszlopVirtualizacio;
    private bool _oszlopVirtualizacioModositva;
    private readonly Window? _ablak;
    private bool _eltavolitva;
    /// <summary>
    /// True while values are written into controls from code, so the change handlers do not record
    /// them as user edits.
    /// </summary>
    private bool _programozottErtekFrissites;
    /// <summary>
    /// Reentrancy guard. Setting sizes inside LayoutUpdated starts another layout pass, which would
    /// otherwise run the geometry update recursively.
    /// </summary>
    private bool _geometriaFrissitesFolyamatban;
    private bool _racsLayoutFigyelve;

    /// <summary>
    /// Geometry record for one covered grid cell: its column, its background element and the
    /// controls placed in it, in left-to-right order.
    /// </summary>
    private sealed class CellaElrendezes
    {
        internal DataGridColumn Oszlop { get; set; } = null!;
        internal FrameworkElement Hatter { get; set; } = null!;
        internal List<(SorSzerkesztoMezo Mezo, Control Vezerlo)> Mezok { get; } = new();
    }

    /// <summary>
    /// Throws ArgumentException for no fields, and InvalidOperationException when the focus chain
    /// is invalid or a column cannot be covered. Mutat turns the InvalidOperationException cases
    /// into a null result. The finally block undoes grid changes if construction fails part way.
    /// </summary>
    internal SorSzerkesztoAdorner(DataGrid racs,
        DataGridRow sor,
        IReadOnlyList<SorSzerkesztoMezo> mezok,
        Func<IReadOnlyDictionary<string, object?>, string?> onMentes,
        Action? onMegse,
        IReadOnlyList<string>? fokuszLanc = null,
        bool ujSorTorlesMegszakitaskor = false,
        bool teljesFedesKotelezo = false,
        string? kezdoFokuszMezo = null,
        bool zarasSikeresMentesUtan = false)
        : base(sor)
    {
        if (racs is null) throw new ArgumentNullException(nameof(racs));
        if (mezok is null || mezok.Count == 0)
            throw new ArgumentException("A szerkesztőhöz legalább egy mező szükséges.", nameof(mezok));
        _onMentes = onMentes ?? throw new ArgumentNullException(nameof(onMentes));
        _onMegse = onMegse;
        // Copied into an array so that later changes to the caller's list do not alter the chain;
        // an empty list counts as no chain.
        _fokuszLanc = fokuszLanc is { Count: > 0 } ? fokuszLanc.ToArray() : null;
        _zarasSikeresMentesUtan = zarasSikeresMentesUtan;
        _ujSorTorlesMegszakitaskor = ujSorTorlesMegszakitaskor;
        _sorAdat = (sor.Item as DataRowView)?.Row;
        _racs = racs;
        _sorKontener = sor;
        // The original setting is stored so that VisszaallitAtmenetiRacsAllapotot can put it back.
        _eredetiOszlopVirtualizacio = racs.EnableColumnVirtualization;
        var konstruktorSikeres = false;
        try
        {
            // With column virtualization on, cells scrolled out of view have no content, so
            // GetCellContent returns null and CellaTerulete would fail. UpdateLayout realizes them
            // right away.
            if (_eredetiOszlopVirtualizacio)
            {
                racs.SetCurrentValue(DataGrid.EnableColumnVirtualizationProperty, false);
                _oszlopVirtualizacioModositva = true;
                racs.UpdateLayout();
            }
            sor.UpdateLayout();
            _vaszon = new Canvas();
            // Builds the controls before the chain is checked, because EllenorizFokuszLancot looks
            // up controls and their IsEnabled state.
            var geometria = EpitCellankentiVezerloket(racs, sor, mezok, teljesFedesKotelezo);
            _balEltolas = geometria.BalSzelsoX;
            var jobbSzelso = geometria.JobbSzelsoX;
            EllenorizFokuszLancot();

            // A floor of 20 keeps the overlay usable when the row has not been rendered yet and
            // its height is 0.
            var magassag = Math.Max(sor.RenderSize.Height, 20);
            _vaszon.Width = Math.Max(0, jobbSzelso - _balEltolas);
            _vaszon.Height = magassag;
            _vaszon.PreviewKeyDown += Vaszon_PreviewKeyDown;

            // The first chain entry takes precedence over kezdoFokuszMezo. The combined tax-number
            // column name has no control of its own, so it falls back to the "adoszam" control,
            // which OszlopNevekMezohoz creates for that column.
            var fokuszNev = _fokuszLanc is not null ? _fokuszLanc[0] : kezdoFokuszMezo;
            var fokuszMezo = string.IsNullOrEmpty(fokuszNev) ? null : KeresMezoVezerlot(fokuszNev!);
            if (fokuszMezo is null
                && string.Equals(fokuszNev, "adoszam_maganszemely", StringComparison.Ordinal))
            {
                fokuszMezo = KeresMezoVezerlot("adoszam");
            }
            // A disabled or read-only target is replaced by the first editable, enabled control in
            // display order; if none exists, nothing gets focus.
            if (fokuszMezo is null || !fokuszMezo.IsEnabled || (fokuszMezo is TextBox fokuszSzoveg && fokuszSzoveg.IsReadOnly))
            {
                fokuszMezo = _mezoVezerlok
                    .Where(par => !par.Mezo.CsakOlvashato && par.Vezerlo.IsEnabled)
                    .Select(par => par.Vezerlo)
                    .FirstOrDefault();
            }
            if (fokuszMezo is not null)
            {
                var fokuszCel = fokuszMezo;
                // Focus is deferred to Loaded because the control is not yet in the visual tree
                // and cannot take keyboard focus. SelectAll lets the first keystroke overwrite the
                // value.
                fokuszMezo.Loaded += (_, _) =>
                {
                    fokuszCel.Focus();
                    (fokuszCel as TextBox)?.SelectAll();
                };
            }

            _hibaSzoveg = new TextBlock
            {
                Style = UiStilusEroforrasKezelo.Kotelezo("UiHibaStilus"),
                Padding = new Thickness(4, 1, 4, 1),
                Visibility = Visibility.Collapsed
            };
            Canvas.SetLeft(_hibaSzoveg, 0);
            // The error line sits just below the row, at a Top equal to the row height, so it does
            // not cover the editing controls.
            Canvas.SetTop(_hibaSzoveg, magassag);
            _vaszon.Children.Add(_hibaSzoveg);

            _keret = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Child = _vaszon
            };
            // The Border is registered as both visual and logical child. The overrides at the end
            // of the class report it as the single child for layout and resource lookup.
            AddVisualChild(_keret);
            AddLogicalChild(_keret);
            IsHitTestVisible = true;

            _ablak = Window.GetWindow(sor);
            // Passing true for handledEventsToo lets the handler see clicks even when a control
            // has already marked them handled.
            _ablak?.AddHandler(PreviewMouseDownEvent, new MouseButtonEventHandler(Ablak_PreviewMouseDown), true);
            _racs.LayoutUpdated += Racs_LayoutUpdated;
            _racsLayoutFigyelve = true;
            konstruktorSikeres = true;
        }
        finally
        {
            // On failure, virtualization, column widths, hidden content and the LayoutUpdated
            // handler are restored here, because Eltavolit never runs for an adorner that was not
            // created.
            if (!konstruktorSikeres)
                VisszaallitAtmenetiRacsAllapotot();
        }
    }

    /// <summary>
    /// Checks in a fixed order: the keep marker, an open drop-down (its popup lies outside the
    /// overlay bounds), a click inside the overlay, the cancel marker, the accept marker, then the
    /// chain rule. Any other outside click cancels. When a save fails, the click is marked handled
    /// so it does not reach its target and the error stays visible.
    /// </summary>
    private void Ablak_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (SzerkesztestJeloltKattintasErkezett(e.OriginalSource, SzerkesztestMegorzoKattintasProperty))
            return;
        if (VanNyitottListaVezerlo())
            return;
        var pont = e.GetPosition(_keret);
        if (new Rect(_keret.RenderSize).Contains(pont))
            return;
        if (SzerkesztestJeloltKattintasErkezett(e.OriginalSource, SzerkesztestElvetoKattintasProperty))
        {
            Megse();
            return;
        }
        if (SzerkesztestElfogadoKattintasErkezett(e.OriginalSource))
        {
            if (!MentesEsZaras())
                e.Handled = true;
            return;
        }
        if (_fokuszLanc is not null)
        {
            if (!MentesEsZaras())
                e.Handled = true;
            return;
        }
        Megse();
    }

    private static bool SzerkesztestElfogadoKattintasErkezett(object? eredetiForras) =>
        SzerkesztestJeloltKattintasErkezett(eredetiForras, SzerkesztestElfogadoKattintasProperty);

    /// <summary>
    /// Walks the visual and logical parents from the click source up to the root and stops at the
    /// first element carrying the given marker.
    /// </summary>
    private static bool SzerkesztestJeloltKattintasErkezett(object? eredetiForras, DependencyProperty jeloles)
    {
        for (var nyomon = eredetiForras as DependencyObject; nyomon is not null; nyomon = KeresSzuloElemet(nyomon))
        {
            if (Equals(nyomon.ReadLocalValue(jeloles), true))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A click inside an open ComboBox popup is not inside the overlay rectangle, so without this
    /// check choosing an item would close the editor.
    /// </summary>
    private bool VanNyitottListaVezerlo()
    {
        foreach (var (_, vezerlo) in _mezoVezerlok)
        {
            if (vezerlo is ComboBox combo && combo.IsDropDownOpen)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Both keys are marked handled so that the focused control and the grid do not process them as
    /// well. Enter either advances the chain or saves everything without closing, unless
    /// zarasSikeresMentesUtan is set.
    /// </summary>
    private void Vaszon_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (_fokuszLanc is not null)
                LancLepesVagyZaras();
            else
                Mentes();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (EscapeKezelo is not null)
                EscapeKezelo();
            else
                Megse();
        }
    }

    /// <summary>
    /// With chain [a, b, c] and focus on b, the index is 1: a and b are saved and focus moves to c.
    /// On c, all three are saved and the editor closes. If the focus is not on a chain control, a
    /// normal full save runs.
    /// </summary>
    private void LancLepesVagyZaras()
    {
        var aktualis = Keyboard.FocusedElement as Control;
        var index = aktualis is null ? -1 : IndexOfLancMezo(aktualis);
        if (index < 0)
        {
            Mentes();
            return;
        }

        // Saves only the fields up to and including the current one, so later fields are not
        // validated before the user has reached them.
        var mentendo = new HashSet<string>(_fokuszLanc!.Take(index + 1), StringComparer.Ordinal);
        if (!Mentes(mentendo))
            return;

        // A missing next control ends the chain the same way as reaching its end: the editor
        // closes after the save.
        if (index + 1 < _fokuszLanc!.Count)
        {
            var kovetkezo = KeresMezoVezerlot(_fokuszLanc[index + 1]);
            if (kovetkezo is not null)
            {
                kovetkezo.Focus();
                (kovetkezo as TextBox)?.SelectAll();
                return;
            }
        }

        SikeresZaras();
    }

    private bool MentesEsZaras()
    {
        if (!Mentes())
            return false;
        SikeresZaras();
        return true;
    }

    private void SikeresZaras() => Eltavolit();

    private Control? KeresMezoVezerlot(string oszlopNev)
    {
        foreach (var (mezo, vezerlo) in _mezoVezerlok)
        {
            if (string.Equals(mezo.OszlopNev, oszlopNev, StringComparison.Ordinal))
                return vezerlo;
        }
        return null;
    }

    /// <summary>
    /// Finds the field that owns the control, then that field's position in the chain. Returns -1
    /// when the control is not an editor or its field is not in the chain.
    /// </summary>
    private int IndexOfLancMezo(Control vezerlo)
    {
        foreach (var (mezo, cel) in _mezoVezerlok)
        {
            if (!ReferenceEquals(cel, vezerlo))
                continue;
            for (var i = 0; i < _fokuszLanc!.Count; i++)
            {
                if (string.Equals(_fokuszLanc[i], mezo.OszlopNev, StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }
        return -1;
    }

    /// <summary>
    /// Each chain entry must be non-blank, unique and belong to an editable, enabled control.
    /// Otherwise InvalidOperationException is thrown, which makes Mutat return null.
    /// </summary>
    private void EllenorizFokuszLancot()
    {
        if (_fokuszLanc is null)
            return;

        var szerepel = new HashSet<string>(StringComparer.Ordinal);
        foreach (var oszlopNev in _fokuszLanc)
        {
            if (string.IsNullOrWhiteSpace(oszlopNev) || !szerepel.Add(oszlopNev))
                throw new InvalidOperationException("A gyorsfelviteli fókusz-lánc csak egyedi, nem üres mezőneveket tartalmazhat.");
            var mezo = _mezoVezerlok.FirstOrDefault(aktualis => string.Equals(aktualis.Mezo.OszlopNev, oszlopNev, StringComparison.Ordinal));
            if (mezo.Mezo is null || mezo.Mezo.CsakOlvashato || mezo.Vezerlo is null || !mezo.Vezerlo.IsEnabled)
                throw new InvalidOperationException("A gyorsfelviteli fókusz-lánc mezője nem szerkeszthető: " + oszlopNev);
        }
    }

    internal AdornerLayer? Reteg { get; set; }

    internal event Action? Bezarult;

    /// <summary>
    /// A new dictionary is built on every read, keyed by column name with ordinal comparison.
    /// </summary>
    internal IReadOnlyDictionary<string, Control> MezoVezerlok =>
        _mezoVezerlok.ToDictionary(par => par.Mezo.OszlopNev, par => par.Vezerlo, StringComparer.Ordinal);

    /// <summary>
    /// Null while the error line is hidden.
    /// </summary>
    internal string? HibaUzenet => _hibaSzoveg.Visibility == Visibility.Visible ? _hibaSzoveg.Text : null;

    // Az oszlop SortMemberPath-ja több sormezőt is jelölhet. Olyan oszlopnál, amelynél tartalmaz SortMemberPath-ot,
    // csak ez határozza meg a szerkeszthető cellát. A display index nem lehet biztonságos alternatíva, mert a
    // felhasználónak lehet változtatott, és automatikus oszlopnál rendezés esetén sem egyértelműen a sormezőhöz kötött.
    internal static List<SorSzerkesztoMezo> TeljesMezoLista(DataGrid racs, DataRow sor, IEnumerable<SorSzerkesztoMezo>? szerkesztheto)
    {
        if (racs is null) throw new ArgumentNullException(nameof(racs));
        if (sor is null) throw new ArgumentNullException(nameof(sor));
        var mezok = new List<SorSzerkesztoMezo>(szerkesztheto ?? Enumerable.Empty<SorSzerkesztoMezo>());
        var latottak = new HashSet<string>(mezok.Select(mezo => mezo.OszlopNev), StringComparer.Ordinal);
        foreach (var oszlop in racs.Columns.Where(o => o.Visibility == Visibility.Visible).OrderBy(o => o.DisplayIndex))
        {
            foreach (var oszlopNev in OszlopNevekMezohoz(oszlop))
            {
                if (latottak.Contains(oszlopNev) || !sor.Table.Columns.Contains(oszlopNev))
                    continue;
                var tipus = TipusOszlophoz(sor.Table.Columns[oszlopNev]!.DataType);
                var kezdet = MezoErtek(sor, oszlopNev, tipus);
                mezok.Add(new SorSzerkesztoMezo
                {
                    Cimke = oszlopNev,
                    OszlopNev = oszlopNev,
                    Tipus = tipus,
                    KezdetiErtek = kezdet,
                    CsakOlvashato = true,
                    AktualisErtekOlvaso = () => MezoErtek(sor, oszlopNev, tipus)
                });
                latottak.Add(oszlopNev);
            }
        }
        return mezok;
    }

    /// <summary>
    /// Only bool and the three floating types get special handling; every other type, such as int
    /// or DateTime, is shown as text.
    /// </summary>
    private static SorSzerkesztoMezoTipus TipusOszlophoz(Type adatTipus)
    {
        if (adatTipus == typeof(bool))
            return SorSzerkesztoMezoTipus.Logikai;
        if (adatTipus == typeof(decimal) || adatTipus == typeof(double) || adatTipus == typeof(float))
            return SorSzerkesztoMezoTipus.Decimalis;
        return SorSzerkesztoMezoTipus.Szoveg;
    }

    /// <summary>
    /// DBNull gives false for bool fields and null otherwise. A double 1.5 in a decimal-typed field
    /// becomes 1.5m, and other types become their ToString text.
    /// </summary>
    private static object? MezoErtek(DataRow sor, string oszlopNev, SorSzerkesztoMezoTipus tipus)
    {
        if (!sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
            return tipus == SorSzerkesztoMezoTipus.Logikai ? false : null;
        var ertek = sor[oszlopNev];
        return tipus switch
        {
            SorSzerkesztoMezoTipus.Decimalis => Convert.ToDecimal(ertek),
            SorSzerkesztoMezoTipus.Logikai => Convert.ToBoolean(ertek),
            _ => ertek.ToString()
        };
    }

    /// <summary>
    /// Returns null when the row has no adorner layer, when the constructor throws
    /// InvalidOperationException, or when adding to the layer throws it. Any other failure on Add
    /// is rethrown after Eltavolit has undone the grid changes. ArgumentException from the
    /// constructor is not caught.
    /// </summary>
    internal static SorSzerkesztoAdorner? Mutat(DataGrid racs,
        DataGridRow sor,
        IReadOnlyList<SorSzerkesztoMezo> mezok,
        Func<IReadOnlyDictionary<string, object?>, string?> onMentes,
        Action? onMegse,
        IReadOnlyList<string>? fokuszLanc = null,
        bool ujSorTorlesMegszakitaskor = false,
        bool teljesFedesKotelezo = false,
        string? kezdoFokuszMezo = null,
        bool zarasSikeresMentesUtan = false)
    {
        if (racs is null || sor is null)
            return null;
        var reteg = AdornerLayer.GetAdornerLayer(sor);
        if (reteg is null)
            return null;
        SorSzerkesztoAdorner alaklap;
        try
        {
            alaklap = new SorSzerkesztoAdorner(racs, sor, mezok, onMentes, onMegse, fokuszLanc, ujSorTorlesMegszakitaskor,
            teljesFedesKotelezo, kezdoFokuszMezo, zarasSikeresMentesUtan);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        try
        {
            reteg.Add(alaklap);
            alaklap.Reteg = reteg;
        }
        catch (InvalidOperationException)
        {
            alaklap.Eltavolit();
            return null;
        }
        catch
        {
            alaklap.Eltavolit();
            throw;
        }
        return alaklap;
    }

    /// <summary>
    /// Walks up from the click source and returns the first enclosing DataGridCell, stopping early
    /// at a column header or the grid itself.
    /// </summary>
    internal static DataGridCell? KeresKattintottAdatCellat(object? eredetiForras)
    {
        for (var nyomon = eredetiForras as DependencyObject; nyomon is not null; nyomon = KeresSzuloElemet(nyomon))
        {
            if (nyomon is DataGridCell cella)
                return cella;
            // A fejléc vagy a tábla üres területe korábbi aktív szerkesztőt nem zárhat be.
            if (nyomon is DataGridColumnHeader or DataGrid)
                return null;
        }
        return null;
    }

    /// <summary>
    /// Content elements such as text runs have no visual parent, so their parent comes from
    /// ContentOperations or FrameworkContentElement.Parent, with the logical tree as the last
    /// resort.
    /// </summary>
    private static DependencyObject? KeresSzuloElemet(DependencyObject elem)
    {
        if (elem is Visual or System.Windows.Media.Media3D.Visual3D)
            return System.Windows.Media.VisualTreeHelper.GetParent(elem);
        if (elem is ContentElement logikaiElem)
        {
            var szulo = ContentOperations.GetParent(logikaiElem);
            if (szulo is not null)
                return szulo;
            if (logikaiElem is FrameworkContentElement frameworkElem)
                return frameworkElem.Parent;
        }
        return LogicalTreeHelper.GetParent(elem);
    }

    /// <summary>
    /// Works in three steps: it groups fields by visible column, widens list columns, then measures
    /// each covered cell and places a background and controls on the canvas. It returns the
    /// leftmost and rightmost X of the covered cells within the row.
    /// </summary>
    private (double BalSzelsoX, double JobbSzelsoX) EpitCellankentiVezerloket(
        DataGrid racs,
        DataGridRow sor,
        IReadOnlyList<SorSzerkesztoMezo> mezok,
        bool teljesFedesKotelezo)
    {
        var mezoTbl = new Dictionary<string, SorSzerkesztoMezo>(StringComparer.Ordinal);
        foreach (var mezo in mezok)
            mezoTbl[mezo.OszlopNev] = mezo;

        var oszlopMezok = new Dictionary<DataGridColumn, List<SorSzerkesztoMezo>>();
        foreach (var oszlop in racs.Columns.Where(o => o.Visibility == Visibility.Visible).OrderBy(o => o.DisplayIndex))
        {
            var csoport = new List<SorSzerkesztoMezo>();
            // Set when any name of the column has no field. The whole column is then left
            // uncovered and keeps showing its original content. With teljesFedesKotelezo, an
            // exception is thrown instead.
            var tukroz = false;
            var oszlopNevek = OszlopNevekMezohoz(oszlop).ToList();
            if (teljesFedesKotelezo && oszlopNevek.Count == 0)
                throw new InvalidOperationException("A(z) \"" + oszlop.Header + "\" rácsoszlopnak nincs SortMemberPath értéke, ezért a teljes soros szerkesztő nem tudja biztonságosan lefedni.");
            foreach (var oszlopNev in oszlopNevek)
            {
                if (!mezoTbl.TryGetValue(oszlopNev, out var mezo))
                {
                    if (teljesFedesKotelezo)
                        throw new InvalidOperationException("A(z) \"" + oszlop.Header + "\" rácsoszlophoz (" + oszlopNev + ") nincs sem szerkeszthető, sem tükrözött mező - a SorSzerkesztoAdorner minden ténylegesen megjelenő oszlopot lefed, ehhez a hívónak explicit mezőt kell adnia (pl. mert számított oszlopról van szó).");
                    tukroz = true;
                    continue;
                }
                csoport.Add(mezo);
            }
            if (csoport.Count > 0 && !tukroz)
                oszlopMezok.Add(oszlop, csoport);
        }

        // Runs before any cell is measured, because widening changes every later cell's X and this
        // method ends with UpdateLayout.
        SzelesitOszlopokatListaMezokhoz(racs, oszlopMezok);

        var cellak = new List<(DataGridColumn Oszlop, List<SorSzerkesztoMezo> Mezok, Rect Terulet)>();
        var balSzelso = double.PositiveInfinity;
        var jobbSzelso = 0.0;
        foreach (var par in oszlopMezok.OrderBy(p => p.Key.DisplayIndex))
        {
            // A missing cell area is fatal, because opening the editor with a field silently
            // missing is not allowed here.
            var terulet = CellaTerulete(par.Key, sor) ?? throw new InvalidOperationException("A(z) \"" + par.Key.Header + "\" rácsoszlop cellája nem realizálható, ezért a sorszerkesztő nem nyitható meg hiányos mezőkészlettel.");
            RejtEredetiCellaTartalmat(par.Key, sor);
            balSzelso = Math.Min(balSzelso, terulet.X);
            jobbSzelso = Math.Max(jobbSzelso, terulet.Right);
            cellak.Add((par.Key, par.Value, terulet));
        }

        // No covered column leaves the value at infinity; 0 keeps the canvas offset finite.
        if (double.IsPositiveInfinity(balSzelso))
            balSzelso = 0;

        foreach (var cella in cellak)
        {
            var oszlop = cella.Oszlop;
            var celMezok = cella.Mezok;
            var terulet = cella.Terulet;
            // A single field fills the whole cell and gets its own background.
            if (celMezok.Count == 1)
            {
                var mezo = celMezok[0];
                var vezerlo = LetrehozVezerlot(mezo, terulet.Width, terulet.Height);
                var hatter = LetrehozCellaHatteret(terulet.Width, terulet.Height);
                Canvas.SetLeft(hatter, terulet.X - balSzelso);
                Canvas.SetTop(hatter, terulet.Y);
                _vaszon.Children.Add(hatter);
                AlkalmazSorSzerkesztoStilust(vezerlo);
                KotiKontrasztosKurzort(vezerlo, hatter);
                Canvas.SetLeft(vezerlo, terulet.X - balSzelso);
                Canvas.SetTop(vezerlo, terulet.Y);
                _vaszon.Children.Add(vezerlo);
                _mezoVezerlok.Add((mezo, vezerlo));
                FigyelFelhasznaloiModositast(mezo, vezerlo);
                var elrendezes = new CellaElrendezes { Oszlop = oszlop, Hatter = hatter };
                elrendezes.Mezok.Add((mezo, vezerlo));
                _cellaElrendezesek.Add(elrendezes);
            }
            else
            {
                // In a shared cell, checkbox fields get min(width / 3, 30) and other fields the
                // rest. A 150-wide cell splits 30 and 120; a 60-wide cell splits 20 and 40.
                // Controls are laid out left to right from the cell's X.
                const double logikaiMezoSzelesseg = 30;
                var kezdoX = terulet.X - balSzelso;
                var hatter = LetrehozCellaHatteret(terulet.Width, terulet.Height);
                Canvas.SetLeft(hatter, kezdoX);
                Canvas.SetTop(hatter, terulet.Y);
                _vaszon.Children.Add(hatter);
                var elrendezes = new CellaElrendezes { Oszlop = oszlop, Hatter = hatter };
                var kerdesMezokSzelessege = Math.Min(terulet.Width / 3.0, logikaiMezoSzelesseg);
                foreach (var mezo in celMezok)
                {
                    var mezoSzelesseg = mezo.Tipus == SorSzerkesztoMezoTipus.Logikai
                        ? kerdesMezokSzelessege
                        : terulet.Width - kerdesMezokSzelessege;
                    var vezerlo = LetrehozVezerlot(mezo, mezoSzelesseg, terulet.Height);
                    AlkalmazSorSzerkesztoStilust(vezerlo);
                    KotiKontrasztosKurzort(vezerlo, hatter);
                    Canvas.SetLeft(vezerlo, kezdoX);
                    Canvas.SetTop(vezerlo, terulet.Y);
                    _vaszon.Children.Add(vezerlo);
                    _mezoVezerlok.Add((mezo, vezerlo));
                    FigyelFelhasznaloiModositast(mezo, vezerlo);
                    elrendezes.Mezok.Add((mezo, vezerlo));
                    kezdoX += mezoSzelesseg;
                }
                _cellaElrendezesek.Add(elrendezes);
            }
        }

        return (balSzelso, jobbSzelso);
    }

    /// <summary>
    /// Skips the update after removal and while an update is already running, because the size
    /// changes made here trigger LayoutUpdated again.
    /// </summary>
    private void Racs_LayoutUpdated(object? sender, EventArgs e)
    {
        if (_eltavolitva || _geometriaFrissitesFolyamatban)
            return;
        _geometriaFrissitesFolyamatban = true;
        try
        {
            FrissitCellaGeometriakat();
        }
        finally
        {
            _geometriaFrissitesFolyamatban = false;
        }
    }

    /// <summary>
    /// Recomputes every cell area. If any cell is not realized at the moment, the whole update is
    /// skipped and the old geometry stays. Invalidation and the layer update happen only when
    /// something moved by more than 0.1, which stops an endless layout loop.
    /// </summary>
    private void FrissitCellaGeometriakat()
    {
        var aktualis = new List<(CellaElrendezes Elrendezes, Rect Terulet)>();
        foreach (var elrendezes in _cellaElrendezesek)
        {
            var terulet = CellaTerulete(elrendezes.Oszlop, _sorKontener);
            if (terulet is null)
                return;
            aktualis.Add((elrendezes, terulet.Value));
        }
        if (aktualis.Count == 0)
            return;

        var balSzelso = aktualis.Min(par => par.Terulet.X);
        var jobbSzelso = aktualis.Max(par => par.Terulet.Right);
        var magassag = Math.Max(_sorKontener.RenderSize.Height, 20);
        // A change in the left offset alone also counts, because GetDesiredTransform reads
        // _balEltolas and the layer must apply it again.
        var valtozott = Math.Abs(_balEltolas - balSzelso) > 0.1
            || Math.Abs(_vaszon.Width - (jobbSzelso - balSzelso)) > 0.1
            || Math.Abs(_vaszon.Height - magassag) > 0.1;
        _balEltolas = balSzelso;
        _vaszon.Width = Math.Max(0, jobbSzelso - balSzelso);
        _vaszon.Height = magassag;
        Canvas.SetTop(_hibaSzoveg, magassag);

        foreach (var (elrendezes, terulet) in aktualis)
        {
            valtozott |= BeallitElemGeometriat(
                elrendezes.Hatter,
                terulet.X - balSzelso,
                terulet.Y,
                terulet.Width,
                terulet.Height);

            var aktualisX = terulet.X - balSzelso;
            // Uses the same split rule as EpitCellankentiVezerloket, so controls keep their
            // proportions after a column is resized.
            var kerdesSzelesseg = elrendezes.Mezok.Count > 1
                ? Math.Min(terulet.Width / 3.0, 30)
                : 0;
            foreach (var (mezo, vezerlo) in elrendezes.Mezok)
            {
                var szelesseg = elrendezes.Mezok.Count == 1
                    ? terulet.Width
                    : mezo.Tipus == SorSzerkesztoMezoTipus.Logikai
                        ? kerdesSzelesseg
                        : terulet.Width - kerdesSzelesseg;
                valtozott |= BeallitElemGeometriat(vezerlo, aktualisX, terulet.Y, szelesseg, terulet.Height);
                aktualisX += szelesseg;
            }
        }

        if (!valtozott)
            return;

        InvalidateMeasure();
        InvalidateArrange();
        // Reteg.Update makes the adorner layer call GetDesiredTransform again with the new offset.
        Reteg?.Update(AdornedElement);
    }

    /// <summary>
    /// Returns whether anything changed. The 0.1 tolerance stops rounding noise from causing
    /// another layout pass.
    /// </summary>
    private static bool BeallitElemGeometriat(FrameworkElement elem, double bal, double fent, double szelesseg, double magassag)
    {
        if (Math.Abs(Canvas.GetLeft(elem) - bal) <= 0.1
            && Math.Abs(Canvas.GetTop(elem) - fent) <= 0.1
            && Math.Abs(elem.Width - szelesseg) <= 0.1
            && Math.Abs(elem.Height - magassag) <= 0.1)
        {
            return false;
        }
        Canvas.SetLeft(elem, bal);
        Canvas.SetTop(elem, fent);
        elem.Width = szelesseg;
        elem.Height = magassag;
        return true;
    }

    /// <summary>
    /// Read-only mirrors are not tracked. For editable fields the event depends on the control
    /// type: text change, selection change or checkbox click.
    /// </summary>
    private void FigyelFelhasznaloiModositast(SorSzerkesztoMezo mezo, Control vezerlo)
    {
        if (mezo.CsakOlvashato)
            return;
        if (vezerlo is TextBox szoveg)
            szoveg.TextChanged += (_, _) => JelolMezotFelhasznaloiModositaskent(mezo);
        else if (vezerlo is ComboBox combo)
            combo.SelectionChanged += (_, _) => JelolMezotFelhasznaloiModositaskent(mezo);
        else if (vezerlo is CheckBox checkBox)
            checkBox.Click += (_, _) => JelolMezotFelhasznaloiModositaskent(mezo);
    }

    private static void AlkalmazSorSzerkesztoStilust(Control vezerlo)
    {
        string? kulcs = vezerlo switch
        {
            TextBox => "LeltarDataGridSorSzerkesztoTextBoxStilus",
            ComboBox => "LeltarDataGridSorSzerkesztoComboBoxStilus",
            _ => null
        };
        if (kulcs is not null)
            vezerlo.SetResourceReference(FrameworkElement.StyleProperty, kulcs);
    }

    /// <summary>
    /// Binds the caret colour through the converter to the text colour and the cell's fill
    /// background. First() picks the fill Border, because LetrehozCellaHatteret adds it before the
    /// frame.
    /// </summary>
    private static void KotiKontrasztosKurzort(Control vezerlo, FrameworkElement cellaHatter)
    {
        if (vezerlo is not TextBox szoveg || cellaHatter is not Grid csoport)
            return;
        var kitoltes = csoport.Children
            .OfType<Border>()
            .First();
        var csoportos = new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new DatePickerSzovegStilusKezelo.OlvashatoSzovegEcsetKonverter()
        };
        csoportos.Bindings.Add(new Binding(nameof(TextBox.Foreground)) { Source = szoveg });
        csoportos.Bindings.Add(new Binding(nameof(Border.Background)) { Source = kitoltes });
        BindingOperations.SetBinding(szoveg, TextBoxBase.CaretBrushProperty, csoportos);
    }

    /// <summary>
    /// The fill is added before the frame, so the frame is drawn on top of it. Styles are looked up
    /// by resource reference and follow theme changes.
    /// </summary>
    private static FrameworkElement LetrehozCellaHatteret(double szelesseg, double magassag)
    {
        var csoport = new Grid { Width = szelesseg, Height = magassag, IsHitTestVisible = false };
        var keret = new Border();
        keret.SetResourceReference(FrameworkElement.StyleProperty, "LeltarDataGridSorSzerkesztoCellaHatterStilus");
        var kitoltes = new Border();
        kitoltes.SetResourceReference(FrameworkElement.StyleProperty, "LeltarDataGridSorSzerkesztoKitoltesStilus");
        csoport.Children.Add(kitoltes);
        csoport.Children.Add(keret);
        return csoport;
    }

    /// <summary>
    /// The needed width is the widest option or initial value plus 46. A widest text of 80.3 gives
    /// 127, and a column at 126.5 or wider is left as it is. Each widened column's original Width
    /// is recorded before it changes.
    /// </summary>
    private void SzelesitOszlopokatListaMezokhoz(DataGrid racs,
        Dictionary<DataGridColumn, List<SorSzerkesztoMezo>> csoportok)
    {
        var valtozott = false;
        foreach (var par in csoportok)
        {
            var listaMezo = par.Value.FirstOrDefault(mezo => mezo.Tipus == SorSzerkesztoMezoTipus.Lista);
            if (listaMezo is null)
                continue;
            var szoveg = (listaMezo.Valasztekok ?? Array.Empty<string>())
                .Concat(new[] { listaMezo.KezdetiErtek?.ToString() ?? "" })
                .ToArray();
            var betumeret = racs.TryFindResource("LeltarDataGridBetumeret") as double? ?? racs.FontSize;
            var szukseges = LegszelesebbValasztekSzelessege(szoveg, betumeret, racs);
            var oszlop = par.Key;
            if (oszlop.ActualWidth >= szukseges - 0.5)
                continue;
            _atmenetilegSzelesitettOszlopok.Add((oszlop, oszlop.Width));
            oszlop.Width = new DataGridLength(szukseges);
            valtozott = true;
        }
        if (valtozott)
            racs.UpdateLayout();
    }

    /// <summary>
    /// A column with an empty SortMemberPath yields no names. With teljesFedesKotelezo that makes
    /// the builder throw; otherwise the column is simply left uncovered.
    /// </summary>
    private static IEnumerable<string> OszlopNevekMezohoz(DataGridColumn oszlop)
    {
        if (string.Equals(oszlop.SortMemberPath, "adoszam_maganszemely", StringComparison.Ordinal))
        {
            // Ez egyetlen virtuális rácsoszlop az adószám és a magánszemély mező fölött;
            // a szerkesztő a két valódi mezőt jeleníti meg.
            yield return "adoszam";
            yield return "maganszemely";
            yield break;
        }
        if (!string.IsNullOrEmpty(oszlop.SortMemberPath))
            yield return oszlop.SortMemberPath!;
    }

    /// <summary>
    /// Walks up from the cell content to its DataGridCell and returns the cell's bounds relative to
    /// the row. Returns null when the content is not realized or the cell has no width yet.
    /// </summary>
    private static Rect? CellaTerulete(DataGridColumn oszlop, DataGridRow sor)
    {
        var tartalom = oszlop.GetCellContent(sor);
        if (tartalom is null)
            return null;
        DependencyObject? fa = tartalom;
        while (fa is not null && fa is not DataGridCell)
            fa = VisualTreeHelper.GetParent(fa);
        if (fa is not DataGridCell cella || cella.ActualWidth <= 0)
            return null;
        var transzformacio = cella.TransformToAncestor(sor);
        return transzformacio.TransformBounds(new Rect(cella.RenderSize));
    }

    /// <summary>
    /// Opacity set with SetCurrentValue keeps any existing binding or style in place, and the
    /// content keeps its layout space. Content that is already hidden is skipped so that its
    /// original opacity is not overwritten with 0.
    /// </summary>
    private void RejtEredetiCellaTartalmat(DataGridColumn oszlop, DataGridRow sor)
    {
        var tartalom = oszlop.GetCellContent(sor);
        if (tartalom is null || _elrejtettCellaTartalmak.Any(par => ReferenceEquals(par.Tartalom, tartalom)))
            return;
        _elrejtettCellaTartalmak.Add((tartalom, tartalom.Opacity));
        tartalom.SetCurrentValue(UIElement.OpacityProperty, 0.0);
    }

    /// <summary>
    /// Collects values for editable fields, limited to mentendoMezok when that set is given, and
    /// stops at the first invalid decimal with an error message. The callback (mentes overrides
    /// _onMentes for this call) returns an error text, or null or empty for success. Returns false
    /// after removal.
    /// </summary>
    internal bool Mentes(ISet<string>? mentendoMezok = null,
        Func<IReadOnlyDictionary<string, object?>, string?>? mentes = null)
    {
        if (_eltavolitva)
            return false;
        var ertekek = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (mezo, vezerlo) in _mezoVezerlok)
        {
            if (mezo.CsakOlvashato)
                continue;
            if (mentendoMezok is not null && !mentendoMezok.Contains(mezo.OszlopNev))
                continue;
            switch (mezo.Tipus)
            {
                case SorSzerkesztoMezoTipus.Logikai:
                    // The casts rely on LetrehozVezerlot having created a CheckBox, ComboBox or
                    // TextBox to match each field's Tipus.
                    ertekek[mezo.OszlopNev] = ((CheckBox)vezerlo).IsChecked == true;
                    break;
                case SorSzerkesztoMezoTipus.Decimalis:
                {
                    var szoveg = ((TextBox)vezerlo).Text;
                    // An empty or blank decimal field is saved as null instead of raising a parse
                    // error.
                    if (string.IsNullOrWhiteSpace(szoveg))
                    {
                        ertekek[mezo.OszlopNev] = null;
                        break;
                    }
                    if (TryParseDecimal(szoveg, out var ertek))
                    {
                        if (!BeviteliPontossag.ErvenyesTizedesszam(szoveg, mezo.Mezoosztaly))
                        {
                            MutatHibat(mezo.Cimke + ": " + BeviteliPontossag.TulSokTizedesUzenet(mezo.Mezoosztaly));
                            return false;
                        }
                        ertekek[mezo.OszlopNev] = ertek;
                    }
                    else
                    {
                        MutatHibat(mezo.Cimke + ": érvénytelen szám.");
                        return false;
                    }
                    break;
                }
                case SorSzerkesztoMezoTipus.Lista:
                {
                    var combo = (ComboBox)vezerlo;
                    // An editable list saves its trimmed typed text. A fixed list saves the
                    // selected option, or null when nothing is selected.
                    ertekek[mezo.OszlopNev] = mezo.ListaSzabadSzoveg
                        ? combo.Text?.Trim()
                        : combo.SelectedItem as string;
                    break;
                }
                default:
                    ertekek[mezo.OszlopNev] = ((TextBox)vezerlo).Text?.Trim();
                    break;
            }
        }

        string? hiba;
        try
        {
            // An exception from the callback is shown as an error line and does not escape, so the
            // editor stays open with the user's input.
            hiba = (mentes ?? _onMentes)(ertekek);
        }
        catch (Exception ex)
        {
            MutatHibat("A mentés nem sikerült: " + ex.Message);
            return false;
        }
        if (!string.IsNullOrEmpty(hiba))
        {
            MutatHibat(hiba);
            return false;
        }
        RejtHibat();
        if (_zarasSikeresMentesUtan)
        {
            SikeresZaras();
            return true;
        }
        // Writes row values back into controls that have a reader, for example recalculated mirror
        // columns.
        FrissitMentesUtanMezoket();
        UtolsoModositottOszlopNev = null;
        return true;
    }

    /// <summary>
    /// Returns true when the editor is already closed, so the caller treats it as accepted.
    /// Otherwise it saves all fields and closes only on success.
    /// </summary>
    internal bool KenyszeritettElfogadas()
    {
        if (_eltavolitva)
            return true;
        if (!Mentes())
            return false;
        SikeresZaras();
        return true;
    }

    /// <summary>
    /// Compares by reference with the DataRow taken from the row item; an item that is not a
    /// DataRowView gives null.
    /// </summary>
    internal bool Szerkeszti(DataRow? sor) => ReferenceEquals(_sorAdat, sor);

    /// <summary>
    /// Only the first close continues here. A new row that was requested for deletion is removed if
    /// it is still attached. Bezarult has already fired inside Eltavolit before the row removal and
    /// the cancel callback.
    /// </summary>
    internal void Megse()
    {
        if (!Eltavolit())
            return;
        if (_ujSorTorlesMegszakitaskor && _sorAdat is not null
            && _sorAdat.RowState != DataRowState.Deleted
            && _sorAdat.RowState != DataRowState.Detached)
        {
            _sorAdat.Table.Rows.Remove(_sorAdat);
        }
        _onMegse?.Invoke();
    }

    /// <summary>
    /// Returns false when already removed, so the one-time steps in callers run once. A new
    /// delegate with the same target and method still removes the original handler.
    /// </summary>
    private bool Eltavolit()
    {
        if (_eltavolitva)
            return false;
        _eltavolitva = true;
        if (_ablak is not null)
            _ablak.RemoveHandler(PreviewMouseDownEvent, new MouseButtonEventHandler(Ablak_PreviewMouseDown));
        VisszaallitAtmenetiRacsAllapotot();
        Reteg?.Remove(this);
        Bezarult?.Invoke();
        return true;
    }

    /// <summary>
    /// Can run from the constructor's failure path, because the lists are created by field
    /// initializers and the flags show what was actually changed. Each list is cleared, so a second
    /// call does nothing.
    /// </summary>
    private void VisszaallitAtmenetiRacsAllapotot()
    {
        if (_racsLayoutFigyelve)
        {
            _racs.LayoutUpdated -= Racs_LayoutUpdated;
            _racsLayoutFigyelve = false;
        }
        foreach (var (tartalom, opacity) in _elrejtettCellaTartalmak)
            tartalom.SetCurrentValue(UIElement.OpacityProperty, opacity);
        _elrejtettCellaTartalmak.Clear();
        foreach (var (oszlop, szelesseg) in _atmenetilegSzelesitettOszlopok)
            oszlop.Width = szelesseg;
        _atmenetilegSzelesitettOszlopok.Clear();
        if (_oszlopVirtualizacioModositva)
        {
            _racs.SetCurrentValue(DataGrid.EnableColumnVirtualizationProperty, _eredetiOszlopVirtualizacio);
            _oszlopVirtualizacioModositva = false;
        }
    }

    /// <summary>
    /// The flag keeps these writes from counting as user edits. A reader that throws only skips its
    /// own field.
    /// </summary>
    private void FrissitMentesUtanMezoket()
    {
        _programozottErtekFrissites = true;
        try
        {
            foreach (var (mezo, vezerlo) in _mezoVezerlok)
            {
                if (mezo.AktualisErtekOlvaso is null)
                    continue;
                try
                {
                    mezo.KezdetiErtek = mezo.AktualisErtekOlvaso();
                    BeallitVezerloErteket(mezo, vezerlo);
                }
                catch
                {
                }
            }
        }
        finally
        {
            _programozottErtekFrissites = false;
        }
    }

    private void JelolMezotFelhasznaloiModositaskent(SorSzerkesztoMezo mezo)
    {
        if (!_programozottErtekFrissites)
            UtolsoModositottOszlopNev = mezo.OszlopNev;
    }

    /// <summary>
    /// Reverse of the reading in Mentes: checkbox from a true value, list by text or selected item,
    /// and everything else through KezdoSzoveg.
    /// </summary>
    private static void BeallitVezerloErteket(SorSzerkesztoMezo mezo, Control vezerlo)
    {
        switch (mezo.Tipus)
        {
            case SorSzerkesztoMezoTipus.Logikai:
                ((CheckBox)vezerlo).IsChecked = mezo.KezdetiErtek is true;
                break;
            case SorSzerkesztoMezoTipus.Lista:
            {
                var combo = (ComboBox)vezerlo;
                var ertek = mezo.KezdetiErtek as string ?? "";
                if (mezo.ListaSzabadSzoveg)
                    combo.Text = ertek;
                else
                    combo.SelectedItem = ertek;
                break;
            }
            default:
                ((TextBox)vezerlo).Text = KezdoSzoveg(mezo);
                break;
        }
    }

    /// <summary>
    /// An unknown column name is ignored. The new value becomes the field's initial value and is
    /// not recorded as a user edit.
    /// </summary>
    internal void BeallitMezoErteketProgramozottan(string oszlopNev, object? ertek)
    {
        var aktualis = _mezoVezerlok.FirstOrDefault(mezo =>
            string.Equals(mezo.Mezo.OszlopNev, oszlopNev, StringComparison.Ordinal));
        if (aktualis.Mezo is null || aktualis.Vezerlo is null)
            return;
        _programozottErtekFrissites = true;
        try
        {
            aktualis.Mezo.KezdetiErtek = ertek;
            BeallitVezerloErteket(aktualis.Mezo, aktualis.Vezerlo);
        }
        finally
        {
            _programozottErtekFrissites = false;
        }
    }

    private void MutatHibat(string uzenet)
    {
        _hibaSzoveg.Text = uzenet ?? "";
        _hibaSzoveg.Visibility = Visibility.Visible;
    }

    private void RejtHibat() => _hibaSzoveg.Visibility = Visibility.Collapsed;

    protected override IEnumerator LogicalChildren
    {
        get { yield return _keret; }
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _keret;

    /// <summary>
    /// Measured without limits because the canvas carries an explicit size, and that size is what
    /// the adorner reports.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        _keret.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return _keret.DesiredSize;
    }

    /// <summary>
    /// Arranged at its own desired size whatever finalSize is, so the overlay keeps its own width
    /// and height.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        _keret.Arrange(new Rect(0, 0, _keret.DesiredSize.Width, _keret.DesiredSize.Height));
        return _keret.DesiredSize;
    }

    /// <summary>
    /// Appends a horizontal shift by _balEltolas. With the leftmost covered cell at X 40, canvas X
    /// 0 is drawn at row X 40.
    /// </summary>
    public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
    {
        var csoport = new GeneralTransformGroup();
        csoport.Children.Add(base.GetDesiredTransform(transform));
        csoport.Children.Add(new TranslateTransform(_balEltolas, 0));
        return csoport;
    }

    /// <summary>
    /// Logikai gives a CheckBox, Lista gives a ComboBox (editable when free text is allowed), and
    /// anything else gives a TextBox. Editable decimal boxes store their Mezoosztaly in Tag and
    /// filter typed and pasted text.
    /// </summary>
    private static Control LetrehozVezerlot(SorSzerkesztoMezo mezo, double szelesseg, double magassag)
    {
        if (mezo.Tipus == SorSzerkesztoMezoTipus.Logikai)
        {
            var ertek = mezo.KezdetiErtek is true;
            var checkbox = new CheckBox
            {
                IsChecked = ertek,
                IsEnabled = !mezo.CsakOlvashato,
                Width = szelesseg,
                Height = magassag,
                ToolTip = mezo.Cimke,
                Style = UiStilusEroforrasKezelo.Kotelezo("LeltarCheckBoxStilus")
            };
            checkbox.SetResourceReference(Control.TemplateProperty, "LeltarDataGridSorSzerkesztoCheckBoxSablon");
            return checkbox;
        }

        if (mezo.Tipus == SorSzerkesztoMezoTipus.Lista)
        {
            var ertek = mezo.KezdetiErtek as string ?? "";
            var combo = new ComboBox
            {
                ItemsSource = mezo.Valasztekok,
                IsEditable = mezo.ListaSzabadSzoveg,
                Width = szelesseg,
                Height = magassag,
                IsEnabled = !mezo.CsakOlvashato,
                ToolTip = mezo.Cimke
            };
            if (!mezo.ListaSzabadSzoveg)
                combo.SetResourceReference(Control.TemplateProperty, "LeltarDataGridSorSzerkesztoListaSablon");
            if (mezo.ListaSzabadSzoveg)
            {
                combo.SetResourceReference(Control.TemplateProperty, "LeltarDataGridSorSzerkesztoIrhatoListaSablon");
                combo.Text = ertek;
            }
            else
                combo.SelectedItem = ertek;
            return combo;
        }

        var textBox = new TextBox
        {
            Text = KezdoSzoveg(mezo),
            Width = szelesseg,
            Height = magassag,
            IsReadOnly = mezo.CsakOlvashato,
            ToolTip = mezo.Cimke
        };
        if (mezo.Tipus == SorSzerkesztoMezoTipus.Decimalis && !mezo.CsakOlvashato)
        {
            // The static input handlers have no field reference, so they read the precision class
            // back from Tag.
            textBox.Tag = mezo.Mezoosztaly;
            textBox.PreviewTextInput += DecimalisMezo_PreviewTextInput;
            DataObject.AddPastingHandler(textBox, DecimalisMezo_Pasting);
        }
        return textBox;
    }

    /// <summary>
    /// A TextBox without a Mezoosztaly in its Tag is checked under the TetelAr class.
    /// </summary>
    private static BeviteliMezoosztaly MezoosztalyMezobol(TextBox? mezo)
        => mezo?.Tag is BeviteliMezoosztaly osztaly ? osztaly : BeviteliMezoosztaly.TetelAr;

    /// <summary>
    /// Builds the text as it would look after the keystroke and rejects the keystroke if that
    /// partial text is not allowed for the field's class.
    /// </summary>
    private static void DecimalisMezo_PreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox mezo)
            return;
        var jeloltSzoveg = BeillesztettSzoveggel(mezo, e.Text);
        e.Handled = !BeviteliPontossag.ErvenyesReszlegesBevitel(jeloltSzoveg, MezoosztalyMezobol(mezo));
    }

    /// <summary>
    /// Unicode text is preferred over plain text. A paste with no text format, or one that would
    /// make the content invalid, is cancelled entirely.
    /// </summary>
    private static void DecimalisMezo_Pasting(object? sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox mezo)
        {
            e.CancelCommand();
            return;
        }
        var formatum = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
            ? DataFormats.UnicodeText
            : e.DataObject.GetDataPresent(DataFormats.Text)
                ? DataFormats.Text
                : null;
        if (formatum is null)
        {
            e.CancelCommand();
            return;
        }
        var beillesztett = e.DataObject.GetData(formatum) as string;
        var jeloltSzoveg = BeillesztettSzoveggel(mezo, beillesztett);
        if (!BeviteliPontossag.ErvenyesReszlegesBevitel(jeloltSzoveg, MezoosztalyMezobol(mezo)))
            e.CancelCommand();
    }

    /// <summary>
    /// Replaces the selection with the new text. For "12,34" with selection start 3 and length 2,
    /// typing "5" gives "12,5". Start and length are clamped to the current text.
    /// </summary>
    private static string BeillesztettSzoveggel(TextBox mezo, string? beillesztett)
    {
        var alap = mezo.Text ?? "";
        var kezdet = Math.Max(0, Math.Min(mezo.SelectionStart, alap.Length));
        var hossz = Math.Max(0, Math.Min(mezo.SelectionLength, alap.Length - kezdet));
        return alap.Remove(kezdet, hossz).Insert(kezdet, beillesztett ?? "");
    }

    private static double LegszelesebbValasztekSzelessege(IReadOnlyList<string> valasztekok, double betumeret, Control racs)
    {
        if (valasztekok is null || valasztekok.Count == 0)
            return 0;
        var tipus = new Typeface(racs.FontFamily, racs.FontStyle, racs.FontWeight, racs.FontStretch);
        // A legszélesebb választék csak a tényleges tartalomból számítható. A cella a teljes
        // alkalmazásfelületet nem foglalhatja le, ezért nincs önkényes rögzített felső korlát;
        // a megjelenítési küszöböt a legszélesebb valódi érték és kis belső margó együtt adja.
        var legszelesebb = 0.0;
        foreach (var szoveg in valasztekok)
        {
            var formazott = new FormattedText(
                szoveg ?? "",
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                tipus,
                betumeret,
                Brushes.Transparent,
                VisualTreeHelper.GetDpi(racs).PixelsPerDip);
            legszelesebb = Math.Max(legszelesebb, formazott.WidthIncludingTrailingWhitespace);
        }
        // Rounded up to a whole pixel, plus room for the padding and drop-down arrow.
        return Math.Ceiling(legszelesebb) + 46;
    }

    /// <summary>
    /// Decimals are shown with group separators, no trailing zeros and up to 28 fraction digits in
    /// the display culture; 1234.50m keeps only the "5" after the separator.
    /// </summary>
    private static string KezdoSzoveg(SorSzerkesztoMezo mezo)
    {
        if (mezo.Tipus == SorSzerkesztoMezoTipus.Decimalis && mezo.KezdetiErtek is decimal ertek)
            return ertek.ToString("#,0.############################", PenzugyiErtekKezelo.KijelzesiKultura);
        return mezo.KezdetiErtek?.ToString() ?? "";
    }

    /// <summary>
    /// After whitespace normalization, parsing is tried first in the display culture, then in the
    /// invariant culture with commas turned into dots, so "12,5" still gives 12.5 in the second
    /// attempt.
    /// </summary>
    internal static bool TryParseDecimal(string? szoveg, out decimal ertek)
    {
        var normalizalt = (szoveg ?? "").Trim().Replace(" ", "").Replace('\u00A0', ' ').Replace(" ", "");
        return decimal.TryParse(normalizalt, NumberStyles.Number, PenzugyiErtekKezelo.KijelzesiKultura, out ertek)
            || decimal.TryParse(normalizalt.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out ertek);
    }

    /// <summary>
    /// Applies the same partial-input rule as a decimal TextBox without a Tag, using the TetelAr
    /// class.
    /// </summary>
    internal static bool LegfeljebbNegyTizedesjegyuBevitel(string? szoveg) =>
        BeviteliPontossag.ErvenyesReszlegesBevitel(szoveg, BeviteliMezoosztaly.TetelAr);
}
