/*
 * Saves a DataSet to an SQLite file without touching the target until the result is verified. The
 * data is written to a sibling ".new" file after invariant and reserved-name checks, then loaded
 * back and compared with the saved copy. Only if they match is the temporary file swapped into
 * place. Any exception deletes the temporary file and is rethrown, so an existing target stays as
 * it was.
 */
using System.Data;
using System.IO;
using LELTAR.Shared;

namespace LELTAR.Import;

internal static class SqliteAdatbazisFajlKezelo
{
    internal static void MentEllenorzottAdatbazist(DataSet forras, string celFajlUt)
    {
        if (forras == null) throw new ArgumentNullException(nameof(forras));
        if (string.IsNullOrWhiteSpace(celFajlUt))
            throw new ArgumentException("Hiányzik a céladatbázis elérési útja.", nameof(celFajlUt));

        string utvonal = Path.GetFullPath(celFajlUt);
        string? konyvtar = Path.GetDirectoryName(utvonal);
        if (string.IsNullOrWhiteSpace(konyvtar))
            throw new InvalidOperationException("Nem határozható meg a céladatbázis könyvtára.");

        Directory.CreateDirectory(konyvtar);
        string ideiglenesUt = utvonal + ".new";
        // Removes a ".new" file left behind by an earlier failed save, so the write starts from
        // nothing.
        TorolHaLetezik(ideiglenesUt);

        try
        {
            KeszletInvariansKezelo.Ellenoriz(forras);
            // The checks and the save work on a copy, so the caller's DataSet is not changed by
            // preparing it for storage.
            DataSet masolat = SqliteDataSetTarolo.KeszitMentendoMasolatot(forras);
            SqliteDataSetTarolo.EllenorizFenntartottNeveket(masolat);
            SqliteDataSetTarolo.Ment(masolat, ideiglenesUt);

            DataSet visszatoltott = SqliteDataSetTarolo.Betolt(ideiglenesUt);
            // A non-null result describes the first difference found, and it is put into the
            // exception message.
            string? elter = SqliteDataSetTarolo.KeresElterest(masolat, visszatoltott);
            if (elter != null)
                throw new InvalidDataException("Az SQLite-visszatöltés eltér az elmentett DataSettől.\r\n\r\n" + elter);

            CsereCelFajlra(ideiglenesUt, utvonal);
        }
        catch
        {
            TorolHaLetezik(ideiglenesUt);
            throw;
        }
    }

    private static void CsereCelFajlra(string ideiglenesUt, string celUt)
    {
        // With no existing target a plain move is enough. Otherwise File.Replace swaps the files
        // and keeps the old target as a backup, and that backup is then deleted on a best-effort
        // basis.
        if (!File.Exists(celUt))
        {
            File.Move(ideiglenesUt, celUt);
            return;
        }

        string reszletesBackup = celUt + ".replace_backup";
        TorolHaLetezik(reszletesBackup);
        File.Replace(ideiglenesUt, celUt, reszletesBackup, true);
        try
        {
            TorolHaLetezik(reszletesBackup);
        }
        catch
        {
            // A failed backup cleanup is non-fatal.
        }
    }

    private static void TorolHaLetezik(string fajlUt)
    {
        if (File.Exists(fajlUt)) File.Delete(fajlUt);
    }
}
