/*
 * Runs a separate command-line check mode in place of the normal window startup whenever any
 * argument starts with the import-trial prefix. It accepts only one exact argument, in one of two
 * modes, and only in the matching program variant. It takes the same single-instance lock the
 * application uses for the active database path. In preparation mode it first runs the full
 * active-database load. Both modes then check SQLite integrity and print a one-line JSON summary
 * to standard output. Any failure prints only the exception message to standard error and sets
 * exit code 12.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    internal static class ImportKiserletInditas
    {
        /// <summary>
        /// Returns false only when no argument has the prefix, so the caller continues normal
        /// startup. Otherwise it returns true with code 0 on success or 12 on any exception, so the
        /// UI never starts in this mode.
        /// </summary>
        internal static bool TryKezel(string[] args, out int code)
        {
            code = 0;
            // The match is an ordinal prefix test, so an argument such as "--import-kiserlet-x" is
            // claimed here and then rejected with code 12 by the exact-value check below, instead
            // of falling through to normal startup.
            if (!args.Any(a => a.StartsWith("--import-kiserlet", StringComparison.Ordinal)))
            {
                return false;
            }

            try
            {
                if (!LeltarProgramValtozatKezelo.ImportKiserlet
                    || !LeltarProgramValtozatKezelo.Felhasznaloi)
                {
                    throw new InvalidOperationException("Ez nem a külön importkísérleti programcsomag.");
                }

                // Exactly one argument is allowed, so even two valid mode arguments together are
                // rejected.
                if (args.Length != 1
                    || args[0] is not "--import-kiserlet-elokeszites"
                        and not "--import-kiserlet-ellenorzes")
                {
                    throw new ArgumentException("Ismeretlen importkísérleti indítás.");
                }

                var celUt = LeltarKozosUtvonalak.AktivAdatbazisCelUt;
                VisszavaltasiFajlok.EllenorizUtat(celUt);
                // The mutex name is derived from the same database path through the method App
                // uses. A running normal instance on that database therefore leaves Megszerezve
                // false. The lock is held until the end of the try block.
                using var indito = EgyPeldanyosAlkalmazasZar.Letrehoz(
                    App.SzamitEgyPeldanyosMutexNevet(celUt));
                if (!indito.Megszerezve)
                {
                    throw new InvalidOperationException(
                        "Az importkísérleti adatbázist már használja egy program.");
                }

                if (args[0] == "--import-kiserlet-elokeszites")
                {
                    // Only success or failure of this load is used here: the loaded object is
                    // disposed at once, and a failure message becomes an InvalidDataException that
                    // ends with code 12.
                    if (!AktivAdatbazisFajlKezelo.TryLoadActiveDatabase(
                        out var betoltott,
                        out var hiba))
                    {
                        throw new InvalidDataException(hiba);
                    }

                    betoltott.Dispose();
                }

                // The integrity check runs in both modes before the dataset is read.
                VisszavaltasiProgramIndito.EllenorizSajatSqliteSertetlenseget(celUt);
                using var adatok = SqliteDataSetTarolo.Betolt(celUt);
                // The JSON property names are the anonymous member names as written. adatHely is
                // the grandparent of the database file, so a file at C:\a\b\x.db gives C:\a. If
                // either table is missing, the null-forgiving access throws and ends with code 12.
                var valasz = new
                {
                    ok = true,
                    programVerzio = LeltarProgramValtozatKezelo.MegjelenitettVerzio,
                    adatbazis = celUt,
                    adatHely = Path.GetDirectoryName(Path.GetDirectoryName(celUt)),
                    koezosBeallitasHely = LeltarKozosUtvonalak.KozosBeallitasKonyvtarUt,
                    cegtar = SzamlakibocsatoBeallitasTarolo.KozosCegtarUt(),
                    hitelesites = NavHitelesitesiAdatTarolo.FajlUt(NavKornyezet.Teszt),
                    sqliteSemaVerzio = SqliteDataSetTarolo.OlvasSemaVerziot(celUt),
                    leltarTetelek = adatok.Tables["leltar"]!.Rows.Count,
                    tranzakciok = adatok.Tables["tranzakciok"]!.Rows.Count,
                    egyPeldanyosMutex = App.SzamitEgyPeldanyosMutexNevet(celUt)
                };
                Console.Out.WriteLine(JsonSerializer.Serialize(valasz));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                code = 12;
            }

            return true;
        }
    }
}
