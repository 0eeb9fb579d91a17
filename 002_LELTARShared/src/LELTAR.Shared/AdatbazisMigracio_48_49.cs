/*
 * Moves the schema from version 48 to 49 by creating two empty tables in a single command; it adds
 * no data.
 */
using Microsoft.Data.Sqlite;
namespace LELTAR.Shared;
public sealed class AdatbazisMigracio_48_49_NavKimenoKeszlet:IAdatbazisMigracio
{
 public int ForrasVerzio=>48;
 public int CelVerzio=>49;
 public void Vegrehajt(SqliteConnection kapcsolat,SqliteTransaction tranzakcio)
 {
  using var cmd=kapcsolat.CreateCommand();cmd.Transaction=tranzakcio;
  // Each table is keyed by __leltar_sorrend. The second table refers to the first through
  // nav_kimeno_keszlet_id, but no foreign key constraint is declared.
  cmd.CommandText="""
  CREATE TABLE nav_kimeno_keszletek (
    __leltar_sorrend INTEGER NOT NULL PRIMARY KEY,
    nav_kimeno_keszlet_id INTEGER, kornyezet TEXT, kibocsato_adoszam TEXT,
    szamlaszam TEXT, koteg_index INTEGER, nav_tranzakcio_id TEXT,
    forras_sha256 TEXT, forras_xml TEXT, szamla_kelte TEXT, rogzitve TEXT);
  CREATE TABLE nav_kimeno_tetelkotesek (
    __leltar_sorrend INTEGER NOT NULL PRIMARY KEY,
    nav_kimeno_tetelkotes_id INTEGER, nav_kimeno_keszlet_id INTEGER,
    nav_sorszam INTEGER, forras_tetel_sha256 TEXT, tranzakcio_id INTEGER, rogzitve TEXT);
  """;
  cmd.ExecuteNonQuery();
 }
}
