/*
 * Each test seeds one product and one supplier, writes them to the active database path through
 * the storage class, and reloads them through SqliteAdatbazisService. It then runs the same
 * delegates the main window wires up and asserts on a fresh reload, so only what was actually
 * persisted counts. The constructor and Dispose swap XDG_DATA_HOME for a per-instance temporary
 * folder and back. The final test checks header-based automatic column mapping without touching
 * the database.
 */
using System.Data;
using LELTAR.Shared;
using LELTAR_WPF;

namespace LELTAR.Tests;

/// <summary>
/// A bevételezési munkalap két, a főablakon át futó munkája a nem felületi osztályokon: a lezárt bevételezés
/// tételén módosított eladási ár mentése (TermekEladasiArKezelo, MainWindow.TermekEladasiArMenteseKerve) és a
/// nyitott, Exceles bevételezés automatikus mentése félretételként (MainWindow.MentNyitottBevetelezest).
/// Az aktív adatbázis ideiglenes XDG_DATA_HOME alatt, a SqliteAdatbazisService atomi mentéseivel.
/// </summary>
[Collection("Munkalap aktív adatbázis")]
public sealed class BevetelezesMunkalapTests : IDisposable
{
    /// <summary>
    /// Yesterday; the seeded receipt and its stock movement are dated 30 days before this.
    /// </summary>
    private static readonly DateTime Beerkezes = DateTime.Today.AddDays(-1);
    private readonly string mappa = Directory.CreateTempSubdirectory("leltar-bevetelezes-munkalap-").FullName;
    /// <summary>
    /// The earlier value, possibly null, is kept so Dispose can restore it. Environment variables
    /// are process-wide, which is why these tests sit in a shared xUnit collection that does not
    /// run in parallel.
    /// </summary>
    private readonly string? korabbiAdatMappa = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public BevetelezesMunkalapTests()
    {
        // Set before any save or load, so the active database lands under this test's temporary
        // folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", mappa);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", korabbiAdatMappa);
        // The recursive delete also removes the database file written under the folder.
        Directory.Delete(mappa, recursive: true);
    }

    /// <summary>Egy korábban bevételezett termék (10 db, bruttó 1270 Ft) és egy beszállító, aktív adatbázisként mentve és betöltve.</summary>
    private static DataSet AktivAdatbazis()
    {
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 10m);
        TesztAdatbazis.Bevetelezes(db, 1, Beerkezes.AddDays(-30));
        // A receipt movement of +10 at net purchase price 1000 matches the 10 units set on the
        // product row.
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, Beerkezes.AddDays(-30), 10m, 1000m);
        TesztAdatbazis.Sor(db, "beszallitok", ("beszallito_id", 1), ("beszallito_nev", "Nagyker Beszállító Kft."));
        // Written straight to the active path, then read back through the service, so each test
        // starts from what the program itself would load.
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(db), LeltarKozosUtvonalak.AktivAdatbazisUt);
        return Betolt();
    }

    private static DataSet Betolt()
    {
        // The load error text becomes the assertion message, so a failed load shows its reason.
        Assert.True(SqliteAdatbazisService.TryLoadActiveDatabase(out DataSet db, out string hiba), hiba);
        return db;
    }

    /// <summary>
    /// Rows.Find relies on the primary key of the loaded leltar table; product 1 is the only
    /// product seeded here.
    /// </summary>
    private static decimal EladasiAr(DataSet db) => Convert.ToDecimal(db.Tables["leltar"]!.Rows.Find(1)!["ar"]);

    /// <summary>
    /// Deleted rows are skipped because reading their column values throws.
    /// </summary>
    private static IEnumerable<DataRow> Sorok(DataSet db, string tabla) =>
        db.Tables[tabla]!.Rows.Cast<DataRow>().Where(sor => sor.RowState != DataRowState.Deleted);

    // A főablak így köti a munkalap TermekEladasiArMenteseKerve kérését (Data/MunkalapKezelo.cs).
    private static void MentEladasiArat(DataSet db, decimal ar) =>
        TermekEladasiArKezelo.Ment(db.Tables["leltar"]!, 1, ar,
            () => SqliteAdatbazisService.MentCsoportosTermekAdatmodositastAtomikusan(db));

    [Fact]
    public void Lezart_bevetelezes_teteleben_modositott_eladasi_ar_a_termektorzsbe_mentodik()
    {
        DataSet db = AktivAdatbazis();

        // Unlike the rejected inputs below, 1490.5 is positive and has a single decimal place.
        MentEladasiArat(db, 1490.5m);

        // Read from a fresh load, so this proves the save delegate wrote the change to the file.
        Assert.Equal(1490.5m, EladasiAr(Betolt()));
    }

    /// <summary>
    /// Zero and a negative price must fail with the "positive" message; five decimal places must
    /// fail with the decimal-places message.
    /// </summary>
    [Theory]
    [InlineData("0", "pozitív")]
    [InlineData("-100", "pozitív")]
    [InlineData("1490.12345", "tizedes")]
    public void Hibas_eladasi_ar_nem_mentodik(string ar, string uzenet)
    {
        DataSet db = AktivAdatbazis();

        // The invariant culture makes "." the decimal separator whatever the test machine's locale
        // is.
        var hiba = Assert.Throws<InvalidOperationException>(() =>
            MentEladasiArat(db, decimal.Parse(ar, System.Globalization.CultureInfo.InvariantCulture)));

        Assert.Contains(uzenet, hiba.Message, StringComparison.OrdinalIgnoreCase);
        // Both the in-memory table and the reloaded file must still hold 1270, so a rejected price
        // changes neither.
        Assert.Equal(1270m, EladasiAr(db));
        Assert.Equal(1270m, EladasiAr(Betolt()));
    }

    /// <summary>Nyitott bevételezés egy új tétellel és egy (mentett állapotból visszaállított) Excel-importtal.</summary>
    private static BevetelezesiMunkalapAdatok ExcelesBevetelezes(DataSet db)
    {
        // An open receipt with supplier, invoice number and dates set, and no invoice totals.
        var adatok = new BevetelezesiMunkalapAdatok(MunkalapUzletiLogika.LetrehozBevetelezesTetelTablat())
        {
            BeszallitoId = 1,
            Szamlaszam = "SZ-55",
            AruBeerkezese = Beerkezes,
            SzamlaKelte = Beerkezes
        };
        // One line of 3 units of product 1 at net 800, added directly to the item table without a
        // row refresh.
        DataRow sor = adatok.TetelTabla.NewRow();
        sor["termek_id"] = 1;
        sor["Termék"] = "Termék 1";
        sor["Mennyiség"] = 3m;
        sor["Nettó beszerzési ár"] = 800m;
        sor["Áfa"] = 27m;
        sor["FAD"] = false;
        adatok.TetelTabla.Rows.Add(sor);
        // The import state is rebuilt from a saved state with an empty source, no column mappings
        // and no rows.
        adatok.ExcelImportAllapot = ExcelBevetelezesImportAllapot.LetrehozMentettAllapotbol(
            db, "szallitoi_lista.xlsx", false, new ExcelBevetelezesForras(),
            Array.Empty<ExcelBevetelezesOszlopMapping>(), Array.Empty<ExcelBevetelezesSorModel>(), 1);
        return adatok;
    }

    // A főablak automatikus mentése (MainWindow.MentNyitottBevetelezest): félretétel a bevételezés mentésével.
    private static void AutomatikusMentes(DataSet db, BevetelezesiMunkalapAdatok adatok) =>
        new ExcelBevetelezesAutomatikusMentesKezelo().MentValtozottakat(db, new[] { adatok },
            a => new BevetelezesFelretetelKezelo().Felretesz(db, a,
                () => SqliteAdatbazisService.MentBevetelezestAtomikusan(db), false));

    [Fact]
    public void Exceles_bevetelezes_automatikus_mentese_felretett_bevetelezeskent_menti_keszletmozgas_nelkul()
    {
        DataSet db = AktivAdatbazis();
        BevetelezesiMunkalapAdatok adatok = ExcelesBevetelezes(db);

        AutomatikusMentes(db, adatok);

        Assert.StartsWith("Automatikus mentés: mentve", adatok.AutomatikusMentesAllapot);
        DataSet mentett = Betolt();
        // Looked up by invoice number, because the seeded receipt is also in the table.
        DataRow bevetelezes = Assert.Single(Sorok(mentett, "bevetelezesek"),
            s => Convert.ToString(s["szamla_szam"]) == "SZ-55");
        // Stored as not closed: the receipt is set aside rather than recorded.
        Assert.False(Convert.ToBoolean(bevetelezes["lezart"]));
        int id = Convert.ToInt32(bevetelezes["bevetelezes_id"]);
        Assert.Single(Sorok(mentett, "bevetelezes_tetelek"), s => Convert.ToInt32(s["bevetelezes_id"]) == id);
        // Stock stays at the seeded 10, not 13, because setting the receipt aside books no stock
        // movement.
        Assert.Equal(10m, Convert.ToDecimal(mentett.Tables["leltar"]!.Rows.Find(1)!["mennyi"]));
    }

    [Fact]
    public void Hibas_vegosszegu_exceles_bevetelezes_automatikus_mentese_sikertelen_es_nem_ment()
    {
        DataSet db = AktivAdatbazis();
        BevetelezesiMunkalapAdatok adatok = ExcelesBevetelezes(db);
        // A pending input error on the invoice totals, as the worksheet would hold it.
        adatok.SzamlaVegosszegBeviteliHiba = "A számla végösszegeibe nemnegatív számot kell írni, legfeljebb két tizedesjeggyel.";

        AutomatikusMentes(db, adatok);

        Assert.StartsWith("Automatikus mentés: sikertelen", adatok.AutomatikusMentesAllapot);
        // The input error text is passed through unchanged as the reason for the failed save.
        Assert.Equal(adatok.SzamlaVegosszegBeviteliHiba, adatok.AutomatikusMentesHiba);
        // No receipt with this invoice number reaches the file.
        Assert.DoesNotContain(Sorok(Betolt(), "bevetelezesek"), s => Convert.ToString(s["szamla_szam"]) == "SZ-55");
    }

    [Fact]
    public void Excel_import_unit_price_oszlopa_netto_beszerzesi_ar()
    {
        var forras = new ExcelBevetelezesForras();
        forras.OszlopNevek.AddRange(new[] { "Description", "Qty", "Unit", "Unit price" });
        forras.Sorok.Add(new[] { "Csavar M6", "3", "db", "120" });

        // Only the target fields are compared, in the order of the source columns.
        var mezok = ExcelBevetelezesImportKezelo.KeszitAutomatikusMappinget(forras).Select(m => m.CelMezo);

        // The "Unit price" header maps to the net purchase price field.
        Assert.Equal(new[] { ExcelBevetelezesMezo.TermekNev, ExcelBevetelezesMezo.Mennyiseg,
            ExcelBevetelezesMezo.Mertekegyseg, ExcelBevetelezesMezo.NettoBeszerzesiAr }, mezok);
    }
}
