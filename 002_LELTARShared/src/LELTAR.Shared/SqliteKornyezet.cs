/*
 * Runs the SQLite provider's one-time native initialisation and builds connections that always
 * pass through it first; each returned connection is unopened, with a private cache and pooling
 * off.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

public static class SqliteKornyezet
{
    private static readonly object InicializalasZar = new();
    private static bool _inicializalva;

    public static void BiztositInicializalast()
    {
        // Double-checked: the unlocked read skips the lock once set, and the second check inside
        // stops two threads from both calling Init.
        if (_inicializalva)
            return;

        lock (InicializalasZar)
        {
            if (_inicializalva)
                return;

            SQLitePCL.Batteries_V2.Init();
            _inicializalva = true;
        }
    }

    public static SqliteConnection LetrehozKapcsolat(string adatbazisUt, SqliteOpenMode megnyitasiMod)
    {
        BiztositInicializalast();

        var kapcsolatBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = adatbazisUt,
            Mode = megnyitasiMod,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };

        return new SqliteConnection(kapcsolatBuilder.ToString());
    }
}
