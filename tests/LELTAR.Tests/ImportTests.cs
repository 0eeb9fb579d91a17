/*
 * Each test writes its sources into the temp folder and saves them into the service's current
 * package with saved column profiles. It then builds a SQLite database through Epit and reloads it
 * with SqliteDataSetTarolo to check the tables. Sources come in three shapes: a NaturaSoft full
 * export holding one JSON array per table (AlapTablak, IrZip), semicolon-separated text files read
 * through profiles (Profil, Betolt), or a minimal xlsx workbook (IrXlsx). Profiles must be saved
 * before Betolt runs, because it looks them up by import type.
 */
using System.Data;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using LELTAR.Import;
using LELTAR.Import.Models;
using LELTAR.Shared;

namespace LELTAR.Tests;

/// <summary>
/// Az import útja úgy, ahogy az ImportLobbyWindow hívja: ImportApplicationService (csomagtár, profiltár,
/// adatbázis-építés) egy ideiglenes mappában, a forrásokat a teszt írja.
/// </summary>
public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives every test instance a unique folder; Dispose deletes it
    /// recursively, with everything the service wrote.
    /// </summary>
    private readonly string _mappa = Directory.CreateTempSubdirectory("leltar-import-").FullName;
    private readonly ImportApplicationService _service;

    public ImportTests()
    {
        // Packages and profiles go under adat and built databases under adatbazis; the
        // duplicate-barcode test checks that no .db file is left in the latter.
        _service = new ImportApplicationService(new ImportPackageStore(
            Path.Combine(_mappa, "adat"),
            Path.Combine(_mappa, "adatbazis")));
    }

    public void Dispose() => Directory.Delete(_mappa, true);

    [Fact]
    public void NaturaSoft_zip_adatbazissa_epul_termekekkel_partnerekkel_es_mozgasokkal()
    {
        string zip = IrZip(AlapTablak());

        _service.SaveNaturaSoftFullExport(zip);
        ImportDatabaseBuildResult eredmeny = Epit();

        Assert.True(eredmeny.Success, eredmeny.ErrorMessage);
        Assert.Equal(AdatbazisSemaVerziok.Aktualis, SqliteDataSetTarolo.OlvasSemaVerziot(eredmeny.DatabasePath!));
        DataSet db = SqliteDataSetTarolo.Betolt(eredmeny.DatabasePath!);
        DataRow kalapacs = Termek(db, "Kalapács");
        Assert.Equal(3m, kalapacs.Field<decimal>("mennyi"));
        // The net value 600 is the receipt line's EGYSEGARNETTO, not the product's NETTOAR of
        // 1000.
        Assert.Equal(600m, kalapacs.Field<decimal>("netto"));
        Assert.Equal(3m, Termek(db, "Fogó").Field<decimal>("mennyi"));
        // Barcodes are linked to products through sorsz, which must equal the product's azonosito.
        Assert.Contains(db.Tables["vonalkod"]!.Rows.Cast<DataRow>(),
            sor => sor.Field<string>("kod") == "5990001" && Convert.ToInt32(sor["sorsz"]) == kalapacs.Field<int>("azonosito"));
        Assert.Equal(new[] { "Kiss Péter", "Szerszám Kft" },
            db.Tables["partnerek"]!.Rows.Cast<DataRow>().Select(sor => sor.Field<string>("nev")).OrderBy(nev => nev));
        // Only Szerszám Kft, the partner on the receipt, becomes a supplier. Kiss Péter appears
        // only on the invoice.
        Assert.Equal("Szerszám Kft", Assert.Single(db.Tables["beszallitok"]!.Rows.Cast<DataRow>()).Field<string>("beszallito_nev"));
        // The two '+' lines become receipt transactions and the 'S' line becomes an invoice
        // transaction.
        Assert.Equal(new[] { "bevetelezes", "bevetelezes", "szamla" },
            db.Tables["tranzakciok"]!.Rows.Cast<DataRow>().Select(sor => sor.Field<string>("kapcsolt_tipus")).OrderBy(t => t));
        Assert.Single(db.Tables["bevetelezesek"]!.Rows);
        DataRow szamla = Assert.Single(db.Tables["szamlak"]!.Rows.Cast<DataRow>());
        Assert.Equal("S-1", szamla.Field<string>("bizonylatszam"));
        DataRow szamlaTetel = Assert.Single(BizonylatPillanatkepIro.BefagyasztottTetelek(db, "szamla", szamla.Field<int>("szamla_id")));
        // The frozen invoice line keeps quantity 2 and a gross total of 2 × 1270 = 2540.
        Assert.Equal((2m, 2540m), (szamlaTetel.Field<decimal>("mennyiseg"), szamlaTetel.Field<decimal>("brutto_sorosszeg")));
        Assert.Equal(1, eredmeny.BuildResult!.ImportedReceiptCount);
        Assert.Equal(1, eredmeny.BuildResult.ImportedInvoiceCount);
    }

    [Fact]
    public void Harom_szovegfajl_az_elmentett_profillal_toltodik_be_es_a_hianyzo_keszlet_nyitokeszlet_lesz()
    {
        // Amounts use a space as thousands separator and a comma for decimals. The stock of 10
        // exceeds the 4 received in the movement file.
        string termekek = Ir("01_termektorzs.txt",
            "Termék megnevezése;Vonalkód;Cikkszám;Bruttó ár;ÁFA;Készlet;Beszerzési ár;ME\n" +
            "Csavarhúzó;5990010;CS-1;1 270,00;27;10;500;db\n");
        string partnerek = Ir("02_partnertorzs.txt", "Partner;Adószám;Város\nSzerszám Kft;12345678-2-42;Győr\n");
        string mozgasok = Ir("03_keszletmozgasok.txt",
            "Dátum;Típus;Szám;Partner;Termék;Cikkszám;Mennyiség;Készletváltozás;Nettó egységár\n" +
            "2024.03.01.;Bevételezés;B-7;Szerszám Kft;Csavarhúzó;CS-1;4;4;450\n");
        Profil(ImportContentType.Termek, ("Megnevezés", "Termék megnevezése"), ("Vonalkód (Termékkód)", "Vonalkód"),
            ("Cikkszám", "Cikkszám"), ("Eladási ár BRUTTO", "Bruttó ár"), ("ÁFA", "ÁFA"), ("Készlet", "Készlet"),
            ("Beszerzési ár NETTO", "Beszerzési ár"), ("Mennyiségi egység", "ME"));
        Profil(ImportContentType.Partner, ("Név", "Partner"), ("Adószám", "Adószám"), ("Város", "Város"));
        Profil(ImportContentType.Keszletmozgas, ("Dátum", "Dátum"), ("Bizonylat típusa", "Típus"), ("Bizonylatszám", "Szám"),
            ("Partner neve", "Partner"), ("Termék neve", "Termék"), ("Cikkszám", "Cikkszám"), ("Mennyiség", "Mennyiség"),
            ("Készletváltozás", "Készletváltozás"), ("Nettó egységár", "Nettó egységár"));

        _service.StartNewImportPackage();
        int[] sorok =
        [
            Betolt(termekek, ImportContentType.Termek),
            Betolt(partnerek, ImportContentType.Partner),
            Betolt(mozgasok, ImportContentType.Keszletmozgas)
        ];
        ImportDatabaseBuildResult eredmeny = Epit();

        // Each file has one data row; the header row is not counted.
        Assert.Equal(new[] { 1, 1, 1 }, sorok);
        Assert.True(eredmeny.Success, eredmeny.ErrorMessage);
        DataSet db = SqliteDataSetTarolo.Betolt(eredmeny.DatabasePath!);
        DataRow csavarhuzo = Termek(db, "Csavarhúzó");
        Assert.Equal(10m, csavarhuzo.Field<decimal>("mennyi"));
        // "1 270,00" is read as 1270.
        Assert.Equal(1270m, csavarhuzo.Field<decimal>("ar"));
        // 450 comes from the movement's net unit price, not the 500 in the product file.
        Assert.Equal(450m, csavarhuzo.Field<decimal>("netto"));
        // The missing 10 − 4 = 6 becomes an opening-stock transaction next to the +4 receipt.
        Assert.Equal(new[] { 4m, 6m }, db.Tables["tranzakciok"]!.Rows.Cast<DataRow>()
            .Select(sor => sor.Field<decimal>("keszletvaltozas")).OrderBy(v => v));
        Assert.Equal(1, eredmeny.BuildResult!.OpeningStockTransactionCount);
        // The opening receipt is dated 2024-02-29, the day before the only movement's 2024.03.01
        // (2024 is a leap year).
        Assert.Equal(new[] { new DateTime(2024, 2, 29), new DateTime(2024, 3, 1) }, db.Tables["bevetelezesek"]!.Rows.Cast<DataRow>()
            .Select(sor => sor.Field<DateTime>("aru_beerkezese")).OrderBy(d => d));
        Assert.Equal("Győr", Assert.Single(db.Tables["partnerek"]!.Rows.Cast<DataRow>()).Field<string>("varos"));
    }

    [Fact]
    public void Csak_nettos_bevetelezes_brutto_vegosszeget_kap_es_a_korrekcio_az_azonos_ideju_mozgas_utan_jon()
    {
        // Stock 3 against a single +4 movement; the movement file has no VAT or partner column.
        string termekek = Ir("01_termektorzs.txt",
            "Termék megnevezése;Bruttó ár;ÁFA;Készlet;Beszerzési ár\nCsavarhúzó;1 270,00;27;3;450\n");
        string partnerek = Ir("02_partnertorzs.txt", "Partner\nSzerszám Kft\n");
        string mozgasok = Ir("03_keszletmozgasok.txt",
            "Dátum;Típus;Szám;Termék;Mennyiség;Nettó egységár\n2024.03.01.;Bevételezés;B-7;Csavarhúzó;4;450\n");
        Profil(ImportContentType.Termek, ("Megnevezés", "Termék megnevezése"), ("Eladási ár BRUTTO", "Bruttó ár"), ("ÁFA", "ÁFA"),
            ("Készlet", "Készlet"), ("Beszerzési ár NETTO", "Beszerzési ár"));
        Profil(ImportContentType.Partner, ("Név", "Partner"));
        Profil(ImportContentType.Keszletmozgas, ("Dátum", "Dátum"), ("Bizonylat típusa", "Típus"), ("Bizonylatszám", "Szám"),
            ("Termék neve", "Termék"), ("Mennyiség", "Mennyiség"), ("Nettó egységár", "Nettó egységár"));
        _service.StartNewImportPackage();
        Betolt(termekek, ImportContentType.Termek);
        Betolt(partnerek, ImportContentType.Partner);
        Betolt(mozgasok, ImportContentType.Keszletmozgas);

        ImportDatabaseBuildResult eredmeny = Epit();

        Assert.True(eredmeny.Success, eredmeny.ErrorMessage);
        DataSet db = SqliteDataSetTarolo.Betolt(eredmeny.DatabasePath!);
        DataRow bevetelezes = Assert.Single(db.Tables["bevetelezesek"]!.Rows.Cast<DataRow>());
        // Net 4 × 450 = 1800, VAT 27% of 1800 = 486, gross 2286. The 27 comes from the product
        // file, since the movement lacks a VAT rate.
        Assert.Equal((1800m, 486m, 2286m), (bevetelezes.Field<decimal>("netto_vegosszeg"),
            bevetelezes.Field<decimal>("afa_vegosszeg"), bevetelezes.Field<decimal>("brutto_vegosszeg")));
        DataRow korrekcio = Assert.Single(db.Tables["keszletkorrekcio_tetelek"]!.Rows.Cast<DataRow>());
        // A recorded 4 shows the correction to 3 is placed after the +4 movement of the same date;
        // before it, the recorded quantity would have been 0.
        Assert.Equal((4m, 3m), (Convert.ToDecimal(korrekcio["nyilvantartott_mennyiseg"]), Convert.ToDecimal(korrekcio["szamolt_mennyiseg"])));
    }

    [Fact]
    public void Munkafuzet_az_ExcelImportReaderen_at_toltodik_be()
    {
        string xlsx = Path.Combine(_mappa, "termekek.xlsx");
        // The header row and two data rows; numeric texts become value cells and the rest inline
        // strings.
        IrXlsx(xlsx, ["Név", "Ár", "Készlet"], ["Fogó", "1270", "3"], ["Kalapács", "2540", "5"]);
        Profil(ImportContentType.Termek, ("Megnevezés", "Név"), ("Eladási ár BRUTTO", "Ár"), ("Készlet", "Készlet"));

        int sorok = Betolt(xlsx, ImportContentType.Termek);

        Assert.Equal(2, sorok);
        // The loaded table's columns are named after the target fields of the profile.
        DataTable termekek = _service.LoadCurrentState()!.ProductTable!;
        Assert.Equal(new[] { "Fogó|1270|3", "Kalapács|2540|5" }, termekek.Rows.Cast<DataRow>()
            .Select(sor => sor["Megnevezés"] + "|" + sor["Eladási ár BRUTTO"] + "|" + sor["Készlet"]));
    }

    [Fact]
    public void Hianyzo_tablaju_csomagot_az_uzenetevel_utasit_el()
    {
        var tablak = AlapTablak();
        tablak.Remove("tabla_SZAMLA.json");
        string zip = IrZip(tablak);

        var hiba = Assert.Throws<InvalidDataException>(() => _service.SaveNaturaSoftFullExport(zip));

        Assert.Equal("A teljes NaturaSoft-kivonatból hiányzik: tabla_SZAMLA.json", hiba.Message);
        // A rejected archive leaves no current package behind.
        Assert.Null(_service.LoadCurrentState());
    }

    [Fact]
    public void Ismetlodo_vonalkod_megallitja_az_epitest_es_megnevezi_a_kodot()
    {
        var tablak = AlapTablak();
        // Both products share one barcode, which must stop the build.
        tablak["tabla_TERMEK.json"] = new object[]
        {
            TermekJson(10, "Kalapács", "5990001"),
            TermekJson(11, "Fogó", "5990001")
        };
        _service.SaveNaturaSoftFullExport(IrZip(tablak));

        ImportDatabaseBuildResult eredmeny = Epit();

        Assert.False(eredmeny.Success);
        Assert.Contains("vonalkódütközés", eredmeny.ErrorMessage);
        Assert.Contains("5990001", eredmeny.ErrorMessage);
        // The failed build leaves no database file in adatbazis.
        Assert.Empty(Directory.GetFiles(Path.Combine(_mappa, "adatbazis"), "*.db"));
    }

    [Fact]
    public void Beszallitonak_nem_jelolt_ketiranyu_partner_nem_lesz_beszallito()
    {
        var tablak = AlapTablak();
        // The invoice now goes to Szerszám Kft, who also delivered the receipt, so that partner
        // has movements in both directions.
        tablak["tabla_SZAMLA.json"] = new object[]
        {
            new { ID = 1, SZAMLASZAM = "S-1", UGYFELID = 1, UGYFELNEV = "Szerszám Kft", TIPUSINFO = "E" }
        };
        _service.SaveNaturaSoftFullExport(IrZip(tablak));
        List<ImportAdatbazisEpito.PartnerMovementDirectionStats>? kerdezett = null;

        ImportDatabaseBuildResult eredmeny = _service.BuildCurrentDatabase(tabla =>
        {
            kerdezett = ImportAdatbazisEpito.GetTwoWaySupplierCandidatePartners(tabla);
            // The callback receives the candidates and answers false for each, so none becomes a
            // supplier.
            return kerdezett.ToDictionary(p => p.PartnerName, _ => false, StringComparer.OrdinalIgnoreCase);
        });

        Assert.True(eredmeny.Success, eredmeny.ErrorMessage);
        var partner = Assert.Single(kerdezett!);
        // Two positive lines (the receipt's two items) and one negative line (the 2 invoiced) give
        // counts of 2 and 1.
        Assert.Equal(("Szerszám Kft", 2, 1), (partner.PartnerName, partner.PositiveCount, partner.NegativeCount));
        DataSet db = SqliteDataSetTarolo.Betolt(eredmeny.DatabasePath!);
        Assert.Empty(db.Tables["beszallitok"]!.Rows);
        // With no supplier chosen, the receipt keeps a null supplier.
        Assert.True(Assert.Single(db.Tables["bevetelezesek"]!.Rows.Cast<DataRow>()).IsNull("beszallito_id"));
    }

    [Fact]
    public void Elmentett_oszlopprofil_visszaolvashato()
    {
        var profil = new ImportSourceProfile
        {
            ImportType = ImportContentType.Keszletmozgas,
            SourceFilePath = Path.Combine(_mappa, "03_keszletmozgasok.txt"),
            Delimiter = ";",
            HasHeader = false
        };
        // With HasHeader false, the source columns are named "Oszlop N".
        profil.SourceHeadersByTargetField["Dátum"] = "Oszlop 1";
        profil.SourceHeadersByTargetField["Termék neve"] = "Oszlop 4";

        _service.SaveImportProfile(profil);
        ImportSourceProfile? vissza = _service.LoadImportProfile(ImportContentType.Keszletmozgas);

        Assert.NotNull(vissza);
        Assert.Equal((profil.SourceFilePath, ";", false), (vissza!.SourceFilePath, vissza.Delimiter, vissza.HasHeader));
        Assert.Equal(profil.SourceHeadersByTargetField.OrderBy(p => p.Key), vissza.SourceHeadersByTargetField.OrderBy(p => p.Key));
        // A type with no saved profile loads as null.
        Assert.Null(_service.LoadImportProfile(ImportContentType.Partner));
    }

    private ImportDatabaseBuildResult Epit()
    {
        // Ahogy a lobbi: kategória- és problémás-tétel-döntések, majd építés.
        _service.SaveServiceCategoryDecisions(Array.Empty<string>());
        _service.SaveProductProblemDecisions(new Dictionary<int, ImportProblemasTetelDontes>());
        // The callback returns an empty, case-insensitive answer; no test using Epit has a partner
        // on both receipts and invoices.
        return _service.BuildCurrentDatabase(_ => new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads the profile saved for the type, so Profil must come first; returns the number of data
    /// rows loaded.
    /// </summary>
    private int Betolt(string fajl, ImportContentType tipus)
        => ImportForrasTablaKeszito.BetoltProfillal(_service, fajl, tipus, _service.LoadImportProfile(tipus));

    private void Profil(ImportContentType tipus, params (string Cel, string Forras)[] hozzarendeles)
    {
        // Maps each target field on the left to a source header on the right.
        var profil = new ImportSourceProfile { ImportType = tipus, HasHeader = true };
        foreach (var (cel, forras) in hozzarendeles)
        {
            profil.SourceHeadersByTargetField[cel] = forras;
        }

        _service.SaveImportProfile(profil);
    }

    private static DataRow Termek(DataSet db, string nev)
        => db.Tables["leltar"]!.Rows.Cast<DataRow>().Single(sor => sor.Field<string>("nev") == nev);

    private string Ir(string nev, string tartalom)
    {
        string ut = Path.Combine(_mappa, nev);
        // Written without a byte-order mark.
        File.WriteAllText(ut, tartalom, new UTF8Encoding(false));
        return ut;
    }

    /// <summary>
    /// AFAKOD and CSOPORT1 point at row 1 of the VAT-rate and group tables in AlapTablak.
    /// </summary>
    private static object TermekJson(int id, string nev, string kod) => new
    {
        ID = id, MEGNEVEZES = nev, TERMEKKOD = kod, CIKKSZAM = "C-" + id, MEE = "db",
        NETTOAR = 1000m, BRUTTOAR = 1270m, AFAKOD = 1, CSOPORT1 = 1, KESZLETKEZELES = "T"
    };

    /// <summary>
    /// A fresh minimal full export on each call, so tests can remove or replace tables. Every table
    /// the import requires is present, some of them empty.
    /// </summary>
    private static Dictionary<string, object[]> AlapTablak() => new()
    {
        ["tabla_AFAKULCS.json"] = [new { ID = 1, ROVIDNEV = "27%", HOSSZUNEV = "27%-os kulcs", KULCS = 27m }],
        ["tabla_CSOPORTOK.json"] = [new { ID = 1, TIPUS = "T1", MEGNEVEZES = "Szerszám" }],
        ["tabla_TERMEK.json"] = [TermekJson(10, "Kalapács", "5990001"), TermekJson(11, "Fogó", "5990002")],
        ["tabla_TERMEK_AZONOSITOK.json"] = [],
        ["tabla_UGYFEL.json"] =
        [
            new { ID = 1, SZLANEV = "Szerszám Kft", ADOSZAM = "12345678-2-42", SZLAVAROS = "Győr" },
            new { ID = 2, SZLANEV = "Kiss Péter", ADOSZAM = "-", SZLAVAROS = "Pápa" }
        ],
        ["tabla_BEVETBIZONYLAT.json"] = [new { ID = 1, UGYFELID = 1, UGYFELNEV = "Szerszám Kft", HIVATKOZASISZAM = "B-1" }],
        ["tabla_SZALLITOLEVEL.json"] = [],
        ["tabla_SZAMLA.json"] = [new { ID = 1, SZAMLASZAM = "S-1", UGYFELID = 2, UGYFELNEV = "Kiss Péter", TIPUSINFO = "E" }],
        ["tabla_BIZTETEL.json"] =
        [
            new { ID = 1, FEJTIPUS = "+", FEJID = 1, TERMEKID = 10, MENNYISEG = 5m, KESZLETVALTOZAS = 5m, EGYSEGARNETTO = 600m, EGYSEGARBRUTTO = 762m, AFAKOD = 1, DATUM = new DateTime(2024, 3, 1) },
            new { ID = 2, FEJTIPUS = "+", FEJID = 1, TERMEKID = 11, MENNYISEG = 3m, KESZLETVALTOZAS = 3m, EGYSEGARNETTO = 400m, EGYSEGARBRUTTO = 508m, AFAKOD = 1, DATUM = new DateTime(2024, 3, 1) },
            new { ID = 3, FEJTIPUS = "S", FEJID = 1, TERMEKID = 10, MENNYISEG = 2m, KESZLETVALTOZAS = -2m, EGYSEGARNETTO = 1000m, EGYSEGARBRUTTO = 1270m, AFAKOD = 1, DATUM = new DateTime(2024, 3, 5) }
        ],
        ["tabla_LELTAR.json"] = []
    };

    private string IrZip(Dictionary<string, object[]> tablak)
    {
        // A Guid in the name lets one test write several archives.
        string ut = Path.Combine(_mappa, "naturasoft_" + Guid.NewGuid().ToString("N") + ".zip");
        using ZipArchive zip = ZipFile.Open(ut, ZipArchiveMode.Create);
        foreach (var (nev, sorok) in tablak)
        {
            using Stream stream = zip.CreateEntry("export/" + nev).Open();
            JsonSerializer.Serialize(stream, sorok);
        }

        return ut;
    }

    /// <summary>Legkisebb XLSX-munkafüzet egy munkalappal (szöveg: inline string, szám: érték).</summary>
    private static void IrXlsx(string ut, params string[][] sorok)
    {
        using ZipArchive zip = ZipFile.Open(ut, ZipArchiveMode.Create);
        void Bejegyzes(string nev, string xml)
        {
            // In Create mode only one entry stream may be open at a time, so the writer must be
            // disposed before the next CreateEntry.
            using var iro = new StreamWriter(zip.CreateEntry(nev).Open(), new UTF8Encoding(false));
            iro.Write(xml);
        }

        // Parts link up in a chain: the root relationship points to the workbook, and its rId1
        // points to sheet1.
        Bejegyzes("[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
            "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Bejegyzes("_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Bejegyzes("xl/workbook.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Termékek\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Bejegyzes("xl/_rels/workbook.xml.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");

        var lap = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        for (int r = 0; r < sorok.Length; r++)
        {
            lap.Append("<row r=\"").Append(r + 1).Append("\">");
            for (int c = 0; c < sorok[r].Length; c++)
            {
                // The cell reference is column letter plus 1-based row. For example, c = 2 and r =
                // 1 give C2. This holds for up to 26 columns.
                string hely = (char)('A' + c) + (r + 1).ToString();
                string ertek = sorok[r][c];
                // "1270" becomes a value cell; "Fogó" becomes an inline string.
                lap.Append(decimal.TryParse(ertek, out _)
                    ? $"<c r=\"{hely}\"><v>{ertek}</v></c>"
                    : $"<c r=\"{hely}\" t=\"inlineStr\"><is><t>{ertek}</t></is></c>");
            }

            lap.Append("</row>");
        }

        Bejegyzes("xl/worksheets/sheet1.xml", lap.Append("</sheetData></worksheet>").ToString());
    }
}
