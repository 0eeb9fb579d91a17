/*
 * Adds the request_id and technical_user text columns to nav_tranzakciok, the table created in the
 * 5 → 6 step. Both ALTERs run in the caller's transaction, and existing rows receive the default.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    /// <summary>
    /// 8. → 9.: offline NAV-outbox mechanizmus.
    /// </summary>
    public sealed class AdatbazisMigracio_8_9_NavOutbox : IAdatbazisMigracio
    {
        public int ForrasVerzio => 8;
        public int CelVerzio => 9;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = @"ALTER TABLE ""nav_tranzakciok"" ADD COLUMN ""request_id"" TEXT NOT NULL DEFAULT '';";
            parancs.ExecuteNonQuery();
            parancs.CommandText = @"ALTER TABLE ""nav_tranzakciok"" ADD COLUMN ""technical_user"" TEXT NOT NULL DEFAULT '';";
            parancs.ExecuteNonQuery();
        }
    }
}
