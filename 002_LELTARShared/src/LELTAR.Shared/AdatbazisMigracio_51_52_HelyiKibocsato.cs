using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    /// <summary>
    /// 51. → 52.: helyi kibocsátó tábla és a nyugták kibocsátó-adatai.
    /// </summary>
    public sealed class AdatbazisMigracio_51_52_HelyiKibocsato : IAdatbazisMigracio
    {
        public int ForrasVerzio => 51;
        public int CelVerzio => 52;

        public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "CREATE TABLE IF NOT EXISTS kibocsato (\n" +
                "  __leltar_sorrend INTEGER NOT NULL PRIMARY KEY,\n" +
                "  id INTEGER, adotorzs TEXT, nev TEXT, adoszam TEXT, iranyitoszam TEXT, varos TEXT,\n" +
                "  cim TEXT, bankszamla TEXT, orszag TEXT, telefon TEXT, email TEXT, kozos_ceg_id TEXT,\n" +
                "  revizio INTEGER);";
            parancs.ExecuteNonQuery();

            foreach (var oszlop in new[] { "nev", "orszag", "iranyitoszam", "varos", "cim", "adoszam", "bankszamla", "telefon", "email" })
            {
                // A null scalar means no matching column row, which triggers the ALTER below.
                parancs.CommandText = "SELECT 1 FROM pragma_table_info('nyugtak') WHERE name = 'kibocsato_" + oszlop + "';";
                if (parancs.ExecuteScalar() == null)
                {
                    parancs.CommandText = "ALTER TABLE nyugtak ADD COLUMN kibocsato_" + oszlop + " TEXT NULL;";
                    parancs.ExecuteNonQuery();
                }
            }
        }
    }
}
