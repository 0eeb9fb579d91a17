/*
 * Gives every leltar row a sajat_vonalkod value and rewrites the vonalkod table to match. After
 * adding the column if it is missing, Vegrehajt loads leltar and vonalkod into an in-memory
 * DataSet and hands it to SajatVonalkodKezelo.ElokeszitRegiAdatokatMigraciohoz. It then writes the
 * DataSet's leltar codes back row by row and replaces the whole vonalkod table with the rows that
 * remain. The DataSet is the only state the steps share, and the write-backs store only what it
 * holds after the Kezelo call. BiztositEgyediIndexet runs last, so it sees the data as rewritten.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_25_26_SajatVonalkod : IAdatbazisMigracio
    {
        /// <summary>
        /// Stored position column. vonalkod rows are read in this order and renumbered by it when
        /// they are rewritten.
        /// </summary>
        private const string SorrendOszlop = "__leltar_sorrend";

        public int ForrasVerzio => 25;
        public int CelVerzio => 26;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            // LetezikOszlop matches names case-insensitively. When the column is missing, NOT NULL
            // DEFAULT '' fills every existing row with the empty string.
            if (!LetezikOszlop(kapcsolat, tranzakcio, "leltar", "sajat_vonalkod"))
            {
                Vegrehajt(
                    kapcsolat,
                    tranzakcio,
                    "ALTER TABLE \"leltar\" ADD COLUMN \"sajat_vonalkod\" TEXT NOT NULL DEFAULT '';");
            }

            // The load must come after the column is added, because its leltar SELECT names
            // sajat_vonalkod.
            DataSet adatbazis = BetoltAzonositoAdatokat(kapcsolat, tranzakcio);
            SajatVonalkodKezelo.ElokeszitRegiAdatokatMigraciohoz(adatbazis);
            FrissitSajatKodokat(kapcsolat, tranzakcio, adatbazis);
            UjrairKulsoKodokat(kapcsolat, tranzakcio, adatbazis);
            SajatVonalkodKezelo.BiztositEgyediIndexet(kapcsolat, tranzakcio);
        }

        /// <summary>
        /// Builds a DataSet named SajatVonalkodMigracio with two tables. The leltar table holds
        /// azonosito as primary key, nev and sajat_vonalkod. The vonalkod table holds
        /// __leltar_sorrend, kod and sorsz. Both are filled from the database in __leltar_sorrend
        /// order. A repeated azonosito makes Rows.Add throw ConstraintException because of the
        /// primary key.
        /// </summary>
        internal static DataSet BetoltAzonositoAdatokat(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio)
        {
            DataSet adatbazis = new DataSet("SajatVonalkodMigracio");

            DataTable leltarTabla = new DataTable("leltar");
            DataColumn azonositoOszlop = leltarTabla.Columns.Add("azonosito", typeof(int));
            leltarTabla.Columns.Add("nev", typeof(string));
            DataColumn sajatKodOszlop = leltarTabla.Columns.Add(
                "sajat_vonalkod",
                typeof(string));
            // sajat_vonalkod may not hold DBNull in the DataTable, so a NULL read from the
            // database is stored as the empty string instead.
            sajatKodOszlop.AllowDBNull = false;
            sajatKodOszlop.DefaultValue = string.Empty;
            leltarTabla.PrimaryKey = [azonositoOszlop];
            adatbazis.Tables.Add(leltarTabla);

            DataTable vonalkodTabla = new DataTable("vonalkod");
            vonalkodTabla.Columns.Add(SorrendOszlop, typeof(int));
            vonalkodTabla.Columns.Add("kod", typeof(string));
            vonalkodTabla.Columns.Add("sorsz", typeof(int));
            adatbazis.Tables.Add(vonalkodTabla);

            using (SqliteCommand leltarParancs = kapcsolat.CreateCommand())
            {
                leltarParancs.Transaction = tranzakcio;
                leltarParancs.CommandText =
                    "SELECT \"azonosito\", \"nev\", \"sajat_vonalkod\" " +
                    "FROM \"leltar\" ORDER BY \"__leltar_sorrend\";";
                using SqliteDataReader olvaso = leltarParancs.ExecuteReader();
                while (olvaso.Read())
                {
                    DataRow sor = leltarTabla.NewRow();
                    sor["azonosito"] = olvaso.GetInt32(0);
                    // nev keeps DBNull when the database value is NULL, unlike the code column
                    // next to it.
                    sor["nev"] = olvaso.IsDBNull(1) ? DBNull.Value : olvaso.GetString(1);
                    sor["sajat_vonalkod"] = olvaso.IsDBNull(2)
                        ? string.Empty
                        : olvaso.GetString(2);
                    leltarTabla.Rows.Add(sor);
                }
            }

            using (SqliteCommand kodParancs = kapcsolat.CreateCommand())
            {
                kodParancs.Transaction = tranzakcio;
                kodParancs.CommandText =
                    "SELECT \"__leltar_sorrend\", \"kod\", \"sorsz\" FROM \"vonalkod\" " +
                    "ORDER BY \"__leltar_sorrend\";";
                using SqliteDataReader olvaso = kodParancs.ExecuteReader();
                while (olvaso.Read())
                {
                    // A NULL kod becomes the empty string. Position and sorsz are read as integers
                    // in the order the SELECT lists them.
                    vonalkodTabla.Rows.Add(
                        olvaso.GetInt32(0),
                        olvaso.IsDBNull(1) ? string.Empty : olvaso.GetString(1),
                        olvaso.GetInt32(2));
                }
            }

            return adatbazis;
        }

        /// <summary>
        /// Updates sajat_vonalkod for each DataTable leltar row, matched by azonosito, using one
        /// prepared command whose two parameters are reset for each row. Each UPDATE must touch
        /// exactly one row. An azonosito missing from the database gives a count of 0, which throws
        /// InvalidOperationException naming that id.
        /// </summary>
        internal static void FrissitSajatKodokat(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            DataSet adatbazis)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "UPDATE \"leltar\" SET \"sajat_vonalkod\" = $kod " +
                "WHERE \"azonosito\" = $termek_id;";

            SqliteParameter kodParameter = parancs.Parameters.Add("$kod", SqliteType.Text);
            SqliteParameter termekParameter = parancs.Parameters.Add(
                "$termek_id",
                SqliteType.Integer);
            parancs.Prepare();

            DataTable leltarTabla = adatbazis.Tables["leltar"]!;
            foreach (DataRow sor in leltarTabla.Rows)
            {
                kodParameter.Value = sor["sajat_vonalkod"];
                termekParameter.Value = sor["azonosito"];
                if (parancs.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        "A saját vonalkód nem menthető a(z) #" +
                        sor["azonosito"]?.ToString() +
                        " termékhez.");
                }
            }
        }

        /// <summary>
        /// Empties vonalkod, then inserts the DataTable rows that are neither Deleted nor Detached,
        /// ordered by their old __leltar_sorrend and renumbered from 0. Example: old positions 3, 7
        /// and 9, with the row at 7 deleted, are written as 0 and 1. Convert.ToInt32 throws on a
        /// DBNull position, so every remaining row needs one.
        /// </summary>
        private static void UjrairKulsoKodokat(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            DataSet adatbazis)
        {
            Vegrehajt(kapcsolat, tranzakcio, "DELETE FROM \"vonalkod\";");

            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "INSERT INTO \"vonalkod\" " +
                "(\"__leltar_sorrend\", \"kod\", \"sorsz\") " +
                "VALUES ($sorrend, $kod, $termek_id);";

            SqliteParameter sorrendParameter = parancs.Parameters.Add(
                "$sorrend",
                SqliteType.Integer);
            SqliteParameter kodParameter = parancs.Parameters.Add("$kod", SqliteType.Text);
            SqliteParameter termekParameter = parancs.Parameters.Add(
                "$termek_id",
                SqliteType.Integer);
            parancs.Prepare();

            int ujSorrend = 0;
            IEnumerable<DataRow> kodok = adatbazis.Tables["vonalkod"]!.Rows
                .Cast<DataRow>()
                .Where(egySor => egySor.RowState != DataRowState.Deleted &&
                    egySor.RowState != DataRowState.Detached)
                .OrderBy(egySor => Convert.ToInt32(egySor[SorrendOszlop]));

            foreach (DataRow sor in kodok)
            {
                sorrendParameter.Value = ujSorrend++;
                kodParameter.Value = sor["kod"];
                // The sorsz value goes into the parameter named $termek_id, which the INSERT
                // places in the sorsz column.
                termekParameter.Value = sor["sorsz"];
                parancs.ExecuteNonQuery();
            }
        }

        private static bool LetezikOszlop(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string tablaNev,
            string oszlopNev)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = $"PRAGMA table_info(\"{tablaNev}\");";

            using SqliteDataReader olvaso = parancs.ExecuteReader();
            while (olvaso.Read())
            {
                if (string.Equals(
                    olvaso.GetString(1),
                    oszlopNev,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs one SQL statement with no parameters on the caller's transaction. This overload
        /// differs from the interface method only by its extra sql argument.
        /// </summary>
        private static void Vegrehajt(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            string sql)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = sql;
            parancs.ExecuteNonQuery();
        }
    }
}
