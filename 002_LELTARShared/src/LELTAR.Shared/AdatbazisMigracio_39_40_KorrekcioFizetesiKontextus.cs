/*
 * Adds korrekcio_teljes_brutto and korrekcio_korabban_fizetett as nullable text to both nyugtak
 * and szamlak. This runs four ALTER TABLE statements in table-major order, each with a fresh
 * command disposed after use, all in the caller's transaction.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A korrekciós bizonylatok fizetési kontextusának oszlopai.
public sealed class AdatbazisMigracio_39_40_KorrekcioFizetesiKontextus : IAdatbazisMigracio
{
    public int ForrasVerzio => 39;
    public int CelVerzio => 40;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        foreach (string tablaNev in new[] { "nyugtak", "szamlak" })
        {
            foreach (string oszlopNev in new[] { "korrekcio_teljes_brutto", "korrekcio_korabban_fizetett" })
            {
                using SqliteCommand parancs = kapcsolat.CreateCommand();
                parancs.Transaction = tranzakcio;
                parancs.CommandText =
                    "ALTER TABLE \"" + tablaNev + "\" ADD COLUMN \"" + oszlopNev + "\" TEXT NULL;";
                _ = parancs.ExecuteNonQuery();
            }
        }
    }
}
