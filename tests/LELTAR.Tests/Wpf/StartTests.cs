/*
 * Checks the parts of startup that need no window, using real temporary files. An active SQLite
 * database is built in a temp folder and loaded through the program's own check. Its schema
 * version is then rewritten with raw SQL so the load is refused. The parsers for the
 * latest-release, package-check, rollback and recovery command-line modes get valid and invalid
 * argument sets. The named single-instance lock is tested with the run-state marker, because only
 * the lock holder may create the marker. The last test walks up to the solution root and checks
 * that every StaticResource key used in the XAML files is defined.
 */
using System.Data;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LELTAR.Shared;
using LELTAR_WPF;
using Microsoft.Data.Sqlite;

namespace LELTAR.Tests;

/// <summary>
/// Az indulás ablak nélküli részei úgy, ahogy a VisszavaltasiProgramIndito.Main és az App hívja őket:
/// a parancssori módok, a visszaváltási és helyreállítási argumentumok, az aktív adatbázis betöltése,
/// az egypéldányos zár és a futásjelző.
/// </summary>
public sealed class StartTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own temp folder, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string mappa = Directory.CreateTempSubdirectory("leltar-start-").FullName;

    public void Dispose() => Directory.Delete(mappa, recursive: true);

    private static void Sql(string ut, string parancs)
    {
        // With pooling off, disposing the connection releases the file, so the load that follows
        // and the recursive delete in Dispose are not held up by a cached handle.
        using var kapcsolat = new SqliteConnection($"Data Source={ut};Pooling=False");
        kapcsolat.Open();
        using var utasitas = kapcsolat.CreateCommand();
        utasitas.CommandText = parancs;
        utasitas.ExecuteNonQuery();
    }

    /// <summary>Úgy készít aktív adatbázist, ahogy a főablak első induláskor (BetoltAdatbazis).</summary>
    private string UresAktivAdatbazis()
    {
        // Same relative layout the program uses for its active database, under the per-test
        // folder.
        string ut = Path.Combine(mappa, "Active", "active_database.db");
        Directory.CreateDirectory(Path.GetDirectoryName(ut)!);
        // Builds the schema target, makes the copy meant for saving and writes it out. The result
        // is an empty database with the current schema and its meta table.
        SqliteDataSetTarolo.Ment(SqliteDataSetTarolo.KeszitMentendoMasolatot(AdatbazisSemaKezelo.CreateDatabaseBuildTarget()), ut);
        return ut;
    }

    [Fact]
    public void Az_aktiv_adatbazis_betoltodik_a_program_sajat_ellenorzesevel()
    {
        string ut = UresAktivAdatbazis();

        // Loads through the same call the program uses, so its schema and structure checks run as
        // well.
        bool betoltve = SqliteAdatbazisService.TryLoadActiveDatabase(ut, out DataSet adatbazis, out string hiba, out AdatbazisBetoltesHibaTipus tipus);

        Assert.True(betoltve, hiba);
        Assert.Equal(AdatbazisBetoltesHibaTipus.Nincs, tipus);
        Assert.Equal("LeltarDataSet", adatbazis.DataSetName);
        Assert.NotNull(adatbazis.Tables["leltar"]);
        Assert.NotNull(adatbazis.Tables["munkalap_piszkozatok"]);
    }

    [Theory]
    [InlineData(52, "régebbi")]
    [InlineData(54, "újabb")]
    public void Mas_semaverzioju_aktiv_adatbazist_nem_tolt_be(int semaVerzio, string irany)
    {
        string ut = UresAktivAdatbazis();
        // Rewrites only the version in the meta table, so the file is otherwise valid. Here 52 is
        // one below the version the builder writes and 54 is one above it.
        Sql(ut, $"UPDATE __leltar_meta SET sema_verzio = {semaVerzio};");

        bool betoltve = SqliteAdatbazisService.TryLoadActiveDatabase(ut, out DataSet adatbazis, out string hiba, out AdatbazisBetoltesHibaTipus tipus);

        Assert.False(betoltve);
        Assert.Equal(AdatbazisBetoltesHibaTipus.SemaElteres, tipus);
        // The error text must say whether the file is older or newer, matching the direction in
        // each case.
        Assert.Contains(irany, hiba);
        // On refusal the out DataSet has no tables, so callers never get a half-loaded database.
        Assert.Empty(adatbazis.Tables);
    }

    [Fact]
    public void Hianyzo_aktiv_adatbazis_hibakent_jelzett()
    {
        bool betoltve = SqliteAdatbazisService.TryLoadActiveDatabase(
            Path.Combine(mappa, "nincs.db"), out _, out string hiba, out AdatbazisBetoltesHibaTipus tipus);

        Assert.False(betoltve);
        // A missing file is reported as the general failure kind, not as a schema mismatch.
        Assert.Equal(AdatbazisBetoltesHibaTipus.Egyeb, tipus);
        Assert.False(string.IsNullOrWhiteSpace(hiba));
    }

    [Fact]
    public void Egypeldanyos_zar_masodik_peldanyt_nem_enged_es_felszabadul()
    {
        // A fresh GUID makes the lock name unique, so parallel test runs or a leftover lock cannot
        // interfere.
        string nev = "LELTAR-teszt-" + Guid.NewGuid().ToString("N");

        // Inside this block the first holder blocks the second. Once both are disposed, the third
        // attempt below must succeed, which shows that disposing releases the lock.
        using (EgyPeldanyosAlkalmazasZar elso = EgyPeldanyosAlkalmazasZar.Letrehoz(nev))
        {
            Assert.True(elso.Megszerezve);
            using EgyPeldanyosAlkalmazasZar masodik = EgyPeldanyosAlkalmazasZar.Letrehoz(nev);
            Assert.False(masodik.Megszerezve);
        }

        using EgyPeldanyosAlkalmazasZar harmadik = EgyPeldanyosAlkalmazasZar.Letrehoz(nev);
        Assert.True(harmadik.Megszerezve);
        // A name made only of whitespace is rejected outright.
        Assert.Throws<ArgumentException>(() => EgyPeldanyosAlkalmazasZar.Letrehoz(" "));
    }

    /// <summary>
    /// After a clean shutdown the next start reports null, the same as a first-ever start. Without
    /// a clean shutdown it reports false.
    /// </summary>
    [Theory]
    [InlineData(true, null)]
    [InlineData(false, false)]
    public void Futasjelzo_a_kovetkezo_indulasnak_jelzi_a_szabalytalan_leallast(bool szabalyosLeallas, bool? kovetkezoLatja)
    {
        string aktivUt = Path.Combine(mappa, "Active", "active_database.db");
        using EgyPeldanyosAlkalmazasZar zar = EgyPeldanyosAlkalmazasZar.Letrehoz("LELTAR-teszt-" + Guid.NewGuid().ToString("N"));

        // With no earlier marker the result is null, and the marker file is written straight away.
        FutasAllapotJelzo elso = FutasAllapotJelzo.Letrehoz(mappa, aktivUt, zar);
        Assert.Null(elso.ElozoFutasSzabalyosanZarult);
        Assert.True(File.Exists(elso.JelzoFajlUt));
        if (szabalyosLeallas)
            elso.JelziSzabalyosLeallast();

        // Reuses the same held lock, which stands in for the next start of the program.
        FutasAllapotJelzo kovetkezo = FutasAllapotJelzo.Letrehoz(mappa, aktivUt, zar);

        Assert.Equal(kovetkezoLatja, kovetkezo.ElozoFutasSzabalyosanZarult);
        // The marker path depends only on the folder and the active database path, so both runs
        // use the same file.
        Assert.Equal(elso.JelzoFajlUt, kovetkezo.JelzoFajlUt);
    }

    [Fact]
    public void Futasjelzot_csak_a_zarat_birtoklo_peldany_irhat()
    {
        string nev = "LELTAR-teszt-" + Guid.NewGuid().ToString("N");
        using EgyPeldanyosAlkalmazasZar birtokos = EgyPeldanyosAlkalmazasZar.Letrehoz(nev);
        using EgyPeldanyosAlkalmazasZar masik = EgyPeldanyosAlkalmazasZar.Letrehoz(nev);

        // The second lock was never acquired, so creating the marker throws. The assert after it
        // shows the refusal happens before any folder is created.
        Assert.Throws<InvalidOperationException>(() => FutasAllapotJelzo.Letrehoz(mappa, Path.Combine(mappa, "a.db"), masik));
        Assert.False(Directory.Exists(Path.Combine(mappa, "FutasAllapot")));
    }

    [Fact]
    public void Egyik_parancssori_mod_sem_veszi_at_a_normal_indulast()
    {
        // A bare --visszavaltas belongs to rollback-start handling. Both mode checks return false,
        // which means normal startup goes on.
        string[] args = ["--visszavaltas"];

        Assert.False(LegfrissebbProgramKezelo.TryKiadas(args, out _));
        Assert.False(VisszavaltasiProgramIndito.TryEllenorzes(args, out _));
    }

    [Theory]
    [InlineData("--leltar-legfrissebb-kiadas=")]
    [InlineData("--leltar-legfrissebb-kiadas=C:\\LELTAR", "--masodik")]
    [InlineData("--masodik", "--leltar-legfrissebb-kiadas=C:\\LELTAR")]
    public void Legfrissebb_kiadas_hibas_argumentumot_12_es_koddal_utasit_el(params string[] args)
    {
        // True means the mode was recognized and handled, and kod is the exit code. An empty
        // value, or any extra argument before or after, gives 12.
        Assert.True(LegfrissebbProgramKezelo.TryKiadas(args, out int kod));
        Assert.Equal(12, kod);
    }

    [Fact]
    public void Legfrissebb_kiadas_megorizheto_program_nelkul_nem_aktival_semmit()
    {
        string gyoker = Path.Combine(mappa, "Legfrissebb");

        // Even with a well-formed folder, 12 comes back when there is no kept program, and no
        // current.json is written.
        Assert.True(LegfrissebbProgramKezelo.TryKiadas(["--leltar-legfrissebb-kiadas=" + gyoker], out int kod));

        Assert.Equal(12, kod);
        Assert.False(File.Exists(Path.Combine(gyoker, "current.json")));
    }

    [Theory]
    [InlineData("--leltar-programcsomag-ellenorzes=nem-guid")]
    [InlineData("--adatbazis-ellenorzes=C:\\a.db")]
    [InlineData("--leltar-programcsomag-ellenorzes=0123456789abcdef0123456789abcdef", "--masik")]
    [InlineData("--leltar-programcsomag-ellenorzes=0123456789abcdef0123456789abcdef", "--adatbazis-ellenorzes=a.db", "--harmadik")]
    public void Programcsomag_ellenorzes_hibas_argumentumot_12_es_koddal_utasit_el(params string[] args)
    {
        // Cases: a value that is not a GUID, a database check given without a package check, and
        // package checks followed by an unknown extra argument all give 12.
        Assert.True(VisszavaltasiProgramIndito.TryEllenorzes(args, out int kod));
        Assert.Equal(12, kod);
    }

    [Theory]
    [InlineData(false, null)]
    [InlineData(true, null, "--visszavaltas")]
    [InlineData(false, 4242, "--visszavaltas-var=4242")]
    [InlineData(false, null, "--leltar-helyreallitas-pid=7")]
    public void Visszavaltasi_inditas_argumentumai(bool megnyitas, int? varakozasPid, params string[] args)
    {
        // No arguments gives no open and no wait. --visszavaltas asks for the open.
        // --visszavaltas-var gives a PID to wait for. The recovery PID argument is ignored by this
        // parser.
        VisszavaltasiInditas inditas = VisszavaltasiInditasKezelo.Ertelmez(args);

        Assert.Equal(new VisszavaltasiInditas(megnyitas, varakozasPid), inditas);
    }

    [Theory]
    [InlineData("--visszavaltas", "--visszavaltas")]
    [InlineData("--visszavaltas-var=0")]
    [InlineData("--visszavaltas-var=abc")]
    [InlineData("--visszavaltas-most")]
    public void Hibas_visszavaltasi_argumentumot_elutasit(params string[] args)
    {
        // A repeated flag, a zero PID, a non-numeric PID and an unknown --visszavaltas variant all
        // throw instead of being ignored.
        Assert.Throws<InvalidDataException>(() => VisszavaltasiInditasKezelo.Ertelmez(args));
    }

    [Fact]
    public void Visszavaltas_nem_varhat_sajat_magara()
    {
        // The current process's own ID is refused as a wait target.
        Assert.Throws<InvalidDataException>(() =>
            VisszavaltasiInditasKezelo.Ertelmez(["--visszavaltas-var=" + Environment.ProcessId]));
    }

    [Theory]
    [InlineData(true, 77, "--leltar-helyreallitas-pid=77")]
    [InlineData(true, null, "--visszavaltas")]
    [InlineData(false, null, "--leltar-helyreallitas-pid=0")]
    [InlineData(false, null, "--leltar-helyreallitas-pid=x")]
    [InlineData(false, null, "--leltar-helyreallitas-pid=1", "--leltar-helyreallitas-pid=2")]
    public void Helyreallitasi_inditas_argumentumai(bool elfogadva, int? elozoPid, params string[] args)
    {
        // Only a single positive integer PID is accepted. Unrelated arguments such as
        // --visszavaltas are accepted with a null PID. Zero, non-numeric or repeated values are
        // rejected, and the error text is empty exactly when the arguments are accepted.
        bool eredmeny = KatasztrofaUjrainditasKezelo.TryErtelmezHelyreallitasiInditast(args, out int? pid, out string hiba);

        Assert.Equal(elfogadva, eredmeny);
        Assert.Equal(elozoPid, pid);
        Assert.Equal(elfogadva, hiba.Length == 0);
    }

    [Fact]
    public void A_program_altal_nev_szerint_keresett_eroforrasok_definialtak()
    {
        // Walks up from the test output folder until it reaches the folder that holds the solution
        // file, so the XAML sources can be read from there.
        string gyoker = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(gyoker, "LELTAR.sln")))
            gyoker = Path.GetDirectoryName(gyoker)!;
        // The XAML language namespace. Defined resource keys are read from its Key attribute.
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        static IEnumerable<string> Kulcsok(XDocument dok, XNamespace x) =>
            dok.Descendants().Select(elem => (string?)elem.Attribute(x + "Key")).OfType<string>();
        string wpf = Path.Combine(gyoker, "004_LELTARWPF");
        // Keys defined in App.xaml are treated as available to every XAML file checked below.
        var alkalmazas = Kulcsok(XDocument.Load(Path.Combine(wpf, "src", "LELTAR_WPF", "App.xaml")), x).ToHashSet();

        // The style keys that the style helper builds at run time for each group must exist in
        // App.xaml.
        foreach (string csoport in new[] { "Panel", "Informacio", "Figyelmeztetes" })
            Assert.Contains(UiStilusEroforrasKezelo.FeluletStilusKulcs(csoport), alkalmazas);
        // A címkenyomtató ablak a component/Resources/CimkeSzerkesztesStilusok.xaml szótárat egyesíti.
        Assert.Contains("CimkeKepenBevitelStilus", Kulcsok(XDocument.Load(Path.Combine(wpf, "Resources", "CimkeSzerkesztesStilusok.xaml")), x));

        // Captures the key from attribute markup. For example, "{StaticResource
        // ResourceKey=PanelStilus}" gives "PanelStilus". Braces, whitespace and commas end the
        // match, so markup with extra parameters or nested extensions is not captured.
        var attributumKulcs = new Regex(@"\{StaticResource\s+(?:ResourceKey=)?([^{}\s,]+)\s*\}");
        // For each XAML file in the three project folders, collects the keys used in attribute
        // markup and in StaticResource element syntax. It reports each key that is neither defined
        // in that file nor in App.xaml, as "relative path: key".
        var hianyzok =
            from resz in new[] { "001_LELTARImport", "004_LELTARWPF", "006_LELTARImportUI" }
            from fajl in Directory.EnumerateFiles(Path.Combine(gyoker, resz), "*.xaml", SearchOption.AllDirectories)
            let dok = XDocument.Load(fajl)
            let sajat = Kulcsok(dok, x).ToHashSet()
            from kulcs in dok.Descendants().Attributes()
                .SelectMany(attr => attributumKulcs.Matches(attr.Value).Select(talalat => talalat.Groups[1].Value))
                .Concat(dok.Descendants().Where(elem => elem.Name.LocalName == "StaticResource")
                    .Select(elem => (string)elem.Attribute("ResourceKey")!))
            where !sajat.Contains(kulcs) && !alkalmazas.Contains(kulcs)
            select Path.GetRelativePath(gyoker, fajl) + ": " + kulcs;
        // If the assertion fails, it lists every file and key pair that was not found.
        Assert.Empty(hianyzok);
    }
}
