/*
 * Runs a WPF editor for label templates. It loads templates and a sample product row through the
 * vezerlo controller, copies the selected template into form fields, and draws a zoomable preview
 * with a selection frame and resize handles. Mouse and keyboard edits go back to the controller.
 * Whenever the printer profile or label size changes, a background driver-area query starts; a key
 * string and a request counter throw away stale results, and the result drives preview placement,
 * print enabling and printing itself. The frissitesAlatt flag is raised while code writes to
 * controls, so their change handlers do not write those values back. Most handlers end in
 * FrissitElonezetet, which recomputes texts, buttons, zoom and selection.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LELTAR_WPF;

/// <summary>
/// A címkesablon-szerkesztő felhasználói felületet kezeli. A <see cref="CimkeSablonSzerkesztoVezerlo"/>
/// végzi a sablonműveleteket; ez a vezérlő pontos beállítás, választás és blokkolt mentés/nyomtatás
/// állapotát jeleníti meg.
/// </summary>
public partial class CimkeSablonSzerkesztoPanel
{
    /// <summary>
    /// FrissitAdatbazist replaces this dataset; every product lookup reads its "leltar" table, so a
    /// missing table means no products and no template bindings.
    /// </summary>
    private DataSet adatbazis;
    private readonly CimkeSablonSzerkesztoVezerlo vezerlo;
    /// <summary>
    /// When this is null, elonezetProfil stays null, so FrissitDriverTeruletet never starts a
    /// driver query.
    /// </summary>
    private readonly Func<CimkeNyomtatoProfil>? profilLekerdezes;
    private CimkeNyomtatoProfil? elonezetProfil;
    private readonly Func<CimkeNyomtatoProfil, CimkeMeret, Task<CimkeDriverTerulet>>? driverLekerdezes;
    /// <summary>
    /// Last driver area whose query matches the current key; null while a query is pending, after a
    /// failure, or when no query is possible. When driverLekerdezes is set, printing needs this to
    /// be non-null.
    /// </summary>
    private CimkeDriverTerulet? elonezetDriver;
    /// <summary>
    /// Identity of the last started driver query: printer name, both DPIs and label size in mm. An
    /// equal key skips a new query; setting it to null forces the next refresh to query again.
    /// </summary>
    private string? driverKulcs;
    /// <summary>
    /// Counter that rises on each new or cancelled query; an awaited result is only used if the
    /// counter still equals the value captured when the query started.
    /// </summary>
    private int driverKeres;
    private string? driverHiba;
    /// <summary>
    /// Blocks a second print while one is awaiting its driver query or printing.
    /// </summary>
    private bool nyomtatasAlatt;
    /// <summary>
    /// True while the current driver query runs; saving is disabled for that time.
    /// </summary>
    private bool driverFolyamatban;
    /// <summary>
    /// Last failure of a user operation; FrissitElonezetet appends it to the validation list.
    /// </summary>
    private string? muveletiHiba;
    /// <summary>
    /// The window whose LocationChanged and DpiChanged are subscribed while the size panel is open;
    /// kept so the same window can be unsubscribed later.
    /// </summary>
    private Window? meretPanelAblaka;
    /// <summary>
    /// Size being edited in the size panel; null means the add button adds a new size instead of
    /// replacing one.
    /// </summary>
    private CimkeMeret? modositandoCimkemeret;

    /// <summary>
    /// Screen scale from CimkeKepernyoMeret.Lekerdez; it is copied into every size card, so a
    /// change makes the card list be rebuilt.
    /// </summary>
    private Vector meretKepernyoArany = new Vector(1.0, 1.0);
    /// <summary>
    /// Base DPI of the on-screen preview; a raster with a 300 DPI class is drawn at 200/300 of its
    /// point size before zooming.
    /// </summary>
    private const double ElonezetiAlapDpi = 200.0;
    /// <summary>
    /// Integer preview zoom. A value of 0 means the label does not fit the viewport, and hit
    /// testing and selection drawing are skipped for anything below 1.
    /// </summary>
    private int aktualisZoom = 1;
    private DataRow? kivalasztottTermek;
    /// <summary>
    /// Last viewport size, kept so zoom buttons and the wheel can redo the layout without waiting
    /// for a SizeChanged event.
    /// </summary>
    private double utolsoViewportSzelesseg;
    private double utolsoViewportMagassag;
    /// <summary>
    /// Inverse of the resolution scale on cimkeHordozo, put on each handle so the handles keep the
    /// same on-screen size at any raster DPI.
    /// </summary>
    private System.Windows.Media.Transform fogantyuMeretKorrekcio = Transform.Identity;
    /// <summary>
    /// Raised while code writes to controls; change handlers return early while it is set. Nested
    /// writers save and restore it instead of clearing it.
    /// </summary>
    private bool frissitesAlatt;
    /// <summary>
    /// Whether the selected saved template is referenced by any product row; FrissitKotottseget
    /// sets it, and it decides whether overwriting is allowed.
    /// </summary>
    private bool kivalasztottSablonKotott;
    private string? kotesVizsgalatiHiba;
    /// <summary>
    /// Drag state: start point in canvas coordinates, the object's rectangle at that moment, and
    /// the handle being dragged (null means a move).
    /// </summary>
    private Point huzasKezdete;
    private CimkeTeglalap huzasKezdoTeglalap;
    private CimkeAtmeretezoFogantyu? huzottFogantyu;
    private bool huzasAktiv;
    private bool xMagnesAktiv;
    private bool yMagnesAktiv;
    /// <summary>
    /// Set when a press lands on the object that was already selected; if no drag happened before
    /// release, the release clears the selection.
    /// </summary>
    private bool kijeloltObjektumUjrakattintva;
    private bool huzasTortent;

    /// <summary>
    /// False when no template is selected.
    /// </summary>
    private bool SavosElrendezes => vezerlo.KivalasztottSablon?.Elrendezes == CimkeElrendezes.Savos;

    /// <summary>
    /// Default wiring: a controller with its store, renderer and printer handler, the profile read
    /// from saved printer settings, and the driver area computed on the thread pool so the UI
    /// thread is not blocked.
    /// </summary>
    public CimkeSablonSzerkesztoPanel(DataSet adatbazis) : this(
        adatbazis,
        new CimkeSablonSzerkesztoVezerlo(new CimkeSablonTarolo(), new AlapCimkeRaszterRenderelo(), new CimkeNyomtatoKezelo()),
        AktivCimkeNyomtatoProfil,
        static (profil, meret) => Task.Run(() => CimkeNyomtatoPlatform.LekerdezTerulet(profil, meret)))
    {
    }

    /// <summary>
    /// A nyomtató driverlekérdezése injektálható. A WPF-vezérlő csak a háttérszálon futó lekérdezés
    /// eredményét fogadja; módosult nyomtatóbeállítás miatti régi eredményt azonosító alapján eldobja.
    /// </summary>
    internal CimkeSablonSzerkesztoPanel(
        DataSet adatbazis,
        CimkeSablonSzerkesztoVezerlo vezerlo,
        Func<CimkeNyomtatoProfil>? profilLekerdezes = null,
        Func<CimkeNyomtatoProfil, CimkeMeret, Task<CimkeDriverTerulet>>? driverLekerdezes = null)
    {
        // Both dependencies must be present before any control is touched.
        this.adatbazis = adatbazis ?? throw new ArgumentNullException(nameof(adatbazis));
        this.vezerlo = vezerlo ?? throw new ArgumentNullException(nameof(vezerlo));
        // The controller asks this panel whether a template is bound to products; it is set before
        // BetoltFeluletet so the first load can already use it.
        this.vezerlo.SablonKotottLekerdezes = SablonKotott;
        this.profilLekerdezes = profilLekerdezes;
        this.driverLekerdezes = driverLekerdezes;
        // First read of the profile; it is read again on Loaded, when the panel is shown.
        elonezetProfil = profilLekerdezes?.Invoke();
        // Controls exist only after this call, so the ItemsSource setup and BetoltFeluletet must
        // come after it.
        InitializeComponent();

        // The combo boxes list every value of their enums; Tulajdonsag_Valtozott casts
        // SelectedItem straight back to those enum types.
        szovegAdatforrasComboBox.ItemsSource = Enum.GetValues<CimkeAdatforras>();
        fontWeightComboBox.ItemsSource = Enum.GetValues<CimkeFontVastagsag>();
        igazitasComboBox.ItemsSource = Enum.GetValues<CimkeIgazitas>();
        BetoltFeluletet();

        // Loaded may fire each time the panel is shown again; it subscribes to the printer
        // settings event, which Unloaded removes, and rechecks binding and window tracking.
        Loaded += (_, _) =>
        {
            FrissitKotottseget();
            CimkemeretAblakotFigyel();
            NyomtatoBeallitasTarolo.Valtozott += NyomtatoProfil_Valtozott;
            // A driverlekérdezés kizárólag a jelenlegi, üzenetpumpán alkalmazott profilból indul.
            elonezetProfil = this.profilLekerdezes?.Invoke();
            // Clearing the key forces a new driver query even if profile and size look unchanged.
            driverKulcs = null;
            FrissitElonezetet();
        };
        Unloaded += (_, _) =>
        {
            // Removing the handler on unload keeps the settings event from calling into a panel
            // that is no longer shown.
            NyomtatoBeallitasTarolo.Valtozott -= NyomtatoProfil_Valtozott;
            CimkemeretAblakFigyelestLeallit();
        };
    }

    /// <summary>
    /// A mentett nyomtatóprofil módosulását a panel a UI-szálra visszatérve olvassa be,
    /// majd újraindítja a driverlekérdezést.
    /// </summary>
    private void NyomtatoProfil_Valtozott()
    {
        // The settings event may be raised on any thread; the dispatcher check avoids posting work
        // to a dispatcher that is shutting down, and BeginInvoke moves the reread onto the UI
        // thread.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(() =>
        {
            // The panel may have been unloaded between posting and running.
            if (!IsLoaded) return;
            elonezetProfil = profilLekerdezes?.Invoke();
            driverKulcs = null;
            FrissitElonezetet();
        });
    }

    /// <summary>
    /// Test-only access to internal controls and to the layout step.
    /// </summary>
    internal Image CimkeKepTesztCelra => cimkeImage;
    internal ItemsControl ValidacioListaTesztCelra => validacioLista;
    internal TextBlock NemFerElTesztCelra => nemFerElTextBlock;

    internal void MeresEsElrendezesTesztCelra(double width, double height) => FrissitZoomot(width, height);

    /// <summary>
    /// Swaps the dataset and keeps the sample product by its sajat_vonalkod value. Example: the
    /// selected row has code "A1"; after the swap the first active row with "A1" is taken, or else
    /// the first active row, or null when no row is active, and the preview is then rendered
    /// without product data.
    /// </summary>
    internal void FrissitAdatbazist(DataSet ujAdatbazis)
    {
        // A deleted or detached row can't be read safely, so its code is not used and selection
        // falls back to the first active row.
        var kivalasztottKod = kivalasztottTermek is {RowState: not (DataRowState.Deleted or DataRowState.Detached)} &&
                              kivalasztottTermek.Table.Columns.Contains("sajat_vonalkod")
            ? Convert.ToString(kivalasztottTermek["sajat_vonalkod"], CultureInfo.InvariantCulture)
            : null;
        adatbazis = ujAdatbazis ?? throw new ArgumentNullException(nameof(ujAdatbazis));
        // Binding is checked again because product rows, and so template bindings, may differ in
        // the new dataset.
        FrissitKotottseget();
        var aktivTermekek = AktivTermekek().ToList();
        kivalasztottTermek = aktivTermekek.FirstOrDefault(sor =>
                string.Equals(Convert.ToString(sor["sajat_vonalkod"],
                    CultureInfo.InvariantCulture), kivalasztottKod, StringComparison.Ordinal))
            ?? aktivTermekek.FirstOrDefault();
        FrissitMintatermekGombot();
        vezerlo.FrissitElonezetet(kivalasztottTermek is null ? null : CimkeTermekAdatok.DataRowBol(kivalasztottTermek));
        // The picker grid is rebuilt only while it is shown; otherwise TermekValaszto_Click builds
        // it when it opens.
        if (termekValasztoPanel.Visibility == Visibility.Visible)
            BetoltTermekValasztot();
        FrissitElonezetet();
    }

    /// <summary>
    /// Builds the initial UI state under frissitesAlatt, so setting the combo and list selections
    /// does not call the selection handlers.
    /// </summary>
    private void BetoltFeluletet()
    {
        frissitesAlatt = true;
        try
        {
            // A load failure is only recorded; the UI goes on with whatever templates the
            // controller holds, and the message shows in the validation list.
            try { vezerlo.Betolt(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                      System.Text.Json.JsonException or InvalidOperationException or NotSupportedException)
            { muveletiHiba = "A címkesablonok nem tölthetők be: " + ex.Message; }
            mentettSablonComboBox.ItemsSource = vezerlo.Sablonok;
            mentettSablonComboBox.SelectedItem = vezerlo.KivalasztottSablon;
            var aktivTermekek = AktivTermekek().ToList();
            // The sample product is the active row whose code matches the one saved by
            // MentMintatermeket, else the first active row.
            kivalasztottTermek = aktivTermekek.FirstOrDefault(sor =>
                    string.Equals(Convert.ToString(sor["sajat_vonalkod"],
                        CultureInfo.InvariantCulture), vezerlo.MintatermekSajatVonalkod, StringComparison.Ordinal))
                ?? aktivTermekek.FirstOrDefault();
            FrissitMintatermekGombot();
            if (kivalasztottTermek is not null)
                vezerlo.FrissitElonezetet(CimkeTermekAdatok.DataRowBol(kivalasztottTermek));
            // With no template selected, a new setup label of the default size is created, so the
            // editor always has a template to show.
            if (vezerlo.KivalasztottSablon is null) vezerlo.UjBeallitoCimke(CimkeSablonSzerkesztoVezerlo.AlapMeret);
            FrissitSablonMezoket();
            FrissitElonezetet();
        }
        finally
        {
            frissitesAlatt = false;
        }
    }

    /// <summary>
    /// Lazily yields rows of "leltar" that are not deleted and are active: a missing aktiv column
    /// or a DBNull value counts as active.
    /// </summary>
    private IEnumerable<DataRow> AktivTermekek()
    {
        var tabla = adatbazis.Tables["leltar"];
        if (tabla is null) yield break;
        foreach (DataRow sor in tabla.Rows)
            if (sor.RowState != DataRowState.Deleted &&
                (!tabla.Columns.Contains("aktiv") || sor.IsNull("aktiv") || Convert.ToBoolean(sor["aktiv"],
                    CultureInfo.InvariantCulture)))
                yield return sor;
    }

    /// <summary>
    /// True when any live row's labels, as read by TermekCimkeKezelo.Betolt, refer to the given
    /// template ID; false when the table is missing. Exceptions reach the caller.
    /// </summary>
    private bool SablonKotott(Guid azonosito)
    {
        var tabla = adatbazis.Tables["leltar"];
        return tabla is not null && tabla.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState is not (DataRowState.Deleted or DataRowState.Detached))
            .Any(sor => TermekCimkeKezelo.Betolt(sor).Any(cimke => cimke.SablonAzonosito == azonosito));
    }

    /// <summary>
    /// Resets to "not bound", then checks only templates that are already saved. On a caught
    /// failure the message blocks overwriting (see the felulirasButton line in FrissitElonezetet)
    /// and replaces the target text.
    /// </summary>
    private void FrissitKotottseget()
    {
        kotesVizsgalatiHiba = null;
        kivalasztottSablonKotott = false;
        if (!vezerlo.KivalasztottSablonMentett) return;
        try { kivalasztottSablonKotott = SablonKotott(vezerlo.KivalasztottSablon!.Azonosito); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        { kotesVizsgalatiHiba = "A termékkötések nem ellenőrizhetők: " + ex.Message; }
    }

    /// <summary>
    /// Read-only view of the product table for the picker grid; CurrentRows leaves out deleted
    /// rows, and the active and name filters are applied right away.
    /// </summary>
    private DataView? KeszitCsakOlvashatoTermekNezetet()
    {
        var tabla = adatbazis.Tables["leltar"];
        if (tabla is null) return null;
        var nezet = new DataView(tabla) {
            AllowDelete = false,
            AllowEdit = false,
            AllowNew = false,
            RowStateFilter = DataViewRowState.CurrentRows,
        };
        FrissitTermekSzurest(nezet);
        return nezet;
    }

    /// <summary>
    /// Builds RowFilter from up to two conditions joined by AND. Example: search text " ab " with
    /// both columns present gives "IsNull([aktiv], True) = True AND Convert([nev], 'System.String')
    /// LIKE 'ab*'". With no conditions the filter is empty and every current row shows.
    /// </summary>
    private void FrissitTermekSzurest(DataView? nezet)
    {
        if (nezet is null) return;
        var feltetelek = new List<string>();
        if (nezet.Table.Columns.Contains("aktiv")) feltetelek.Add("IsNull([aktiv], True) = True");
        var keresendo = termekKeresoTextBox?.Text?.Trim() ?? "";
        if (keresendo.Length > 0 && nezet.Table.Columns.Contains("nev"))
            feltetelek.Add("Convert([nev], 'System.String') LIKE '" + DataViewLikeElotag(keresendo) + "*'");
        nezet.RowFilter = string.Join(" AND ", feltetelek);
    }

    /// <summary>
    /// Escapes text for a DataColumn expression LIKE literal: a quote is doubled, and brackets and
    /// wildcards are wrapped in brackets so they match literally. Example: "50%'s" becomes
    /// "50[%]''s".
    /// </summary>
    private static string DataViewLikeElotag(string ertek)
    {
        var kimenet = new StringBuilder();
        foreach (var karakter in ertek ?? "")
            switch (karakter)
            {
                case '\'': kimenet.Append("''"); break;
                case '[': kimenet.Append("[[]"); break;
                case ']': kimenet.Append("[]]"); break;
                case '*': kimenet.Append("[*]"); break;
                case '%': kimenet.Append("[%]"); break;
                default: kimenet.Append(karakter); break;
            }
        return kimenet.ToString();
    }

    /// <summary>
    /// A new view is built on each call; the current sample row is preselected by reference, and
    /// nothing is selected if that row is not in the filtered view.
    /// </summary>
    private void BetoltTermekValasztot()
    {
        var nezet = KeszitCsakOlvashatoTermekNezetet();
        termekValasztoDataGrid.ItemsSource = nezet;
        termekValasztoDataGrid.SelectedItem = nezet?.Cast<DataRowView>()
            .FirstOrDefault(x => x.Row == kivalasztottTermek);
    }

    private void FrissitMintatermekGombot() => termekValasztoButton.Content = "Mintatermék";

    /// <summary>
    /// Rechecks binding, rebuilds the size cards, and shows the size label, the size prefix and the
    /// editable name part of the selected template.
    /// </summary>
    private void FrissitSablonMezoket()
    {
        FrissitKotottseget();
        var sablon = vezerlo.KivalasztottSablon;
        FrissitCimkemeretListat();
        aktualisCimkemeretTextBlock.Text = sablon?.CimkeMeret is { } meret ? CimkemeretFelirat(meret) : "";
        if (sablon is null)
        {
            meretPrefixTextBlock.Text = "";
            nevreszTextBox.Text = "";
            return;
        }
        meretPrefixTextBlock.Text = MeretPrefix(sablon.CimkeMeret);
        // The name is written with the flag raised so Nevresz_Valtozott does not treat it as a
        // user rename; the previous value is restored for callers that already hold the flag.
        var focus = frissitesAlatt;
        frissitesAlatt = true;
        try { nevreszTextBox.Text = CimkeSablonNevKezelo.Nevresz(sablon.Nev); }
        finally { frissitesAlatt = focus; }
    }

    /// <summary>
    /// G29 on a decimal drops trailing zeros, so 50.0 × 30.50 mm shows as "50×30.5 mm" in the
    /// current culture.
    /// </summary>
    private static string CimkemeretFelirat(CimkeMeret meret) => $"{meret.SzelessegMm:G29}×{meret.MagassagMm:G29} mm";

    /// <summary>
    /// Turns the controller's available sizes into cards tied to the current screen scale, then
    /// selects the card of the selected template's size.
    /// </summary>
    private void FrissitCimkemeretListat()
    {
        var elemek = vezerlo.ElerhetoMeretek.Select(meret => new CimkemeretElem(meret, meretKepernyoArany)).ToArray();
        var aktualis = vezerlo.KivalasztottSablon?.CimkeMeret;
        var focus = frissitesAlatt;
        frissitesAlatt = true;
        try
        {
            // Cards are records, so SequenceEqual compares them by value; ItemsSource is replaced
            // only when a size or the scale changed, which keeps the existing containers and
            // keyboard focus.
            if (cimkemeretLista.ItemsSource is not CimkemeretElem[] regiElemek ||
                !new ReadOnlySpan<CimkemeretElem>(regiElemek).SequenceEqual(new ReadOnlySpan<CimkemeretElem>(elemek)))
                cimkemeretLista.ItemsSource = elemek;
            // Matches on both mm values; with no template selected the comparisons with null fail
            // and no card is selected.
            cimkemeretLista.SelectedItem = cimkemeretLista.Items.Cast<CimkemeretElem>().FirstOrDefault(elem =>
                elem.Meret.SzelessegMm == aktualis?.SzelessegMm && elem.Meret.MagassagMm == aktualis?.MagassagMm);
        }
        finally { frissitesAlatt = focus; }
    }

    /// <summary>
    /// The button toggles the size panel; opening it closes the template panel first.
    /// </summary>
    private void CimkemeretPanel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (cimkemeretPanel.Visibility == Visibility.Visible) { BezarCimkemeretPanelt(); return; }
        // Egyszerre egy panel legyen nyitva.
        if (sablonPanel.Visibility == Visibility.Visible) BezarSablonPanelt();
        cimkemeretPanel.Visibility = Visibility.Visible;
        // Tracking starts only after the panel is visible, because CimkemeretAblakotFigyel does
        // nothing while it is collapsed.
        CimkemeretAblakotFigyel();
        cimkemeretLista.Focus();
    }

    /// <summary>
    /// Closing also drops a half-done edit and the window subscriptions, and returns focus to the
    /// button that opened the panel.
    /// </summary>
    private void BezarCimkemeretPanelt()
    {
        cimkemeretPanel.Visibility = Visibility.Collapsed;
        UritCimkemeretBevitelt();
        CimkemeretAblakFigyelestLeallit();
        cimkemeretPanelGomb.Focus();
    }

    private void CimkemeretPanel_Billentyu(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        BezarCimkemeretPanelt();
    }

    // A méretkártyák a képernyő aktuális arányát követik, amíg a panel nyitva van.
    private void CimkemeretAblakotFigyel()
    {
        // Unsubscribing first keeps a window from getting the handler twice when this is called
        // again, as on Loaded and on opening.
        CimkemeretAblakFigyelestLeallit();
        if (cimkemeretPanel.Visibility != Visibility.Visible || Window.GetWindow(this) is not { } ablak) return;
        meretPanelAblaka = ablak;
        ablak.LocationChanged += CimkemeretKepernyoValtozott;
        ablak.DpiChanged += CimkemeretKepernyoValtozott;
        // One immediate call picks up the current screen scale without waiting for a move or DPI
        // change.
        CimkemeretKepernyoValtozott(this, EventArgs.Empty);
    }

    private void CimkemeretAblakFigyelestLeallit()
    {
        if (meretPanelAblaka is null) return;
        meretPanelAblaka.LocationChanged -= CimkemeretKepernyoValtozott;
        meretPanelAblaka.DpiChanged -= CimkemeretKepernyoValtozott;
        meretPanelAblaka = null;
    }

    /// <summary>
    /// Vector equality compares both components, so the cards are rebuilt only when the scale
    /// changes.
    /// </summary>
    private void CimkemeretKepernyoValtozott(object? sender, EventArgs e)
    {
        var arany = CimkeKepernyoMeret.Lekerdez(this);
        if (arany == meretKepernyoArany) return;
        meretKepernyoArany = arany;
        FrissitCimkemeretListat();
    }

    /// <summary>
    /// Finds the size card under the event source; null when the event came from empty list area.
    /// </summary>
    private CimkemeretElem? CimkemeretKartyaElem(RoutedEventArgs e) =>
        e.OriginalSource is DependencyObject forras &&
        ItemsControl.ContainerFromElement(cimkemeretLista, forras) is ListBoxItem { DataContext: CimkemeretElem elem }
            ? elem
            : null;

    /// <summary>
    /// A right press on a card is marked handled so it goes no further along the route; presses on
    /// empty list area pass on.
    /// </summary>
    private void CimkemeretLista_JobbGombLenyomva(object sender, MouseButtonEventArgs e)
    {
        if (CimkemeretKartyaElem(e) is not null) e.Handled = true;
    }

    /// <summary>
    /// CursorLeft is negative when the menu is opened from the keyboard, so the selected card is
    /// used then. Setting Handled cancels the menu when there is no card, and the DataContext
    /// becomes the menu items' sender data.
    /// </summary>
    private void CimkemeretMenu_Nyilik(object sender, ContextMenuEventArgs e)
    {
        // Billentyűzetről nyitott menü a kijelölt kártyára vonatkozik.
        var elem = CimkemeretKartyaElem(e) ??
                   (e.CursorLeft < 0 ? cimkemeretLista.SelectedItem as CimkemeretElem : null);
        e.Handled = elem is null;
        cimkemeretLista.ContextMenu.DataContext = elem;
    }

    /// <summary>
    /// Starts editing: the current size fills both boxes in the current culture, matching the
    /// culture CimkemeretHozzaadas_Click parses with, and the add button becomes "save changes".
    /// </summary>
    private void CimkemeretModositas_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: CimkemeretElem elem }) return;
        modositandoCimkemeret = elem.Meret;
        cimkemeretSzelesseg.Text = elem.Meret.SzelessegMm.ToString("G29", CultureInfo.CurrentCulture);
        cimkemeretMagassag.Text = elem.Meret.MagassagMm.ToString("G29", CultureInfo.CurrentCulture);
        cimkemeretHozzaadasGomb.Content = "Módosítás mentése";
        cimkemeretModositasMegseGomb.Visibility = Visibility.Visible;
        MutatCimkemeretHibat(null);
        Keyboard.Focus(cimkemeretSzelesseg);
        cimkemeretSzelesseg.SelectAll();
    }

    private void CimkemeretModositasMegse_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        UritCimkemeretBevitelt();
        cimkemeretLista.Focus();
    }

    /// <summary>
    /// Deleting a size is passed to the controller as replacing the old size with null.
    /// </summary>
    private void CimkemeretTorles_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: CimkemeretElem elem })
            MentCimkemeretet(elem.Meret, null);
    }

    /// <summary>
    /// Accepts only surrounding spaces and a decimal point in the current culture; signs and group
    /// separators fail to parse, and zero is rejected. Example: "62,5" in a comma-decimal culture
    /// becomes 62.5 mm. A size under edit is replaced, otherwise the new size is added.
    /// </summary>
    private void CimkemeretHozzaadas_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        const NumberStyles stilus = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                    NumberStyles.AllowDecimalPoint;
        if (!decimal.TryParse(cimkemeretSzelesseg.Text, stilus, CultureInfo.CurrentCulture, out var szelesseg) ||
            !decimal.TryParse(cimkemeretMagassag.Text, stilus, CultureInfo.CurrentCulture, out var magassag) ||
            szelesseg <= 0 || magassag <= 0)
        {
            MutatCimkemeretHibat("Add meg a szélességet és a magasságot milliméterben.");
            return;
        }
        MentCimkemeretet(modositandoCimkemeret, new CimkeMeret { SzelessegMm = szelesseg, MagassagMm = magassag });
    }

    /// <summary>
    /// Callers pass (null, new) to add, (old, new) to change and (old, null) to delete. On a caught
    /// failure the message is shown and the inputs stay for correction; an OverflowException gets
    /// its own size message.
    /// </summary>
    private void MentCimkemeretet(CimkeMeret? regi, CimkeMeret? uj)
    {
        try
        {
            vezerlo.ModositCimkemeretListat(regi, uj);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                          or ArgumentException or OverflowException)
        {
            MutatCimkemeretHibat(ex is OverflowException ? "A címkeméret túl nagy." : ex.Message);
            return;
        }
        // On success the cards are rebuilt from the controller's list and the edit state is
        // cleared.
        FrissitCimkemeretListat();
        UritCimkemeretBevitelt();
        cimkemeretLista.Focus();
    }

    /// <summary>
    /// Leaves edit mode: forgets the edited size, restores the add caption, hides cancel, and
    /// clears both boxes and the error.
    /// </summary>
    private void UritCimkemeretBevitelt()
    {
        modositandoCimkemeret = null;
        cimkemeretHozzaadasGomb.Content = "Hozzáadás";
        cimkemeretModositasMegseGomb.Visibility = Visibility.Collapsed;
        cimkemeretSzelesseg.Clear();
        cimkemeretMagassag.Clear();
        MutatCimkemeretHibat(null);
    }

    /// <summary>
    /// FrissitCimkemeretListat sets SelectedItem itself under frissitesAlatt, so only user picks
    /// reach the controller.
    /// </summary>
    private void Meret_Valtozott(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (frissitesAlatt || cimkemeretLista.SelectedItem is not CimkemeretElem elem ||
            vezerlo.KivalasztottSablon is null) return;
        vezerlo.ValtCimkeMeretet(elem.Meret);
        MutatCimkemeretHibat(null);
        FrissitSablonMezoket();
        FrissitElonezetet();
    }

    /// <summary>
    /// A null message hides the error line; any other text shows it.
    /// </summary>
    private void MutatCimkemeretHibat(string? uzenet)
    {
        cimkemeretHiba.Text = uzenet ?? "";
        cimkemeretHiba.Visibility = uzenet is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Opening the template panel closes the size panel, the same rule as CimkemeretPanel_Click.
    /// </summary>
    private void SablonPanel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sablonPanel.Visibility == Visibility.Visible) { BezarSablonPanelt(); return; }
        // Egyszerre egy panel legyen nyitva.
        if (cimkemeretPanel.Visibility == Visibility.Visible) BezarCimkemeretPanelt();
        sablonPanel.Visibility = Visibility.Visible;
        mentettSablonComboBox.Focus();
    }

    private void SablonPanel_Billentyu(object sender, KeyEventArgs e)
    {
        // While the combo's dropdown is open, Escape is left to close the dropdown first.
        if (e.Key != Key.Escape || mentettSablonComboBox.IsDropDownOpen) return;
        e.Handled = true;
        BezarSablonPanelt();
    }

    private void BezarSablonPanelt()
    {
        sablonPanel.Visibility = Visibility.Collapsed;
        sablonPanelGomb.Focus();
    }

    /// <summary>
    /// Starts the driver-area query for the current profile and size. It runs on every preview
    /// refresh, but the key makes repeated calls with unchanged inputs return at once. Without a
    /// query, profile or size, the counter is raised so any running query's result is dropped, and
    /// all driver state is cleared.
    /// </summary>
    private async void FrissitDriverTeruletet()
    {
        var meret = vezerlo.KivalasztottSablon?.CimkeMeret;
        var profil = elonezetProfil;
        if (driverLekerdezes is null || profil is null || meret is null)
        {
            ++driverKeres;
            driverKulcs = null;
            elonezetDriver = null;
            driverHiba = null;
            driverFolyamatban = false;
            return;
        }
        // Example key: a printer named "P" at 300×300 DPI with a 50 × 30 mm label gives
        // "P|300|300|50|30".
        var kulcs = $"{profil.WindowsNyomtatoNev}|{profil.TenylegesDpiX}|{profil.TenylegesDpiY}|" +
                    $"{meret.SzelessegMm}|{meret.MagassagMm}";
        // Same key: the earlier query, finished or still running, stands. This also stops the
        // FrissitElonezetet call at the end of this method from starting the same query again.
        if (driverKulcs == kulcs) return;
        driverKulcs = kulcs;
        elonezetDriver = null;
        driverHiba = null;
        driverFolyamatban = true;
        // Each new query takes a fresh number; any older query still awaiting now fails the checks
        // below.
        var keres = ++driverKeres;
        try
        {
            // Régi lekérdezés eredménye nem írhatja felül az újabbat.
            var terulet = await driverLekerdezes(profil, meret);
            // A newer query or a clear happened during the await; this result is dropped.
            if (keres != driverKeres) return;

            // The controller gets the area first so its render uses it; then the panel keeps it
            // for placement and print enabling.
            vezerlo.FrissitNyomtatoTeruletet(profil, terulet);
            elonezetDriver = terulet;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or
                                   System.ComponentModel.Win32Exception or NotSupportedException)
        {
            if (keres != driverKeres) return;
            driverHiba = "A nyomtatóterület nem számítható: " + ex.Message;
        }
        finally
        {
            // Only the current query clears the busy flag; a superseded one must not, because the
            // newer query is still running.
            if (keres == driverKeres) driverFolyamatban = false;
        }
        // Refreshes again so the new area or error shows; stale results return earlier and skip
        // this.
        FrissitElonezetet();
    }

    /// <summary>
    /// Central refresh: radio states, driver query, status texts, preview image, validation list,
    /// button states, zoom layout and selection.
    /// </summary>
    private void FrissitElonezetet()
    {
        // Defaults to 200 when no template is selected; a DPI other than 200, 300 or 600 leaves
        // all three buttons unchecked.
        var referenciaDpi = vezerlo.KivalasztottSablon?.ReferenciaRaszterOsztalyDpi ?? 200;
        referencia200DpiGomb.IsChecked = referenciaDpi == 200;
        referencia300DpiGomb.IsChecked = referenciaDpi == 300;
        referencia600DpiGomb.IsChecked = referenciaDpi == 600;
        szabadElrendezesGomb.IsChecked = !SavosElrendezes;
        savosElrendezesGomb.IsChecked = SavosElrendezes;
        // Runs synchronously up to its await, so a newly started query has already set
        // elonezetDriver to null before the checks below.
        FrissitDriverTeruletet();
        // Gives a known area to the controller again before the render result is read.
        if (elonezetDriver is { } elonezetDriverTerulet)
            vezerlo.FrissitNyomtatoTeruletet(elonezetProfil, elonezetDriverTerulet);
        var raszter = vezerlo.KivalasztottSablon?.KanonikusRaszter;
        var eredmeny = vezerlo.AktualisRenderEredmeny;
        pixelMeretTextBlock.Text = raszter is null ? ""
            : $"Sablonraszter ({raszter.RaszterOsztalyDpi} DPI): {raszter.TeljesSzelessegPont} × {raszter.TeljesMagassagPont} pont; " +
              (eredmeny is null ? "képraszter: nincs kép" : $"képraszter: {eredmeny.Kep.Width} × {eredmeny.Kep.Height} px");
        // An axis shows "mért" only when a driver area exists and the profile has a measured
        // margin for that axis; otherwise "névleges".
        elhelyezesTextBlock.Text = raszter is null ? ""
            : $"Hely (X/Y): {(elonezetDriver is not null && elonezetProfil?.BalUresHelyMm is not null ? "mért" : "névleges")} / " +
              $"{(elonezetDriver is not null && elonezetProfil?.FelsoUresHelyMm is not null ? "mért" : "névleges")}";
        var meret = vezerlo.KivalasztottSablon?.CimkeMeret;
        // The driver area is given in printer points and shown in mm as points × 25.4 / DPI.
        // Example: 600 × 360 points at 300 DPI shows as 50.8 × 30.48 mm.
        driverMeretTextBlock.Text = meret is null
            ? ""
            : $"Címkeméret: {meret.SzelessegMm} × {meret.MagassagMm} mm; " +
              (elonezetDriver is { PapirSzelessegMm: > 0 }
                  ? $"hordozó: {elonezetDriver.PapirSzelessegMm:0.##} × {elonezetDriver.PapirMagassagMm:0.##} mm; " +
                    $"driverterület: {elonezetDriver.Width} × {elonezetDriver.Height} printerpont " +
                    $"({(decimal)elonezetDriver.Width * 25.4m / elonezetDriver.DpiX:0.##} × {(decimal)elonezetDriver.Height * 25.4m / elonezetDriver.DpiY:0.##} mm, behúzás előtt)"
                  : "hordozó / driverterület: nincs driveradat");
        cimkeImage.Source = eredmeny?.Kep.BitmapSource;
        kotetlenJelolesImage.Source = eredmeny is null ? null : CimkeKotetlenMezoJeloles.Keszit(vezerlo.AktualisRenderTerv);
        // Joins the controller's validation errors with the driver error and the last operation
        // error; blank messages are left out.
        validacioLista.ItemsSource = vezerlo.ValidaciosHibak
            .Concat(string.IsNullOrWhiteSpace(driverHiba) ? [] : [driverHiba])
            .Concat(string.IsNullOrWhiteSpace(muveletiHiba) ? [] : [muveletiHiba])
            .ToList();
        // Printing needs no print in progress, a printable template, and, when a driver query is
        // used, a finished area for the current key.
        nyomtatasButton.IsEnabled = !nyomtatasAlatt && vezerlo.Nyomtathato &&
            (driverLekerdezes is null || elonezetDriver is not null);
        // Saving is off while a driver query runs and when the template has no objects; with no
        // template the null comparison makes this false.
        mentesButton.IsEnabled = !driverFolyamatban && vezerlo.KivalasztottSablon?.Objektumok.Count > 0;
        // Overwriting also needs a successful binding check and the controller's consent for the
        // current binding state.
        felulirasButton.IsEnabled = mentesButton.IsEnabled && kotesVizsgalatiHiba is null && vezerlo.Felulirhato(kivalasztottSablonKotott);
        // Shows the binding error if any; otherwise the overwrite target with a note for bound
        // templates, or a notice that the template is new.
        felulirasCelTextBlock.Text = kotesVizsgalatiHiba ??
                  (vezerlo.KivalasztottSablonMentett
                      ? "Felülírás célja: " + vezerlo.FelulirasiCel +
                        (kivalasztottSablonKotott
                            ? (vezerlo.Felulirhato(true) ? " — termékhez kötött; csak elrendezés és betűformázás írható felül."
                                : " — termékhez kötött; a tartalom változását mentsd újként.")
                            : "")
                      : "Új, még nem mentett sablon.");
        // Layout uses the viewport's current size, since the render result or driver area may have
        // changed.
        FrissitZoomot(cimkeViewport.ActualWidth, cimkeViewport.ActualHeight);
        FrissitKijelolest();
    }

    /// <summary>
    /// Lays out the preview for a viewport size: picks the integer zoom, sizes the image, the label
    /// outline and the safe area, and redraws guides and selection.
    /// </summary>
    private void FrissitZoomot(double viewportWidth, double viewportHeight)
    {
        utolsoViewportSzelesseg = viewportWidth;
        utolsoViewportMagassag = viewportHeight;
        var eredmeny = vezerlo.AktualisRenderEredmeny;
        // With no render result there is nothing to draw: zoom goes back to 1 and the preview and
        // the "does not fit" note are hidden.
        if (eredmeny is null)
        {
            aktualisZoom = 1;
            zoomCsokkentesButton.IsEnabled = false;
            zoomNovelesButton.IsEnabled = false;
            cimkeHordozo.Visibility = Visibility.Collapsed;
            nemFerElTextBlock.Visibility = Visibility.Collapsed;
            return;
        }
        var raszter = vezerlo.KivalasztottSablon!.KanonikusRaszter;
        // Without driver data the label outline is the full raster and the image sits on the
        // nominal safe rectangle.
        var tartalomMeret = new Size(raszter.TeljesSzelessegPont, raszter.TeljesMagassagPont);
        var biztonsagos = new Rect(raszter.BiztonsagosTeglalap.X, raszter.BiztonsagosTeglalap.Y,
            raszter.BiztonsagosTeglalap.Width, raszter.BiztonsagosTeglalap.Height);
        // Ismert nyomtatóterületnél az előnézet a nyomtatás szerinti elhelyezést és kontúrt mutatja.
        if (elonezetDriver is not null)
        {
            // With a driver area, the image rectangle and outline come from print placement: a
            // template derived at the profile's raster DPI gives the size. If placement fails, the
            // nominal layout stays and the placement text says so.
            try
            {
                var olvashatoTerv = CimkeSablonSzarmaztato.Szarmaztat(
                    vezerlo.KivalasztottSablon!, elonezetProfil!.RaszterOsztalyDpi);
                var szerelt = CimkeElonezetElhelyezes.NyomtatasSzerint(
                    raszter, elonezetProfil!, elonezetDriver, olvashatoTerv.Szelesseg, olvashatoTerv.Magassag);
                biztonsagos = szerelt;
                tartalomMeret = CimkeElonezetElhelyezes.KonturMeret(raszter, elonezetProfil!, elonezetDriver, szerelt);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                elhelyezesTextBlock.Text = "A címke nem fér a kalibrált nyomtatható területre.";
            }
        }
        // The viewport is divided by the resolution scale so zoom is computed in raster points.
        // Example: a 300 DPI raster gives scale 200/300, so an 800-unit-wide viewport allows 1200
        // points.
        var felbontasSkalaja = ElonezetiAlapDpi / raszter.RaszterOsztalyDpi;
        // The checked context makes the int conversion of an out-of-range content size throw
        // OverflowException instead of wrapping.
        var allapot = checked(CimkeZoomKezelo.Kiszamit(
            viewportWidth / felbontasSkalaja, viewportHeight / felbontasSkalaja,
            (int)Math.Ceiling(tartalomMeret.Width), (int)Math.Ceiling(tartalomMeret.Height), aktualisZoom,
            0d, 0d, 0d));
        var focus = frissitesAlatt;
        frissitesAlatt = true;
        try
        {
            // If the label does not fit, zoom 0 turns off zooming, hit testing and selection, and
            // the "does not fit" note is shown.
            if (!allapot.Elfer)
            {
                aktualisZoom = 0;
                zoomCsokkentesButton.IsEnabled = false;
                zoomNovelesButton.IsEnabled = false;
                cimkeHordozo.Visibility = Visibility.Collapsed;
                nemFerElTextBlock.Visibility = eredmeny is null ? Visibility.Collapsed : Visibility.Visible;
                return;
            }
            aktualisZoom = allapot.AktualisZoom;
            // The transform is replaced only when the scale changes, together with the handle
            // correction. At a 200 DPI raster the scale is 1, which the default identity transform
            // already has.
            if (cimkeHordozo.LayoutTransform.Value.M11 != felbontasSkalaja)
            {
                cimkeHordozo.LayoutTransform = new ScaleTransform(felbontasSkalaja, felbontasSkalaja);
                fogantyuMeretKorrekcio = new ScaleTransform(1 / felbontasSkalaja, 1 / felbontasSkalaja);
            }
            zoomCsokkentesButton.IsEnabled = aktualisZoom > 1;
            zoomNovelesButton.IsEnabled = aktualisZoom < allapot.MaximalisZoom;
            // The image, the outline and the safe area are all scaled by the integer zoom, so one
            // raster point covers aktualisZoom canvas units.
            cimkeImage.Width = eredmeny.Kep.Width * aktualisZoom;
            cimkeImage.Height = eredmeny.Kep.Height * aktualisZoom;
            cimkeHordozo.Width = tartalomMeret.Width * aktualisZoom;
            cimkeHordozo.Height = tartalomMeret.Height * aktualisZoom;
            // A 2 mm corner radius, turned into raster points at the raster's DPI and then zoomed.
            var cimkeSarokSugara = CimkeRaszterSzabalyok.Pont(2m, raszter.RaszterOsztalyDpi) * aktualisZoom;
            teljesCimkeHatter.CornerRadius = new CornerRadius(cimkeSarokSugara);
            raszterHordozo.Width = cimkeImage.Width;
            raszterHordozo.Height = cimkeImage.Height;
            // Stretches the rendered image onto the placed rectangle. Example: a 400 px wide image
            // on a 380-point rectangle is scaled 0.95 horizontally.
            raszterHordozo.LayoutTransform =
                new ScaleTransform(biztonsagos.Width / eredmeny.Kep.Width, biztonsagos.Height / eredmeny.Kep.Height);
            biztonsagosTeruletHordozo.Width = biztonsagos.Width * aktualisZoom;
            biztonsagosTeruletHordozo.Height = biztonsagos.Height * aktualisZoom;
            biztonsagosTeruletHordozo.Margin = new Thickness(biztonsagos.X * aktualisZoom,
                biztonsagos.Y * aktualisZoom, 0, 0);
            // The selection canvas matches the image size, and the guides read that size, so they
            // are redrawn after it is set.
            kijelolesCanvas.Width = cimkeImage.Width;
            kijelolesCanvas.Height = cimkeImage.Height;
            FrissitSegedvonalakat();
            cimkeHordozo.Visibility = Visibility.Visible;
            nemFerElTextBlock.Visibility = Visibility.Collapsed;
            FrissitKijelolest();
        }
        finally
        {
            frissitesAlatt = focus;
        }
    }

    /// <summary>
    /// A user pick in the saved-template combo selects that template in the controller; fields are
    /// filled under the flag so their own handlers stay quiet.
    /// </summary>
    private void MentettSablon_Valtozott(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!frissitesAlatt && mentettSablonComboBox.SelectedItem is CimkeSablon sablon)
        {
            vezerlo.KivalasztSablont(sablon.Azonosito);
            frissitesAlatt = true;
            FrissitSablonMezoket();
            frissitesAlatt = false;
            FrissitElonezetet();
        }
    }

    /// <summary>
    /// Creates a new setup label and selects it in the combo.
    /// </summary>
    private void UjSablon_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Az új sablon a jelenlegi címkeméretet örökli.
        var meret = vezerlo.KivalasztottSablon?.CimkeMeret ?? CimkeSablonSzerkesztoVezerlo.AlapMeret;
        var sablon = vezerlo.UjBeallitoCimke(meret);
        // ItemsSource is cleared first because assigning the same collection again would not make
        // the combo rebuild its items.
        mentettSablonComboBox.ItemsSource = null;
        mentettSablonComboBox.ItemsSource = vezerlo.Sablonok;
        mentettSablonComboBox.SelectedItem = sablon;
        FrissitSablonMezoket();
        FrissitElonezetet();
    }

    private void SzovegHozzaadas_Click(object sender, System.Windows.RoutedEventArgs e) =>
        ObjektumMuvelet(() => vezerlo.HozzaadSzoveget());

    private void VonalkodHozzaadas_Click(object sender, System.Windows.RoutedEventArgs e) =>
        ObjektumMuvelet(() => vezerlo.HozzaadVonalkodot());

    private void ArBlokkHozzaadas_Click(object sender, System.Windows.RoutedEventArgs e) =>
        ObjektumMuvelet(() => vezerlo.HozzaadArBlokkot());

    /// <summary>
    /// Deleting returns null only to fit the shared Func signature.
    /// </summary>
    private void ObjektumTorles_Click(object sender, System.Windows.RoutedEventArgs e) =>
        ObjektumMuvelet(() => { vezerlo.EltavolitKivalasztottObjektumot(); return null; });

    /// <summary>
    /// Clears the previous error, runs the object action, records an InvalidOperationException or
    /// ArgumentException as the message, and always refreshes.
    /// </summary>
    private void ObjektumMuvelet(Func<CimkeObjektum?> muvelet)
    {
        try
        {
            muveletiHiba = null;
            muvelet();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            muveletiHiba = ex.Message;
        }
        FrissitElonezetet();
    }

    /// <summary>
    /// Shared handler for the property controls: inside the controller's update callback, every
    /// field shown for the selected object type is written back. A parse error aborts the update
    /// and is shown as an operation error.
    /// </summary>
    private void Tulajdonsag_Valtozott(object sender, System.Windows.RoutedEventArgs e)
    {
        if (frissitesAlatt || vezerlo.KivalasztottObjektum is null) return;
        try
        {
            vezerlo.FrissitKivalasztottObjektumot(objektum =>
            {
                if (objektum is CimkeSzovegObjektum szoveg)
                {
                    TipografiatFrissit(szoveg);
                    szoveg.Adatforras = (CimkeAdatforras)szovegAdatforrasComboBox.SelectedItem;
                    szoveg.StatikusSzoveg = statikusSzovegTextBox.Text ?? "";
                }
                else if (objektum is CimkeArBlokkObjektum arBlokk)
                {
                    TipografiatFrissit(arBlokk);
                }
                else if (!SavosElrendezes && objektum is CimkeVonalkodObjektum vonalkod)
                {
                    // Module width must be an integer of at least 1; in the Savos layout this
                    // branch is skipped and the box is read-only.
                    if (!int.TryParse(pxPerModuleTextBox.Text, out var pxPerModule) || pxPerModule < 1)
                        throw new ArgumentException("A modulszélesség pozitív egész szám legyen.");
                    vonalkod.PxPerModule = pxPerModule;
                }
                // In the Savos layout the alignment goes to SavosIgazitas, and Kozep is stored as
                // null, so picking Kozep clears the object's own setting.
                if (SavosElrendezes && igazitasComboBox.SelectedItem is CimkeIgazitas datumIgazitas)
                    objektum.SavosIgazitas = datumIgazitas == CimkeIgazitas.Kozep ? null : datumIgazitas;
            });
            muveletiHiba = null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException)
        {
            muveletiHiba = ex.Message;
        }
        FrissitElonezetet();
    }

    /// <summary>
    /// A betűtípusneveket csak kérésre, háttérszálon állítjuk elő.
    /// </summary>
    private async void BetutipusValaszto_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (vezerlo.KivalasztottObjektum is not (CimkeSzovegObjektum or CimkeArBlokkObjektum)) return;
        var objektum = vezerlo.KivalasztottObjektum;
        termekValasztoPanel.Visibility = Visibility.Collapsed;
        tulajdonsagPanel.Visibility = Visibility.Collapsed;
        betutipusValasztoPanel.Visibility = Visibility.Visible;
        if (betutipusLista.ItemsSource is null)
        {
            betutipusAllapotTextBlock.Text = "Betűtípusok ellenőrzése…";
            betutipusAllapotTextBlock.Visibility = Visibility.Visible;
            try
            {
                var nevek = await CimkeBetutipusKeszlet.ElokeszitAsync();
                betutipusLista.ItemsSource = nevek.Select(n => new FontFamily(n)).ToList();
                // The "no usable font" text is set in advance but shown only when the list is
                // empty.
                betutipusAllapotTextBlock.Text = "Nincs használható betűtípus.";
                betutipusAllapotTextBlock.Visibility = nevek.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                betutipusAllapotTextBlock.Text = "A betűtípusok ellenőrzése sikertelen: " + ex.Message;
                return;
            }
        }
        // During the await the user may have closed the picker or picked another object; then no
        // selection or focus is changed.
        if (betutipusValasztoPanel.Visibility != Visibility.Visible ||
            !ReferenceEquals(objektum, vezerlo.KivalasztottObjektum))
            return;
        // The current font is selected under the flag so Betutipus_Valtozott does not write it
        // back as a change.
        var focus = frissitesAlatt;
        frissitesAlatt = true;
        try
        {
            // Matches the font name shown on the button, ignoring case; no match leaves the list
            // without a selection.
            betutipusLista.SelectedItem = betutipusLista.Items.Cast<FontFamily>()
                .FirstOrDefault(f => string.Equals(f.Source, fontFamilyButton.Content as string,
                    StringComparison.OrdinalIgnoreCase));
        }
        finally { frissitesAlatt = focus; }
        betutipusLista.Focus();
        if (betutipusLista.SelectedItem is not null)
        {
            // ScrollIntoView and UpdateLayout make the selected item's container exist, so focus
            // goes to that item and not just to the list.
            betutipusLista.ScrollIntoView(betutipusLista.SelectedItem);
            betutipusLista.UpdateLayout();
            (betutipusLista.ItemContainerGenerator.ContainerFromItem(betutipusLista.SelectedItem) as ListBoxItem)?.Focus();
        }
    }

    /// <summary>
    /// A user pick writes the family name to a text or price-block object, updates the button
    /// caption that TipografiatFrissit later reads, and refreshes.
    /// </summary>
    private void Betutipus_Valtozott(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (frissitesAlatt ||
            betutipusLista.SelectedItem is not FontFamily kivalasztottFont ||
            vezerlo.KivalasztottObjektum is not (CimkeSzovegObjektum or CimkeArBlokkObjektum)) return;
        vezerlo.FrissitKivalasztottObjektumot(objektum =>
        {
            switch (objektum)
            {
                case CimkeSzovegObjektum szoveg:
                    szoveg.FontFamily = kivalasztottFont.Source;
                    break;
                case CimkeArBlokkObjektum arBlokk:
                    arBlokk.FontFamily = kivalasztottFont.Source;
                    break;
            }
        });
        fontFamilyButton.Content = kivalasztottFont.Source;
        FrissitElonezetet();
    }

    private void Betutipus_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Csak listaelemen végzett dupla kattintás zárja be a választót.
        if (e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(betutipusLista, source) is not ListBoxItem) return;
        BezarBetutipusValasztot();
    }

    private void Betutipus_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape / Enter: a választó elfogadása és visszatérés.
        if (e.Key is not (Key.Escape or Key.Enter)) return;
        BezarBetutipusValasztot();
        e.Handled = true;
    }

    private void BetutipusVissza_Click(object sender, System.Windows.RoutedEventArgs e) => BezarBetutipusValasztot();

    /// <summary>
    /// Returns to the property panel and puts focus back on the font button.
    /// </summary>
    private void BezarBetutipusValasztot()
    {
        betutipusValasztoPanel.Visibility = Visibility.Collapsed;
        tulajdonsagPanel.Visibility = Visibility.Visible;
        fontFamilyButton.Focus();
    }

    /// <summary>
    /// Writes the shared typography fields to a text object. An invalid or non-positive size throws
    /// ArgumentException, which Tulajdonsag_Valtozott shows. Alignment is written only in the free
    /// layout, because the Savos layout keeps its own alignment.
    /// </summary>
    private void TipografiatFrissit(CimkeSzovegObjektum szoveg)
    {
        if (!decimal.TryParse(fontSizeTextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture,
                out var pontmeret) || pontmeret <= 0)
            throw new ArgumentException("A betűméret pozitív szám legyen.");
        szoveg.FontFamily = fontFamilyButton.Content as string ?? "";
        szoveg.FontSizePt = pontmeret;
        szoveg.FontWeight = (CimkeFontVastagsag)fontWeightComboBox.SelectedItem;
        if (!SavosElrendezes)
            szoveg.Igazitas = (CimkeIgazitas)igazitasComboBox.SelectedItem;
    }

    /// <summary>
    /// Same rules as the text overload, for a price block.
    /// </summary>
    private void TipografiatFrissit(CimkeArBlokkObjektum ar)
    {
        if (!decimal.TryParse(fontSizeTextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture,
                out var pontmeret) || pontmeret <= 0)
            throw new ArgumentException("A betűméret pozitív szám legyen.");
        ar.FontFamily = fontFamilyButton.Content as string ?? "";
        ar.FontSizePt = pontmeret;
        ar.FontWeight = (CimkeFontVastagsag)fontWeightComboBox.SelectedItem;
        if (!SavosElrendezes)
            ar.Igazitas = (CimkeIgazitas)igazitasComboBox.SelectedItem;
    }

    /// <summary>
    /// A rename goes to the controller, the size prefix is shown again, and the combo items are
    /// refreshed so they show the new name.
    /// </summary>
    private void Nevresz_Valtozott(object sender, TextChangedEventArgs e)
    {
        if (frissitesAlatt || vezerlo.KivalasztottSablon is null) return;
        vezerlo.FrissitNevreszt(nevreszTextBox.Text);
        meretPrefixTextBlock.Text = MeretPrefix(vezerlo.KivalasztottSablon.CimkeMeret);
        mentettSablonComboBox.Items.Refresh();
    }

    private void ReferenciaDpi_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Each radio button's Tag holds its DPI as text, such as "300", parsed invariantly.
        if (!frissitesAlatt && sender is RadioButton gomb && gomb.Tag is string dpi &&
            vezerlo.KivalasztottSablon is not null)
        {
            vezerlo.ValtReferenciaRaszterOsztalyt(int.Parse(dpi, CultureInfo.InvariantCulture));
            FrissitElonezetet();
        }
    }

    private void Elrendezes_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (vezerlo.KivalasztottSablon is null) return;
        // The Savos button picks the Savos layout; any other sender picks the free layout.
        vezerlo.ValtElrendezest(ReferenceEquals(sender, savosElrendezesGomb)
            ? CimkeElrendezes.Savos
            : CimkeElrendezes.Szabad);
        muveletiHiba = null;
        FrissitElonezetet();
    }

    /// <summary>
    /// Opens the product picker with an empty search and a new view, hiding the property and font
    /// panels.
    /// </summary>
    private void TermekValaszto_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        termekKeresoTextBox.Text = "";
        BetoltTermekValasztot();
        betutipusValasztoPanel.Visibility = Visibility.Collapsed;
        tulajdonsagPanel.Visibility = Visibility.Collapsed;
        termekValasztoPanel.Visibility = Visibility.Visible;
        termekKeresoTextBox.Focus();
        Keyboard.Focus(termekKeresoTextBox);
    }

    private void TermekKereso_TextChanged(object sender, TextChangedEventArgs e) =>
        FrissitTermekSzurest(termekValasztoDataGrid.ItemsSource as DataView);

    /// <summary>
    /// Each selection becomes the sample product: its code is saved through the controller, and the
    /// preview is updated even if saving failed.
    /// </summary>
    private void TermekValaszto_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (termekValasztoDataGrid.SelectedItem is not DataRowView nezet) return;
        kivalasztottTermek = nezet.Row;
        try
        {
            var mentettVonalkod = Convert.ToString(nezet.Row["sajat_vonalkod"], CultureInfo.InvariantCulture);
            vezerlo.MentMintatermeket(mentettVonalkod);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                          or InvalidOperationException or NotSupportedException)
        {
            muveletiHiba = "A mintatermék nem menthető: " + ex.Message;
        }
        vezerlo.FrissitElonezetet(
            CimkeTermekAdatok.DataRowBol(nezet.Row));
        FrissitElonezetet();
    }

    private void TermekValaszto_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Csak sorra végzett dupla kattintás zárja be a választót.
        if (termekValasztoDataGrid.SelectedItem is not DataRowView source) return;
        if (e.OriginalSource is DependencyObject forras &&
            (forras is DataGridRow || ItemsControl.ContainerFromElement(termekValasztoDataGrid, forras) is DataGridRow))
            VisszaterSzerkesztohoz();
    }

    private void TermekValasztasVissza_Click(object sender, System.Windows.RoutedEventArgs e) =>
        VisszaterSzerkesztohoz();

    private void VisszaterSzerkesztohoz()
    {
        termekValasztoPanel.Visibility = Visibility.Collapsed;
        tulajdonsagPanel.Visibility = Visibility.Visible;
    }

    private void ZoomCsokkentes_Click(object sender, System.Windows.RoutedEventArgs e) =>
        ValtoztatZoomot(-1);

    private void ZoomNoveles_Click(object sender, System.Windows.RoutedEventArgs e) =>
        ValtoztatZoomot(1);

    /// <summary>
    /// Moves zoom one step in the sign's direction, whatever the size. The upper limit comes from
    /// the plus button's state, set by FrissitZoomot; the lower limit is 1. Example: a wheel delta
    /// of 120 gives +1.
    /// </summary>
    private bool ValtoztatZoomot(int irany)
    {
        if (irany > 0 && !zoomNovelesButton.IsEnabled) return false;
        if (irany < 0 && aktualisZoom <= 1) return false;
        aktualisZoom += Math.Sign(irany);
        FrissitZoomot(utolsoViewportSzelesseg, utolsoViewportMagassag);
        return true;
    }

    private void CimkeHordozo_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta == 0) return;
        ValtoztatZoomot(e.Delta);
        e.Handled = true;
    }

    private void Viewport_MeretValtozott(object sender, SizeChangedEventArgs e) =>
        FrissitZoomot(e.NewSize.Width, e.NewSize.Height);

    /// <summary>
    /// Left press on the canvas. In the Savos layout it only selects. In the free layout a handle's
    /// Tag names the resize handle; otherwise the object under the pointer is selected, and
    /// pressing empty space clears the selection. A hit starts a drag with mouse capture.
    /// </summary>
    private void Kijeloles_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (aktualisZoom < 1 || vezerlo.KivalasztottSablon is null) return;
        var pont = e.GetPosition(kijelolesCanvas);
        if (SavosElrendezes)
        {
            KivalasztObjektumotAVasznon(pont);
            kijelolesCanvas.Focus();
            e.Handled = true;
            return;
        }
        if (e.OriginalSource is Border fogantyu && fogantyu.Tag is string fogantyuJel &&
            Enum.TryParse(fogantyuJel, out CimkeAtmeretezoFogantyu tipus) &&
            vezerlo.KivalasztottObjektum is not null)
        {
            huzottFogantyu = tipus;
            kijeloltObjektumUjrakattintva = false;
            huzasTortent = false;
        }
        else
        {
            var kivalasztott = KivalasztObjektumotAVasznon(pont);
            huzottFogantyu = null;
            if (kivalasztott is null) return;
        }
        // Both branches leave a selected object here: the handle branch checks for one, and the
        // other returns when nothing was hit.
        var objektum = vezerlo.KivalasztottObjektum!;
        huzasKezdete = pont;
        huzasKezdoTeglalap = new CimkeTeglalap(objektum.X, objektum.Y, objektum.Width, objektum.Height);
        huzasAktiv = true;
        kijelolesCanvas.CaptureMouse();
        kijelolesCanvas.Focus();
        FrissitKijelolest();
        e.Handled = true;
    }

    /// <summary>
    /// Hit test in model points: canvas coordinates are divided by zoom and floored. Example: zoom
    /// 3 and point (31.5, 10) give (10, 3). Objects are searched from last to first, so the one
    /// drawn on top wins. Bounds are half-open, so the right and bottom edges belong to the next
    /// point.
    /// </summary>
    internal CimkeObjektum? KivalasztObjektumotAVasznon(Point pont)
    {
        if (aktualisZoom < 1 || vezerlo.KivalasztottSablon is null) return null;
        var modellPontX = (int)Math.Floor(pont.X / aktualisZoom);
        var modellPontY = (int)Math.Floor(pont.Y / aktualisZoom);
        // A legfelül rajzolt objektum kerül kijelölésre.
        var kivalasztott = vezerlo.KivalasztottSablon.Objektumok.AsEnumerable().Reverse()
            .FirstOrDefault(x =>
            {
                if (!x.Lathato) return false;
                // In the Savos layout the controller's computed geometry is hit-tested instead of
                // the stored one.
                var savosMutato = vezerlo.SavosObjektum(x);
                var x0 = savosMutato?.X ?? x.X;
                var y0 = savosMutato?.Y ?? x.Y;
                return modellPontX >= x0 && modellPontX < x0 + (savosMutato?.Width ?? x.Width) &&
                       modellPontY >= y0 && modellPontY < y0 + (savosMutato?.Height ?? x.Height);
            });
        // Remembers whether the press hit the object that was already selected; the release uses
        // this to clear the selection.
        kijeloltObjektumUjrakattintva = kivalasztott is not null &&
                                         ReferenceEquals(kivalasztott, vezerlo.KivalasztottObjektum);
        huzasTortent = false;
        vezerlo.KivalasztObjektumot(kivalasztott);
        FrissitKijelolest();
        return kivalasztott;
    }

    /// <summary>
    /// Deltas are whole canvas units from the drag start, rounded away from zero; the edit helpers
    /// turn them into model points using the zoom.
    /// </summary>
    private void Kijeloles_MouseMove(object sender, MouseEventArgs e)
    {
        if (!huzasAktiv || e.LeftButton != MouseButtonState.Pressed) return;
        var pont = e.GetPosition(kijelolesCanvas);
        var dx = (int)Math.Round(pont.X - huzasKezdete.X, MidpointRounding.AwayFromZero);
        var dy = (int)Math.Round(pont.Y - huzasKezdete.Y, MidpointRounding.AwayFromZero);
        FrissitHuzast(dx, dy);
    }

    /// <summary>
    /// Always recomputes from the start rectangle plus the total delta, so rounding does not build
    /// up over many moves. A barcode can't be narrower than 10 modules (e.g. 3 px per module gives
    /// 30) and stays within its allowed horizontal range.
    /// </summary>
    private void FrissitHuzast(int dx, int dy)
    {
        try
        {
            var biztonsagos = vezerlo.KivalasztottSablon!.KanonikusRaszter.BiztonsagosTeglalap;
            var vonalkodMinimalis = vezerlo.KivalasztottObjektum is CimkeVonalkodObjektum vonalkod
                ? checked(10 * vonalkod.PxPerModule)
                : 0;
            (int Bal, int Jobb)? tartalomFelkor = vezerlo.KivalasztottObjektum is CimkeVonalkodObjektum
                ? vezerlo.VonalkodSzerkesztesiHatar()
                : null;
            var modosult = huzottFogantyu is { } aktualis
                ? CimkeSzerkesztesKezelo.Meretez(huzasKezdoTeglalap, aktualis, dx, dy, aktualisZoom,
                    biztonsagos, vonalkodMinimalis, tartalomFelkor)
                : CimkeSzerkesztesKezelo.Mozgat(huzasKezdoTeglalap, dx, dy, aktualisZoom,
                    biztonsagos, vonalkodMinimalis, tartalomFelkor);
            // Nothing to do when the result equals both the start rectangle and the object's
            // current one; a drag back to the start still applies.
            if (modosult.X == huzasKezdoTeglalap.X && modosult.Y == huzasKezdoTeglalap.Y &&
                modosult.Width == huzasKezdoTeglalap.Width && modosult.Height == huzasKezdoTeglalap.Height &&
                vezerlo.KivalasztottObjektum!.X == modosult.X &&
                vezerlo.KivalasztottObjektum.Y == modosult.Y && vezerlo.KivalasztottObjektum.Width == modosult.Width &&
                vezerlo.KivalasztottObjektum.Height == modosult.Height) return;
            // Magnets act only on moves, not on resizes.
            if (huzottFogantyu is null)
            {
                var igazitott = MagneshezIgazit(modosult, biztonsagos);
                // A mágnes nem viheti a vonalkódot a megengedett tartományon kívülre.
                if (tartalomFelkor is null ||
                    (igazitott.X >= tartalomFelkor.Value.Bal &&
                     (long)igazitott.X + igazitott.Width <= tartalomFelkor.Value.Jobb))
                    modosult = igazitott;
            }
            // A horizontal resize that changes a barcode's X or width goes through barcode
            // geometry, told which side moves; every other change is applied as plain geometry.
            if (huzottFogantyu is not null && vezerlo.KivalasztottObjektum is CimkeVonalkodObjektum &&
                VizszintesFogantyu(huzottFogantyu.Value) &&
                (modosult.X != vezerlo.KivalasztottObjektum.X || modosult.Width != vezerlo.KivalasztottObjektum.Width))
                vezerlo.FrissitKivalasztottVonalkodGeometriat(modosult, BalOldaliFogantyu(huzottFogantyu.Value));
            else
                vezerlo.FrissitKivalasztottGeometriat(modosult);
            huzasTortent = true;
            muveletiHiba = null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            muveletiHiba = ex.Message;
        }
        FrissitElonezetet();
    }

    private void Kijeloles_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Read before LeallitHuzast clears the flags: only a plain click on the already-selected
        // object clears the selection.
        var ujrakattintas = kijeloltObjektumUjrakattintva && !huzasTortent;
        LeallitHuzast();
        kijelolesCanvas.ReleaseMouseCapture();
        // Csak kattintásra, már korábban is kijelölt objektumon történő ujrakattintásra szűnik a kijelölés.
        if (ujrakattintas)
        {
            vezerlo.KivalasztObjektumot(null);
            FrissitKijelolest();
        }
    }

    /// <summary>
    /// Losing capture in any way ends the drag, so no drag state is left behind.
    /// </summary>
    private void Kijeloles_LostMouseCapture(object sender, MouseEventArgs e) => LeallitHuzast();

    private void LeallitHuzast()
    {
        huzasAktiv = false;
        huzottFogantyu = null;
        kijeloltObjektumUjrakattintva = false;
        huzasTortent = false;
        FrissitKijelolest();
    }

    private void Kijeloles_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keys are ignored while the font picker is open or while a text box has focus.
        if (betutipusValasztoPanel.Visibility == Visibility.Visible) return;
        if (e.OriginalSource is System.Windows.Controls.TextBox) return;
        // Fel/Le nyíl a vásznon az objektumok között léptet.
        if (ReferenceEquals(e.OriginalSource, kijelolesCanvas) && e.Key is Key.Up or Key.Down)
        {
            // Up and Down step through objects only when the canvas itself has focus.
            e.Handled = KivalasztSzomszedosObjektumot(e.Key == Key.Up ? -1 : 1);
            return;
        }
        // X / Y: a középre igazító mágnesek bekapcsolása, amíg a billentyű le van nyomva.
        if (e.Key == Key.X) xMagnesAktiv = true;
        else if (e.Key == Key.Y) yMagnesAktiv = true;
        else return;
        FrissitSegedvonalakat();
        e.Handled = true;
    }

    /// <summary>
    /// Steps through objects with wraparound. Example: 4 objects, index 0, direction -1 gives (0 -
    /// 1 + 4) % 4 = 3. With no selection, Down picks the first object and Up the last.
    /// </summary>
    private bool KivalasztSzomszedosObjektumot(int irany)
    {
        var objektumok = vezerlo.KivalasztottSablon?.Objektumok;
        if (objektumok is null || objektumok.Count == 0) return false;
        var jelenlegi = objektumok.IndexOf(vezerlo.KivalasztottObjektum!);
        var kovetkezo = jelenlegi < 0 ? (irany > 0 ? 0 : objektumok.Count - 1)
            : (jelenlegi + irany + objektumok.Count) % objektumok.Count;
        vezerlo.KivalasztObjektumot(objektumok[kovetkezo]);
        FrissitKijelolest();
        return true;
    }

    private void Kijeloles_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (betutipusValasztoPanel.Visibility == Visibility.Visible) return;
        if (e.OriginalSource is System.Windows.Controls.TextBox) return;
        if (e.Key == Key.X) xMagnesAktiv = false;
        else if (e.Key == Key.Y) yMagnesAktiv = false;
        else return;
        FrissitSegedvonalakat();
        e.Handled = true;
    }

    // Billentyűzetfókusz elvesztésekor az aktív magnesek nem maradhatnak érvényben.
    private void Kijeloles_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        xMagnesAktiv = false;
        yMagnesAktiv = false;
        FrissitSegedvonalakat();
    }

    // A magnes a biztonságos területen pontos középbe számolt pozícióra illeszt, és csak ugyanarra a tengelyre hat.
    private CimkeTeglalap MagneshezIgazit(CimkeTeglalap teglalap, CimkeTeglalap safe)
    {
        // The snap distance is the reference DPI / 100 in points; at 300 DPI an object within 3
        // points of center snaps to it.
        var kozepre = CimkeSzerkesztesKezelo.KozepreIgazit(teglalap, safe);
        var magnesTavolsag = (vezerlo.KivalasztottSablon?.ReferenciaRaszterOsztalyDpi ?? 200) / 100.0;

        var x = xMagnesAktiv && Math.Abs(teglalap.X - kozepre.X) <= magnesTavolsag ? kozepre.X : teglalap.X;
        var y = yMagnesAktiv && Math.Abs(teglalap.Y - kozepre.Y) <= magnesTavolsag ? kozepre.Y : teglalap.Y;
        return new CimkeTeglalap(x, y, teglalap.Width, teglalap.Height);
    }

    /// <summary>
    /// Guide lines run through the canvas center; each shows only while its magnet key is held.
    /// </summary>
    private void FrissitSegedvonalakat()
    {
        var kozepX = kijelolesCanvas.Width / 2;
        var kozepY = kijelolesCanvas.Height / 2;
        fuggolegesKozepvonal.X1 = kozepX;
        fuggolegesKozepvonal.X2 = kozepX;
        fuggolegesKozepvonal.Y1 = 0;
        fuggolegesKozepvonal.Y2 = kijelolesCanvas.Height;
        vizszintesKozepvonal.X1 = 0;
        vizszintesKozepvonal.X2 = kijelolesCanvas.Width;
        vizszintesKozepvonal.Y1 = kozepY;
        vizszintesKozepvonal.Y2 = kozepY;
        fuggolegesKozepvonal.Visibility = xMagnesAktiv ? Visibility.Visible : Visibility.Collapsed;
        vizszintesKozepvonal.Visibility = yMagnesAktiv ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// True for every handle except the top and bottom middle ones, since those do not change the
    /// width.
    /// </summary>
    private static bool VizszintesFogantyu(CimkeAtmeretezoFogantyu fogantyu) => fogantyu switch
    {
        CimkeAtmeretezoFogantyu.BalFelso or CimkeAtmeretezoFogantyu.JobbFelso or CimkeAtmeretezoFogantyu.Jobb or
        CimkeAtmeretezoFogantyu.JobbAlso or CimkeAtmeretezoFogantyu.BalAlso or CimkeAtmeretezoFogantyu.Bal => true,
        _ => false,
    };

    private static bool BalOldaliFogantyu(CimkeAtmeretezoFogantyu fogantyu) =>
        fogantyu is CimkeAtmeretezoFogantyu.BalFelso or CimkeAtmeretezoFogantyu.BalAlso or CimkeAtmeretezoFogantyu.Bal;

    /// <summary>
    /// Syncs the property panel, marks the dragged handle and shows its cursor, redraws barcode
    /// width steps, and positions the frame and the eight handles around the selected object.
    /// </summary>
    private void FrissitKijelolest()
    {
        FrissitTulajdonsagPanelt();
        var fogantyuk = new[] { balFelsoFogantyu, felsoFogantyu, jobbFelsoFogantyu, jobbFogantyu, jobbAlsoFogantyu,
            alsoFogantyu, balAlsoFogantyu, balFogantyu };
        foreach (var fogantyu in fogantyuk)
            UiMegjelenesiAllapot.SetKijelolt(fogantyu, huzasAktiv && huzottFogantyu?.ToString() == (string?)fogantyu.Tag);
        // Húzás közben a vászon a húzott fogantyú kurzorát mutatja.
        var aktualisFogantyu = fogantyuk.FirstOrDefault(UiMegjelenesiAllapot.GetKijelolt);
        if (aktualisFogantyu is not null) kijelolesCanvas.Cursor = aktualisFogantyu.Cursor;
        else kijelolesCanvas.ClearValue(FrameworkElement.CursorProperty);
        FrissitVonalkodLepcsoket();

        var objektum = vezerlo.KivalasztottObjektum;
        if (objektum is null || aktualisZoom < 1)
        {
            kijelolesKeret.Visibility = Visibility.Collapsed;
            foreach (var fogantyu in fogantyuk) fogantyu.Visibility = Visibility.Collapsed;
            return;
        }
        var savosMutato = vezerlo.SavosObjektum(objektum);
        // Model coordinates times zoom give canvas coordinates; the Savos layout uses the
        // controller's geometry.
        var x = (savosMutato?.X ?? objektum.X) * aktualisZoom;
        var y = (savosMutato?.Y ?? objektum.Y) * aktualisZoom;
        var jobbAlso = x + (savosMutato?.Width ?? objektum.Width) * aktualisZoom;
        var alsoY = y + (savosMutato?.Height ?? objektum.Height) * aktualisZoom;
        Canvas.SetLeft(kijelolesKeret, x);
        Canvas.SetTop(kijelolesKeret, y);
        kijelolesKeret.Width = jobbAlso - x;
        kijelolesKeret.Height = alsoY - y;
        kijelolesKeret.Visibility = Visibility.Visible;
        var kozepX = (x + jobbAlso) / 2;
        var kozepY = (y + alsoY) / 2;
        // Handle points in the same order as fogantyuk: clockwise from top-left, ending at the
        // left middle.
        var kozeppontok = new[]
        {
            new Point(x, y), new Point(kozepX, y), new Point(jobbAlso, y), new Point(jobbAlso, kozepY),
            new Point(jobbAlso, alsoY), new Point(kozepX, alsoY), new Point(x, alsoY), new Point(x, kozepY),
        };
        // Savos elrendezésben a méretező fogantyúk rejtve maradnak.
        for (var i = 0; i < fogantyuk.Length; i++)
        {
            fogantyuk[i].Visibility = SavosElrendezes ? Visibility.Collapsed : Visibility.Visible;
            fogantyuk[i].RenderTransformOrigin = new Point(.5, .5);
            // The shared inverse transform undoes the layout scale around each handle's center.
            fogantyuk[i].RenderTransform = fogantyuMeretKorrekcio;
            // Each handle is centered on its point.
            Canvas.SetLeft(fogantyuk[i], kozeppontok[i].X - fogantyuk[i].Width / 2);
            Canvas.SetTop(fogantyuk[i], kozeppontok[i].Y - fogantyuk[i].Height / 2);
        }
    }

    /// <summary>
    /// While a barcode is dragged by a horizontal handle, draws a vertical line for each allowed
    /// width, measured from the fixed edge. Example: left handle, X 100, width 200, fixed edge at
    /// 300; a step of 150 draws a line at model X 150.
    /// </summary>
    private void FrissitVonalkodLepcsoket()
    {
        vonalkodLepcsokCanvas.Children.Clear();
        // A méretlépcsők csak vonalkód vízszintes fogantyúval való húzásakor jelennek meg.
        if (!huzasAktiv || huzottFogantyu is null || aktualisZoom < 1 || !VizszintesFogantyu(huzottFogantyu.Value) ||
            vezerlo.KivalasztottObjektum is not CimkeVonalkodObjektum aktualisVonalkod) return;
        var balOldalrol = BalOldaliFogantyu(huzottFogantyu.Value);
        IReadOnlyList<int> lepcsok;
        // If the controller can't give the steps, no lines are drawn.
        try { lepcsok = vezerlo.VonalkodMeretlepcsok(balOldalrol); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { return; }
        var rogzitettModellX = balOldalrol ? aktualisVonalkod.X + aktualisVonalkod.Width : aktualisVonalkod.X;
        for (var i = 0; i < lepcsok.Count; i++)
        {
            var modellX = balOldalrol ? rogzitettModellX - lepcsok[i] : rogzitettModellX + lepcsok[i];
            var x = (double)modellX * aktualisZoom;
            // Each step gets two stacked lines, a base style and an overlay style; lines that
            // match the current width are marked selected.
            foreach (var stilus in new[] { "CimkeVonalkodLepcsoAlapStilus", "CimkeVonalkodLepcsoStilus" })
            {
                var vonal = new Line { X1 = x, X2 = x, Y1 = (double)aktualisVonalkod.Y * aktualisZoom - 16,
                    Y2 = (double)(aktualisVonalkod.Y + aktualisVonalkod.Height) * aktualisZoom + 16, Tag = lepcsok[i] };
                vonal.SetResourceReference(StyleProperty, stilus);
                UiMegjelenesiAllapot.SetKijelolt(vonal, lepcsok[i] == aktualisVonalkod.Width);
                vonalkodLepcsokCanvas.Children.Add(vonal);
            }
        }
    }

    /// <summary>
    /// Shows the controls for the selected object's type and fills them from the object under the
    /// flag, so no property handler writes the values back.
    /// </summary>
    private void FrissitTulajdonsagPanelt()
    {
        var focus = frissitesAlatt;
        frissitesAlatt = true;
        try
        {
            var objektum = vezerlo.KivalasztottObjektum;
            var van = objektum is not null;
            objektumTorlesButton.IsEnabled = van;
            objektumTorlesButton.Visibility = van ? Visibility.Visible : Visibility.Collapsed;
            szovegTulajdonsagokPanel.Visibility = objektum is CimkeSzovegObjektum ? Visibility.Visible
                : Visibility.Collapsed;
            var tipografia = objektum is CimkeSzovegObjektum or CimkeArBlokkObjektum;
            tipografiaTulajdonsagokPanel.Visibility = fontWeightComboBox.Visibility = tipografia ? Visibility.Visible : Visibility.Collapsed;
            // The alignment row shows for typography objects, or for any selected object in the
            // Savos layout.
            igazitasTulajdonsagokPanel.Visibility = tipografia || van && SavosElrendezes ? Visibility.Visible : Visibility.Collapsed;
            igazitasFelirat.Text = tipografia ? "Vastagság / igazítás" : "Igazítás";
            vonalkodTulajdonsagokPanel.Visibility = objektum is CimkeVonalkodObjektum ? Visibility.Visible
                : Visibility.Collapsed;
            if (objektum is null) return;
            var savosMutato = vezerlo.SavosObjektum(objektum);
            pxPerModuleTextBox.IsReadOnly = SavosElrendezes;
            // In the Savos layout the combo shows the Savos content alignment; otherwise the
            // object's own alignment, or nothing for a barcode.
            igazitasComboBox.SelectedItem = SavosElrendezes
                ? objektum.SavosTartalomIgazitasa
                : objektum is CimkeSzovegObjektum szoveg ? szoveg.Igazitas
                : objektum is CimkeArBlokkObjektum ar ? ar.Igazitas : null;
            if (objektum is CimkeSzovegObjektum szovegObjektum)
            {
                TipografiatBetolt(szovegObjektum.FontFamily, szovegObjektum.FontSizePt, szovegObjektum.FontWeight);
                szovegAdatforrasComboBox.SelectedItem = szovegObjektum.Adatforras;
                statikusSzovegTextBox.Text = szovegObjektum.StatikusSzoveg;
            }
            else if (objektum is CimkeArBlokkObjektum arBlokk)
            {
                TipografiatBetolt(arBlokk.FontFamily, arBlokk.FontSizePt, arBlokk.FontWeight);
            }
            else if (objektum is CimkeVonalkodObjektum vonalkodObjektum)
            {
                // Shows the Savos render's module width when one exists, otherwise the stored one.
                pxPerModuleTextBox.Text = ((savosMutato as CimkeRenderVonalkodObjektum)?.PxPerModule
                    ?? vonalkodObjektum.PxPerModule).ToString(CultureInfo.InvariantCulture);
            }
        }
        finally { frissitesAlatt = focus; }
    }

    private void TipografiatBetolt(string fontFamily, decimal fontSizePt, CimkeFontVastagsag fontWeight)
    {
        fontFamilyButton.Content = fontFamily;
        fontSizeTextBox.Text = fontSizePt.ToString(CultureInfo.CurrentCulture);
        fontWeightComboBox.SelectedItem = fontWeight;
    }

    private void Mentes_Click(object sender, System.Windows.RoutedEventArgs e) => MentSablont(true);

    private void Feluliras_Click(object sender, System.Windows.RoutedEventArgs e) => MentSablont(false);

    /// <summary>
    /// Saving is blocked while a driver query runs. "As new" always saves; overwrite only saves an
    /// already saved template. After success the combo and fields are refilled under the flag.
    /// </summary>
    private void MentSablont(bool ujkent)
    {
        if (driverFolyamatban) return;
        try
        {
            if (ujkent) vezerlo.MentUjkent();
            else if (vezerlo.KivalasztottSablonMentett) vezerlo.Ment();
            else return;
            muveletiHiba = null;
            var focus = frissitesAlatt;
            frissitesAlatt = true;
            try
            {
                mentettSablonComboBox.ItemsSource = vezerlo.Sablonok;
                mentettSablonComboBox.SelectedItem = vezerlo.KivalasztottSablon;
                FrissitSablonMezoket();
            }
            finally { frissitesAlatt = focus; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                  System.InvalidOperationException or ArgumentException or System.Text.Json.JsonException)
        {
            muveletiHiba = "A címkesablonok nem menthetők: " + ex.Message;
        }
        FrissitElonezetet();
    }

    /// <summary>
    /// Prints with a driver area queried right before printing. After the await it checks that the
    /// template object, its size object, its reference DPI and the query counter are all unchanged;
    /// any change cancels the print with a message asking to start again.
    /// </summary>
    private async void Nyomtatas_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!vezerlo.Nyomtathato || nyomtatasAlatt) return;
        nyomtatasAlatt = true;
        try
        {
            // A nyomtatáskor a felhasznált profil és lekérdezett driverterület aktuális állapotát adjuk a vezérlőnek.
            var profil = profilLekerdezes?.Invoke() ?? AktivCimkeNyomtatoProfil();
            if (driverLekerdezes is not null)
            {
                var sablon = vezerlo.KivalasztottSablon!;
                var meret = sablon.CimkeMeret;
                var referenciaDpi = sablon.ReferenciaRaszterOsztalyDpi;
                // Any driver query started during the await raises the counter, so this capture
                // detects a profile or size change.
                var profilKeres = driverKeres;
                // Disabled during the await; the FrissitElonezetet call at the end enables it
                // again if printing is possible.
                nyomtatasButton.IsEnabled = false;
                var terulet = await driverLekerdezes(profil, meret);
                if (!ReferenceEquals(vezerlo.KivalasztottSablon, sablon) ||
                    !ReferenceEquals(sablon.CimkeMeret, meret) ||
                    sablon.ReferenciaRaszterOsztalyDpi != referenciaDpi || profilKeres != driverKeres)
                    throw new InvalidOperationException(
                        "A sablon megváltozott a nyomtató lekérdezése közben. Indítsd újra a nyomtatást.");
                vezerlo.FrissitNyomtatoTeruletet(profil, terulet);
                // The checked profile and area become the preview's state too, so preview and
                // print match.
                elonezetProfil = profil;
                elonezetDriver = terulet;
            }
            vezerlo.Nyomtat(profil);
            muveletiHiba = null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or
                                   System.ComponentModel.Win32Exception or NotSupportedException)
        {
            muveletiHiba = "A címke nem nyomtatható: " + ex.Message;
        }
        finally { nyomtatasAlatt = false; }
        FrissitElonezetet();
    }

    /// <summary>
    /// Reads the saved printer settings and picks the active label profile from them.
    /// </summary>
    private static CimkeNyomtatoProfil AktivCimkeNyomtatoProfil()
    {
        return CimkeNyomtatoProfilKezelo.AktivProfil(NyomtatoBeallitasTarolo.Betolt());
    }

    private static string MeretPrefix(CimkeMeret meret) => CimkeSablonNevKezelo.MeretPrefix(meret);

    /// <summary>
    /// One size card. Record equality covers both the size and the screen scale, so
    /// FrissitCimkemeretListat rebuilds the cards when either changes.
    /// </summary>
    private sealed record CimkemeretElem(CimkeMeret Meret, Vector KepernyoArany)
    {
        /// <summary>
        /// WPF lays out 96 units per inch, so one mm is 96 / 25.4 units; a 50 mm label is about 189
        /// units wide on the card.
        /// </summary>
        private const double WpfEgysegMillimeterenkent = 3.7795275590551185;

        public double Szelesseg => (double)Meret.SzelessegMm * WpfEgysegMillimeterenkent;

        public double Magassag => (double)Meret.MagassagMm * WpfEgysegMillimeterenkent;

        /// <summary>
        /// One mm in WPF units, used as the card's corner radius.
        /// </summary>
        public CornerRadius SarokSugar => new CornerRadius(WpfEgysegMillimeterenkent);

        public string Felirat => CimkemeretFelirat(Meret);
    }
}
