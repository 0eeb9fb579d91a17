/*
 * Migrates the database from version 46 to 47 by rebuilding partnerek.partner_tipus as a required
 * column that defaults to 'vevo' and by linking each beszallitok row to a partner. It first loads
 * all partners and suppliers and indexes them by their eight-character normalized tax number. It
 * then alters the schema, restores and fills in types, creates the missing cost and supplier
 * partners, and links the suppliers. Finally it advances the partner id counter if any new id was
 * used. All of this runs inside the caller's transaction.
 */
using Microsoft.Data.Sqlite;
namespace LELTAR.Shared;
public sealed class AdatbazisMigracio_46_47_KozosPartnerTorzs(IReadOnlyList<LegacyKoltsegPartner>? legacyKoltsegPartnerek=null):IAdatbazisMigracio
{
 readonly LegacyKoltsegPartner[] legacyKoltsegPartnerek=legacyKoltsegPartnerek?.ToArray() ?? [];
 public int ForrasVerzio=>46;
 public int CelVerzio=>47;
 public void Vegrehajt(SqliteConnection kapcsolat,SqliteTransaction tranzakcio)
 {
  // Both tables are read in full and in sort order before any schema change, so supplier order
  // decides which new ids and positions each supplier gets.
  var partnerek=Olvas(kapcsolat,tranzakcio,"SELECT sorszam, adoszam, partner_tipus FROM partnerek ORDER BY __leltar_sorrend;",
   sor=>new Partner(sor.GetInt32(0),Torzsszam(Szoveg(sor,1)),Szoveg(sor,2)));
  var beszallitok=Olvas(kapcsolat,tranzakcio,"SELECT __leltar_sorrend, beszallito_nev, adoszam FROM beszallitok ORDER BY __leltar_sorrend;",
   sor=>new Forras(sor.GetInt64(0),Szoveg(sor,1),Szoveg(sor,2)));
  // Maps each eight-character tax number to its partner id, or to null when several partners share
  // it; a null entry still counts as present, so such numbers get no new partner and their
  // suppliers stay unlinked.
  var forrasUtkozes=partnerek.Where(p=>p.Torzs.Length==8).GroupBy(p=>p.Torzs,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.Count()==1?(int?)g.Single().Id:null,StringComparer.Ordinal);
  var koltsegAdoszamok=new Dictionary<string,string>(StringComparer.Ordinal);
  // When legacy entries repeat a tax number, the first name wins.
  foreach(var k in legacyKoltsegPartnerek){var a=Torzsszam(k.Adoszam);if(a.Length==8)koltsegAdoszamok.TryAdd(a,k.Nev);}
  var beszAdoszamok=beszallitok.Select(f=>Torzsszam(f.Adoszam)).Where(t=>t.Length==8).ToHashSet(StringComparer.Ordinal);
  // Checked before the ALTER statements, so an unknown type aborts the migration before the schema
  // changes.
  if(partnerek.Any(p=>p.Tipus!=null&&!PartnerTipusKezelo.Ervenyes(p.Tipus)))throw new InvalidDataException("A partnertörzs ismeretlen partnertípust tartalmaz.");
  // Dropping and re-adding the column resets every row to 'vevo'; the next step restores the types
  // read earlier.
  using(var cmd=Parancs(kapcsolat,tranzakcio,"ALTER TABLE partnerek DROP COLUMN partner_tipus; ALTER TABLE partnerek ADD COLUMN partner_tipus TEXT NOT NULL DEFAULT 'vevo'; ALTER TABLE beszallitok ADD COLUMN partner_id INTEGER NULL;"))cmd.ExecuteNonQuery();
  // An existing type is kept; otherwise a legacy cost match beats a supplier match. Null and
  // 'vevo' are skipped because the column default already holds 'vevo'.
  using(var up=Parancs(kapcsolat,tranzakcio,"UPDATE partnerek SET partner_tipus=$tipus WHERE sorszam=$id;")){var t=up.Parameters.Add("$tipus",SqliteType.Text);var i=up.Parameters.Add("$id",SqliteType.Integer);foreach(var p in partnerek){var tipus=p.Tipus??(koltsegAdoszamok.ContainsKey(p.Torzs)?"koltseg":beszAdoszamok.Contains(p.Torzs)?"beszallito":null);if(tipus!=null&&tipus!="vevo"){t.Value=tipus;i.Value=p.Id;up.ExecuteNonQuery();}}}
  // Takes the larger of one past the highest id and the stored counter, so new ids collide with
  // neither; for example, a highest id of 10 and a counter of 15 give 15.
  var kovetkezoId=Math.Max(Szam(kapcsolat,tranzakcio,"SELECT COALESCE(MAX(sorszam), 0) + 1 FROM partnerek;"),Szam(kapcsolat,tranzakcio,"SELECT COALESCE(MAX(kovetkezo_id), 1) FROM id_szamlalok WHERE id_tipus='partner_id';"));var eredetiKovetkezo=kovetkezoId;
  // New rows go after the last sort position, starting at 0 on an empty table.
  var sorrend=Szam(kapcsolat,tranzakcio,"SELECT COALESCE(MAX(__leltar_sorrend), -1) + 1 FROM partnerek;");
  using var ujPartner=Parancs(kapcsolat,tranzakcio,"INSERT INTO partnerek (__leltar_sorrend, sorszam, nev, adoszam, maganszemely, aktiv, hasznalva, partner_tipus) VALUES ($sorrend, $id, $nev, $adoszam, 0, 1, 0, $tipus);");
  var ujSorrend=ujPartner.Parameters.Add("$sorrend",SqliteType.Integer);var ujId=ujPartner.Parameters.Add("$id",SqliteType.Integer);var ujNev=ujPartner.Parameters.Add("$nev",SqliteType.Text);var ujAdoszam=ujPartner.Parameters.Add("$adoszam",SqliteType.Text);var ujTipus=ujPartner.Parameters.Add("$tipus",SqliteType.Text);
  // Inserts an active, unused, non-private partner and advances both the id and the sort position;
  // it throws before an id could leave int range.
  int Letrehoz(string? nev,string? adoszam,string tipus){if(kovetkezoId>=int.MaxValue)throw new InvalidDataException("A partnerazonosítók elfogytak.");var id=(int)kovetkezoId++;ujSorrend.Value=sorrend++;ujId.Value=id;ujNev.Value=nev??(object)DBNull.Value;ujAdoszam.Value=adoszam??(object)DBNull.Value;ujTipus.Value=tipus;ujPartner.ExecuteNonQuery();return id;}
  // Cost partners are created only for tax numbers that no existing partner has; a blank legacy
  // name falls back to the tax number.
  foreach(var (adoszam,nev) in koltsegAdoszamok)if(!forrasUtkozes.ContainsKey(adoszam))forrasUtkozes[adoszam]=Letrehoz(string.IsNullOrWhiteSpace(nev)?adoszam:nev,adoszam,"koltseg");
  // A supplier with no match gets a new supplier partner. Only eight-character numbers are cached,
  // so suppliers with other numbers each get their own partner.
  using(var up=Parancs(kapcsolat,tranzakcio,"UPDATE beszallitok SET partner_id=$id WHERE __leltar_sorrend=$sorrend;")){var i=up.Parameters.Add("$id",SqliteType.Integer);var s=up.Parameters.Add("$sorrend",SqliteType.Integer);foreach(var f in beszallitok){var t=Torzsszam(f.Adoszam);if(!forrasUtkozes.TryGetValue(t,out var id)){id=Letrehoz(f.Nev,f.Adoszam,"beszallito");if(t.Length==8)forrasUtkozes[t]=id;}if(id!=null){i.Value=id.Value;s.Value=f.Sorrend;up.ExecuteNonQuery();}}}
  // Writes the counter only when ids were used: the UPDATE changes an existing row, and the INSERT
  // adds one when none exists.
  if(kovetkezoId!=eredetiKovetkezo){using var szamlalo=Parancs(kapcsolat,tranzakcio,"UPDATE id_szamlalok SET kovetkezo_id=$id WHERE id_tipus='partner_id'; INSERT INTO id_szamlalok (__leltar_sorrend, id_tipus, kovetkezo_id) SELECT (SELECT COALESCE(MAX(__leltar_sorrend), -1) + 1 FROM id_szamlalok), 'partner_id', $id WHERE NOT EXISTS (SELECT 1 FROM id_szamlalok WHERE id_tipus='partner_id');");szamlalo.Parameters.AddWithValue("$id",kovetkezoId);szamlalo.ExecuteNonQuery();}
 }
 static string? Torzsszam(string? adoszam)=>PartnerBeszerzesiForrasKezelo.Torzsszam(adoszam);
 static string? Szoveg(SqliteDataReader olvaso,int index)=>olvaso.IsDBNull(index)?null:olvaso.GetString(index);
 /// <summary>
 /// SQLite returns integer scalars as long, and the COALESCE queries never yield null, so the
 /// unboxing holds.
 /// </summary>
 static long Szam(SqliteConnection kapcsolat,SqliteTransaction tranzakcio,string sql){using var cmd=Parancs(kapcsolat,tranzakcio,sql);return(long)cmd.ExecuteScalar()!;}
 /// <summary>
 /// Reads every row into a list, so the reader is closed before later commands change the schema.
 /// </summary>
 static List<T> Olvas<T>(SqliteConnection kapcsolat,SqliteTransaction tranzakcio,string sql,Func<SqliteDataReader,T> lekepez){using var cmd=Parancs(kapcsolat,tranzakcio,sql);using var olvaso=cmd.ExecuteReader();var lista=new List<T>();while(olvaso.Read())lista.Add(lekepez(olvaso));return lista;}
 /// <summary>
 /// Binds each command to the migration's transaction, which Microsoft.Data.Sqlite requires while a
 /// transaction is open on the connection.
 /// </summary>
 static SqliteCommand Parancs(SqliteConnection kapcsolat,SqliteTransaction tranzakcio,string sql){var cmd=kapcsolat.CreateCommand();cmd.Transaction=tranzakcio;cmd.CommandText=sql;return cmd;}
 sealed record Partner(int Id,string? Torzs,string? Tipus);
 sealed record Forras(long Sorrend,string? Nev,string? Adoszam);
}
