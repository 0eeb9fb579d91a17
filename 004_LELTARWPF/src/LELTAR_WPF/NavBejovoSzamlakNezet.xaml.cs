/*
 * Routes each barcode scan to the right row of the open receiving list for an incoming invoice,
 * and wires the control's save delegates, storage paths, filters and lifecycle. A scan is
 * normalised and matched against products and NAV rows. It then selects a row, shows a message, or
 * stores a pending pick in vonalkodSorvalasztas. The pick is checked again and applied when the
 * user clicks a NAV row, through KezelVonalkodosSorvalasztast. Both steps snapshot the DataSet,
 * the invoice and the receipt id, so a scan or click that lands after any of them changed is
 * dropped. Leallit sets bezarva, which makes scans still queued on the dispatcher do nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using ExcelDataReader;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

namespace LELTAR_WPF;

public partial class NavBejovoSzamlakNezet : UserControl
{
    /// <summary>
    /// Captures the DataSet, invoice and receipt id at call time, then handles the scan later on
    /// the dispatcher. If any of them changed meanwhile, the scan is dropped rather than applied to
    /// another receipt.
    /// </summary>
    internal void UtemezBeolvasottVonalkodot(string kod)
    {
        var db = adatbazis;
        var szamla = this.szamla;
        var bevetelezesId = munkalapBevetelezesId;
        Dispatcher.InvokeAsync(() =>
        {
            // The scan is ignored when the view is closed or hidden, or when no receipt was open
            // at scan time. It is also ignored when the receipt, invoice or DataSet differs from
            // the snapshot, or when forras() now returns a different DataSet.
            if (!bezarva && IsVisible && bevetelezesId.HasValue &&
                munkalapBevetelezesId == bevetelezesId &&
                ReferenceEquals(this.szamla, szamla) &&
                ReferenceEquals(adatbazis, db) &&
                ReferenceEquals(forras(), db))
            {
                KezelBeolvasottVonalkodot(kod);
            }
        });
    }

    internal void KezelBeolvasottVonalkodot(string vonalkod)
    {
        // An input that normalises to empty returns here, before any pending pick is cancelled, so
        // a blank scan leaves an earlier pick in place.
        var kod = VonalkodKezelo.Normalizal(vonalkod);
        if (kod.Length == 0)
        {
            return;
        }

        // A new scan always replaces any pick still waiting for a row click.
        MegszakitVonalkodSorvalasztast();
        // Outside single-list mode, or without an open receipt selected, the scan only selects a
        // matching item and never binds anything.
        if (!EgylistasNavBevetelezes || !NyitottBevetelezesKijelolve)
        {
            KijelolBeolvasottTetelt(kod);
            return;
        }

        try
        {
            // If the active cell edit cannot be committed, the scan stops here, so the selection
            // does not move away from an uncommitted edit.
            if (!RogzitAktivCellatMentesElott())
            {
                return;
            }
            // Collapses the details of the previously selected row before the selection changes.
            if (bevetelezesTetelLista.SelectedItem is BevetelezesTetelElem elozo &&
                bevetelezesTetelLista.Items.Contains(elozo))
            {
                bevetelezesTetelLista.SetDetailsVisibilityForItem(
                    elozo, Visibility.Collapsed);
            }

            var ids = VonalkodKezelo.KeresTermekIds(adatbazis, kod);
            // A barcode shared by several products is ambiguous. The panel lists them, for example
            // "#12, #40", and nothing is selected.
            if (ids.Count > 1)
            {
                MutatVonalkodPanelt($"A(z) „{kod}” vonalkód több termékhez tartozik " +
                    $"(#{string.Join(", #", ids)}).");
                return;
            }

            // This query is lazy and is evaluated again at each use below. It skips placeholder
            // rows flagged NavUresHely.
            var navSorok = bevetelezesTetelLista.Items.OfType<BevetelezesTetelElem>()
                .Where(s => !s.NavUresHely);
            if (ids.Count == 1)
            {
                // If a NAV row is already bound to the single matching product, selecting it is
                // enough.
                var meglevoSor = navSorok.FirstOrDefault(s => s.TermekId == ids[0]);
                if (meglevoSor is not null)
                {
                    KijelolVonalkodosSort(meglevoSor);
                    return;
                }

                // The barcode belongs to a product that no row uses yet, so the user is asked to
                // click the row to bind it to.
                var termek = adatbazis.Tables["leltar"].Rows.Find(ids[0]);
                InditVonalkodSorvalasztast(kod, ids[0],
                    $"Vonalkód: {kod}\r\n" +
                    $"Meglévő termék: {MunkalapKezelo.TermekHivatkozas(termek)}\r\n" +
                    "Kattints arra a NAV-sorra, amelyet ehhez a termékhez kötsz.");
                return;
            }

            // A barcode unknown to the product table but present in another open or set-aside
            // Excel receipt is refused.
            if (BevetelezesiTermekKezelo?.MasikExcelBevetelezesVonalkodja(adatbazis, kod) == true)
            {
                MutatVonalkodPanelt("A(z) „" + kod + "” vonalkód már szerepel egy nyitott vagy félretett Excel-bevételezésben.");
                return;
            }
            // Matches the row's own barcodes and its invoice line's barcodes, normalised and
            // compared case-insensitively. Take(2) is enough to tell none, one or many apart.
            var forgalmiSorok = navSorok.Where(
                s => s.NavVonalkodok
                    .Concat(s.NavSzamlatetel?.Vonalkodok ?? Array.Empty<string>())
                    .Any(v =>
                        string.Equals(kod, VonalkodKezelo.Normalizal(v),
                            StringComparison.OrdinalIgnoreCase)))
                .Take(2).ToArray();
            if (forgalmiSorok.Length == 1)
            {
                var sor = forgalmiSorok[0];
                KijelolVonalkodosSort(sor);
                // With one matching row that lacks a product, the product is created or prepared
                // at once when product creation is available.
                if (sor.NavHianyzoTermek && UjTermekLetrehozasa is not null)
                {
                    HozzarendelBeolvasottVonalkodot(sor, kod, null);
                }
                return;
            }
            if (forgalmiSorok.Length == 0)
            {
                // No row carries the barcode, so a pick with no product id waits for the user's
                // row click.
                InditVonalkodSorvalasztast(kod, null,
                    "Új vonalkód: " + kod + "\r\n" +
                    "Kattints arra a NAV-sorra, amelyhez hozzárendeled.");
                return;
            }
            MutatVonalkodPanelt("A(z) „" + kod + "” vonalkód több NAV-tételsoron szerepel. " +
                "Ellenőrizd a számla tételeit.");
        }
        catch (Exception ex)
        {
            // Any failure while resolving the scan is shown in the panel instead of propagating to
            // the scanner caller.
            MutatVonalkodPanelt("A beolvasott vonalkód nem kezelhető. " + ex.Message);
        }
    }

    private void InditVonalkodSorvalasztast(string kod, int? termekId, string uzenet)
    {
        // The pick keeps the current DataSet, invoice and receipt id so
        // KezelVonalkodosSorvalasztast can detect a later switch.
        vonalkodSorvalasztas = new(adatbazis, szamla, munkalapBevetelezesId,
            kod, termekId);
        MutatVonalkodPanelt(uzenet);
    }

    private void MutatVonalkodPanelt(string uzenet)
    {
        // The panel is built on first use only. Letrehoz returns the message text block through
        // the out parameter, and later calls reuse it together with the actions WrapPanel.
        if (navVonalkodHozzarendelesHost.Content is null)
        {
            vonalkodTermekMuveletek = new WrapPanel { Margin = new(0, 8, 0, 0) };
            var panel = BevetelezesiVonalkodHozzarendelesPanel.Letrehoz(
                MegszakitVonalkodSorvalasztast, out vonalkodHozzarendelesUzenet,
                vonalkodTermekMuveletek);
            panel.Visibility = Visibility.Visible;
            navVonalkodHozzarendelesHost.Content = panel;
        }
        // Action buttons from a previous message are removed on every call; only
        // ValasztUjVonalkodosTermekmuveletet adds new ones after this.
        vonalkodTermekMuveletek.Children.Clear();
        vonalkodHozzarendelesUzenet.Text = uzenet;
        navVonalkodHozzarendelesHost.Visibility = Visibility.Visible;
    }

    private void MegszakitVonalkodSorvalasztast()
    {
        vonalkodSorvalasztas = null;
        // The null-conditional is needed because this also runs on hide and shutdown, before the
        // panel may ever have been built.
        vonalkodTermekMuveletek?.Children.Clear();
        if (navVonalkodHozzarendelesHost is not null)
        {
            navVonalkodHozzarendelesHost.Visibility = Visibility.Collapsed;
        }
    }

    private void NavVonalkodPanel_Billentyu(object sender, KeyEventArgs e)
    {
        // Enter dismisses the visible panel and any pending pick, and the key is marked handled.
        if (e.Key == Key.Enter && navVonalkodHozzarendelesHost?.Visibility == Visibility.Visible)
        {
            MegszakitVonalkodSorvalasztast();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns false only when no pick is pending, so the caller processes the click normally.
    /// Otherwise the click is consumed, even when the pick turns out to be stale and is discarded.
    /// </summary>
    internal bool KezelVonalkodosSorvalasztast(BevetelezesTetelElem sor)
    {
        var valasztas = vonalkodSorvalasztas;
        if (valasztas is null)
        {
            return false;
        }
        // The pick is cleared first so one click uses it up, whatever the outcome below.
        MegszakitVonalkodSorvalasztast();
        // Stale picks (another DataSet, invoice or receipt, mode change, or a row no longer in the
        // list) are silently dropped.
        if (!EgylistasNavBevetelezes || !NyitottBevetelezesKijelolve ||
            !ReferenceEquals(valasztas.Adatbazis, forras()) ||
            !ReferenceEquals(valasztas.Szamla, szamla) ||
            valasztas.BevetelezesId != munkalapBevetelezesId ||
            !bevetelezesTetelLista.Items.Contains(sor))
        {
            return true;
        }

        try
        {
            var ids = VonalkodKezelo.KeresTermekIds(adatbazis, valasztas.Kod);
            // Product ids are looked up again and compared with the snapshot: exactly one matching
            // id for a known product, none for a new code. For example, a pick started with
            // TermekId 42 whose barcode now maps to [57] fails this check, and the scan is handled
            // again from scratch.
            if (ids.Count != (valasztas.TermekId.HasValue ? 1 : 0) ||
                ids.Count == 1 && ids[0] != valasztas.TermekId.GetValueOrDefault())
            {
                KezelBeolvasottVonalkodot(valasztas.Kod);
                return true;
            }
            // The same Excel-receipt check as in the scan path, repeated because the code may have
            // been added there while the pick waited.
            if (valasztas.TermekId is null &&
                BevetelezesiTermekKezelo?.MasikExcelBevetelezesVonalkodja(
                    adatbazis, valasztas.Kod) == true)
            {
                MutatVonalkodPanelt("A(z) „" + valasztas.Kod + "” vonalkód időközben megjelent egy Excel-bevételezésben.");
                return true;
            }
            // A new code clicked onto a row without a product shows two choices instead of binding
            // directly. All other cases bind immediately.
            if (valasztas.TermekId is null && sor.NavHianyzoTermek &&
                UjTermekLetrehozasa is not null)
            {
                ValasztUjVonalkodosTermekmuveletet(sor, valasztas);
            }
            else
            {
                HozzarendelBeolvasottVonalkodot(sor, valasztas.Kod, valasztas.TermekId);
            }
        }
        catch (Exception ex)
        {
            MutatVonalkodPanelt("A vonalkód hozzárendelése nem sikerült. " + ex.Message);
        }
        return true;
    }

    private void ValasztUjVonalkodosTermekmuveletet(
        BevetelezesTetelElem sor, VonalkodSorvalasztas valasztas)
    {
        // Selection without price focus may be rejected by the list. In that case, or when the row
        // has no invoice line, nothing is offered.
        KijelolVonalkodosSort(sor, false);
        if (!ReferenceEquals(bevetelezesTetelLista.SelectedItem, sor) ||
            sor.NavSzamlatetel is not { } forras)
        {
            return;
        }
        string? akadaly = HianyzoTermektetelAkadaly();
        // The obstacle message is thrown so the caller's catch block shows it in the panel.
        if (akadaly is not null) throw new InvalidOperationException(akadaly);
        MutatVonalkodPanelt("Új vonalkód: " + valasztas.Kod +
            "\r\n" + forras.TetelMegnevezes);
        // Two action buttons are added that differ only in the final argument.
        HozzaadVonalkodosTermekmuveletet(sor, valasztas, "", false);
        HozzaadVonalkodosTermekmuveletet(sor, valasztas, "", true);
    }

    private void HozzarendelBeolvasottVonalkodot(
        BevetelezesTetelElem sor, string kod, int? termekId)
    {
        // Binding proceeds only if the list actually accepted the row as its selection.
        KijelolVonalkodosSort(sor, false);
        if (!ReferenceEquals(bevetelezesTetelLista.SelectedItem, sor))
        {
            return;
        }

        // For a row without a product, a known product id reuses that product row. Otherwise a new
        // product is created from the NAV line and the scanned code, and its row is looked up by
        // the returned id, or null if none was created.
        if (sor.NavHianyzoTermek && sor.NavSzamlatetel is { } navSor)
        {
            if (termekId is { } ismert)
            {
                HianyzoTermekteteltElokeszit(tabla => tabla.Rows.Find(ismert), true, null);
                return;
            }
            if (UjTermekLetrehozasa is null)
            {
                throw new InvalidOperationException("Az új termék felvitele nem érhető el.");
            }
            HianyzoTermekteteltElokeszit(tabla =>
            {
                int? letrehozott = LetrehozNavTermeket(
                    tabla, navSor, bevetelezesTetelForras!.Value,
                    Window.GetWindow(this), null, kod);
                return letrehozott is { } id ? tabla.Rows.Find(id) : null;
            }, false, null);
            return;
        }

        // A row that already has a product only accepts a new code, and only when its TermekId is
        // positive; the barcode is then added to that product.
        if (termekId is not null || sor.TermekId <= 0)
        {
            throw new InvalidOperationException("Válassz termékkötés nélküli NAV-terméksort.");
        }
        if (KulsoVonalkodHozzaadasa is null)
        {
            throw new InvalidOperationException("A vonalkód mentése nem érhető el.");
        }
        var termekSor = adatbazis.Tables["leltar"].Rows.Find(sor.TermekId);
        // A product row that is missing, detached or deleted in the DataSet is rejected before any
        // save is attempted.
        if (termekSor is null or { RowState: DataRowState.Detached or DataRowState.Deleted })
        {
            throw new InvalidOperationException("A kiválasztott termék már nem található.");
        }
        // The row's identifiers are refreshed only when KulsoVonalkodHozzaadasa reports that the
        // barcode was stored.
        if (KulsoVonalkodHozzaadasa(termekSor, kod))
        {
            FrissitBevetelezesiTermekAzonositokat(sor.TermekId);
        }
    }

    private void KijelolVonalkodosSort(BevetelezesTetelElem sor, bool arazas = true)
    {
        // The assignment is read back because the list can keep its previous selection. Scrolling
        // and focus happen only when the row really became selected.
        bevetelezesTetelLista.SelectedItem = sor;
        if (!ReferenceEquals(bevetelezesTetelLista.SelectedItem, sor))
        {
            return;
        }
        bevetelezesTetelLista.ScrollIntoView(sor);
        // With arazas set, focus moves to the list and a price-cell focus is scheduled. Binding
        // paths pass false to keep focus where it is.
        if (arazas)
        {
            bevetelezesTetelLista.Focus();
            UtemezArazasiFokuszt();
        }
    }

    /// <summary>
    /// Accessors for attached properties, in the standard DependencyObject GetValue/SetValue form.
    /// </summary>
    public static bool GetKapcsoltSorKijelolve(DependencyObject elem) => (bool)elem.GetValue(KapcsoltSorKijelolveProperty);
    public static void SetKapcsoltSorKijelolve(DependencyObject elem, bool ertek) => elem.SetValue(KapcsoltSorKijelolveProperty, ertek);
    public static bool GetSavozottKijeloles(DependencyObject elem) => (bool)elem.GetValue(SavozottKijelolesProperty);
    public static void SetSavozottKijeloles(DependencyObject elem, bool ertek) => elem.SetValue(SavozottKijelolesProperty, ertek);

    /// <summary>
    /// When a whole row asks to be brought into view (empty target rect), the request is replaced
    /// with a 1-pixel-wide rect at the horizontal centre of the visible area. The grid then scrolls
    /// only vertically instead of jumping to the row's left edge. If the template parts are
    /// missing, or the area is narrower than 2 pixels, the default behaviour is kept.
    /// </summary>
    private void Szamlasor_LathatovaTetele(object sender, RequestBringIntoViewEventArgs e)
    {
        if (sender is not DataGridRow row || !ReferenceEquals(e.TargetObject, row) ||
            !e.TargetRect.IsEmpty || szamlaLista.Template?.FindName("DG_ScrollViewer", szamlaLista)
                is not ScrollViewer listaGorgeto ||
            listaGorgeto.Template?.FindName("PART_ScrollContentPresenter", listaGorgeto)
                is not ScrollContentPresenter kivagas ||
            kivagas.ActualWidth < 2 || row.ActualHeight <= 0)
        {
            return;
        }
        double x = kivagas.TranslatePoint(
            new Point(kivagas.ActualWidth / 2, 0), row).X;
        // If the centre falls outside the row, as with a row narrower than the viewport, the
        // default request is left unhandled.
        if (x < 0 || x + 1 > row.ActualWidth)
        {
            return;
        }
        e.Handled = true;
        row.BringIntoView(new Rect(x, 0, 1, row.ActualHeight));
    }

    internal event Action? FrissitesKerve;
    internal event Action? MegszakitasKerve;
    /// <summary>
    /// The taxpayer lookup can be replaced; by default it calls
    /// NavTesztBekuldo.LekerdezAdozotAsync.
    /// </summary>
    internal Func<string, NavKornyezet, CancellationToken, Task<NavAdozoAdatok>> ForrasAdozoLekerdezo { get; set; }
        = NavTesztBekuldo.LekerdezAdozotAsync;

    public NavBejovoSzamlakNezet(Func<DataSet?> forras, Action<DataSet> mentes)
        : this(forras, mentes, null, null) { }

    /// <summary>
    /// -1 marks that nothing has been recorded yet for these counters.
    /// </summary>
    long tomegesUtolsokentVizsgalt = -1;
    long tomegesKapcsolatiRevizio = -1;
    readonly List<DataTable> tomegesKovetettTablak = [];
    readonly HashSet<int> tomegesVedettJeloltek = [];
    readonly HashSet<(string, int, int, decimal, decimal, decimal)> ellenorzottAraranyok = [];
    readonly HashSet<JavitasiPar> elfogadottTetelparositasok = [];
    HashSet<NavBejovoTetelSor> szurtSzamlatetelek = [];
    HashSet<BevetelezesTetelElem> szurtBevetelezesiTetelek = [];
    private ForrasSzuroElem aktivForrasSzuro = MindenForras;
    private readonly HashSet<int> koltseghezKapcsoltBevetelezesek = [];
    readonly MunkalapAutomatikusMentesKezelo navPiszkozatMentes = new();
    readonly Dictionary<JavitasiPar, TermekJavitas> mentendoNavPiszkozatok = [];
    HashSet<string> jeloltKoltsegAdoszamok = new(StringComparer.Ordinal);
    IReadOnlyList<NavTetelPar> tetelParok = Array.Empty<NavTetelPar>();
    NavBejovoNezetKijeloles mentettKijeloles = new();
    string parositasHiba = "";
    HashSet<(int bevetelezesId, string navszam, bool osszes)> jeloltKapcsolatok = new();
    HashSet<(int bevetelezesId, string navszam, bool osszes)> osszesitettKapcsolatok = new();
    int[] kozosBevetelezesIds = Array.Empty<int>();
    NavUgyletBizonylat[] ugyletBizonylatok = Array.Empty<NavUgyletBizonylat>();
    IReadOnlyList<string> kivonatok = Array.Empty<string>();
    HashSet<string> nemElerhetoSzamlak = new(StringComparer.Ordinal);

    /// <summary>
    /// The main list and the item panel start at a 4:1 star height ratio.
    /// </summary>
    GridLength foListaMagassag = new(4, GridUnitType.Star);
    GridLength tetelPanelMagassag = new(1, GridUnitType.Star);

    /// <summary>
    /// The NAV environment is read once, when the control is created.
    /// </summary>
    NavKornyezet Kornyezet { get; } = NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet();

    internal NavBejovoSzamlakNezet(Func<DataSet?> forras, Action<DataSet> mentes,
        Func<NavSzamlaKivonat, NavKornyezet, CancellationToken, Task<NavBejovoSzamla>>? reszletLekero,
        Func<string>? adatbazisKulcsLekero = null, string? kapcsolatokGyokere = null,
        Action<DataSet>? forrasKapcsolatMentese = null,
        Action<DataSet>? ujForrasMentese = null,
        Action<DataSet>? koltsegPotlasMentese = null,
        Action? mentestKovetoFrissites = null, Action<DataSet, bool>? partnerMentes = null)
    {
        // Only forras and mentes are required. The partial save delegates fall back to atomic
        // SqliteAdatbazisService saves.
        this.forras = forras ?? throw new ArgumentNullException(nameof(forras));
        this.mentes = mentes ?? throw new ArgumentNullException(nameof(mentes));
        this.forrasKapcsolatMentese = forrasKapcsolatMentese ??
            (db => SqliteAdatbazisService.MentBeszallitoAdoszamotAtomikusan(db));
        this.ujForrasMentese = ujForrasMentese ??
            (db => SqliteAdatbazisService.MentUjBeszallitotAtomikusan(db));
        this.koltsegPotlasMentese = koltsegPotlasMentese ?? (db =>
            SqliteAdatbazisService.MentNavBevetelezesKoltsegetAtomikusan(db));
        this.mentestKovetoFrissites = mentestKovetoFrissites;
        this.partnerMentes = partnerMentes ?? NavKoltsegBesorolas.MentPartner;
        this.adatbazisKulcsLekero = adatbazisKulcsLekero ??
            (() => NavAdatbazisHatokor.Olvas(
                AktivAdatbazisFajlKezelo.AktivAdatbazisUt()));
        // The fallback root applies only to this.kapcsolatokGyokere. koltsegGyoker and the layout
        // and list-view file paths below test the parameter itself. With no parameter they
        // therefore use NavKoltsegTarolo's default root, or null paths.
        this.kapcsolatokGyokere = kapcsolatokGyokere ??
            Path.Combine(LeltarKozosUtvonalak.GyokerKonyvtarUt,
                "NAV-bevetelezes-kapcsolatok");
        koltsegGyoker = kapcsolatokGyokere is null
            ? NavKoltsegTarolo.AlapertelmezettGyoker
            : Path.Combine(kapcsolatokGyokere, "KoltsegBesorolas");
        // The default detail loader runs on the thread pool and checks cancellation first. It
        // serves details only from tarolo and throws a user-facing message when they are not
        // downloaded yet.
        this.reszletLekero = reszletLekero ?? ((item, _, ct) => Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            return tarolo is { } teljesTarolo && teljesTarolo.VanReszlet(item)
                ? teljesTarolo.Reszlet(item)
                : throw new InvalidOperationException(
                    "A számlatételek még nincsenek letöltve. A háttérfrissítés után megnyithatók.");
        }, ct));
        // InitializeComponent must run before the named controls below are wired.
        this.InitializeComponent();

        DataGridKotesCella.AddAktivalasHandler(
            bevetelezesTetelLista, NavMunkalapKotesAktivalva);
        BeszallitoValasztoKereses.Csatol<BeszallitoAdat>(
            beszallitoValaszto, f => f.Nev, f => f.Felirat);
        BeszallitoValasztoKereses.Csatol<ForrasSzuroElem>(
            forrasSzuroValaszto, f => f.TeljesNev, f => f.Felirat);
        InicializalMunkalapOszlopKijelzest();
        LayoutUpdated += MeretezAttekintoFejleceket;
        DataGridKozosFejlec.Csatol(tetelLista, kedvezmenyAranyOszlop, kedvezmenyOsszegOszlop,
            "Kedvezmény");
        // Items that are not BevetelezesTetelElem are always shown. Receipt rows must pass the
        // base visibility rule and not be in szurtBevetelezesiTetelek.
        bevetelezesTetelLista.Items.Filter = elem =>
            elem is not BevetelezesTetelElem s ||
            (BevetelezesiTetelAlapbolLathato(s) && !szurtBevetelezesiTetelek.Contains(s));
        ((INotifyCollectionChanged)bevetelezesTetelLista.Items).CollectionChanged += BevetelezesiTetelSorrendValtozott;
        InicializalSplittereket(kapcsolatokGyokere is null
            ? null : Path.Combine(kapcsolatokGyokere, "datagrid_oszlopsorrend.json"));
        listaNezetBeallitasFajlUt = kapcsolatokGyokere is null
            ? null : Path.Combine(kapcsolatokGyokere, "lista_nezetek.json");
        KoltsegSzuro = ListaNezetBeallitasTarolo.BetoltFajlbol(
            listaNezetBeallitasFajlUt).NavBejovoKoltsegNezet;
        BetoltParositasSzurot();
        FrissitKategoriaGombokat();
        FrissitKategoriaElrendezest();

        if (Kornyezet == NavKornyezet.Teszt) tesztNavFelirat.Visibility = Visibility.Visible;
        // The database swap check runs once at construction with false and again with true on each
        // Loaded.
        EllenorizAdatbazisCseret(false);
        Loaded += (_, _) =>
        {
            EllenorizAdatbazisCseret(true);
            FolytatVaroSzamlaparKijelolest();
            UtemezTomegesEgyeztetest();
        };
        // Hiding the view cancels a pending barcode pick. Showing it reloads pairing and cost data
        // and resumes a waiting selection. It also reschedules the autosave if the pending
        // correction is still the one being edited.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                MegszakitVonalkodSorvalasztast();
                return;
            }
            BetoltParositas(true);
            BetoltKoltseg(true);
            FolytatVaroSzamlaparKijelolest();
            if (automatikusanMentendoJavitas is not null && ReferenceEquals(
                    automatikusanMentendoJavitas, termekJavitas))
            {
                UtemezAutomatikusJavitasMentest(automatikusMentesVisszatoltesbol);
            }
        };
        // Any mouse, wheel or key input on the invoice list clears varoBevetelezesId, so a waiting
        // selection no longer overrides the user's own navigation.
        szamlaLista.PreviewMouseDown += (_, _) => varoBevetelezesId = null;
        szamlaLista.PreviewMouseWheel += (_, _) => varoBevetelezesId = null;
        szamlaLista.PreviewKeyDown += (_, _) => varoBevetelezesId = null;
    }

    /// <summary>
    /// Pending UI work is cancelled and the selection saved before bezarva is set. From then on,
    /// scans still queued by UtemezBeolvasottVonalkodot are ignored, and background lookups, bulk
    /// matching and the date scroller are stopped.
    /// </summary>
    internal void Leallit()
    {
        MegszakitVonalkodSorvalasztast();
        TorolHalasztottBevetelezesiTetelfrissitest();
        LeallitAutomatikusJavitasMentest();
        MentNezetKijelolest(mentettKijeloles);
        bezarva = true;
        LayoutUpdated -= MeretezAttekintoFejleceket;
        forrasAdozoKereses?.Cancel();
        LeallitTomegesEgyeztetest();
        Megszakit();
        datumGorgeto?.Leallit();
    }
}
