/*
 * Moves the schema from version 47 to 48 by adding nullable text columns nav_tetel_forras to
 * bizonylat_tetelek and nav_forras_adat to bevetelezes_tetelek; existing rows read NULL.
 */
using Microsoft.Data.Sqlite;
namespace LELTAR.Shared;
public sealed class AdatbazisMigracio_47_48_NavTetelForras:IAdatbazisMigracio
{
 public int ForrasVerzio=>47;
 public int CelVerzio=>48;
 public void Vegrehajt(SqliteConnection kapcsolat,SqliteTransaction tranzakcio)
 {
  using var cmd=kapcsolat.CreateCommand();cmd.Transaction=tranzakcio;
  cmd.CommandText="ALTER TABLE bizonylat_tetelek ADD COLUMN nav_tetel_forras TEXT NULL; ALTER TABLE bevetelezes_tetelek ADD COLUMN nav_forras_adat TEXT NULL;";
  cmd.ExecuteNonQuery();
 }
}
