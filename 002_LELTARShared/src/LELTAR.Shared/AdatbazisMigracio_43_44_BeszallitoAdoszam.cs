/*
 * Adds the nullable text column adoszam to beszallitok in the caller's transaction, and existing
 * rows get NULL. Nothing checks for the column first, so it must not exist yet.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

/// <summary>
/// A beszállító adószámának hozzáadása a "beszallitok" táblához.
/// </summary>
public sealed class AdatbazisMigracio_43_44_BeszallitoAdoszam : IAdatbazisMigracio
{
    public int ForrasVerzio => 43;
    public int CelVerzio => 44;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = "ALTER TABLE \"beszallitok\" ADD COLUMN \"adoszam\" TEXT NULL;";
        _ = parancs.ExecuteNonQuery();
    }
}
