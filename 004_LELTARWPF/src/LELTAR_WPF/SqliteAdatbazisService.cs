/*
 * Saves an in-memory DataSet to an SQLite file and loads it back with checks. Most entry points
 * name the tables one business operation touched and pass them to MentErintettTablakatAtomikusan.
 * That method can check stock invariants, add the draft and issuer tables, and send the write
 * through the license gate unless the change is license-free. After the commit it accepts the
 * changes in memory, reloads the tables from disk if that fails, and stops the process if the
 * reload also fails. A thread-static context lets MentPiszkozatokLezarasavalAtomikusan wrap a
 * caller's save, so that the named worksheet drafts are deleted in the same commit and restored if
 * no commit happens. MentAktivAdatbazist writes a full copy through a temporary file, and the
 * TryLoad methods check schema version, physical schema, compatibility and stock invariants before
 * handing out a DataSet.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// SQLite-adatbázis mentési használati esetei.
    /// </summary>
    static class SqliteAdatbazisService
    {
        /// <summary>
        /// Name of the temporary file in the data directory that MentAktivAdatbazist writes first.
        /// It is deleted before each write and on every failure path, so a file left behind by an
        /// earlier run does not affect the next save.
        /// </summary>
        private const string IdeiglenesFajlNev = "active_database.new.db";

        /// <summary>
        /// Saves only the draft table, with no stock check and no saving of decimal-scale changes.
        /// It is refused while a draft-closing context is active on this thread, because that
        /// closing save is the one meant to commit the draft table.
        /// </summary>
        internal static void MentMunkalapPiszkozatokatAtomikusan(DataSet adatbazis, string? fajlUt = null)
        {
            ArgumentNullException.ThrowIfNull(adatbazis);
            // A missing draft table stops the call before anything is written or rolled back.
            DataTable tabla = adatbazis.Tables["munkalap_piszkozatok"]
                ?? throw new InvalidOperationException("Hiányzik a munkalap-piszkozatok táblája.");
            if (piszkozatLezaras is not null)
                throw new InvalidOperationException("Üzleti mentés közben külön piszkozatmentés nem indítható.");

            try
            {
                MentErintettTablakatAtomikusan(adatbazis,
                    ["munkalap_piszkozatok"],
                    "munkalap-piszkozatok mentése",
                    keszletEllenorzes: false,
                    decimalSkalaValtozasatIsMenti: false,
                    fajlUt: fajlUt);
            }
            catch
            {
                // RejectChanges returns the whole draft table to its last accepted state. This
                // drops every pending draft edit, not only the ones this call tried to save, and
                // the exception is then rethrown.
                tabla.RejectChanges();
                throw;
            }
        }

        /// <summary>
        /// Single-key form of the method below; the key is wrapped in a one-element collection.
        /// </summary>
        internal static void MentPiszkozatLezarasavalAtomikusan(
            DataSet adatbazis,
            string kulcs,
            Action mentes)
            => MentPiszkozatokLezarasavalAtomikusan(adatbazis, [kulcs], mentes);

        /// <summary>
        /// Runs the caller's mentes delegate inside a draft-closing context. The delegate is
        /// expected to call one of the Ment...Atomikusan methods with the same DataSet instance.
        /// That save then deletes the draft rows for these keys and commits them in the same
        /// transaction. If the delegate throws, or returns without such a commit, the snapshots
        /// taken here restore the draft rows.
        /// </summary>
        internal static void MentPiszkozatokLezarasavalAtomikusan(
            DataSet adatbazis,
            IReadOnlyCollection<string> kulcsok,
            Action mentes)
        {
            ArgumentNullException.ThrowIfNull(adatbazis);
            ArgumentNullException.ThrowIfNull(mentes);
            ArgumentNullException.ThrowIfNull(kulcsok);

            // Every key is checked before any state is touched, so a blank key leaves nothing
            // half-prepared.
            foreach (string kulcs in kulcsok)
                ArgumentException.ThrowIfNullOrWhiteSpace(kulcs);

            // Duplicate keys are removed with ordinal comparison, so ["A","A","B"] becomes
            // ["A","B"] and each draft row is snapshotted and deleted only once.
            string[] eltaroltKulcsok = kulcsok.Distinct(StringComparer.Ordinal).ToArray();

            // The context lives in one thread-static field, so nesting is refused rather than
            // overwriting the outer context.
            if (piszkozatLezaras is not null)
                throw new InvalidOperationException("Egymásba ágyazott piszkozatlezárás nem indítható.");

            DataTable tabla = adatbazis.Tables["munkalap_piszkozatok"]
                ?? throw new InvalidOperationException("Hiányzik a munkalap-piszkozatok táblája.");
            // All draft rows must already be Unchanged, so each snapshot matches the last accepted
            // state of its row.
            EllenorizNincsFuggoPiszkozat(tabla);

            // One snapshot per key is taken through RogzitKulcsosSort before the delegate runs;
            // these are what the finally block restores.
            PiszkozatLezarasiKontextus kontextus = new()
            {
                Adatbazis = adatbazis,
                Kulcsok = eltaroltKulcsok,
                Eredetiek = eltaroltKulcsok
                    .Select(kulcs => DataRowAllapotKezelo.RogzitKulcsosSort(tabla, kulcs))
                    .ToArray()
            };

            // The field is set before the delegate runs, so the save inside it on this same thread
            // sees the context.
            piszkozatLezaras = kontextus;
            try
            {
                mentes();
            }
            finally
            {
                // The context is cleared first, so even a failing delegate leaves no stale context
                // for later saves on this thread.
                piszkozatLezaras = null;
                // CommitSikerult is set only after a matching write returned without throwing.
                // Otherwise every snapshotted row is restored, which also undoes the deletions
                // done before a failed write.
                if (!kontextus.CommitSikerult)
                {
                    foreach (KulcsosDataRowAllapotPillanatkep eredeti in kontextus.Eredetiek)
                        DataRowAllapotKezelo.Visszaallit(eredeti);
                }
            }
        }

        /// <summary>
        /// Any Added, Modified or Deleted row counts as a pending draft save.
        /// </summary>
        private static void EllenorizNincsFuggoPiszkozat(DataTable tabla)
        {
            if (tabla.Rows.Cast<DataRow>().Any(sor => sor.RowState != DataRowState.Unchanged))
                throw new InvalidOperationException("A munkalap lezárása előtt a függő piszkozatmentést be kell fejezni.");
        }

        /// <summary>
        /// Saves a stock-quantity precision correction to an explicitly given file, with no
        /// fallback to the active database. It runs the stock check and also saves decimal-scale
        /// changes. An empty set of affected tables returns without writing.
        /// </summary>
        internal static void MentKeszletMennyisegJavitastAtomikusan(KeszletMennyisegJavitas javitas, string fajlUt)
        {
            ArgumentNullException.ThrowIfNull(javitas);
            if (string.IsNullOrWhiteSpace(fajlUt))
                throw new ArgumentException("Az adatbázis útvonala kötelező.", nameof(fajlUt));
            if (javitas.ErintettTablak.Count == 0)
                return;

            MentErintettTablakatAtomikusan(
                javitas.Adatbazis,
                javitas.ErintettTablak,
                "Tárolt készletmennyiségek pontosságjavítása",
                keszletEllenorzes: true,
                fajlUt: fajlUt,
                decimalSkalaValtozasatIsMenti: true);
        }

        /// <summary>
        /// Writes every table of the DataSet as a full copy and reports the outcome in a result
        /// object instead of throwing. On each failure path the existing active file is left as it
        /// was.
        /// </summary>
        internal static SqliteAdatbazisEredmeny MentAktivAdatbazist(DataSet forras)
        {
            if (forras == null) throw new ArgumentNullException(nameof(forras));

            string aktivUt = AktivAdatbazisFajlKezelo.AktivAdatbazisUt();
            string ideiglenesUt = Path.Combine(AktivAdatbazisFajlKezelo.DataDirectoryPath, IdeiglenesFajlNev);

            try
            {
                // The save counts as a new database only when the active file does not exist and
                // every table is empty, as with an empty DataSet on first start. Only then is the
                // license write check skipped.
                bool ujAdatbazis = !File.Exists(aktivUt) && forras.Tables.Cast<DataTable>().All(tabla => tabla.Rows.Count == 0);
                if (!ujAdatbazis)
                    Licenc.BizonylatLicencKapu.Aktiv?.EllenorizIrasiJogot();

                // Throws if stock invariants are broken; the catch below turns this into a failure
                // result before any file is written.
                KeszletInvariansKezelo.Ellenoriz(forras);

                // Both the reserved-name check and the write work on a copy made by
                // KeszitMentendoMasolatot, not on forras itself.
                DataSet mentendoAdatbazis = SqliteDataSetTarolo.KeszitMentendoMasolatot(forras);
                SqliteDataSetTarolo.EllenorizFenntartottNeveket(mentendoAdatbazis);

                TorolHaLetezik(ideiglenesUt);
                SqliteDataSetTarolo.Ment(mentendoAdatbazis, ideiglenesUt);

                // Round-trip check: the temporary file is loaded again and compared with what was
                // written. Any difference deletes the temporary file and returns a failure whose
                // message includes the difference.
                DataSet visszatoltottAdatbazis = SqliteDataSetTarolo.Betolt(ideiglenesUt);
                string? elteres = SqliteDataSetTarolo.KeresElterest(mentendoAdatbazis, visszatoltottAdatbazis);
                if (elteres != null)
                {
                    TorolHaLetezik(ideiglenesUt);
                    return Hiba(
                        "Az SQLite-visszatöltés eltér az elmentett DataSettől.\r\n\r\n" +
                        elteres + "\r\n\r\n" +
                        "Az előző active_database.db nem változott.");
                }

                // A new database is simply moved into place. Otherwise the license write check
                // runs again right before the replacement, so a permission lost during the write
                // still blocks the swap.
                if (ujAdatbazis)
                    File.Move(ideiglenesUt, aktivUt);
                else
                {
                    Licenc.BizonylatLicencKapu.Aktiv?.EllenorizIrasiJogot();
                    CsereAktivFajlra(ideiglenesUt, aktivUt);
                }

                return new SqliteAdatbazisEredmeny { Sikeres = true, Uzenet = "" };
            }
            catch (Exception ex)
            {
                // Any exception, including one from the license check, deletes the temporary file.
                // The message includes the active path and the exception text.
                TorolHaLetezik(ideiglenesUt);
                return Hiba(
                    "Az aktív SQLite-adatbázis mentése nem sikerült.\r\n\r\n" +
                    $"Fájl: {aktivUt}\r\n\r\n" +
                    $"{ex.Message}\r\n\r\n" +
                    "Az előző active_database.db nem változott.");
            }
        }

        /// <summary>
        /// vonalkod and beforr are added only when they have pending changes, each inserted at
        /// index 1. With both present the order is leltar, beforr, vonalkod, termek_cikkszamok,
        /// id_szamlalok.
        /// </summary>
        internal static void MentUjTermeketAtomikusan(DataSet adatbazis)
        {
            var erintettTablak = new List<string> { "leltar", "termek_cikkszamok", "id_szamlalok" };
            if (adatbazis?.Tables["vonalkod"]?.GetChanges() != null)
                erintettTablak.Insert(1, "vonalkod");
            if (adatbazis?.Tables["beforr"]?.GetChanges() != null)
                erintettTablak.Insert(1, "beforr");

            MentErintettTablakatAtomikusan(adatbazis!, erintettTablak, "új termék");
        }

        /// <summary>
        /// Saves the partner and the ID counter it used, with the default stock check.
        /// </summary>
        internal static void MentUjPartnertAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["partnerek", "id_szamlalok"], "új partner");

        internal static void MentTermekCimkeketAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["leltar"], "termékcímkék");

        /// <summary>
        /// Only the article-number mapping changes, so the stock check is turned off.
        /// </summary>
        internal static void MentTermekCikkszamKotestAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(adatbazis, ["termek_cikkszamok"], "LORRITRA-cikkszám kötése", keszletEllenorzes: false, fajlUt: fajlUt);

        /// <summary>
        /// The stock check is off; the mapping and the supplier link table are saved together.
        /// </summary>
        internal static void MentNavBejovoCikkszamKotestAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(adatbazis, ["termek_cikkszamok", "beforr"], "bejövő NAV-számla cikkszám-hozzárendelése", keszletEllenorzes: false, fajlUt: fajlUt);

        /// <summary>
        /// termekTorles both adds leltar and, passed in the keszletEllenorzes position, turns the
        /// stock check on. false gives four tables without the check; true gives five tables with
        /// it.
        /// </summary>
        internal static void MentNavCikkszamosPiszkozatotAtomikusan(
            DataSet adatbazis,
            string? fajlUt = null,
            bool termekTorles = false)
            => MentErintettTablakatAtomikusan(
                adatbazis,
                new[] { "munkalap_piszkozatok", "termek_cikkszamok", "vonalkod", "beforr" }
                    .Concat(termekTorles ? ["leltar"] : Array.Empty<string>()),
                "NAV-sorkötés és beszállítói cikkszám mentése",
                termekTorles,
                fajlUt: fajlUt);

        /// <summary>
        /// Only the receipt table changes, so no stock check.
        /// </summary>
        internal static void MentNavBevetelezesForrastAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(adatbazis, ["bevetelezesek"], "bejövő számla felismert forrásának átvétele", keszletEllenorzes: false, fajlUt: fajlUt);

        /// <summary>
        /// The fees also touch document items, so the stock check stays on.
        /// </summary>
        internal static void MentNavBevetelezesKoltsegetAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(adatbazis, ["bevetelezesek", "bizonylat_tetelek"], "bejövő számla bevételezési díjainak pótlása", keszletEllenorzes: true, fajlUt: fajlUt);

        /// <summary>
        /// Links a supplier to a partner, possibly with a new counter value, without a stock check.
        /// </summary>
        internal static void MentBeszallitoAdoszamotAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(adatbazis, ["beszallitok", "partnerek", "id_szamlalok"], "NAV-beszállító kapcsolása beszerzési forráshoz", keszletEllenorzes: false, fajlUt: fajlUt);

        /// <summary>
        /// beforr joins the saved tables only when it has pending changes.
        /// </summary>
        internal static void MentTermekModositastAtomikusan(DataSet adatbazis)
        {
            var erintettTablak = new List<string> { "leltar", "termek_cikkszamok" };
            if (adatbazis?.Tables["beforr"]?.GetChanges() != null) erintettTablak.Add("beforr");

            MentErintettTablakatAtomikusan(adatbazis!, erintettTablak, "termékadat-módosítás");
        }

        /// <summary>
        /// The table set grows with the flags. allapotModositassal alone adds leltarkampanyok.
        /// keszletkorrekcioval adds leltarkampanyok once, through the OR condition, and then four
        /// correction, transaction and counter tables.
        /// </summary>
        internal static void MentTeljesTermekModositastAtomikusan(
            DataSet adatbazis,
            bool allapotModositassal = false,
            bool keszletkorrekcioval = false,
            string? fajlUt = null)
        {
            var erintettTablak = new List<string> { "leltar", "termek_cikkszamok", "vonalkod" };
            if (adatbazis?.Tables["beforr"]?.GetChanges() != null) erintettTablak.Add("beforr");
            if (allapotModositassal || keszletkorrekcioval)
                erintettTablak.Add("leltarkampanyok");
            if (keszletkorrekcioval)
                erintettTablak.AddRange(new[] { "keszletkorrekciok", "keszletkorrekcio_tetelek", "tranzakciok", "id_szamlalok" });
            MentErintettTablakatAtomikusan(adatbazis!, erintettTablak, "teljes termékadat-módosítás", fajlUt: fajlUt);
        }

        /// <summary>
        /// With forrasokatIsMenti the supplier table is saved along with partnerek.
        /// </summary>
        internal static void MentPartnerModositastAtomikusan(
            DataSet adatbazis,
            bool forrasokatIsMenti = false,
            string? fajlUt = null)
            => MentErintettTablakatAtomikusan(
                adatbazis,
                forrasokatIsMenti ? ["partnerek", "beszallitok"] : ["partnerek"],
                "partneradat-módosítás",
                fajlUt: fajlUt);

        /// <summary>
        /// Collects every table named partnerek or munkalap_piszkozatok, or having a partner_id
        /// column, and keeps only those with pending changes. partnerek is then put first if it is
        /// not already in the list, so it is always saved.
        /// </summary>
        internal static void MentPartnerNavEgyesitestAtomikusan(DataSet adatbazis, string? fajlUt = null)
        {
            if (adatbazis == null) throw new ArgumentNullException(nameof(adatbazis));

            List<string> erintettTablak = adatbazis.Tables.Cast<DataTable>()
                .Where(tabla => string.Equals(tabla.TableName, "partnerek", StringComparison.Ordinal)
                    || string.Equals(tabla.TableName, "munkalap_piszkozatok", StringComparison.Ordinal)
                    || tabla.Columns.Contains("partner_id"))
                .Where(tabla => tabla.GetChanges() != null)
                .Select(tabla => tabla.TableName)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (!erintettTablak.Contains("partnerek", StringComparer.Ordinal))
                erintettTablak.Insert(0, "partnerek");

            MentErintettTablakatAtomikusan(
                adatbazis,
                erintettTablak,
                "NAV partneradat-frissítés és partner-összeolvasztás",
                fajlUt: fajlUt);
        }

        /// <summary>
        /// A new supplier also writes its partner row and counter, with the default stock check.
        /// </summary>
        internal static void MentUjBeszallitotAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(adatbazis, ["beszallitok", "partnerek", "id_szamlalok"], "új beszállító", fajlUt: fajlUt);

        /// <summary>
        /// Creating a delivery note touches transactions, stock and counters, all checked for stock
        /// invariants.
        /// </summary>
        internal static void MentUjSzallitoleveletAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["szallitolevelek", "tranzakciok", "leltar", "id_szamlalok"], "új szállítólevél");

        internal static void MentSzallitolevelFolytatastAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["szallitolevelek", "tranzakciok", "leltar", "id_szamlalok"], "szállítólevél-folytatás");

        /// <summary>
        /// The receipt table is always included. partnerek is added only when it has newly Added
        /// rows, so changes to existing partners alone are not saved here.
        /// </summary>
        internal static void MentOfflineSzallitoleveletAtomikusan(DataSet adatbazis, string fajlUt)
        {
            var erintettTablak = new List<string>
            {
                "szallitolevelek", "tranzakciok", "leltar", "id_szamlalok", "offline_szallitolevel_atvetelek"
            };
            if (adatbazis.Tables["partnerek"]!.GetChanges(DataRowState.Added) != null)
                erintettTablak.Add("partnerek");
            MentErintettTablakatAtomikusan(adatbazis, erintettTablak, "SZÁMLÁZÓ szállítólevelének átvétele", fajlUt: fajlUt);
        }

        /// <summary>
        /// Deletion saves the note, its transactions and stock, but not the counters.
        /// </summary>
        internal static void MentSzallitolevelTorleseAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["szallitolevelek", "tranzakciok", "leltar"], "szállítólevél törlése");

        /// <summary>
        /// A later payment touches only its own table, so there is no stock check.
        /// </summary>
        internal static void MentSzallitolevelBefizetestAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(adatbazis, ["szallitolevel_befizetesek"], "szállítólevél utólagos befizetése", keszletEllenorzes: false, fajlUt: fajlUt);

        /// <summary>
        /// Only transactions are saved, but the default stock check still runs.
        /// </summary>
        internal static void MentSzallitolevelFizetettsegetAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["tranzakciok"], "szállítólevél fizetettsége");

        internal static void MentSzallitolevelOsszevonastAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["szallitolevelek", "tranzakciok", "id_szamlalok"], "szállítólevél-összevonás");

        /// <summary>
        /// Campaign, stock, correction headers and counters are saved together.
        /// </summary>
        internal static void MentLeltarkampanytAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["leltar", "leltarkampanyok", "keszletkorrekciok", "id_szamlalok"], "leltárkampány");

        internal static void MentTermekInaktivalastAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["leltar", "leltarkampanyok"], "termékinaktiválás");

        internal static void MentTermekAktivalastAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["leltar"], "termékaktiválás");

        internal static void MentExcelBevetelezesiTermekElerhetoveTeteltAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["leltar"], "Excel-bevételezési termékválasztás");

        internal static void MentCsoportosTermekAdatmodositastAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(adatbazis, ["leltar"], "csoportos termékadat-módosítás", fajlUt: fajlUt);

        /// <summary>
        /// Same pattern as the other product edits: beforr is added only when it has pending
        /// changes.
        /// </summary>
        internal static void MentExcelBevetelezesTermekTorzsModositastAtomikusan(DataSet adatbazis)
        {
            var erintettTablak = new List<string> { "leltar", "termek_cikkszamok", "vonalkod" };
            if (adatbazis?.Tables["beforr"]?.GetChanges() != null)
                erintettTablak.Add("beforr");
            MentErintettTablakatAtomikusan(adatbazis!, erintettTablak, "Excel-bevételezés terméktörzs-módosítása");
        }

        internal static void MentTermekBeszallitoKapcsolatokatAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["beforr"], "termékek beszállítói kapcsolatainak módosítása");

        /// <summary>
        /// Product rows and their barcodes, supplier links and article numbers are removed in one
        /// commit.
        /// </summary>
        internal static void MentTermekTorleseketAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["leltar", "vonalkod", "beforr", "termek_cikkszamok"], "terméktörlés");

        /// <summary>
        /// A stock correction writes stock, correction headers and lines, transactions, counters
        /// and campaigns together.
        /// </summary>
        internal static void MentKeszletkorrekciotAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis,
                ["leltar", "keszletkorrekciok", "keszletkorrekcio_tetelek", "tranzakciok", "id_szamlalok", "leltarkampanyok"],
                "készletkorrekció");

        /// <summary>
        /// navTorzsKapcsolatValtozik appends termek_cikkszamok, vonalkod and beforr to the seven
        /// base tables.
        /// </summary>
        internal static void MentBevetelezestAtomikusan(
            DataSet adatbazis,
            string? fajlUt = null,
            bool navTorzsKapcsolatValtozik = false)
        {
            MentErintettTablakatAtomikusan(
                adatbazis,
                new[] { "bevetelezesek", "bevetelezes_tetelek", "tranzakciok", "bizonylat_tetelek", "leltar", "id_szamlalok", "leltarkampanyok" }
                    .Concat(navTorzsKapcsolatValtozik ? ["termek_cikkszamok", "vonalkod", "beforr"] : Array.Empty<string>()),
                "bevételezés",
                fajlUt: fajlUt);
        }

        /// <summary>
        /// With this purpose the license gate is skipped only when MeglevoBevetelezesSztornoja
        /// finds exactly one closed receipt being voided.
        /// </summary>
        internal static void MentBevetelezesSztornotAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(
                adatbazis,
                ["bevetelezesek", "tranzakciok", "leltar", "id_szamlalok"],
                "bevételezés érvénytelenítése",
                licencCel: LicencMentesiCel.BevetelezesSztorno);

        /// <summary>
        /// License-free only when changed nyugtak rows differ just in the two state columns that
        /// CsakMeglevoBizonylatKimenete allows.
        /// </summary>
        internal static void MentNyugtaKimenetiAllapototAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(
                adatbazis,
                ["nyugtak"],
                "nyugtakimeneti állapot módosítása",
                keszletEllenorzes: false,
                fajlUt: fajlUt,
                licencCel: LicencMentesiCel.MeglevoBizonylatKimenete);

        /// <summary>
        /// Same rule as for receipts, with the wider set of invoice columns
        /// CsakMeglevoBizonylatKimenete allows.
        /// </summary>
        internal static void MentSzamlaKimenetiAllapototAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(
                adatbazis,
                ["szamlak"],
                "számlakimeneti állapot módosítása",
                keszletEllenorzes: false,
                fajlUt: fajlUt,
                licencCel: LicencMentesiCel.MeglevoBizonylatKimenete);

        /// <summary>
        /// The stock check stays on here. The license is bypassed only if every pending row passes
        /// CsakMeglevoBizonylatKimenete: a transaction tied to an existing invoice, and a counter
        /// change limited to nav_tranzakcio_id.
        /// </summary>
        internal static void MentUjNavTranzakciotAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(
                adatbazis,
                ["nav_tranzakciok", "id_szamlalok", "szamlak"],
                "NAV-tranzakció rögzítése",
                fajlUt: fajlUt,
                licencCel: LicencMentesiCel.MeglevoBizonylatKimenete);

        internal static void MentNavTranzakcioAllapototAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(
                adatbazis,
                ["nav_tranzakciok", "szamlak"],
                "NAV-tranzakció állapotának módosítása",
                keszletEllenorzes: false,
                fajlUt: fajlUt,
                licencCel: LicencMentesiCel.MeglevoBizonylatKimenete);

        /// <summary>
        /// The table list comes from NavKimenoKeszletKezelo.MentendoTablak rather than being fixed
        /// here.
        /// </summary>
        internal static void MentNavKimenoKeszletetAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(
                adatbazis,
                NavKimenoKeszletKezelo.MentendoTablak,
                "külső NAV-számla készletkötése");

        internal static void MentKozvetlenNyugtatAtomikusan(DataSet adatbazis)
            => MentErintettTablakatAtomikusan(adatbazis, ["nyugtak", "tranzakciok", "bizonylat_tetelek", "leltar", "id_szamlalok"], "nyugtalezárás");

        /// <summary>
        /// Invoices go through MentSzamlatNavSorralAtomikusan, which prepares the automatic
        /// nav_tranzakciok row and undoes that preparation if the save fails.
        /// </summary>
        internal static void MentKozvetlenSzamlatAtomikusan(DataSet adatbazis)
            => MentSzamlatNavSorralAtomikusan(
                adatbazis,
                ["szamlak", "tranzakciok", "bizonylat_tetelek", "leltar", "id_szamlalok", "nav_tranzakciok"],
                "számlalezárás");

        /// <summary>
        /// For a receipt correction nav_tranzakciok is filtered out and a plain save runs, giving
        /// six tables. An invoice correction keeps all seven and goes through the nav-row path.
        /// Both use the Bizonylatkorrekcio license purpose.
        /// </summary>
        internal static void MentBizonylatKorrekciotAtomikusan(DataSet adatbazis, bool nyugta, string? fajlUt = null)
        {
            string[] tablak =
            {
                "szallitolevelek",
                nyugta ? "nyugtak" : "szamlak",
                "tranzakciok", "bizonylat_tetelek", "leltar", "id_szamlalok", "nav_tranzakciok"
            };
            if (nyugta)
                MentErintettTablakatAtomikusan(
                    adatbazis,
                    tablak.Where(nev => nev != "nav_tranzakciok"),
                    "nyugtakorrekció",
                    fajlUt: fajlUt,
                    licencCel: LicencMentesiCel.Bizonylatkorrekcio);
            else
                MentSzamlatNavSorralAtomikusan(
                    adatbazis,
                    tablak,
                    "számlakorrekció",
                    LicencMentesiCel.Bizonylatkorrekcio,
                    fajlUt);
        }

        /// <summary>
        /// Same split as the correction above, but with the default UzletiMentes purpose, so the
        /// license gate is never bypassed here.
        /// </summary>
        internal static void MentSzallitolevelBizonylatotAtomikusan(
            DataSet adatbazis,
            bool nyugtaKeszult)
        {
            string bizonylatTabla = nyugtaKeszult ? "nyugtak" : "szamlak";
            var erintettTablak = new[] { "szallitolevelek", bizonylatTabla, "tranzakciok", "bizonylat_tetelek", "leltar", "id_szamlalok", "nav_tranzakciok" };

            if (nyugtaKeszult)
                MentErintettTablakatAtomikusan(
                    adatbazis,
                    erintettTablak.Where(nev => nev != "nav_tranzakciok"),
                    "szállítólevél-lezárás");
            else
                MentSzamlatNavSorralAtomikusan(
                    adatbazis,
                    erintettTablak,
                    "szállítólevél-számlalezárás");
        }

        /// <summary>
        /// Loads the active database file without the stock-value history check.
        /// </summary>
        internal static bool TryLoadActiveDatabase(out DataSet adatbazis, out string hibaUzenet)
            => TryLoadActiveDatabase(AktivAdatbazisFajlKezelo.AktivAdatbazisUt(), out adatbazis, out hibaUzenet);

        /// <summary>
        /// Same as above, but for a given path; the error type is discarded.
        /// </summary>
        internal static bool TryLoadActiveDatabase(string aktivUt, out DataSet adatbazis, out string hibaUzenet)
            => TryLoadActiveDatabase(aktivUt, out adatbazis, out hibaUzenet, out _);

        internal static bool TryLoadActiveDatabase(
            string aktivUt,
            out DataSet adatbazis,
            out string hibaUzenet,
            out AdatbazisBetoltesHibaTipus hibaTipus)
            => TryLoadDatabaseFileCore(
                aktivUt, "Az aktív adatbázis", out adatbazis, out hibaUzenet, out hibaTipus,
                out _, vizsgalKeszleterteket: false);

        /// <summary>
        /// csakHibaEseten skips the history check after a successful load. It then runs only in the
        /// catch block, once the data had loaded, and can append its warning to the error message.
        /// </summary>
        internal static bool TryLoadDatabaseFile(string fajlUt, out DataSet adatbazis, out string hibaUzenet)
            => TryLoadDatabaseFileCore(
                fajlUt, "A kiválasztott fájl", out adatbazis, out hibaUzenet, out _,
                out _, vizsgalKeszleterteket: true, csakHibaEseten: true);

        /// <summary>
        /// The history check also runs on success, and its result is returned to the caller.
        /// </summary>
        internal static bool TryLoadDatabaseFile(
            string fajlUt,
            out DataSet adatbazis,
            out string hibaUzenet,
            out KeszletertekTortenetVizsgalat? vizsgalat)
            => TryLoadDatabaseFileCore(
                fajlUt, "A kiválasztott fájl", out adatbazis, out hibaUzenet, out _,
                out vizsgalat, vizsgalKeszleterteket: true);

        /// <summary>
        /// Validates and loads a file in order: path and existence, schema version, physical
        /// schema, data load, compatibility, optional history check, stock invariants, then
        /// normalization. Each problem becomes an exception handled in one catch block. Schema
        /// problems set SemaElteres before throwing; anything else is reported as Egyeb.
        /// </summary>
        private static bool TryLoadDatabaseFileCore(
            string fajlUt,
            string adatbazisMegnevezes,
            out DataSet adatbazis,
            out string hibaUzenet,
            out AdatbazisBetoltesHibaTipus hibaTipus,
            out KeszletertekTortenetVizsgalat? vizsgalat,
            bool vizsgalKeszleterteket,
            bool csakHibaEseten = false)
        {
            hibaTipus = AdatbazisBetoltesHibaTipus.Nincs;
            vizsgalat = null;
            DataSet? keszleterteketVizsgaloAdatbazis = null;
            try
            {
                if (string.IsNullOrWhiteSpace(fajlUt))
                    throw new ArgumentException("Az adatbázisfájl útvonala kötelező.", nameof(fajlUt));
                if (!File.Exists(fajlUt))
                    throw new FileNotFoundException("Az adatbázisfájl nem található.", fajlUt);

                int semaVerzio = SqliteDataSetTarolo.OlvasSemaVerziot(fajlUt);
                // Only schema version 53 is accepted. A file at 54 gets "újabb" and one at 52 gets
                // "régebbi" in the message.
                if (semaVerzio != 53)
                {
                    hibaTipus = AdatbazisBetoltesHibaTipus.SemaElteres;
                    string irany = semaVerzio > 53 ? "újabb" : "régebbi";
                    throw new InvalidDataException(
                        $"{adatbazisMegnevezes} sémaverziója {irany} a program által kezelt verziónál.\r\n\r\n" +
                        $"Adatbázis: {semaVerzio}\r\nProgram: {53}.");
                }

                // The physical schema is compared with a freshly built target before any data is
                // loaded.
                DataSet fizikaiSemaTarget = AdatbazisSemaKezelo.CreateDatabaseBuildTarget();
                string fizikaiSemaHiba = SqliteDataSetTarolo.KeresFizikaiSemaElterest(fajlUt, fizikaiSemaTarget);
                if (!string.IsNullOrWhiteSpace(fizikaiSemaHiba))
                {
                    hibaTipus = AdatbazisBetoltesHibaTipus.SemaElteres;
                    throw new InvalidDataException(
                        $"{adatbazisMegnevezes} fizikai SQLite-sémája eltér a jelenlegi LELTÁR-tárolási sémától.\r\n\r\n{fizikaiSemaHiba}");
                }

                adatbazis = SqliteDataSetTarolo.Betolt(fajlUt);
                // Remembered so that the catch block can still run the history check on loaded
                // data when a later step throws.
                keszleterteketVizsgaloAdatbazis = adatbazis;
                LeltarKibocsatoAdatbazis.Olvas(adatbazis);
                string kompatibilitasHiba = AdatbazisSemaKezelo.KeresKompatibilitasiHibat(adatbazis);
                if (!string.IsNullOrWhiteSpace(kompatibilitasHiba))
                {
                    hibaTipus = AdatbazisBetoltesHibaTipus.SemaElteres;
                    throw new InvalidDataException(
                        $"{adatbazisMegnevezes} nem a jelenlegi LELTÁR-adatbázis sémáját használja.\r\n\r\n" +
                        kompatibilitasHiba);
                }
                // Runs before the invariant check, so a result exists even if that check throws.
                // With csakHibaEseten it is left to the catch block.
                if (vizsgalKeszleterteket && !csakHibaEseten)
                    vizsgalat = KeszletertekTortenetVizsgalo.Vizsgal(adatbazis, DateTime.Now);
                KeszletInvariansKezelo.Ellenoriz(adatbazis);

                // Normalization happens only after all checks have passed. Only leltar has its
                // changes accepted afterwards, so whatever these steps changed there is not
                // treated as pending.
                AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);
                AdatbazisSemaKezelo.EnsureDatabasePrimaryKey(adatbazis);
                TermekCikkszamKezelo.BiztositMegjelenitesiOszlopot(adatbazis);
                adatbazis.Tables["leltar"]?.AcceptChanges();
                adatbazis.DataSetName = "LeltarDataSet";

                hibaUzenet = "";
                return true;
            }
            catch (Exception ex)
            {
                // Keeps a SemaElteres set before the throw; every other failure becomes Egyeb.
                if (hibaTipus == AdatbazisBetoltesHibaTipus.Nincs)
                    hibaTipus = AdatbazisBetoltesHibaTipus.Egyeb;
                // Runs the history check on failure only if it was requested, has not run yet, and
                // the data had been loaded.
                if (vizsgalKeszleterteket && vizsgalat is null && keszleterteketVizsgaloAdatbazis is not null)
                    vizsgalat = KeszletertekTortenetVizsgalo.Vizsgal(keszleterteketVizsgaloAdatbazis, DateTime.Now);
                // On failure the caller gets an empty DataSet named LeltarDataSet instead of null.
                adatbazis = new DataSet("LeltarDataSet");
                hibaUzenet = ex.Message;
                // The history warning is appended only when the check says to warn.
                if (vizsgalat?.Figyelmeztet == true)
                    hibaUzenet += "\r\n\r\n" + vizsgalat.Uzenet;
                return false;
            }
        }

        /// <summary>
        /// Prepares the automatic nav_tranzakciok row before the save and keeps the returned state.
        /// If the save throws, that state is restored and the exception is rethrown.
        /// </summary>
        private static void MentSzamlatNavSorralAtomikusan(
            DataSet adatbazis,
            IEnumerable<string> tablaNevek,
            string muveletNev,
            LicencMentesiCel licencCel = LicencMentesiCel.UzletiMentes,
            string? fajlUt = null)
        {
            NavAutomatikusSorElokeszitesiAllapot allapot = NavAutomatikusSorKezelo.Elokeszit(adatbazis);
            try
            {
                MentErintettTablakatAtomikusan(adatbazis, tablaNevek, muveletNev, fajlUt: fajlUt, licencCel: licencCel);
            }
            catch
            {
                NavAutomatikusSorKezelo.Visszaallit(adatbazis, allapot);
                throw;
            }
        }

        /// <summary>
        /// Issuer data only, with no stock check, saved to the active file unless a path is given.
        /// </summary>
        internal static void MentKibocsatotAtomikusan(DataSet adatbazis, string? fajlUt = null)
            => MentErintettTablakatAtomikusan(
                adatbazis,
                ["kibocsato"],
                "kibocsátói adatok mentése",
                keszletEllenorzes: false,
                fajlUt: fajlUt);

        /// <summary>
        /// Writes to a required working copy with the Semamigracio purpose, which always bypasses
        /// the license gate.
        /// </summary>
        internal static void MentMigraciosKibocsatotAtomikusan(DataSet adatbazis, string munkamasolat)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(munkamasolat);
            MentErintettTablakatAtomikusan(
                adatbazis,
                ["kibocsato"],
                "kibocsátói adatok sémamigrációja",
                keszletEllenorzes: false,
                fajlUt: munkamasolat,
                licencCel: LicencMentesiCel.Semamigracio);
        }

        /// <summary>
        /// Chooses how LicenctolFuggetlenMentes decides whether a save may skip the license gate;
        /// UzletiMentes never skips it.
        /// </summary>
        private enum LicencMentesiCel
        {
            UzletiMentes,
            Bizonylatkorrekcio,
            BevetelezesSztorno,
            MeglevoBizonylatKimenete,
            Semamigracio
        }

        /// <summary>
        /// Central atomic save: optional stock check, target path, draft deletion under an active
        /// closing context, issuer table, license gate or direct write, then in-memory acceptance.
        /// </summary>
        private static void MentErintettTablakatAtomikusan(
            DataSet adatbazis,
            IEnumerable<string> tablaNevek,
            string muveletNev,
            bool keszletEllenorzes = true,
            string? fajlUt = null,
            bool decimalSkalaValtozasatIsMenti = false,
            LicencMentesiCel licencCel = LicencMentesiCel.UzletiMentes)
        {
            using var idomeres = FejlesztoiIdomeres.Mer("Atomi mentés: " + muveletNev);
            // The table names are turned into an array once, so later Append and Distinct calls
            // work on a fixed list.
            string[] erintettTablak = tablaNevek?.ToArray() ?? throw new ArgumentNullException(nameof(tablaNevek));

            if (keszletEllenorzes)
            {
                using (FejlesztoiIdomeres.Mer("Készletellenőrzés: " + muveletNev))
                {
                    KeszletInvariansKezelo.Ellenoriz(adatbazis);
                }
            }
            // An explicit path wins. Otherwise the active path is used and must already exist, so
            // this path never creates a new database file.
            string aktivAdatbazisUt = fajlUt ?? AktivAdatbazisUt();
            PiszkozatLezarasiKontextus? piszkozatKontextus = piszkozatLezaras;
            // The context applies only to the same DataSet instance and only until one commit has
            // succeeded. A second save inside the same delegate therefore runs as a normal save.
            bool lezarasPiszkozatokkal = piszkozatKontextus != null
                && ReferenceEquals(piszkozatKontextus.Adatbazis, adatbazis)
                && !piszkozatKontextus.CommitSikerult;
            if (lezarasPiszkozatokkal)
            {
                // The drafts must still be unchanged. Each keyed draft row is then deleted, and
                // the draft table is added once (Distinct) so the deletions commit together with
                // the business tables.
                EllenorizNincsFuggoPiszkozat(adatbazis.Tables["munkalap_piszkozatok"]!);
                foreach (string kulcs in piszkozatKontextus!.Kulcsok)
                    MunkalapPiszkozatSorKezelo.Torol(adatbazis, kulcs);
                erintettTablak = erintettTablak.Append("munkalap_piszkozatok").Distinct().ToArray();
            }
            // The issuer table is added only when the shared settings connection reports that this
            // business save needs it.
            if (SzamlakibocsatoBeallitasTarolo.KozosKapcsolat?.EllenorizUzletiMentest(adatbazis, erintettTablak) == true)
                erintettTablak = erintettTablak.Append("kibocsato").Distinct().ToArray();
            Licenc.BizonylatLicencKapu? licencKapu = Licenc.BizonylatLicencKapu.Aktiv;
            // With an active gate and a change that is not license-free, the gate receives the
            // number of new documents and runs the write itself, passing an extension. Otherwise
            // the write runs directly with no extension.
            if (licencKapu != null && !LicenctolFuggetlenMentes(adatbazis, erintettTablak, licencCel))
                licencKapu.Ment(
                    Licenc.BizonylatLicencKapu.UjBizonylatokSzama(adatbazis, erintettTablak),
                    Mentes);
            else
                Mentes(null);

            // Set only after the write returned without throwing, which tells the wrapping method
            // to keep the draft deletions.
            if (lezarasPiszkozatokkal)
                piszkozatKontextus!.CommitSikerult = true;
            LezarMentestCommitUtan(adatbazis, erintettTablak, muveletNev, aktivAdatbazisUt);

            // The local function captures the final table list, path and scale flag, so the gate
            // and the direct path write exactly the same tables.
            void Mentes(ISqliteMentesKiegeszites? kiegeszites) => SqliteDataSetTarolo.MentTablakatAtomikusan(
                adatbazis,
                aktivAdatbazisUt,
                erintettTablak,
                muveletNev,
                decimalSkalaValtozasatIsMenti,
                kiegeszites);
        }

        /// <summary>
        /// Any purpose without a case, which is UzletiMentes, is never license-free.
        /// </summary>
        private static bool LicenctolFuggetlenMentes(
            DataSet adatbazis,
            string[] tablak,
            LicencMentesiCel cel)
            => cel switch
            {
                LicencMentesiCel.MeglevoBizonylatKimenete => CsakMeglevoBizonylatKimenete(adatbazis, tablak),
                LicencMentesiCel.Bizonylatkorrekcio => MeglevoBizonylatKorrekcioja(adatbazis, tablak),
                LicencMentesiCel.BevetelezesSztorno => MeglevoBevetelezesSztornoja(adatbazis),
                LicencMentesiCel.Semamigracio => true,
                _ => false
            };

        /// <summary>
        /// Every listed table must exist. Unchanged rows are skipped, and any deleted row
        /// disqualifies. For example, a szamlak row where only nav_allapot changed is allowed, but
        /// one whose other columns changed is not. Added nyugtak or szamlak rows also fail, because
        /// CsakMezokValtoztak requires Modified. Any pending row in another table returns false.
        /// </summary>
        private static bool CsakMeglevoBizonylatKimenete(DataSet adatbazis, string[] tablak)
        {
            foreach (string tabla in tablak)
            {
                if (adatbazis.Tables[tabla] is not DataTable eredetiTabla)
                    return false;
                foreach (DataRow sor in eredetiTabla.Rows)
                {
                    if (sor.RowState == DataRowState.Unchanged)
                        continue;
                    if (sor.RowState == DataRowState.Deleted)
                        return false;
                    bool engedett = tabla switch
                    {
                        "nyugtak" => CsakMezokValtoztak(sor, "dokumentum_allapot", "nyomtatasi_allapot"),
                        "szamlak" => CsakMezokValtoztak(sor, "dokumentum_allapot", "nyomtatasi_allapot",
                            "nav_allapot", "technikai_nav_rendezes_zarolt", "szamla_kategoria"),
                        "nav_tranzakciok" => MeglevoFejlec(
                            adatbazis.Tables["szamlak"],
                            sor.Field<int?>("szamla_id")),
                        "id_szamlalok" => sor.Field<string>("id_tipus") == "nav_tranzakcio_id"
                            && (sor.RowState == DataRowState.Added || CsakMezokValtoztak(sor, "kovetkezo_id")),
                        _ => false
                    };
                    if (!engedett)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True only for a Modified row where every column not listed keeps Equals between its
        /// Original and Current value; DBNull counts as equal to DBNull.
        /// </summary>
        private static bool CsakMezokValtoztak(DataRow sor, params string[] megengedettMezok)
            => sor.RowState == DataRowState.Modified
               && sor.Table.Columns.Cast<DataColumn>().All(oszlop =>
                   megengedettMezok.Contains(oszlop.ColumnName, StringComparer.Ordinal)
                   || Equals(sor[oszlop, DataRowVersion.Original], sor[oszlop, DataRowVersion.Current]));

        /// <summary>
        /// True when the ID is positive and the row found by primary key is Unchanged or Modified,
        /// meaning the header already existed before this save rather than being Added.
        /// </summary>
        private static bool MeglevoFejlec(DataTable? tabla, int? id)
            => id is > 0
                && tabla?.Rows.Find(id.Value) is DataRow sor
                && sor.RowState is DataRowState.Unchanged or DataRowState.Modified;

        /// <summary>
        /// Allows exactly one Added row in szamlak (or nyugtak if szamlak is not listed). It must
        /// have type modositas or ervenytelenites and an existing original document. Every Added
        /// delivery note must share its szallitolevel_id: with ID 7, one added note with 7 passes,
        /// and no added notes also pass.
        /// </summary>
        private static bool MeglevoBizonylatKorrekcioja(DataSet adatbazis, string[] tablak)
        {
            DataTable? tabla = adatbazis.Tables[tablak.Contains("szamlak")
                ? "szamlak"
                : "nyugtak"];
            DataRow[]? ujResz = tabla?.Select(null, null, DataViewRowState.Added);
            if (ujResz?.Length != 1)
                return false;
            DataRow korrekcio = ujResz[0];
            string? tipus = korrekcio.Field<string>("korrekcio_tipus");
            if (tipus is not "modositas" and not "ervenytelenites"
                || !MeglevoFejlec(tabla, korrekcio.Field<int?>("eredeti_bizonylat_id")))
                return false;
            int? szallitolevelId = korrekcio.Field<int?>("szallitolevel_id");
            if (adatbazis.Tables["szallitolevelek"] is not DataTable szallitolevelek)
                return false;
            return szallitolevelek.Select(null, null, DataViewRowState.Added)
                .All(sor => sor.Field<int>("szallitolevel_id") == szallitolevelId);
        }

        /// <summary>
        /// Exactly one row in the receipt table may be Added, Deleted or Modified. It must be
        /// Modified, closed before and after, not voided originally (null or false), and voided
        /// now.
        /// </summary>
        private static bool MeglevoBevetelezesSztornoja(DataSet adatbazis)
        {
            DataRow[]? reszek = adatbazis.Tables["bevetelezesek"]?.Select(
                null, null, DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent);
            return reszek?.Length == 1
                && reszek[0] is DataRow sor
                && sor.RowState == DataRowState.Modified
                && sor.Field<bool?>("lezart", DataRowVersion.Original) == true
                && sor.Field<bool?>("lezart") == true
                && sor.Field<bool?>("ervenytelenitve", DataRowVersion.Original) != true
                && sor.Field<bool?>("ervenytelenitve") == true;
        }

        /// <summary>
        /// First tries AcceptChanges on each table. If any table fails, the tables are reloaded
        /// from the committed file. If that also fails, the error is logged, an automatic restart
        /// is attempted, and Environment.FailFast ends the process without running finally blocks,
        /// since memory no longer matches what is on disk.
        /// </summary>
        internal static void LezarMentestCommitUtan(
            DataSet adatbazis,
            IEnumerable<string> tablaNevek,
            string muveletNev,
            string fajlUt)
        {
            string[] tablak = tablaNevek?.ToArray()
                ?? throw new ArgumentNullException(nameof(tablaNevek));
            if (ElfogadMentettTablakatCommitUtan(adatbazis, tablak, muveletNev))
                return;

            try
            {
                UjraszinkronizalMentettTablakatCommitUtan(adatbazis, tablak, fajlUt);
            }
            catch (Exception ex)
            {
                NaplozCommitUtaniUjraszinkronizalasiHibat(muveletNev, ex);
                bool ujraindithato = KatasztrofaUjrainditasKezelo.MegprobalAutomatikusUjrainditast(out string? ujrainditasiHiba);
                if (!ujraindithato)
                    System.Diagnostics.Trace.TraceError(
                        "A commit utáni végzetes szinkronhiba után az automatikus újraindítás nem indult el. Művelet: {0}. Hiba: {1}",
                        muveletNev ?? "", ujrainditasiHiba ?? "");
                Environment.FailFast(
                    $"A(z) {muveletNev} SQLite-commitja sikerült, de a memóriabeli DataSet nem volt újraszinkronizálható a lemezes adatbázisból. Az alkalmazás a már tartósított adatok védelmében leáll. " +
                    (ujraindithato
                        ? "Az automatikus helyreállítási példány elindult, és megvárja a jelenlegi folyamat megszűnését."
                        : "Az automatikus újraindítás nem sikerült: " + (ujrainditasiHiba ?? "ismeretlen hiba") + ". A programot kézzel kell újraindítani."),
                    ex);
            }
        }

        /// <summary>
        /// Loads the whole file again, then replaces each listed table's rows with the rows from
        /// disk. Constraints are switched off meanwhile, so rows that depend on each other across
        /// tables can be cleared and imported in any order. The earlier setting is restored in
        /// finally.
        /// </summary>
        internal static void UjraszinkronizalMentettTablakatCommitUtan(
            DataSet adatbazis,
            IEnumerable<string> tablaNevek,
            string fajlUt)
        {
            if (adatbazis == null) throw new ArgumentNullException(nameof(adatbazis));
            if (string.IsNullOrWhiteSpace(fajlUt))
                throw new ArgumentException("Az újraszinkronizáláshoz szükséges SQLite-fájl útvonala kötelező.", nameof(fajlUt));
            string[] tablak = tablaNevek?.ToArray()
                ?? throw new ArgumentNullException(nameof(tablaNevek));

            DataSet lemezesAdatbazis = SqliteDataSetTarolo.Betolt(fajlUt);
            bool enforceConstraints = adatbazis.EnforceConstraints;
            adatbazis.EnforceConstraints = false;
            try
            {
                foreach (string tablaNev in tablak)
                {
                    DataTable? aktivTabla = adatbazis.Tables[tablaNev];
                    DataTable? lemezesTabla = lemezesAdatbazis.Tables[tablaNev];
                    if (aktivTabla == null || lemezesTabla == null)
                        throw new InvalidOperationException($"Hiányzik a commit után újraszinkronizálandó tábla: {tablaNev}.");
                    // Clear empties the table before the import, so rows that exist only in memory
                    // do not survive.
                    aktivTabla.Clear();
                    foreach (DataRow lemezesSor in lemezesTabla.Rows)
                        aktivTabla.ImportRow(lemezesSor);
                    // Rows imported from a freshly loaded file should carry the Unchanged state;
                    // any pending change left here counts as a failed resync.
                    if (aktivTabla.GetChanges() != null)
                        throw new InvalidOperationException($"A commit után újraszinkronizált tábla nem került Unchanged állapotba: {tablaNev}.");
                }
            }
            finally
            {
                adatbazis.EnforceConstraints = enforceConstraints;
            }
        }

        /// <summary>
        /// Throws when the active file is missing, so atomic saves can only update an existing
        /// database.
        /// </summary>
        private static string AktivAdatbazisUt()
        {
            string fajlUt = AktivAdatbazisFajlKezelo.AktivAdatbazisUt();
            if (!File.Exists(fajlUt))
                throw new FileNotFoundException("Az aktív SQLite-adatbázis nem található.", fajlUt);
            return fajlUt;
        }

        /// <summary>
        /// Each table is accepted separately, so one failure does not stop the rest; a missing
        /// table counts as a failure. A null list is treated as empty and returns true.
        /// </summary>
        internal static bool ElfogadMentettTablakatCommitUtan(
            DataSet adatbazis,
            IEnumerable<string> tablaNevek,
            string muveletNev)
        {
            bool minden = true;
            foreach (string tablaNev in tablaNevek ?? Array.Empty<string>())
            {
                try
                {
                    DataTable? tabla = adatbazis?.Tables[tablaNev];
                    if (tabla == null)
                        throw new InvalidOperationException($"Hiányzik a commit után lezárandó tábla: {tablaNev}.");
                    tabla.AcceptChanges();
                }
                catch (Exception ex)
                {
                    minden = false;
                    NaplozCommitUtaniLezarasiHibat(muveletNev, tablaNev, ex);
                }
            }
            return minden;
        }

        /// <summary>
        /// The logging call is wrapped so that a tracing error never hides or replaces the original
        /// commit-time failure.
        /// </summary>
        private static void NaplozCommitUtaniLezarasiHibat(string muveletNev, string tablaNev, Exception hiba)
        {
            try
            {
                System.Diagnostics.Trace.TraceError(
                    "A(z) {0} SQLite-commitja sikerült, de a(z) {1} DataTable memóriabeli lezárása nem sikerült: {2}",
                    muveletNev ?? "", tablaNev ?? "", hiba?.Message ?? "");
            }
            catch { }
        }

        /// <summary>
        /// Same protection for logging the failed reload from disk.
        /// </summary>
        private static void NaplozCommitUtaniUjraszinkronizalasiHibat(string muveletNev, Exception hiba)
        {
            try
            {
                System.Diagnostics.Trace.TraceError(
                    "A(z) {0} SQLite-commitja sikerült, de a DataSet lemezes állapotból történő újraszinkronizálása sem sikerült: {1}",
                    muveletNev ?? "", hiba?.Message ?? "");
            }
            catch { }
        }

        /// <summary>
        /// Builds the failure result MentAktivAdatbazist returns instead of throwing.
        /// </summary>
        private static SqliteAdatbazisEredmeny Hiba(string uzenet)
        {
            return new SqliteAdatbazisEredmeny
            {
                Sikeres = false,
                Uzenet = uzenet
            };
        }

        /// <summary>
        /// If the active file has disappeared, the new file is just moved into place. Otherwise
        /// File.Replace swaps it in with a backup, and the backup is then deleted. A failure to
        /// delete that backup is ignored, because the replacement has already happened.
        /// </summary>
        private static void CsereAktivFajlra(string ideiglenesUt, string aktivUt)
        {
            if (!File.Exists(aktivUt))
            {
                File.Move(ideiglenesUt, aktivUt);
                return;
            }

            // For example, active_database.db gets active_database.db.replace_backup, and any old
            // copy of it is removed before the replace.
            string visszaallitasiUt = aktivUt + ".replace_backup";
            TorolHaLetezik(visszaallitasiUt);
            File.Replace(ideiglenesUt, aktivUt, visszaallitasiUt, ignoreMetadataErrors: true);
            try { TorolHaLetezik(visszaallitasiUt); }
            catch { }
        }

        private static void TorolHaLetezik(string fajlUt)
        {
            if (File.Exists(fajlUt))
                File.Delete(fajlUt);
        }

        /// <summary>
        /// Each thread has its own draft-closing context, so a closing on one thread is not seen by
        /// saves on another.
        /// </summary>
        [ThreadStatic]
        private static PiszkozatLezarasiKontextus? piszkozatLezaras;

        /// <summary>
        /// Holds the DataSet whose saves count as the closing commit, the deduplicated keys, the
        /// snapshots to restore, and whether the commit succeeded.
        /// </summary>
        private sealed class PiszkozatLezarasiKontextus
        {
            internal DataSet Adatbazis = null!;
            internal string[] Kulcsok = null!;
            internal KulcsosDataRowAllapotPillanatkep[] Eredetiek = null!;
            /// <summary>
            /// Written by MentErintettTablakatAtomikusan after a successful write and read in the
            /// wrapping method's finally block.
            /// </summary>
            internal bool CommitSikerult;
        }
    }
}
