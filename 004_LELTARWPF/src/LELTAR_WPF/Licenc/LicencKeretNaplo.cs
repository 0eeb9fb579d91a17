/*
 * Keeps a SQLite ledger that counts documents saved after licence expiry, capped at 100 for each
 * pair of activation and expiry. ElokeszitIdoszakot creates the tables and stores one random
 * identity GUID per pair. It returns that GUID as a LicencKeretJel, and every later count compares
 * the ledger against it. HatralevoBizonylat reads the remaining allowance read-only. Kiegeszites
 * returns a hook that attaches the ledger to another connection, so the ledger rows are inserted
 * inside that connection's save transaction. Both databases must use DELETE journal mode, and
 * synchronous is set to FULL.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using LELTAR.Shared;

namespace LELTAR_WPF.Licenc;

internal sealed class LicencKeretNaplo
{
    internal const string NaploHiba = "A lejárat utáni kiállításhoz szükséges helyi licencnapló hiányzik vagy eltér a licencben rögzített naplótól.";
    /// <summary>
    /// Maximum number of rows with mentve = 1 for one pair of activation and expiry.
    /// </summary>
    internal const int Keret = 100;
    private readonly string fajlUt;
    /// <summary>
    /// The path is made absolute so that File.Exists and ATTACH in EgyuttMentes always refer to the
    /// same file.
    /// </summary>
    public LicencKeretNaplo(string fajlUt) => this.fajlUt = Path.GetFullPath(fajlUt);
    internal LicencKeretJel ElokeszitIdoszakot(Guid aktivalas, long lejarat)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fajlUt)!);
        using SqliteConnection kapcsolat = SqliteKornyezet.LetrehozKapcsolat(this.fajlUt, SqliteOpenMode.ReadWriteCreate);
        kapcsolat.Open();
        // The journal mode is checked before the transaction starts, and any mode other than
        // DELETE throws.
        EllenorizNaploModot(kapcsolat);
        using SqliteTransaction tranzakcio = kapcsolat.BeginTransaction();
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // ON CONFLICT DO NOTHING keeps the first identity, so repeated calls for the same pair
        // return the same GUID and the fresh GUID is discarded.
        parancs.CommandText = @"CREATE TABLE IF NOT EXISTS keret_muveletek (
  azonosito TEXT NOT NULL PRIMARY KEY,
  aktivalas TEXT NOT NULL,
  lejarat INTEGER NOT NULL,
  mentve INTEGER NOT NULL CHECK(mentve IN (0, 1))
);
CREATE TABLE IF NOT EXISTS keret_azonossag (
  aktivalas TEXT NOT NULL,
  lejarat INTEGER NOT NULL,
  azonosito TEXT NOT NULL,
  PRIMARY KEY (aktivalas, lejarat)
);
INSERT INTO keret_azonossag (aktivalas, lejarat, azonosito)
VALUES ($aktivalas, $lejarat, $ujAzonosito) ON CONFLICT (aktivalas, lejarat) DO NOTHING;";
        parancs.Parameters.AddWithValue("$aktivalas", aktivalas.ToString("D"));
        parancs.Parameters.AddWithValue("$lejarat", lejarat);
        parancs.Parameters.AddWithValue("$ujAzonosito", Guid.NewGuid().ToString("D"));
        parancs.ExecuteNonQuery();
        parancs.CommandText = "SELECT azonosito FROM keret_azonossag WHERE aktivalas = $aktivalas AND lejarat = $lejarat";
        // The identity is read back inside the transaction. If it is missing, malformed or empty,
        // the method throws and the transaction is disposed uncommitted.
        if (parancs.ExecuteScalar() is not string azonosito
            || !Guid.TryParseExact(azonosito, "D", out Guid jelAzonosito)
            || jelAzonosito == Guid.Empty)
            throw new InvalidDataException(NaploHiba);
        tranzakcio.Commit();
        return new LicencKeretJel(jelAzonosito, lejarat);
    }
    internal ISqliteMentesKiegeszites Kiegeszites(Guid aktivalas, LicencKeretJel jel, int darab)
        => new EgyuttMentes(this.fajlUt, aktivalas, jel, darab);
    /// <summary>
    /// A missing file or any listed error returns 0, the same result as an exhausted allowance.
    /// </summary>
    internal int HatralevoBizonylat(Guid aktivalas, LicencKeretJel jel)
    {
        if (!File.Exists(this.fajlUt))
            return 0;
        try
        {
            using SqliteConnection kapcsolat = SqliteKornyezet.LetrehozKapcsolat(this.fajlUt, SqliteOpenMode.ReadOnly);
            kapcsolat.Open();
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            return OlvasHatralevot(parancs, "main", aktivalas, jel);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or UnauthorizedAccessException or IOException)
        {
            return 0;
        }
    }
    private static int OlvasHatralevot(SqliteCommand parancs, string adatbazis, Guid aktivalas, LicencKeretJel jel)
    {
        // The schema name is concatenated into the SQL, and callers pass only "main" or
        // "licenckeret".
        parancs.CommandText = "SELECT COUNT(*) FROM " + adatbazis + @".sqlite_schema
WHERE type = 'table' AND name IN ('keret_azonossag', 'keret_muveletek')";
        if ((long)(parancs.ExecuteScalar() ?? 0L) != 2)
            throw new InvalidOperationException(NaploHiba);
        parancs.Parameters.AddWithValue("$aktivalas", aktivalas.ToString("D"));
        parancs.Parameters.AddWithValue("$lejarat", jel.Lejarat);
        parancs.CommandText = "SELECT azonosito FROM " + adatbazis + @".keret_azonossag
WHERE aktivalas = $aktivalas AND lejarat = $lejarat";
        // A ledger recreated since the jel was issued holds a different GUID, so the comparison
        // fails and the method throws.
        if (!string.Equals(parancs.ExecuteScalar() as string, jel.Azonosito.ToString("D"), StringComparison.Ordinal))
            throw new InvalidOperationException(NaploHiba);
        parancs.CommandText = "SELECT COUNT(*) FROM " + adatbazis + @".keret_muveletek
WHERE aktivalas = $aktivalas AND lejarat = $lejarat AND mentve = 1";
        long foglalt = (long)(parancs.ExecuteScalar() ?? 0L);
        // The result is clamped at zero, so 103 saved rows give 0 rather than -3.
        return (int)Math.Max(0L, Keret - foglalt);
    }
    private static void EllenorizNaploModot(SqliteConnection kapcsolat, string adatbazis = "main")
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.CommandText = "PRAGMA " + adatbazis + ".journal_mode;";
        if (!string.Equals(parancs.ExecuteScalar() as string, "delete", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A bizonylatkeret mentéséhez DELETE módú SQLite-napló szükséges.");
        // FULL is set per schema, which is why the check runs for each attached database.
        parancs.CommandText = "PRAGMA " + adatbazis + ".synchronous = FULL;";
        parancs.ExecuteNonQuery();
    }
    /// <summary>
    /// Elokeszit must run first on the same connection, because Ment addresses the licenckeret
    /// schema that only the ATTACH creates.
    /// </summary>
    private sealed class EgyuttMentes(string fajl, Guid aktivalas, LicencKeretJel jel, int darab) : ISqliteMentesKiegeszites
    {
        public void Elokeszit(SqliteConnection kapcsolat)
        {
            // A relative or in-memory data source is rejected because the save must go to a
            // durable file.
            if (!Path.IsPathFullyQualified(kapcsolat.DataSource))
                throw new InvalidOperationException("A bizonylatkeret csak tartós adatbázisba menthető.");
            // The ledger must already exist. ElokeszitIdoszakot creates it, and this hook never
            // creates tables.
            if (!File.Exists(fajl))
                throw new InvalidOperationException(NaploHiba);
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.CommandText = "ATTACH DATABASE $path AS licenckeret";
            parancs.Parameters.AddWithValue("$path", fajl);
            parancs.ExecuteNonQuery();
            EllenorizNaploModot(kapcsolat);
            EllenorizNaploModot(kapcsolat, "licenckeret");
        }
        public void Ment(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            // The count runs inside the save transaction, so the check and the inserts commit or
            // roll back with the main data.
            int hatralevo = LicencKeretNaplo.OlvasHatralevot(parancs, "licenckeret", aktivalas, jel);
            // A spent allowance throws even when darab is 0.
            if (hatralevo == 0)
                throw new InvalidOperationException(
                    $"A példány lejárat utáni {LicencKeretNaplo.Keret} bizonylatos kerete elfogyott. A LELTÁR csak olvasható módban használható.");
            // With 5 places left, a save of 7 throws and inserts nothing.
            if (darab > hatralevo)
                throw new InvalidOperationException(
                    $"A példány lejárat utáni keretében {hatralevo} hely maradt. Ez a mentés {darab} új bizonylatot rögzítene.");
            if (darab == 0)
                return;
            parancs.CommandText = @"INSERT INTO licenckeret.keret_muveletek (azonosito, aktivalas, lejarat, mentve)
VALUES ($azonosito, $aktivalas, $lejarat, 1)";
            // The $aktivalas and $lejarat parameters added by OlvasHatralevot stay on the command
            // and are reused here. Only the row id changes on each pass.
            SqliteParameter azonosito = parancs.Parameters.Add("$azonosito", SqliteType.Text);
            for (int i = 0; i < darab; i++)
            {
                azonosito.Value = Guid.NewGuid().ToString("D");
                parancs.ExecuteNonQuery();
            }
        }
    }
}
