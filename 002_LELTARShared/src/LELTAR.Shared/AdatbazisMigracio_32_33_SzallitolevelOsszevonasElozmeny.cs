using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A szállítólevelek összevonási előzményének oszlopa.
public sealed class AdatbazisMigracio_32_33_SzallitolevelOsszevonasElozmeny : IAdatbazisMigracio
{
    public int ForrasVerzio => 32;
    public int CelVerzio => 33;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using (SqliteCommand keresParancs = kapcsolat.CreateCommand())
        {
            keresParancs.Transaction = tranzakcio;
            keresParancs.CommandText = @"SELECT 1
FROM pragma_table_info('szallitolevelek')
WHERE name = 'osszevonas_elozmeny_json' LIMIT 1;";
            // A non-null scalar means the lookup found the column.
            if (keresParancs.ExecuteScalar() is not null)
            {
                return;
            }
        }

        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = @"ALTER TABLE ""szallitolevelek"" ADD COLUMN ""osszevonas_elozmeny_json"" TEXT NULL;";
        _ = parancs.ExecuteNonQuery();
    }
}
