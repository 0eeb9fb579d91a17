/*
 * Adds szamla_szerinti_netto_vegosszeg and szamla_szerinti_brutto_vegosszeg to bevetelezesek as
 * nullable text, one ALTER TABLE per column in the caller's transaction. There is no existence
 * check, so both columns must be missing beforehand.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// Bevételezésenként tárolt, számla szerinti nettó és bruttó végösszeg.
public sealed class AdatbazisMigracio_38_39_BevetelezesSzamlaVegosszeg : IAdatbazisMigracio
{
    public int ForrasVerzio => 38;
    public int CelVerzio => 39;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        foreach (string oszlopNev in new[] { "szamla_szerinti_netto_vegosszeg", "szamla_szerinti_brutto_vegosszeg" })
        {
            using SqliteCommand parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "ALTER TABLE bevetelezesek ADD COLUMN \"" + oszlopNev + "\" TEXT NULL;";
            _ = parancs.ExecuteNonQuery();
        }
    }
}
