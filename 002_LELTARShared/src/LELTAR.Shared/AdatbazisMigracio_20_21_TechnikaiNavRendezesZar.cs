/*
 * Adds technikai_nav_rendezes_zarolt to szamlak as INTEGER NOT NULL DEFAULT 0, so every existing
 * row reads 0. The step returns early when the column is already present.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigracio_20_21_TechnikaiNavRendezesZar : IAdatbazisMigracio
    {
        public int ForrasVerzio => 20;

        public int CelVerzio => 21;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            if (OszlopLetezik(kapcsolat, tranzakcio))
            {
                return;
            }

            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "ALTER TABLE \"szamlak\" " +
                "ADD COLUMN \"technikai_nav_rendezes_zarolt\" INTEGER NOT NULL DEFAULT 0;";
            parancs.ExecuteNonQuery();
        }

        private static bool OszlopLetezik(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "PRAGMA table_info(\"szamlak\");";

            using SqliteDataReader olvaso = parancs.ExecuteReader();
            while (olvaso.Read())
            {
                if (olvaso.GetString(1) == "technikai_nav_rendezes_zarolt")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
