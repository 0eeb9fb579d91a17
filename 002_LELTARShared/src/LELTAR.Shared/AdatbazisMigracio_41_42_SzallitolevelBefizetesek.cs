/*
 * Runs three statements in one command: it creates szallitolevel_befizetesek and adds a nullable
 * text korabban_fizetett_osszeg to both nyugtak and szamlak. Microsoft.Data.Sqlite runs each
 * statement of a multi-statement CommandText on ExecuteNonQuery, all in the caller's transaction.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A szállítólevelekhez rögzített befizetések táblája és a bizonylatok korábban fizetett összege.
public sealed class AdatbazisMigracio_41_42_SzallitolevelBefizetesek : IAdatbazisMigracio
{
    public int ForrasVerzio => 41;
    public int CelVerzio => 42;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
@"CREATE TABLE szallitolevel_befizetesek (__leltar_sorrend INTEGER NOT NULL PRIMARY KEY, azonosito TEXT, szallitolevel_id INTEGER, datum TEXT, osszeg TEXT, visszavonva TEXT);
ALTER TABLE nyugtak ADD COLUMN korabban_fizetett_osszeg TEXT;
ALTER TABLE szamlak ADD COLUMN korabban_fizetett_osszeg TEXT;";
        _ = parancs.ExecuteNonQuery();
    }
}
