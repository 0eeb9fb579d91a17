/*
 * Adds a NOT NULL integer fad column to leltar. Every existing row reads 0 through the declared
 * default.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    /// <summary>
    /// 9. → 10.: a raktári termék "Fad" belső jelzőoszlopa.
    /// </summary>
    public sealed class AdatbazisMigracio_9_10_TermekFad : IAdatbazisMigracio
    {
        public int ForrasVerzio => 9;
        public int CelVerzio => 10;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = @"ALTER TABLE ""leltar"" ADD COLUMN ""fad"" INTEGER NOT NULL DEFAULT 0;";
            parancs.ExecuteNonQuery();
        }
    }
}
