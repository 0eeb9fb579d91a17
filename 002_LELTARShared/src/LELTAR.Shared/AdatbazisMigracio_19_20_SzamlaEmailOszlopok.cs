using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_19_20_SzamlaEmailOszlopok : IAdatbazisMigracio
    {
        public int ForrasVerzio => 19;

        public int CelVerzio => 20;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            // This command serves only the email_allapot ALTER. HozzaadNullable and OszlopLetezik
            // create their own commands on the same transaction.
            parancs.Transaction = tranzakcio;

            if (!OszlopLetezik(kapcsolat, tranzakcio, "email_allapot"))
            {
                // SQLite accepts NOT NULL in ADD COLUMN only together with a non-null default.
                // Every row that already exists gets 'nem_kuldott'.
                parancs.CommandText = "ALTER TABLE \"szamlak\" ADD COLUMN \"email_allapot\" TEXT NOT NULL DEFAULT 'nem_kuldott';";
                parancs.ExecuteNonQuery();
            }

            HozzaadNullable(kapcsolat, tranzakcio, "email_cim", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "email_kuldve", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "email_hiba", "TEXT");
        }

        private static void HozzaadNullable(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string oszlopNev,
            string sqliteTipus)
        {
            if (OszlopLetezik(kapcsolat, tranzakcio, oszlopNev))
            {
                return;
            }

            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = $"ALTER TABLE \"szamlak\" ADD COLUMN \"{oszlopNev.Replace("\"", "\"\"")}\" {sqliteTipus} NULL;";
            parancs.ExecuteNonQuery();
        }

        private static bool OszlopLetezik(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string oszlopNev)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "SELECT 1 FROM pragma_table_info('szamlak') WHERE name = $oszlop_nev LIMIT 1;";
            parancs.Parameters.AddWithValue("$oszlop_nev", oszlopNev);
            return parancs.ExecuteScalar() != null;
        }
    }
}
