/*
 * Runs the program's NAV client calls end to end against the shared NavCsere stub from the
 * collection fixture. Most tests first submit a fresh invoice built by NavCsereKornyezet.Szamla
 * under a unique number, then read it back through another query. They check that the item-derived
 * amounts (3000 net, 810 VAT, 3810 gross) survive the round trip. Incoming-invoice tests inject
 * NavBekuldoFuggosegek so that one stub serves both a supplier user and the program's own user.
 */
using System.Data;
using System.Xml.Linq;
using LELTAR.NAV;

namespace LELTAR.Tests;

/// <summary>
/// A NAV-kliensek munkái úgy, ahogy a program hívja őket, a 127.0.0.1-en futó NAV csere-szerver (stubs/NavCsere) ellen:
/// számlabeküldés és követés, technikai érvénytelenítés, kimenő kivonat és számlaadat, tranzakcióállapot,
/// bejövő számlák, adózólekérdezés, eÁFA, e-nyugta, M2M; és a NAV hibaválaszának (funcCode ERROR) kezelése.
/// </summary>
[Collection("NAV csere-szerver")]
public sealed class NavKliensTests(NavCsereKornyezet kornyezet)
{
    /// <summary>
    /// A UTC date fixed once for the class, used as both the invoice date and the query range, so
    /// submissions and lookups fall on the same day.
    /// </summary>
    private static readonly DateTime Kelte = DateTime.UtcNow.Date;

    /// <summary>
    /// Builds a new invoice for the number unless a prepared DataSet is given, and follows its
    /// status with at most five queries.
    /// </summary>
    private static async Task<NavTesztBekuldesEredmeny> BekuldAsync(string szamlaszam, DataSet? db = null) =>
        await NavTesztBekuldo.BekuldEsKovetAsync(db ?? NavCsereKornyezet.Szamla(szamlaszam, Kelte), szamlaszam,
            NavKornyezet.Eles, maximumStatuszLekerdezes: 5);

    [Fact]
    public async Task Szamla_bekuldese_es_kovetese_DONE_allapotig()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        var allapotok = new List<string>();

        // The callback records every status change. RECEIVED must be among them before the final
        // DONE, and the transaction id has 16 characters.
        NavTesztBekuldesEredmeny eredmeny = await NavTesztBekuldo.BekuldEsKovetAsync(
            NavCsereKornyezet.Szamla(szam, Kelte), szam, NavKornyezet.Eles,
            statuszValtozott: v => allapotok.Add(v.Allapot), maximumStatuszLekerdezes: 5);

        Assert.True(eredmeny.Siker, eredmeny.Allapot);
        Assert.True(eredmeny.Vegleges);
        Assert.Equal(("CREATE", "DONE"), (eredmeny.Muvelet, eredmeny.Allapot));
        Assert.Equal(16, eredmeny.TransactionId.Length);
        Assert.Contains("RECEIVED", allapotok);
    }

    [Fact]
    public async Task Technikai_ervenytelenites_utan_a_szamla_nem_kerdezheto_le()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        Assert.True((await BekuldAsync(szam)).Siker);

        // Technical annulment of the invoice just submitted; for ANNUL, VERIFICATION_DONE counts
        // as success.
        NavTesztBekuldesEredmeny annul = await NavTesztBekuldo.BekuldTechnikaiErvenytelenitestAsync(
            szam, "Hibás vevőadat", NavKornyezet.Eles, maximumStatuszLekerdezes: 5);

        Assert.Equal(("ANNUL", "VERIFICATION_DONE"), (annul.Muvelet, annul.Allapot));
        Assert.True(annul.Siker);
        // After annulment the single lookup throws, and the day's outgoing list no longer holds
        // the number.
        await Assert.ThrowsAnyAsync<Exception>(() => NavTesztBekuldo.LekerdezKimenoSzamlaKivonatotAsync(szam, NavKornyezet.Eles));
        Assert.DoesNotContain(await NavTesztBekuldo.LekerdezKimenoSzamlaKivonatokatAsync(Kelte, Kelte, NavKornyezet.Eles,
            () => Task.CompletedTask), k => k.Bizonylatszam == szam);
    }

    [Fact]
    public async Task Kimeno_kivonat_es_szamlaadat_visszaolvasasa()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        NavTesztBekuldesEredmeny bekuldes = await BekuldAsync(szam);

        // The range runs from yesterday to today. The partner tax number is the buyer's full
        // number reduced to its eight-digit base.
        IReadOnlyList<NavSzamlaKivonat> lista = await NavTesztBekuldo.LekerdezKimenoSzamlaKivonatokatAsync(
            Kelte.AddDays(-1), Kelte, NavKornyezet.Eles, () => Task.CompletedTask);
        NavSzamlaKivonat kivonat = Assert.Single(lista, k => k.Bizonylatszam == szam);
        Assert.Equal((3000m, 810m, "CREATE", bekuldes.TransactionId, NavCsereKornyezet.BeszallitoAdoszam),
            (kivonat.NettoOsszeg, kivonat.AfaOsszeg, kivonat.Muvelet, kivonat.TransactionId, kivonat.PartnerAdoszam));

        NavSzamlaKivonat adat = await NavTesztBekuldo.LekerdezKimenoSzamlaKivonatotAsync(szam, NavKornyezet.Eles);
        Assert.Equal((szam, 3810m, bekuldes.TransactionId), (adat.Bizonylatszam, adat.BruttoOsszeg, adat.TransactionId));
        Assert.Equal(("Beszállító Zrt.", NavCsereKornyezet.BeszallitoAdoszam), (adat.PartnerNev, adat.PartnerAdoszam));
    }

    [Fact]
    public async Task Mas_betumeretu_szamlaszammal_a_tarolt_szamlaszam_megy_a_NAV_ba()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        // The DataSet stores the upper-case number while the call passes the lower-case form. The
        // read-back by the stored form must return it unchanged.
        Assert.True((await BekuldAsync(szam.ToLowerInvariant(), NavCsereKornyezet.Szamla(szam, Kelte))).Siker);

        NavSzamlaKivonat adat = await NavTesztBekuldo.LekerdezKimenoSzamlaKivonatotAsync(szam, NavKornyezet.Eles);
        Assert.Equal(szam, adat.Bizonylatszam);
    }

    [Fact]
    public async Task Tranzakcio_allapotanak_lekerdezese()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        NavTesztBekuldesEredmeny bekuldes = await BekuldAsync(szam);

        NavTranzakcioVizsgalatEredmeny vizsgalat = await NavTesztBekuldo.LekerdezTranzakcioStatusztAsync(
            bekuldes.TransactionId, NavKornyezet.Eles);

        // A transaction with a single invoice yields one processing result, with index 1.
        NavTranzakcioFeldolgozasiEredmeny egy = Assert.Single(vizsgalat.FeldolgozasiEredmenyek);
        Assert.Equal((1, "DONE"), (egy.Index, egy.InvoiceStatus));
        Assert.Equal(bekuldes.TransactionId, vizsgalat.TransactionId);
    }

    [Fact]
    public async Task Bejovo_szamla_a_bejovo_lekerdezessel()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        // Issuer and buyer are swapped, so the supplier sends this invoice to the program's own
        // tax number.
        DataSet db = NavCsereKornyezet.Szamla(szam, Kelte, "Beszállító Zrt.", NavCsereKornyezet.BeszallitoAdoszam + "-2-13",
            "Leltár Teszt Kft.", NavCsereKornyezet.Adoszam + "-2-41");
        // Supplier-side dependencies: Beszallito settings and a new HttpClient for each call.
        var beszallito = new NavBekuldoFuggosegek(_ => NavCsereKornyezet.Beszallito(), null!, _ => Http());
        Assert.True((await NavTesztBekuldo.BekuldEsKovetFuggosegekkelAsync(db, szam, NavKornyezet.Eles,
            null, null, 5, default, beszallito)).Siker);
        // The program's own dependencies keep their files under the fixture's temporary folder.
        NavBekuldoFuggosegek sajat = NavTesztBekuldo.BejovoFuggosegek(Path.Combine(kornyezet.Mappa, "bejovo"));

        IReadOnlyList<NavSzamlaKivonat> lista = await NavTesztBekuldo.LekerdezBejovoKivonatokatFuggosegekkelAsync(
            Kelte, Kelte, NavKornyezet.Eles, () => Task.CompletedTask, default, sajat);
        NavSzamlaKivonat kivonat = Assert.Single(lista, k => k.Bizonylatszam == szam);
        // The full invoice is fetched by number and by the supplier tax number from the digest;
        // its items must come back in submission order.
        NavBejovoSzamla szamla = await NavTesztBekuldo.LekerdezBejovoSzamlatFuggosegekkelAsync(
            szam, kivonat.PartnerAdoszam, null, NavKornyezet.Eles, default, sajat);

        Assert.Equal((NavCsereKornyezet.BeszallitoAdoszam, "Beszállító Zrt.", 3810m),
            (szamla.BeszallitoAdoszam, szamla.BeszallitoNev, szamla.BruttoOsszeg));
        Assert.Equal(["Csavar", "Alátét"], szamla.Tetelek.Select(t => t.Nev));
    }

    /// <summary>
    /// The public NAV address is passed through NavAlapCim.Cim, the resolver whose environment
    /// variable the fixture sets to the stub.
    /// </summary>
    private static HttpClient Http() => new()
    {
        BaseAddress = NavAlapCim.Cim(new Uri("https://api.onlineszamla.nav.gov.hu/invoiceService/v3/"))
    };

    [Fact]
    public async Task Adozo_lekerdezese_AFA_csoporttaggal()
    {
        // The queried taxpayer belongs to a VAT group, so the answer also carries the group's own
        // tax number.
        NavAdozoAdatok adozo = await NavTesztBekuldo.LekerdezAdozotAsync("11223344-4-02", NavKornyezet.Eles);

        Assert.True(adozo.Ervenyes);
        Assert.Equal(("CSOPORTTAG KFT.", "11223344-4-02", "PÉCS"), (adozo.Nev, adozo.Adoszam, adozo.Varos));
        Assert.True(adozo.AfaCsoportTag);
        Assert.Equal("99887766-5-02", adozo.AfaCsoportAdoszam);
    }

    [Fact]
    public async Task EAFA_bizonylatlista_a_bekuldott_szamlaval()
    {
        string szam = NavCsereKornyezet.UjSzamlaszam();
        Assert.True((await BekuldAsync(szam)).Siker);
        using NavEafaLekerdezo lekerdezo = NavEafaLekerdezo.Megnyit(NavKornyezet.Eles, NavCsereKornyezet.Adoszam, "12345678");
        var nap = DateOnly.FromDateTime(Kelte);

        string azonosito = await lekerdezo.Kliens.InditAsync(nap, nap, default);
        NavEafaListaValasz valasz;
        // Polls the eÁFA query until Kesz. The do-while makes the first call unconditionally and
        // at most five calls in total.
        int probak = 0;
        do valasz = await lekerdezo.Kliens.EredmenyAsync(azonosito, default);
        while (!valasz.Kesz && ++probak < 5);

        Assert.True(valasz.Kesz);
        Assert.NotNull(valasz.ElerhetoEddig);
        XElement digest = Assert.Single(valasz.Bizonylatok,
            b => (string?)b.Element(NavEafaKliens.Api + "invoiceNumber") == szam);
        // The VAT amount comes as a two-decimal string in the API namespace: 810.00 for the
        // submitted invoice.
        Assert.Equal("810.00", (string?)digest.Element(NavEafaKliens.Api + "invoiceVatAmountHUF"));
    }

    [Fact]
    public async Task Nyugta_felvetele_listaja_es_reszlete()
    {
        using var kliens = new NavNyugtaKliens(NavNyugtaKornyezet.Eles);
        // Calls run in the order the client needs: get a token, make sure the software is
        // registered, then list VAT categories, create, list and fetch details.
        NavNyugtaToken token = await kliens.AuthenticateAsync(new NavNyugtaHitelesites(
            "nyugtateszt01", "NyugtaTeszt#2026", "NYUGTA-ALAIRO-KULCS-0001", NavCsereKornyezet.Adoszam));
        await kliens.EnsureSoftwareAsync(token, NavCsereKornyezet.Adoszam, "LELTAR Kassza");
        IReadOnlyList<NavNyugtaAfaKategoria> kategoriak = await kliens.VatCategoriesAsync(token);
        Assert.Contains(kategoriak, k => k.Nev == "27%");
        var nap = DateOnly.FromDateTime(Kelte);
        // The amounts of the two VAT lines sum to 12700 − 1270 + 1050 + 0 = 12480, the total
        // passed. Arfolyam is null and must read back the same way.
        var adat = new NavNyugtaOsszesites(NavCsereKornyezet.Adoszam, "LELTAR Kassza", nap, "NY-0001", "HUF", null,
            [new NavNyugtaAfaOsszeg("27%", 12700m, -1270m), new NavNyugtaAfaOsszeg("5%", 1050m, 0m)], 12480m, 12, 1);

        string id = await kliens.CreateAsync(token, adat);
        NavNyugtaLista lista = await kliens.ListAsync(token, NavCsereKornyezet.Adoszam, nap, nap);
        NavNyugtaReszlet reszlet = await kliens.DetailAsync(token, NavCsereKornyezet.Adoszam, id);

        // The day's list must hold exactly this receipt, with status RECORDED.
        NavNyugtaListaElem elem = Assert.Single(lista.Elemei);
        Assert.Equal((id, "RECORDED", 12480m, 12), (elem.Id, elem.Statusz, elem.Vegosszeg, elem.ErtekesitesDarab));
        Assert.Equal((id, "RECORDED"), (reszlet.Id, reszlet.Statusz));
        Assert.Equal(adat.AfaOsszegek, reszlet.Osszesites.AfaOsszegek);
        Assert.Equal((adat.Vegosszeg, adat.KezdoSorszam, adat.Arfolyam), (reszlet.Osszesites.Vegosszeg,
            reszlet.Osszesites.KezdoSorszam, reszlet.Osszesites.Arfolyam));
    }

    [Fact]
    public async Task M2M_token_aktivalas_es_koztartozas_lekerdezes()
    {
        // M2M profiles are kept under the temporary folder, with a random id and a new HttpClient
        // for each call.
        var tar = new NavAdozoApiLekerdezo(Path.Combine(kornyezet.Mappa, "m2m"), Guid.NewGuid(),
            NavCsereKornyezet.Adoszam, NavKornyezet.Eles, () => new HttpClient());

        // The expected user name is the first dash-separated part of the activation string. Once
        // registration finishes, no activation is left pending and the stored profile reloads
        // equal.
        NavAdozoProfil profil = await tar.RegisztralAsync("leltar-m2m-kliens", "LeltarKliensTitok2026",
            "m2mfelh-m2mJelszo1-K1A2B3C4-NONCE42", NavAdozoSzerep.SajatSzervezet, "", default);

        Assert.Equal((NavCsereKornyezet.Adoszam, "m2mfelh", "leltar-m2m-kliens"),
            (profil.Adoalany, profil.Adofelhasznalo, profil.KliensAzonosito));
        Assert.False(tar.VanFuggoAktivacio);
        Assert.Equal(profil, tar.BetoltProfil());

        using NavAdozoApiLekerdezo.Kapcsolat kapcsolat = tar.Megnyit(profil);
        // Reads the public-debt balance as JSON and checks both totals and the count of the two
        // breakdown entries.
        NavAdozoValasz valasz = await kapcsolat.LekerdezAsync(new NavAdoszamlaKeres(NavAdozoMuvelet.KoztartozasEgyenleg), default);
        Assert.Equal(1350000m, valasz.Adat.GetProperty("osszesEloiras").GetDecimal());
        Assert.Equal(110000m, valasz.Adat.GetProperty("osszesJogcimTeljesFennalloHatralek").GetDecimal());
        Assert.Equal(2, valasz.Adat.GetProperty("jogcimBontas").GetArrayLength());
    }

    [Fact]
    public async Task A_NAV_hibavalasza_a_kliens_hibajava_valik()
    {
        // A wrong signing key must come back as an InvalidOperationException whose message carries
        // the NAV error code.
        NavSettings rossz = NavCsereKornyezet.Beszallito();
        rossz.SigningKey = "rossz-alairo-kulcs";
        var fuggosegek = new NavBekuldoFuggosegek(_ => rossz, null!, _ => Http());

        var hiba = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            NavTesztBekuldo.LekerdezBejovoKivonatokatFuggosegekkelAsync(Kelte, Kelte, NavKornyezet.Eles,
                () => Task.CompletedTask, default, fuggosegek));

        Assert.Contains("INVALID_REQUEST_SIGNATURE", hiba.Message);
    }
}
