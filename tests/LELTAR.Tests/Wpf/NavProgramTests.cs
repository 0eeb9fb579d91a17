/*
 * Tests that run the program's NAV work against the NAV exchange server fixture shared by the "NAV
 * csere-szerver" collection. Incoming invoices are synced into a local store and matched with
 * receipts, and outgoing invoices are sent and tracked to a done state. Other tests cover outgoing
 * reconciliation, technical annulment, eÁFA sync, partner refresh from a taxpayer query and a
 * signature error. Every test uses a fresh invoice number from UjSzamlaszam, and stores live under
 * kornyezet.Mappa in folders named with a new GUID, so tests do not see each other's data.
 */
using System.Data;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR_WPF;

namespace LELTAR.Tests;

/// <summary>
/// A program NAV-munkái a nem-UI osztályain át, a 127.0.0.1-en futó NAV csere-szerver (stubs/NavCsere) ellen:
/// bejövő számla a helyi számlatárba és párosítás a bevételezéssel, kimenő számla a sorból DONE állapotig a
/// nav_tranzakciok táblában, technikai érvénytelenítés, kimenő egyeztetés (mindkét oldalon egy hiányzó számla),
/// eÁFA-szinkron mentése,
/// partner frissítése az adózólekérdezésből, és a NAV hibaválasza hibás szinkronállapotként.
/// </summary>
[Collection("NAV csere-szerver")]
public sealed class NavProgramTests(NavCsereKornyezet kornyezet) : IDisposable
{
    /// <summary>
    /// Today's UTC date, fixed once per process and used as the issue date for most invoices.
    /// </summary>
    private static readonly DateTime Kelte = DateTime.UtcNow.Date;
    /// <summary>
    /// Each test gets its own test database helper, released in Dispose.
    /// </summary>
    private readonly TesztAdatbazis teszt = new();

    public void Dispose() => teszt.Dispose();

    /// <summary>
    /// A new client per call whose base address is the production invoice service address passed
    /// through NavAlapCim.Cim.
    /// </summary>
    private static HttpClient Http() => new()
    {
        BaseAddress = NavAlapCim.Cim(new Uri("https://api.onlineszamla.nav.gov.hu/invoiceService/v3/"))
    };

    /// <summary>A beszállító kiállít egy számlát a saját cégnek (a bejövő oldal forrása).</summary>
    private static async Task<string> BeszallitoSzamlajaAsync()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        // The supplier is the issuer and the program's own tax number is the buyer, so the invoice
        // shows up on the incoming side.
        DataSet db = NavCsereKornyezet.Szamla(szam, Kelte, "Beszállító Zrt.", NavCsereKornyezet.BeszallitoAdoszam + "-2-13",
            "Leltár Teszt Kft.", NavCsereKornyezet.Adoszam + "-2-41");
        // The dependency bundle signs with the supplier's settings rather than the program's own,
        // so the invoice is sent in the supplier's name.
        var beszallito = new NavBekuldoFuggosegek(_ => NavCsereKornyezet.Beszallito(), null!, _ => Http());
        // Sends the invoice and polls its status at most 5 times; the test stops at once if it
        // does not succeed.
        Assert.True((await NavTesztBekuldo.BekuldEsKovetFuggosegekkelAsync(db, szam, NavKornyezet.Eles,
            null, null, 5, default, beszallito)).Siker);
        return szam;
    }

    /// <summary>Új helyi számlatár, amelynek történeti bejárása már a jelenhez ért (egyetlen lekérdezési ablak).</summary>
    private NavBejovoTarolo UjSzamlatar()
    {
        // A new GUID folder for each store means each test starts with an empty local invoice
        // store.
        var tarolo = new NavBejovoTarolo(Path.Combine(kornyezet.Mappa, "NAV-bejovo-" + Guid.NewGuid().ToString("N")),
            NavCsereKornyezet.Adoszam, NavKornyezet.Eles);
        // Saves a copy of the state with the next history point set one minute in the past, so the
        // sync treats the history scan as finished and queries one window.
        tarolo.Ment(tarolo.Betolt() with { TortenetKovetkezoUtc = DateTime.UtcNow.AddMinutes(-1) });
        return tarolo;
    }

    [Fact]
    public async Task Bejovo_szamla_a_szamlatarba_kerul_es_a_bevetelezessel_parosul()
    {
        string szam = await BeszallitoSzamlajaAsync();
        NavBejovoTarolo tarolo = UjSzamlatar();
        NavSzamlaSzinkronAllapot? utolso = null;

        // The querier is disposed as soon as the sync finishes; the callback keeps the last sync
        // state for the assertion below.
        using (NavBejovoLekerdezo lekerdezo = NavTesztBekuldo.LetrehozBejovoLekerdezot(NavKornyezet.Eles, NavCsereKornyezet.Adoszam))
            await new NavBejovoSzinkron(tarolo, lekerdezo.ListaAsync, lekerdezo.ReszletAsync)
                .FuttatAsync(DateTime.UtcNow, (_, _) => { }, default, a => utolso = a);

        // Other tests' invoices can be in the same window, so the check selects the summary by
        // this test's invoice number.
        NavSzamlaKivonat kivonat = Assert.Single(tarolo.Betolt().Kivonatok.Select(NavBejovoTarolo.Kivonat),
            k => k.Bizonylatszam == szam);
        NavBejovoSzamla szamla = tarolo.Reszlet(kivonat);
        Assert.Equal(["Csavar", "Alátét"], szamla.Tetelek.Select(t => t.Nev));
        Assert.Equal(NavSzamlaSzinkronEredmeny.Teljes, utolso?.Eredmeny);

        // Az egyszerű párosítás a számlát a beszállító azonos keltű, azonos végösszegű bevételezéséhez köti,
        // a 10 nappal későbbihez nem.
        var nav = new NavEgyszeruSzamla(NavBejovoTarolo.SzamlaKulcs(kivonat), 7, kivonat.KiallitasDatuma,
            szamla.BruttoOsszeg, szam, szamla.BeszallitoNev);
        BevetelezesListaElem Bevetelezes(int id, DateTime kelte) => new()
        {
            BevetelezesId = id, BeszallitoId = 7, Bizonylatszam = "BEV-" + id, SzamlaKelte = kelte, BruttoOsszeg = 3810m
        };
        // Supplier id 7 and the total match both receipts, so only the issue date decides which
        // one is paired; the two empty lists add no further inputs.
        NavEgyszeruPar par = Assert.Single(NavEgyszeruParosito.AutomatikusParok([nav],
            [Bevetelezes(1, kivonat.KiallitasDatuma), Bevetelezes(2, kivonat.KiallitasDatuma.AddDays(10))], [], []));
        Assert.Equal((nav.Kulcs, 1), (par.SzamlaKulcs, par.BevetelezesId));
    }

    [Fact]
    public async Task Kiallitott_szamla_a_sorbol_bekuldve_DONE_allapotba_kerul()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        DataSet db = NavCsereKornyezet.Szamla(szam, Kelte);

        // Preparation puts the invoice into the waiting queue; exactly one waiting row is
        // expected.
        NavAutomatikusSorKezelo.Elokeszit(db);
        DataRow sor = Assert.Single(NavTranzakcioKezelo.VarakozoBekuldesek(db));
        NavTesztBekuldesEredmeny eredmeny = await NavTesztBekuldo.BekuldEsKovetAsync(db, szam, NavKornyezet.Eles,
            maximumStatuszLekerdezes: 5);
        // The server's transaction id is recorded on the row first, and the status returned by
        // polling is applied after it, as the queue handler does.
        NavTranzakcioKezelo.RogzitBekuldesValaszt(sor, eredmeny.TransactionId, "", DateTime.Now);
        NavTranzakcioKezelo.FrissitStatuszt(sor, eredmeny.Allapot, [], "", DateTime.Now);
        // Saving and reloading checks that the transaction row and its status are persisted.
        db = teszt.MentEsBetolt(db);

        Assert.True(eredmeny.Siker, eredmeny.Allapot);
        // The latest live DONE row for invoice 1 must carry the transaction id and the
        // invoice-level state "done".
        DataRow kesz = NavTranzakcioKezelo.LegutobbiElesDoneSzamlahoz(db, 1)!;
        Assert.Equal((eredmeny.TransactionId, "done"),
            (NavTranzakcioKezelo.SzovegErtek(kesz, "transaction_id"), NavTranzakcioKezelo.SzamlaSzintuAllapot(kesz)));
        // Once done, nothing is left in the pending list.
        Assert.Empty(NavTranzakcioKezelo.FuggobenLevoTranzakciok(db));
    }

    [Fact]
    public async Task Kimeno_egyeztetes_mindket_oldalon_egy_hianyzo_szamlat_talal()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        Assert.True((await NavTesztBekuldo.BekuldEsKovetAsync(NavCsereKornyezet.Szamla(szam, Kelte), szam,
            NavKornyezet.Eles, maximumStatuszLekerdezes: 5)).Siker);

        IReadOnlyList<NavSzamlaKivonat> kivonatok = await NavKiolvasasKezelo.LekerdezAsync(Kelte, Kelte,
            NavKornyezet.Eles, null, () => Task.CompletedTask, default);
        NavKiolvasasListaElem[] navElemek = [.. kivonatok.Select(k => new NavKiolvasasListaElem(k))];
        // A random local number that was never sent, so it can have no counterpart at NAV.
        var csakHelyi = new BizonylatListaElem
        {
            Bizonylatszam = "HELYI-" + Guid.NewGuid().ToString("N")[..6], Datum = Kelte,
            NettoVegosszeg = 1000m, BruttoVegosszeg = 1270m
        };

        // The NAV-side invoice has no local copy and the local invoice has no NAV copy, so each
        // side reports one missing invoice.
        NavSzamlaOsszehasonlitasKezelo.Frissit(navElemek, [csakHelyi], true);

        Assert.Equal(NavSzamlaOsszehasonlitasKezelo.CsakNavnal,
            Assert.Single(navElemek, e => e.Bizonylatszam == szam).EgyeztetesiAllapot);
        Assert.Equal(NavSzamlaOsszehasonlitasKezelo.CsakHelyben, csakHelyi.EgyeztetesiAllapot);
    }

    [Fact]
    public async Task Technikai_ervenytelenites_a_NAV_es_a_nyomtatott_formatum_elterese_utan()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        Assert.True((await NavTesztBekuldo.BekuldEsKovetAsync(NavCsereKornyezet.Szamla(szam, Kelte), szam,
            NavKornyezet.Eles, maximumStatuszLekerdezes: 5)).Siker);
        // The category is read back from NAV, not from the invoice that was sent.
        NavSzamlaKivonat kivonat = await NavTesztBekuldo.LekerdezKimenoSzamlaKivonatotAsync(szam, NavKornyezet.Eles);

        // A NAV-nál NORMAL, a vevőnek egyszerűsített számla került átadásra: a technikai érvénytelenítés indítható.
        Assert.True(TechnikaiErvenytelenitesSzabaly.NavEsNyomtatottKategoriaElter(kivonat.SzamlaKategoria, "SIMPLIFIED"));
        NavTesztBekuldesEredmeny annul = await NavTesztBekuldo.BekuldTechnikaiErvenytelenitestAsync(szam,
            "A NAV-adatszolgáltatás adattartalma hibás.", NavKornyezet.Eles, maximumStatuszLekerdezes: 5);

        // An annulment request is expected to reach VERIFICATION_DONE within 5 status polls.
        Assert.Equal(("ANNUL", "VERIFICATION_DONE"), (annul.Muvelet, annul.Allapot));
    }

    /// <summary>
    /// The comparison ignores case and surrounding spaces. Equal categories are refused, as are
    /// AGGREGATE with SIMPLIFIED and an empty printed category.
    /// </summary>
    [Theory]
    [InlineData("NORMAL", "SIMPLIFIED", true)]
    [InlineData(" simplified ", "NORMAL", true)]
    [InlineData("NORMAL", "normal", false)]
    [InlineData("AGGREGATE", "SIMPLIFIED", false)]
    [InlineData("NORMAL", "", false)]
    public void Technikai_ervenytelenites_csak_eltero_ismert_szamlaformatumnal(string nav, string nyomtatott, bool indithato)
        => Assert.Equal(indithato, TechnikaiErvenytelenitesSzabaly.NavEsNyomtatottKategoriaElter(nav, nyomtatott));

    [Fact]
    public async Task EAFA_szinkron_a_lezart_honapot_es_az_adokodot_menti()
    {
        DateTime honapElso = new(Kelte.Year, Kelte.Month, 1);
        // The 10th day of the previous month, so the invoice falls in a month that has already
        // closed.
        DateTime kelte = honapElso.AddMonths(-1).AddDays(9);
        string szam = NavCsereKornyezet.UjSzamlaszam();
        Assert.True((await NavTesztBekuldo.BekuldEsKovetAsync(NavCsereKornyezet.Szamla(szam, kelte), szam,
            NavKornyezet.Eles, maximumStatuszLekerdezes: 5)).Siker);
        string gyoker = Path.Combine(kornyezet.Mappa, "eafa-" + Guid.NewGuid().ToString("N"));
        // The scope covers exactly the previous month, from its first day to the day before the
        // current month's first day.
        var hatokor = new NavEafaHatokor(Guid.NewGuid(), NavCsereKornyezet.Adoszam, NavKornyezet.Eles,
            DateOnly.FromDateTime(honapElso.AddMonths(-1)), DateOnly.FromDateTime(honapElso.AddDays(-1)));
        var tarolo = new NavEafaTarolo(gyoker, hatokor);
        var haladasok = new List<NavEafaLetoltesHaladas>();

        using (NavEafaLekerdezo nav = NavEafaLekerdezo.Megnyit(NavKornyezet.Eles, NavCsereKornyezet.Adoszam, "12345678"))
            await tarolo.SzinkronAsync(nav, new SzinkronHaladas(haladasok), default);

        Assert.Contains(haladasok, h => h.AdatokValtoztak);
        Assert.NotEqual(default, tarolo.UtolsoSikeresSzinkron());
        // The scope has one month, and it must be marked as downloaded.
        Assert.True(Assert.Single(tarolo.HaviAllapotok(default)).Letoltve);
        // An empty incoming state is passed for both inputs, so the report rows come only from the
        // eÁFA store.
        var ures = new NavBejovoTaroltAllapot(1, "", NavBejovoTaroltAllapot.KezdetUtc, null, null, null, null, []);
        NavEafaRiport riport = tarolo.BetoltHelyiRiport(() => (ures, ures), default)!;
        NavEafaSor sor = Assert.Single(riport.Sorok, s => s.Eafa?.Azonosito == szam);
        Assert.Equal((NavEafaForras.Szamla, NavEafaIrany.Kimeno), (sor.Eafa!.Forras, sor.Eafa.Irany));
        Assert.Empty(riport.HianyzoIdoszakok);
        // The tax code detail for the invoice's row must have been saved, which the non-default
        // saved value shows.
        Assert.NotEqual(default, new NavEafaReszletTarolo(gyoker, hatokor).Mentve(NavEafaReszletHivatkozas.Adokod(sor.Eafa)));
    }

    /// <summary>Szinkron haladásgyűjtő (a Progress&lt;T&gt; a szinkronkontextusra küldene).</summary>
    private sealed class SzinkronHaladas(List<NavEafaLetoltesHaladas> lista) : IProgress<NavEafaLetoltesHaladas>
    {
        /// <summary>
        /// Adds the report to the list at once, on the calling thread.
        /// </summary>
        public void Report(NavEafaLetoltesHaladas value) => lista.Add(value);
    }

    [Fact]
    public async Task Partner_a_NAV_adozolekerdezesbol_frissul()
    {
        DataSet db = TesztAdatbazis.Uj();
        // Partner 5 starts with a stale name and the supplier's tax number, so the taxpayer query
        // has something to replace.
        TesztAdatbazis.Sor(db, "partnerek", ("sorszam", 5), ("nev", "Régi Beszállító"),
            ("adoszam", NavCsereKornyezet.BeszallitoAdoszam + "-2-13"), ("maganszemely", false));
        int mentesek = 0;

        // The save callback only counts calls; a successful refresh must call it exactly once.
        SzamlaPartnerNavEloellenorzesEredmeny eredmeny = await SzamlaPartnerNavEloellenorzesKezelo.EllenorizEsFrissitAsync(
            db, 5, (adoszam, token) => NavTesztBekuldo.LekerdezAdozotAsync(adoszam, NavKornyezet.Eles, token),
            () => mentesek++);

        Assert.True(eredmeny.Sikeres);
        Assert.Equal(1, mentesek);
        DataRow partner = db.Tables["partnerek"]!.Rows.Find(5)!;
        // The partner row now holds the name returned by the check, which contains the supplier
        // name from NAV.
        Assert.Equal(eredmeny.PartnerNev, partner["nev"]);
        Assert.Contains("BESZÁLLÍTÓ", eredmeny.PartnerNev, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task NAV_hibavalasz_sikertelen_szinkronkent_marad_es_nem_ir_a_szamlatarba()
    {
        NavSettings rossz = NavCsereKornyezet.Beszallito();
        // A wrong signing key makes the server reject every request with a signature error.
        rossz.SigningKey = "rossz-alairo-kulcs";
        NavBejovoTarolo tarolo = UjSzamlatar();
        NavSzamlaSzinkronAllapot? utolso = null;

        using NavBejovoLekerdezo lekerdezo = NavTesztBekuldo.LetrehozBejovoLekerdezot(NavKornyezet.Eles,
            new NavBekuldoFuggosegek(_ => rossz, null!, _ => Http()));
        // The sync throws, but its last reported state must still be Sikertelen, and no summary
        // may have been written to the store.
        var hiba = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new NavBejovoSzinkron(tarolo, lekerdezo.ListaAsync, lekerdezo.ReszletAsync)
                .FuttatAsync(DateTime.UtcNow, (_, _) => { }, default, a => utolso = a));

        Assert.Contains("INVALID_REQUEST_SIGNATURE", hiba.Message);
        Assert.Equal(NavSzamlaSzinkronEredmeny.Sikertelen, utolso?.Eredmeny);
        Assert.Empty(tarolo.Betolt().Kivonatok);
    }
}
