using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A leltar tábla ertek oszlopának eltávolítása, ha létezik.
public sealed class AdatbazisMigracio_30_31_LeltarErtekEltavolitas : IAdatbazisMigracio
{
    public int ForrasVerzio => 30;
    public int CelVerzio => 31;

    /// <summary>
    /// This step does nothing when the leltar table has no ertek column.
    /// </summary>
    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using (SqliteCommand keresParancs = kapcsolat.CreateCommand())
        {
            keresParancs.Transaction = tranzakcio;
            keresParancs.CommandText =
                "SELECT 1 FROM pragma_table_info($tabla_nev) WHERE name = $oszlop_nev LIMIT 1;";
            _ = keresParancs.Parameters.AddWithValue("$tabla_nev", "leltar");
            _ = keresParancs.Parameters.AddWithValue("$oszlop_nev", "ertek");
            // No row means there is nothing to drop. Without this return, DROP COLUMN would fail
            // on a database that already lacks the column.
            if (keresParancs.ExecuteScalar() is null)
            {
                return;
            }
        }

        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = "ALTER TABLE \"leltar\" DROP COLUMN \"ertek\";";
        _ = parancs.ExecuteNonQuery();
    }
}
