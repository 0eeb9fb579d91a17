using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

/// <summary>
/// A bizonylattételek NAV-forráskulcs oszlopának hozzáadása.
/// </summary>
public sealed class AdatbazisMigracio_44_45_NavKoltsegPotlas : IAdatbazisMigracio
{
    public int ForrasVerzio => 44;
    public int CelVerzio => 45;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // Existing invoice lines get null. There is no existence check, so a rerun fails on the
        // duplicate column.
        parancs.CommandText = "ALTER TABLE bizonylat_tetelek ADD COLUMN nav_forras_kulcs TEXT NULL;";
        _ = parancs.ExecuteNonQuery();
    }
}
