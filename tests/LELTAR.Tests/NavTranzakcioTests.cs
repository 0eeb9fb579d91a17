/*
 * Drives NAV transaction rows for one invoice through NavTranzakcioKezelo. A queued send is
 * prepared, its request is archived, its response and transaction id are recorded, and then its
 * status is updated. Each of these steps moves the same row out of one query (waiting, unfinished,
 * pending) and into the next. Other tests check that a live DONE sets aside test-environment queue
 * entries, that a verified technical annulment clears DONE, and how a queued send from historical
 * reconciliation is withdrawn. They also cover the invoice-level state mapping, the lock column,
 * and the rejection of duplicate or conflicting identifiers.
 */
using System.Data;
using System.Text;
using LELTAR.Shared;

namespace LELTAR.Tests;

public sealed class NavTranzakcioTests : IDisposable
{
    /// <summary>
    /// Fixed base time; tests add minutes or hours to it so the recorded steps carry distinct,
    /// ordered timestamps.
    /// </summary>
    private static readonly DateTime T0 = new(2024, 3, 1, 10, 0, 0);
    private readonly TesztAdatbazis teszt = new();

    public void Dispose() => teszt.Dispose();

    private static DataSet EgySzamlaval()
    {
        DataSet db = TesztAdatbazis.Uj();
        // Invoice 1 is the only row in szamlak; the last test relies on invoice 2 being absent.
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 1), ("bizonylatszam", "SZ-2024/03-001"));
        return db;
    }

    [Fact]
    public void Kimeno_sor_varakozotol_a_DONE_allapotig_ujratoltesen_at()
    {
        DataSet db = EgySzamlaval();
        // Queued with lowercase "create"; the final assertion expects "CREATE", so the stored
        // operation name is uppercased.
        NavTranzakcioKezelo.HozzaadVarakozoBekuldest(db, 1, "create", T0, "ELES");
        // From here on the test works on the set returned by MentEsBetolt, so the queued row must
        // survive that round trip to be found below.
        db = teszt.MentEsBetolt(db);

        DataRow sor = Assert.Single(NavTranzakcioKezelo.VarakozoBekuldesek(db));
        NavTranzakcioKezelo.RogzitElokeszitest(sor, "REQ-1", "tech", T0.AddMinutes(1));
        NavTranzakcioKezelo.RogzitBekuldesKerest(sor, Encoding.UTF8.GetBytes("<ManageInvoiceRequest/>"), T0.AddMinutes(1));
        // Once prepared and with its request bytes recorded, the row leaves the waiting list and
        // is reported as unfinished, as the same DataRow instance.
        Assert.Empty(NavTranzakcioKezelo.VarakozoBekuldesek(db));
        Assert.Same(sor, Assert.Single(NavTranzakcioKezelo.BefejezetlenBekuldesek(db)));

        NavTranzakcioKezelo.RogzitBekuldesValaszt(sor, "TX-1", "<ManageInvoiceResponse/>", T0.AddMinutes(2));
        // With transaction id TX-1 recorded, the row counts as pending rather than unfinished.
        Assert.Empty(NavTranzakcioKezelo.BefejezetlenBekuldesek(db));
        Assert.Same(sor, Assert.Single(NavTranzakcioKezelo.FuggobenLevoTranzakciok(db)));

        // DONE with one warning message; after the next round trip the row is no longer pending,
        // and VanFigyelmeztetes reports the warning.
        NavTranzakcioKezelo.FrissitStatuszt(sor, "DONE", ["NAV WARN: ellenőrizendő adat"], "<QueryTransactionStatusResponse/>", T0.AddMinutes(3));
        db = teszt.MentEsBetolt(db);

        Assert.Empty(NavTranzakcioKezelo.FuggobenLevoTranzakciok(db));
        DataRow kesz = NavTranzakcioKezelo.LegutobbiElesDoneSzamlahoz(db, 1)!;
        Assert.Equal(("TX-1", "CREATE", "done"), (NavTranzakcioKezelo.SzovegErtek(kesz, "transaction_id"),
            NavTranzakcioKezelo.SzovegErtek(kesz, "muvelet"), NavTranzakcioKezelo.SzamlaSzintuAllapot(kesz)));
        Assert.True(NavTranzakcioKezelo.VanFigyelmeztetes(kesz));
        // The archived request bytes come back unchanged after the round trip.
        Assert.Equal("<ManageInvoiceRequest/>", Encoding.UTF8.GetString((byte[])kesz["bekuldes_keres_utf8"]));
    }

    [Fact]
    public void Eles_DONE_szamla_teszt_folyamata_kikerul_a_sorbol_es_mellozve_lesz()
    {
        DataSet db = EgySzamlaval();
        // A TESZT-environment send is queued first; the live DONE recorded below for the same
        // invoice removes it from the waiting list.
        DataRow teszt = NavTranzakcioKezelo.HozzaadVarakozoBekuldest(db, 1, "CREATE", T0, "TESZT");
        Assert.Single(NavTranzakcioKezelo.VarakozoBekuldesek(db));
        DataRow eles = NavTranzakcioKezelo.HozzaadBekuldest(db, 1, "TX-ELES", "CREATE", "", T0.AddMinutes(1), "ELES");
        NavTranzakcioKezelo.FrissitStatuszt(eles, "DONE", [], "", T0.AddMinutes(2));

        Assert.Empty(NavTranzakcioKezelo.VarakozoBekuldesek(db));
        // Only the TESZT row is returned, and its allapot becomes MellozveAllapot.
        Assert.Same(teszt, Assert.Single(NavTranzakcioKezelo.MellozTesztFolyamatokatElesDoneMiatt(db, 1, T0.AddMinutes(3))));
        Assert.Equal(NavTranzakcioKezelo.MellozveAllapot, teszt["allapot"]);
    }

    [Fact]
    public void Ellenorzotten_lezart_technikai_ervenytelenites_feloldja_a_DONE_allapotot()
    {
        DataSet db = EgySzamlaval();
        DataRow eles = NavTranzakcioKezelo.HozzaadBekuldest(db, 1, "TX-1", "CREATE", "", T0, "ELES");
        NavTranzakcioKezelo.FrissitStatuszt(eles, "DONE", [], "", T0);
        // An ANNUL sent an hour later does not by itself hide the earlier DONE; only the verified
        // annulment status below does.
        DataRow annul = NavTranzakcioKezelo.HozzaadBekuldest(db, 1, "TX-2", "ANNUL", "", T0.AddHours(1), "ELES");
        Assert.Same(eles, NavTranzakcioKezelo.LegutobbiElesDoneSzamlahoz(db, 1));

        NavTranzakcioKezelo.FrissitStatuszt(annul, NavTranzakcioKezelo.AnnulmentVerificationDone, [], "", T0.AddHours(2));

        Assert.Null(NavTranzakcioKezelo.LegutobbiElesDoneSzamlahoz(db, 1));
        // After that status, resending is allowed on the annulment row.
        Assert.True(NavTranzakcioKezelo.TechnikaiErvenytelenitesUtanUjrakuldesEngedelyezett(annul));
    }

    [Fact]
    public void Torteneti_egyeztetes_utan_indult_varakozo_kuldes_visszavonhato_egyeztetendove()
    {
        DataSet db = EgySzamlaval();
        // The reconciliation row is written first; the send queued 30 seconds later is then
        // reported as coming from that reconciliation.
        NavTranzakcioKezelo.HozzaadVagyFrissitTortenetiEgyeztetendoSort(db, 1, "A számla beküldésre várakozik.", T0, "ELES");
        DataRow varakozo = NavTranzakcioKezelo.HozzaadVarakozoBekuldest(db, 1, "CREATE", T0.AddSeconds(30), "ELES");
        Assert.Same(varakozo, Assert.Single(NavTranzakcioKezelo.TortenetiEgyeztetesbolSzarmazoVarakozoBekuldesek(db)));

        NavTranzakcioKezelo.VisszavonTortenetiVarakozoBekuldest(varakozo, "Visszavonva.", T0.AddMinutes(1));

        Assert.Empty(NavTranzakcioKezelo.VarakozoBekuldesek(db));
        // Withdrawal turns the queued row back into a reconciliation row, and a later
        // HozzaadVagyFrissit call updates and returns that same row instead of adding one.
        Assert.True(NavTranzakcioKezelo.TortenetiEgyeztetendoSor(varakozo));
        Assert.Same(varakozo, NavTranzakcioKezelo.HozzaadVagyFrissitTortenetiEgyeztetendoSort(db, 1, "Újra.", T0.AddMinutes(2), "ELES"));
        // A second withdrawal of the already withdrawn row throws.
        Assert.Throws<InvalidOperationException>(() => NavTranzakcioKezelo.VisszavonTortenetiVarakozoBekuldest(varakozo, "", T0));
    }

    /// <summary>
    /// A DONE annulment still reads as processing; a verified annulment reads as egyeztetendo; a
    /// rejected or unverifiable one reads as hiba.
    /// </summary>
    [Theory]
    [InlineData("CREATE", "DONE", "done")]
    [InlineData("ANNUL", "DONE", "processing")]
    [InlineData("ANNUL", NavTranzakcioKezelo.AnnulmentVerificationDone, "egyeztetendo")]
    [InlineData("ANNUL", NavTranzakcioKezelo.AnnulmentVerificationRejected, "hiba")]
    [InlineData("ANNUL", NavTranzakcioKezelo.AnnulmentNotVerifiable, "hiba")]
    public void Szamla_szintu_NAV_allapot(string muvelet, string allapot, string vart)
    {
        DataSet db = EgySzamlaval();
        DataRow sor = NavTranzakcioKezelo.HozzaadBekuldest(db, 1, "TX-1", muvelet, "", T0, "ELES");
        NavTranzakcioKezelo.FrissitStatuszt(sor, allapot, [], "", T0);

        Assert.Equal(vart, NavTranzakcioKezelo.SzamlaSzintuAllapot(sor));
    }

    [Fact]
    public void Zarolt_technikai_rendezesu_szamla_nem_kerul_a_kuldendok_koze()
    {
        DataSet db = EgySzamlaval();
        NavTranzakcioKezelo.HozzaadVarakozoBekuldest(db, 1, "CREATE", T0, "ELES");
        // Setting the lock column on the invoice keeps its queued send out of VarakozoBekuldesek.
        db.Tables["szamlak"]!.Rows[0][NavTranzakcioKezelo.TechnikaiNavRendezesZarOszlopNev] = true;

        Assert.Empty(NavTranzakcioKezelo.VarakozoBekuldesek(db));
    }

    [Fact]
    public void Ismetelt_azonositok_es_eltero_archivalt_keres_elutasitva()
    {
        DataSet db = EgySzamlaval();
        NavTranzakcioKezelo.HozzaadElokeszitettBekuldest(db, 1, "REQ-1", "tech", "CREATE", T0);
        DataRow masik = NavTranzakcioKezelo.HozzaadBekuldest(db, 1, "TX-1", "CREATE", "", T0);
        // Three rows for invoice 1: a prepared one with REQ-1, a sent one with TX-1 (no
        // environment argument), and a queued TESZT one used below.
        DataRow harmadik = NavTranzakcioKezelo.HozzaadVarakozoBekuldest(db, 1, "CREATE", T0, "TESZT");

        // The padded " REQ-1 " still counts as a duplicate, so identifiers are compared after
        // trimming.
        Assert.Throws<InvalidOperationException>(() => NavTranzakcioKezelo.HozzaadElokeszitettBekuldest(db, 1, " REQ-1 ", "tech", "CREATE", T0));
        Assert.Throws<InvalidOperationException>(() => NavTranzakcioKezelo.RogzitBekuldesValaszt(harmadik, "TX-1", "", T0));
        // Invoice 2 is not in szamlak, so queuing a send for it throws.
        Assert.Throws<InvalidOperationException>(() => NavTranzakcioKezelo.HozzaadVarakozoBekuldest(db, 2, "CREATE", T0, "TESZT"));
        // Request bytes cannot be recorded before the row is prepared.
        Assert.Throws<InvalidOperationException>(() => NavTranzakcioKezelo.RogzitBekuldesKerest(harmadik, [1], T0));

        NavTranzakcioKezelo.RogzitElokeszitest(harmadik, "REQ-3", "tech", T0);
        NavTranzakcioKezelo.RogzitBekuldesKerest(harmadik, [1, 2], T0);
        // Once [1, 2] is archived, recording different bytes throws.
        Assert.Throws<InvalidOperationException>(() => NavTranzakcioKezelo.RogzitBekuldesKerest(harmadik, [1, 3], T0));
        NavTranzakcioKezelo.RogzitManageValaszt(masik, "<valasz/>", T0);
        // The manage response can be set once; a different second response throws.
        Assert.Throws<InvalidOperationException>(() => NavTranzakcioKezelo.RogzitManageValaszt(masik, "<masik/>", T0));
    }
}
