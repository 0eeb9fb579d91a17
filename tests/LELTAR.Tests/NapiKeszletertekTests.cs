/*
 * Checks the daily stock-value history and its consistency checks on small databases built with
 * TesztAdatbazis. A test usually builds a DataSet, sometimes passes it through teszt.MentEsBetolt,
 * and turns it into historical input with NapiKeszletertekBemenetKeszito.KeszitTorteneti at the
 * fixed Forrasido. It then asks NapiKeszletertekTortenetiSzamito.Szamol for one row per day
 * between an inclusive start day and end day. The expected values follow oldest-first costing of
 * the receipts and sales set up in each test.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR.Tests;

public sealed class NapiKeszletertekTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test and disposes it afterwards, so each test
    /// gets its own TesztAdatbazis.
    /// </summary>
    private readonly TesztAdatbazis teszt = new();
    /// <summary>
    /// The same fixed time goes to every input builder call in place of the current time.
    /// </summary>
    private static readonly DateTime Forrasido = new(2024, 3, 10, 12, 0, 0);

    public void Dispose() => teszt.Dispose();

    /// <summary>
    /// Shared scenario: receipts of 10 at 100 on Jan 10 and 5 at 120 on Feb 10, then a sale of 8 on
    /// Mar 1. The 7 given to Termek equals the net movement 10 + 5 − 8. Passing false leaves the
    /// second receipt's price null.
    /// </summary>
    private static DataSet KetBevetelezesEgyEladas(bool masodikArIsmert = true)
    {
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 7m);
        TesztAdatbazis.Bevetelezes(db, 1, new DateTime(2024, 1, 10));
        TesztAdatbazis.Bevetelezes(db, 2, new DateTime(2024, 2, 10));
        // The sale movement below refers to document type "szamla" with id 1, which is this row.
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 1), ("bizonylatszam", "SZ-2024/03-001"));
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, new DateTime(2024, 1, 10), 10m, 100m);
        TesztAdatbazis.Tranzakcio(db, 2, 1, "bevetelezes", 2, new DateTime(2024, 2, 10), 5m, masodikArIsmert ? 120m : null);
        TesztAdatbazis.Tranzakcio(db, 3, 1, "szamla", 1, new DateTime(2024, 3, 1), -8m);
        return db;
    }

    [Fact]
    public void Napi_keszletertek_tortenet_napra_kovetik_a_mozgasokat()
    {
        DataSet db = teszt.MentEsBetolt(KetBevetelezesEgyEladas());

        IReadOnlyList<NapiKeszletertekSor> sorok = NapiKeszletertekTortenetiSzamito.Szamol(
            NapiKeszletertekBemenetKeszito.KeszitTorteneti(db, Forrasido), new DateTime(2024, 1, 9), new DateTime(2024, 3, 1));

        // Jan 9 to Mar 1 2024 inclusive covers 23 January days, 29 February days (a leap year) and
        // Mar 1, which gives 53 rows.
        Assert.Equal(53, sorok.Count);
        Assert.All(sorok, s => Assert.Equal(NapiKeszletertekAdatallapot.Teljes, s.Adatallapot));
        decimal? Ertek(int honap, int nap) => sorok.Single(s => s.Nap == new DateTime(2024, honap, nap)).NettoErtek;
        // Before the first receipt the value is 0. On Jan 10 it is 10 × 100 = 1000, and on Feb 10
        // it rises to 1600. The sale of 8 on Mar 1 takes the oldest units first, leaving 2 at 100
        // and 5 at 120, which is 800.
        Assert.Equal(0m, Ertek(1, 9));
        Assert.Equal(1000m, Ertek(1, 10));
        Assert.Equal(1600m, Ertek(2, 10));
        Assert.Equal(5m * 120m + 2m * 100m, Ertek(3, 1));
    }

    [Fact]
    public void Ervenytelenitett_bevetelezes_az_ervenytelenites_napjatol_nem_ertek()
    {
        // Receipt 1 is flagged invalidated on Jan 15, and its +10 is offset by a −10 movement
        // dated that day, so from then on only receipt 2 carries value.
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 5m);
        TesztAdatbazis.Bevetelezes(db, 1, new DateTime(2024, 1, 10));
        DataRow ervenytelen = db.Tables["bevetelezesek"]!.Rows[0];
        ervenytelen["ervenytelenitve"] = true;
        ervenytelen["ervenytelenitve_ideje"] = new DateTime(2024, 1, 15);
        TesztAdatbazis.Bevetelezes(db, 2, new DateTime(2024, 2, 10));
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, new DateTime(2024, 1, 10), 10m, 100m);
        TesztAdatbazis.Tranzakcio(db, 2, 1, "bevetelezes", 1, new DateTime(2024, 1, 15), -10m, 100m);
        TesztAdatbazis.Tranzakcio(db, 3, 1, "bevetelezes", 2, new DateTime(2024, 2, 10), 5m, 120m);

        TortenetiKeszletBemenet bemenet = NapiKeszletertekBemenetKeszito.KeszitTorteneti(teszt.MentEsBetolt(db), Forrasido);
        IReadOnlyList<NapiKeszletertekSor> sorok = NapiKeszletertekTortenetiSzamito.Szamol(bemenet, new DateTime(2024, 1, 10), new DateTime(2024, 2, 10));

        Assert.Empty(bemenet.ForraslefedettsegiHibak);
        // Index 0 is Jan 10, index 5 is Jan 15 and the last row is Feb 10, giving 1000, then 0
        // after the reversal, then 5 × 120 = 600.
        Assert.Equal([1000m, 0m, 600m], new[] { sorok[0], sorok[5], sorok[^1] }.Select(s => s.NettoErtek));
        // The current FIFO stock report, run on the same data, must agree with the last historical
        // day.
        Assert.Equal(600m, FifoKeszletJelentesKezelo.Szamol(FifoKeszletAdatKeszito.Keszit(db)).NettoErtek);
    }

    [Fact]
    public void Ismeretlen_beszerzesi_ar_utan_a_nap_reszleges_es_nincs_teljes_ertek()
    {
        IReadOnlyList<NapiKeszletertekSor> sorok = NapiKeszletertekTortenetiSzamito.Szamol(
            NapiKeszletertekBemenetKeszito.KeszitTorteneti(KetBevetelezesEgyEladas(masodikArIsmert: false), Forrasido),
            new DateTime(2024, 2, 9), new DateTime(2024, 2, 10));

        // Feb 9 comes before the receipt with no price, so it is complete. On Feb 10 one product
        // holds units of unknown cost, so the day is partial, its total is null instead of a lower
        // figure, and that product is counted as not valued.
        Assert.Equal(NapiKeszletertekAdatallapot.Teljes, sorok[0].Adatallapot);
        Assert.Equal(NapiKeszletertekAdatallapot.Reszleges, sorok[1].Adatallapot);
        Assert.Null(sorok[1].NettoErtek);
        Assert.Equal(1, sorok[1].NemErtekelhetoTermekekSzama);
    }

    [Fact]
    public void Kimutatas_kezdonapja_elotti_nap_forraslefedettsege_ismeretlen()
    {
        IReadOnlyList<NapiKeszletertekSor> sorok = NapiKeszletertekTortenetiSzamito.Szamol(
            NapiKeszletertekBemenetKeszito.KeszitTorteneti(KetBevetelezesEgyEladas(), Forrasido),
            new DateTime(2022, 12, 31), new DateTime(2022, 12, 31));

        // A day in 2022, before any movement, is reported with unknown source coverage and no
        // value rather than as zero.
        Assert.Equal(NapiKeszletertekAdatallapot.ForraslefedettsegIsmeretlen, Assert.Single(sorok).Adatallapot);
        Assert.Null(sorok[0].NettoErtek);
    }

    [Fact]
    public void Mai_mennyiseggel_ellentmondo_mozgastortenet_forraslefedettsegi_hiba()
    {
        DataSet db = KetBevetelezesEgyEladas();
        // A stored quantity of 6 no longer matches the history's net 7, so the builder reports an
        // error naming product #1 and the requested day gets unknown coverage.
        db.Tables["leltar"]!.Rows[0]["mennyi"] = 6m;

        TortenetiKeszletBemenet bemenet = NapiKeszletertekBemenetKeszito.KeszitTorteneti(db, Forrasido);

        Assert.Contains("A teljes mozgástörténet és a mai mennyiség eltér: #1.", bemenet.ForraslefedettsegiHibak);
        Assert.Equal(NapiKeszletertekAdatallapot.ForraslefedettsegIsmeretlen, NapiKeszletertekTortenetiSzamito.Szamol(
            bemenet, new DateTime(2024, 3, 1), new DateTime(2024, 3, 1)).Single().Adatallapot);
    }

    /// <summary>
    /// A start day after the end day is rejected rather than giving an empty list.
    /// </summary>
    [Fact]
    public void Kezdonap_a_zaronap_utan_hiba()
        => Assert.Throws<ArgumentException>(() => NapiKeszletertekTortenetiSzamito.Szamol(
            NapiKeszletertekBemenetKeszito.KeszitTorteneti(KetBevetelezesEgyEladas(), Forrasido),
            new DateTime(2024, 3, 2), new DateTime(2024, 3, 1)));

    [Theory]
    [InlineData(1000, false)]
    [InlineData(10, true)]
    public void Atvett_adatbazisnal_figyelmeztet_ha_a_tortenet_a_termeklista_erteke_tizedet_sem_eri_el(decimal beszerzesiAr, bool figyelmeztet)
    {
        // One product receives 10 units at the given price. AktualisIsmertErtek is expected to be
        // 10 × 1000 in both cases, while the history is worth 10 × beszerzesiAr. At 1000 the two
        // match; at 10 the history is 100, less than a tenth of 10 000, so a warning is expected.
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 10m);
        TesztAdatbazis.Bevetelezes(db, 1, new DateTime(2024, 1, 10));
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, new DateTime(2024, 1, 10), 10m, beszerzesiAr);

        KeszletertekTortenetVizsgalat vizsgalat = KeszletertekTortenetVizsgalo.Vizsgal(teszt.MentEsBetolt(db), Forrasido);

        Assert.True(vizsgalat.Vizsgalhato);
        Assert.Equal(10m * 1000m, vizsgalat.AktualisIsmertErtek);
        Assert.Equal(10m * beszerzesiAr, vizsgalat.TortenetiIsmertErtek);
        Assert.Equal(figyelmeztet, vizsgalat.Figyelmeztet);
    }
}
