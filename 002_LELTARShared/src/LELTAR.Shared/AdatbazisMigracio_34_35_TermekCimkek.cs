using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A termékcímkék JSON-oszlopa a leltar táblában.
public sealed class AdatbazisMigracio_34_35_TermekCimkek : IAdatbazisMigracio
{
    public int ForrasVerzio => 34;
    public int CelVerzio => 35;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
@"SELECT 1
FROM pragma_table_info('leltar')
WHERE name = 'cimkek_json';";
        if (parancs.ExecuteScalar() is not null)
        {
            return;
        }

        // The lookup command is reused; it has no parameters, so only CommandText changes.
        parancs.CommandText = "ALTER TABLE leltar ADD COLUMN cimkek_json TEXT NOT NULL DEFAULT '[]';";
        _ = parancs.ExecuteNonQuery();
    }
}
