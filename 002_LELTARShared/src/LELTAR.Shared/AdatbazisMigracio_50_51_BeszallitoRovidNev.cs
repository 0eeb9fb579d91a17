using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    /// <summary>
    /// 50. → 51.: partner törzsből képzett beszállító rövid neve.
    /// </summary>
    public sealed class AdatbazisMigracio_50_51_BeszallitoRovidNev : IAdatbazisMigracio
    {
        public int ForrasVerzio => 50;

        public int CelVerzio => 51;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "SELECT 1 FROM pragma_table_info('partnerek') WHERE name = 'rovid_nev' COLLATE NOCASE;";
            // ExecuteScalar yields null only when no row matched, meaning the column is absent.
            if (parancs.ExecuteScalar() != null)
            {
                return;
            }

            parancs.CommandText = "ALTER TABLE partnerek ADD COLUMN rovid_nev TEXT NULL;";
            parancs.ExecuteNonQuery();
        }
    }
}
