using System.Globalization;
using LELTAR.Shared;
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF;

/// <summary>
/// Az aktív adatbázis biztonsági mentései: SQLite-pillanatkép a forrás írása nélkül, ellenőrzés,
/// napi automatikus és kézi mentés a beállított mappába. A visszatöltés a kész adatbázis átvételével
/// (KeszAdatbazisAtvetelKezelo) történik.
/// </summary>
internal static class AdatbazisBiztonsagiMentesKezelo
{
    /// <summary>A forrásról a SQLite mentési API-val új fájlt készít; a forrást csak olvassa.</summary>
    internal static void KeszitSqlitePillanatkepet(string forrasUt, string celUt)
    {
        // Both checks run before any file is touched, so an existing target is never overwritten.
        if (!File.Exists(forrasUt))
            throw new FileNotFoundException("A mentendő adatbázis nem található.", forrasUt);
        if (File.Exists(celUt))
            throw new IOException("A mentés célfájlja már létezik: " + celUt);

        // Resolving the full path first yields a directory even when celUt is a bare file name.
        string? celKonyvtar = Path.GetDirectoryName(Path.GetFullPath(celUt));
        if (!string.IsNullOrEmpty(celKonyvtar))
            Directory.CreateDirectory(celKonyvtar);

        try
        {
            using SqliteConnection forras = SqliteKornyezet.LetrehozKapcsolat(forrasUt, SqliteOpenMode.ReadOnly);
            using SqliteConnection cel = SqliteKornyezet.LetrehozKapcsolat(celUt, SqliteOpenMode.ReadWriteCreate);
            // The source opens read-only, so the snapshot never writes to it.
            forras.Open();
            cel.Open();
            forras.BackupDatabase(cel);
        }
        catch
        {
            // A partial target is removed before rethrowing; an IOException while deleting it is
            // swallowed so the original error surfaces.
            try { if (File.Exists(celUt)) File.Delete(celUt); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>A mentett másolat fizikailag ép, és a forráséval azonos sémaverziójú.</summary>
    internal static void EllenorizBiztonsagiMentesMasolatot(string mentesUt, string forrasUt)
    {
        try
        {
            using (SqliteConnection kapcsolat = SqliteKornyezet.LetrehozKapcsolat(mentesUt, SqliteOpenMode.ReadOnly))
            {
                kapcsolat.Open();
                using SqliteCommand parancs = kapcsolat.CreateCommand();
                // integrity_check returns a single "ok" row for a sound file, otherwise one row
                // per problem found.
                parancs.CommandText = "PRAGMA integrity_check;";
                using SqliteDataReader olvaso = parancs.ExecuteReader();
                bool vanEredmeny = false;
                while (olvaso.Read())
                {
                    if (olvaso.GetString(0) != "ok")
                        throw new InvalidDataException("A biztonsági mentés SQLite-sértetlenségi ellenőrzése hibát talált.");
                    vanEredmeny = true;
                }
                // No rows at all also counts as a failure, not as a pass.
                if (!vanEredmeny)
                    throw new InvalidDataException("A biztonsági mentés sértetlenségi ellenőrzése nem adott eredményt.");
            }

            // Schema versions are compared only after the integrity check passed; both files are
            // read again here.
            if (SqliteDataSetTarolo.OlvasSemaVerziot(mentesUt) != SqliteDataSetTarolo.OlvasSemaVerziot(forrasUt))
                throw new InvalidDataException("A biztonsági mentés sémaverziója eltér az eredeti adatbázisétól.");
        }
        catch (SqliteException ex)
        {
            // SQLite errors from any step of the check reach the caller as InvalidDataException.
            throw new InvalidDataException("A biztonsági mentés nem olvasható SQLite-adatbázisként.", ex);
        }
    }

    internal static string KeszitAutomatikusIndulasiBiztonsagiMentest()
        => KeszitBiztonsagiMentest(AktivAdatbazisFajlKezelo.AktivAdatbazisUt(),
            BiztonsagiMentesBeallitasTarolo.Betolt().MentesiKonyvtarUt, "automatikus");

    internal static string KeszitKeziBiztonsagiMentest()
        => KeszitBiztonsagiMentest(AktivAdatbazisFajlKezelo.AktivAdatbazisUt(),
            BiztonsagiMentesBeallitasTarolo.Betolt().MentesiKonyvtarUt, "kezi");

    /// <summary>Ellenőrzött mentést készít a mappába; a kész fájl útvonalát adja vissza.</summary>
    internal static string KeszitBiztonsagiMentest(string adatbazisUt, string? mentesiKonyvtarUt, string jelleg)
    {
        if (string.IsNullOrWhiteSpace(mentesiKonyvtarUt))
            throw new InvalidOperationException("A biztonsági mentés helye nincs beállítva.");

        Directory.CreateDirectory(mentesiKonyvtarUt);
        // Second resolution in invariant culture, so the name has the same digits and separators
        // under every locale.
        string nev = "leltar_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "_" + jelleg;
        string celUt = Path.Combine(mentesiKonyvtarUt, nev + ".db");
        // A name already taken in the same second gets _2, then _3, and so on until a free one is
        // found.
        for (int sorszam = 2; File.Exists(celUt); sorszam++)
            celUt = Path.Combine(mentesiKonyvtarUt, nev + "_" + sorszam + ".db");

        // The snapshot is built under a unique temporary name and is moved to the final .db name
        // only after verification.
        string ideiglenesUt = Path.Combine(mentesiKonyvtarUt, "." + nev + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            KeszitSqlitePillanatkepet(adatbazisUt, ideiglenesUt);
            EllenorizBiztonsagiMentesMasolatot(ideiglenesUt, adatbazisUt);
            // With overwrite false, a file created meanwhile under celUt makes Move throw instead
            // of being replaced.
            File.Move(ideiglenesUt, celUt, false);
            return celUt;
        }
        finally
        {
            // Runs on both success and failure; after a successful move the temporary file no
            // longer exists.
            if (File.Exists(ideiglenesUt))
                File.Delete(ideiglenesUt);
        }
    }
}
