/*
 * Builds the main window's whole visual tree in code and attaches its event handlers.
 * FelepitElemeket replaces the window Content with a host grid holding a clipped wallpaper layer
 * and a clipped, movable canvas, then calls the header, content and bottom-bar builders in that
 * order, which fill the four rows of ablakTartalom. Most controls are created here with no text,
 * size or style, and get only their handlers, and the fields keep references so other parts of the
 * class can set geometry, text, visibility and items later. Small factory methods create buttons,
 * menu items, filter combos and checkboxes with a single handler attached to each.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LELTAR_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Root grid that becomes the window Content; the wallpaper border and Vaszon share its
        /// single cell, so the later-added Vaszon is drawn on top.
        /// </summary>
        internal Grid AtlatszoHordozo;
        internal Border WallpaperBorder;
        /// <summary>
        /// Clip of the wallpaper border; it has no Rect assigned here, so the visible wallpaper
        /// area depends entirely on what other code later sets on this geometry.
        /// </summary>
        internal RectangleGeometry WallpaperKivagas;
        internal Image WallpaperImage;
        /// <summary>
        /// Render transform of the wallpaper image, held in a field so its matrix can be changed in
        /// place without replacing the image or re-running layout.
        /// </summary>
        internal MatrixTransform WallpaperTranszformacio;
        internal Grid Vaszon;
        /// <summary>
        /// Moves the whole Vaszon as a render transform, so shifting the inner window does not
        /// trigger a new layout pass.
        /// </summary>
        internal TranslateTransform BelsoAblakEltolas;
        internal RectangleGeometry VaszonKivagas;
        internal System.Windows.Shapes.Path ablakDiszKeret;
        /// <summary>
        /// Outer and inner rectangles of the decorative frame; they are grouped with the EvenOdd
        /// rule, so only the band between them is painted.
        /// </summary>
        internal RectangleGeometry DiszKeretKulsoGeometria;
        internal RectangleGeometry DiszKeretBelsoGeometria;
        internal System.Windows.Shapes.Path ablakBelsoHatterSotetites;
        internal Grid ablakTartalom;
        /// <summary>
        /// Clip of the content grid, so header, content and bottom bar cannot draw outside whatever
        /// rectangle is assigned to it.
        /// </summary>
        internal RectangleGeometry AblakTartalomKivagas;
        internal Border ablakMozgatoSav;
        internal FelsoMenuGombsorPanel felsoMenuGombsor;
        internal Button beallitasokGomb;
        internal MenuItem adatbazisBetoltesCsereMenu;
        internal MenuItem uresAdatbazisraValtasMenu;
        internal MenuItem licencMenu;
        internal MenuItem offlineBizonylatAtvetelMenu;
        internal MenuItem keszletErtekMenu;
        internal MenuItem arvisszakeresesesFifoMenu;
        internal MenuItem napiKeszletertekGrafikonMenu;
        internal MenuItem offlineTermektorFrissitesMenu;
        internal MenuItem navEafaMenu;
        internal MenuItem szamlazasIdomeresMenu;
        /// <summary>
        /// Submenu with seven items whose handlers also watch keyboard input, submenu closing and
        /// focus loss.
        /// </summary>
        internal MenuItem hatterFuggolegesHelyMenu;
        internal RadioButton fejlecMunkalapGomb;
        internal RadioButton fejlecSzallitolevelekGomb;
        internal RadioButton fejlecBevetelezesekGomb;
        internal RadioButton fejlecNavBejovoGomb;
        internal RadioButton fejlecNyugtakGomb;
        internal RadioButton fejlecSzamlakGomb;
        internal RadioButton fejlecNavKiolvasasGomb;
        internal RadioButton fejlecLeltarozasGomb;
        internal RadioButton fejlecTablakGomb;
        internal RadioButton fejlecCimkesablonokGomb;
        internal StackPanel ablakKezeloEsVerzio;
        internal StackPanel ablakKezeloGombok;
        internal Image importKiserletIkon;
        /// <summary>
        /// The only window-management button kept in a field; the minimize and close buttons are
        /// created inline and cannot be reached later.
        /// </summary>
        internal Button meret_gomb;
        internal TextBlock programVerzioFelirat;
        internal Grid technikaiZarFigyelmeztetoSav;
        internal HaromretegFigyelmeztetoSzoveg technikaiZarFigyelmeztetoSzoveg;
        internal MunkalapKezelo munkalapKezelo;
        internal ContentControl cimkeSablonSzerkesztoPanelHost;
        internal Popup mentetlenMunkalapPopup;
        internal ItemsControl mentetlenMunkalapLista;
        internal Border tablaMegjelenitoPanel;
        internal Grid tablaPanelekRacs;
        internal Grid balTablaPanel;
        internal StackPanel balTablaGombokPanel;
        /// <summary>
        /// Fourth of the seven buttons above the left table and the only one kept in a field; all
        /// seven share one click handler.
        /// </summary>
        internal Button koltsegPartnerTablaGomb;
        internal TextBlock balTablaCim;
        internal DataGrid balTablaGrid;
        internal GridSplitter tablaPanelSplitter;
        internal Button balTablaKapcsolo;
        internal TabControl jobbTablaFulek;
        internal Border termekSzuroPanel;
        internal TextBlock termekTablaKeresesCimke;
        internal TextBox termekTablaKeresesTextBox;
        internal ComboBox termekAktivSzuroCombo;
        internal ComboBox termekTipusSzuroCombo;
        internal ComboBox termekKeszletSzuroCombo;
        internal ComboBox termekKategoriaSzuroCombo;
        internal TextBlock legkorabbiTranzakcioText;
        internal DatePicker termekTranzakcioIdoszakKezdeteDatePicker;
        internal CheckBox termekTranzakcioSohaSzuroCheck;
        internal CheckBox termekTranzakcioIdoszakonKivulSzuroCheck;
        internal CheckBox termekTranzakcioIdoszakbanSzuroCheck;
        internal CheckBox termekLeltarozandoSzuroCheck;
        internal TextBlock termekSzuresEredmenyText;
        internal TextBlock termekSzuresAllapotText;
        internal Border tablaKeresoPanel;
        internal TextBlock partnerTablaKeresesCimke;
        internal TextBox tablaKeresesTextBox;
        internal CheckBox csakBeszallitokKapcsolo;
        internal Button tablaTorzsFelvitelGomb;
        internal ToggleButton oszlopSzelessegAutoKapcsolo;
        internal Button termekCsoportosMuveletekGomb;
        internal MenuItem termekFadBekapcsolasMenu;
        internal MenuItem termekBeszallitoBeallitasMenu;
        internal MenuItem termekAlternativBeszallitoMenu;
        internal DataGrid jobbTablaGrid;
        internal ContentControl partnerAdatlapPanelHost;
        internal BizonylatMegjelenito bizonylatMegjelenito;
        internal Border navBejovoSzamlakHost;
        internal NavSzamlaOsszehasonlito navSzamlaOsszehasonlito;
        internal SzallitolevelEloNezet szallitolevelEloNezet;
        internal Border navTortenetiAllapotKartya;
        internal ProgressBar navTortenetiFolyamatJelzo;
        internal TextBlock navTortenetiAllapotText;
        internal Border munkalapPiszkozatMentesAllapotPanel;
        internal TextBlock munkalapPiszkozatMentesAllapot;
        internal Border alsoMunkalapSavHelye;
        internal ToggleButton kontrasztosNezetGomb;
        internal Border licencAllapotSav;
        internal TextBlock licencAllapotSzoveg;
        internal Border atmeretezoKeret;
        internal Grid belsoAtmeretezoFogantyuk;

        /// <summary>
        /// A főablak elemeinek felépítése és eseménykezelőinek bekötése
        /// (a MainWindow.xaml-ből generált InitializeComponent után hívja a konstruktor).
        /// </summary>
        private void FelepitElemeket()
        {
            // Subscribed during construction, before the window is shown, so Window_Loaded runs
            // after every field below has been created.
            Loaded += Window_Loaded;

            AtlatszoHordozo = new Grid();
            // Assigning Content replaces whatever content the window had before, so this host grid
            // becomes the sole root of the visual tree.
            Content = AtlatszoHordozo;

            WallpaperKivagas = new RectangleGeometry();
            WallpaperTranszformacio = new MatrixTransform();
            // Image and border are linked to the transform and clip objects created just above, so
            // later changes to those objects take effect on the existing elements.
            WallpaperImage = new Image { RenderTransform = WallpaperTranszformacio };
            WallpaperBorder = new Border { Clip = WallpaperKivagas, Child = WallpaperImage };
            AtlatszoHordozo.Children.Add(WallpaperBorder);

            BelsoAblakEltolas = new TranslateTransform();
            VaszonKivagas = new RectangleGeometry();
            Vaszon = new Grid { RenderTransform = BelsoAblakEltolas, Clip = VaszonKivagas };
            // Added after the wallpaper so it renders above it in the same cell; everything that
            // makes up the visible window lives inside Vaszon.
            AtlatszoHordozo.Children.Add(Vaszon);

            DiszKeretKulsoGeometria = new RectangleGeometry();
            DiszKeretBelsoGeometria = new RectangleGeometry();
            // With EvenOdd, a point inside both rectangles is left unfilled. For example, an outer
            // rectangle of 0,0,100,100 and an inner one of 10,10,80,80 leave a 10-pixel ring.
            GeometryGroup diszKeretGeometria = new() { FillRule = FillRule.EvenOdd };
            diszKeretGeometria.Children.Add(DiszKeretKulsoGeometria);
            diszKeretGeometria.Children.Add(DiszKeretBelsoGeometria);
            ablakDiszKeret = new System.Windows.Shapes.Path { Data = diszKeretGeometria };
            Vaszon.Children.Add(ablakDiszKeret);

            // Created without Data here; it draws nothing until a geometry is assigned later.
            ablakBelsoHatterSotetites = new System.Windows.Shapes.Path();
            Vaszon.Children.Add(ablakBelsoHatterSotetites);

            AblakTartalomKivagas = new RectangleGeometry();
            ablakTartalom = new Grid { Clip = AblakTartalomKivagas };
            // Four rows: 0 header (auto), 1 warning bar (auto), 2 main content (star, takes the
            // remaining height), 3 bottom bar (auto). The builders place their parts with
            // Grid.SetRow; an element with no row set lands in row 0.
            ablakTartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ablakTartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ablakTartalom.RowDefinitions.Add(new RowDefinition());
            ablakTartalom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Vaszon.Children.Add(ablakTartalom);

            // Each builder adds to ablakTartalom, which exists only from the lines above, so these
            // calls cannot move earlier.
            FejlecFelepitese();
            TartalomFelepitese();
            AlsoSavFelepitese();

            // The resize frame and handle grid are added to Vaszon last, so they are drawn above
            // the frame, the dimming and all content.
            atmeretezoKeret = new Border();
            Vaszon.Children.Add(atmeretezoKeret);
            belsoAtmeretezoFogantyuk = new Grid();
            Vaszon.Children.Add(belsoAtmeretezoFogantyuk);
        }

        /// <summary>
        /// A mozgatósáv: beállítások menü, bizonylattípus-gombok, ablakkezelő gombok és verziófelirat.
        /// </summary>
        private void FejlecFelepitese()
        {
            ablakMozgatoSav = new Border();
            // Press, release and lost capture together cover the start of a press on the bar and
            // both ways it can end, including capture being taken away before the button is
            // released.
            ablakMozgatoSav.MouseLeftButtonDown += Header_MouseLeftButtonDown;
            ablakMozgatoSav.MouseLeftButtonUp += Header_MouseLeftButtonUp;
            ablakMozgatoSav.LostMouseCapture += Header_LostMouseCapture;
            // No row is set, so the bar sits in row 0 of the content grid.
            ablakTartalom.Children.Add(ablakMozgatoSav);

            // With LastChildFill off, the right-docked panel added last keeps its natural width;
            // children with no Dock set default to Left, so the menu bar and header buttons line
            // up from the left.
            DockPanel fejlec = new() { LastChildFill = false };
            ablakMozgatoSav.Child = fejlec;

            felsoMenuGombsor = new FelsoMenuGombsorPanel();
            fejlec.Children.Add(felsoMenuGombsor);

            StackPanel fejlecGombok = new() { Orientation = Orientation.Horizontal };
            fejlec.Children.Add(fejlecGombok);

            beallitasokGomb = UjGomb(FelsoMenuGomb_Click);
            fejlecGombok.Children.Add(beallitasokGomb);

            // Opened fires each time the settings menu is shown, which is where its items can be
            // adjusted before display.
            ContextMenu beallitasokMenu = new();
            beallitasokMenu.Opened += BeallitasokContextMenu_Opened;
            beallitasokGomb.ContextMenu = beallitasokMenu;

            // Menu items are kept in fields only when other code must reach them later; the rest
            // are added anonymously. Items appear in the order they are added.
            beallitasokMenu.Items.Add(UjMenuElem(AdatimportMenu_Click));
            adatbazisBetoltesCsereMenu = UjMenuElem(ImportMenu_Click);
            beallitasokMenu.Items.Add(adatbazisBetoltesCsereMenu);
            uresAdatbazisraValtasMenu = UjMenuElem(UresAdatbazisMenu_Click);
            beallitasokMenu.Items.Add(uresAdatbazisraValtasMenu);
            beallitasokMenu.Items.Add(UjMenuElem(VisszavaltasMenu_Click));
            beallitasokMenu.Items.Add(UjMenuElem(MunkalapMegjelenesMenu_Click));
            licencMenu = UjMenuElem(LicencMenu_Click);
            beallitasokMenu.Items.Add(licencMenu);
            offlineBizonylatAtvetelMenu = UjMenuElem(OfflineBizonylatAtvetelMenu_Click);
            beallitasokMenu.Items.Add(offlineBizonylatAtvetelMenu);
            keszletErtekMenu = UjMenuElem(KeszletErtekMenu_Click);
            beallitasokMenu.Items.Add(keszletErtekMenu);
            arvisszakeresesesFifoMenu = UjMenuElem(ArvisszakeresesesKeszletErtekMenu_Click);
            beallitasokMenu.Items.Add(arvisszakeresesesFifoMenu);
            napiKeszletertekGrafikonMenu = UjMenuElem(NapiKeszletertekGrafikonMenu_Click);
            beallitasokMenu.Items.Add(napiKeszletertekGrafikonMenu);
            beallitasokMenu.Items.Add(UjMenuElem(LorritraOsszehasonlitasMenu_Click));
            offlineTermektorFrissitesMenu = UjMenuElem(OfflineTermektorFrissites_Click);
            beallitasokMenu.Items.Add(offlineTermektorFrissitesMenu);
            beallitasokMenu.Items.Add(UjMenuElem(LevelezesMenu_Click));
            beallitasokMenu.Items.Add(UjMenuElem(NyomtatoBeallitasokMenu_Click));
            beallitasokMenu.Items.Add(UjMenuElem(AfaBeallitasokMenu_Click));
            beallitasokMenu.Items.Add(UjMenuElem(SzamlakibocsatoBeallitasokMenu_Click));
            beallitasokMenu.Items.Add(UjMenuElem(NavKapcsolatBeallitasokMenu_Click));
            navEafaMenu = UjMenuElem(NavEafaMenu_Click);
            beallitasokMenu.Items.Add(navEafaMenu);
            beallitasokMenu.Items.Add(UjMenuElem(NavAdoszamlaMenu_Click));
            beallitasokMenu.Items.Add(UjMenuElem(AdohatosagiEllenorzesiAdatszolgaltatasMenu_Click));
            beallitasokMenu.Items.Add(UjMenuElem(TechnikaiErvenytelenitesMenu_Click));
            beallitasokMenu.Items.Add(UjMenuElem(BiztonsagiMentesBeallitasMenu_Click));
            beallitasokMenu.Items.Add(UjMenuElem(VonalkodDiagnosztikaMenu_Click));
            szamlazasIdomeresMenu = UjMenuElem(SzamlazasIdomeresMenu_Click);
            beallitasokMenu.Items.Add(szamlazasIdomeresMenu);

            // Besides Click, this submenu reacts to key presses, submenu closing and focus loss;
            // its items get no header or Tag here.
            hatterFuggolegesHelyMenu = new MenuItem();
            hatterFuggolegesHelyMenu.PreviewKeyDown += HatterFuggolegesHelyMenu_PreviewKeyDown;
            hatterFuggolegesHelyMenu.PreviewKeyUp += HatterFuggolegesHelyMenu_PreviewKeyUp;
            hatterFuggolegesHelyMenu.SubmenuClosed += HatterFuggolegesHelyMenu_SubmenuClosed;
            hatterFuggolegesHelyMenu.LostKeyboardFocus += HatterFuggolegesHelyMenu_LostKeyboardFocus;
            // The first four items share one handler and the last three share another, so each
            // handler can tell its items apart only through the sender, since nothing else
            // distinguishes them here.
            hatterFuggolegesHelyMenu.Items.Add(UjMenuElem(HatterFuggolegesHelyValtoztat_Click));
            hatterFuggolegesHelyMenu.Items.Add(UjMenuElem(HatterFuggolegesHelyValtoztat_Click));
            hatterFuggolegesHelyMenu.Items.Add(UjMenuElem(HatterFuggolegesHelyValtoztat_Click));
            hatterFuggolegesHelyMenu.Items.Add(UjMenuElem(HatterFuggolegesHelyValtoztat_Click));
            hatterFuggolegesHelyMenu.Items.Add(UjMenuElem(HatterFuggolegesHelyBeallit_Click));
            hatterFuggolegesHelyMenu.Items.Add(UjMenuElem(HatterFuggolegesHelyBeallit_Click));
            hatterFuggolegesHelyMenu.Items.Add(UjMenuElem(HatterFuggolegesHelyBeallit_Click));
            beallitasokMenu.Items.Add(hatterFuggolegesHelyMenu);

            // Ten RadioButtons with no GroupName in the same parent panel form one mutually
            // exclusive group, so selecting one clears the others; the settings Button in the same
            // panel is not part of that group.
            fejlecMunkalapGomb = UjFejlecGomb(FejlecMunkalap_Click);
            fejlecGombok.Children.Add(fejlecMunkalapGomb);
            fejlecSzallitolevelekGomb = UjFejlecGomb(FejlecSzallitolevelek_Click);
            fejlecGombok.Children.Add(fejlecSzallitolevelekGomb);
            fejlecBevetelezesekGomb = UjFejlecGomb(FejlecBevetelezesek_Click);
            fejlecGombok.Children.Add(fejlecBevetelezesekGomb);
            fejlecNavBejovoGomb = UjFejlecGomb(FejlecNavBejovo_Click);
            fejlecGombok.Children.Add(fejlecNavBejovoGomb);
            fejlecNyugtakGomb = UjFejlecGomb(FejlecNyugtak_Click);
            fejlecGombok.Children.Add(fejlecNyugtakGomb);
            fejlecSzamlakGomb = UjFejlecGomb(FejlecSzamlak_Click);
            fejlecGombok.Children.Add(fejlecSzamlakGomb);
            fejlecNavKiolvasasGomb = UjFejlecGomb(FejlecNavKiolvasas_Click);
            fejlecGombok.Children.Add(fejlecNavKiolvasasGomb);
            fejlecLeltarozasGomb = UjFejlecGomb(FejlecLeltarozas_Click);
            fejlecGombok.Children.Add(fejlecLeltarozasGomb);
            fejlecTablakGomb = UjFejlecGomb(FejlecTablak_Click);
            fejlecGombok.Children.Add(fejlecTablakGomb);
            fejlecCimkesablonokGomb = UjFejlecGomb(FejlecCimkesablonok_Click);
            fejlecGombok.Children.Add(fejlecCimkesablonokGomb);

            ablakKezeloEsVerzio = new StackPanel();
            // Docked right and added after the left-docked items, so the window buttons and
            // version label stay at the right edge of the header.
            DockPanel.SetDock(ablakKezeloEsVerzio, Dock.Right);
            fejlec.Children.Add(ablakKezeloEsVerzio);

            // Left to right: import icon, minimize, size toggle, close. The outer StackPanel is
            // vertical, so this row sits above the version label.
            ablakKezeloGombok = new StackPanel { Orientation = Orientation.Horizontal };
            ablakKezeloEsVerzio.Children.Add(ablakKezeloGombok);
            importKiserletIkon = new Image();
            ablakKezeloGombok.Children.Add(importKiserletIkon);
            ablakKezeloGombok.Children.Add(UjGomb(Talcara_Click));
            meret_gomb = UjGomb(Meret_Click);
            ablakKezeloGombok.Children.Add(meret_gomb);
            ablakKezeloGombok.Children.Add(UjGomb(Bezar_Click));

            programVerzioFelirat = new TextBlock();
            ablakKezeloEsVerzio.Children.Add(programVerzioFelirat);
        }

        /// <summary>
        /// A figyelmeztető sáv, a munkalap- és címkesablon-szerkesztő, valamint a táblák és bizonylatmegjelenítők.
        /// </summary>
        private void TartalomFelepitese()
        {
            technikaiZarFigyelmeztetoSav = new Grid();
            // Row 1 of the content grid, between the header and the main area.
            Grid.SetRow(technikaiZarFigyelmeztetoSav, 1);
            ablakTartalom.Children.Add(technikaiZarFigyelmeztetoSav);
            technikaiZarFigyelmeztetoSzoveg = new HaromretegFigyelmeztetoSzoveg();
            technikaiZarFigyelmeztetoSav.Children.Add(technikaiZarFigyelmeztetoSzoveg);

            Grid tartalom = new();
            // Row 2 is the star row. Every panel below goes into this one cell and overlaps the
            // others; later-added children draw above earlier ones, and nothing here hides any of
            // them.
            Grid.SetRow(tartalom, 2);
            ablakTartalom.Children.Add(tartalom);

            munkalapKezelo = new MunkalapKezelo();
            tartalom.Children.Add(munkalapKezelo);

            cimkeSablonSzerkesztoPanelHost = new ContentControl();
            tartalom.Children.Add(cimkeSablonSzerkesztoPanelHost);

            mentetlenMunkalapLista = new ItemsControl();
            StackPanel mentetlenMunkalapTartalom = new();
            mentetlenMunkalapTartalom.Children.Add(mentetlenMunkalapLista);
            mentetlenMunkalapTartalom.Children.Add(UjGomb(MentetlenMunkalapErtem_Click));
            // The popup's child holds the list and an acknowledge button; the list gets no items
            // here, and the popup is not opened here.
            mentetlenMunkalapPopup = new Popup { Child = mentetlenMunkalapTartalom };
            tartalom.Children.Add(mentetlenMunkalapPopup);

            // This border must exist before TablakFelepitese runs, because that method assigns its
            // Child.
            tablaMegjelenitoPanel = new Border();
            tartalom.Children.Add(tablaMegjelenitoPanel);
            TablakFelepitese();

            partnerAdatlapPanelHost = new ContentControl();
            tartalom.Children.Add(partnerAdatlapPanelHost);

            bizonylatMegjelenito = new BizonylatMegjelenito();
            tartalom.Children.Add(bizonylatMegjelenito);

            navSzamlaOsszehasonlito = new NavSzamlaOsszehasonlito();
            // The invoice comparer is wrapped in a border so the host can be shown, hidden or
            // styled as a unit.
            navBejovoSzamlakHost = new Border { Child = navSzamlaOsszehasonlito };
            tartalom.Children.Add(navBejovoSzamlakHost);

            szallitolevelEloNezet = new SzallitolevelEloNezet();
            tartalom.Children.Add(szallitolevelEloNezet);

            // A vertical stack: close button, progress bar, then status text.
            StackPanel navTortenetiAllapot = new();
            navTortenetiAllapot.Children.Add(UjGomb(NavTortenetiAllapotBezar_Click));
            navTortenetiFolyamatJelzo = new ProgressBar();
            navTortenetiAllapot.Children.Add(navTortenetiFolyamatJelzo);
            navTortenetiAllapotText = new TextBlock();
            navTortenetiAllapot.Children.Add(navTortenetiAllapotText);
            navTortenetiAllapotKartya = new Border { Child = navTortenetiAllapot };
            tartalom.Children.Add(navTortenetiAllapotKartya);

            munkalapPiszkozatMentesAllapot = new TextBlock();
            // Added last to the shared cell, so this status panel is drawn above all the other
            // content panels.
            munkalapPiszkozatMentesAllapotPanel = new Border { Child = munkalapPiszkozatMentesAllapot };
            tartalom.Children.Add(munkalapPiszkozatMentesAllapotPanel);
        }

        /// <summary>
        /// A bal oldali és a jobb oldali tábla a szűrőkkel és a csoportos műveletekkel.
        /// </summary>
        private void TablakFelepitese()
        {
            tablaPanelekRacs = new Grid();
            // Three columns: left table (star), splitter (auto), right side (star). The two equal
            // star columns share equally whatever width the auto column leaves.
            tablaPanelekRacs.ColumnDefinitions.Add(new ColumnDefinition());
            tablaPanelekRacs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tablaPanelekRacs.ColumnDefinitions.Add(new ColumnDefinition());
            tablaMegjelenitoPanel.Child = tablaPanelekRacs;

            balTablaPanel = new Grid();
            // Rows of the left panel: buttons (auto), title (auto), grid (star). The button panel
            // has no row set and takes row 0.
            balTablaPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            balTablaPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            balTablaPanel.RowDefinitions.Add(new RowDefinition());
            tablaPanelekRacs.Children.Add(balTablaPanel);

            balTablaGombokPanel = new StackPanel { Orientation = Orientation.Horizontal };
            balTablaPanel.Children.Add(balTablaGombokPanel);
            // Seven buttons with one shared handler, which can only distinguish them by sender,
            // since no Tag or content is set here.
            balTablaGombokPanel.Children.Add(UjGomb(BalTablaGomb_Click));
            balTablaGombokPanel.Children.Add(UjGomb(BalTablaGomb_Click));
            balTablaGombokPanel.Children.Add(UjGomb(BalTablaGomb_Click));
            koltsegPartnerTablaGomb = UjGomb(BalTablaGomb_Click);
            balTablaGombokPanel.Children.Add(koltsegPartnerTablaGomb);
            balTablaGombokPanel.Children.Add(UjGomb(BalTablaGomb_Click));
            balTablaGombokPanel.Children.Add(UjGomb(BalTablaGomb_Click));
            balTablaGombokPanel.Children.Add(UjGomb(BalTablaGomb_Click));

            balTablaCim = new TextBlock();
            Grid.SetRow(balTablaCim, 1);
            balTablaPanel.Children.Add(balTablaCim);

            balTablaGrid = new DataGrid();
            // AutoGeneratingColumn and MouseDoubleClick go to the same handlers as the right grid,
            // while the generated-columns and right-click handlers are specific to the left grid.
            balTablaGrid.AutoGeneratingColumn += DataGrid_AutoGeneratingColumn;
            balTablaGrid.AutoGeneratedColumns += BalTablaGrid_AutoGeneratedColumns;
            balTablaGrid.PreviewMouseRightButtonDown += BalPartnerTabla_JobbKattintas;
            balTablaGrid.MouseDoubleClick += PartnerTabla_DuplaKattintas;
            Grid.SetRow(balTablaGrid, 2);
            balTablaPanel.Children.Add(balTablaGrid);

            tablaPanelSplitter = new GridSplitter();
            // Placed in the auto column between the two tables.
            Grid.SetColumn(tablaPanelSplitter, 1);
            tablaPanelekRacs.Children.Add(tablaPanelSplitter);

            // DockPanel keeps its default LastChildFill, so the right grid added last fills the
            // space left after the top-docked parts. From top down those are the toggle button,
            // the tabs, the product filter and the table search.
            DockPanel jobbOldal = new();
            Grid.SetColumn(jobbOldal, 2);
            tablaPanelekRacs.Children.Add(jobbOldal);

            balTablaKapcsolo = UjGomb(BalTablaKapcsolo_Click);
            DockPanel.SetDock(balTablaKapcsolo, Dock.Top);
            jobbOldal.Children.Add(balTablaKapcsolo);

            jobbTablaFulek = new TabControl();
            // Switching tabs runs JobbTablaFulek_SelectionChanged.
            jobbTablaFulek.SelectionChanged += JobbTablaFulek_SelectionChanged;
            DockPanel.SetDock(jobbTablaFulek, Dock.Top);
            jobbOldal.Children.Add(jobbTablaFulek);

            // WrapPanel lets the many filter controls wrap onto several lines when the panel is
            // narrow.
            WrapPanel termekSzurok = new();
            termekSzuroPanel = new Border { Child = termekSzurok };
            DockPanel.SetDock(termekSzuroPanel, Dock.Top);
            jobbOldal.Children.Add(termekSzuroPanel);

            termekTablaKeresesCimke = new TextBlock();
            termekSzurok.Children.Add(termekTablaKeresesCimke);
            termekTablaKeresesTextBox = new TextBox();
            // Typing in the search box, changing any combo created by UjSzuroCombo and toggling
            // any UjSzuroCheck all run TermekTablaSzuro_Valtozott.
            termekTablaKeresesTextBox.TextChanged += TermekTablaSzuro_Valtozott;
            termekSzurok.Children.Add(termekTablaKeresesTextBox);
            // The first entry, the "all" option, is preselected by UjSzuroCombo.
            termekAktivSzuroCombo = UjSzuroCombo("Minden termék", "Aktív", "Inaktív");
            termekSzurok.Children.Add(termekAktivSzuroCombo);
            termekTipusSzuroCombo = UjSzuroCombo("Minden típus", "Készletkezelt", "Nem készletkezelt");
            termekSzurok.Children.Add(termekTipusSzuroCombo);
            termekKeszletSzuroCombo = UjSzuroCombo("Minden készlet", "Pozitív készlet", "Nulla készlet", "Negatív készlet");
            termekSzurok.Children.Add(termekKeszletSzuroCombo);
            // Created with no items, so no selection is set; it stays at index -1 until items are
            // added and a selection is made.
            termekKategoriaSzuroCombo = UjSzuroCombo();
            termekSzurok.Children.Add(termekKategoriaSzuroCombo);
            legkorabbiTranzakcioText = new TextBlock();
            termekSzurok.Children.Add(legkorabbiTranzakcioText);
            termekTranzakcioIdoszakKezdeteDatePicker = new DatePicker();
            // The date picker has its own handler rather than the shared filter handler.
            termekTranzakcioIdoszakKezdeteDatePicker.SelectedDateChanged += TermekTranzakcioDatum_Valtozott;
            termekSzurok.Children.Add(termekTranzakcioIdoszakKezdeteDatePicker);
            termekTranzakcioSohaSzuroCheck = UjSzuroCheck();
            termekSzurok.Children.Add(termekTranzakcioSohaSzuroCheck);
            termekTranzakcioIdoszakonKivulSzuroCheck = UjSzuroCheck();
            termekSzurok.Children.Add(termekTranzakcioIdoszakonKivulSzuroCheck);
            termekTranzakcioIdoszakbanSzuroCheck = UjSzuroCheck();
            termekSzurok.Children.Add(termekTranzakcioIdoszakbanSzuroCheck);
            termekLeltarozandoSzuroCheck = UjSzuroCheck();
            termekSzurok.Children.Add(termekLeltarozandoSzuroCheck);
            termekSzurok.Children.Add(UjGomb(TermekTablaSzuresTorlese_Click));
            termekSzuresEredmenyText = new TextBlock();
            termekSzurok.Children.Add(termekSzuresEredmenyText);
            termekSzuresAllapotText = new TextBlock();
            termekSzurok.Children.Add(termekSzuresAllapotText);

            WrapPanel tablaKereso = new();
            tablaKeresoPanel = new Border { Child = tablaKereso };
            DockPanel.SetDock(tablaKeresoPanel, Dock.Top);
            jobbOldal.Children.Add(tablaKeresoPanel);

            partnerTablaKeresesCimke = new TextBlock();
            tablaKereso.Children.Add(partnerTablaKeresesCimke);
            tablaKeresesTextBox = new TextBox();
            tablaKeresesTextBox.TextChanged += TablaKeresesTextBox_TextChanged;
            tablaKereso.Children.Add(tablaKeresesTextBox);
            // Uses Click rather than Checked/Unchecked, so only user interaction raises it;
            // setting IsChecked from code does not raise Click.
            csakBeszallitokKapcsolo = new CheckBox();
            csakBeszallitokKapcsolo.Click += CsakBeszallitok_Click;
            tablaKereso.Children.Add(csakBeszallitokKapcsolo);
            tablaTorzsFelvitelGomb = UjGomb(TablaTorzsFelvitelGomb_Click);
            tablaKereso.Children.Add(tablaTorzsFelvitelGomb);
            oszlopSzelessegAutoKapcsolo = new ToggleButton();
            // Same pattern as the checkbox above: Click fires on user toggles, not on programmatic
            // IsChecked changes.
            oszlopSzelessegAutoKapcsolo.Click += OszlopSzelessegAutoKapcsolo_Click;
            tablaKereso.Children.Add(oszlopSzelessegAutoKapcsolo);

            termekCsoportosMuveletekGomb = UjGomb(TermekCsoportosMuveletek_Click);
            tablaKereso.Children.Add(termekCsoportosMuveletekGomb);
            // Unlike the settings menu, this context menu has no Opened handler; three of its
            // items are kept in fields so other code can reach them.
            ContextMenu csoportosMuveletekMenu = new();
            termekCsoportosMuveletekGomb.ContextMenu = csoportosMuveletekMenu;
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekKategoriaValtas_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekAfaBeallitas_Click));
            termekFadBekapcsolasMenu = UjMenuElem(TermekFadBekapcsolas_Click);
            csoportosMuveletekMenu.Items.Add(termekFadBekapcsolasMenu);
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekFadKikapcsolas_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekMertekegysegBeallitas_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekKeszletkezelesBekapcsolas_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekKeszletkezelesKikapcsolas_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekMinimumKeszlet_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekNemKivanatos_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekNemKivanatosTorles_Click));
            termekBeszallitoBeallitasMenu = UjMenuElem(TermekBeszallitoBeallitas_Click);
            csoportosMuveletekMenu.Items.Add(termekBeszallitoBeallitasMenu);
            termekAlternativBeszallitoMenu = UjMenuElem(TermekAlternativBeszallitoHozzaadas_Click);
            csoportosMuveletekMenu.Items.Add(termekAlternativBeszallitoMenu);
            // The four logical-product items sit together between the supplier items and the
            // activate, deactivate and delete items.
            csoportosMuveletekMenu.Items.Add(UjMenuElem(LogikaiTermekLetrehozas_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(LogikaiTermekHozzarendeles_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(LogikaiTermekLevalasztas_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(LogikaiTermekTorles_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekAktivalas_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekInaktivalas_Click));
            csoportosMuveletekMenu.Items.Add(UjMenuElem(TermekTorles_Click));

            // Added after the bulk-operations button, so it follows it in the wrap order.
            tablaKereso.Children.Add(UjGomb(RendelesiJavaslat_Click));

            jobbTablaGrid = new DataGrid();
            jobbTablaGrid.AutoGeneratingColumn += DataGrid_AutoGeneratingColumn;
            jobbTablaGrid.AutoGeneratedColumns += JobbTablaGrid_AutoGeneratedColumns;
            // Sorting lets the grid's own sort be handled, and PreviewTextInput sees typed text
            // before the grid processes it.
            jobbTablaGrid.Sorting += JobbTablaGrid_Sorting;
            jobbTablaGrid.PreviewTextInput += JobbTablaGrid_PreviewTextInput;
            jobbTablaGrid.PreviewMouseRightButtonDown += JobbTablaGrid_PreviewMouseRightButtonDown;
            jobbTablaGrid.MouseDoubleClick += PartnerTabla_DuplaKattintas;
            // Added last to the DockPanel, so this grid fills all the space below the top-docked
            // controls.
            jobbOldal.Children.Add(jobbTablaGrid);
        }

        /// <summary>
        /// Az alsó munkalapsáv, a kontrasztos nézet kapcsolója és a licencállapot sáv.
        /// </summary>
        private void AlsoSavFelepitese()
        {
            // Row 3 of the content grid. LastChildFill is off, so no child stretches. The
            // sheet-bar placeholder docks left by default, and of the two right-docked items the
            // toggle, added first, is rightmost, with the licence bar just to its left.
            DockPanel alsoSav = new() { LastChildFill = false };
            Grid.SetRow(alsoSav, 3);
            ablakTartalom.Children.Add(alsoSav);

            alsoMunkalapSavHelye = new Border();
            alsoSav.Children.Add(alsoMunkalapSavHelye);

            kontrasztosNezetGomb = new ToggleButton();
            DockPanel.SetDock(kontrasztosNezetGomb, Dock.Right);
            alsoSav.Children.Add(kontrasztosNezetGomb);

            licencAllapotSzoveg = new TextBlock();
            licencAllapotSav = new Border { Child = licencAllapotSzoveg };
            DockPanel.SetDock(licencAllapotSav, Dock.Right);
            alsoSav.Children.Add(licencAllapotSav);
        }

        /// <summary>
        /// Returns a menu item with only Click attached; no header is set here.
        /// </summary>
        private static MenuItem UjMenuElem(RoutedEventHandler kattintas)
        {
            MenuItem menuElem = new();
            menuElem.Click += kattintas;
            return menuElem;
        }

        /// <summary>
        /// Returns a button with only Click attached, so its content and style come from elsewhere.
        /// </summary>
        private static Button UjGomb(RoutedEventHandler kattintas)
        {
            Button gomb = new();
            gomb.Click += kattintas;
            return gomb;
        }

        /// <summary>
        /// Returns a radio button with only Click attached, so user clicks reach the handler while
        /// IsChecked changes made from code do not raise it.
        /// </summary>
        private static RadioButton UjFejlecGomb(RoutedEventHandler kattintas)
        {
            RadioButton gomb = new();
            gomb.Click += kattintas;
            return gomb;
        }

        /// <summary>
        /// Items are added in the order given. With no arguments the combo stays empty with no
        /// selection; otherwise index 0 is selected. Selection happens before SelectionChanged is
        /// subscribed, so building the combo does not run the filter handler.
        /// </summary>
        private ComboBox UjSzuroCombo(params string[] elemek)
        {
            ComboBox combo = new();
            foreach (string elem in elemek)
                combo.Items.Add(elem);
            if (elemek.Length > 0)
                combo.SelectedIndex = 0;
            combo.SelectionChanged += TermekTablaSzuro_Valtozott;
            return combo;
        }

        /// <summary>
        /// Both Checked and Unchecked go to the shared filter handler, so toggling either way
        /// re-runs the filter. The box starts unchecked and subscribing raises no event.
        /// </summary>
        private CheckBox UjSzuroCheck()
        {
            CheckBox check = new();
            check.Checked += TermekTablaSzuro_Valtozott;
            check.Unchecked += TermekTablaSzuro_Valtozott;
            return check;
        }
    }
}
