/*
 * Adds one nullable TEXT column to bevetelezesek for each name in
 * BevetelezesJarulekosKoltsegKezelo.Oszlopok, in that list's order, within the caller's
 * transaction. No existence check is made, so none of these columns may exist yet.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A bevételezések járulékos költségeinek oszlopai.
public sealed class AdatbazisMigracio_37_38_BevetelezesJarulekosKoltseg : IAdatbazisMigracio
{
    public int ForrasVerzio => 37;
    public int CelVerzio => 38;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        foreach (string oszlopNev in BevetelezesJarulekosKoltsegKezelo.Oszlopok)
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "ALTER TABLE \"bevetelezesek\" ADD COLUMN \"" + oszlopNev + "\" TEXT NULL;";
            _ = parancs.ExecuteNonQuery();
        }
    }
}
