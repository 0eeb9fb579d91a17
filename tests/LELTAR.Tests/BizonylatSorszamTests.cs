/*
 * Tests for monthly document numbers shaped like SZ-2024/03-001 and for the per-name id counters
 * in the id_szamlalok table. The numbering tests pass BizonylatSorszamKezelo both the counter
 * table and szamlak, so it sees the stored counter and the numbers already in use. One test
 * round-trips the DataSet through the test database. The migration test writes raw SQLite tables
 * at the same path instead. The counter tests snapshot single counter rows and restore them.
 */
using System.Data;
using LELTAR.Shared;
using Microsoft.Data.Sqlite;

namespace LELTAR.Tests;

public sealed class BizonylatSorszamTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own TesztAdatbazis. Its
    /// path (Ut) backs MentEsBetolt and the raw connection, and Dispose disposes it after the test.
    /// </summary>
    private readonly TesztAdatbazis teszt = new();

    public void Dispose() => teszt.Dispose();

    [Fact]
    public void Szamlaszam_foglalas_havonta_szamol_es_a_szamlalo_mentes_utan_is_megmarad()
    {
        DataSet db = TesztAdatbazis.Uj();
        var marcius = new DateTime(2024, 3, 15);
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 1), ("bizonylatszam", "SZ-2024/03-001"));
        // Kézzel írt, importált érték: a foglalás átlépi.
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 2), ("bizonylatszam", "SZ-2024/03-002"));

        // 003, because 001 and 002 are taken. The reservation only returns the text: no szamlak
        // row receives 003.
        string elso = Foglal(db, marcius);
        db = teszt.MentEsBetolt(db);
        // Getting 004 rather than 003 can come only from the counter row, since szamlak still
        // holds just 001 and 002, so the counter must survive MentEsBetolt.
        string masodik = Foglal(db, marcius);
        // April restarts at 001 because the sequence is kept per year and month of the given date.
        string aprilisi = Foglal(db, new DateTime(2024, 4, 1));

        Assert.Equal("SZ-2024/03-003", elso);
        Assert.Equal("SZ-2024/03-004", masodik);
        Assert.Equal("SZ-2024/04-001", aprilisi);
    }

    private static string Foglal(DataSet db, DateTime datum) => BizonylatSorszamKezelo.FoglalKovetkezo(
        db.Tables["id_szamlalok"]!, db.Tables["szamlak"]!, BizonylatSorszamKezelo.SzamlaSzamlaloTipus,
        BizonylatSorszamKezelo.SzamlaPrefix, datum);

    [Fact]
    public void Hianyzo_bizonylatszamok_datum_majd_azonosito_szerint_toltodnek()
    {
        DataSet db = TesztAdatbazis.Uj();
        DataRow kesobbi = TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 1), ("datum", new DateTime(2024, 3, 20)));
        // Rows are inserted later date first and with the lower id. The earlier row gets 001, so
        // filling follows the date ahead of insertion or id order.
        DataRow korabbi = TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 2), ("datum", new DateTime(2024, 3, 5)));

        int kitoltott = BizonylatSorszamKezelo.KitoltHianyzoBizonylatszamokat(db.Tables["id_szamlalok"]!, db.Tables["szamlak"]!,
            "szamla_id", "datum", BizonylatSorszamKezelo.SzamlaSzamlaloTipus, BizonylatSorszamKezelo.SzamlaPrefix);

        Assert.Equal(2, kitoltott);
        Assert.Equal("SZ-2024/03-001", korabbi["bizonylatszam"]);
        Assert.Equal("SZ-2024/03-002", kesobbi["bizonylatszam"]);
    }

    [Fact]
    public void A_4_5_migracio_datum_nelkuli_szamozott_sort_atlep_es_a_hianyzot_kitolti()
    {
        using var kapcsolat = SqliteKornyezet.LetrehozKapcsolat(teszt.Ut, SqliteOpenMode.ReadWriteCreate);
        kapcsolat.Open();
        using var parancs = kapcsolat.CreateCommand();
        // Row 1 has a number but no date; row 2 has a date but no number.
        parancs.CommandText = """
            CREATE TABLE nyugtak (nyugta_id INTEGER, datum TEXT, bizonylatszam TEXT);
            CREATE TABLE szamlak (szamla_id INTEGER, datum TEXT, bizonylatszam TEXT);
            CREATE TABLE szallitolevelek (szallitolevel_id INTEGER, letrehozva TEXT, bizonylatszam TEXT);
            CREATE TABLE bevetelezesek (bevetelezes_id INTEGER, letrehozva TEXT, bizonylatszam TEXT);
            CREATE TABLE keszletkorrekciok (keszletkorrekcio_id INTEGER, letrehozva TEXT, bizonylatszam TEXT);
            INSERT INTO szamlak VALUES (1, NULL, 'SZ-2024/03-001'), (2, '2024-03-05T00:00:00.0000000', NULL);
            """;
        parancs.ExecuteNonQuery();
        // The transaction is never committed; disposing it rolls the migration back once the check
        // has run.
        using var tranzakcio = kapcsolat.BeginTransaction();

        new AdatbazisMigracio_4_5_HaviBizonylatszamEsRogzitoSzemely().Vegrehajt(kapcsolat, tranzakcio);

        using var olvaso = kapcsolat.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command run while the connection has an open transaction
        // unless that transaction is set on the command.
        olvaso.Transaction = tranzakcio;
        olvaso.CommandText = "SELECT bizonylatszam FROM szamlak WHERE szamla_id = 2;";
        // 002 rather than 001: the migration counts SZ-2024/03-001 as used even though its row has
        // no date.
        Assert.Equal("SZ-2024/03-002", olvaso.ExecuteScalar());
    }

    /// <summary>
    /// A four-digit sequence is accepted, so three digits is a minimum width. Another prefix, month
    /// 13 and a two-digit sequence fail and leave the sequence at 0.
    /// </summary>
    [Theory]
    [InlineData("SZ-2024/03-017", true, 17)]
    [InlineData("SZ-2024/03-1234", true, 1234)]
    [InlineData("NY-2024/03-017", false, 0)]
    [InlineData("SZ-2024/13-017", false, 0)]
    [InlineData("SZ-2024/03-17", false, 0)]
    public void Bizonylatszam_csak_a_sajat_elotaggal_es_formaban_ertelmezheto(string szoveg, bool ervenyes, int sorszam)
    {
        Assert.Equal(ervenyes, BizonylatSorszamKezelo.TryParse("SZ", szoveg, out _, out _, out int kapott));
        Assert.Equal(sorszam, kapott);
    }

    [Fact]
    public void Id_szamlalo_a_tabla_maximuma_es_a_tarolt_ertek_kozul_a_nagyobb()
    {
        DataSet db = TesztAdatbazis.Uj();
        DataTable szamlalok = db.Tables["id_szamlalok"]!;
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 4));
        // No stored value yet, so the next id is the table maximum plus one: 4 + 1 = 5.
        Assert.Equal(5, IdSzamlaloKezelo.KovetkezoId(szamlalok, "szamla_id", db.Tables["szamlak"]!, "szamla_id"));

        IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "szamla_id", 9);
        // The stored 9 beats 5 and comes back unchanged, so the stored value is the next id
        // itself.
        Assert.Equal(9, IdSzamlaloKezelo.KovetkezoId(szamlalok, "szamla_id", db.Tables["szamlak"]!, "szamla_id"));
    }

    [Fact]
    public void Id_szamlalo_visszaallitasa_sikertelen_muvelet_utan()
    {
        DataSet db = TesztAdatbazis.Uj();
        DataTable szamlalok = db.Tables["id_szamlalok"]!;
        IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "tranzakcio_id", 7);
        // Moves the 7 into the table's accepted state before the snapshot is taken.
        szamlalok.AcceptChanges();
        IdSzamlaloAllapot meglevo = IdSzamlaloKezelo.RogzitAllapot(szamlalok, "tranzakcio_id");
        IdSzamlaloAllapot uj = IdSzamlaloKezelo.RogzitAllapot(szamlalok, "szamla_id");

        IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "tranzakcio_id", 12);
        // This creates a szamla_id row, so restoring the snapshot taken when the row was absent
        // must delete the row.
        IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "szamla_id", 3);
        IdSzamlaloKezelo.VisszaallitAllapot(szamlalok, meglevo);
        IdSzamlaloKezelo.VisszaallitAllapot(szamlalok, uj);

        Assert.Equal(7, szamlalok.Rows.Find("tranzakcio_id")!["kovetkezo_id"]);
        // Rows.Find by counter name requires a primary key on id_szamlalok.
        Assert.Null(szamlalok.Rows.Find("szamla_id"));
    }
}
