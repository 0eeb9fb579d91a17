/*
 * Adds a nullable text bizonylatszam column to bevetelezesek and then to keszletkorrekciok, one
 * ALTER TABLE each, in the caller's transaction.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

public sealed class AdatbazisMigracio_3_4_Bizonylatsorszamok : IAdatbazisMigracio
{
    public int ForrasVerzio => 3;
    public int CelVerzio => 4;

    public void Vegrehajt(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio)
    {
        foreach (var tabla in new[] { "bevetelezesek", "keszletkorrekciok" })
        {
            HozzaadBizonylatszamOszlopot(kapcsolat, tranzakcio, tabla);
        }
    }

    private static void HozzaadBizonylatszamOszlopot(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio,
        string tablaNev)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // The table name is interpolated because identifiers cannot be bound as parameters; only
        // the two fixed names from Vegrehajt reach this point.
        parancs.CommandText = $"ALTER TABLE \"{tablaNev}\" ADD COLUMN \"bizonylatszam\" TEXT NULL;";
        _ = parancs.ExecuteNonQuery();
    }
}
