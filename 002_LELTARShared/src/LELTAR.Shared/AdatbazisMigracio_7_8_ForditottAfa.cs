/*
 * Adds a NOT NULL afa_jelleg text column to tranzakciok. Existing rows receive the declared
 * default, which SQLite requires for a NOT NULL added column.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    /// <summary>
    /// 7. → 8.: fordított áfa jellegű pénzügyi tranzakciók.
    /// </summary>
    public sealed class AdatbazisMigracio_7_8_ForditottAfa : IAdatbazisMigracio
    {
        public int ForrasVerzio => 7;
        public int CelVerzio => 8;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = @"ALTER TABLE ""tranzakciok"" ADD COLUMN ""afa_jelleg"" TEXT NOT NULL DEFAULT '';";
            parancs.ExecuteNonQuery();
        }
    }
}
