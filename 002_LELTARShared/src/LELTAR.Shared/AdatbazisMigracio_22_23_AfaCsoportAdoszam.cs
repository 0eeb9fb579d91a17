/*
 * Adds a nullable TEXT column to two tables: afa_csoport_adoszam to partnerek and
 * vevo_afa_csoport_adoszam to szamlak. Either one is skipped if it already exists. Unlike the
 * single-table steps, both helpers take the table name as an argument.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_22_23_AfaCsoportAdoszam : IAdatbazisMigracio
    {
        public int ForrasVerzio => 22;

        public int CelVerzio => 23;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            HozzaadNullable(kapcsolat, tranzakcio, "partnerek", "afa_csoport_adoszam", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "szamlak", "vevo_afa_csoport_adoszam", "TEXT");
        }

        private static void HozzaadNullable(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string tablaNev,
            string oszlopNev,
            string sqliteTipus)
        {
            if (OszlopLetezik(kapcsolat, tranzakcio, tablaNev, oszlopNev))
            {
                return;
            }

            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            // Embedded double quotes are doubled in both the table name and the column name. The
            // type is appended verbatim, and with no DEFAULT, rows that already exist get NULL.
            parancs.CommandText =
                $"ALTER TABLE \"{tablaNev.Replace("\"", "\"\"")}\" " +
                $"ADD COLUMN \"{oszlopNev.Replace("\"", "\"\"")}\" {sqliteTipus} NULL;";
            parancs.ExecuteNonQuery();
        }

        private static bool OszlopLetezik(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string tablaNev,
            string oszlopNev)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "SELECT 1 FROM pragma_table_info($tabla_nev) WHERE name = $oszlop_nev LIMIT 1;";
            parancs.Parameters.AddWithValue("$tabla_nev", tablaNev);
            parancs.Parameters.AddWithValue("$oszlop_nev", oszlopNev);
            return parancs.ExecuteScalar() != null;
        }
    }
}
