using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

public sealed class AdatbazisMigracio_2_3_BizonylatKorrekcio : IAdatbazisMigracio
{
    public int ForrasVerzio => 2;
    public int CelVerzio => 3;

    /// <summary>
    /// A nyugta- és számlafejek korrekciós mezői.
    ///
    /// Visszafelé-kompatibilitás:
    /// 	- <c>NOT NULL DEFAULT ''</c> alapértelmezett érték a már létező soroknak,
    /// 		hogy migráció után <c>korrekcio_tipus == ""</c> legyen (nem korrekció).
    /// 	- <c>NULL</c> az <c>eredeti_bizonylat_id</c> számára: csak korrekcióknál töltődik ki.
    ///
    /// A korrekciós mezők a fejbizonylatra (<c>nyugtak</c>/<c>szamlak</c>) kerülnek.
    /// </summary>
    public void Vegrehajt(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio)
    {
        HozzaadKorrekcioOszlopokat(kapcsolat, tranzakcio, "nyugtak");
        HozzaadKorrekcioOszlopokat(kapcsolat, tranzakcio, "szamlak");
    }

    /// <summary>
    /// There is no existence check here. If a column already exists, ALTER TABLE fails with a
    /// duplicate column error, so this step must run exactly once, from version 2.
    /// </summary>
    private static void HozzaadKorrekcioOszlopokat(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio,
        string tablaNev)
    {
        Vegrehajt(kapcsolat, tranzakcio,
            "ALTER TABLE \"" + tablaNev + "\" ADD COLUMN \"korrekcio_tipus\" TEXT NOT NULL DEFAULT '';");
        Vegrehajt(kapcsolat, tranzakcio,
            "ALTER TABLE \"" + tablaNev + "\" ADD COLUMN \"eredeti_bizonylat_id\" INTEGER NULL;");
        // Existing rows get sorszam 0 and an empty reason, which matches the empty korrekcio_tipus
        // of a non-correction.
        Vegrehajt(kapcsolat, tranzakcio,
            "ALTER TABLE \"" + tablaNev + "\" ADD COLUMN \"korrekcio_sorszam\" INTEGER NOT NULL DEFAULT 0;");
        Vegrehajt(kapcsolat, tranzakcio,
            "ALTER TABLE \"" + tablaNev + "\" ADD COLUMN \"korrekcio_ok\" TEXT NOT NULL DEFAULT '';");
    }

    private static void Vegrehajt(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio,
        string sql)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        // While a transaction is open, Microsoft.Data.Sqlite requires every command on the
        // connection to be enlisted in it.
        parancs.Transaction = tranzakcio;
        parancs.CommandText = sql;
        _ = parancs.ExecuteNonQuery();
    }
}
