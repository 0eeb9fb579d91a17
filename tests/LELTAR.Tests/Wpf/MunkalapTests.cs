/*
 * Tests that drive the sales worksheet logic against a real active database on disk rather than an
 * in-memory copy. The constructor points XDG_DATA_HOME at a new temporary folder, and Dispose
 * restores it and deletes the folder. AktivAdatbazis seeds one product with 10 in stock and one
 * partner, saves them as the active database and loads them back, so every test starts from what
 * the loader produces. Lezar closes a document with a callback that performs the matching atomic
 * save. Each test then reloads with Betolt and checks only what was actually written.
 */
using System.Data;
using LELTAR.Shared;
using LELTAR_WPF;

namespace LELTAR.Tests;

/// <summary>
/// Parallelization is off because these tests change a process-wide environment variable and the
/// static SzamlakibocsatoBeallitasTarolo.KozosKapcsolat, which would leak between tests running at
/// the same time.
/// </summary>
[CollectionDefinition("Munkalap aktív adatbázis", DisableParallelization = true)]
public sealed class MunkalapAktivAdatbazisGyujtemeny;

/// <summary>
/// Az eladási munkalap munkái a munkalap által hívott nem felületi osztályokon át, úgy, ahogy a főablak
/// összeköti őket: a program aktív adatbázisa (ideiglenes XDG_DATA_HOME alatt, a program saját sémájával)
/// a SqliteAdatbazisService atomi mentéseivel; számla, nyugta, szállítólevél és piszkozat.
/// </summary>
[Collection("Munkalap aktív adatbázis")]
public sealed class MunkalapTests : IDisposable
{
    /// <summary>
    /// A fixed date used for both the seed receipt and its stock transaction, so every run builds
    /// the same data.
    /// </summary>
    private static readonly DateTime Beerkezes = new(2024, 1, 10);
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder and its
    /// own database file.
    /// </summary>
    private readonly string mappa = Directory.CreateTempSubdirectory("leltar-munkalap-").FullName;
    /// <summary>
    /// Captured before the constructor overwrites the variable, so Dispose can put back the earlier
    /// value; a null here makes the restore remove the variable.
    /// </summary>
    private readonly string? korabbiAdatMappa = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public MunkalapTests()
    {
        // This must run before any helper asks for the active database path, so every save and
        // load in the test lands in the temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", mappa);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", korabbiAdatMappa);
        // The receipt test wires up the shared company-store connection; clearing it here keeps
        // later tests from seeing that test's DataSet.
        SzamlakibocsatoBeallitasTarolo.KozosKapcsolat = null;
        // Runs only after the environment variable is restored, and deletes everything the test
        // saved.
        Directory.Delete(mappa, recursive: true);
    }

    /// <summary>
    /// Issuer data passed to every invoice close, and also stored through the company store for the
    /// receipt test.
    /// </summary>
    private static readonly SzamlakibocsatoBeallitasok Kibocsato = new()
    {
        Nev = "Teszt Bolt Kft.",
        Iranyitoszam = "1111",
        Varos = "Budapest",
        Cim = "Fő utca 1.",
        Adoszam = "12345678-2-41"
    };

    /// <summary>Egy 10 db készletű termék (bevételezésből) és egy partner, aktív adatbázisként mentve és betöltve.</summary>
    private static DataSet AktivAdatbazis()
    {
        DataSet db = TesztAdatbazis.Uj();
        // Product 1 with a stock quantity of 10, the starting value that every stock assertion
        // below compares against.
        TesztAdatbazis.Termek(db, 1, 10m);
        TesztAdatbazis.Bevetelezes(db, 1, Beerkezes);
        // Records an incoming transaction for product 1 against receipt 1, so the seeded stock has
        // a matching movement.
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, Beerkezes, 10m, 1000m);
        TesztAdatbazis.Sor(db, "partnerek", ("sorszam", 1), ("nev", "Vevő Kft."), ("adoszam", "87654321-2-42"),
            ("orszag", "Magyarország"), ("irsz", "2000"), ("varos", "Szentendre"), ("cim", "Fő tér 2."));
        // A prepared copy of the seed is saved, not the DataSet itself; the returned DataSet is
        // then the reloaded one.
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(db), LeltarKozosUtvonalak.AktivAdatbazisUt);
        return Betolt();
    }

    private static DataSet Betolt()
    {
        // The loader's error text is the assertion message, so a failed load reports its reason
        // instead of a bare false.
        Assert.True(SqliteAdatbazisService.TryLoadActiveDatabase(out DataSet db, out string hiba), hiba);
        return db;
    }

    /// <summary>Eladási munkalap a termékkel, ahogy a termékkeresőből választva kerül rá.</summary>
    private static EladasiMunkalapAdatok Eladas(DataSet db, decimal mennyiseg, int? partnerId = 1)
    {
        // Builds the worksheet the way product selection does: empty worksheet data, then the
        // partner (null for receipts), then product 1 found by primary key, then the quantity
        // overwritten on the new row.
        EladasiMunkalapAdatok adatok = MunkalapUzletiLogika.LetrehozUjEladasiMunkalapAdatokat();
        adatok.PartnerId = partnerId;
        MunkalapSorHozzaadasEredmeny eredmeny = MunkalapUzletiLogika.HozzaadTermeketMunkalaphoz(adatok, db.Tables["leltar"]!.Rows.Find(1)!);
        Assert.True(eredmeny.Sikeres, eredmeny.HibaUzenet);
        eredmeny.UjSor!["mennyiség"] = mennyiseg;
        return adatok;
    }

    /// <summary>
    /// The worksheet is passed both as the one being closed and as the only open worksheet. The
    /// save callback picks the receipt or invoice atomic save from the group name. Invoice type and
    /// issuer are given only for "Számla"; other groups get null.
    /// </summary>
    private static BizonylatTranzakcioMentesKezelo.KozvetlenBizonylatLezarasiEredmeny Lezar(
        DataSet db, EladasiMunkalapAdatok adatok, string csoport, string fizetesiMod) =>
        BizonylatTranzakcioMentesKezelo.LezarKozvetlenBizonylatot(
            adatok,
            [adatok],
            db,
            csoport,
            fizetesiMod,
            () =>
            {
                if (csoport == "Nyugta")
                    SqliteAdatbazisService.MentKozvetlenNyugtatAtomikusan(db);
                else
                    SqliteAdatbazisService.MentKozvetlenSzamlatAtomikusan(db);
            },
            csoport == "Számla" ? "NORMAL" : null!,
            csoport == "Számla" ? Kibocsato : null!);

    /// <summary>
    /// Reads the stored stock quantity ("mennyi") of product 1.
    /// </summary>
    private static decimal Keszlet(DataSet db) => Convert.ToDecimal(db.Tables["leltar"]!.Rows.Find(1)!["mennyi"]);

    /// <summary>
    /// Outgoing movements of product 1 are the transactions with a negative stock change; the
    /// seed's incoming +10 is filtered out.
    /// </summary>
    private static DataRow[] Eladasok(DataSet db) => db.Tables["tranzakciok"]!.Rows.Cast<DataRow>()
        .Where(sor => Convert.ToInt32(sor["termek_id"]) == 1 && Convert.ToDecimal(sor["keszletvaltozas"]) < 0).ToArray();

    [Fact]
    public void Eladas_szamlaval_lezarva_menti_a_szamlat_a_szamot_es_a_keszletmozgast()
    {
        DataSet db = AktivAdatbazis();

        // An invoice for 2 of the 10 in stock: the expected remaining stock is 10 - 2 = 8.
        var eredmeny = Lezar(db, Eladas(db, 2m), "Számla", "keszpenz");

        Assert.Equal(BizonylatTranzakcioMentesKezelo.KozvetlenBizonylatLezarasiAllapot.Sikeres, eredmeny.Allapot);
        // Reloading from disk proves the invoice, its number and the stock change were all written
        // by the atomic save, not just kept in memory.
        DataSet mentett = Betolt();
        DataRow szamla = Assert.Single(mentett.Tables["szamlak"]!.Rows.Cast<DataRow>());
        Assert.Equal(eredmeny.BizonylatId, Convert.ToInt32(szamla["szamla_id"]));
        Assert.False(string.IsNullOrWhiteSpace(Convert.ToString(szamla["bizonylatszam"])));
        Assert.Equal(1, Convert.ToInt32(szamla["partner_id"]));
        DataRow mozgas = Assert.Single(Eladasok(mentett));
        Assert.Equal(-2m, Convert.ToDecimal(mozgas["keszletvaltozas"]));
        // The stock movement is linked to the invoice through kapcsolt_id, which holds the same id
        // the close returned.
        Assert.Equal(eredmeny.BizonylatId, Convert.ToInt32(mozgas["kapcsolt_id"]));
        Assert.Equal(8m, Keszlet(mentett));
        // The invariant checker returns null when stock and movements agree after the sale.
        Assert.Null(KeszletInvariansKezelo.KeresHibat(mentett));
    }

    [Fact]
    public void Eladas_nyugtaval_lezarva_menti_a_nyugtat_a_kibocsatoval_es_leveszi_a_keszletet()
    {
        DataSet db = AktivAdatbazis();
        // A receipt takes its issuer from the shared company store. The store is bound to the
        // loaded DataSet and the issuer is saved there before closing, so kibocsato_nev can be
        // checked below.
        SzamlakibocsatoBeallitasTarolo.BekotKozosCegtarat();
        SzamlakibocsatoBeallitasTarolo.KozosKapcsolat!.BetoltottAdatbazis(db);
        SzamlakibocsatoBeallitasTarolo.Ment(Kibocsato);

        // No partner is set, and the receipt still closes: only invoices require one. Stock goes
        // from 10 to 7.
        var eredmeny = Lezar(db, Eladas(db, 3m, partnerId: null), "Nyugta", "bankkartya");

        Assert.Equal(BizonylatTranzakcioMentesKezelo.KozvetlenBizonylatLezarasiAllapot.Sikeres, eredmeny.Allapot);
        DataSet mentett = Betolt();
        DataRow nyugta = Assert.Single(mentett.Tables["nyugtak"]!.Rows.Cast<DataRow>());
        Assert.Equal(eredmeny.BizonylatId, Convert.ToInt32(nyugta["nyugta_id"]));
        Assert.Equal(Kibocsato.Nev, nyugta["kibocsato_nev"]);
        Assert.Empty(mentett.Tables["szamlak"]!.Rows);
        Assert.Equal(7m, Keszlet(mentett));
    }

    /// <summary>
    /// Each row gives the group, the payment method, the partner, the quantity (null means an empty
    /// worksheet) and a fragment of the expected message. A negative quantity, a zero quantity, a
    /// missing partner on an invoice, a transfer payment on a receipt and an empty worksheet are
    /// all refused.
    /// </summary>
    [Theory]
    [InlineData("Számla", "keszpenz", null, 1, "Számlához előbb válassz partnert.")]
    [InlineData("Nyugta", "atutalas", 1, 1, "A nyugtához készpénz vagy bankkártya fizetési mód kell.")]
    [InlineData("Számla", "keszpenz", 1, -1, "Az eladási mennyiségnek pozitívnak kell lennie.")]
    [InlineData("Nyugta", "keszpenz", 1, 0, "Termék 1: a mennyiség nem lehet nulla.")]
    [InlineData("Nyugta", "keszpenz", 1, null, "Üres eladást nem lehet lezárni.")]
    public void Hibas_munkalap_lezarasat_a_program_elutasitja_es_semmit_nem_ment(
        string csoport, string fizetesiMod, int? partnerId, int? mennyiseg, string uzenet)
    {
        DataSet db = AktivAdatbazis();
        // With no quantity the worksheet has no rows at all, which exercises the empty-sale
        // message rather than a zero line.
        EladasiMunkalapAdatok adatok = mennyiseg.HasValue
            ? Eladas(db, mennyiseg.Value, partnerId)
            : MunkalapUzletiLogika.LetrehozUjEladasiMunkalapAdatokat();

        var eredmeny = Lezar(db, adatok, csoport, fizetesiMod);

        // After a refusal the reloaded database has no invoice, no receipt and stock still at 10,
        // so nothing reached the save.
        Assert.Equal(BizonylatTranzakcioMentesKezelo.KozvetlenBizonylatLezarasiAllapot.Ervenytelen, eredmeny.Allapot);
        Assert.Contains(uzenet, eredmeny.Uzenet);
        DataSet mentett = Betolt();
        Assert.Empty(mentett.Tables["szamlak"]!.Rows);
        Assert.Empty(mentett.Tables["nyugtak"]!.Rows);
        Assert.Equal(10m, Keszlet(mentett));
    }

    [Fact]
    public void Szamla_sztornoja_a_parositatlan_arkulonbozetet_arkulonbozetkent_forditja_vissza()
    {
        DataSet db = AktivAdatbazis();
        // Sells 3 on an invoice, then finds that invoice in the document list by type key and id,
        // the form the correction API takes.
        var lezaras = Lezar(db, Eladas(db, 3m), "Számla", "keszpenz");
        BizonylatListaElem szamla = BizonylatMegjelenitoKezelo.KeszitBizonylatListat(db)
            .Single(elem => elem.TipusKulcs == "szamla" && elem.Azonosito == lezaras.BizonylatId);
        BizonylatKorrekcioTetel tetel = Assert.Single(BizonylatKorrekcioKezelo.KeszitAktualisAllapotot(db, szamla).Tetelek);
        var tobblet = new List<BizonylatKorrekcioTetel>();
        // Builds a quantity increase of 1 on the single invoice line into a separate list, to be
        // saved as its own modification after the price difference.
        BizonylatKorrekcioKezelo.HozzaadMennyisegValtozast(tobblet, tetel, 1m);
        // The price-difference item of 1000 is saved first, so the later cancellation meets it as
        // an entry with no matching quantity line.
        Assert.True(Korrigal(db, szamla, "modositas", [BizonylatKorrekcioKezelo.KeszitArkulonbozetTetelt(tetel, 1000m)]).Sikeres);
        Assert.True(Korrigal(db, szamla, "modositas", tobblet).Sikeres);

        // A cancellation ("ervenytelenites") carries no items; null makes the correction logic
        // take them from the invoice's current state.
        BizonylatKorrekcioMentesEredmeny storno = Korrigal(db, szamla, "ervenytelenites", null);

        Assert.True(storno.Sikeres, storno.Uzenet);
        // The stock returning to the seeded 10 is the check that the cancellation reversed every
        // quantity taken out.
        Assert.Equal(10m, Keszlet(Betolt()));
    }

    /// <summary>
    /// Every correction in these tests uses the same reason text and payment method, and saves
    /// through the atomic correction save with false.
    /// </summary>
    private static BizonylatKorrekcioMentesEredmeny Korrigal(
        DataSet db, BizonylatListaElem szamla, string tipus, List<BizonylatKorrekcioTetel>? tetelek) =>
        BizonylatKorrekcioKezelo.MentKorrekciot(db, szamla, tipus, tetelek, "Teszt", "keszpenz",
            () => SqliteAdatbazisService.MentBizonylatKorrekciotAtomikusan(db, false));

    [Fact]
    public void Eladasi_munkalap_piszkozata_mentheto_es_visszaallithato()
    {
        DataSet db = AktivAdatbazis();
        // 2.5 checks that a fractional quantity survives the round trip through the draft's JSON.
        EladasiMunkalapAdatok adatok = Eladas(db, 2.5m);
        MunkalapAllapot munkalap = MunkalapUzletiLogika.LetrehozEladasMunkalapot(adatok, 0);

        // The draft is built from the worksheet state and the DataSet, then saved through the
        // auto-save handler with an atomic draft save.
        MunkalapPiszkozat piszkozat = MunkalapPiszkozatSzerializalo.Rogzit(munkalap, db);
        var mentes = new MunkalapAutomatikusMentesKezelo().Ment(db, [piszkozat],
            () => SqliteAdatbazisService.MentMunkalapPiszkozatokatAtomikusan(db));

        Assert.True(mentes.Sikeres, mentes.Hiba);
        DataSet mentett = Betolt();
        DataRow sor = Assert.Single(MunkalapPiszkozatSorKezelo.Olvas(mentett));
        // Rebuilds the draft record from the stored key, type and JSON columns, just as it would
        // be read back after a restart.
        MunkalapAllapot visszaallitott = MunkalapPiszkozatSzerializalo.Visszaallit(
            new MunkalapPiszkozat((string)sor["kulcs"], (string)sor["tipus"], (string)sor["allapot_json"]), mentett);
        Assert.Equal(MunkalapTipus.Eladas, visszaallitott.Tipus);
        Assert.Equal(1, visszaallitott.EladasiAdatok!.PartnerId);
        DataRow tetel = Assert.Single(visszaallitott.EladasiAdatok.TetelTabla.Rows.Cast<DataRow>());
        Assert.Equal(1, Convert.ToInt32(tetel["sorsz"]));
        Assert.Equal(2.5m, Convert.ToDecimal(tetel["mennyiség"]));
        // Saving a draft must not move stock, so the quantity stays at 10.
        Assert.Equal(10m, Keszlet(mentett));
    }

    [Fact]
    public void Szallitolevel_felreteve_majd_szamlaval_rendezve()
    {
        DataSet db = AktivAdatbazis();
        EladasiMunkalapAdatok adatok = Eladas(db, 3m);
        // New items on this delivery note are marked to be settled later ("hitel"), so the note
        // can be invoiced afterwards.
        adatok.UjTetelElviteliRendezes = "hitel";
        var uzenetek = new List<string>();
        bool befejezve = false;

        Assert.Equal(SzallitolevelMentesInditasAllapot.UjSzallitolevelMentese,
            SzallitolevelMentesKezelo.KeszitMentesInditasiEredmenyt(db, adatok).Allapot);
        // The callbacks answer yes to every question and collect messages. If Befejezes is never
        // called, the collected messages become the assertion text.
        SzallitolevelMentesKezelo.MentiUjSzallitolevelet(db, adatok, new SzallitolevelMentesCallbackok
        {
            UzenetMegjelenitese = (uzenet, _, _) => uzenetek.Add(uzenet),
            IgenNemKerdes = (_, _) => true,
            AdatbazisMentese = () => SqliteAdatbazisService.MentUjSzallitoleveletAtomikusan(db),
            HibaUtaniFrissites = () => { },
            Frissites = () => { },
            Befejezes = () => befejezve = true
        });

        Assert.True(befejezve, string.Join(Environment.NewLine, uzenetek));
        int szallitolevelId = adatok.SzallitolevelId!.Value;
        DataSet mentett = Betolt();
        // Saving the delivery note already takes 3 from stock: 10 - 3 = 7.
        Assert.Equal(7m, Keszlet(mentett));

        var folytatas = SzallitolevelFolytatasKezelo.KeszitFolytatasInditasiEredmenyt(mentett, null, 0, 6, szallitolevelId);
        Assert.Equal(SzallitolevelFolytatasInditasAllapot.UjMunkalap, folytatas.Allapot);
        // Continuing the saved note opens a new worksheet whose sales data is what gets invoiced.
        EladasiMunkalapAdatok rendezendo = folytatas.UjMunkalap!.EladasiAdatok;
        var lezaras = SzallitolevelBizonylatKezelo.LezarBizonylatot(mentett, rendezendo, "Számla", "keszpenz",
            () => SqliteAdatbazisService.MentSzallitolevelBizonylatotAtomikusan(mentett, false), Kibocsato);

        Assert.True(lezaras.Sikeres, lezaras.Uzenet);
        DataSet rendezett = Betolt();
        DataRow szamla = Assert.Single(rendezett.Tables["szamlak"]!.Rows.Cast<DataRow>());
        Assert.Equal(lezaras.BizonylatId, Convert.ToInt32(szamla["szamla_id"]));
        // Invoicing the note marks its row in szallitolevelek as closed.
        Assert.True(Convert.ToBoolean(rendezett.Tables["szallitolevelek"]!.Rows.Find(szallitolevelId)!["lezart"]));
        // Stock stays at 7 after invoicing, so invoicing the note does not take the quantity a
        // second time.
        Assert.Equal(7m, Keszlet(rendezett));
        Assert.Null(KeszletInvariansKezelo.KeresHibat(rendezett));
    }

    [Fact]
    public void Partnerkereses_a_nev_kezdetere_szur_es_a_rendezo_segedoszlop_nem_kerul_mentesre()
    {
        DataSet db = AktivAdatbazis();
        // A second partner whose name does not start with the search text.
        TesztAdatbazis.Sor(db, "partnerek", ("sorszam", 2), ("nev", "Alfa Bt."));
        DataTable partnerek = db.Tables["partnerek"]!;
        var nezet = new DataView(partnerek);

        // "vev" matches only "Vevő Kft.", so the filter is a name-prefix match that ignores letter
        // case.
        MunkalapUzletiLogika.FrissitPartnerKeresest(nezet, partnerek, "vev");

        Assert.Equal(1, Convert.ToInt32(Assert.Single(nezet.Cast<DataRowView>())["sorszam"]));
        SqliteAdatbazisService.MentUjPartnertAtomikusan(db);
        DataSet mentett = Betolt();
        // Both partners are saved, so the filter affected only the view and not the table rows.
        Assert.Equal(2, mentett.Tables["partnerek"]!.Rows.Count);
        // The search adds a sort helper column to the table; after save and reload it must be
        // gone, so it is never written to the database.
        Assert.False(mentett.Tables["partnerek"]!.Columns.Contains(TablaKeresesKezelo.PartnerNevRendezesiOszlop));
    }

    /// <summary>
    /// Worked cases: 10% of 1270 is 127, 100% of 999.99 is 999.99, and "12,5" with a comma gives
    /// 12.5% of 1000, which is 125. An empty string is accepted as 0. "100,5" and "1,234" are
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(1270, "10", true, 127)]
    [InlineData(999.99, "100", true, 999.99)]
    [InlineData(1000, "12,5", true, 125)]
    [InlineData(1000, "", true, 0)]
    [InlineData(1000, "100,5", false, 0)]
    [InlineData(1000, "1,234", false, 0)]
    public void Eladasi_sor_kedvezmenye_szazalekbol_osszegre(double egysegAr, string szazalek, bool ervenyes, double vartOsszeg)
    {
        // The two unused out values are discarded; only the parse result and the percentage matter
        // here.
        bool olvasva = EladasiKedvezmenyLogika.TryOlvasSzazalek(szazalek, out decimal ertek, out _, out _);

        Assert.Equal(ervenyes, olvasva);
        if (ervenyes)
            Assert.Equal((decimal)vartOsszeg, EladasiKedvezmenyLogika.SzazalekbolOsszeg((decimal)egysegAr, ertek));
    }

    /// <summary>
    /// Worked cases: 127 of 1270 is 10%, and 333.3333 of 1000 is 33.3333% with four decimals kept.
    /// 1500 of 1000 is capped at 100%, and a zero unit price gives 0 instead of dividing by zero.
    /// </summary>
    [Theory]
    [InlineData(1270, 127, 10)]
    [InlineData(1000, 333.3333, 33.3333)]
    [InlineData(1000, 1500, 100)]
    [InlineData(0, 10, 0)]
    public void Eladasi_sor_kedvezmenye_osszegbol_szazalekra(double egysegAr, double osszeg, double vartSzazalek)
    {
        Assert.Equal((decimal)vartSzazalek, EladasiKedvezmenyLogika.OsszegbolSzazalek((decimal)egysegAr, (decimal)osszeg));
    }

    [Fact]
    public void Altalanos_kedvezmeny_a_tetelek_brutto_arat_es_a_vegosszeget_csokkenti()
    {
        DataSet db = AktivAdatbazis();
        EladasiMunkalapAdatok adatok = Eladas(db, 2m);

        // The return value is the number of rows changed; the worksheet has one line, so a 10%
        // discount gives 1.
        Assert.Equal(1, MunkalapUzletiLogika.AlkalmazAltalanosKedvezmenyt(adatok, 10m));

        DataRow sor = adatok.TetelTabla.Rows[0];
        // 1143 is 90% of 1270 and 900 is 90% of 1000, so both the gross and the net unit price are
        // reduced.
        Assert.Equal(1143m, Convert.ToDecimal(sor["BRUTTO"]));
        Assert.Equal(900m, Convert.ToDecimal(sor["NETTO"]));
        // A discount above 100% changes no rows, and the prices stay as they were after the 10%
        // discount.
        Assert.Equal(0, MunkalapUzletiLogika.AlkalmazAltalanosKedvezmenyt(adatok, 101m));
        Assert.Equal(1143m, Convert.ToDecimal(sor["BRUTTO"]));
    }
}
