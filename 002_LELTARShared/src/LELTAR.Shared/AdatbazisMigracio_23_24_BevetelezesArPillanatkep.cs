using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_23_24_BevetelezesArPillanatkep : IAdatbazisMigracio
    {
        public int ForrasVerzio => 23;

        public int CelVerzio => 24;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            HozzaadNullableDecimal(kapcsolat, tranzakcio, "korabbi_netto_beszerzesi_egysegar");
            HozzaadNullableDecimal(kapcsolat, tranzakcio, "regi_brutto_eladasi_egysegar");
            HozzaadNullableDecimal(kapcsolat, tranzakcio, "uj_brutto_eladasi_egysegar");
        }

        /// <summary>
        /// Despite the helper's name, the column type is fixed to TEXT NULL, so the values are
        /// stored as text; rows present before the step get NULL. Only the column name is escaped
        /// by doubling double quotes, because the table name is fixed.
        /// </summary>
        private static void HozzaadNullableDecimal(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string oszlopNev)
        {
            if (OszlopLetezik(kapcsolat, tranzakcio, oszlopNev))
            {
                return;
            }

            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                $"ALTER TABLE \"bevetelezes_tetelek\" " +
                $"ADD COLUMN \"{oszlopNev.Replace("\"", "\"\"")}\" TEXT NULL;";
            parancs.ExecuteNonQuery();
        }

        private static bool OszlopLetezik(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string oszlopNev)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "SELECT 1 FROM pragma_table_info('bevetelezes_tetelek') WHERE name = $oszlop_nev LIMIT 1;";
            parancs.Parameters.AddWithValue("$oszlop_nev", oszlopNev);
            return parancs.ExecuteScalar() != null;
        }
    }
}
