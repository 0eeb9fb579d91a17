/*
 * Rebuilds termek_cikkszamok as a new table with five declared columns and copies every row into
 * it in __leltar_sorrend order. It then drops the old table and renames the new one into its
 * place. All four statements sit in one CommandText, which runs in sequence within the caller's
 * transaction.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_24_25_CikkszamBeszallitoKapcsolat : IAdatbazisMigracio
    {
        public int ForrasVerzio => 24;

        public int CelVerzio => 25;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            // The copy fails in three cases: the old table lacks a listed column, it holds NULL
            // where NOT NULL is declared, or it repeats a termek_cikkszam_id, which the new table
            // declares UNIQUE. Dropping the old table also drops its indexes and triggers.
            parancs.CommandText =
                "CREATE TABLE \"termek_cikkszamok_25\" (" +
                "\"__leltar_sorrend\" INTEGER NOT NULL PRIMARY KEY, " +
                "\"termek_cikkszam_id\" INTEGER NOT NULL UNIQUE, " +
                "\"termek_id\" INTEGER NOT NULL, " +
                "\"eredeti_cikkszam\" TEXT NOT NULL, " +
                "\"beszallito_id\" INTEGER NULL);" +
                "INSERT INTO \"termek_cikkszamok_25\" " +
                "(\"__leltar_sorrend\", \"termek_cikkszam_id\", \"termek_id\", \"eredeti_cikkszam\", \"beszallito_id\") " +
                "SELECT \"__leltar_sorrend\", \"termek_cikkszam_id\", \"termek_id\", \"eredeti_cikkszam\", \"beszallito_id\" " +
                "FROM \"termek_cikkszamok\" ORDER BY \"__leltar_sorrend\";" +
                "DROP TABLE \"termek_cikkszamok\";" +
                "ALTER TABLE \"termek_cikkszamok_25\" RENAME TO \"termek_cikkszamok\";";
            parancs.ExecuteNonQuery();
        }
    }
}
