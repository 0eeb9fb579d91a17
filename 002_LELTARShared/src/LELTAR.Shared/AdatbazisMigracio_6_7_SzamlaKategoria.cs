/*
 * Adds a NOT NULL szamla_kategoria column to szamlak. SQLite gives every existing row the default
 * 'NORMAL', and needs that default to add a NOT NULL column.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    /// <summary>
    /// 6. → 7.: számla kategória (alapból NORMAL).
    /// </summary>
    public sealed class AdatbazisMigracio_6_7_SzamlaKategoria : IAdatbazisMigracio
    {
        public int ForrasVerzio => 6;
        public int CelVerzio => 7;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = @"ALTER TABLE ""szamlak"" ADD COLUMN ""szamla_kategoria"" TEXT NOT NULL DEFAULT 'NORMAL';";
            parancs.ExecuteNonQuery();
        }
    }
}
