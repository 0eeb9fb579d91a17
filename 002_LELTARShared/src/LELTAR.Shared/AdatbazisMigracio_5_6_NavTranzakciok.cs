/*
 * Creates the nav_tranzakciok table for the 5 → 6 step. The plain CREATE TABLE, with no IF NOT
 * EXISTS, throws if the table already exists. The 8 → 9 step later adds columns to this table.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    /// <summary>
    /// 5. → 6.: a NAV-tranzakciók nav_tranzakciok táblája.
    /// </summary>
    public sealed class AdatbazisMigracio_5_6_NavTranzakciok : IAdatbazisMigracio
    {
        public int ForrasVerzio => 5;
        public int CelVerzio => 6;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            // Only the __leltar_sorrend key is NOT NULL; every other column accepts null.
            parancs.CommandText =
                @"CREATE TABLE ""nav_tranzakciok"" (""__leltar_sorrend"" INTEGER NOT NULL PRIMARY KEY, ""nav_tranzakcio_id"" INTEGER, ""szamla_id"" INTEGER, ""transaction_id"" TEXT, ""muvelet"" TEXT, ""letrehozva"" TEXT, ""frissitve"" TEXT, ""allapot"" TEXT, ""validacios_uzenetek"" TEXT, ""bekuldes_valasz_xml"" TEXT, ""statusz_valasz_xml"" TEXT, ""technikai_hiba"" TEXT);";
            parancs.ExecuteNonQuery();
        }
    }
}
