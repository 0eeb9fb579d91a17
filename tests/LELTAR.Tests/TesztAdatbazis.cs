/*
 * Helpers that give tests a real SQLite database built from the program's own schema. Uj makes an
 * empty DataSet, and Sor adds seed rows, wrapped by Termek, Tranzakcio and Bevetelezes.
 * MentEsBetolt round-trips a DataSet through a file in a per-instance temporary folder, which
 * Dispose removes.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR.Tests;

/// <summary>Ideiglenes mappában egy valódi SQLite-adatbázis a program saját sémájával és tárolójával.</summary>
internal sealed class TesztAdatbazis : IDisposable
{
    /// <summary>
    /// Each instance gets its own new folder, so two instances never share a database file.
    /// </summary>
    internal string Mappa { get; } = Directory.CreateTempSubdirectory("leltar-teszt-").FullName;

    internal string Ut => Path.Combine(Mappa, "active_database.db");

    /// <summary>
    /// The schema's build target goes through the same copy step used before saving, so the result
    /// is shaped like a save-ready DataSet.
    /// </summary>
    internal static DataSet Uj() => SqliteDataSetTarolo.KeszitMentendoMasolatot(AdatbazisSemaKezelo.CreateDatabaseBuildTarget());

    /// <summary>Úgy menti és tölti vissza, ahogy a program az aktív adatbázist.</summary>
    internal DataSet MentEsBetolt(DataSet adatbazis)
    {
        DataSet mentendo = SqliteDataSetTarolo.KeszitMentendoMasolatot(adatbazis);
        // Deleting first makes Ment write a fresh file instead of meeting one left by an earlier
        // call; File.Delete does nothing when the file is absent.
        File.Delete(Ut);
        SqliteDataSetTarolo.Ment(mentendo, Ut);
        return SqliteDataSetTarolo.Betolt(Ut);
    }

    /// <summary>
    /// Each pair sets one column by name. An unknown column name throws at the assignment, and a
    /// duplicate key or another constraint violation throws at Rows.Add.
    /// </summary>
    internal static DataRow Sor(DataSet adatbazis, string tabla, params (string Oszlop, object Ertek)[] ertekek)
    {
        DataTable t = adatbazis.Tables[tabla]!;
        DataRow sor = t.NewRow();
        foreach (var (oszlop, ertek) in ertekek) sor[oszlop] = ertek;
        t.Rows.Add(sor);
        return sor;
    }

    /// <summary>
    /// Gross price 1270 is net 1000 plus the 27 percent VAT given in afa.
    /// </summary>
    internal static DataRow Termek(DataSet adatbazis, int id, decimal mennyi, string me = "db") =>
        Sor(adatbazis, "leltar", ("azonosito", id), ("nev", "Termék " + id), ("me", me), ("mennyi", mennyi),
            ("ar", 1270m), ("afa", "27"), ("netto", 1000m));

    /// <summary>
    /// mennyiseg holds the size of the change, so a change of -3 is stored as 3. A missing purchase
    /// price is stored as DBNull.
    /// </summary>
    internal static void Tranzakcio(DataSet adatbazis, int id, int termekId, string tipus, int kapcsoltId,
        DateTime idopont, decimal valtozas, decimal? beszerzesiAr = null) =>
        Sor(adatbazis, "tranzakciok", ("tranzakcio_id", id), ("termek_id", termekId), ("termek_nev", "Termék " + termekId),
            ("kapcsolt_tipus", tipus), ("kapcsolt_id", kapcsoltId), ("idopont", idopont), ("keszletvaltozas", valtozas),
            ("mennyiseg", Math.Abs(valtozas)), ("me", "db"),
            ("netto_beszerzesi_egysegar", beszerzesiAr.HasValue ? beszerzesiAr.Value : DBNull.Value));

    /// <summary>
    /// Every date column gets the same moment and lezart is true, so the seeded receipt is already
    /// closed.
    /// </summary>
    internal static void Bevetelezes(DataSet adatbazis, int id, DateTime beerkezes) =>
        Sor(adatbazis, "bevetelezesek", ("bevetelezes_id", id), ("aru_beerkezese", beerkezes), ("szamla_kelte", beerkezes),
            ("letrehozva", beerkezes), ("modositva", beerkezes), ("lezart", true), ("lezarva", beerkezes));

    public void Dispose() => Directory.Delete(Mappa, recursive: true);
}
