/*
 * Extends szamlak with 22 nullable columns: 21 TEXT and one INTEGER. Vegrehajt passes each name to
 * HozzaadNullable. HozzaadNullable first asks OszlopLetezik and issues ALTER TABLE only for a
 * column that is still missing. Because of that check, running the step again over a partly
 * upgraded table skips the columns that are already there. Every command is bound to the caller's
 * transaction.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_18_19_SzamlaPillanatkep : IAdatbazisMigracio
    {
        public int ForrasVerzio => 18;

        public int CelVerzio => 19;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            HozzaadNullable(kapcsolat, tranzakcio, "teljesites_datum", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "fizetesi_hatarido", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "pillanatkep_rogzitve", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "pillanatkep_forras", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "kibocsato_nev", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "kibocsato_orszag", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "kibocsato_iranyitoszam", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "kibocsato_varos", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "kibocsato_cim", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "kibocsato_adoszam", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "kibocsato_bankszamla", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "kibocsato_telefon", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "kibocsato_email", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "vevo_nev", "TEXT");
            // vevo_maganszemely is the only INTEGER column in this step; all the others are TEXT.
            HozzaadNullable(kapcsolat, tranzakcio, "vevo_maganszemely", "INTEGER");
            HozzaadNullable(kapcsolat, tranzakcio, "vevo_adoszam", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "vevo_eu_adoszam", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "vevo_orszag", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "vevo_iranyitoszam", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "vevo_varos", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "vevo_cim", "TEXT");
            HozzaadNullable(kapcsolat, tranzakcio, "vevo_email", "TEXT");
        }

        /// <summary>
        /// Adds the column without NOT NULL or DEFAULT, so rows that already exist get NULL in it.
        /// Embedded double quotes in the name are doubled so the name stays one quoted identifier.
        /// sqliteTipus is inserted verbatim after it.
        /// </summary>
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
            // Microsoft.Data.Sqlite requires a command on a connection with an open transaction to
            // name that transaction; otherwise execution throws.
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                $"ALTER TABLE \"szamlak\" ADD COLUMN \"{oszlopNev.Replace("\"", "\"\"")}\" {sqliteTipus} NULL;";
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
