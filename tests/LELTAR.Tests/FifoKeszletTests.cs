/*
 * FIFO stock valuation tests. Each test adds products, receipts, invoices and corrections to a
 * TesztAdatbazis DataSet, together with signed stock transactions linked to them. The data is
 * shaped by FifoKeszletAdatKeszito and valued by FifoKeszletJelentesKezelo, or by the price
 * look-back variant. Remaining layers are valued as quantity times purchase price. Any data gap on
 * a product nulls the report total and adds a message to that product. Tranzakcio takes the
 * transaction id, product id, linked document type and id, date, signed quantity change and an
 * optional unit price.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR.Tests;

public sealed class FifoKeszletTests : IDisposable
{
    private readonly TesztAdatbazis teszt = new();

    public void Dispose() => teszt.Dispose();

    /// <summary>Két bevételezés (10 db á 100, 5 db á 120), majd egy 8 db-os számla: 2 á 100 + 5 á 120 marad.</summary>
    private DataSet KetBevetelezesEgyEladas()
    {
        DataSet db = TesztAdatbazis.Uj();
        // The recorded stock of 7 matches the movements: 10 + 5 − 8.
        TesztAdatbazis.Termek(db, 1, 7m);
        TesztAdatbazis.Bevetelezes(db, 1, new DateTime(2024, 1, 10));
        TesztAdatbazis.Bevetelezes(db, 2, new DateTime(2024, 2, 10));
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 1), ("bizonylatszam", "SZ-2024/03-001"), ("datum", new DateTime(2024, 3, 1)));
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, new DateTime(2024, 1, 10), 10m, 100m);
        TesztAdatbazis.Tranzakcio(db, 2, 1, "bevetelezes", 2, new DateTime(2024, 2, 10), 5m, 120m);
        TesztAdatbazis.Tranzakcio(db, 3, 1, "szamla", 1, new DateTime(2024, 3, 1), -8m);
        // Round-trips through the test database file, so both reports read reloaded data.
        return teszt.MentEsBetolt(db);
    }

    [Fact]
    public void Fifo_keszletertek_a_megmaradt_legujabb_retegekbol()
    {
        // FIFO takes the 8 sold from the oldest layer. That leaves 2 at 100 and 5 at 120: 200 +
        // 600 = 800, with layers listed oldest first.
        FifoKeszletJelentes jelentes = FifoKeszletJelentesKezelo.Szamol(FifoKeszletAdatKeszito.Keszit(KetBevetelezesEgyEladas()));

        FifoKeszletTermekErtek termek = Assert.Single(jelentes.Termekek);
        Assert.Empty(termek.Adathianyok);
        Assert.Equal(800m, jelentes.NettoErtek);
        Assert.Equal([2m, 5m], termek.Retegek.Select(r => r.Mennyiseg));
    }

    [Fact]
    public void Arvisszakereses_a_nyilvantartott_keszletet_a_legujabb_beszerzesekbol_arazza()
    {
        // Look-back starts from the recorded stock of 7 and prices it from the newest purchase
        // backwards: 5 at 120, then 2 of the earlier 10 at 100.
        FifoKeszletJelentes jelentes = ArvisszakeresesesFifoKeszletJelentesKezelo.Szamol(
            FifoKeszletAdatKeszito.KeszitArvisszakereseshez(KetBevetelezesEgyEladas()));

        Assert.Equal(800m, jelentes.NettoErtek);
        // The same 800 as FIFO, but the layers come newest first.
        Assert.Equal([5m, 2m], Assert.Single(jelentes.Termekek).Retegek.Select(r => r.Mennyiseg));
    }

    /// <summary>
    /// Each case breaks one input. The cases are an unclosed receipt, a recorded stock of 9 against
    /// a movement balance of 10 − 3 = 7, a purchase with no price, and a sale linked to invoice 9
    /// when only invoice 1 exists.
    /// </summary>
    [Theory]
    [InlineData("lezaratlan", "Bevételezés #1: nem lezárt bevételezéshez tartozó készletmozgás.")]
    [InlineData("eltero_keszlet", "A nyilvántartott készlet eltér a készletmozgások egyenlegétől.")]
    [InlineData("ismeretlen_ar", "A megmaradt készlet egy részének beszerzési ára ismeretlen.")]
    [InlineData("hianyzo_szamla", "Számla #9: Hiányzó kapcsolt vagy eredeti bizonylati fejléc.")]
    public void Hianyos_forrasadatnal_nincs_megbizhato_ertek(string eset, string vartHiany)
    {
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, eset == "eltero_keszlet" ? 9m : 7m);
        TesztAdatbazis.Bevetelezes(db, 1, new DateTime(2024, 1, 10));
        if (eset == "lezaratlan") db.Tables["bevetelezesek"]!.Rows[0]["lezart"] = false;
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, new DateTime(2024, 1, 10), 10m, eset == "ismeretlen_ar" ? null : 100m);
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 1), ("bizonylatszam", "SZ-2024/03-001"));
        TesztAdatbazis.Tranzakcio(db, 2, 1, "szamla", eset == "hianyzo_szamla" ? 9 : 1, new DateTime(2024, 3, 1), -3m);

        FifoKeszletJelentes jelentes = FifoKeszletJelentesKezelo.Szamol(FifoKeszletAdatKeszito.Keszit(db));

        // One flawed product makes the whole net value null rather than a partial sum.
        Assert.Null(jelentes.NettoErtek);
        Assert.Equal(1, jelentes.NemErtekelhetoTermekekSzama);
        Assert.Contains(vartHiany, jelentes.Termekek[0].Adathianyok);
    }

    [Fact]
    public void Sztornozott_eladas_az_eredeti_retegbe_es_aron_kerul_vissza()
    {
        DataSet db = TesztAdatbazis.Uj();
        // Recorded stock 15 = 10 − 8 + 5 + 8.
        TesztAdatbazis.Termek(db, 1, 15m);
        TesztAdatbazis.Bevetelezes(db, 1, new DateTime(2024, 1, 10));
        TesztAdatbazis.Bevetelezes(db, 2, new DateTime(2024, 2, 10));
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, new DateTime(2024, 1, 10), 10m, 100m);
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 1), ("bizonylatszam", "SZ-2024/03-001"));
        TesztAdatbazis.Tranzakcio(db, 2, 1, "szamla", 1, new DateTime(2024, 3, 1), -8m);
        TesztAdatbazis.Tranzakcio(db, 3, 1, "bevetelezes", 2, new DateTime(2024, 3, 2), 5m, 120m);
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 2), ("bizonylatszam", "SZ-2024/03-002"),
            ("eredeti_bizonylat_id", 1), ("korrekcio_tipus", BizonylatKorrekcioTipus.Ervenytelenites));
        // The return carries no price. Expected 1600 = 10 × 100 + 5 × 120, so the 8 go back at the
        // sold layer's 100, not the newer 120, and raise no unknown-price gap.
        TesztAdatbazis.Tranzakcio(db, 4, 1, "szamla", 2, new DateTime(2024, 3, 5), 8m);

        FifoKeszletJelentes jelentes = FifoKeszletJelentesKezelo.Szamol(FifoKeszletAdatKeszito.Keszit(db));

        Assert.Empty(jelentes.Termekek[0].Adathianyok);
        Assert.Equal(10m * 100m + 5m * 120m, jelentes.NettoErtek);
    }

    [Fact]
    public void Visszavont_pozitiv_keszletkorrekcio_nem_hagy_ismeretlen_aru_reteget()
    {
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 10m);
        TesztAdatbazis.Bevetelezes(db, 1, new DateTime(2024, 1, 10));
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, new DateTime(2024, 1, 10), 10m, 100m);
        TesztAdatbazis.Sor(db, "keszletkorrekciok", ("keszletkorrekcio_id", 1), ("letrehozva", new DateTime(2024, 2, 1)));
        TesztAdatbazis.Sor(db, "keszletkorrekciok", ("keszletkorrekcio_id", 2), ("letrehozva", new DateTime(2024, 2, 2)),
            ("visszavonja_keszletkorrekcio_id", 1));
        // Correction 1 adds 5 with no price, and correction 2 revokes it. Expected 1000 with no
        // gap: the −5 removes the unpriced layer it revokes. Consuming 5 of the oldest layer at
        // 100 would instead leave 5 at an unknown price.
        TesztAdatbazis.Tranzakcio(db, 2, 1, "keszletkorrekcio", 1, new DateTime(2024, 2, 1), 5m);
        TesztAdatbazis.Tranzakcio(db, 3, 1, "keszletkorrekcio", 2, new DateTime(2024, 2, 2), -5m);

        FifoKeszletJelentes jelentes = FifoKeszletJelentesKezelo.Szamol(FifoKeszletAdatKeszito.Keszit(db));

        Assert.Empty(jelentes.Termekek[0].Adathianyok);
        Assert.Equal(1000m, jelentes.NettoErtek);
    }
}
