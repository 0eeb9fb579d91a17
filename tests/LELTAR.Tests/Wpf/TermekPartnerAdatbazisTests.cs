/*
 * Runs product, partner, stock-history and database-maintenance logic against a real active
 * database file. The constructor points XDG_DATA_HOME at a temp folder, and Dispose puts the
 * previous value back. Most tests repeat one cycle: build a DataSet with the TesztAdatbazis
 * helpers, save it, reload it through the program's loader, and call a handler with an atomic-save
 * callback from SqliteAdatbazisService. They then reload again to check what actually reached the
 * file. The collection attribute groups the class with others of the same name, so xUnit does not
 * run them in parallel while the process-wide variable is changed.
 */
using System.Data;
using LELTAR.Shared;
using LELTAR_WPF;
using Microsoft.Data.Sqlite;

namespace LELTAR.Tests;

/// <summary>
/// Termék- és partnertörzs, készlettörténet, adatbázis-gondozás (átvétel, biztonsági mentés, visszaváltási
/// fájlok) a nem felületi osztályokon át, ahogy a főablak összeköti őket: a program aktív adatbázisa
/// ideiglenes XDG_DATA_HOME alatt, a SqliteAdatbazisService atomi mentéseivel.
/// </summary>
[Collection("Munkalap aktív adatbázis")]
public sealed class TermekPartnerAdatbazisTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, which is deleted in Dispose.
    /// </summary>
    private readonly string mappa = Directory.CreateTempSubdirectory("leltar-torzs-").FullName;
    /// <summary>
    /// Read when the field is initialized, before the constructor overwrites the variable, so
    /// Dispose can restore it. A null value removes the variable again.
    /// </summary>
    private readonly string? korabbiAdatMappa = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TermekPartnerAdatbazisTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", mappa);
    }

    public void Dispose()
    {
        // The variable is restored before the folder is deleted, so the next test starts from the
        // original environment.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", korabbiAdatMappa);
        Directory.Delete(mappa, recursive: true);
    }

    /// <summary>Egy 10 db készletű termék bevételezési mozgással és egy partner, aktív adatbázisként mentve és betöltve.</summary>
    private static DataSet AktivAdatbazis()
    {
        // Product 1 with stock 10 and a matching stock receipt with its transaction, plus partner
        // 1. Several tests rely on these ID values.
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 10m);
        TesztAdatbazis.Bevetelezes(db, 1, DateTime.Today.AddDays(-10));
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, DateTime.Today.AddDays(-10), 10m, 1000m);
        TesztAdatbazis.Sor(db, "partnerek", ("sorszam", 1), ("nev", "Vevő Kft."), ("adoszam", "87654321-2-42"),
            ("orszag", "Magyarország"), ("irsz", "2000"), ("varos", "Szentendre"), ("cim", "Fő tér 2."));
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(db), AktivAdatbazisFajlKezelo.AktivAdatbazisUt());
        // Returns the reloaded copy instead of the in-memory DataSet, so tests start from what the
        // loader really produces.
        return Betolt();
    }

    private static DataSet Betolt()
    {
        // The loader's error text becomes the assertion message, so a failed load shows why.
        Assert.True(AktivAdatbazisFajlKezelo.TryLoadActiveDatabase(out DataSet db, out string hiba), hiba);
        return db;
    }

    private static void Sql(string ut, string parancs)
    {
        using var kapcsolat = new SqliteConnection($"Data Source={ut};Pooling=False");
        kapcsolat.Open();
        using var utasitas = kapcsolat.CreateCommand();
        utasitas.CommandText = parancs;
        utasitas.ExecuteNonQuery();
    }

    // ---- Termék ----

    [Fact]
    public void Termek_felveve_modositva_inaktivalva_a_keszletes_termek_torlese_elutasitva()
    {
        DataSet db = AktivAdatbazis();

        // The handler gets the save as a callback and returns the new product's ID.
        int id = TorzsRogzitesKezelo.RogzitUjTermeket(db, new UjTermekAdatok
        {
            Nev = "Kávé 250 g",
            BruttoEladasiAr = 1990m,
            Afa = "27",
            Mertekegyseg = "db",
            Keszletkezelt = true
        }, () => SqliteAdatbazisService.MentUjTermeketAtomikusan(db));
        // Reloads after each step, so the checks read the saved file and not rows that were only
        // changed in memory.
        db = Betolt();
        DataRow termek = db.Tables["leltar"]!.Rows.Find(id)!;
        Assert.Equal("Kávé 250 g", termek["nev"]);

        // Starts from the product's current values, so only the name and the price change.
        UjTermekAdatok modositott = TermekModositasKezelo.KeszitKezdetiAdatokat(db, termek);
        modositott.Nev = "Kávé 500 g";
        modositott.BruttoEladasiAr = 3490m;
        // The two check callbacks always return true, so no prompt blocks the save. The save
        // receives the correction flag from the handler.
        TermekSorAllapotMentesKezelo.Ment(db, termek, modositott, new KeszletKorrekcioKezelo(), _ => true, (_, _) => true,
            korrekcioval => SqliteAdatbazisService.MentTeljesTermekModositastAtomikusan(db, true, korrekcioval));
        db = Betolt();
        Assert.Equal(("Kávé 500 g", 3490m), ((string)db.Tables["leltar"]!.Rows.Find(id)!["nev"], Convert.ToDecimal(db.Tables["leltar"]!.Rows.Find(id)!["ar"])));

        // The new product has no stock, so inactivation takes the zero-stock path and saves
        // through that callback.
        bool inaktivalva = new TermekInaktivalasKezelo(new KeszletKorrekcioKezelo()).InaktivalTermeket(db, id, new TermekInaktivalasCallbackok
        {
            NullaKeszletuInaktivalasAdatbazisMentese = () => SqliteAdatbazisService.MentTermekInaktivalastAtomikusan(db)
        });
        Assert.True(inaktivalva);
        db = Betolt();
        Assert.False(Convert.ToBoolean(db.Tables["leltar"]!.Rows.Find(id)!["aktiv"]));

        // Product 1 still has its 10 units in stock, so it is not deletable and is listed by ID
        // with its reason.
        TermekTorlesVizsgalat vizsgalat = CsoportosTermekMuveletKezelo.VizsgalTermekTorleseket(db, [1], []);
        Assert.Empty(vizsgalat.TorolhetoTermekAzonositok);
        Assert.True(vizsgalat.NemTorolhetoTermekek.ContainsKey(1));
        // Trying to delete anyway throws. The reload after it shows that nothing was saved.
        Assert.Throws<InvalidOperationException>(() => CsoportosTermekMuveletKezelo.TorolTermekeket(db, [1], [],
            () => SqliteAdatbazisService.MentTermekTorleseketAtomikusan(db)));
        Assert.NotNull(Betolt().Tables["leltar"]!.Rows.Find(1));
    }

    [Fact]
    public void Vonalkod_csereje_masik_termek_kodjara_elutasitva_az_eredeti_megmarad_a_szabad_kodra_mentve()
    {
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 0m);
        TesztAdatbazis.Termek(db, 2, 0m);
        TesztAdatbazis.Sor(db, "vonalkod", ("kod", "5990000000011"), ("sorsz", 1));
        TesztAdatbazis.Sor(db, "vonalkod", ("kod", "5990000000028"), ("sorsz", 2));
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(db), AktivAdatbazisFajlKezelo.AktivAdatbazisUt());
        db = Betolt();

        // Product 1 cannot take the barcode that product 2 already uses.
        Assert.Throws<InvalidOperationException>(() =>
            TermekModositasKezelo.MentTermekVonalkodot(db, 1, "5990000000011", "5990000000028"));

        // After the refusal, product 1 still has only its original code.
        Assert.Equal(new[] { "5990000000011" }, TermekModositasKezelo.TermekVonalkodok(db, 1));

        // No save callback is passed here, yet the reload below shows the new code, so this call
        // writes to the file itself.
        TermekModositasKezelo.MentTermekVonalkodot(db, 1, "5990000000011", "5990000000035");
        Assert.Equal(new[] { "5990000000035" }, TermekModositasKezelo.TermekVonalkodok(Betolt(), 1));
    }

    /// <summary>
    /// Sample data: product 1 is active with stock 4, product 2 is inactive with stock 0, and
    /// product 3 is active with stock -2. "Active and zero" is empty because the only zero-stock
    /// product is inactive.
    /// </summary>
    [Theory]
    [InlineData("Minden", "Minden", new[] { 1, 2, 3 })]
    [InlineData("Aktiv", "Minden", new[] { 1, 3 })]
    [InlineData("Inaktiv", "Minden", new[] { 2 })]
    [InlineData("Minden", "Negativ", new[] { 3 })]
    [InlineData("Aktiv", "Nulla", new int[0])]
    public void Termektabla_szurese(string aktiv, string keszlet, int[] vart)
    {
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 4m);
        // Termek returns the new row, so the flag is changed in memory before filtering.
        TesztAdatbazis.Termek(db, 2, 0m)["aktiv"] = false;
        TesztAdatbazis.Termek(db, 3, -2m);
        DataTable leltar = db.Tables["leltar"]!;
        var nezet = new DataView(leltar);

        TermekTablaSzuresKezelo.Alkalmaz(nezet, leltar, new TermekTablaSzuresAllapot
        {
            Aktiv = Enum.Parse<TermekAktivSzures>(aktiv),
            Keszlet = Enum.Parse<TermekKeszletSzures>(keszlet)
        });

        // The IDs are sorted, so the check does not depend on the view's row order.
        Assert.Equal(vart, nezet.Cast<DataRowView>().Select(sor => Convert.ToInt32(sor["azonosito"])).OrderBy(id => id));
    }

    // ---- Partner ----

    [Fact]
    public void Partner_felveve_az_azonos_adotorzsu_masodik_partner_elutasitva()
    {
        DataSet db = AktivAdatbazis();
        var adatok = new UjPartnerAdatok
        {
            Nev = "Alfa Kft.",
            PartnerTipus = "beszallito",
            Adoszam = "12345678-2-13",
            Orszag = "Magyarország",
            Iranyitoszam = "1111",
            Varos = "Budapest",
            Cim = "Fő utca 1."
        };

        // The test database already holds partner 1, so after this call there are two partners.
        int id = TorzsRogzitesKezelo.RogzitUjPartnert(db, adatok, () => SqliteAdatbazisService.MentUjPartnertAtomikusan(db));
        db = Betolt();
        DataRow partner = db.Tables["partnerek"]!.Rows.Cast<DataRow>().Single(sor => Convert.ToInt32(sor["sorszam"]) == id);
        Assert.Equal(("Alfa Kft.", "12345678-2-13"), ((string)partner["nev"], (string)partner["adoszam"]));
        // The HU-prefixed form is matched to the same partner through the eight-digit base number.
        Assert.Same(partner, PartnerAdoszamKezelo.KeresMeglevoPartnert(db.Tables["partnerek"]!, "HU12345678"));

        adatok.Nev = "Alfa Másik Kft.";
        // Different check digits but the same first eight digits count as the same taxpayer, so
        // the second partner is rejected and the count stays at 2.
        adatok.Adoszam = "12345678-1-41";
        Assert.Throws<InvalidOperationException>(() =>
            TorzsRogzitesKezelo.RogzitUjPartnert(db, adatok, () => SqliteAdatbazisService.MentUjPartnertAtomikusan(db)));
        Assert.Equal(2, Betolt().Tables["partnerek"]!.Rows.Count);
    }

    /// <summary>
    /// Cases: dashed form against the HU form matches, and the plain 11 digits against a dashed
    /// number with the same base matches. A different base does not match, and a seven-digit value
    /// does not match even itself.
    /// </summary>
    [Theory]
    [InlineData("12345678-2-13", "HU12345678", true)]
    [InlineData("12345678213", "12345678-1-41", true)]
    [InlineData("12345678-2-13", "87654321-2-42", false)]
    [InlineData("1234567", "1234567", false)]
    public void Adoszam_torzsszam_egyezes(string bal, string jobb, bool azonos)
    {
        Assert.Equal(azonos, PartnerAdoszamKezelo.UgyanazAMagyarAdozo(bal, jobb));
    }

    [Fact]
    public void Partnerek_tipus_szerinti_nezete_es_adoszam_indexe()
    {
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Sor(db, "partnerek", ("sorszam", 1), ("nev", "Szállító Kft."), ("adoszam", "11111111-2-13"), ("partner_tipus", "beszallito"));
        TesztAdatbazis.Sor(db, "partnerek", ("sorszam", 2), ("nev", "Rezsi Bt."), ("adoszam", "HU22222222"), ("partner_tipus", "koltseg"));
        TesztAdatbazis.Sor(db, "partnerek", ("sorszam", 3), ("nev", "Magánvevő"), ("partner_tipus", "vevo"));

        // The view holds only rows whose type is "beszallito", with the serial number shown as
        // partner_id. The plain table name maps to no type, so Tipus returns null.
        DataTable beszallitok = PartnerTipusTablaKezelo.Keszit(db.Tables["partnerek"], "beszallitok")!;
        ILookup<string, DataRow> index = PartnerTipusTablaKezelo.AdoszamIndex(db.Tables["partnerek"]);

        Assert.Equal(1, Assert.Single(beszallitok.Rows.Cast<DataRow>())["partner_id"]);
        Assert.Null(PartnerTipusTablaKezelo.Tipus("partnerek"));
        // The index keys are the eight-digit base numbers from both tax number forms. The partner
        // without a tax number does not appear.
        Assert.Equal(new[] { "11111111", "22222222" }, index.Select(g => g.Key).OrderBy(k => k));
    }

    [Theory]
    [InlineData("\"Alfa\" Kft.", "„Alfa” Kft.")]
    [InlineData("Béta \"Kereskedő\" \"Ház\" Zrt.", "Béta „Kereskedő” „Ház” Zrt.")]
    [InlineData("\"Gamma Kft.", null)]
    public void Partnernev_idezojel_javaslat(string nev, string? javaslat)
    {
        // Only the name with straight quotes produces a finding. Paired quotes are swapped for
        // typographic ones, while a single unpaired quote gives a finding with no proposed name.
        PartnerNevIdezojelLelet lelet = Assert.Single(PartnerNevIdezojelKezelo.Elemez([(7, nev), (8, "Delta Kft.")]));
        Assert.Equal((7, javaslat), (lelet.PartnerId, lelet.JavasoltNev));
    }

    // ---- Készlettörténet ----

    [Fact]
    public void Keszlettortenet_ellenorzes_megtalalja_a_beultetett_negativ_idoszakot()
    {
        // Product 1 sells 5 on day -5 and receives 7 on day -3, so its running stock goes to -5
        // and then 2. It needed an opening stock of at least 5. Product 2 only receives 5, so it
        // never goes negative.
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 2m);
        TesztAdatbazis.Termek(db, 2, 5m);
        // Az 1. terméket előbb adták el (5 db), mint ahogy bevételezték (7 db): a futó készlet -5 volt.
        TesztAdatbazis.Tranzakcio(db, 1, 1, "szamla", 1, DateTime.Today.AddDays(-5).AddHours(10), -5m);
        TesztAdatbazis.Bevetelezes(db, 1, DateTime.Today.AddDays(-3).AddHours(10));
        TesztAdatbazis.Tranzakcio(db, 2, 1, "bevetelezes", 1, DateTime.Today.AddDays(-3).AddHours(10), 7m, 1000m);
        TesztAdatbazis.Tranzakcio(db, 3, 2, "bevetelezes", 1, DateTime.Today.AddDays(-3).AddHours(10), 5m, 1000m);
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(db), AktivAdatbazisFajlKezelo.AktivAdatbazisUt());

        // Checked at the current time, after every transaction has taken place.
        KeszlettortenetEredmeny eredmeny = KeszlettortenetEllenorzo.Szamol(Betolt(), DateTime.Now);

        KeszlettortenetTermekSor hibas = eredmeny.Termekek.Single(t => t.TermekId == 1);
        Assert.Equal((-5m, 5m), (hibas.TortenetiMinimum, hibas.MinimalisNyitoMennyiseg));
        Assert.NotNull(hibas.ElsoNegativIdopont);
        Assert.Null(eredmeny.Termekek.Single(t => t.TermekId == 2).ElsoNegativIdopont);
    }

    // ---- Adatbázis: átvétel, biztonsági mentés ----

    [Fact]
    public void Regebbi_adatbazis_atveve_a_migraciokkal()
    {
        // Creates a current active database first, so the import has a target to replace.
        AktivAdatbazis();
        string regi = Path.Combine(mappa, "regi.db");
        DataSet regiAdat = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(regiAdat, 5, 3m);
        TesztAdatbazis.Bevetelezes(regiAdat, 1, DateTime.Today.AddDays(-20));
        TesztAdatbazis.Tranzakcio(regiAdat, 1, 5, "bevetelezes", 1, DateTime.Today.AddDays(-20), 3m, 1000m);
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(regiAdat), regi);
        // Turns the file into an older one: a table added later is dropped and the version is set
        // back to 52.
        Sql(regi, "DROP TABLE offline_szallitolevel_atvetelek; UPDATE __leltar_meta SET sema_verzio = 52;");
        string aktivUt = AktivAdatbazisFajlKezelo.AktivAdatbazisUt();

        KeszAdatbazisAtvetelEredmeny eredmeny;
        // The prepared source is disposed after the import. The asserts below show that the
        // original file stays at version 52, so the migration runs on a separate copy.
        using (var forras = KeszAdatbazisAtvetelKezelo.ImportForras.Elokeszit(regi, aktivUt))
            eredmeny = KeszAdatbazisAtvetelKezelo.Atvesz(forras.Ut, aktivUt);

        Assert.True(eredmeny.Sikeres, eredmeny.HibaUzenet);
        Assert.Equal(52, SqliteDataSetTarolo.OlvasSemaVerziot(regi));
        Assert.Equal(53, SqliteDataSetTarolo.OlvasSemaVerziot(aktivUt));
        DataSet atvett = Betolt();
        Assert.NotNull(atvett.Tables["offline_szallitolevel_atvetelek"]);
        // The migration brings back the dropped table and raises the version to 53. Product 5 is
        // the only product, so the old active data was fully replaced.
        Assert.Equal(5, Assert.Single(atvett.Tables["leltar"]!.Rows.Cast<DataRow>())["azonosito"]);
    }

    [Fact]
    public void Biztonsagi_mentes_elkeszul_es_visszatoltheto_a_serult_masolat_elutasitva()
    {
        DataSet db = AktivAdatbazis();
        string aktivUt = AktivAdatbazisFajlKezelo.AktivAdatbazisUt();
        string mentesMappa = Path.Combine(mappa, "Mentesek");

        // The backup file is placed directly in the given folder, and it is the only file there.
        string mentes = AdatbazisBiztonsagiMentesKezelo.KeszitBiztonsagiMentest(aktivUt, mentesMappa, "kezi");

        Assert.Equal(mentesMappa, Path.GetDirectoryName(mentes));
        Assert.Single(Directory.GetFiles(mentesMappa));
        int uj = TorzsRogzitesKezelo.RogzitUjTermeket(db, new UjTermekAdatok { Nev = "Mentés utáni termék", BruttoEladasiAr = 990m, Afa = "27", Mertekegyseg = "db" },
            () => SqliteAdatbazisService.MentUjTermeketAtomikusan(db));
        Assert.NotNull(Betolt().Tables["leltar"]!.Rows.Find(uj));

        // Restoring the backup brings back the earlier state: the product added after the backup
        // is gone and product 1 is still there.
        KeszAdatbazisAtvetelEredmeny visszatoltes = KeszAdatbazisAtvetelKezelo.Atvesz(mentes, aktivUt);

        Assert.True(visszatoltes.Sikeres, visszatoltes.HibaUzenet);
        Assert.Null(Betolt().Tables["leltar"]!.Rows.Find(uj));
        Assert.NotNull(Betolt().Tables["leltar"]!.Rows.Find(1));

        string serult = Path.Combine(mappa, "serult.db");
        byte[] tartalom = File.ReadAllBytes(mentes);
        Array.Fill(tartalom, (byte)0x5A, 0, 100); // az SQLite-fejléc sérül
        File.WriteAllBytes(serult, tartalom);
        // The copy check throws on the damaged header. The import only reports failure and leaves
        // the active database as it was.
        Assert.Throws<InvalidDataException>(() => AdatbazisBiztonsagiMentesKezelo.EllenorizBiztonsagiMentesMasolatot(serult, aktivUt));
        Assert.False(KeszAdatbazisAtvetelKezelo.Atvesz(serult, aktivUt).Sikeres);
        Assert.NotNull(Betolt().Tables["leltar"]!.Rows.Find(1));
    }

    [Fact]
    public void Biztonsagi_mentes_hely_nelkul_nem_keszul_a_beallitas_visszaolvashato()
    {
        string aktivUt = Path.Combine(mappa, "a.db");
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(TesztAdatbazis.Uj()), aktivUt);
        string beallitasFajl = Path.Combine(mappa, "beallitas", "biztonsagi_mentes.json");

        // A backup folder made only of whitespace is refused before anything is written.
        Assert.Throws<InvalidOperationException>(() => AdatbazisBiztonsagiMentesKezelo.KeszitBiztonsagiMentest(aktivUt, " ", "automatikus"));
        BiztonsagiMentesBeallitasTarolo.Ment(beallitasFajl, new BiztonsagiMentesBeallitasok { MentesiKonyvtarUt = "D:\\Mentes", UtolsoAutomatikusMentesNap = "2026-12-10" });
        // The settings survive a save and load through the JSON file. A missing file gives default
        // settings with no folder instead of throwing.
        BiztonsagiMentesBeallitasok visszaolvasott = BiztonsagiMentesBeallitasTarolo.Betolt(beallitasFajl);
        Assert.Equal(("D:\\Mentes", "2026-12-10"), (visszaolvasott.MentesiKonyvtarUt, visszaolvasott.UtolsoAutomatikusMentesNap));
        Assert.Null(BiztonsagiMentesBeallitasTarolo.Betolt(Path.Combine(mappa, "nincs.json")).MentesiKonyvtarUt);
    }

    // ---- Visszaváltási pontok fájljai ----

    [Fact]
    public void Visszavaltasi_masolat_azonos_a_serult_masolat_elutasitva()
    {
        string forras = Path.Combine(mappa, "forras.db");
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(AktivAdatbazis()), forras);
        string masolat = Path.Combine(mappa, "masolat.db");
        // Makes a snapshot of the source. The comparison then uses its own working folder, and the
        // integrity check of the copy must pass.
        AdatbazisBiztonsagiMentesKezelo.KeszitSqlitePillanatkepet(forras, masolat);

        Assert.True(VisszavaltasiSqliteMasolat.Azonos(forras, masolat, Path.Combine(mappa, "ellenorzes")));
        VisszavaltasiSqliteMasolat.EllenorizSertetlenseget(masolat);

        byte[] tartalom = File.ReadAllBytes(masolat);
        Array.Fill(tartalom, (byte)0xA5, 0, 100); // az SQLite-fejléc sérül
        File.WriteAllBytes(masolat, tartalom);
        // Damaging the header changes the file hash, and the integrity check then throws.
        Assert.NotEqual(VisszavaltasiFajlok.Hash(forras), VisszavaltasiFajlok.Hash(masolat));
        Assert.Throws<InvalidDataException>(() => VisszavaltasiSqliteMasolat.EllenorizSertetlenseget(masolat));
    }

    [Fact]
    public void Visszavaltasi_leiro_atomi_irasa_a_hash_az_azonosito()
    {
        string ut = Path.Combine(mappa, "Pontok", "pont.json");
        // Made-up values of 64 characters for the program ID and the database hash.
        var pont = new VisszavaltasiPont
        {
            ProgramId = new string('A', 64),
            Sema = 53,
            AdatbazisHash = new string('B', 64),
            Idopont = new DateTimeOffset(2026, 12, 10, 8, 0, 0, TimeSpan.Zero),
            Ok = "Programfrissítés előtt"
        };

        VisszavaltasiFajlok.IrAtomikusan(ut, pont);

        // The hash of the written file equals the manifest hash of the object, so the point can be
        // identified by hashing its file.
        Assert.Equal(VisszavaltasiFajlok.ManifestHash(pont), VisszavaltasiFajlok.Hash(ut));
        VisszavaltasiPont olvasott = VisszavaltasiFajlok.Olvas<VisszavaltasiPont>(ut);
        Assert.Equal((pont.ProgramId, pont.AdatbazisHash, pont.Ok), (olvasott.ProgramId, olvasott.AdatbazisHash, olvasott.Ok));
        // Only the target file is listed, so the atomic write leaves no extra file in the folder.
        Assert.Equal(new[] { ut }, VisszavaltasiFajlok.Fajlok(Path.Combine(mappa, "Pontok")));
    }

    /// <summary>
    /// Az induláskori hívással (VisszavaltasiInditasKezelo.ElokeszitAktualisProgramot) készült első pont listázva van, és a
    /// rögzített kérést a --visszavaltas-var= példány hívása (VegrehajtFuggoKerest) végrehajtva a pont adatbázisa kerül az
    /// aktív helyére. Csak Windowson fut: a pontok eredetigazolása DPAPI, a megőrzött program x86 LELTAR.exe, amelyet a tár
    /// a pont adatbázisán le is futtat.
    /// </summary>
    [WindowsFact]
    public void Indulaskori_pont_listazva_a_kert_visszavaltas_visszateszi_az_adatbazisat()
    {
        // A fixed path inside the test folder, separate from the path the environment variable
        // would give.
        string aktivUt = Path.Combine(mappa, "Active", "active_database.db");
        Directory.CreateDirectory(Path.GetDirectoryName(aktivUt)!);
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 10m);
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(db), aktivUt);
        var store = new VisszavaltasiPontTarolo(Path.Combine(mappa, "Visszavaltas"), aktivUt, LeltarProgramValtozatKezelo.Felhasznaloi);

        // The approval callback returns true. Exactly one point is created, and it records the
        // current active database's hash.
        Assert.True(VisszavaltasiInditasKezelo.ElokeszitAktualisProgramot(store, Path.Combine(AppContext.BaseDirectory, "LELTAR.exe"), () => true));
        VisszavaltasiPont pont = Assert.Single(store.Listaz());
        Assert.Equal(store.AktivHash(), pont.AdatbazisHash);

        // Changes the active database so its hash no longer matches the point's hash.
        Sql(aktivUt, "UPDATE leltar SET nev = 'Visszaváltás előtt' WHERE azonosito = 1;");
        // The request stores the point ID together with the hash the active database has now.
        store.KerVisszavaltast(pont.Id, store.AktivHash());
        Assert.NotNull(store.VegrehajtFuggoKerest());

        // After the request runs, the active file matches the point's hash again and the product
        // has its original name back.
        Assert.Equal(pont.AdatbazisHash, store.AktivHash());
        Assert.Equal("Termék 1", SqliteDataSetTarolo.Betolt(aktivUt).Tables["leltar"]!.Rows.Find(1)!["nev"]);
    }

    [Theory]
    [InlineData("rovid", false)]
    [InlineData("ZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZ", false)]
    [InlineData("../kivul", true)]
    [InlineData("/abszolut", true)]
    public void Visszavaltasi_azonosito_es_belso_ut_elutasitja_a_hibasat(string ertek, bool utvonal)
    {
        // Rejected as IDs: a short value, and 64 characters that the ID check does not accept.
        // Rejected as inner paths: a path that climbs to the parent folder, and an absolute path.
        Assert.Throws<InvalidDataException>(() => utvonal
            ? VisszavaltasiFajlok.BelsoUt(mappa, ertek)
            : VisszavaltasiFajlok.Azonosito(ertek));
    }
}

/// <summary>Csak Windowson futó teszt; máshol kihagyott (a DPAPI és az x86 LELTAR.exe csak ott van meg).</summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    /// <summary>
    /// On other systems Skip is set, so xUnit reports the test as skipped, not failed.
    /// </summary>
    public WindowsFactAttribute()
    {
        if (!OperatingSystem.IsWindows())
            Skip = "Windows kell: DPAPI (VisszavaltasiEredetIgazolas) és x86 LELTAR.exe (ProgramCsomagTarolo, VisszavaltasiProgramIndito.Proba).";
    }
}
