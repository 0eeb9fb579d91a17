/*
 * Compares a downloaded product list (a LorritraLetoltesEredmeny) with local products read from a
 * DataSet that the source callback returns. The user can link each downloaded row to a local
 * product, keep or remove those links through LorritraParositasTarolo, and edit the gross selling
 * price of linked products. FrissitAdatbazist reads the DataSet, rebuilds the matcher and calls
 * FrissitRacsot, which rebuilds the rows from Allapot.Eredmeny and the saved links through
 * KeszitParositottSorokat. A download runs either through the shared katalogus or through the
 * window's own letoltes delegate; results pass through MutatEredmenyt and apply only while their
 * ticket from Allapot is still valid. DataTable change events set changed and queue one background
 * refresh at a time. The closed, ready, rebuilding and running flags keep handlers from running at
 * the wrong time.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Threading;
using LELTAR.Szamlazas;
using LELTAR_WPF.Lorritra;

namespace LELTAR_WPF;

public partial class LorritraOsszehasonlitoWindow : Window
{
    /// <summary>
    /// Called again and again; reference equality with database is how the window notices that the
    /// caller swapped in a different DataSet.
    /// </summary>
    private readonly Func<DataSet?> source;
    /// <summary>
    /// True while the login dialog and the download after it are in progress; it disables the
    /// login, logout and download buttons.
    /// </summary>
    private bool belepesFolyamatban;
    /// <summary>
    /// When null, the price column and the whole comparison grid stay read-only.
    /// </summary>
    private readonly Action<DataSet> saveEladasiAr;
    /// <summary>
    /// The row whose price cell is being edited. While it is set, FrissitRacsot and the queued
    /// background refresh do nothing, so the edited row is not replaced under the editor.
    /// </summary>
    private LorritraOsszehasonlitasSor? arSzerkesztettSor;
    private readonly LorritraNapiKatalogus? katalogus;
    internal LorritraOsszehasonlitasAllapot Allapot { get; } = new();
    /// <summary>
    /// Used only when no shared katalogus is given. It is disposed on close, or, if a download is
    /// still running then, in the finally block of LetoltAsync.
    /// </summary>
    private readonly LorritraKatalogusKapcsolat sajatKapcsolat = new(null, null);
    private readonly Func<IProgress<LorritraLetoltesHaladas>, CancellationToken, Task<LorritraLetoltesEredmeny>> letoltes;
    private LorritraKatalogusKapcsolat Kapcsolat => katalogus?.Kapcsolat ?? sajatKapcsolat;
    /// <summary>
    /// The last shared full and partial results already shown. Comparing by reference keeps each
    /// Valtozott event from applying the same result again.
    /// </summary>
    private LorritraLetoltesEredmeny? alkalmazottKatalogus;
    private LorritraLetoltesEredmeny? alkalmazottReszleges;
    private LorritraParositasTarolo? parositasTarolo;
    private readonly Func<LorritraParositasTarolo?>? parositasTaroloForras;
    /// <summary>
    /// Saved links keyed by LorritraOsszehasonlitasAllapot.Kulcs. MentParositasValtozast replaces
    /// the dictionary as a whole, and only after the store accepted the change.
    /// </summary>
    private Dictionary<string, LorritraMentettParositas> mentettParositasok = new(StringComparer.Ordinal);
    /// <summary>
    /// A non-empty value blocks every link save and disables the link button; it is reset only when
    /// the DataSet is swapped.
    /// </summary>
    private string parositasTaroloHiba = "";
    private LorritraTermekParosito? parosito;
    private DataSet? database;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// The pending coalesced refresh; while it is non-null, no further refresh is queued.
    /// </summary>
    private DispatcherOperation? helyiFrissites;
    private IReadOnlyList<LorritraLeltarTermek> local = Array.Empty<LorritraLeltarTermek>();
    private IReadOnlyList<LorritraOsszehasonlitasSor> rows = Array.Empty<LorritraOsszehasonlitasSor>();
    /// <summary>
    /// False until the constructor finishes and again after close, so events raised during
    /// InitializeComponent or after close do nothing.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set when the DataSet changed after it was last read; while set, linking and price editing
    /// are refused.
    /// </summary>
    private bool changed;
    private bool closed, running;
    /// <summary>
    /// Suppresses the selection and supplier handlers while the ItemsSource values are being
    /// swapped.
    /// </summary>
    private bool rebuilding;
    /// <summary>
    /// When set, the search panel lists local products whose supplier codes are missing from the
    /// download, instead of candidates for one row.
    /// </summary>
    private bool missingOnly;
    private int? mentettBeszallitoSzuro;
    /// <summary>
    /// Keys of rows whose saved link has no product id; refilled on each row rebuild.
    /// </summary>
    private readonly HashSet<string> bontottKotesek = new(StringComparer.Ordinal);
    /// <summary>
    /// When set, KeresettSor finds the row by this key in the current rows rather than by grid
    /// selection, so the search panel stays tied to its row across rebuilds.
    /// </summary>
    private string? keresoLorritraKulcs;
    private ContextMenu? katalogusTalalatiMenu;
    private TablaKeresoOszlopKezelo? keresoOszlop;

    /// <summary>
    /// With kesleltetettElokeszites set, the first DataSet read is deferred to a later
    /// FrissitAdatbazist call, for example from FrissitKozosKatalogust while database is still
    /// null.
    /// </summary>
    internal LorritraOsszehasonlitoWindow(Func<DataSet?> source, Action<DataSet> save,
        bool kesleltetettElokeszites = false,
        Func<IProgress<LorritraLetoltesHaladas>, CancellationToken, Task<LorritraLetoltesEredmeny>>? letoltes = null,
        Action<DataSet>? saveEladasiAr = null,
        LorritraNapiKatalogus? katalogus = null,
        LorritraParositasTarolo? parositasTarolo = null,
        Func<LorritraParositasTarolo?>? parositasTaroloForras = null)
    {
        this.parositasTarolo = parositasTarolo;
        this.parositasTaroloForras = parositasTaroloForras;
        this.source = source;
        this.saveEladasiAr = saveEladasiAr;
        this.katalogus = katalogus;
        // Without a delegate, downloads go through the window's own connection.
        this.letoltes = letoltes ?? sajatKapcsolat.LetoltAsync;
        InitializeComponent();
        // Runs before the UI wiring; a load failure is kept in parositasTaroloHiba and shown later
        // instead of being thrown.
        BetoltKatalogusParositasokat();
        Closed += (_, _) =>
        {
            parosito?.Dispose();
            if (katalogusTalalatiMenu != null) katalogusTalalatiMenu.IsOpen = false;
        };

        // Inserted at fixed indexes 5 to 7 of the grid columns. The price column goes to index 8
        // in BekotEladasiArSzerkesztest, so this order must be kept.
        lorritraRacs.Columns.Insert(5, PenzErtekOszlopKezelo.Letrehoz("Bejelentkezett nettó ár",
            "BejelentkezettNettoAr", DataGridLength.Auto, null, "Ft"));
        lorritraRacs.Columns.Insert(6, PenzErtekOszlopKezelo.Letrehoz("Utolsó beszerzési nettó ár",
            "OsszevetettTermek.NettoBeszerzesiAr", DataGridLength.Auto, null, "Ft"));
        lorritraRacs.Columns.Insert(7, PenzErtekOszlopKezelo.Letrehoz("Bejelentkezés nélküli bruttó ár",
            "Lorritra.NyilvanosBruttoAr", DataGridLength.Auto, null, "Ft"));
        termekKeresoRacs.Columns.Insert(3, PenzErtekOszlopKezelo.Letrehoz("Nettó beszerzési ár",
            "NettoBeszerzesiAr", DataGridLength.Auto, null, "Ft"));
        BekotTermekKeresoOszlopot();
        // Marks every column present at this point read-only, including the three just inserted,
        // before it adds the editable price column.
        BekotEladasiArSzerkesztest();
        BekotKozosKatalogust();
        BekotBelepest();

        // closed is set first, so callbacks already queued on the dispatcher return early. The own
        // connection is disposed here only when no download is running.
        Closed += (_, _) =>
        {
            closed = true;
            ready = false;
            helyiFrissites?.Abort();
            cancellation?.Cancel();
            Allapot.Bezar();
            Figyel(false);
            if (!running) sajatKapcsolat.Dispose();
        };
        // Set only after all wiring, so handlers fired while the window was being built returned
        // early.
        ready = true;
        if (!kesleltetettElokeszites) FrissitAdatbazist(true);
    }
    /// <summary>
    /// The handler is removed on close, so the window is not kept alive through the connection's
    /// event.
    /// </summary>
    private void BekotBelepest()
    {
        Kapcsolat.MunkamenetValtozott += BelepesValtozott;
        Closed += (_, _) => Kapcsolat.MunkamenetValtozott -= BelepesValtozott;
        FrissitBelepesiAllapotot();
    }
    /// <summary>
    /// The event may arrive off the UI thread, so the work is marshalled. It clears private prices
    /// from the rows and from Allapot, then rebuilds the grid.
    /// </summary>
    private void BelepesValtozott(object? sender, EventArgs e)
    {
        void Frissit()
        {
            if (closed) return;
            foreach (var sor in rows) sor.PrivatAratTorol();
            Allapot.PrivatArakatTorol();
            FrissitRacsot();
            FrissitBelepesiAllapotot();
        }
        if (closed || Dispatcher.HasShutdownStarted) return;
        if (Dispatcher.CheckAccess()) Frissit();
        else Dispatcher.BeginInvoke(Frissit);
    }
    /// <summary>
    /// Every button is disabled while a download, a login or a shared refresh is running. Login is
    /// enabled only when logged out, logout only when logged in.
    /// </summary>
    private void FrissitBelepesiAllapotot()
    {
        var ellenor = running || belepesFolyamatban || katalogus?.Allapot.Fut == true;
        lorritraBelepesGomb.IsEnabled = !ellenor && !Kapcsolat.Bejelentkezett;
        lorritraKilepesGomb.IsEnabled = !ellenor && Kapcsolat.Bejelentkezett;
        lorritraBelepesAllapot.Text = Kapcsolat.Bejelentkezett
            ? "LORRITRA: bejelentkezve" : "LORRITRA: nincs belépve";
        letoltesGomb.IsEnabled = !ellenor;
    }
    /// <summary>
    /// A pending price edit is committed first; if that commit fails, login does not start. A
    /// successful dialog starts a download straight away.
    /// </summary>
    private async void LorritraBelepes_Click(object? sender, RoutedEventArgs e)
    {
        if (belepesFolyamatban || running || katalogus?.Allapot.Fut == true
            || !LezarArSzerkesztest()) return;
        belepesFolyamatban = true;
        FrissitBelepesiAllapotot();
        try
        {
            var sikeres = new LorritraBelepesWindow(Kapcsolat) { Owner = this }
                .ShowDialog() == true;
            if (sikeres && !closed) await LetoltAsync();
        }
        catch when (!closed)
        {
            allapotSzoveg.Text = "A LORRITRA-belépés nem indítható. A korábbi katalógus megmaradt.";
        }
        catch when (closed) { }
        finally
        {
            belepesFolyamatban = false;
            if (!closed) FrissitBelepesiAllapotot();
        }
    }
    /// <summary>
    /// Uses the same guards as login, so logout cannot happen during a download or an open price
    /// edit.
    /// </summary>
    private void LorritraKilepes_Click(object? sender, RoutedEventArgs e)
    {
        if (belepesFolyamatban || running || katalogus?.Allapot.Fut == true
            || !LezarArSzerkesztest()) return;
        Kapcsolat.Kilep();
        allapotSzoveg.Text = "Kijelentkezett a LORRITRA-fiókból. A bejelentkezett nettó árak törölve; "
            + "a nyilvános és helyi árak megmaradtak.";
    }

    private LorritraOsszehasonlitasSor? Selected => lorritraRacs.SelectedItem as LorritraOsszehasonlitasSor;
    /// <summary>
    /// Tied to the row that opened the search panel when there is one, otherwise to the grid
    /// selection.
    /// </summary>
    private LorritraOsszehasonlitasSor? KeresettSor => keresoLorritraKulcs == null
        ? Selected : rows.FirstOrDefault(r => r.Kulcs == keresoLorritraKulcs);
    /// <summary>
    /// The "all suppliers" entry has value 0 and maps to null, as does a non-int value.
    /// </summary>
    private int? Supplier => beszallitoValaszto.SelectedValue is int i && i > 0 ? i : null;

    /// <summary>
    /// Only the price column can be edited, and only for a row linked to a local product; every
    /// other edit is cancelled in BeginningEdit.
    /// </summary>
    private void BekotEladasiArSzerkesztest()
    {
        foreach (var oszlop in lorritraRacs.Columns) oszlop.IsReadOnly = true;
        var ar = PenzErtekOszlopKezelo.Letrehoz("Aktuális eladási bruttó ár", "OsszevetettTermek.BruttoEladasiAr",
            DataGridLength.Auto, null, "Ft");
        ar.IsReadOnly = saveEladasiAr == null;
        // The edit template is a right-aligned TextBox; the display side comes from
        // PenzErtekOszlopKezelo.
        var szerk = new FrameworkElementFactory(typeof(TextBox));
        szerk.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Right);
        ar.CellEditingTemplate = new DataTemplate { VisualTree = szerk };
        lorritraRacs.Columns.Insert(8, ar);
        lorritraRacs.IsReadOnly = saveEladasiAr == null;
        // Also refused while changed is set, because the row's product data may already be out of
        // date.
        lorritraRacs.BeginningEdit += (_, e) =>
        {
            if (ReferenceEquals(e.Column, ar) && !changed
                    && e.Row.Item is LorritraOsszehasonlitasSor sor && sor.KotottTermek != null) arSzerkesztettSor = sor;
            else e.Cancel = true;
        };
        lorritraRacs.PreparingCellForEdit += (_, e) =>
        {
            // The text is taken from the linked product's stored price, not from the cell, and
            // input is then limited to money amounts.
            if (!ReferenceEquals(e.Column, ar) || ArMezo(e.EditingElement) is not { } m) return;
            m.Text = SzerkeszthetoAr(arSzerkesztettSor?.KotottTermek?.BruttoEladasiAr);
            BeviteliKorlatKezelo.Korlatoz(m, BeviteliMezoosztaly.Penzosszeg);
            m.Focus();
            m.SelectAll();
        };
        lorritraRacs.CellEditEnding += (_, e) =>
        {
            if (!ReferenceEquals(e.Column, ar) || arSzerkesztettSor == null) return;
            // If saving fails and the DataSet is unchanged, the product is read again so the next
            // try compares against the current price. Cancelling keeps the cell in edit mode.
            if (e.EditAction == DataGridEditAction.Commit && ArMezo(e.EditingElement) is { } editor)
            {
                if (!MegprobalMenteniEladasiArat(arSzerkesztettSor, editor))
                {
                    var current = source();
                    if (ReferenceEquals(current, database) && arSzerkesztettSor.KotottTermek is { } product)
                        arSzerkesztettSor = arSzerkesztettSor with { KotottTermek = LorritraLeltarForrasOlvaso.OlvasTermeket(current, product.Id) };
                    e.Cancel = true;
                    return;
                }
            }
            // Background refreshes were skipped during the edit, so changes that came in meanwhile
            // are handled now. Otherwise the grid is rebuilt at background priority, after the
            // edit has finished.
            arSzerkesztettSor = null;
            if (changed) JelolValtozast();
            else Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { if (!closed) FrissitRacsot(); });
        };
        // Deferred, so focus moving inside the grid, for example into the editor, does not commit
        // the edit.
        lorritraRacs.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (!closed && !lorritraRacs.IsKeyboardFocusWithin) LezarArSzerkesztest();
        });
        // Closing is cancelled when the pending price cannot be saved.
        Closing += (_, e) => { if (!LezarArSzerkesztest()) e.Cancel = true; };
    }
    /// <summary>
    /// True when nothing is being edited. Otherwise it commits the cell, and the row only if the
    /// cell commit succeeded; a failed save cancels in CellEditEnding and makes this return false.
    /// </summary>
    private bool LezarArSzerkesztest()
        => arSzerkesztettSor == null
           || lorritraRacs.CommitEdit(DataGridEditingUnit.Cell, true) && lorritraRacs.CommitEdit(DataGridEditingUnit.Row, true);

    /// <summary>
    /// Each check throws, so one catch puts the editor text back and reports the message. Parsing
    /// removes spaces and non-breaking spaces and turns a comma into a dot: "1 234,50" becomes
    /// 1234.50, "1.234,5" becomes "1.234.5" and fails, and "-5" parses but is rejected as not
    /// positive.
    /// </summary>
    internal bool MegprobalMenteniEladasiArat(LorritraOsszehasonlitasSor row, TextBox editor)
    {
        // Starts from the row's snapshot so the catch can restore a value even if reading fails;
        // once the product is read, it is replaced by the DataSet's current value.
        decimal? original = row.KotottTermek?.BruttoEladasiAr;
        try
        {
            var current = source();
            if (!ReferenceEquals(current, database)) throw new InvalidOperationException("Az adatbázis megváltozott.");
            if (saveEladasiAr == null || row.KotottTermek == null) throw new InvalidOperationException("Előbb kösse a tételt egy LELTÁR-termékhez.");
            var product = LorritraLeltarForrasOlvaso.OlvasTermeket(current, row.KotottTermek.Id);
            original = product?.BruttoEladasiAr;
            if (product == null) throw new InvalidOperationException("A termék már nem található.");
            // An optimistic check: the price shown in the row must still match the DataSet, or
            // someone else changed it in the meantime.
            if (product.BruttoEladasiAr != row.KotottTermek.BruttoEladasiAr)
                throw new InvalidOperationException("Az eladási ár közben megváltozott. Az aktuális ár látható; ellenőrizze újra.");
            if (!ErvenyesAktualisArkotes(row, current, product.Id))
                throw new InvalidOperationException("A termék kötése közben megváltozott.");
            if (!decimal.TryParse(editor.Text.Trim().Replace(" ", "").Replace("\u00A0", "").Replace(',', '.'),
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var ujAr) || ujAr <= 0)
                throw new InvalidOperationException("Az eladási árnak pozitív számnak kell lennie.");
            // An unchanged value counts as success without a save and without the success message.
            if (ujAr == original) return true;
            // Input rules are applied again, then validated as final input before anything is
            // written.
            BeviteliKorlatKezelo.Korlatoz(editor, BeviteliMezoosztaly.Penzosszeg);
            if (!BeviteliKorlatKezelo.ErvenyesVeglegesBevitel(editor, out var korlathiba))
                throw new InvalidOperationException(korlathiba);
            // The price goes into the leltar table, and the callback passes the whole DataSet to
            // saveEladasiAr.
            TermekEladasiArKezelo.Ment(current.Tables["leltar"]!, product.Id, ujAr,
                () => saveEladasiAr(current));
        }
        catch (Exception hiba)
        {
            editor.Text = SzerkeszthetoAr(original);
            allapotSzoveg.Text = "Az eladási ár mentése nem sikerült: " + hiba.Message;
            return false;
        }
        allapotSzoveg.Text = "A bruttó eladási ár elmentve.";
        return true;
    }
    /// <summary>
    /// A null price gives an empty editor.
    /// </summary>
    private static string SzerkeszthetoAr(decimal? price) => !price.HasValue
        ? ""
        : PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(price.Value);
    /// <summary>
    /// Depth-first search for the first TextBox within the editing element.
    /// </summary>
    private static TextBox? ArMezo(DependencyObject parent)
    {
        if (parent is TextBox tb) return tb;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (ArMezo(VisualTreeHelper.GetChild(parent, i)) is { } hit) return hit;
        return null;
    }
    /// <summary>
    /// Only with a shared katalogus. After Loaded, one background pass picks up results that were
    /// already stored.
    /// </summary>
    private void BekotKozosKatalogust()
    {
        if (katalogus == null) return;
        katalogus.Valtozott += KozosKatalogusValtozott;
        Loaded += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Background, FrissitKozosKatalogust);
        Closed += (_, _) => katalogus.Valtozott -= KozosKatalogusValtozott;
    }
    private void KozosKatalogusValtozott(object? sender, EventArgs e)
    {
        // Valtozott may be raised off the UI thread; BeginInvoke queues the refresh on it.
        if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(DispatcherPriority.Background, FrissitKozosKatalogust);
    }
    /// <summary>
    /// Applies the stored full and partial results only when their references differ from those
    /// last applied; each gets a new ticket and keeps an open search panel. It then copies the
    /// shared running state into the buttons.
    /// </summary>
    internal void FrissitKozosKatalogust()
    {
        if (katalogus == null || closed || !ready) return;
        if (database == null) FrissitAdatbazist(false);
        var allapot = katalogus.Allapot;
        if (!ReferenceEquals(alkalmazottKatalogus, allapot.Tarolt.Eredmeny)
            && allapot.Tarolt.Eredmeny != null)
        {
            MutatEredmenyt(Allapot.InditKeres(), allapot.Tarolt.Eredmeny, true);
            alkalmazottKatalogus = allapot.Tarolt.Eredmeny;
        }
        if (!ReferenceEquals(alkalmazottReszleges, allapot.Tarolt.Reszleges)
            && allapot.Tarolt.Reszleges != null)
        {
            MutatEredmenyt(Allapot.InditKeres(), allapot.Tarolt.Reszleges, true);
            alkalmazottReszleges = allapot.Tarolt.Reszleges;
        }
        allapotSzoveg.Text = allapot.Uzenet;
        letoltesGomb.IsEnabled = !allapot.Fut;
        megszakitasGomb.IsEnabled = allapot.Fut;
        katalogusForrasValaszto.IsEnabled = !allapot.Fut;
        letoltesHaladas.Visibility = allapot.Fut ? Visibility.Visible : Visibility.Collapsed;
        FrissitBelepesiAllapotot();
    }
    /// <summary>
    /// A factory result takes precedence over the instance passed in. Saved links are copied into
    /// an ordinal dictionary. On failure the message is kept and mentettParositasok is left as it
    /// was.
    /// </summary>
    private void BetoltKatalogusParositasokat()
    {
        try
        {
            parositasTarolo = parositasTaroloForras?.Invoke() ?? parositasTarolo;
            mentettParositasok = new(parositasTarolo?.Betolt() ?? new Dictionary<string, LorritraMentettParositas>(), StringComparer.Ordinal);
            mentettBeszallitoSzuro = parositasTarolo?.BeszallitoSzuro;
        }
        catch (Exception hiba)
        {
            parositasTaroloHiba = "A katalóguspárosítások nem tölthetők be: " + hiba.Message;
        }
    }
    /// <summary>
    /// The hit menu is closed because its items came from the old matcher. The new one is built on
    /// the current DataSet and the selected supplier.
    /// </summary>
    private void UjraepitParositot()
    {
        if (katalogusTalalatiMenu != null) katalogusTalalatiMenu.IsOpen = false;
        parosito?.Dispose();
        parosito = database == null
            ? null
            : new LorritraTermekParosito(database, Supplier);
    }
    /// <summary>
    /// Returns "id|own barcode", or "id|name" when the sajat_vonalkod column is missing or empty
    /// (DBNull becomes ""). For example, id 42 with barcode "ABC" gives "42|ABC", and without a
    /// barcode, named "Bolt", gives "42|Bolt". A missing or deleted row gives "".
    /// </summary>
    private static string TermekParositasKulcs(DataSet db, int id)
    {
        var r = db.Tables["leltar"]?.Rows.Find(id);
        if (r == null || r.RowState is DataRowState.Detached or DataRowState.Deleted) return "";
        var sajat = r.Table.Columns.Contains("sajat_vonalkod")
            ? Convert.ToString(r["sajat_vonalkod"]) ?? "" : "";
        return id + "|" + (sajat.Length > 0 ? sajat : Convert.ToString(r["nev"]));
    }
    /// <summary>
    /// A saved link applies only when code and name match after trimming, ignoring case. A link
    /// with a product id also needs that product's key to be unchanged, so an id now used by a
    /// different product no longer matches. A saved unlink needs only code and name.
    /// </summary>
    private bool ErvenyesMentettParositas(LorritraTermek forras, LorritraMentettParositas mentett)
        => string.Equals(forras.Cikkszam?.Trim(), mentett.Cikkszam.Trim(), StringComparison.OrdinalIgnoreCase)
           && string.Equals(forras.Nev.Trim(), mentett.Nev.Trim(), StringComparison.OrdinalIgnoreCase)
           && (!mentett.TermekId.HasValue || database != null && mentett.TermekKulcs == TermekParositasKulcs(database, mentett.TermekId.Value));
    /// <summary>
    /// When eredmeny is null the product list is empty, so the lambda and its null-forgiving
    /// eredmeny never run.
    /// </summary>
    private IReadOnlyList<LorritraOsszehasonlitasSor> KeszitParositottSorokat(LorritraLetoltesEredmeny? eredmeny)
    {
        var termekek = eredmeny?.Termekek ?? Array.Empty<LorritraTermek>();
        Allapot.KoteseketTorol();
        bontottKotesek.Clear();
        var sorok = termekek.Select(forras =>
        {
            var kulcs = LorritraOsszehasonlitasAllapot.Kulcs(forras);
            // Rows in an identity or code conflict, matched by product URL, are never linked.
            var ikerutkozes = eredmeny!.Utkozesek.Any(c =>
                (c.Tipus == "TermekAzonossag" || c.Tipus == "Cikkszam")
                && c.Forrasok.Any(f => f.TermekUrl == forras.TermekUrl));
            int? celId = null;
            if (mentettParositasok.TryGetValue(kulcs, out var mentett)
                && ErvenyesMentettParositas(forras, mentett))
            {
                celId = mentett.TermekId;
                if (celId == null) bontottKotesek.Add(kulcs);
                else if (parosito?.Kotheto(celId.Value) != true) celId = null;
            }
            var kotheto = celId == null ? null : local.FirstOrDefault(t => t.Id == celId);
            // A link is also dropped when KotesHiba reports a problem for this pair.
            if (ikerutkozes || kotheto != null && LorritraOsszehasonlito.KotesHiba(forras, kotheto).Length != 0)
                kotheto = null;
            if (kotheto != null) Allapot.Kot(kulcs, kotheto.Id);
            return new LorritraOsszehasonlitasSor(forras, kotheto, ikerutkozes, false, false);
        }).ToArray();
        // Product ids linked from more than one row: if rows A and B are both linked to product 7,
        // both get KozosCel set.
        var tobbes = sorok.Where(r => r.KotottTermek != null)
            .GroupBy(r => r.KotottTermek!.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        return sorok.Select(r => r with { KozosCel = r.KotottTermek != null && tobbes.Contains(r.KotottTermek.Id) }).ToArray();
    }
    /// <summary>
    /// Works on a copy: the change goes to the store first, and the in-memory dictionary is swapped
    /// only on success. Without a store, the swap happens in memory only.
    /// </summary>
    private bool MentParositasValtozast(Action<Dictionary<string, LorritraMentettParositas>> valtoztatas)
    {
        if (parositasTaroloHiba.Length != 0)
        {
            allapotSzoveg.Text = parositasTaroloHiba;
            return false;
        }
        var uj = new Dictionary<string, LorritraMentettParositas>(mentettParositasok, StringComparer.Ordinal);
        valtoztatas(uj);
        try
        {
            parositasTarolo?.Ment(uj);
        }
        catch (Exception hiba)
        {
            allapotSzoveg.Text = kotesElonezet.Text = "A katalóguspárosítás mentése nem sikerült: " + hiba.Message;
            return false;
        }
        mentettParositasok = uj;
        return true;
    }
    private bool KotKatalogusTermekhez(LorritraOsszehasonlitasSor sor, int celId)
    {
        if (!LezarArSzerkesztest()) return false;
        // If the DataSet is stale, it is read again and the link is refused; the user has to link
        // again.
        if (changed || !ReferenceEquals(source(), database))
        {
            FrissitAdatbazist(true);
            return false;
        }
        // The row is looked up again by key, because sor may be a stale record captured by a menu
        // item. Code, name, conflict state, target and matcher are all checked again.
        var aktualis = rows.FirstOrDefault(r => r.Kulcs == sor.Kulcs);
        var cel = local.FirstOrDefault(t => t.Id == celId);
        if (aktualis == null || aktualis.Cikkszam != sor.Cikkszam || aktualis.Nev != sor.Nev
            || aktualis.ForrasHibas || cel == null || parosito?.Kotheto(celId) != true
            || LorritraOsszehasonlito.KotesHiba(aktualis.Lorritra, cel).Length != 0) return false;
        if (!MentParositasValtozast(d => d[sor.Kulcs] = new(aktualis.Cikkszam,
            aktualis.Nev, celId, TermekParositasKulcs(database!, celId))))
            return false;
        ElrejtKeresot();
        FrissitRacsot();
        allapotSzoveg.Text = "A katalóguspárosítás elmentve.";
        return true;
    }
    /// <summary>
    /// Confirms, right before a price save, that the row still matches the current result by key,
    /// code and name, and is still linked to celId in the grid. It also checks that a new matcher
    /// built on db accepts the product, that KotesHiba is empty, and that the saved link points to
    /// celId.
    /// </summary>
    private bool ErvenyesAktualisArkotes(LorritraOsszehasonlitasSor sor, DataSet db, int celId)
    {
        var aktualis = Allapot.Eredmeny?.Termekek.FirstOrDefault(
            k => LorritraOsszehasonlitasAllapot.Kulcs(k) == sor.Kulcs);
        if (aktualis == null || aktualis.Cikkszam != sor.Cikkszam || aktualis.Nev != sor.Nev
            || rows.FirstOrDefault(r => r.Kulcs == sor.Kulcs)?.KotottTermek?.Id != celId)
            return false;
        // A separate matcher built on the given DataSet and disposed at the end, so the window's
        // matcher is left alone.
        using var parosito = new LorritraTermekParosito(db, Supplier);
        var ujCel = LorritraLeltarForrasOlvaso.OlvasTermeket(db, celId);
        return parosito.Kotheto(celId) && ujCel != null
               && LorritraOsszehasonlito.KotesHiba(aktualis, ujCel).Length == 0
               && mentettParositasok.TryGetValue(sor.Kulcs, out var mentett)
               && ErvenyesMentettParositas(aktualis, mentett) && mentett.TermekId == celId;
    }
    /// <summary>
    /// Ties the search panel to this row and leaves missing-code mode, then clears the earlier
    /// search and selection.
    /// </summary>
    private void NyitTeljesKeresot(LorritraOsszehasonlitasSor sor)
    {
        keresoLorritraKulcs = sor.Kulcs;
        lorritraRacs.SelectedItem = sor;
        missingOnly = false;
        termekKeresoRacs.SelectedItem = null;
        termekKereses.Clear();
        FrissitKeresot();
        Reszlet();
        termekKeresoPanel.Visibility = Visibility.Visible;
        termekKereses.Focus();
    }
    /// <summary>
    /// Lists up to 8 candidates, skipping ids not in local. The last item always opens the full
    /// search; the separator appears only when there are candidates. The menu is attached to the
    /// cell it opened on.
    /// </summary>
    private void MutatTalalatiListat(LorritraOsszehasonlitasSor sor, FrameworkElement? hely)
    {
        if (katalogusTalalatiMenu != null) katalogusTalalatiMenu.IsOpen = false;
        var menu = new ContextMenu { PlacementTarget = hely ?? lorritraRacs };
        katalogusTalalatiMenu = menu;
        foreach (var id in parosito?.Talalatok(sor.Lorritra, 8) ?? Array.Empty<int>())
        {
            var t = local.FirstOrDefault(x => x.Id == id);
            if (t == null) continue;
            var tetel = new MenuItem { Header = t.CikkszamSzoveg + " — " + t.Nev, Tag = id };
            tetel.Click += (_, _) => KotKatalogusTermekhez(sor, id);
            menu.Items.Add(tetel);
        }
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        var osszes = new MenuItem { Header = "Termék keresése…" };
        osszes.Click += (_, _) => NyitTeljesKeresot(sor);
        menu.Items.Add(osszes);
        menu.IsOpen = true;
        if (hely != null) hely.ContextMenu = menu;
    }
    /// <summary>
    /// Writes an explicit unlink for every row with code and name, including rows that were not
    /// linked. Saved entries for keys not in rows are left as they are.
    /// </summary>
    private void OsszesKotesBontasa_Click(object? sender, RoutedEventArgs e)
    {
        if (!LezarArSzerkesztest()) return;
        if (!MentParositasValtozast(d =>
        {
            foreach (var sor in rows.Where(r => !string.IsNullOrWhiteSpace(r.Cikkszam) && !string.IsNullOrWhiteSpace(r.Nev)))
                d[sor.Kulcs] = new(sor.Cikkszam!, sor.Nev, null);
        })) return;
        ElrejtKeresot();
        FrissitRacsot();
        allapotSzoveg.Text = "A katalógus összes párosítása bontva.";
    }
    /// <summary>
    /// The default sort is by name, ascending; Single throws unless exactly one column sorts by
    /// Nev. Only columns whose SortMemberPath is a property of LorritraLeltarTermek can be
    /// searched.
    /// </summary>
    private void BekotTermekKeresoOszlopot()
    {
        termekKeresoRacs.Columns.Single(c => c.SortMemberPath == "Nev").SortDirection = ListSortDirection.Ascending;
        keresoOszlop = new TablaKeresoOszlopKezelo(termekKeresoRacs, termekKereses,
            termekKeresesOszlopCimke,
            null,
            c => typeof(LorritraLeltarTermek).GetProperty(c.SortMemberPath!) != null);
        // The grid's own sorting is replaced: the chosen column also becomes the search column.
        termekKeresoRacs.Sorting += (_, e) =>
        {
            e.Handled = true;
            RendezKeresoOszlopot(e.Column);
        };
        // Typing inside the grid is sent to the search box.
        termekKeresoRacs.PreviewTextInput += (_, e) => TablaKeresesKezelo.AtirGepelestKeresobe(termekKereses, e);
    }
    private void RendezKeresoOszlopot(DataGridColumn column)
    {
        var direction = TablaKeresesKezelo.KovetkezoRendezesIrany(column);
        foreach (var oszlop in termekKeresoRacs.Columns)
            oszlop.SortDirection = ReferenceEquals(oszlop, column) ? direction : null;
        keresoOszlop!.Valaszt(column);
        FrissitKeresot(); TablaKeresesKezelo.FokuszalKeresore(termekKereses, true);
    }
    /// <summary>
    /// Applies the active column's direction to the view; DeferRefresh makes the view refresh only
    /// once.
    /// </summary>
    private void RendezKeresoNezetet()
    {
        if (TablaKeresesKezelo.AktivRendezoOszlop(termekKeresoRacs) is not { } oszlop) return;
        if (CollectionViewSource.GetDefaultView(termekKeresoRacs.ItemsSource) is not { } view) return;
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(oszlop.SortMemberPath,
                oszlop.SortDirection!.Value));
        }
    }
    /// <summary>
    /// Copies the visible items into a temporary table with the column names TermekKeresesiLepesek
    /// expects. The first non-null match is selected and scrolled to the top; with no match, the
    /// selection is cleared.
    /// </summary>
    private void KeresKivalasztottOszlopban()
    {
        if (!ready || rebuilding || string.IsNullOrWhiteSpace(termekKereses.Text)) return;
        using var tabla = new DataTable();
        tabla.Columns.Add("azonosito", typeof(int));
        tabla.Columns.Add("nev", typeof(string));
        tabla.Columns.Add("cikkszamok", typeof(string));
        tabla.Columns.Add("NettoBeszerzesiAr", typeof(decimal));
        tabla.Columns.Add("Mertekegyseg", typeof(string));
        tabla.Columns.Add("Allapot", typeof(string));
        foreach (LorritraLeltarTermek termek in termekKeresoRacs.Items)
            tabla.Rows.Add(termek.Id, termek.Nev, termek.CikkszamSzoveg,
                (object?)termek.NettoBeszerzesiAr ?? DBNull.Value, termek.Mertekegyseg, termek.Allapot);
        // Id, Nev and CikkszamSzoveg are renamed to the table's column names; other paths such as
        // NettoBeszerzesiAr are already column names.
        var nev = keresoOszlop!.AktivOszlop.SortMemberPath switch
        {
            "Id" => "azonosito",
            "Nev" => "nev",
            "CikkszamSzoveg" => "cikkszamok",
            { } a => a,
        };
        var match = MunkalapUzletiLogika.TermekKeresesiLepesek(tabla.DefaultView, nev, termekKereses.Text, database)
            .FirstOrDefault(row => row != null);
        var hit = match == null ? null : termekKeresoRacs.Items.Cast<LorritraLeltarTermek>()
            .FirstOrDefault(product => product.Id == (int)match["azonosito"]);
        termekKeresoRacs.SelectedItem = hit;
        if (hit != null) TablaKeresesKezelo.GorgetTalalatotTetejere(termekKeresoRacs, hit,
            () => !closed && ReferenceEquals(termekKeresoRacs.SelectedItem, hit));
    }
    /// <summary>
    /// After a swap, the shared results applied so far are forgotten, so they are applied again to
    /// rows built on the new DataSet.
    /// </summary>
    internal void EllenorizAdatbazisCseret()
    {
        if (ReferenceEquals(source(), database)) return;
        FrissitAdatbazist(true);
        alkalmazottKatalogus = alkalmazottReszleges = null;
        FrissitKozosKatalogust();
    }
    /// <summary>
    /// On a swap, saved links, the store error and the saved filter are reset, and they are
    /// reloaded only through the factory. The first load, while database is null, keeps what the
    /// constructor loaded.
    /// </summary>
    internal void FrissitAdatbazist(bool megszakitFutoLetoltest = true)
    {
        if (!ready || closed) return;
        var uj = source();
        var valtott = !ReferenceEquals(uj, database);
        // Read before the supplier list is replaced, so the current choice can be restored.
        var elozoBeszallito = valtott ? null : Supplier;
        if (valtott)
        {
            if (database != null)
            {
                mentettParositasok.Clear();
                parositasTaroloHiba = "";
                mentettBeszallitoSzuro = null;
                if (parositasTaroloForras != null) BetoltKatalogusParositasokat();
            }
            // Table event subscriptions move from the old DataSet to the new one. Figyel(false)
            // must run before database is reassigned, or it would unsubscribe from the wrong
            // tables.
            lorritraRacs.CancelEdit();
            ElrejtKeresot();
            if (megszakitFutoLetoltest) cancellation?.Cancel();
            Figyel(false);
            database = uj;
            Allapot.AdatbazisValtott();
            bontottKotesek.Clear();
            Figyel(true);
            missingOnly = false;
            forrasAllapot.Text = "";
            allapotSzoveg.Text = "Az adatbázishoz új LORRITRA-összehasonlítás indítható.";
        }
        local = LorritraLeltarForrasOlvaso.Olvas(uj);
        // Keeps Beszallito_SelectionChanged from saving the filter and rebuilding while the list
        // is refilled.
        rebuilding = true;
        beszallitoValaszto.ItemsSource = new[] { new LorritraBeszallito(0, "Minden beszállító") }
            .Concat(LorritraLeltarForrasOlvaso.Beszallitok(uj)).ToArray();
        // After a swap the saved filter is restored, otherwise the previous choice; null becomes
        // 0. A value not in the list falls back to 0.
        beszallitoValaszto.SelectedValue = (valtott ? mentettBeszallitoSzuro : elozoBeszallito).GetValueOrDefault();
        if (beszallitoValaszto.SelectedIndex < 0) beszallitoValaszto.SelectedValue = 0;
        rebuilding = false;
        changed = false;
        UjraepitParositot();
        JelolFrissHelyiAdatokat();
        FrissitRacsot();
    }
    /// <summary>
    /// Clears changed and shows when the data was last read, with a colon-separated date, plus any
    /// store error.
    /// </summary>
    private void JelolFrissHelyiAdatokat()
    {
        changed = false;
        helyiAllapot.Text = "Terméktörzs frissítve: "
            + DateTime.Now.ToString("yyyy:MM:dd HH:mm", CultureInfo.InvariantCulture)
            + (parositasTaroloHiba.Length == 0 ? "" : Environment.NewLine + parositasTaroloHiba);
    }
    /// <summary>
    /// Watches four tables and skips any that are missing. Turning it on and off must happen with
    /// the same database.
    /// </summary>
    private void Figyel(bool on)
    {
        foreach (var nev in new[] { "leltar", "termek_cikkszamok", "beszallitok", "beforr" })
        {
            if (database?.Tables[nev] is not { } tabla) continue;
            if (on)
            {
                tabla.RowChanged += ForrasValtozott;
                tabla.RowDeleted += ForrasValtozott;
                tabla.TableCleared += TablaUritve;
            }
            else
            {
                tabla.RowChanged -= ForrasValtozott;
                tabla.RowDeleted -= ForrasValtozott;
                tabla.TableCleared -= TablaUritve;
            }
        }
    }
    private void ForrasValtozott(object? sender, DataRowChangeEventArgs e) => JelolValtozast();
    private void TablaUritve(object? sender, DataTableClearEventArgs e) => JelolValtozast();
    /// <summary>
    /// DataTable events can come from any thread, so the call is marshalled. The first change
    /// updates the status and disables linking through Reszlet. Only one background refresh is
    /// queued at a time.
    /// </summary>
    private void JelolValtozast()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(JelolValtozast);
            return;
        }
        if (closed || !ready) return;
        if (!changed)
        {
            changed = true;
            helyiAllapot.Text = "Terméktörzs frissítése…";
            Reszlet();
        }
        if (helyiFrissites != null) return;
        helyiFrissites = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            helyiFrissites = null;
            // Skipped while a price is being edited; CellEditEnding calls this method again once
            // the edit ends.
            if (closed || !ready || !changed || arSzerkesztettSor != null) return;
            try
            {
                FrissitAdatbazist(false);
            }
            catch (Exception hiba)
            {
                // On failure changed stays set, so linking and price editing remain blocked until
                // a later refresh succeeds.
                changed = true;
                helyiAllapot.Text = "A terméktörzs frissítése nem sikerült: " + hiba.Message;
                Reszlet();
            }
        });
    }
    private async void Letoltes_Click(object? sender, RoutedEventArgs e) => await LetoltAsync();
    /// <summary>
    /// With a shared katalogus the download is handed over completely. Otherwise the selected
    /// source needs the "LORRITRA" tag, and the delegate runs on the thread pool under a ticket;
    /// progress and results count only while Allapot.Ervenyes accepts that ticket.
    /// </summary>
    internal async Task LetoltAsync()
    {
        if (running || closed || !LezarArSzerkesztest()) return;
        if (katalogus != null)
        {
            await katalogus.FrissitAsync(true);
            return;
        }
        if (katalogusForrasValaszto.SelectedItem is not ComboBoxItem { Tag: "LORRITRA" })
        {
            allapotSzoveg.Text = "Válasszon elérhető katalógusforrást a letöltéshez.";
            return;
        }
        // Disposed when the method ends, after the finally block has cleared cancellation, so
        // Megszakitas_Click never cancels a disposed source.
        using var cancel = new CancellationTokenSource();
        cancellation = cancel;
        running = true;
        letoltesGomb.IsEnabled = false;
        megszakitasGomb.IsEnabled = true;
        katalogusForrasValaszto.IsEnabled = false;
        FrissitBelepesiAllapotot();
        letoltesHaladas.Visibility = Visibility.Visible;
        allapotSzoveg.Text = "LORRITRA-lista letöltésének előkészítése…";
        LorritraKeresJegy? ticket = null;
        try
        {
            // Yields so the disabled buttons and the progress bar are drawn before the DataSet is
            // read.
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (closed) return;
            cancel.Token.ThrowIfCancellationRequested();
            // Passes false, so swapping the DataSet here does not cancel this same download.
            FrissitAdatbazist(false);
            ticket = Allapot.InditKeres();
            allapotSzoveg.Text = "LORRITRA-lista letöltése…";
            // Created on the UI thread, so its callbacks run there.
            var progress = new Progress<LorritraLetoltesHaladas>(p =>
            {
                if (!closed && running && Allapot.Ervenyes(ticket.Value))
                    allapotSzoveg.Text = $"Feldolgozott oldalak: {p.FeldolgozottOldalak}; felderített hivatkozások: {p.FelderitettOldalak}; termékek: {p.Termekek}; hibák: {p.Hibak}";
            });
            var eredmeny = await Task.Run(() => letoltes(progress, cancel.Token), cancel.Token);
            MutatEredmenyt(ticket.Value, eredmeny);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            if (!closed && (ticket == null || Allapot.Ervenyes(ticket.Value)))
                allapotSzoveg.Text = "A letöltés megszakítva; a korábbi lista megmaradt.";
        }
        catch (Exception hiba)
        {
            if (!closed && (ticket == null || Allapot.Ervenyes(ticket.Value)))
                allapotSzoveg.Text = "A letöltés nem sikerült; a korábbi lista megmaradt. " + hiba.Message;
        }
        finally
        {
            cancellation = null;
            running = false;
            // The close handler skipped disposal because running was still set, so it is done
            // here.
            if (closed) sajatKapcsolat.Dispose();
            else
            {
                letoltesGomb.IsEnabled = true;
                megszakitasGomb.IsEnabled = false;
                katalogusForrasValaszto.IsEnabled = true;
                letoltesHaladas.Visibility = Visibility.Collapsed;
                FrissitBelepesiAllapotot();
            }
        }
    }
    /// <summary>
    /// If the result was fetched under a session version that is no longer current, or the user is
    /// logged out, its private prices are removed first. Stale tickets are ignored.
    /// </summary>
    internal void MutatEredmenyt(LorritraKeresJegy ticket, LorritraLetoltesEredmeny result,
        bool megorizKeresot = false)
    {
        if (result.MunkamenetVerzio is { } jegyVerzio
            && (!Kapcsolat.Bejelentkezett || jegyVerzio != Kapcsolat.MunkamenetVerzio))
            result = LorritraKatalogusKapcsolat.PrivatArakNelkul(result);
        if (!ready || closed || !Allapot.Alkalmaz(ticket, result)) return;
        if (!megorizKeresot) ElrejtKeresot();
        // Each error or warning line reads "code: message — URL"; conflicts follow, each on its
        // own line.
        hibaLista.Text = string.Join(Environment.NewLine,
            result.Hibak.Concat(result.Figyelmeztetesek).Select(h => h.Kod + ": " + h.Uzenet + " — " + h.Url))
            + string.Join(Environment.NewLine, result.Utkozesek.Select(c => Environment.NewLine + "Ütközés: " + c.Tipus));
        reszlegesGomb.Visibility = Allapot.Reszleges != null ? Visibility.Visible : Visibility.Collapsed;
        // A pending partial result is reported first, then a cancelled download, then a complete
        // one; anything else counts as partial.
        allapotSzoveg.Text = Allapot.Reszleges != null
            ? "Az új letöltés részleges. A korábbi lista látható; az új részleges eredmény külön megnyitható."
            : result.Megszakitva ? "A letöltés megszakadt; az addigi részleges eredmény látható."
            : result.LetoltesTeljes ? "A felderített LORRITRA-katalógus letöltése teljes." : "Részleges LORRITRA-lista; lásd a hibákat.";
        FrissitRacsot();
    }
    /// <summary>
    /// Keeps the selected row, by key, and both scroll offsets across the ItemsSource swap. Text
    /// matches code or name, ignoring case. Filter labels without a case of their own are compared
    /// with KotesAllapot.
    /// </summary>
    private void FrissitRacsot()
    {
        if (!ready || rebuilding || arSzerkesztettSor != null) return;
        var kivalasztottKulcs = Selected?.Kulcs;
        var gOsszehasonlito = Gorgeto(lorritraRacs);
        var osszehasonlitoFuggolegesEltolodas = gOsszehasonlito?.VerticalOffset ?? 0;
        var osszehasonlitoVizszintesEltolodas = gOsszehasonlito?.HorizontalOffset ?? 0;
        rebuilding = true;
        var eredmeny = Allapot.Eredmeny;
        rows = KeszitParositottSorokat(eredmeny);
        var query = lorritraKereses.Text.Trim();
        var filter = (szuro.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Mind";
        lorritraRacs.ItemsSource = rows.Where(r =>
            (query.Length == 0 || (r.Cikkszam ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
                || r.Nev.Contains(query, StringComparison.OrdinalIgnoreCase))
            && filter switch
            {
                "Szettkomponensek" => r.Lorritra.Szettkomponens,
                "Áreltérés" => r.ArElteres is { } ae && ae != 0,
                "Egységeltérés/hiány" => !r.EgysegEgyezik,
                "Forráshiba" => r.ForrasHibas || r.Lorritra.Cikkszam == null || !r.Lorritra.NettoAr.HasValue,
                "Mind" => true,
                _ => r.KotesAllapot == filter
            }).ToArray();
        lorritraRacs.SelectedItem = lorritraRacs.Items.Cast<LorritraOsszehasonlitasSor>()
            .FirstOrDefault(r => r.Kulcs == kivalasztottKulcs);
        if (eredmeny != null)
        {
            // The source time is the latest page timestamp in the result.
            var ido = eredmeny.Oldalak.Count == 0 ? "nincs forrásidő"
                : eredmeny.Oldalak.Max(p => p.Idopont).ToLocalTime().ToString("yyyy:MM:dd HH:mm", CultureInfo.InvariantCulture);
            forrasAllapot.Text = $"Megjelenített forrás: {ido}; {(eredmeny.LetoltesTeljes ? "teljes" : "részleges")}; termékek: {eredmeny.Termekek.Count}; szettkomponensek: {eredmeny.Termekek.Count(p => p.Szettkomponens)}; ütközések: {eredmeny.Utkozesek.Count}; HTTP-kérések: {eredmeny.HalozatiKeresek}.";
        }
        rebuilding = false;
        FrissitKeresot();
        Reszlet();
        gOsszehasonlito?.ScrollToVerticalOffset(osszehasonlitoFuggolegesEltolodas);
        gOsszehasonlito?.ScrollToHorizontalOffset(osszehasonlitoVizszintesEltolodas);
    }
    /// <summary>
    /// Only products the matcher accepts are listed. In missing-code mode a supplier must be
    /// selected, and a product is listed when one of its codes for that supplier is missing from
    /// the download, ignoring case. For example, local "A1" is hidden when the download has "a1".
    /// </summary>
    private void FrissitKeresot()
    {
        if (!ready || rebuilding) return;
        var selected = (termekKeresoRacs.SelectedItem as LorritraLeltarTermek)?.Id;
        var rendezes = TablaKeresesKezelo.AktivRendezoOszlop(termekKeresoRacs);
        var irany = rendezes?.SortDirection;
        var known = Allapot.Eredmeny?.Termekek.Where(p => p.Cikkszam != null).Select(p => p.Cikkszam!).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new();
        termekKeresoRacs.ItemsSource = local
            .Where(t => parosito?.Kotheto(t.Id) == true && (!missingOnly || Supplier != null
                && t.Cikkszamok.Any(c => c.BeszallitoId == Supplier && !known.Contains(c.Kod))))
            .OrderBy(t => t.Nev).ToArray();
        // Puts back the sort direction the column had before the ItemsSource swap, then keeps the
        // previously selected id selected.
        if (rendezes != null) rendezes.SortDirection = irany;
        RendezKeresoNezetet();
        termekKeresoRacs.SelectedItem = termekKeresoRacs.Items.Cast<LorritraLeltarTermek>()
            .FirstOrDefault(t => t.Id == selected);
    }
    /// <summary>
    /// The link button needs no pending change, a row without a conflict, a target the matcher
    /// accepts, no store error and an empty KotesHiba.
    /// </summary>
    private void Reszlet()
    {
        if (!ready) return;
        if (missingOnly)
        {
            kotesGomb.IsEnabled = false;
            osszehasonlitasSzoveg.Text = "Az ebben a letöltésben nem szereplő helyi cikkszámok. Részleges letöltésből nem állapítható meg termék megszűnése.";
            kotesElonezet.Text = Supplier == null ? "Válasszon helyi beszállítót a lista megjelenítéséhez." : "";
            return;
        }
        var row = KeresettSor;
        var target = termekKeresoRacs.SelectedItem as LorritraLeltarTermek;
        var hiba = row == null || target == null ? "Válasszon LORRITRA-tételt és LELTÁR-terméket." : LorritraOsszehasonlito.KotesHiba(row.Lorritra, target);
        kotesGomb.IsEnabled = !changed && row != null && !row.ForrasHibas && target != null && parosito?.Kotheto(target.Id) == true
            && parositasTaroloHiba.Length == 0 && hiba.Length == 0;
        if (row == null)
        {
            osszehasonlitasSzoveg.Text = "Válasszon LORRITRA-tételt a felső táblázatban.";
            kotesElonezet.Text = "";
            return;
        }
        // Previews the candidate as if linked, through a with-copy that is never stored.
        var c = target != null ? row with { KotottTermek = target } : row;
        osszehasonlitasSzoveg.Text = $"{row.Cikkszam} — {row.Nev}; LORRITRA nettó: {row.LorritraAr} / {row.LorritraEgyseg}; LELTÁR: {c.LeltarNev}; nettó beszerzés: {c.LeltarAr}; eltérés: {c.ElteresSzoveg}. {row.Indok}";
        kotesElonezet.Text = hiba.Length != 0 ? hiba : $"#{target!.Id}: katalóguspárosítás ehhez a termékhez.";
        if (parositasTaroloHiba.Length != 0) kotesElonezet.Text = parositasTaroloHiba;
        if (row.ForrasHibas) kotesElonezet.Text += " A forrás termékazonossági/cikkszámütközése miatt nem menthető.";
        // Warns when another row is already linked to the same product.
        if (target != null && Allapot.Kotesek.Any(b => b.Key != row.Kulcs && b.Value == target.Id))
            kotesElonezet.Text += " Több LORRITRA-tétel ugyanahhoz a helyi termékhez kerül; ellenőrizze a változatokat.";
        if (changed) kotesElonezet.Text += " A terméktörzs frissítése folyamatban.";
    }
    private void Kotes_Click(object? sender, RoutedEventArgs e)
    {
        var row = KeresettSor;
        var target = termekKeresoRacs.SelectedItem as LorritraLeltarTermek;
        // Links only when the panel was opened for a specific row; in missing-code mode the key is
        // null, so nothing is linked.
        if (keresoLorritraKulcs != null && termekKeresoPanel.Visibility == Visibility.Visible
            && kotesGomb.IsEnabled && row != null && target != null)
            KotKatalogusTermekhez(row, target.Id);
    }
    private void LorritraSor_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (!ready || rebuilding) return;
        missingOnly = false;
        FrissitKeresot();
        Reszlet();
    }
    private void TermekSor_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (rebuilding) return;
        Reszlet();
    }
    /// <summary>
    /// Reacts only to double clicks inside a row, not on headers.
    /// </summary>
    private void TermekSor_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject original
            && ItemsControl.ContainerFromElement(termekKeresoRacs, original) is DataGridRow)
        {
            keresoOszlop?.KijelolElsoKattintottSort();
            Kotes_Click(sender, e);
        }
    }
    private void TermekKereses_Changed(object? sender, TextChangedEventArgs? e)
    {
        KeresKivalasztottOszlopban(); Reszlet();
    }
    private void LorritraSzures_Changed(object? sender, RoutedEventArgs? e) => FrissitRacsot();
    /// <summary>
    /// Rebuilds the matcher and the grid, then saves the filter unless a store error is present.
    /// </summary>
    private void Beszallito_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (!ready || rebuilding) return;
        UjraepitParositot();
        FrissitRacsot();
        if (parositasTaroloHiba.Length != 0)
        {
            allapotSzoveg.Text = parositasTaroloHiba;
            return;
        }
        try
        {
            parositasTarolo?.MentBeszallitoSzuro(Supplier);
            mentettBeszallitoSzuro = Supplier;
        }
        catch (Exception hiba)
        {
            allapotSzoveg.Text = "A katalógus beszállítószűrőjének mentése nem sikerült: " + hiba.Message;
        }
    }
    private void Megszakitas_Click(object? sender, RoutedEventArgs e)
    {
        // Stops whichever download is running: the shared one or the window's own.
        if (katalogus != null) katalogus.Megszakit();
        else cancellation?.Cancel();
    }
    /// <summary>
    /// Shows the pending partial result in place of the earlier list.
    /// </summary>
    private void Reszleges_Click(object? sender, RoutedEventArgs e)
    {
        Allapot.MutatReszlegest();
        reszlegesGomb.Visibility = Visibility.Collapsed;
        allapotSzoveg.Text = "Az új részleges lista látható.";
        FrissitRacsot();
    }
    /// <summary>
    /// Saves an explicit unlink (no product id) for the row; a row without a code is ignored.
    /// </summary>
    private void Bontas_Click(object? sender, RoutedEventArgs e)
    {
        var row = KattintottSor(sender);
        if (row == null || string.IsNullOrWhiteSpace(row.Cikkszam) || !LezarArSzerkesztest()) return;
        if (!MentParositasValtozast(d => d[row.Kulcs] = new(row.Cikkszam!, row.Nev, null))) return;
        FrissitRacsot();
        allapotSzoveg.Text = "A katalóguspárosítás bontva.";
    }
    private void Bezar_Click(object? sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Works only after a result exists. It clears the row selection and opens the panel in
    /// missing-code mode.
    /// </summary>
    private void HianyzoKodok_Click(object? sender, RoutedEventArgs e)
    {
        if (Allapot.Eredmeny == null)
        {
            allapotSzoveg.Text = "Előbb töltsön le egy katalógust.";
            return;
        }
        ElrejtKeresot();
        lorritraRacs.SelectedItem = null;
        missingOnly = true;
        termekKereses.Clear();
        termekKeresoRacs.SelectedItem = null;
        FrissitKeresot();
        termekKeresoPanel.Visibility = Visibility.Visible;
        Reszlet();
        termekKereses.Focus();
    }
    private void Termekoldal_Click(object? sender, RoutedEventArgs e)
    {
        if (KattintottSor(sender) is not { } row) return;
        // Opens the page only when LorritraHtmlFeldolgozo.Link accepts the URL; shell execution
        // hands it to the system's default handler.
        if (!LorritraHtmlFeldolgozo.Link(row.Lorritra.TermekUrl, row.Lorritra.TermekUrl.AbsoluteUri, out var uri)) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception hiba) { allapotSzoveg.Text = "A termékoldal nem nyitható meg: " + hiba.Message; }
    }
    /// <summary>
    /// Resolves the clicked element's DataContext by key to the current rows instance, because the
    /// template may still hold an older record.
    /// </summary>
    private LorritraOsszehasonlitasSor? KattintottSor(object? sender)
        => sender is FrameworkElement { DataContext: LorritraOsszehasonlitasSor row }
            ? rows.FirstOrDefault(r => r.Kulcs == row.Kulcs) : null;
    /// <summary>
    /// The cell the click came from is used to place the menu, falling back to the sender.
    /// </summary>
    private void SorKotes_Click(object? sender, RoutedEventArgs e)
    {
        var eredeti = e.OriginalSource as DataGridCell;
        if (KattintottSor(eredeti ?? sender) is not { } row) return;
        lorritraRacs.SelectedItem = row;
        MutatTalalatiListat(row, eredeti ?? sender as FrameworkElement);
        e.Handled = true;
    }
    /// <summary>
    /// Closes the panel and leaves both search modes.
    /// </summary>
    private void ElrejtKeresot()
    {
        termekKeresoPanel.Visibility = Visibility.Collapsed;
        missingOnly = false;
        keresoLorritraKulcs = null;
        termekKeresoRacs.SelectedItem = null;
    }
    private void KeresoBezar_Click(object? sender, RoutedEventArgs e) => ElrejtKeresot();
    private void Kereso_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            ElrejtKeresot();
            e.Handled = true;
        }
    }
    /// <summary>
    /// Depth-first search for the first ScrollViewer under parent.
    /// </summary>
    private static ScrollViewer? Gorgeto(DependencyObject parent)
    {
        if (parent is ScrollViewer g) return g;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (Gorgeto(VisualTreeHelper.GetChild(parent, i)) is { } hit) return hit;
        return null;
    }
}
