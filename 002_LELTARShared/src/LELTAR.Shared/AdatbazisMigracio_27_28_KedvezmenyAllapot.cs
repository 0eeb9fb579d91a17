using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_27_28_KedvezmenyAllapot : IAdatbazisMigracio
    {
        public int ForrasVerzio => 27;

        public int CelVerzio => 28;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            HozzaadOszlopot(
                kapcsolat,
                tranzakcio,
                "tranzakciok",
                "eredeti_brutto_egysegar",
                "TEXT NULL");
            // NOT NULL here needs the DEFAULT 0, since SQLite rejects ADD COLUMN NOT NULL without
            // a non-null default. Rows that already exist read 0.
            HozzaadOszlopot(
                kapcsolat,
                tranzakcio,
                "tranzakciok",
                "kedvezmeny_egyedi",
                "INTEGER NOT NULL DEFAULT 0");
            HozzaadOszlopot(
                kapcsolat,
                tranzakcio,
                "tranzakciok",
                "fizetett_osszeg",
                "TEXT NULL");
            HozzaadOszlopot(
                kapcsolat,
                tranzakcio,
                "tranzakciok",
                "arkulonbozet",
                "INTEGER NOT NULL DEFAULT 0");
            HozzaadOszlopot(
                kapcsolat,
                tranzakcio,
                "szallitolevelek",
                "altalanos_kedvezmeny_szazalek",
                "TEXT NULL");
        }

        /// <summary>
        /// tipusDefinicio is appended verbatim after the quoted column name. For example, "TEXT
        /// NULL" yields ADD COLUMN "fizetett_osszeg" TEXT NULL;. Table and column names are placed
        /// inside double quotes as given.
        /// </summary>
        private static void HozzaadOszlopot(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string tablaNev,
            string oszlopNev,
            string tipusDefinicio)
        {
            if (OszlopLetezik(kapcsolat, tranzakcio, tablaNev, oszlopNev))
            {
                return;
            }

            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                $"ALTER TABLE \"{tablaNev}\" " +
                $"ADD COLUMN \"{oszlopNev}\" {tipusDefinicio};";
            parancs.ExecuteNonQuery();
        }

        /// <summary>
        /// Both names are bound as parameters. ExecuteScalar yields null when no column row
        /// matches, which happens when the column is missing or the table does not exist.
        /// </summary>
        private static bool OszlopLetezik(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string tablaNev,
            string oszlopNev)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "SELECT 1 FROM pragma_table_info($tabla_nev) " +
                "WHERE name = $oszlop_nev LIMIT 1;";
            parancs.Parameters.AddWithValue("$tabla_nev", tablaNev);
            parancs.Parameters.AddWithValue("$oszlop_nev", oszlopNev);
            return parancs.ExecuteScalar() != null;
        }
    }
}
