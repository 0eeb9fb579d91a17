/*
 * Test fixture that runs a NavCsere stub server for a whole test collection. It points the
 * program's NAV base address at that server and the user configuration folder at a temporary
 * folder. The constructor records the earlier environment values, starts the server, sets both
 * variables and only then stores credentials. Dispose stops the server, restores the variables and
 * deletes the folder. Static helpers supply supplier settings, unique invoice numbers and a
 * complete invoice DataSet to submit.
 */
using System.Data;
using LELTAR.NAV;
using LELTAR.Shared;
using NavCsere;

namespace LELTAR.Tests;

/// <summary>
/// A NAV csere-szerver (stubs/NavCsere) a tesztfolyamatban, szabad 127.0.0.1-es porton; a LELTAR_NAV_ALAP_URL erre mutat,
/// a NAV hitelesítési adatok a program saját tárolójával egy ideiglenes felhasználói mappába kerülnek.
/// </summary>
public sealed class NavCsereKornyezet : IDisposable
{
    internal const string Adoszam = "12345678";
    internal const string BeszallitoAdoszam = "87654321";
    /// <summary>
    /// Field initialisers run before the constructor body changes the variables, so these hold the
    /// values from before the fixture. Restoring a null removes the variable.
    /// </summary>
    private readonly string? korabbiKonfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? korabbiCim = Environment.GetEnvironmentVariable(NavAlapCim.KornyezetiValtozo);

    public NavCsereKornyezet()
    {
        Mappa = Directory.CreateTempSubdirectory("leltar-nav-").FullName;
        Szerver = new NavCsereSzerver(NavCsereSzerver.SzabadPort());
        Szerver.Indit();
        // Clients created during the tests read this variable, so their requests go to the stub's
        // address.
        Environment.SetEnvironmentVariable(NavAlapCim.KornyezetiValtozo, Szerver.AlapCim);
        // A felhasználói beállításmappa (ApplicationData) csak létező mappaként számít.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Mappa, "config")).FullName);
        // Saved only after XDG_CONFIG_HOME points into the temporary folder, so the credentials
        // land there and not in the real user configuration. The full tax number is the base
        // Adoszam plus its suffix.
        NavHitelesitesiAdatTarolo.Ment(NavKornyezet.Eles, new NavHitelesitesiAdatok
        {
            TaxNumber = Adoszam + "-2-41",
            TechnicalUser = "leltarteszt01",
            Password = "LeltarTeszt#2026",
            SigningKey = "ab-cd12-34ef5678gh90IJKLMNOPQR",
            ExchangeKey = "a1b2c3d4e5f6g7h8",
        });
    }

    internal NavCsereSzerver Szerver { get; }

    internal string Mappa { get; }

    /// <summary>A beszállító technikai felhasználója (a bejövő számlák kibocsátója).</summary>
    internal static NavSettings Beszallito() => new()
    {
        TaxNumber = BeszallitoAdoszam,
        TechnicalUser = "beszallito01",
        Password = "Beszallito#2026",
        SigningKey = "cd-ef34-56ab7890ij12KLMNOPQRST",
        ExchangeKey = "h8g7f6e5d4c3b2a1",
    };

    /// <summary>Egyedi számlaszám a futáson belül.</summary>
    internal static string UjSzamlaszam() => "SZ-" + Guid.NewGuid().ToString("N")[..10].ToUpperInvariant();

    /// <summary>
    /// Egy kiállított, rögzített pillanatképű számla a program sémájában: fejléc a kibocsátóval és a vevővel,
    /// két befagyasztott tétel (27%).
    /// </summary>
    internal static DataSet Szamla(string szamlaszam, DateTime kelte,
        string kibocsatoNev = "Leltár Teszt Kft.", string kibocsatoAdoszam = Adoszam + "-2-41",
        string vevoNev = "Beszállító Zrt.", string vevoAdoszam = BeszallitoAdoszam + "-2-13")
    {
        // The header totals match the two items added below: 10 × 100 + 20 × 100 = 3000 net, 27%
        // VAT of 810, and 3810 gross.
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Sor(db, "szamlak",
            ("szamla_id", 1), ("bizonylatszam", szamlaszam), ("datum", kelte), ("fizetesi_mod", "Átutalás"),
            ("szamla_kategoria", "NORMAL"), ("netto_vegosszeg", 3000m), ("brutto_vegosszeg", 3810m),
            ("pillanatkep_rogzitve", kelte), ("pillanatkep_forras", "teszt"),
            ("teljesites_datum", kelte), ("fizetesi_hatarido", kelte.AddDays(8)),
            ("kibocsato_nev", kibocsatoNev), ("kibocsato_orszag", "HU"), ("kibocsato_iranyitoszam", "1051"),
            ("kibocsato_varos", "Budapest"), ("kibocsato_cim", "Minta utca 1."), ("kibocsato_adoszam", kibocsatoAdoszam),
            ("vevo_nev", vevoNev), ("vevo_maganszemely", false), ("vevo_adoszam", vevoAdoszam), ("vevo_orszag", "HU"),
            ("vevo_iranyitoszam", "2000"), ("vevo_varos", "Szentendre"), ("vevo_cim", "Fő tér 12."));
        Tetel(db, 1, "Csavar", 10m, 100m);
        Tetel(db, 2, "Alátét", 20m, 100m);
        return db;
    }

    /// <summary>
    /// Derives every amount from quantity and unit price at 27% VAT. For Csavar: 10 × 100 = 1000
    /// net, 270 VAT, 1270 gross, and 127 gross per unit. The sequence number doubles as the product
    /// id, and bizonylat_id 1 ties the row to the invoice row.
    /// </summary>
    private static void Tetel(DataSet db, int sorszam, string nev, decimal mennyiseg, decimal egysegar)
    {
        decimal netto = mennyiseg * egysegar, afa = netto * 0.27m;
        TesztAdatbazis.Sor(db, AdatbazisSemaKezelo.BizonylatTetelTabla,
            ("bizonylat_tetel_id", sorszam), ("bizonylat_tipus", "szamla"), ("bizonylat_id", 1), ("sorszam", sorszam),
            ("termek_id", sorszam), ("termek_nev", nev), ("mennyiseg", mennyiseg), ("me", "db"),
            ("tetel_jelleg", "termek"), ("afa", 27m), ("netto_egysegar", egysegar), ("brutto_egysegar", egysegar * 1.27m),
            ("netto_sorosszeg", netto), ("afa_osszeg", afa), ("brutto_sorosszeg", netto + afa));
    }

    /// <summary>
    /// Stops the server first, then restores the variables and removes the folder that held the
    /// stored credentials.
    /// </summary>
    public void Dispose()
    {
        Szerver.Dispose();
        Environment.SetEnvironmentVariable(NavAlapCim.KornyezetiValtozo, korabbiCim);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", korabbiKonfig);
        Directory.Delete(Mappa, recursive: true);
    }
}

/// <summary>
/// xUnit creates one NavCsereKornyezet for all classes in this named collection and disposes it
/// after the last of them. It does not run those tests in parallel with each other, which matters
/// because the environment variables are process-wide.
/// </summary>
[CollectionDefinition("NAV csere-szerver")]
public sealed class NavCsereGyujtemeny : ICollectionFixture<NavCsereKornyezet>;
