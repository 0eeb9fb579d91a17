/*
 * Adds the nullable text column partner_tipus to partnerek in the caller's transaction, leaving
 * existing partners with NULL. There is no existence check, so the column must not already exist.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

/// <summary>
/// A partnerek típusát tároló oszlop hozzáadása.
/// </summary>
public sealed class AdatbazisMigracio_45_46_PartnerTipus : IAdatbazisMigracio
{
    public int ForrasVerzio => 45;
    public int CelVerzio => 46;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = "ALTER TABLE partnerek ADD COLUMN partner_tipus TEXT NULL;";
        _ = parancs.ExecuteNonQuery();
    }
}
