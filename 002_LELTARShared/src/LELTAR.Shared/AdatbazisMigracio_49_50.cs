/*
 * Moves the schema from version 49 to 50 by adding the nullable text column
 * nav_eloleg_levonasok_json to bevetelezesek; existing rows read NULL.
 */
using Microsoft.Data.Sqlite;
namespace LELTAR.Shared;
public sealed class AdatbazisMigracio_49_50_NavEloleg:IAdatbazisMigracio
{
 public int ForrasVerzio=>49;
 public int CelVerzio=>50;
 public void Vegrehajt(SqliteConnection kapcsolat,SqliteTransaction tranzakcio)
 {
  using var cmd=kapcsolat.CreateCommand();cmd.Transaction=tranzakcio;
  cmd.CommandText="ALTER TABLE bevetelezesek ADD COLUMN nav_eloleg_levonasok_json TEXT NULL;";
  cmd.ExecuteNonQuery();
 }
}
