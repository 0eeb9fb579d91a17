/*
 * Receipts, stock corrections, stocktaking campaigns, document search and document corrections are
 * run end to end against the program's active database. Most tests follow one path. AktivAdatbazis
 * seeds products, barcodes, a supplier and a customer, writes them to the active path and reloads
 * them. A manager class is then driven with callbacks whose message hook appends to uzenetek and
 * whose save hook calls the matching atomic save. Assertions read a fresh Betolt, so only
 * persisted state counts. The constructor points XDG_DATA_HOME at a per-instance temporary folder
 * before any load, and Dispose restores it.
 */
using System.Data;
using System.IO.Compression;
using System.Security;
using LELTAR.Shared;
using LELTAR_WPF;

namespace LELTAR.Tests;

/// <summary>
/// A bevételezés (kézi és Excelből), a készletkorrekció, a leltárkampány, a bizonylatkeresés és a
/// bizonylatkorrekció munkái a nem felületi osztályokon át, ahogy a főablak összeköti őket: a program
/// aktív adatbázisa ideiglenes XDG_DATA_HOME alatt, a SqliteAdatbazisService atomi mentéseivel.
/// </summary>
[Collection("Munkalap aktív adatbázis")]
public sealed class BevetelezesTests : IDisposable
{
    /// <summary>
    /// Yesterday; the seeded receipt and its movements are dated 30 days earlier.
    /// </summary>
    private static readonly DateTime Beerkezes = DateTime.Today.AddDays(-1);
    private readonly string mappa = Directory.CreateTempSubdirectory("leltar-bevetelezes-").FullName;
    /// <summary>
    /// The previous value, possibly null, is kept so Dispose can restore the process-wide variable.
    /// </summary>
    private readonly string? korabbiAdatMappa = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// Every message callback appends here. xUnit creates a new instance per test, so messages
    /// never leak between tests, and they are joined into assertion messages to explain failures.
    /// </summary>
    private readonly List<string> uzenetek = new();

    public BevetelezesTests()
    {
        // Must run before the first save or load so the active database lands in this test's
        // folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", mappa);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", korabbiAdatMappa);
        Directory.Delete(mappa, recursive: true);
    }

    /// <summary>Két készletkezelt termék (10 és 4 db, vonalkóddal), egy beszállító és egy vevő, aktív adatbázisként mentve és betöltve.</summary>
    private static DataSet AktivAdatbazis()
    {
        // Three products with 10, 4 and 0 units in stock.
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 10m);
        TesztAdatbazis.Termek(db, 2, 4m);
        TesztAdatbazis.Termek(db, 3, 0m);
        // Barcodes with sorsz 1 to 3; the Excel test expects the first to resolve to product 1,
        // and the other two to resolve to two different products.
        TesztAdatbazis.Sor(db, "vonalkod", ("kod", "5990000000011"), ("sorsz", 1));
        TesztAdatbazis.Sor(db, "vonalkod", ("kod", "5990000000028"), ("sorsz", 2));
        TesztAdatbazis.Sor(db, "vonalkod", ("kod", "5990000000035"), ("sorsz", 3));
        TesztAdatbazis.Bevetelezes(db, 1, Beerkezes.AddDays(-30));
        // Only products 1 and 2 get receipt movements, matching their stock; product 3 has none
        // and holds 0.
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, Beerkezes.AddDays(-30), 10m, 1000m);
        TesztAdatbazis.Tranzakcio(db, 2, 2, "bevetelezes", 1, Beerkezes.AddDays(-30), 4m, 1000m);
        TesztAdatbazis.Sor(db, "beszallitok", ("beszallito_id", 1), ("beszallito_nev", "Nagyker Beszállító Kft."));
        // The customer for the invoice tests; its name must not match the "nagyker" partner search
        // used later.
        TesztAdatbazis.Sor(db, "partnerek", ("sorszam", 1), ("nev", "Vevő Kft."), ("adoszam", "87654321-2-42"),
            ("orszag", "Magyarország"), ("irsz", "2000"), ("varos", "Szentendre"), ("cim", "Fő tér 2."));
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(db), LeltarKozosUtvonalak.AktivAdatbazisUt);
        return Betolt();
    }

    private static DataSet Betolt()
    {
        Assert.True(SqliteAdatbazisService.TryLoadActiveDatabase(out DataSet db, out string hiba), hiba);
        return db;
    }

    /// <summary>
    /// Rows.Find needs the primary key of the loaded leltar table, and the ! assumes the product
    /// exists.
    /// </summary>
    private static DataRow Termek(DataSet db, int id) => db.Tables["leltar"]!.Rows.Find(id)!;

    private static decimal Keszlet(DataSet db, int id) => Convert.ToDecimal(Termek(db, id)["mennyi"]);

    /// <summary>
    /// Deleted rows are skipped because reading their values throws.
    /// </summary>
    private static IEnumerable<DataRow> Sorok(DataSet db, string tabla) =>
        db.Tables[tabla]!.Rows.Cast<DataRow>().Where(sor => sor.RowState != DataRowState.Deleted);

    // ---- Kézi bevételezés ----

    /// <summary>Bevételezési munkalap a program saját tételtáblájával, egy tétellel, ahogy a termékkeresőből kerül rá.</summary>
    private static BevetelezesiMunkalapAdatok KeziBevetelezes(decimal mennyiseg, decimal nettoAr, string szamlaszam = "SZ-2024/17")
    {
        var adatok = new BevetelezesiMunkalapAdatok(MunkalapUzletiLogika.LetrehozBevetelezesTetelTablat())
        {
            BeszallitoId = 1,
            Szamlaszam = szamlaszam,
            AruBeerkezese = Beerkezes,
            SzamlaKelte = Beerkezes
        };
        // Product 1 on a normal, non-FAD line with 27 percent VAT.
        HozzaadTetelt(adatok, 1, mennyiseg, nettoAr, fad: false);
        // Totals are derived from the single line. For 5 units at 1200, net is 6000 and gross is
        // 6000 × 1.27 = 7620, so they match the lines unless a test replaces them.
        decimal netto = mennyiseg * nettoAr;
        adatok.SzamlaVegosszegek = new BevetelezesSzamlaVegosszegek(netto, netto * 1.27m);
        return adatok;
    }

    private static void HozzaadTetelt(BevetelezesiMunkalapAdatok adatok, int termekId, decimal mennyiseg, decimal nettoAr, bool fad)
    {
        // Column names are the display names of the program's receipt item table.
        DataRow sor = adatok.TetelTabla.NewRow();
        sor["termek_id"] = termekId;
        sor["Termék"] = "Termék " + termekId;
        sor["Mennyiség"] = mennyiseg;
        sor["Nettó beszerzési ár"] = nettoAr;
        sor["Áfa"] = 27m;
        // Putting the same product on both a FAD and a non-FAD line in one receipt is rejected by
        // the recording step.
        sor["FAD"] = fad;
        adatok.TetelTabla.Rows.Add(sor);
        MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(sor);
    }

    /// <summary>
    /// Only AdatbazisMentese does real work; the refresh hooks do nothing and messages are
    /// collected. The outcome is therefore read from the return value and from uzenetek.
    /// </summary>
    private bool Rogzit(DataSet db, BevetelezesiMunkalapAdatok adatok) =>
        new BevetelezesMentesKezelo().BevetelezesRogzitese(db, adatok, new BevetelezesMentesCallbackok
        {
            UzenetMegjelenitese = (uzenet, _, _) => uzenetek.Add(uzenet),
            SikertelenMentesUtanFrissites = () => { },
            SikeresMentesUtanFrissites = () => { },
            AdatbazisMentese = () => SqliteAdatbazisService.MentBevetelezestAtomikusan(db)
        });

    [Fact]
    public void Kezi_bevetelezes_mentese_rogziti_a_bizonylatot_a_keszletet_es_a_beszerzesi_ar_cache_t()
    {
        DataSet db = AktivAdatbazis();
        BevetelezesiMunkalapAdatok adatok = KeziBevetelezes(5m, 1200m);

        // On failure, the collected messages explain why.
        Assert.True(Rogzit(db, adatok), string.Join(Environment.NewLine, uzenetek));

        DataSet mentett = Betolt();
        // BevetelezesId is filled in by the recording step. The stored receipt is closed, carries
        // a BEV-prefixed number and keeps the supplier's invoice number.
        DataRow bevetelezes = mentett.Tables["bevetelezesek"]!.Rows.Find(adatok.BevetelezesId!.Value)!;
        Assert.True(Convert.ToBoolean(bevetelezes["lezart"]));
        Assert.StartsWith("BEV", Convert.ToString(bevetelezes["bizonylatszam"]));
        Assert.Equal("SZ-2024/17", Convert.ToString(bevetelezes["szamla_szam"]));
        // Exactly one movement points back to this receipt, with +5 units at the new purchase
        // price.
        DataRow mozgas = Assert.Single(Sorok(mentett, "tranzakciok"), sor =>
            Convert.ToString(sor["kapcsolt_tipus"]) == "bevetelezes" && Convert.ToInt32(sor["kapcsolt_id"]) == adatok.BevetelezesId);
        Assert.Equal(5m, Convert.ToDecimal(mozgas["keszletvaltozas"]));
        Assert.Equal(1200m, Convert.ToDecimal(mozgas["netto_beszerzesi_egysegar"]));
        // Stock is 10 + 5 = 15.
        Assert.Equal(15m, Keszlet(mentett, 1));
        // The product's net price follows the latest purchase price, 1200.
        Assert.Equal(1200m, Convert.ToDecimal(Termek(mentett, 1)["netto"]));
        // Null means the purchase-price cache agrees with the stored movements.
        Assert.Null(BeszerzesiArCacheKezelo.KeresInvariansHibat(mentett));
    }

    /// <summary>
    /// Three rejected cases: an invoice number of only whitespace, product 1 on both a normal and a
    /// FAD line, and totals of 6100 net and 7747 gross that disagree with the lines' 6000.
    /// </summary>
    [Theory]
    [InlineData("szamlaszam", "a számlaszámot")]
    [InlineData("fad", "nem lehet egyszerre FAD és normál")]
    [InlineData("vegosszeg", "Eltérés")]
    public void Hibas_bevetelezest_a_program_nem_menti(string hiba, string uzenet)
    {
        DataSet db = AktivAdatbazis();
        // Two spaces count as a missing invoice number; the other cases get a valid one.
        BevetelezesiMunkalapAdatok adatok = KeziBevetelezes(5m, 1200m, hiba == "szamlaszam" ? "  " : "SZ-1");
        if (hiba == "fad")
        {
            HozzaadTetelt(adatok, 1, 1m, 1200m, fad: true);
        }
        if (hiba == "vegosszeg")
        {
            // 7747 is 6100 × 1.27, so these totals agree with each other but not with the lines.
            adatok.SzamlaVegosszegek = new BevetelezesSzamlaVegosszegek(6100m, 7747m);
        }

        Assert.False(Rogzit(db, adatok));

        // Ordinal, case-sensitive match against any one of the collected messages.
        Assert.Contains(uzenetek, szoveg => szoveg.Contains(uzenet, StringComparison.Ordinal));
        DataSet mentett = Betolt();
        // Only the seeded receipt remains, and stock is still 10.
        Assert.Single(Sorok(mentett, "bevetelezesek"));
        Assert.Equal(10m, Keszlet(mentett, 1));
    }

    // ---- Bevételezés Excelből ----

    /// <summary>Egylapos .xlsx munkafüzet szöveges cellákkal, ahogy egy szállító küldi.</summary>
    private static string IrMunkafuzetet(string mappa, IReadOnlyList<string[]> sorok)
    {
        // The file goes into the test's temporary folder and is deleted with it.
        string ut = Path.Combine(mappa, "szallitoi_lista.xlsx");
        using ZipArchive zip = ZipFile.Open(ut, ZipArchiveMode.Create);
        // Writes one zip entry. Disposing the writer closes the entry before the next one is
        // created, because an archive in create mode allows only one open entry at a time.
        void Ir(string nev, string tartalom)
        {
            using var iro = new StreamWriter(zip.CreateEntry(nev).Open());
            iro.Write(tartalom);
        }

        // The smallest package the reader needs: content types, the root relation to the workbook,
        // a one-sheet workbook, and its relation to sheet1.
        Ir("[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
            + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Ir("_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Ir("xl/workbook.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" "
            + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Tételek\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Ir("xl/_rels/workbook.xml.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        var lap = new System.Text.StringBuilder(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        // The r attribute is 1-based, so list index 0 becomes row 1.
        for (int r = 0; r < sorok.Count; r++)
        {
            lap.Append("<row r=\"").Append(r + 1).Append("\">");
            for (int c = 0; c < sorok[r].Length; c++)
            {
                // The column letter is 'A' plus the index, so this handles at most 26 columns.
                // Every cell is an inline string, and SecurityElement.Escape escapes XML special
                // characters in the text.
                lap.Append("<c r=\"").Append((char)('A' + c)).Append(r + 1).Append("\" t=\"inlineStr\"><is><t>")
                    .Append(SecurityElement.Escape(sorok[r][c])).Append("</t></is></c>");
            }
            lap.Append("</row>");
        }
        Ir("xl/worksheets/sheet1.xml", lap.Append("</sheetData></worksheet>").ToString());
        // The using declaration disposes the archive when the method ends, so the file is complete
        // by the time the path is used.
        return ut;
    }

    [Fact]
    public void Excelbol_bevetelezes_koti_a_termeket_atviszi_a_jarulekos_sort_es_jelzi_a_vonalkodutkozest()
    {
        DataSet db = AktivAdatbazis();
        // A header row plus three data rows: a product found by barcode, a shipping fee with no
        // barcode, and a row whose two barcodes belong to products 2 and 3.
        string fajl = IrMunkafuzetet(mappa,
        [
            ["Megnevezés", "Vonalkód", "Mennyiség", "Nettó egységár", "ÁFA"],
            ["Csavar készlet", "5990000000011", "6", "900", "27%"],
            ["Szállítási díj", "", "1", "2500", "27%"],
            ["Vegyes doboz", "5990000000028; 5990000000035", "2", "300", "27%"]
        ]);
        var adatok = new BevetelezesiMunkalapAdatok(MunkalapUzletiLogika.LetrehozBevetelezesTetelTablat())
        {
            BeszallitoId = 1,
            Szamlaszam = "SZ-XLS-1",
            AruBeerkezese = Beerkezes,
            SzamlaKelte = Beerkezes
        };
        // The constructor takes the dataset, the file path and the supplier id.
        adatok.ExcelImportAllapot = new ExcelBevetelezesImportAllapot(db, fajl, adatok.BeszallitoId);
        ExcelBevetelezesImportAllapot import = adatok.ExcelImportAllapot;

        // The mapping must complete before rows are handed over; its error text is the assertion
        // message.
        Assert.True(import.TryBefejezMappinget(out string? mappingHiba), mappingHiba);
        // All three data rows become import rows.
        Assert.Equal(3, import.Sorok.Count);
        ExcelBevetelezesSorModel termekSor = import.Sorok.Single(sor => sor.TermekNev == "Csavar készlet");
        Assert.Equal(1, termekSor.TermekId);
        ExcelBevetelezesSorModel utkozo = import.Sorok.Single(sor => sor.TermekNev == "Vegyes doboz");
        // Barcodes pointing at different products leave the row unbound with a state message
        // instead of picking one product.
        Assert.Null(utkozo.TermekId);
        Assert.Equal("A bejövő vonalkódok több különböző termékhez tartoznak.", utkozo.Allapot);

        ExcelBevetelezesSorModel szallitas = import.Sorok.Single(sor => sor.TermekNev == "Szállítási díj");
        // Moved into the shipping cost slot as net 2500 at 27 percent, and the row leaves the
        // import list.
        Assert.True(ExcelBevetelezesJarulekosAtvitel.Atvisz(adatok, szallitas, ExcelJarulekosCel.Szallitas, null!, out string atvitelHiba), atvitelHiba);
        Assert.Equal(2500m, adatok.JarulekosKoltsegek.Szallitas.NettoOsszeg);
        Assert.Equal(27m, adatok.JarulekosKoltsegek.Szallitas.AfaSzazalek);
        Assert.DoesNotContain(szallitas, import.Sorok);

        // The conflicting row is removed, so only the bound product row is handed into the item
        // table; the delegate saves any product master changes atomically.
        Assert.True(import.KiveszSort(utkozo));
        Assert.True(import.TryAtadBevetelezesbe(adatok.TetelTabla, adatok.BeszallitoId,
            () => SqliteAdatbazisService.MentExcelBevetelezesTermekTorzsModositastAtomikusan(db), out string? atadasHiba), atadasHiba);
        // Only the product row arrives: product 1, 6 units at net 900.
        DataRow tetel = Assert.Single(adatok.TetelTabla.Rows.Cast<DataRow>());
        Assert.Equal(1, Convert.ToInt32(tetel["termek_id"]));
        Assert.Equal(6m, Convert.ToDecimal(tetel["Mennyiség"]));
        Assert.Equal(900m, Convert.ToDecimal(tetel["Nettó beszerzési ár"]));
    }

    [Fact]
    public void Excel_sor_termekkotesenek_bontasa_utan_a_sor_ujraazonitaskor_sem_kotodik_vissza()
    {
        DataSet db = AktivAdatbazis();
        string fajl = IrMunkafuzetet(mappa,
        [
            ["Megnevezés", "Vonalkód", "Mennyiség", "Nettó egységár", "ÁFA"],
            ["Csavar készlet", "5990000000011", "6", "900", "27%"]
        ]);
        // Built without a worksheet; the third argument is the supplier id.
        var import = new ExcelBevetelezesImportAllapot(db, fajl, 1);
        Assert.True(import.TryBefejezMappinget(out string? mappingHiba), mappingHiba);
        ExcelBevetelezesSorModel sor = import.Sorok.Single();
        // The barcode binds the row to product 1 during mapping.
        Assert.Equal(1, sor.TermekId);

        // Unbinding succeeds once. Re-identifying afterwards keeps the row unbound, flags it as
        // unbound by hand and shows the unbound state. A second unbind returns false.
        Assert.True(import.BontTermekKapcsolatot(sor));
        import.Ujraazonosit(sor);
        Assert.Null(sor.TermekId);
        Assert.True(sor.TermekKotesKezzelBontva);
        Assert.Equal("Nincs termékhez kötve.", sor.Allapot);
        Assert.False(import.BontTermekKapcsolatot(sor));
    }

    [Fact]
    public void Jarulekos_sor_nem_viheto_at_lezart_bevetelezesbe_vagy_nyitott_oszlopegyeztetes_mellett()
    {
        DataSet db = AktivAdatbazis();
        // No barcode column; the sheet has a single shipping-fee row.
        string fajl = IrMunkafuzetet(mappa,
        [
            ["Megnevezés", "Mennyiség", "Nettó egységár", "ÁFA"],
            ["Szállítási díj", "1", "2500", "27%"]
        ]);
        var adatok = new BevetelezesiMunkalapAdatok(MunkalapUzletiLogika.LetrehozBevetelezesTetelTablat());
        adatok.ExcelImportAllapot = new ExcelBevetelezesImportAllapot(db, fajl, 1);
        // Import rows exist even before the mapping is finished.
        ExcelBevetelezesSorModel sor = adatok.ExcelImportAllapot.Sorok.Single();

        // While the column mapping is still open, moving a row is refused with this message.
        Assert.False(ExcelBevetelezesJarulekosAtvitel.Atvisz(adatok, sor, ExcelJarulekosCel.Szallitas, null!, out string nyitottHiba));
        Assert.Equal("Ez az Excel-sor jelenleg nem helyezhető át.", nyitottHiba);

        Assert.True(adatok.ExcelImportAllapot.TryBefejezMappinget(out _));
        // Once mapping is done, a closed receipt also refuses the move, and the shipping amount
        // stays unset.
        adatok.Lezart = true;
        Assert.False(ExcelBevetelezesJarulekosAtvitel.Atvisz(adatok, adatok.ExcelImportAllapot.Sorok.Single(), ExcelJarulekosCel.Szallitas, null!, out _));
        Assert.Null(adatok.JarulekosKoltsegek.Szallitas.NettoOsszeg);
    }

    // ---- Készletkorrekció és leltárkampány ----

    private KeszletkorrekcioMentesCallbackok KorrekcioCallbackok(DataSet db) => new()
    {
        UzenetMegjelenitese = (uzenet, _, _) => uzenetek.Add(uzenet),
        RollbackUtanFrissites = () => { },
        SikeresMentesUtanFrissites = () => { },
        IgenNemFigyelmeztetesAlapertelmezettNem = (_, _) => true,
        AutomatikusNullazasVisszavonasRollbackUtanFrissites = () => { },
        AutomatikusNullazasVisszavonasSikeresMentesUtanFrissites = () => { },
        AdatbazisMentese = () => SqliteAdatbazisService.MentKeszletkorrekciotAtomikusan(db)
    };

    /// <summary>
    /// A one-row counted-stock table with product id, name and counted quantity.
    /// </summary>
    private static DataTable SzamoltKeszlet(int termekId, decimal szamolt)
    {
        var tabla = new DataTable();
        tabla.Columns.Add("termek_id", typeof(int));
        tabla.Columns.Add("Termék", typeof(string));
        tabla.Columns.Add("Számolt készlet", typeof(decimal));
        tabla.Rows.Add(termekId, "Termék " + termekId, szamolt);
        return tabla;
    }

    [Fact]
    public void Keszletkorrekcio_rogzitese_a_szamolt_mennyisegre_allitja_a_keszletet()
    {
        DataSet db = AktivAdatbazis();

        // Counting 7 against a recorded 10 sets the stock to 7.
        Assert.True(new KeszletKorrekcioKezelo().RogzitKeszletkorrekciot(db, SzamoltKeszlet(1, 7m), "Év végi számolás", KorrekcioCallbackok(db)),
            string.Join(Environment.NewLine, uzenetek));

        DataSet mentett = Betolt();
        Assert.Equal(7m, Keszlet(mentett, 1));
        DataRow korrekcio = Assert.Single(Sorok(mentett, "keszletkorrekciok"));
        // The correction gets a KK-prefixed number, and its item keeps both the recorded 10 and
        // the counted 7.
        Assert.StartsWith("KK", Convert.ToString(korrekcio["bizonylatszam"]));
        DataRow tetel = Assert.Single(Sorok(mentett, "keszletkorrekcio_tetelek"));
        Assert.Equal(10m, Convert.ToDecimal(tetel["nyilvantartott_mennyiseg"]));
        Assert.Equal(7m, Convert.ToDecimal(tetel["szamolt_mennyiseg"]));
        // The matching movement is 7 − 10 = −3.
        Assert.Contains(Sorok(mentett, "tranzakciok"), sor =>
            Convert.ToString(sor["kapcsolt_tipus"]) == "keszletkorrekcio" && Convert.ToDecimal(sor["keszletvaltozas"]) == -3m);
    }

    /// <summary>
    /// Id 0 must report the missing product id. Id 99 is not in the seed; its empty expected text
    /// matches any message, so that case only requires that some message was shown.
    /// </summary>
    [Theory]
    [InlineData(0, "hiányzik a termékazonosító")]
    [InlineData(99, "")]
    public void Hibas_keszletkorrekcio_nem_valtoztat_keszletet(int termekId, string uzenet)
    {
        DataSet db = AktivAdatbazis();

        // The reason text is left empty here.
        Assert.False(new KeszletKorrekcioKezelo().RogzitKeszletkorrekciot(db, SzamoltKeszlet(termekId, 7m), "", KorrekcioCallbackok(db)));

        Assert.NotEmpty(uzenetek);
        Assert.Contains(uzenetek, szoveg => szoveg.Contains(uzenet, StringComparison.Ordinal));
        DataSet mentett = Betolt();
        // No correction is stored, and stock stays at 10.
        Assert.Empty(Sorok(mentett, "keszletkorrekciok"));
        Assert.Equal(10m, Keszlet(mentett, 1));
    }

    /// <summary>
    /// The one-argument callback always answers true, and the campaign start is saved through its
    /// own atomic save.
    /// </summary>
    private static LeltarkampanyInditasEredmeny Indit(DataSet db) =>
        new KeszletKorrekcioKezelo().InditLeltarkampanyt(db, _ => true, () => SqliteAdatbazisService.MentLeltarkampanytAtomikusan(db));

    [Fact]
    public void Leltarkampany_lezarasa_a_nem_szamolt_termekeket_nullazza()
    {
        DataSet db = AktivAdatbazis();
        var kezelo = new KeszletKorrekcioKezelo();

        LeltarkampanyInditasEredmeny inditas = Indit(db);
        Assert.True(inditas.Sikeres, inditas.Uzenet);
        // Starting the campaign marks product 1 as to be counted; recording its count clears the
        // mark.
        Assert.True(KeszletKorrekcioKezelo.TermekLeltarozando(Termek(db, 1)));
        Assert.True(kezelo.RogzitKeszletkorrekciot(db, SzamoltKeszlet(1, 9m), "Kampány", KorrekcioCallbackok(db)));
        Assert.False(KeszletKorrekcioKezelo.TermekLeltarozando(Termek(db, 1)));
        int? maradek = null;
        // The callback records the number it receives and confirms. Products 2 and 3 were never
        // counted, so it receives 2.
        LeltarkampanyLezarasEredmeny lezaras = kezelo.LezarLeltarkampanyt(db, szam => { maradek = szam; return true; }, KorrekcioCallbackok(db));

        Assert.True(lezaras.Sikeres, lezaras.Uzenet + string.Join(Environment.NewLine, uzenetek));
        Assert.Equal(2, maradek);
        DataSet mentett = Betolt();
        // The counted product keeps 9. Uncounted product 2 drops from 4 to 0 through an automatic
        // zeroing correction, and no campaign remains active.
        Assert.Equal(9m, Keszlet(mentett, 1));
        Assert.Equal(0m, Keszlet(mentett, 2));
        Assert.Null(kezelo.AktivLeltarkampanySor(mentett));
        Assert.Contains(Sorok(mentett, "keszletkorrekciok"), sor => Convert.ToBoolean(sor["automatikus_nullazas"]));
    }

    [Fact]
    public void Leltarkampany_megszakitasa_megtartja_a_keszletet_es_torli_a_jeloleseket()
    {
        DataSet db = AktivAdatbazis();
        var kezelo = new KeszletKorrekcioKezelo();
        Assert.True(Indit(db).Sikeres);

        // The confirmation callback answers yes.
        LeltarkampanyMegszakitasEredmeny megszakitas = kezelo.MegszakitLeltarkampanyt(db, () => true, KorrekcioCallbackok(db));

        Assert.True(megszakitas.Sikeres, megszakitas.Uzenet);
        DataSet mentett = Betolt();
        Assert.Null(kezelo.AktivLeltarkampanySor(mentett));
        // Stock is untouched, and product 2 is no longer marked for counting.
        Assert.Equal(10m, Keszlet(mentett, 1));
        Assert.Equal(4m, Keszlet(mentett, 2));
        Assert.False(KeszletKorrekcioKezelo.TermekLeltarozando(Termek(mentett, 2)));
    }

    [Fact]
    public void Masodik_leltarkampany_nem_indul_amig_az_elso_tart()
    {
        DataSet db = AktivAdatbazis();
        Assert.True(Indit(db).Sikeres);

        // A second start while the first is active fails with an information-type message rather
        // than an error, and only one campaign row is stored.
        LeltarkampanyInditasEredmeny masodik = Indit(db);

        Assert.False(masodik.Sikeres);
        Assert.Equal(LeltarkampanyInditasUzenetTipus.Informacio, masodik.UzenetTipus);
        Assert.Single(Sorok(Betolt(), "leltarkampanyok"));
    }

    // ---- Bizonylatkeresés és bizonylatkorrekció ----

    private static readonly SzamlakibocsatoBeallitasok Kibocsato = new()
    {
        Nev = "Teszt Bolt Kft.",
        Iranyitoszam = "1111",
        Varos = "Budapest",
        Cim = "Fő utca 1.",
        Adoszam = "12345678-2-41"
    };

    /// <summary>Számla a vevőnek az 1-es termékről, a munkalap lezárásával.</summary>
    private static BizonylatListaElem Szamla(DataSet db, decimal mennyiseg)
    {
        EladasiMunkalapAdatok adatok = MunkalapUzletiLogika.LetrehozUjEladasiMunkalapAdatokat();
        adatok.PartnerId = 1;
        MunkalapSorHozzaadasEredmeny sor = MunkalapUzletiLogika.HozzaadTermeketMunkalaphoz(adatok, Termek(db, 1));
        Assert.True(sor.Sikeres, sor.HibaUzenet);
        // The sales worksheet's quantity column is the lowercase "mennyiség", unlike "Mennyiség"
        // in the receipt item table.
        sor.UjSor!["mennyiség"] = mennyiseg;
        // Closed as an invoice paid in cash (keszpenz) and saved atomically; the list argument
        // holds just this worksheet.
        var lezaras = BizonylatTranzakcioMentesKezelo.LezarKozvetlenBizonylatot(adatok, [adatok], db, "Számla", "keszpenz",
            () => SqliteAdatbazisService.MentKozvetlenSzamlatAtomikusan(db), "NORMAL", Kibocsato);
        Assert.Equal(BizonylatTranzakcioMentesKezelo.KozvetlenBizonylatLezarasiAllapot.Sikeres, lezaras.Allapot);
        // The result is looked up in the document list by type key and new id, so later steps work
        // with the same element the list shows.
        return BizonylatMegjelenitoKezelo.KeszitBizonylatListat(db).Single(elem => elem.TipusKulcs == "szamla" && elem.Azonosito == lezaras.BizonylatId);
    }

    [Fact]
    public void Bizonylatkereses_megtalalja_a_bizonylatot_szam_partner_es_termek_szerint()
    {
        DataSet db = AktivAdatbazis();
        // A receipt for 2 units under supplier invoice number NK-77, then an invoice for 1 unit to
        // the customer.
        BevetelezesiMunkalapAdatok bevetelezes = KeziBevetelezes(2m, 1000m, "NK-77");
        Assert.True(Rogzit(db, bevetelezes));
        BizonylatListaElem szamla = Szamla(db, 1m);

        BizonylatKeresesiEredmeny szamSzerint = BizonylatKeresesKezelo.Keres(db, szamla.Bizonylatszam, BizonylatKeresesiMod.Bizonylatszam);
        // Number mode also finds receipts by the supplier's invoice number.
        BizonylatKeresesiEredmeny szallitoiSzamSzerint = BizonylatKeresesKezelo.Keres(db, "NK-77", BizonylatKeresesiMod.Bizonylatszam);
        // Lowercase "nagyker" still finds the supplier's receipt, and the customer's invoice does
        // not match.
        BizonylatKeresesiEredmeny partnerSzerint = BizonylatKeresesKezelo.Keres(db, "nagyker", BizonylatKeresesiMod.Partner);
        BizonylatKeresesiEredmeny termekSzerint = BizonylatKeresesKezelo.Keres(db, "Termék 1", BizonylatKeresesiMod.Termek);

        Assert.Equal(szamla.Azonosito, Assert.Single(szamSzerint.Eladasok).Bizonylat!.Azonosito);
        Assert.Equal(bevetelezes.BevetelezesId, Assert.Single(szallitoiSzamSzerint.Bevetelezesek).Bevetelezes!.BevetelezesId);
        Assert.Empty(partnerSzerint.Eladasok);
        Assert.Equal(bevetelezes.BevetelezesId, Assert.Single(partnerSzerint.Bevetelezesek).Bevetelezes!.BevetelezesId);
        Assert.Single(termekSzerint.Eladasok);
        // Contains rather than Single on the receipt side, so other receipts for product 1 may
        // also be returned.
        Assert.Contains(termekSzerint.Bevetelezesek, talalat => talalat.Bevetelezes!.BevetelezesId == bevetelezes.BevetelezesId);
    }

    [Fact]
    public void Szamla_modositasa_uj_korrekcios_szamlat_rogzit_pillanatkeppel_es_visszaveszi_a_keszletet()
    {
        DataSet db = AktivAdatbazis();
        // Selling 3 leaves 7 in stock.
        BizonylatListaElem szamla = Szamla(db, 3m);
        // The invoice's current state has exactly one item: the 3 units sold.
        BizonylatKorrekcioTetel eredetiTetel = Assert.Single(BizonylatKorrekcioKezelo.KeszitAktualisAllapotot(db, szamla).Tetelek);
        var tetelek = new List<BizonylatKorrekcioTetel>();
        // The quantity goes from 3 to 1, so 2 units come back.
        BizonylatKorrekcioKezelo.HozzaadMennyisegValtozast(tetelek, eredetiTetel,
            BizonylatKorrekcioKezelo.SzamitMennyisegValtozast(eredetiTetel.Mennyiseg, 1m));

        // A modifying correction with a reason and cash payment; the save is called with the flag
        // false.
        BizonylatKorrekcioMentesEredmeny eredmeny = BizonylatKorrekcioKezelo.MentKorrekciot(db, szamla, "modositas", tetelek,
            "Két darab visszahozva", "keszpenz", () => SqliteAdatbazisService.MentBizonylatKorrekciotAtomikusan(db, false));

        Assert.True(eredmeny.Sikeres, eredmeny.Uzenet);
        DataSet mentett = Betolt();
        // The correction is a new invoice row pointing to the original. It is number 1 in its
        // correction sequence, has its own document number and the copied customer name, records a
        // snapshot time, and has a negative gross total.
        DataRow korrekcio = mentett.Tables["szamlak"]!.Rows.Find(eredmeny.UjBizonylatId)!;
        Assert.Equal("modositas", Convert.ToString(korrekcio["korrekcio_tipus"]));
        Assert.Equal(szamla.Azonosito, Convert.ToInt32(korrekcio["eredeti_bizonylat_id"]));
        Assert.Equal(1, Convert.ToInt32(korrekcio["korrekcio_sorszam"]));
        Assert.Equal(eredmeny.UjBizonylatszam, Convert.ToString(korrekcio["bizonylatszam"]));
        Assert.NotEqual(szamla.Bizonylatszam, eredmeny.UjBizonylatszam);
        Assert.Equal("Vevő Kft.", Convert.ToString(korrekcio["vevo_nev"]));
        Assert.False(korrekcio.IsNull("pillanatkep_rogzitve"));
        Assert.True(Convert.ToDecimal(korrekcio["brutto_vegosszeg"]) < 0m);
        // Stock is 7 + 2 = 9.
        Assert.Equal(9m, Keszlet(mentett, 1));
    }

    [Fact]
    public void Szamla_sztornoja_a_teljes_mennyiseget_visszaveszi_es_masodik_sztorno_nem_indul()
    {
        DataSet db = AktivAdatbazis();
        BizonylatListaElem szamla = Szamla(db, 3m);

        // Null items mean the whole invoice is cancelled.
        BizonylatKorrekcioMentesEredmeny storno = BizonylatKorrekcioKezelo.MentKorrekciot(db, szamla, "ervenytelenites", null,
            "Hibás vevő", null, () => SqliteAdatbazisService.MentBizonylatKorrekciotAtomikusan(db, false));

        Assert.True(storno.Sikeres, storno.Uzenet);
        DataSet mentett = Betolt();
        DataRow sor = mentett.Tables["szamlak"]!.Rows.Find(storno.UjBizonylatId)!;
        Assert.Equal("ervenytelenites", Convert.ToString(sor["korrekcio_tipus"]));
        // The cancelled gross equals the original gross negated, and all 3 units return, bringing
        // stock back to 10.
        Assert.Equal(-Convert.ToDecimal(mentett.Tables["szamlak"]!.Rows.Find(szamla.Azonosito)!["brutto_vegosszeg"]),
            Convert.ToDecimal(sor["brutto_vegosszeg"]));
        Assert.Equal(10m, Keszlet(mentett, 1));

        // Retried on the reloaded data: an invoice that is already cancelled cannot be cancelled
        // again.
        BizonylatKorrekcioMentesEredmeny masodik = BizonylatKorrekcioKezelo.MentKorrekciot(mentett, szamla, "ervenytelenites", null,
            "Még egyszer", null, () => SqliteAdatbazisService.MentBizonylatKorrekciotAtomikusan(mentett, false));
        Assert.False(masodik.Sikeres);
        Assert.Contains("már érvénytelenített", masodik.Uzenet);
    }
}
