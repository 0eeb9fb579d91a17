/*
 * Adds minimum_keszlet as nullable text and nem_kivanatos as a non-null integer defaulting to 0 to
 * leltar, using one two-statement command. Existing products therefore start with no minimum and a
 * 0 flag.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

/// <summary>
/// A termék-szintű minimum_keszlet + nem_kivanatos oszlopok hozzáadása
/// a készletfigyeléshez.
/// </summary>
public sealed class AdatbazisMigracio_42_43_KeszletFigyeles : IAdatbazisMigracio
{
    public int ForrasVerzio => 42;
    public int CelVerzio => 43;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
            "ALTER TABLE \"leltar\" ADD COLUMN \"minimum_keszlet\" TEXT NULL; " +
            "ALTER TABLE \"leltar\" ADD COLUMN \"nem_kivanatos\" INTEGER NOT NULL DEFAULT 0;";
        _ = parancs.ExecuteNonQuery();
    }
}
