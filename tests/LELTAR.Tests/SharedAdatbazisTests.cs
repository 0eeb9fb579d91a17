/*
 * Tests the SQLite storage and schema handling. SqliteDataSetTarolo saves and loads a DataSet, and
 * its physical schema is compared with the target built by AdatbazisSemaKezelo. Older files are
 * upgraded with a plan from AdatbazisMigracioKezelo, built from the stored version, the target
 * version and the registered steps, then executed against the file. A failing step must leave the
 * stored version unchanged. Further tests cover deleted rows on save, the snapshot scope that
 * restores an invoice header, atomic table saves that reject a stale copy, and the messages for
 * physical schema differences; Sql runs raw statements to put a file into an older or altered
 * state.
 */
using System.Data;
using LELTAR.Shared;
using Microsoft.Data.Sqlite;

namespace LELTAR.Tests;

public sealed class SharedAdatbazisTests : IDisposable
{
    private readonly TesztAdatbazis teszt = new();

    public void Dispose() => teszt.Dispose();

    [Fact]
    public void Uj_adatbazis_mentve_es_visszatoltve_53_as_semaval()
    {
        string ut = teszt.Ut;
        DataSet mentendo = TesztAdatbazis.Uj();
        // A product with value 2.125 and nem_kivanatos set; both must come back unchanged for
        // KeresElterest to report no difference.
        TesztAdatbazis.Termek(mentendo, 1, 2.125m)["nem_kivanatos"] = true;
        TesztAdatbazis.Sor(mentendo, "szamlak", ("szamla_id", 1), ("bizonylatszam", "SZ-2024/03-001"), ("datum", new DateTime(2024, 3, 1, 9, 30, 0)));
        NavTranzakcioKezelo.RogzitBekuldesKerest(NavTranzakcioKezelo.HozzaadElokeszitettBekuldest(
            mentendo, 1, "REQ-1", "tech", "CREATE", new DateTime(2024, 3, 1, 9, 31, 0)), [0x3C, 0x61, 0x2F, 0x3E], new DateTime(2024, 3, 1, 9, 31, 0));
        // The comparison below is made against this copy, not against the set built above.
        mentendo = SqliteDataSetTarolo.KeszitMentendoMasolatot(mentendo);

        SqliteDataSetTarolo.Ment(mentendo, ut);
        DataSet visszatoltott = SqliteDataSetTarolo.Betolt(ut);

        Assert.Equal(AdatbazisSemaVerziok.Aktualis, SqliteDataSetTarolo.OlvasSemaVerziot(ut));
        Assert.Null(SqliteDataSetTarolo.KeresElterest(mentendo, visszatoltott));
        // Null results mean no difference: the loaded data matches the saved copy, and the file
        // matches the built target schema.
        Assert.Null(SqliteDataSetTarolo.KeresFizikaiSemaElterest(ut, AdatbazisSemaKezelo.CreateDatabaseBuildTarget()));
        Assert.Null(AdatbazisSemaKezelo.KeresKompatibilitasiHibat(visszatoltott));
    }

    [Fact]
    public void Regebbi_adatbazis_atvetele_a_regisztralt_migraciokkal_53_ra_lep()
    {
        string ut = teszt.Ut;
        DataSet regi = TesztAdatbazis.Uj();
        TesztAdatbazis.Sor(regi, "beszallitok", ("beszallito_id", 1), ("beszallito_nev", "Alfa Kft."));
        TesztAdatbazis.Termek(regi, 1, 10m);
        TesztAdatbazis.Bevetelezes(regi, 1, new DateTime(2024, 1, 10));
        TesztAdatbazis.Tranzakcio(regi, 1, 1, "bevetelezes", 1, new DateTime(2024, 1, 10), 10m, 100m);
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(regi), ut);
        // A 30-as séma: ami a 31..53 lépésekkel került be, az még nincs meg; a leltar táblában még van ertek oszlop.
        Sql(ut, """
            ALTER TABLE leltar ADD COLUMN ertek TEXT; ALTER TABLE leltar DROP COLUMN cimkek_json;
            ALTER TABLE szallitolevelek DROP COLUMN osszevonas_elozmeny_json;
            ALTER TABLE tranzakciok DROP COLUMN csomag_mennyiseg; ALTER TABLE tranzakciok DROP COLUMN csomag_netto_egysegar;
            ALTER TABLE tranzakciok DROP COLUMN csomag_darabszam; ALTER TABLE tranzakciok DROP COLUMN csomag_azonosito;
            ALTER TABLE bevetelezes_tetelek DROP COLUMN csomag_mennyiseg; ALTER TABLE bevetelezes_tetelek DROP COLUMN csomag_netto_egysegar;
            ALTER TABLE bevetelezes_tetelek DROP COLUMN csomag_darabszam; ALTER TABLE bevetelezes_tetelek DROP COLUMN csomag_azonosito;
            DROP TABLE napi_keszletertek; DROP TABLE munkalap_piszkozatok; DROP TABLE szallitolevel_befizetesek;
            DROP TABLE nav_kimeno_keszletek; DROP TABLE nav_kimeno_tetelkotesek;
            DROP TABLE kibocsato; DROP TABLE offline_szallitolevel_atvetelek;
            ALTER TABLE bevetelezesek DROP COLUMN szallitasi_dij_netto; ALTER TABLE bevetelezesek DROP COLUMN szallitasi_dij_afa;
            ALTER TABLE bevetelezesek DROP COLUMN csomagolasi_dij_netto; ALTER TABLE bevetelezesek DROP COLUMN csomagolasi_dij_afa;
            ALTER TABLE bevetelezesek DROP COLUMN egyeb_jarulekos_koltseg_netto; ALTER TABLE bevetelezesek DROP COLUMN egyeb_jarulekos_koltseg_afa;
            ALTER TABLE bevetelezesek DROP COLUMN szamla_szerinti_netto_vegosszeg; ALTER TABLE bevetelezesek DROP COLUMN szamla_szerinti_brutto_vegosszeg;
            ALTER TABLE bevetelezesek DROP COLUMN nav_eloleg_levonasok_json;
            ALTER TABLE nyugtak DROP COLUMN korrekcio_teljes_brutto; ALTER TABLE nyugtak DROP COLUMN korrekcio_korabban_fizetett;
            ALTER TABLE szamlak DROP COLUMN korrekcio_teljes_brutto; ALTER TABLE szamlak DROP COLUMN korrekcio_korabban_fizetett;
            ALTER TABLE nyugtak DROP COLUMN korabban_fizetett_osszeg; ALTER TABLE szamlak DROP COLUMN korabban_fizetett_osszeg;
            ALTER TABLE leltar DROP COLUMN minimum_keszlet; ALTER TABLE leltar DROP COLUMN nem_kivanatos;
            ALTER TABLE beszallitok DROP COLUMN adoszam; ALTER TABLE beszallitok DROP COLUMN partner_id;
            ALTER TABLE bizonylat_tetelek DROP COLUMN nav_forras_kulcs; ALTER TABLE bizonylat_tetelek DROP COLUMN nav_tetel_forras;
            ALTER TABLE bevetelezes_tetelek DROP COLUMN nav_forras_adat;
            ALTER TABLE partnerek DROP COLUMN partner_tipus; ALTER TABLE partnerek DROP COLUMN rovid_nev;
            UPDATE __leltar_meta SET sema_verzio = 30;
            """);

        // Plan from the stored version 30 to Aktualis: 53 − 30 = 23 steps.
        AdatbazisMigraciosTerv terv = AdatbazisMigracioKezelo.KeszitTerv(
            SqliteDataSetTarolo.OlvasSemaVerziot(ut), AdatbazisSemaVerziok.Aktualis, AdatbazisSemaVerziok.RegisztraltMigraciok);
        AdatbazisMigracioKezelo.Vegrehajt(ut, terv, AdatbazisSemaKezelo.CreateDatabaseBuildTarget());

        Assert.Equal(23, terv.Lepesek.Count);
        Assert.Equal(53, SqliteDataSetTarolo.OlvasSemaVerziot(ut));
        Assert.Null(SqliteDataSetTarolo.KeresFizikaiSemaElterest(ut, AdatbazisSemaKezelo.CreateDatabaseBuildTarget()));
        DataSet atvett = SqliteDataSetTarolo.Betolt(ut);
        Assert.Null(AdatbazisSemaKezelo.KeresKompatibilitasiHibat(atvett));
        DataRow termek = atvett.Tables["leltar"]!.Rows[0];
        // Migrated columns get defaults: nem_kivanatos is false and cimkek_json is "[]", while
        // netto ends up as 100, the value passed to Tranzakcio above.
        Assert.Equal((false, "[]", 100m), (termek["nem_kivanatos"], termek["cimkek_json"], termek["netto"]));
        DataRow partner = atvett.Tables["partnerek"]!.Rows.Cast<DataRow>().Single();
        // The supplier becomes the only partner, with type beszallito, and the supplier row points
        // to it through partner_id.
        Assert.Equal(("Alfa Kft.", "beszallito"), (partner["nev"], partner["partner_tipus"]));
        Assert.Equal(partner["sorszam"], atvett.Tables["beszallitok"]!.Rows[0]["partner_id"]);
    }

    [Fact]
    public void Hibas_migracios_lepes_utan_az_adatbazis_migralatlan_marad()
    {
        string ut = teszt.Ut;
        // A file with the full current schema is then stamped as version 47.
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(AdatbazisSemaKezelo.CreateDatabaseBuildTarget()), ut);
        // A 47 -> 48 lépés olyan oszlopot venne fel, ami már megvan.
        Sql(ut, "UPDATE __leltar_meta SET sema_verzio = 47;");
        AdatbazisMigraciosTerv terv = AdatbazisMigracioKezelo.KeszitTerv(47, 53, AdatbazisSemaVerziok.RegisztraltMigraciok);

        // The migration fails with the SQLite error, and the stored version stays 47.
        Assert.Throws<SqliteException>(() => AdatbazisMigracioKezelo.Vegrehajt(ut, terv, AdatbazisSemaKezelo.CreateDatabaseBuildTarget()));

        Assert.Equal(47, SqliteDataSetTarolo.OlvasSemaVerziot(ut));
        // A plan starting at 50 does not match the stored 47 and is refused with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => AdatbazisMigracioKezelo.Vegrehajt(ut,
            AdatbazisMigracioKezelo.KeszitTerv(50, 53, AdatbazisSemaVerziok.RegisztraltMigraciok), AdatbazisSemaKezelo.CreateDatabaseBuildTarget()));
    }

    [Theory]
    [InlineData("ujabb_adatbazis", typeof(InvalidDataException))]
    [InlineData("nulla_verzio", typeof(InvalidDataException))]
    [InlineData("hianyzo_lepes", typeof(InvalidDataException))]
    [InlineData("ugro_lepes", typeof(InvalidOperationException))]
    [InlineData("ismetelt_lepes", typeof(InvalidOperationException))]
    public void Migracios_terv_hibai(string eset, Type hibaTipus)
    {
        // A missing 51 → 52 step gives InvalidDataException, while a step skipping a version or a
        // repeated step gives InvalidOperationException.
        IAdatbazisMigracio[] lepesek = eset switch
        {
            "hianyzo_lepes" => [new Lepes(50, 51), new Lepes(52, 53)],
            "ugro_lepes" => [new Lepes(50, 52), new Lepes(52, 53)],
            "ismetelt_lepes" => [new Lepes(50, 51), new Lepes(50, 51)],
            _ => [new Lepes(50, 51), new Lepes(51, 52), new Lepes(52, 53)]
        };
        // A database newer than the target (54 > 53) or at version 0 is refused with
        // InvalidDataException.
        int adatbazisVerzio = eset switch { "ujabb_adatbazis" => 54, "nulla_verzio" => 0, _ => 50 };

        Assert.Throws(hibaTipus, () => AdatbazisMigracioKezelo.KeszitTerv(adatbazisVerzio, 53, lepesek));
    }

    /// <summary>
    /// Steps that skip a version are refused, so reaching Aktualis in Aktualis − 1 steps means the
    /// chain starts at version 1 with one step per version.
    /// </summary>
    [Fact]
    public void Regisztralt_migraciok_1_tol_folytonosan_elerik_az_aktualis_verziot()
        => Assert.Equal(AdatbazisSemaVerziok.Aktualis - 1, AdatbazisMigracioKezelo.KeszitTerv(
            AdatbazisSemaVerziok.VerzioszamNelkuliAdatbazis, AdatbazisSemaVerziok.Aktualis, AdatbazisSemaVerziok.RegisztraltMigraciok).Lepesek.Count);

    [Fact]
    public void Torolt_szamlasor_mellett_a_mentes_lefut_es_a_sor_nem_kerul_at()
    {
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 1), ("bizonylatszam", "SZ-2024/03-001"), ("datum", new DateTime(2024, 3, 1)));
        // AcceptChanges first, so Delete marks the row Deleted instead of removing a still-Added
        // row outright.
        db.AcceptChanges();
        db.Tables["szamlak"]!.Rows[0].Delete();

        // The save succeeds with the deleted row present, and the row is absent after loading.
        Assert.Empty(teszt.MentEsBetolt(db).Tables["szamlak"]!.Rows);
    }

    [Fact]
    public void Pillanatkep_hatokor_visszavonaskor_a_fejlec_elso_mentett_ertekeit_allitja_vissza()
    {
        DataSet db = TesztAdatbazis.Uj();
        DataRow fejlec = TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 1), ("bizonylatszam", "SZ-2024/03-001"),
            ("datum", new DateTime(2024, 3, 1)), ("brutto_vegosszeg", 1270m));

        using (var scope = new BizonylatPillanatkepScope(db))
        {
            scope.RairFejlecet(fejlec, "szamla", 1, "Készpénz");
            // The second call inside the scope must not overwrite the snapshot; leaving the scope
            // restores 1270, the value from before the first call.
            scope.RairFejlecet(fejlec, "szamla", 1, "Készpénz");
        }

        Assert.Equal(1270m, fejlec["brutto_vegosszeg"]);
    }

    [Fact]
    public void Tabla_atomikus_mentese_es_elavult_peldany_elutasitasa()
    {
        string ut = teszt.Ut;
        DataSet uj = SqliteDataSetTarolo.KeszitMentendoMasolatot(AdatbazisSemaKezelo.CreateDatabaseBuildTarget());
        uj.Tables["kategoria"]!.Rows.Add("Italok");
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(uj), ut);
        DataSet elso = SqliteDataSetTarolo.Betolt(ut);
        // Two independent loads of the same saved state; elavult becomes stale once elso is saved.
        DataSet elavult = SqliteDataSetTarolo.Betolt(ut);

        elso.Tables["kategoria"]!.Rows.Add("Édesség");
        elso.Tables["kategoria"]!.Rows[0]["kat_str"] = "Üdítők";
        // Saves only kategoria, with the rename and the new row, in one step.
        SqliteDataSetTarolo.MentTablakatAtomikusan(elso, ut, ["kategoria"], "kategória");
        elavult.Tables["kategoria"]!.Rows.Add("Zöldség");

        // Row order is kept: the renamed first row, then the added one.
        Assert.Equal(["Üdítők", "Édesség"], SqliteDataSetTarolo.Betolt(ut).Tables["kategoria"]!.Rows.Cast<DataRow>().Select(r => r["kat_str"]));
        // Saving the stale copy throws DBConcurrencyException.
        Assert.Throws<DBConcurrencyException>(() => SqliteDataSetTarolo.MentTablakatAtomikusan(elavult, ut, ["kategoria"], "kategória"));
    }

    /// <summary>
    /// Each statement breaks a freshly saved file in one way; the expected text is the message
    /// KeresFizikaiSemaElterest returns for it.
    /// </summary>
    [Theory]
    [InlineData("ALTER TABLE kategoria DROP COLUMN kat_str;", "Hiányzó fizikai SQLite-oszlop: kategoria.kat_str.")]
    [InlineData("CREATE TABLE idegen (x TEXT);", "Váratlan fizikai SQLite-tábla: idegen.")]
    [InlineData("DROP INDEX ux_szamlak_bizonylatszam;", "Hiányzó fizikai SQLite-egyediségi index: ux_szamlak_bizonylatszam.")]
    public void Fizikai_sema_elteres_felismerese(string sql, string vart)
    {
        string ut = teszt.Ut;
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(AdatbazisSemaKezelo.CreateDatabaseBuildTarget()), ut);
        Sql(ut, sql);

        Assert.Equal(vart, SqliteDataSetTarolo.KeresFizikaiSemaElterest(ut, AdatbazisSemaKezelo.CreateDatabaseBuildTarget()));
    }

    /// <summary>
    /// A no-op step; KeszitTerv uses only its source and target versions.
    /// </summary>
    private sealed class Lepes(int forras, int cel) : IAdatbazisMigracio
    {
        public int ForrasVerzio => forras;
        public int CelVerzio => cel;
        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio) { }
    }

    /// <summary>
    /// Opens the file read-write through SqliteKornyezet and runs the given statements as one
    /// command, bypassing the storage layer.
    /// </summary>
    private static void Sql(string ut, string sql)
    {
        using var kapcsolat = SqliteKornyezet.LetrehozKapcsolat(ut, SqliteOpenMode.ReadWrite);
        kapcsolat.Open();
        using var parancs = kapcsolat.CreateCommand();
        parancs.CommandText = sql;
        parancs.ExecuteNonQuery();
    }
}
