/*
 * Adds five TEXT NOT NULL columns that default to 'ismeretlen': two on nyugtak and three on
 * szamlak. Rows that already exist start with that value.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_1_2_BizonylatKimenetiAllapotok : IAdatbazisMigracio
    {
        public int ForrasVerzio => 1;
        public int CelVerzio => 2;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            HozzaadAllapotOszlopot(kapcsolat, tranzakcio, "nyugtak", "dokumentum_allapot");
            HozzaadAllapotOszlopot(kapcsolat, tranzakcio, "nyugtak", "nyomtatasi_allapot");
            HozzaadAllapotOszlopot(kapcsolat, tranzakcio, "szamlak", "dokumentum_allapot");
            HozzaadAllapotOszlopot(kapcsolat, tranzakcio, "szamlak", "nyomtatasi_allapot");
            HozzaadAllapotOszlopot(kapcsolat, tranzakcio, "szamlak", "nav_allapot");
        }

        /// <summary>
        /// There is no existence check here. The step expects none of the five columns to be
        /// present, and ALTER TABLE throws on one that already exists.
        /// </summary>
        private static void HozzaadAllapotOszlopot(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string tablaNev,
            string oszlopNev)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = $"ALTER TABLE \"{tablaNev}\" ADD COLUMN \"{oszlopNev}\" TEXT NOT NULL DEFAULT 'ismeretlen';";
            parancs.ExecuteNonQuery();
        }
    }
}
