/*
 * Creates napi_keszletertek with the integer primary key __leltar_sorrend and ten nullable
 * columns, with value fields stored as TEXT and the product count as INTEGER. There is no IF NOT
 * EXISTS, so the table must not exist yet.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A napi készletértékek táblájának létrehozása.
public sealed class AdatbazisMigracio_36_37_NapiKeszletertek : IAdatbazisMigracio
{
    public int ForrasVerzio => 36;
    public int CelVerzio => 37;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = @"CREATE TABLE ""napi_keszletertek"" (
	""__leltar_sorrend"" INTEGER NOT NULL PRIMARY KEY,
	""nap"" TEXT,
	""netto_ertek"" TEXT,
	""ismert_netto_ertek"" TEXT,
	""nem_ertekelheto_termekek_szama"" INTEGER,
	""adatallapot"" TEXT,
	""adatallapot_megjegyzes"" TEXT,
	""eredet"" TEXT,
	""forras_nap"" TEXT,
	""forrasallapot_ekkor"" TEXT,
	""szamitva_ekkor"" TEXT
);";
        _ = parancs.ExecuteNonQuery();
    }
}
