/*
 * Sets up the main window's frame and manages the active database. The constructor builds the
 * hand-written element tree, labels it, adds the frame elements and wires events, in an order the
 * later steps rely on. BetoltAdatbazis loads or creates the active database at startup. Every
 * later replacement (import, file load, switch to empty) goes through AtveszAdatbazist, which
 * adopts the new DataSet only after it loaded successfully. Replacement is refused while work
 * sheets or a NAV entry are still open. The rest covers header navigation, the animation setting,
 * the opacity fade and user32/gdi32 imports.
 */
using System.Data;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR_WPF.Licenc;
using Microsoft.Win32;

namespace LELTAR_WPF;

/// <summary>
/// A főablak kerete: konstruktor, az aktív adatbázis betöltése és cseréje, az ablakkeret állapota,
/// a natív hívások és a keret menüinek kezelői.
/// </summary>
public partial class MainWindow
{
    // --- Aktív adatbázis és indulás -------------------------------------

    private DataSet _adatbazis = null!;
    private bool closeAnimationPlayed;
    private bool szabalyosBezarasEngedelyezve;
    private bool elozoFutasJelzeseMegjelent;
    private bool indulasiAnimacioContentRenderedreVar;
    private bool indulasiAnimacioMarElindult;

    // --- Saját ablakkeret: maximalizált / ablakos elrendezés, mozgatás, méretezés ---

    private const double BelsoAblakMinimalisSzelesseg = 600;
    private const double BelsoAblakMinimalisMagassag = 350;
    private const double BelsoAblakSarokSugar = 8;
    private const double BelsoAblakDiszKeretVastagsag = 1;
    /// <summary>
    /// Named Win32 values: a window message, a system command and four GetSystemMetrics indices,
    /// for use with the imports at the end of the file.
    /// </summary>
    private const int WmSysCommand = 0x0112;
    private const int ScMinimize = 0xF020;
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;

    private bool maximizedMode;
    private double windowedLeft;
    private double windowedTop;
    private double windowedWidth;
    private double windowedHeight;
    private bool windowBoundsAnimationRunning;
    private bool restoreMaximizedAfterMinimize;
    private HwndSource? mainWindowHwndSource;
    private bool sajatMinimalizalasEngedelyezve;
    private bool talcaraAnimacioFut;
    private bool interaktivAblakMozgatas;
    private bool sajatAblakMozgatasAktiv;
    private UIElement? sajatAblakMozgatastFogoElem;
    private Point sajatAblakFogasiEltolas;
    private double sajatAblakUtolsoBal;
    private double sajatAblakUtolsoFelso;
    private bool sajatAblakMeretezesAktiv;
    private FrameworkElement? sajatAblakMeretezestFogoElem;
    private string? sajatAblakMeretezesIrany;
    private Point sajatAblakMeretezesUtolsoEgerHely;
    private Point sajatAblakMeretezesFogasiEltolas;

    // --- Asztali háttér a belső ablak mögött ---------------------------------

    private const string HatterFuggolegesHelyRegisztraciosNev = "HatterFuggolegesHelySzazalek";
    private const string HatterFuggolegesEltolasRegisztraciosNev = "HatterFuggolegesEltolasPixel";
    private const string FoAblakAnimaciokRegisztraciosNev = "FoAblakAnimaciok";
    /// <summary>
    /// Background settings live under a Hatter subkey of the shared settings key.
    /// </summary>
    private static readonly string HatterBeallitasokRegisztraciosKulcs =
        LeltarProgramValtozatKezelo.KozosBeallitasRegisztraciosKulcs + @"\Hatter";

    private AsztalHatterElhelyezes asztalHatterElhelyezes;
    private BitmapSource? asztalHatterForrasKep;
    private Color asztalHatterSzin;
    private int asztalHatterFuggolegesHelySzazalek;
    private int asztalHatterFuggolegesEltolasPixel;
    private DrawingGroup? asztalHatterMonitorRajz;
    private KepernyoTeglalap asztalHatterMonitorKepTerulet;
    private bool asztalHatterMonitorKepErvenyes;
    private bool asztalHatterFrissitesVarakozik;
    private bool hatterPozicionalasSpaceLenyomva;
    /// <summary>
    /// Null until the animation setting is first read; after that it caches the stored value.
    /// </summary>
    private bool? foAblakAnimaciokEngedelyezve;
    private MenuItem? foAblakAnimacioMenu;

    /// <summary>Az indulási, tálcára tételi és méretváltási animációk; a beállítás a háttérbeállítások mellett tárolódik.</summary>
    private bool FoAblakAnimaciokEngedelyezve
    {
        // The stored value is read once through OlvasHatterBeallitast, passing 1, and any nonzero
        // result counts as enabled; later reads return the cached value. Setting the property
        // updates the cache and stores 1 or 0.
        get => foAblakAnimaciokEngedelyezve ??= OlvasHatterBeallitast(FoAblakAnimaciokRegisztraciosNev, 1) != 0;
        set
        {
            foAblakAnimaciokEngedelyezve = value;
            MentiHatterBeallitast(FoAblakAnimaciokRegisztraciosNev, value ? 1 : 0);
        }
    }

    /// <summary>
    /// Construction order matters: the named elements must exist before FeliratozElemeket and
    /// BekotKeretElemeket use them. The labelling runs first, so its index-based loops see only the
    /// built items and not the Kilépés item or the table-close button appended afterwards.
    /// </summary>
    public MainWindow()
    {
        // MainWindow.xaml: címsor, méretek, billentyűk, előre-hátra parancsok, Closing és KeyDown, stílus.
        InitializeComponent();
        // A kézzel írt elemfa a menük és gombok eseménykezelőivel.
        FelepitElemeket();
        // A belső ablakot, a címsort és a méretező fogantyúkat a program maga rajzolja az asztali háttér elé.
        WindowStyle = WindowStyle.None;
        // NoResize turns off system resizing; the eight handles added in BekotKeretElemeket take
        // its place.
        ResizeMode = ResizeMode.NoResize;
        FeliratozElemeket();
        BekotKeretElemeket();

        // Window lifecycle handlers; LocationChanged and SizeChanged both go to the same handler.
        SourceInitialized += MainWindow_SourceInitialized;
        StateChanged += MainWindow_StateChanged;
        ContentRendered += MainWindow_ContentRendered;
        LocationChanged += MainWindow_HelyVagyMeretValtozott;
        SizeChanged += MainWindow_HelyVagyMeretValtozott;
        Closed += MainWindow_Closed;

        // Requests from the document viewer are routed to this window. NavKimenoKeszletMentes is
        // assigned rather than subscribed, so the assignment replaces any earlier value.
        bizonylatMegjelenito.BezarasKerve += BizonylatMegjelenito_BezarasKerve;
        bizonylatMegjelenito.KeresesiEladasMegnyitasaKerve += BizonylatMegjelenito_KeresesiEladasMegnyitasaKerve;
        bizonylatMegjelenito.KeresesiBevetelezesMegnyitasaKerve += BizonylatMegjelenito_KeresesiBevetelezesMegnyitasaKerve;
        bizonylatMegjelenito.NavKimenoFrissitesKerve += NavKimenoFrissitesInditasa;
        bizonylatMegjelenito.NavKimenoMegszakitasKerve += NavKimenoFrissitesLeallitasa;
        bizonylatMegjelenito.NavKimenoKeszletMentes = MentNavKimenoTermekKoteseket;
        navSzamlaOsszehasonlito.BezarasKerve += NavSzamlaOsszehasonlito_BezarasKerve;
        szallitolevelEloNezet.BezarasKerve += SzallitolevelEloNezet_BezarasKerve;
        // Registered with handledEventsToo, so the handler also runs when a child element has
        // already marked the left-button press as handled.
        jobbTablaGrid.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(JobbTablaGrid_MouseLeftButtonDown), true);
        munkalapKezelo.EladasRacsLetrehozva += MunkalapKezelo_EladasRacsLetrehozva;
        munkalapKezelo.TermekKivalasztva += MunkalapKezelo_TermekKivalasztva;

        FeliratkozikMunkalapEsemenyekre();
        FeliratkozikVonalkodBevitelre();
        InicializalLicencKijelzest();
        InicializalKontrasztosNezetet();
        BekotNapiKeszleterteket();
        BekotTermekTablaSorSzerkesztot();
    }

    /// <summary>
    /// A kézzel írt elemfa kiegészítése: verziófelirat, importkísérleti jel, a belső ablak méretező fogantyúi,
    /// a mentetlen munkalapok listájának ugrógombjai, a táblanézet bezárása és a kilépés menüpont.
    /// </summary>
    private void BekotKeretElemeket()
    {
        programVerzioFelirat.Text = LeltarProgramValtozatKezelo.MegjelenitettVerzio;
        importKiserletIkon.Visibility = LeltarProgramValtozatKezelo.ImportKiserlet ? Visibility.Visible : Visibility.Collapsed;
        importKiserletIkon.Source = IconKezelo.IkonKeszito.JelIkon("I", Color.FromRgb(0xB2, 0x6A, 0x00));
        importKiserletIkon.ToolTip = LeltarProgramValtozatKezelo.ProgramNev;

        // Eight transparent resize handles: edge handles stretch along their side and are 6 thick,
        // and corner handles are 6 × 6. All eight share the same three mouse handlers, so the
        // direction name in Tag, such as BalFelso, is what tells them apart.
        foreach ((string irany, HorizontalAlignment vizszintes, VerticalAlignment fuggoleges, Cursor kurzor) in new[]
        {
            ("Bal", HorizontalAlignment.Left, VerticalAlignment.Stretch, Cursors.SizeWE),
            ("Jobb", HorizontalAlignment.Right, VerticalAlignment.Stretch, Cursors.SizeWE),
            ("Felso", HorizontalAlignment.Stretch, VerticalAlignment.Top, Cursors.SizeNS),
            ("Also", HorizontalAlignment.Stretch, VerticalAlignment.Bottom, Cursors.SizeNS),
            ("BalFelso", HorizontalAlignment.Left, VerticalAlignment.Top, Cursors.SizeNWSE),
            ("JobbAlso", HorizontalAlignment.Right, VerticalAlignment.Bottom, Cursors.SizeNWSE),
            ("JobbFelso", HorizontalAlignment.Right, VerticalAlignment.Top, Cursors.SizeNESW),
            ("BalAlso", HorizontalAlignment.Left, VerticalAlignment.Bottom, Cursors.SizeNESW),
        })
        {
            Border fogantyu = new()
            {
                Tag = irany,
                Background = Brushes.Transparent,
                HorizontalAlignment = vizszintes,
                VerticalAlignment = fuggoleges,
                Width = vizszintes == HorizontalAlignment.Stretch ? double.NaN : 6,
                Height = fuggoleges == VerticalAlignment.Stretch ? double.NaN : 6,
                Cursor = kurzor
            };
            fogantyu.MouseLeftButtonDown += BelsoAtmeretezo_MouseLeftButtonDown;
            fogantyu.MouseLeftButtonUp += BelsoAtmeretezo_MouseLeftButtonUp;
            fogantyu.LostMouseCapture += BelsoAtmeretezo_LostMouseCapture;
            belsoAtmeretezoFogantyuk.Children.Add(fogantyu);
        }

        // The unsaved-sheet list uses a code-built template. Each item becomes a button whose
        // content is bound to Felirat and whose Tag is bound to Kulcs, and every generated button
        // routes its Click to MentetlenMunkalapUgras_Click, which can read the key from Tag.
        FrameworkElementFactory ugroGomb = new(typeof(Button));
        ugroGomb.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(nameof(MentetlenMunkalapListaElem.Felirat)));
        ugroGomb.SetBinding(TagProperty, new System.Windows.Data.Binding(nameof(MentetlenMunkalapListaElem.Kulcs)));
        ugroGomb.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(MentetlenMunkalapUgras_Click));
        mentetlenMunkalapLista.ItemTemplate = new DataTemplate { VisualTree = ugroGomb };

        // Appends a close button to the table search panel. This runs after FeliratozElemeket, so
        // that method's search for the first other button cannot find this one.
        if (tablaKeresoPanel.Child is Panel tablaKereso)
        {
            Button tablaBezaras = new() { Content = "Bezárás" };
            tablaBezaras.Click += TablaMegjelenitoBezar_Click;
            tablaKereso.Children.Add(tablaBezaras);
        }

        // Kilépés goes after the labelled settings items, so it falls outside the label array's
        // indices.
        if (beallitasokGomb.ContextMenu is { } beallitasokMenu)
        {
            MenuItem kilepes = new() { Header = "Kilépés" };
            kilepes.Click += KilepesMenu_Click;
            beallitasokMenu.Items.Add(kilepes);
        }
    }

    /// <summary>
    /// A kézzel írt elemfa feliratai és a kezelők által olvasott Tag-értékek (táblanevek, háttéreltolás lépései),
    /// az elemfa felépítési sorrendjében.
    /// </summary>
    private void FeliratozElemeket()
    {
        beallitasokGomb.Content = "Beállítások";
        // Labels are matched to menu items by position, so inserting or reordering an item in the
        // element tree needs the same change here. The loop stops at the shorter of the two lists,
        // and a non-MenuItem entry, such as a separator, still uses up an index.
        string[] beallitasFeliratok =
        {
            "Adatimport…", "Kész vagy régebbi adatbázis betöltése…", "Üres adatbázisra váltás…",
            "Visszaváltás korábbi állapotra…", "Munkalap megjelenése…", "Licenc…", "Offline bizonylatok átvétele",
            "Készletérték", "Készletérték árvisszakereséssel (FIFO)", "Napi készletérték-grafikon",
            "LORRITRA-összehasonlítás", "Offline terméktörzs frissítése", "Levelezés…", "Nyomtatók…",
            "ÁFA-beállítások", "Számlakibocsátó adatai…", "NAV-kapcsolat…", "NAV eÁFA…", "NAV adószámla…",
            "Adóhatósági ellenőrzési adatszolgáltatás…", "Technikai érvénytelenítés…", "Biztonsági mentés helye…",
            "Vonalkód-diagnosztika…", "Számlázási időmérés"
        };
        if (beallitasokGomb.ContextMenu is { } beallitasokMenu)
        {
            for (int i = 0; i < beallitasFeliratok.Length && i < beallitasokMenu.Items.Count; i++)
            {
                if (beallitasokMenu.Items[i] is MenuItem elem)
                    elem.Header = beallitasFeliratok[i];
            }
        }

        // The timing menu item becomes checkable, so clicking it toggles its check mark.
        szamlazasIdomeresMenu.IsCheckable = true;
        (string Felirat, string Ertek)[] hatterLepesek =
        {
            ("Feljebb 1 px", "-1"), ("Lejjebb 1 px", "1"), ("Feljebb 10 px", "-10"), ("Lejjebb 10 px", "10"),
            ("Felülre", "set:0"), ("Középre", "set:50"), ("Alulra", "set:100")
        };
        // Tag holds what a handler reads for each step: a signed pixel step matching the label, or
        // a set: prefix with 0, 50 or 100 for top, middle and bottom. StaysOpenOnClick keeps the
        // submenu open for repeated steps.
        for (int i = 0; i < hatterLepesek.Length && i < hatterFuggolegesHelyMenu.Items.Count; i++)
        {
            if (hatterFuggolegesHelyMenu.Items[i] is MenuItem elem)
            {
                elem.Header = hatterLepesek[i].Felirat;
                elem.Tag = hatterLepesek[i].Ertek;
                elem.StaysOpenOnClick = true;
            }
        }

        (RadioButton Gomb, string Felirat)[] fejlecGombok =
        {
            (fejlecMunkalapGomb, "Munkalap"), (fejlecSzallitolevelekGomb, "Szállítólevelek"),
            (fejlecBevetelezesekGomb, "Bevételezések"), (fejlecNavBejovoGomb, "NAV bejövő"),
            (fejlecNyugtakGomb, "Nyugták"), (fejlecSzamlakGomb, "Számlák"), (fejlecNavKiolvasasGomb, "NAV kiolvasás"),
            (fejlecLeltarozasGomb, "Leltározás"), (fejlecTablakGomb, "Táblák"), (fejlecCimkesablonokGomb, "Címkesablonok")
        };
        // A shared GroupName makes the header buttons mutually exclusive; SzomszedosFejlecGomb
        // takes the first checked one as the current view.
        foreach ((RadioButton gomb, string felirat) in fejlecGombok)
        {
            gomb.Content = felirat;
            gomb.GroupName = "Fejlec";
        }

        // The three glyph strings of Segoe MDL2 Assets go, in order, to the first three buttons of
        // the window-control panel.
        FontFamily ablakGombBetu = new("Segoe MDL2 Assets");
        string[] ablakGombJelek = { "\uE921", "\uE922", "\uE8BB" };
        Button[] ablakGombok = ablakKezeloGombok.Children.OfType<Button>().ToArray();
        for (int i = 0; i < ablakGombJelek.Length && i < ablakGombok.Length; i++)
        {
            ablakGombok[i].FontFamily = ablakGombBetu;
            ablakGombok[i].Content = ablakGombJelek[i];
        }

        // Tag carries the table name for the handlers. The label is fixed text for two names and
        // otherwise the name with its first letter upper-cased, e.g. partnerek → Partnerek.
        string[] balTablak = { "beszallitok", "kategoria", "partnerek", "koltsegpartnerek", "bevetelezesek", "szamlak", "nyugtak" };
        Button[] balTablaGombok = balTablaGombokPanel.Children.OfType<Button>().ToArray();
        for (int i = 0; i < balTablak.Length && i < balTablaGombok.Length; i++)
        {
            balTablaGombok[i].Tag = balTablak[i];
            balTablaGombok[i].Content = balTablak[i] switch
            {
                "beszallitok" => "Beszállítók",
                "koltsegpartnerek" => "Költségpartnerek",
                string nev => char.ToUpperInvariant(nev[0]) + nev[1..]
            };
        }

        string[] csoportosFeliratok =
        {
            "Kategóriaváltás…", "ÁFA beállítása…", "FAD bekapcsolása", "FAD kikapcsolása", "Mértékegység beállítása…",
            "Készletkezelés bekapcsolása", "Készletkezelés kikapcsolása", "Minimumkészlet…", "Nem kívánatos",
            "Nem kívánatos jelölés törlése", "Beszállító beállítása…", "Alternatív beszállító hozzáadása…",
            "Logikai termék létrehozása…", "Logikai termékhez rendelés…", "Leválasztás a logikai termékről",
            "Logikai termék törlése", "Aktiválás", "Inaktiválás", "Törlés"
        };
        if (termekCsoportosMuveletekGomb.ContextMenu is { } csoportosMenu)
        {
            for (int i = 0; i < csoportosFeliratok.Length && i < csoportosMenu.Items.Count; i++)
            {
                if (csoportosMenu.Items[i] is MenuItem elem)
                    elem.Header = csoportosFeliratok[i];
            }
        }

        (CheckBox Szuro, string Felirat)[] termekSzurok =
        {
            (termekTranzakcioSohaSzuroCheck, "Soha nem mozgott"), (termekTranzakcioIdoszakonKivulSzuroCheck, "Időszakon kívül"),
            (termekTranzakcioIdoszakbanSzuroCheck, "Időszakban"), (termekLeltarozandoSzuroCheck, "Leltározandó")
        };
        foreach ((CheckBox szuro, string felirat) in termekSzurok)
            szuro.Content = felirat;
        if (termekSzuroPanel.Child is Panel szuroPanel && szuroPanel.Children.OfType<Button>().FirstOrDefault() is { } szuresTorlese)
            szuresTorlese.Content = "Szűrés törlése";
        // Picks the first button in the search panel that is neither the master-data entry button
        // nor the bulk-operation button; this relies on the close button not having been added
        // yet.
        if (tablaKeresoPanel.Child is Panel keresoPanel
            && keresoPanel.Children.OfType<Button>().FirstOrDefault(gomb => gomb != tablaTorzsFelvitelGomb && gomb != termekCsoportosMuveletekGomb) is { } rendelesiJavaslat)
            rendelesiJavaslat.Content = "Rendelési javaslat";
        if (mentetlenMunkalapPopup.Child is Panel mentetlenPanel && mentetlenPanel.Children.OfType<Button>().FirstOrDefault() is { } ertem)
            ertem.Content = "Értem";
        if (navTortenetiAllapotKartya.Child is Panel navAllapotPanel && navAllapotPanel.Children.OfType<Button>().FirstOrDefault() is { } navAllapotBezaras)
            navAllapotBezaras.Content = "Bezárás";

        // The tab Tag values identify the product and partner tables.
        jobbTablaFulek.Items.Add(new TabItem { Header = "Termékek", Tag = "leltar" });
        jobbTablaFulek.Items.Add(new TabItem { Header = "Partnerek", Tag = "partnerek" });
        termekTablaKeresesCimke.Text = "Keresés:";
        partnerTablaKeresesCimke.Text = "Keresés:";
        csakBeszallitokKapcsolo.Content = "Csak beszállítók";
        termekCsoportosMuveletekGomb.Content = "Csoportos műveletek";
        kontrasztosNezetGomb.Content = "Kontrasztos nézet";
        oszlopSzelessegAutoKapcsolo.Content = "Oszlopszélesség - Fix";
    }

    /// <summary>Induláskor megnyitott visszaváltás (a --visszavaltas indítás): a főablak nem jelenik meg előtte.</summary>
    internal void MegnyitVisszavaltastIndulaskor() => MegnyitVisszavaltast();

    /// <summary>
    /// Az aktív adatbázis betöltése a program saját sémaellenőrzésével; első indításkor üres adatbázis készül.
    /// </summary>
    private bool BetoltAdatbazis()
    {
        // A startup target path, if set, is used once and then cleared, so later calls fall back
        // to the stored active path.
        string aktivUt = App.IndulasiAdatbazisCelutvonalPeldanya ?? AktivAdatbazisFajlKezelo.AktivAdatbazisUt();
        App.IndulasiAdatbazisCelutvonalPeldanya = null;
        try
        {
            // Only a missing file triggers creation of an empty database. I/O and access errors
            // stop the load with a message, and other exceptions are not caught here.
            if (!File.Exists(aktivUt))
                LetrehozUresAdatbazist(aktivUt);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            FelhasznaloiUzenetMegjelenitese("Az első indításhoz szükséges üres adatbázis nem hozható létre.\r\n\r\n" + ex.Message,
                "Adatbázis", MessageBoxImage.Error);
            return false;
        }

        if (!SqliteAdatbazisService.TryLoadActiveDatabase(aktivUt, out DataSet adatbazis, out string hibaUzenet))
        {
            FelhasznaloiUzenetMegjelenitese("Az aktív adatbázis nem tölthető be.\r\n\r\n" + hibaUzenet,
                "Adatbázis", MessageBoxImage.Error);
            return false;
        }

        // After a successful load, the DataSet is adopted first, and then the daily backup and the
        // Excel autosave start. Any failure before this point returns false with nothing adopted.
        AlkalmazAdatbazist(adatbazis);
        KeszitNapiAutomatikusBiztonsagiMentest();
        InditExcelAutomatikusMentest();
        return true;
    }

    private static void LetrehozUresAdatbazist(string ut)
    {
        // GetFullPath lets a relative path resolve to a directory, which is created if missing
        // before the empty database built from the schema target is saved.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ut))!);
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(AdatbazisSemaKezelo.CreateDatabaseBuildTarget()), ut);
    }

    /// <summary>A betöltött vagy átvett adatbázis lesz a munka alapja; minden tőle függő nézet és háttérmunka újraindul.</summary>
    private void AlkalmazAdatbazist(DataSet adatbazis)
    {
        // The field is set first so that every dependent step below sees the new DataSet; the
        // shared issuer-settings connection is notified only when one exists.
        _adatbazis = adatbazis;
        SzamlakibocsatoBeallitasTarolo.KozosKapcsolat?.BetoltottAdatbazis(adatbazis);
        NapiKeszletertekAdatbazisValtott();
        BekotOfflineTermektorFrissitest();
        FrissitAdatbazisFuggoNezeteket();
        UtemezMunkalapPiszkozatFolytatast();
        UtemezOfflineBizonylatAtvetelt(adatbazis);
        InditPartnerNevIdezojelEllenorzest(adatbazis);
    }

    /// <summary>
    /// Refreshes the views that read the database: dependent views after master-data changes, the
    /// table viewer, the NAV inbound views and the header selection.
    /// </summary>
    private void FrissitAdatbazisFuggoNezeteket()
    {
        FrissitFuggoNezetekTorzsValtozasUtan();
        FrissitTablaMegjelenito();
        FrissitBejovoNavNezeteket();
        FrissitFejlecKijelolestAktivNezetAlapjan();
    }

    /// <summary>
    /// Comparing with true treats a missing manager or view as having nothing open.
    /// </summary>
    private bool VanAdatbazisCserehezLezarandoMunkafelulet =>
        munkalapKezelo?.VanAdatbazisCserehezLezarandoMunkafelulet == true
        || navBejovoSzamlakNezet?.VanMentetlenNavBevitel == true;

    private void FrissitAdatbazisMuveletMenuket()
    {
        // The load and switch-to-empty menu items are enabled only while no work surface blocks
        // replacement.
        bool cserelheto = !VanAdatbazisCserehezLezarandoMunkafelulet;
        if (adatbazisBetoltesCsereMenu != null)
            adatbazisBetoltesCsereMenu.IsEnabled = cserelheto;
        if (uresAdatbazisraValtasMenu != null)
            uresAdatbazisraValtasMenu.IsEnabled = cserelheto;
    }

    /// <summary>
    /// Returns true when nothing blocks replacement; otherwise it shows a warning under the given
    /// title and returns false, and the caller aborts.
    /// </summary>
    private bool AdatbazisCserehezMunkafeluletekLezarva(string cim)
    {
        if (!VanAdatbazisCserehezLezarandoMunkafelulet)
            return true;

        FelhasznaloiUzenetMegjelenitese(
            "Előbb zárd le vagy mentsd a nyitott munkalapokat és a NAV-bevételezést.",
            cim,
            MessageBoxImage.Warning);
        return false;
    }

    /// <summary>Egy kész (felépített vagy régebbi, migrált) adatbázis átvétele az aktív adatbázis helyére.</summary>
    private void AtveszAdatbazist(string forrasUt, string cim)
    {
        KeszAdatbazisAtvetelEredmeny eredmeny;
        try
        {
            // The prepared source is disposed once this block ends, whatever the outcome. Any
            // exception during preparation or takeover is reported and leaves the active database
            // in use.
            using var forras = KeszAdatbazisAtvetelKezelo.ImportForras.Elokeszit(forrasUt, AktivAdatbazisFajlKezelo.AktivAdatbazisUt());
            eredmeny = KeszAdatbazisAtvetelKezelo.Atvesz(forras.Ut);
        }
        catch (Exception ex)
        {
            FelhasznaloiUzenetMegjelenitese("Az adatbázis nem vehető át.\r\n\r\n" + ex.Message, cim, MessageBoxImage.Error);
            return;
        }

        // A result can also fail without throwing, or report success without a DataSet; both count
        // as failure.
        if (!eredmeny.Sikeres || eredmeny.Adatbazis is null)
        {
            FelhasznaloiUzenetMegjelenitese("Az adatbázis nem vehető át.\r\n\r\n" + eredmeny.HibaUzenet, cim, MessageBoxImage.Error);
            return;
        }

        // External views close before the new database is adopted. A stock-value warning from the
        // takeover turns the success message into a warning.
        BezarKulsoNezeteket();
        AlkalmazAdatbazist(eredmeny.Adatbazis);
        string figyelmeztetes = eredmeny.KeszletertekVizsgalat?.Figyelmeztet == true
            ? "\r\n\r\n" + eredmeny.KeszletertekVizsgalat.Uzenet
            : "";
        FelhasznaloiUzenetMegjelenitese("Az adatbázis átvétele sikerült." + figyelmeztetes, cim,
            figyelmeztetes.Length == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Import goes through its own dialog, which hands back the path of a prepared database to take
    /// over.
    /// </summary>
    private void AdatimportMenu_Click(object sender, RoutedEventArgs e)
    {
        if (!AdatbazisCserehezMunkafeluletekLezarva("Adatimport"))
            return;

        ImportLobbyWindow ablak = new() { Owner = this };
        // The takeover runs only for a confirmed dialog that returned a non-blank path.
        if (ablak.ShowDialog() == true && !string.IsNullOrWhiteSpace(ablak.AtveendoAdatbazisUt))
            AtveszAdatbazist(ablak.AtveendoAdatbazisUt, "Adatimport");
    }

    private void ImportMenu_Click(object sender, RoutedEventArgs e)
    {
        if (!AdatbazisCserehezMunkafeluletekLezarva("Adatbázis betöltése"))
            return;

        // Only existing files can be chosen; the filter offers .db files first and all files
        // second.
        OpenFileDialog dialogus = new()
        {
            Title = "Kész vagy régebbi LELTÁR-adatbázis betöltése",
            Filter = "LELTÁR-adatbázis (*.db)|*.db|Minden fájl (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialogus.ShowDialog(this) != true)
            return;

        if (!FelhasznaloiIgenNemKerdesFigyelmeztetes(
                "A kiválasztott adatbázis az aktív adatbázis helyére kerül. Folytatod?",
                "Adatbázis betöltése",
                MessageBoxResult.No))
        {
            return;
        }

        AtveszAdatbazist(dialogus.FileName, "Adatbázis betöltése");
    }

    private void UresAdatbazisMenu_Click(object sender, RoutedEventArgs e)
    {
        if (!AdatbazisCserehezMunkafeluletekLezarva("Üres adatbázisra váltás"))
            return;

        if (!FelhasznaloiIgenNemKerdesFigyelmeztetes(
                "Az aktív adatbázis helyére üres adatbázis kerül. A jelenlegi adatbázisról előtte biztonsági másolat készül. Folytatod?",
                "Üres adatbázisra váltás",
                MessageBoxResult.No))
        {
            return;
        }

        string aktivUt = AktivAdatbazisFajlKezelo.AktivAdatbazisUt();
        // The empty database is built as a uniquely named file (N format: 32 hex digits, no
        // hyphens) in the import directory, and is then taken over like any other file.
        string uresUt = Path.Combine(LeltarKozosUtvonalak.ImportAdatbazisKonyvtarUt, $"ures-{Guid.NewGuid():N}.db");
        try
        {
            // A timestamped snapshot of the current database is saved to the backup directory
            // first; if the snapshot or the build fails, nothing is replaced.
            if (File.Exists(aktivUt))
            {
                string mentesUt = Path.Combine(LeltarKozosUtvonalak.BiztonsagiMentesKonyvtarUt,
                    $"active_database-{DateTime.Now:yyyyMMdd-HHmmss}-ures-elott.db");
                AdatbazisBiztonsagiMentesKezelo.KeszitSqlitePillanatkepet(aktivUt, mentesUt);
            }

            LetrehozUresAdatbazist(uresUt);
        }
        catch (Exception ex)
        {
            FelhasznaloiUzenetMegjelenitese("Az üres adatbázis nem készíthető el.\r\n\r\n" + ex.Message,
                "Üres adatbázisra váltás", MessageBoxImage.Error);
            return;
        }

        try
        {
            AtveszAdatbazist(uresUt, "Üres adatbázisra váltás");
        }
        finally
        {
            // The temporary file is deleted whether or not the takeover succeeded; only an
            // IOException is ignored.
            try { File.Delete(uresUt); } catch (IOException) { }
        }
    }

    private void AfaBeallitasokMenu_Click(object sender, RoutedEventArgs e)
    {
        // Shows the available VAT rates and the reverse-charge state, then flips that state only
        // if the user answers yes. A save failure from I/O or access rights is reported.
        bool forditottAfa = AfaValasztekKezelo.ForditottAfaBekapcsolva;
        if (!FelhasznaloiIgenNemKerdes(
                "A LELTÁR ÁFA-kulcsai: " + string.Join(", ", AfaValasztekKezelo.Valasztek(null, true)) + ".\r\n\r\n" +
                "A termékek ÁFA-kulcsa a terméktáblában, a Csoportos műveletek / ÁFA beállítása menüponttal módosítható.\r\n\r\n" +
                "A fordított adózás (FAD) " + (forditottAfa ? "be van kapcsolva. Kikapcsolod?" : "ki van kapcsolva. Bekapcsolod?"),
                "ÁFA-beállítások",
                MessageBoxImage.Question,
                MessageBoxResult.No))
            return;
        try
        {
            AfaValasztekKezelo.ForditottAfaBekapcsolva = !forditottAfa;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            FelhasznaloiUzenetMegjelenitese("Az ÁFA-beállítás nem menthető.\r\n\r\n" + ex.Message, "ÁFA-beállítások", MessageBoxImage.Error);
        }
    }

    private void AdohatosagiEllenorzesiAdatszolgaltatasMenu_Click(object sender, RoutedEventArgs e)
    {
        const string cim = "Adóhatósági ellenőrzési adatszolgáltatás";
        try
        {
            (DateTime? elso, DateTime? utolso) = AdohatosagiEllenorzesiAdatszolgaltatasKeszito.LeltarSzamlaDatumHatarok(_adatbazis);
            if (elso is null || utolso is null)
            {
                FelhasznaloiUzenetMegjelenitese("Nincs a LELTÁR által kiállított számla.", cim, MessageBoxImage.Information);
                return;
            }

            // Missing issuer data throws here and is reported by the catch below, like the other
            // listed exception types; a blank country is filled in as Magyarország.
            KozosCegAdatok kibocsato = LeltarKibocsatoAdatbazis.Olvas(_adatbazis)
                ?? throw new InvalidOperationException("A kibocsátó cégadatai nincsenek rögzítve.");
            AdohatosagiEllenorzesiAdatszolgaltatasEredmeny eredmeny = AdohatosagiEllenorzesiAdatszolgaltatasKeszito.KeszitDatumTartomanyra(
                _adatbazis,
                elso.Value,
                utolso.Value,
                new AdohatosagiEllenorzesiKibocsatoAdatok
                {
                    Nev = kibocsato.Nev,
                    Orszag = string.IsNullOrWhiteSpace(kibocsato.Orszag) ? "Magyarország" : kibocsato.Orszag,
                    Iranyitoszam = kibocsato.Iranyitoszam,
                    Varos = kibocsato.Varos,
                    Cim = kibocsato.Cim,
                    Adoszam = kibocsato.Adoszam,
                    Bankszamla = kibocsato.Bankszamla
                });

            // The suggested file name embeds the first and last dates as yyyyMMdd.
            SaveFileDialog dialogus = new()
            {
                Title = cim,
                Filter = "XML-fájl (*.xml)|*.xml",
                FileName = $"adatszolgaltatas-{elso.Value:yyyyMMdd}-{utolso.Value:yyyyMMdd}.xml"
            };
            if (dialogus.ShowDialog(this) != true)
                return;

            // The XML is written only after the file dialog is confirmed, and the message counts
            // the document numbers in the result.
            File.WriteAllText(dialogus.FileName, eredmeny.Xml);
            FelhasznaloiUzenetMegjelenitese(
                $"Az adatszolgáltatás elkészült: {eredmeny.Bizonylatszamok.Count} számla ({elso.Value:yyyy.MM.dd.} – {utolso.Value:yyyy.MM.dd.}).",
                cim,
                MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            FelhasznaloiUzenetMegjelenitese(ex.Message, cim, MessageBoxImage.Error);
        }
    }

    // --- Billentyűk és előre-hátra lépés a fejléc nézetei között ---------------

    private void MainWindow_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape is consumed only when it closes the open unsaved-sheet popup.
        if (e.Key == Key.Escape && mentetlenMunkalapPopup?.IsOpen == true)
        {
            mentetlenMunkalapPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private RadioButton? SzomszedosFejlecGomb(int irany)
    {
        // The header buttons in fixed order, keeping only visible and enabled ones, so hidden
        // views are skipped.
        RadioButton[] gombok = new[]
        {
            fejlecMunkalapGomb, fejlecSzallitolevelekGomb, fejlecBevetelezesekGomb, fejlecNavBejovoGomb,
            fejlecNyugtakGomb, fejlecSzamlakGomb, fejlecNavKiolvasasGomb, fejlecLeltarozasGomb,
            fejlecTablakGomb, fejlecCimkesablonokGomb
        }.Where(gomb => gomb is { IsVisible: true, IsEnabled: true }).ToArray();
        int aktualis = Array.FindIndex(gombok, gomb => gomb.IsChecked == true);
        int kovetkezo = aktualis + irany;
        // Example: with Munkalap, Számlák and Táblák available and Számlák checked, -1 gives
        // Munkalap and +1 gives Táblák. From Táblák, +1 gives null, as does having no checked
        // button, so navigation never wraps around.
        return aktualis < 0 || kovetkezo < 0 || kovetkezo >= gombok.Length ? null : gombok[kovetkezo];
    }

    private static void KattintFejlecGombra(RadioButton? gomb)
    {
        // Raises the routed Click event on the button, running its click handlers as if it had
        // been clicked; null does nothing.
        gomb?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, gomb));
    }

    /// <summary>
    /// The back and forward commands are enabled only when a neighbour exists in that direction.
    /// </summary>
    private void BackButton_CanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = SzomszedosFejlecGomb(-1) != null;

    private void BackButton_Click(object sender, ExecutedRoutedEventArgs e) => KattintFejlecGombra(SzomszedosFejlecGomb(-1));

    private void ForwardButton_CanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = SzomszedosFejlecGomb(1) != null;

    private void ForwardButton_Click(object sender, ExecutedRoutedEventArgs e) => KattintFejlecGombra(SzomszedosFejlecGomb(1));

    // --- Ablakkeret: animációk ---------------------------------------------------

    private void BiztositFoAblakAnimacioKapcsolot(ContextMenu menu)
    {
        // The menu item is created once and then reused; the click handler stores IsChecked, which
        // a checkable item has already toggled by then.
        if (foAblakAnimacioMenu is null)
        {
            foAblakAnimacioMenu = new MenuItem { Header = "Ablakanimációk", IsCheckable = true };
            foAblakAnimacioMenu.Click += (_, _) => FoAblakAnimaciokEngedelyezve = foAblakAnimacioMenu.IsChecked;
        }

        // The item is added to the given menu only if missing, and its check mark is
        // resynchronised with the stored setting on every call.
        if (!menu.Items.Contains(foAblakAnimacioMenu))
            menu.Items.Add(foAblakAnimacioMenu);
        foAblakAnimacioMenu.IsChecked = FoAblakAnimaciokEngedelyezve;
    }

    private Task AnimateWindowOpacityTo(double cel, double masodperc, EasingMode kiegyenlites)
    {
        // Returns a task that completes when the fade finishes; starting from the current opacity
        // lets a new fade continue from wherever a previous one stopped.
        TaskCompletionSource<bool> kesz = new();
        DoubleAnimation animacio = new()
        {
            From = AtlatszoHordozo.Opacity,
            To = cel,
            Duration = new Duration(TimeSpan.FromSeconds(masodperc)),
            EasingFunction = new QuadraticEase { EasingMode = kiegyenlites }
        };
        animacio.Completed += (_, _) =>
        {
            // The animation is removed before the final value is set, because an active animation
            // overrides the local value; without this, later plain Opacity assignments would have
            // no visible effect.
            AtlatszoHordozo.BeginAnimation(UIElement.OpacityProperty, null);
            AtlatszoHordozo.Opacity = cel;
            kesz.TrySetResult(true);
        };
        AtlatszoHordozo.BeginAnimation(UIElement.OpacityProperty, animacio);
        return kesz.Task;
    }

    // --- Natív hívások (user32, gdi32) -----------------------------------------------

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetCursorPos(out KepernyoPont pont);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// GetSystemMetrics takes an index, such as the virtual-screen constants above, and returns the
    /// requested system metric.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// The second argument holds flags that choose which monitor is returned when the window lies
    /// on none.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint jelzok);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo adat);

    /// <summary>
    /// Device contexts and bitmaps from these calls are unmanaged: a DC from GetDC must be returned
    /// through ReleaseDC, and those from CreateCompatibleDC and CreateCompatibleBitmap must be
    /// freed with DeleteDC and DeleteObject.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern IntPtr NativeGetDC(IntPtr hwnd);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int NativeReleaseDC(IntPtr hwnd, IntPtr dc);

    [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    private static extern IntPtr NativeCreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleBitmap")]
    private static extern IntPtr NativeCreateCompatibleBitmap(IntPtr dc, int szelesseg, int magassag);

    /// <summary>
    /// SelectObject returns the previously selected object, which is normally selected back before
    /// the DC is deleted.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
    private static extern IntPtr NativeSelectObject(IntPtr dc, IntPtr objektum);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool NativeDeleteObject(IntPtr objektum);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool NativeDeleteDC(IntPtr dc);

    /// <summary>
    /// BitBlt copies a pixel block from the source DC to the destination DC; the last argument is
    /// the raster operation code.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool NativeBitBlt(IntPtr cel, int x, int y, int szelesseg, int magassag,
        IntPtr forras, int forrasX, int forrasY, int muvelet);
}
