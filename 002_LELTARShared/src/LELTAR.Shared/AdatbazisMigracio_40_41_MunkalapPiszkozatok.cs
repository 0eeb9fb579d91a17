/*
 * Creates munkalap_piszkozatok with the integer primary key __leltar_sorrend plus nullable kulcs,
 * tipus, allapot_json and modositva text columns. Lacking IF NOT EXISTS, it fails if the table is
 * already present.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A mentett munkalapnézetek állapota.
public sealed class AdatbazisMigracio_40_41_MunkalapPiszkozatok : IAdatbazisMigracio
{
    public int ForrasVerzio => 40;
    public int CelVerzio => 41;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
@"CREATE TABLE ""munkalap_piszkozatok"" (
	""__leltar_sorrend"" INTEGER NOT NULL PRIMARY KEY,
	""kulcs"" TEXT,
	""tipus"" TEXT,
	""allapot_json"" TEXT,
	""modositva"" TEXT
);";
        _ = parancs.ExecuteNonQuery();
    }
}
