/*
 * Edits the article numbers and external barcodes attached to one product row, found through its
 * "azonosito" value. AlkalmazCikkszamCsereket applies a batch of old-to-new replacements and
 * neither saves nor rolls back. MentCikkszamot adds, renames or deletes one article number and
 * then calls the save action. TorolVonalkodot removes matching barcode rows, linked by the "sorsz"
 * column, and saves. The two saving methods capture row state first, and if the edit or the save
 * throws they restore it and rethrow.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal static class TermekAzonositoSzerkesztesKezelo
    {
        /// <summary>
        /// Keys of cserek are stored original numbers and values their replacements; a key can
        /// match several rows, for example one per supplier, and every match is replaced.
        /// </summary>
        internal static void AlkalmazCikkszamCsereket(DataRow termek, IReadOnlyDictionary<string, string> cserek)
        {
            // A null or empty map is a no-op.
            if (cserek == null || cserek.Count == 0)
                return;

            DataSet adatbazis = termek.Table.DataSet!;
            int id = Convert.ToInt32(termek["azonosito"]);
            DataRow[] sorok = TermekCikkszamKezelo.CikkszamSorok(adatbazis, id).ToArray();
            List<(DataRow Sor, string UjCikkszam, int? BeszallitoId)> felvehetoCikkszamok = [];

            // All replacements are checked and matched before any row is deleted, so a bad value
            // or a stale key throws with no row changed.
            foreach (KeyValuePair<string, string> csere in cserek)
            {
                // A blank value, or one with a carriage return, line feed or semicolon, is
                // rejected, so each field holds exactly one number.
                if (string.IsNullOrWhiteSpace(csere.Value) || csere.Value.IndexOfAny(['\r', '\n', ';']) >= 0)
                    throw new InvalidOperationException("Egy mezőben egyetlen cikkszám adható meg.");

                // Matching ignores case, so key "ab-1" matches a stored "AB-1".
                DataRow[] ugyanaz = sorok
                    .Where(s => string.Equals(Convert.ToString(s["eredeti_cikkszam"]), csere.Key, StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                if (ugyanaz.Length == 0)
                    throw new InvalidOperationException("A cikkszám közben megváltozott. Nyisd meg újra a sort.");

                foreach (DataRow sor in ugyanaz)
                    felvehetoCikkszamok.Add((sor, csere.Value.Trim(), sor.IsNull("beszallito_id") ? null : Convert.ToInt32(sor["beszallito_id"])));
            }

            TermekCikkszamHozzaadasiMunkamenet munkamenet = TermekCikkszamKezelo.LetrehozHozzaadasiMunkamenetet(adatbazis);

            // A first pass deletes every matched row and a second adds the trimmed new numbers,
            // each with the supplier id of the row it replaces.
            foreach ((DataRow Sor, string UjCikkszam, int? BeszallitoId) csere in felvehetoCikkszamok)
                csere.Sor.Delete();

            foreach ((DataRow Sor, string UjCikkszam, int? BeszallitoId) csere in felvehetoCikkszamok)
                TermekCikkszamKezelo.Hozzaad(munkamenet, id, csere.UjCikkszam, csere.BeszallitoId);
        }

        /// <summary>
        /// A null eredeti means add uj, a null uj means delete every row matching eredeti, and both
        /// set means rename; the save action runs once at the end.
        /// </summary>
        internal static void MentCikkszamot(DataRow termek, string? eredeti, string? uj, int? beszallitoId, Action mentes)
        {
            DataSet adatbazis = termek.Table.DataSet!;
            int id = Convert.ToInt32(termek["azonosito"]);
            DataRow[] sorok = TermekCikkszamKezelo.CikkszamSorok(adatbazis, id)
                .Where(s => string.Equals(Convert.ToString(s["eredeti_cikkszam"]), eredeti, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // A given original that no longer exists means the caller's view is out of date.
            if (eredeti != null && sorok.Length == 0)
                throw new InvalidOperationException("A cikkszám közben megváltozott. Nyisd meg újra a sort.");

            if (uj != null && (string.IsNullOrWhiteSpace(uj) || uj.IndexOfAny(['\r', '\n', ';']) >= 0))
                throw new InvalidOperationException("Egy mezőben egyetlen cikkszám adható meg.");

            // The article number state and the product row are both captured before any edit so
            // the catch block can undo either.
            TermekCikkszamAllapot cikkszamAllapot = TermekCikkszamKezelo.RogzitAllapotot(adatbazis, id);
            DataRowAllapotPillanatkep termekAllapota = DataRowAllapotKezelo.Rogzit(termek);
            DataRow? letrejottBeszallitoTermekSor = null;

            try
            {
                if (eredeti == null)
                {
                    TermekCikkszamKezelo.Hozzaad(adatbazis, id, uj, beszallitoId);

                    // The row count before the call shows whether
                    // BiztositTermekBeszallitoKapcsolatot appended a new row now, rather than
                    // returning an existing unsaved one.
                    int korabbiBeforrasokSzama = adatbazis.Tables["beforr"]?.Rows.Count ?? 0;
                    DataRow? beszallitoKapcsolat = TermekCikkszamKezelo.BiztositTermekBeszallitoKapcsolatot(adatbazis, id, beszallitoId);
                    if (beszallitoKapcsolat?.RowState == DataRowState.Added
                        && beszallitoKapcsolat.Table.Rows.Count > korabbiBeforrasokSzama)
                    {
                        // Saját felvételi biztosítékként a még soha nem mentett kapcsolat visszavonható.
                        // Egyezőség esetén nincs ilyen állapot, ezért a felhasználó mentetlen döntése megmarad.
                        letrejottBeszallitoTermekSor = beszallitoKapcsolat;
                    }
                }
                else
                {
                    foreach (DataRow sor in sorok)
                    {
                        if (uj == null)
                        {
                            sor.Delete();
                            continue;
                        }

                        // A change in letter case only rewrites the stored text, trimmed, and
                        // keeps the row; any other change replaces the row.
                        if (string.Equals(eredeti, uj, StringComparison.OrdinalIgnoreCase))
                            sor["eredeti_cikkszam"] = uj.Trim();
                        else
                        {
                            // Módosításnál az új cikkszám ugyanazt a beszállítót kapja.
                            TermekCikkszamKezelo.Hozzaad(adatbazis, id, uj, sor.IsNull("beszallito_id") ? null : Convert.ToInt32(sor["beszallito_id"]));
                            sor.Delete();
                        }
                    }
                }

                // The display column is refreshed on every path, deletion included, before the
                // save.
                TermekCikkszamKezelo.FrissitMegjelenitesiOszlopot(adatbazis, id);
                mentes();
            }
            catch
            {
                // A supplier link created by this call is removed first (the variable is null when
                // none was created), then the article number state and the product row are
                // restored.
                DataRowAllapotKezelo.EltavolitMuveletSor(letrejottBeszallitoTermekSor);
                TermekCikkszamKezelo.VisszaallitAllapotot(adatbazis, cikkszamAllapot);
                DataRowAllapotKezelo.Visszaallit(termekAllapota);
                throw;
            }
        }
        internal static void TorolVonalkodot(DataRow termek, string kod, Action mentes)
        {
            // Both sides go through VonalkodKezelo.Normalizal and are compared ignoring case, and
            // every matching row of the product is removed, not just the first.
            int id = Convert.ToInt32(termek["azonosito"]);

            DataRow[] sorok = termek.Table.DataSet!.Tables["vonalkod"]!.Rows.Cast<DataRow>()
                .Where(s => s.RowState != DataRowState.Deleted
                            && s.RowState != DataRowState.Detached
                            && Convert.ToInt32(s["sorsz"]) == id
                            && string.Equals(VonalkodKezelo.Normalizal(Convert.ToString(s["kod"])),
                                VonalkodKezelo.Normalizal(kod),
                                StringComparison.OrdinalIgnoreCase))
                .ToArray();

            if (sorok.Length == 0)
                throw new InvalidOperationException("A külső vonalkód már nem tartozik ehhez a termékhez.");

            // Snapshots come before the deletions so a failed save brings back each barcode row.
            DataRowAllapotPillanatkep[] allapota = sorok.Select(DataRowAllapotKezelo.Rogzit).ToArray();

            try
            {
                foreach (DataRow sor in sorok)
                    sor.Delete();

                mentes();
            }
            catch
            {
                foreach (DataRowAllapotPillanatkep s in allapota)
                    DataRowAllapotKezelo.Visszaallit(s);

                throw;
            }
        }
    }
}
