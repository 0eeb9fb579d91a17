/*
 * Creates the offline_szallitolevel_atvetelek table if it does not already exist. Apart from the
 * rowid-alias key, every column is NOT NULL, so each insert must supply all six values.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_52_53_OfflineSzallitolevelAtvetelek : IAdatbazisMigracio
    {
        public int ForrasVerzio => 52;
        public int CelVerzio => 53;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "CREATE TABLE IF NOT EXISTS offline_szallitolevel_atvetelek (\n" +
                "  __leltar_sorrend INTEGER NOT NULL PRIMARY KEY,\n" +
                "  azonosito TEXT NOT NULL, hatokor TEXT NOT NULL, adotorzs TEXT NOT NULL,\n" +
                "  bizonylatszam TEXT NOT NULL, sha256 TEXT NOT NULL, szallitolevel_id INTEGER NOT NULL);";
            parancs.ExecuteNonQuery();
        }
    }
}
