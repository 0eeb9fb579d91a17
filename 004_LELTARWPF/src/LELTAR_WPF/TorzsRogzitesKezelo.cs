/*
 * Records new products, partners and suppliers in an in-memory DataSet and edits existing product
 * and partner rows, going through a caller-supplied save callback. The recording and editing
 * methods follow one order: validate the input, look up the named tables, snapshot the row,
 * counter and related-row state they will touch, write fields, then save inside a try block whose
 * catch undoes those staged changes and rethrows. Field writes go through BeallitHaVan, which
 * quietly skips columns the table lacks, so a DataSet with fewer columns still works. When product
 * data carries a barcode-conflict plan, the product methods detach the plan, run themselves again
 * through the plan's Ment, and reattach it afterwards. The private helpers turn blank text and
 * null decimals into DBNull, reconcile a product's barcode rows with a wanted list, and check
 * partner tax-number uniqueness and discount range.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal static class TorzsRogzitesKezelo
    {
        /// <summary>
        /// Returns the new product id. A beszurasiIndex from 0 to Rows.Count inserts the row at
        /// that position, for example 0 puts it first; a null, negative or larger value appends it
        /// at the end.
        /// </summary>
        internal static int RogzitUjTermeket(DataSet adatbazis, UjTermekAdatok adatok, Action adatbazisMentese,
            int? beszurasiIndex = null)
        {
            // A pending barcode-conflict plan takes over the whole call: the real work runs as the
            // callback handed to the plan's Ment.
            if (adatok?.VonalkodUtkozes != null)
            {
                var terv = adatok.VonalkodUtkozes;
                terv.VonalkodokSzoveg = string.Join("; ", VonalkodUtkozesTerv.Kodok(adatok));
                // Clearing the plan before recursing makes the inner call skip this branch, so it
                // does the normal save instead of looping back here.
                adatok.VonalkodUtkozes = null;
                try
                {
                    // The id is written by the callback, so it stays 0 if Ment returns without
                    // running the callback.
                    var termekAzonositoja = 0;
                    terv.Ment(() =>
                    {
                        termekAzonositoja = RogzitUjTermeket(adatbazis, adatok, adatbazisMentese, beszurasiIndex);
                    });
                    return termekAzonositoja;
                }
                finally
                {
                    // Reattached in finally, so the caller's data object keeps its plan whether
                    // the save succeeded or threw.
                    adatok.VonalkodUtkozes = terv;
                }
            }

            // These checks come after the plan branch; the null-conditional above lets a null
            // adatok fall through to here and get an ArgumentNullException.
            if (adatbazis == null)
                throw new ArgumentNullException(nameof(adatbazis));
            if (adatok == null)
                throw new ArgumentNullException(nameof(adatok));
            if (adatbazisMentese == null)
                throw new ArgumentNullException(nameof(adatbazisMentese));
            if (string.IsNullOrWhiteSpace(adatok.Nev))
                throw new InvalidOperationException("A termék neve kötelező.");
            // A missing price is allowed and stored as DBNull, but a given price must be positive,
            // so 0 or -5 is rejected.
            if (adatok.BruttoEladasiAr.HasValue && adatok.BruttoEladasiAr.Value <= 0m)
                throw new InvalidOperationException("A megadott bruttó eladási árnak nullánál nagyobbnak kell lennie.");
            // The parsed rate is kept in termekAfa and written later as text with a percent sign.
            if (!AfaKezelo.TryTermekAfaKulcs(adatok.Afa, out var termekAfa))
                throw new InvalidOperationException("A termék ÁFA-kulcsa csak 0%, 5%, 18% vagy 27% lehet.");

            // The tables are looked up by name and may be null; they are checked only after the
            // code lists are built, because which tables are required depends on whether those
            // lists are empty.
            var termekek = adatbazis.Tables["leltar"];
            var vonalkodok = adatbazis.Tables["vonalkod"];
            var cikkszamok = adatbazis.Tables["termek_cikkszamok"];
            var szamlalok = adatbazis.Tables["id_szamlalok"];

            // Blank article numbers are dropped, the rest trimmed and de-duplicated ignoring case,
            // with the first spelling kept: [" AB1", "ab1", ""] becomes ["AB1"].
            var ujCikkszamok = (adatok.Cikkszamok ?? Array.Empty<string>())
                .Where(cikkszam => !string.IsNullOrWhiteSpace(cikkszam))
                .Select(cikkszam => cikkszam.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The primary barcode comes first, then the extra ones; entries are trimmed and
            // de-duplicated ignoring case.
            var ujVonalkodok = new[] { adatok.Vonalkod }.Concat(adatok.Vonalkodok ?? Array.Empty<string>())
                .Where(kod => !string.IsNullOrWhiteSpace(kod))
                .Select(kod => kod.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (termekek == null || szamlalok == null)
                throw new InvalidOperationException("Az új termék rögzítéséhez hiányzik a leltar vagy az id_szamlalok tábla.");
            // The barcode and article-number tables are required only when there is something to
            // write into them.
            if (ujVonalkodok.Count > 0 && vonalkodok == null)
                throw new InvalidOperationException("Az új termék vonalkódjának rögzítéséhez hiányzik a vonalkod tábla.");
            if (ujCikkszamok.Count > 0 && cikkszamok == null)
                throw new InvalidOperationException("Az új termék cikkszámainak rögzítéséhez hiányzik a termek_cikkszamok tábla.");
            // Kept ahead of NewRow below, so the new row is created with the columns the table has
            // after this call.
            SajatVonalkodKezelo.BiztositSajatVonalkodOszlopot(adatbazis);

            // The id is taken from the counter and the table's key column before the counter
            // snapshot; the snapshot still holds the pre-save counter state, because the counter
            // is advanced only inside the try.
            var termekId = IdSzamlaloKezelo.KovetkezoId(szamlalok, "termek_id", termekek, "azonosito");
            var ujSor = termekek.NewRow();
            var ujVonalkodSorok = new List<DataRow>();
            DataRow ujBeszallitoSor = null;
            var termekSzamlaloAllapota = IdSzamlaloKezelo.RogzitAllapot(szamlalok, "termek_id");
            // The article-number state is snapshotted only when that table exists; otherwise null
            // is what the rollback receives.
            var cikkszamAllapot = cikkszamok == null ? null : TermekCikkszamKezelo.RogzitAllapotot(adatbazis, termekId);

            // Unlike the BeallitHaVan writes below, the key is set directly, so a table without an
            // azonosito column fails here.
            ujSor["azonosito"] = termekId;
            BeallitHaVan(ujSor, "regi_id", DBNull.Value);
            BeallitHaVan(ujSor, "nev", adatok.Nev.Trim());
            BeallitHaVan(ujSor, "ar", DbErtek(adatok.BruttoEladasiAr));
            // A rate of 27 is stored as "27%", formatted with the invariant culture so the text
            // does not depend on the user's locale.
            BeallitHaVan(ujSor, "afa", termekAfa.ToString("0", CultureInfo.InvariantCulture) + "%");
            BeallitHaVan(ujSor, "fad", adatok.Fad);
            // A new product starts with zero stock, active and not yet used.
            BeallitHaVan(ujSor, "mennyi", 0m);
            BeallitHaVan(ujSor, "me", DbSzoveg(adatok.Mertekegyseg));
            BeallitHaVan(ujSor, "kat_str", DbSzoveg(adatok.Kategoria));
            BeallitHaVan(ujSor, "logikai_termek", DBNull.Value);
            BeallitHaVan(ujSor, "netto", DbErtek(adatok.NettoBeszerzesiAr));
            BeallitHaVan(ujSor, "log", "");
            BeallitHaVan(ujSor, "aktiv", true);
            BeallitHaVan(ujSor, "hasznalva", false);
            BeallitHaVan(ujSor, "leltarozando", false);
            BeallitHaVan(ujSor, "keszletkezelt", adatok.Keszletkezelt);
            // Runs after all fields are set and before the row is added, with the cleaned barcode
            // list.
            SajatVonalkodKezelo.BiztositUjTermeknek(adatbazis, ujSor, ujVonalkodok);

            // From here, adding the row, the article numbers, the barcodes, the supplier link, the
            // counter advance and the save are undone together by the catch if any step throws.
            try
            {
                // Rows.Count itself is an accepted index and places the row at the end, same as
                // Add.
                if (beszurasiIndex.HasValue && beszurasiIndex.Value >= 0 && beszurasiIndex.Value <= termekek.Rows.Count)
                    termekek.Rows.InsertAt(ujSor, beszurasiIndex.Value);
                else
                    termekek.Rows.Add(ujSor);

                // One add session is opened and shared by all article numbers of this product. It
                // is null only when the table is absent, and then the list is empty, as checked
                // above.
                var cikkszamMunkamenet = cikkszamok == null
                    ? null
                    : TermekCikkszamKezelo.LetrehozHozzaadasiMunkamenetet(adatbazis);
                foreach (var cikkszam in ujCikkszamok)
                    TermekCikkszamKezelo.Hozzaad(cikkszamMunkamenet, termekId, cikkszam,
                        adatok.CikkszamBeszallitoId);

                // The barcode session is null only when the barcode table is missing, and the
                // earlier check guarantees the barcode list is empty in that case, so the loop
                // never gets a null session.
                var vonalkodMunkamenet = vonalkodok == null
                    ? null
                    : VonalkodKezelo.LetrehozHozzaadasiMunkamenetet(adatbazis);
                foreach (var vonalkod in ujVonalkodok)
                {
                    var vonalkodSor = VonalkodKezelo.Hozzarendel(vonalkodMunkamenet, vonalkod, termekId);
                    // Only rows in the Added state are recorded for rollback; a null result or a
                    // row in any other state is left alone by the catch.
                    if (vonalkodSor?.RowState == DataRowState.Added)
                        ujVonalkodSorok.Add(vonalkodSor);
                }
                // The supplier link row is likewise tracked only if this call added it.
                var beszallitoSor = TermekCikkszamKezelo.BiztositTermekBeszallitoKapcsolatot(
                    adatbazis, termekId, adatok.CikkszamBeszallitoId);
                if (beszallitoSor?.RowState == DataRowState.Added)
                    ujBeszallitoSor = beszallitoSor;

                // The counter moves past the used id, for example id 42 leaves 43 as the next one;
                // it is advanced before saving so the saved counter matches.
                IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "termek_id", termekId + 1);
                // The display column is refreshed only after all article numbers are in place, so
                // it reflects the complete list.
                TermekCikkszamKezelo.FrissitMegjelenitesiOszlopot(adatbazis, termekId);
                // The save is the last step, so any earlier failure never reaches the store.
                adatbazisMentese();
            }
            catch
            {
                // Rollback removes the dependent rows first, the supplier link and the barcodes,
                // then the product row, and finally restores the article-number and counter
                // snapshots.
                DataRowAllapotKezelo.EltavolitMuveletSor(ujBeszallitoSor);
                foreach (DataRow vonalkodSor in ujVonalkodSorok)
                    DataRowAllapotKezelo.EltavolitMuveletSor(vonalkodSor);
                DataRowAllapotKezelo.EltavolitMuveletSor(ujSor);
                TermekCikkszamKezelo.VisszaallitAllapotot(adatbazis, cikkszamAllapot);
                IdSzamlaloKezelo.VisszaallitAllapot(szamlalok, termekSzamlaloAllapota);
                // The bare throw rethrows the original exception with its stack trace.
                throw;
            }

            return termekId;
        }

        /// <summary>
        /// Adapts a plain save callback to the overload that receives the new id. The null check is
        /// done here because the lambda would otherwise wrap a null and fail only when the save is
        /// attempted.
        /// </summary>
        internal static int RogzitUjPartnert(DataSet adatbazis, UjPartnerAdatok adatok, Action adatbazisMentese)
        {
            if (adatbazisMentese == null)
                throw new ArgumentNullException(nameof(adatbazisMentese));

            return RogzitUjPartnert(adatbazis, adatok, _ => adatbazisMentese());
        }

        /// <summary>
        /// Records a partner and returns its id; the save callback is given the new id so the
        /// caller can use it while saving.
        /// </summary>
        internal static int RogzitUjPartnert(DataSet adatbazis, UjPartnerAdatok adatok,
            Action<int> adatbazisMentese)
        {
            if (adatbazis == null)
                throw new ArgumentNullException(nameof(adatbazis));
            if (adatok == null)
                throw new ArgumentNullException(nameof(adatok));
            if (adatbazisMentese == null)
                throw new ArgumentNullException(nameof(adatbazisMentese));
            if (string.IsNullOrWhiteSpace(adatok.Nev))
                throw new InvalidOperationException("A partner neve kötelező.");

            // Discount, type and tax-number checks all run before an id is taken, so a rejected
            // partner leaves the counter unchanged.
            EllenorizPartnerKedvezmenyt(adatok.KedvezmenySzazalek);
            // A missing partner type defaults to "vevo" and must still pass the validity check.
            var tipus = adatok.PartnerTipus ?? "vevo";
            EllenorizPartnerTipust(tipus);
            var partnerek = adatbazis.Tables["partnerek"];
            var szamlalok = adatbazis.Tables["id_szamlalok"];
            if (partnerek == null || szamlalok == null)
                throw new InvalidOperationException("Az új partner rögzítéséhez hiányzik a partnerek vagy az id_szamlalok tábla.");
            EllenorizPartnerAdoszamEgyediseget(partnerek, adatok);

            // Partners use sorszam as their key column.
            var partnerId = IdSzamlaloKezelo.KovetkezoId(szamlalok, "partner_id", partnerek, "sorszam");
            var ujSor = partnerek.NewRow();
            var partnerSzamlaloAllapota = IdSzamlaloKezelo.RogzitAllapot(szamlalok, "partner_id");

            ujSor["sorszam"] = partnerId;
            BeallitHaVan(ujSor, "nev", adatok.Nev.Trim());
            BeallitHaVan(ujSor, "partner_tipus", tipus);
            BeallitHaVan(ujSor, "rovid_nev", DbSzoveg(adatok.RovidNev));
            BeallitHaVan(ujSor, "maganszemely", adatok.Maganszemely);
            BeallitHaVan(ujSor, "adoszam", DbSzoveg(adatok.Adoszam));
            BeallitHaVan(ujSor, "afa_csoport_adoszam", DbSzoveg(adatok.AfaCsoportAdoszam));
            BeallitHaVan(ujSor, "eu_adoszam", DbSzoveg(adatok.EuAdoszam));
            BeallitHaVan(ujSor, "orszag", DbSzoveg(adatok.Orszag));
            BeallitHaVan(ujSor, "irsz", DbSzoveg(adatok.Iranyitoszam));
            BeallitHaVan(ujSor, "varos", DbSzoveg(adatok.Varos));
            BeallitHaVan(ujSor, "cim", DbSzoveg(adatok.Cim));
            BeallitHaVan(ujSor, "telefon", DbSzoveg(adatok.Telefon));
            BeallitHaVan(ujSor, "kapcsolattarto", DbSzoveg(adatok.Kapcsolattarto));
            BeallitHaVan(ujSor, "email", DbSzoveg(adatok.Email));
            BeallitHaVan(ujSor, "weboldal", DbSzoveg(adatok.Weboldal));
            BeallitHaVan(ujSor, "bankszamla", DbSzoveg(adatok.Bankszamla));
            BeallitHaVan(ujSor, "kedvezmeny_szazalek", DbErtek(adatok.KedvezmenySzazalek));
            BeallitHaVan(ujSor, "aktiv", true);
            BeallitHaVan(ujSor, "hasznalva", false);

            try
            {
                // The row is added inside the try so the catch can remove it again.
                partnerek.Rows.Add(ujSor);
                // For example, partner id 7 leaves 8 as the next counter value.
                IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "partner_id", partnerId + 1);
                adatbazisMentese(partnerId);
            }
            catch
            {
                DataRowAllapotKezelo.EltavolitMuveletSor(ujSor);
                IdSzamlaloKezelo.VisszaallitAllapot(szamlalok, partnerSzamlaloAllapota);
                throw;
            }

            return partnerId;
        }

        /// <summary>
        /// Updates an existing product row in place and saves. Any exception restores the row, its
        /// article numbers, its barcodes and any newly created supplier link before rethrowing.
        /// </summary>
        internal static void ModositMeglevoTermeket(DataSet adatbazis, DataRow letezoSor, UjTermekAdatok adatok,
            Action adatbazisMentese)
        {
            // Same barcode-conflict detour as for new products, except that there is no id to
            // return.
            if (adatok?.VonalkodUtkozes != null)
            {
                var terv = adatok.VonalkodUtkozes;
                terv.VonalkodokSzoveg = string.Join("; ", VonalkodUtkozesTerv.Kodok(adatok));
                adatok.VonalkodUtkozes = null;
                try { terv.Ment(() => ModositMeglevoTermeket(adatbazis, letezoSor, adatok, adatbazisMentese)); }
                finally { adatok.VonalkodUtkozes = terv; }
                return;
            }

            if (letezoSor == null)
                throw new ArgumentNullException(nameof(letezoSor));
            if (adatok == null)
                throw new ArgumentNullException(nameof(adatok));
            if (adatbazisMentese == null)
                throw new ArgumentNullException(nameof(adatbazisMentese));
            if (string.IsNullOrWhiteSpace(adatok.Nev))
                throw new InvalidOperationException("A termék neve kötelező.");
            if (adatok.BruttoEladasiAr.HasValue && adatok.BruttoEladasiAr.Value <= 0m)
                throw new InvalidOperationException("A megadott bruttó eladási árnak nullánál nagyobbnak kell lennie.");
            if (!AfaKezelo.TryTermekAfaKulcs(adatok.Afa, out var termekAfa))
                throw new InvalidOperationException("A termék ÁFA-kulcsa csak 0%, 5%, 18% vagy 27% lehet.");

            // Stock management cannot be switched off while stock is held: a quantity of 3.5 with
            // Keszletkezelt false throws, while a null quantity or a missing column lets it
            // through.
            if (adatok.KeszletkezelesModositando && !adatok.Keszletkezelt
                && letezoSor.Table.Columns.Contains("mennyi") && !letezoSor.IsNull("mennyi")
                && Convert.ToDecimal(letezoSor["mennyi"]) != 0m)
                throw new InvalidOperationException("A készletkezelés nem kapcsolható ki, mert a termék készlete nem nulla.");

            var ujCikkszamok = (adatok.Cikkszamok ?? Array.Empty<string>())
                .Where(cikkszam => !string.IsNullOrWhiteSpace(cikkszam))
                .Select(cikkszam => cikkszam.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // When barcodes are being edited, the list comes from the input; otherwise the
            // product's current barcode rows are used. Both sources are normalised, empty results
            // dropped and duplicates removed ignoring case.
            var ujVonalkodok = (adatok.VonalkodokModositando
                ? new[] { adatok.Vonalkod }.Concat(adatok.Vonalkodok ?? Array.Empty<string>())
                    .Select(VonalkodKezelo.Normalizal)
                : VonalkodSorok(adatbazis, Convert.ToInt32(letezoSor["azonosito"])).Select(sor =>
                    VonalkodKezelo.Normalizal(Convert.ToString(sor["kod"]))))
                .Where(kod => kod.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // All snapshots are taken before the first write in the try block below.
            var letezoAllapot = DataRowAllapotKezelo.Rogzit(letezoSor);
            var termekId = Convert.ToInt32(letezoSor["azonosito"]);
            var cikkszamAllapot = TermekCikkszamKezelo.RogzitAllapotot(adatbazis, termekId);
            // Barcode rows are snapshotted only when they will be reconciled; a null snapshot
            // makes the barcode restore a no-op.
            var vonalkodAllapot = adatok.VonalkodokModositando
                ? VonalkodSorok(adatbazis, termekId).Select(
                    DataRowAllapotKezelo.Rogzit).ToList()
                : null;
            DataRow ujBeszallitoSor = null;

            try
            {
                BeallitHaVan(letezoSor, "nev", adatok.Nev.Trim());
                BeallitHaVan(letezoSor, "ar", DbErtek(adatok.BruttoEladasiAr));
                BeallitHaVan(letezoSor, "afa", termekAfa.ToString("0", CultureInfo.InvariantCulture) + "%");
                BeallitHaVan(letezoSor, "fad", adatok.Fad);
                BeallitHaVan(letezoSor, "me", DbSzoveg(adatok.Mertekegyseg));
                BeallitHaVan(letezoSor, "kat_str", DbSzoveg(adatok.Kategoria));
                // The stock-management flag is written only when the edit asks for it, and the
                // follow-up update then runs on the row that already holds the new value.
                if (adatok.KeszletkezelesModositando)
                {
                    BeallitHaVan(letezoSor, "keszletkezelt", adatok.Keszletkezelt);
                    KeszletKorrekcioKezelo.FrissitLeltarozandoAllapotot(adatbazis, letezoSor);
                }
                // Article-number replacements are applied to the row before the article-number
                // list is reconciled and the display column refreshed.
                TermekAzonositoSzerkesztesKezelo.AlkalmazCikkszamCsereket(letezoSor, adatok.CikkszamCserek);
                TermekCikkszamKezelo.EgyeztetEredetiCikkszamokat(
                    adatbazis, termekId, ujCikkszamok, adatok.CikkszamBeszallitoId);
                TermekCikkszamKezelo.FrissitMegjelenitesiOszlopot(adatbazis, termekId);
                if (adatok.VonalkodokModositando)
                    EgyeztetVonalkodokat(adatbazis, termekId, ujVonalkodok);
                var beszallitoSor = TermekCikkszamKezelo.BiztositTermekBeszallitoKapcsolatot(
                    adatbazis, termekId, adatok.CikkszamBeszallitoId);
                if (beszallitoSor?.RowState == DataRowState.Added)
                    ujBeszallitoSor = beszallitoSor;
                // If the wanted nem_kivanatos value differs from the stored one, including a
                // stored DBNull, which never equals a bool, the save goes through
                // KeszletFigyelesKezelo with the callback; otherwise the callback is called
                // directly.
                if (adatok.NemKivanatos.HasValue
                    && !Equals(letezoSor["nem_kivanatos"], adatok.NemKivanatos.Value))
                    KeszletFigyelesKezelo.BeallitNemKivanatos(
                        adatbazis, new[] { termekId }, adatok.NemKivanatos.Value, adatbazisMentese);
                else
                    adatbazisMentese();
            }
            catch
            {
                // Rollback removes the new supplier link, puts back the barcode rows and the
                // article numbers, and finally restores the product row itself.
                DataRowAllapotKezelo.EltavolitMuveletSor(ujBeszallitoSor);
                VisszaallitVonalkodokat(adatbazis, termekId, vonalkodAllapot);
                TermekCikkszamKezelo.VisszaallitAllapotot(adatbazis, cikkszamAllapot);
                DataRowAllapotKezelo.Visszaallit(letezoAllapot);
                throw;
            }
        }

        /// <summary>
        /// Makes the product's barcode rows match the given list: existing codes A and B with
        /// wanted B and C delete A, keep B and add C. Codes are compared after normalisation and
        /// ignoring case.
        /// </summary>
        private static void EgyeztetVonalkodokat(DataSet adatbazis, int termekId, IEnumerable<string> vonalkodok)
        {
            var ujErtekek = (vonalkodok ?? Enumerable.Empty<string>())
                .Select(VonalkodKezelo.Normalizal)
                .Where(kod => kod.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var letezoSorok = VonalkodSorok(adatbazis, termekId);
            foreach (var torlendoSor in letezoSorok.Where(sor => !ujErtekek.Any(kod =>
                string.Equals(VonalkodKezelo.Normalizal(Convert.ToString(sor["kod"])), kod,
                    StringComparison.OrdinalIgnoreCase))).ToList())
                torlendoSor.Delete();

            var vonalkodMunkamenet = VonalkodKezelo.LetrehozHozzaadasiMunkamenetet(adatbazis);
            foreach (var kod in ujErtekek)
            {
                // This list still holds the rows deleted above; they are skipped by state before
                // their kod is read, since reading the current value of a Deleted row throws.
                if (letezoSorok.Any(sor =>
                    sor.RowState != DataRowState.Deleted
                    && sor.RowState != DataRowState.Detached
                    && string.Equals(
                        VonalkodKezelo.Normalizal(Convert.ToString(sor["kod"])), kod,
                        StringComparison.OrdinalIgnoreCase)))
                    continue;

                VonalkodKezelo.Hozzarendel(vonalkodMunkamenet, kod, termekId);
            }
        }

        /// <summary>
        /// Returns the product's live barcode rows, matched on sorsz. Deleted, detached or
        /// null-sorsz rows are left out, and a missing DataSet or table gives an empty list.
        /// </summary>
        private static List<DataRow> VonalkodSorok(DataSet adatbazis, int termekId)
        {
            var vonalkodok = adatbazis?.Tables["vonalkod"];
            if (vonalkodok == null)
                return new List<DataRow>();

            return vonalkodok.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                    && sor.RowState != DataRowState.Detached
                    && !sor.IsNull("sorsz") && Convert.ToInt32(sor["sorsz"]) == termekId)
                .ToList();
        }

        /// <summary>
        /// Undoes barcode reconciliation: live rows not in the snapshot were added since then and
        /// are removed, then every snapshot is restored. Rows deleted meanwhile are not returned by
        /// VonalkodSorok, so they are covered only by their snapshots.
        /// </summary>
        private static void VisszaallitVonalkodokat(DataSet adatbazis, int termekId,
            IReadOnlyList<DataRowAllapotPillanatkep> pillanatkepek)
        {
            if (pillanatkepek == null)
                return;

            var eredetiSorok = new HashSet<DataRow>(pillanatkepek.Select(pillanatkep => pillanatkep.Sor));
            foreach (var aktualisSor in VonalkodSorok(adatbazis, termekId)
                .Where(sor => !eredetiSorok.Contains(sor))
                .ToList())
                DataRowAllapotKezelo.EltavolitMuveletSor(aktualisSor);
            foreach (var pillanatkep in pillanatkepek)
                DataRowAllapotKezelo.Visszaallit(pillanatkep);
        }

        /// <summary>
        /// Updates an existing partner row and carries a tax-number change over to the supplier
        /// rows linked to this partner, then saves.
        /// </summary>
        internal static void ModositMeglevoPartnert(DataSet adatbazis, DataRow letezoSor, UjPartnerAdatok adatok,
            Action adatbazisMentese)
        {
            if (letezoSor == null)
                throw new ArgumentNullException(nameof(letezoSor));
            if (adatok == null)
                throw new ArgumentNullException(nameof(adatok));
            if (adatbazisMentese == null)
                throw new ArgumentNullException(nameof(adatbazisMentese));
            if (string.IsNullOrWhiteSpace(adatok.Nev))
                throw new InvalidOperationException("A partner neve kötelező.");

            EllenorizPartnerKedvezmenyt(adatok.KedvezmenySzazalek);
            // The type comes from the input first, then from the stored row, and finally falls
            // back to "vevo".
            var tipus = adatok.PartnerTipus ?? PartnerTipusKezelo.Olvas(letezoSor) ?? "vevo";
            EllenorizPartnerTipust(tipus);
            var partnerek = adatbazis?.Tables["partnerek"];
            if (partnerek == null)
                throw new InvalidOperationException("A partner módosításához hiányzik a partnerek tábla.");
            // The partner's own row is excluded, so keeping its tax number does not count as a
            // duplicate.
            EllenorizPartnerAdoszamEgyediseget(partnerek, adatok, letezoSor);

            var beszallitok = adatbazis.Tables["beszallitok"];
            // The edit is refused while the supplier table has any pending change, so the supplier
            // rows changed below are its only unsaved changes.
            if (beszallitok?.GetChanges() != null)
                throw new InvalidOperationException("A beszerzési források között más mentetlen módosítás van.");

            // Only the core part returned by Torzsszam is compared; a missing adoszam column gives
            // an empty old value, which turns off source updating.
            var regiTorzs = letezoSor.Table.Columns.Contains("adoszam")
                ? PartnerBeszerzesiForrasKezelo.Torzsszam(letezoSor.Field<string>("adoszam")) : "";
            var ujTorzs = PartnerBeszerzesiForrasKezelo.Torzsszam(adatok.Adoszam);
            var forrasok = beszallitok?.Columns.Contains("partner_id") == true
                ? beszallitok.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted).ToArray()
                : Array.Empty<DataRow>();
            // Linked sources are looked for only when the old core number is non-empty and
            // changes: those that belong to this partner and carry the old core number.
            var kapcsoltForrasok = regiTorzs.Length != 0 && regiTorzs != ujTorzs
                ? forrasok.Where(r => r.Field<int?>("partner_id") == letezoSor.Field<int>("sorszam")
                    && PartnerBeszerzesiForrasKezelo.Torzsszam(r.Field<string>("adoszam")) == regiTorzs).ToArray()
                : Array.Empty<DataRow>();
            // If another supplier row already has the new core number, moving the linked ones to
            // it is refused.
            if (kapcsoltForrasok.Length != 0 && ujTorzs.Length != 0
                && forrasok.Any(r => PartnerBeszerzesiForrasKezelo.Torzsszam(r.Field<string>("adoszam")) == ujTorzs))
                throw new InvalidOperationException("Az új adószámhoz már tartozik beszerzési forrás.");

            // The snapshot is taken before the first field is written, and the catch restores it
            // if the save throws.
            var partnerAllapot = DataRowAllapotKezelo.Rogzit(letezoSor);
            BeallitHaVan(letezoSor, "nev", adatok.Nev.Trim());
            BeallitHaVan(letezoSor, "partner_tipus", tipus);
            // A null short name keeps the stored one, while an empty or blank one clears it to
            // DBNull.
            if (adatok.RovidNev != null)
                BeallitHaVan(letezoSor, "rovid_nev", DbSzoveg(adatok.RovidNev));
            BeallitHaVan(letezoSor, "maganszemely", adatok.Maganszemely);
            BeallitHaVan(letezoSor, "adoszam", DbSzoveg(adatok.Adoszam));
            BeallitHaVan(letezoSor, "afa_csoport_adoszam", DbSzoveg(adatok.AfaCsoportAdoszam));
            BeallitHaVan(letezoSor, "eu_adoszam", DbSzoveg(adatok.EuAdoszam));
            BeallitHaVan(letezoSor, "orszag", DbSzoveg(adatok.Orszag));
            BeallitHaVan(letezoSor, "irsz", DbSzoveg(adatok.Iranyitoszam));
            BeallitHaVan(letezoSor, "varos", DbSzoveg(adatok.Varos));
            BeallitHaVan(letezoSor, "cim", DbSzoveg(adatok.Cim));
            BeallitHaVan(letezoSor, "telefon", DbSzoveg(adatok.Telefon));
            BeallitHaVan(letezoSor, "kapcsolattarto", DbSzoveg(adatok.Kapcsolattarto));
            BeallitHaVan(letezoSor, "email", DbSzoveg(adatok.Email));
            BeallitHaVan(letezoSor, "weboldal", DbSzoveg(adatok.Weboldal));
            BeallitHaVan(letezoSor, "bankszamla", DbSzoveg(adatok.Bankszamla));
            BeallitHaVan(letezoSor, "kedvezmeny_szazalek", DbErtek(adatok.KedvezmenySzazalek));

            try
            {
                // Linked sources receive the full new tax number text, trimmed, or DBNull if it is
                // blank.
                foreach (var forras in kapcsoltForrasok)
                    forras["adoszam"] = DbSzoveg(adatok.Adoszam);
                adatbazisMentese();
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(partnerAllapot);
                // Only sources this call modified are rejected; because the table had no pending
                // changes beforehand, RejectChanges returns them to their saved values.
                foreach (var forras in kapcsoltForrasok)
                    if (forras.RowState == DataRowState.Modified)
                        forras.RejectChanges();
                throw;
            }
        }

        /// <summary>
        /// Changes only the type of one existing partner and saves; an unchanged type is a no-op
        /// without saving.
        /// </summary>
        internal static void ModositPartnerTipust(DataSet db, DataRow partner, string tipus, Action mentes)
        {
            if (mentes == null) throw new ArgumentNullException(nameof(mentes));
            var partnerek = db?.Tables["partnerek"];
            // The partner must be a live row of this DataSet's partner table, with the needed
            // columns and a key.
            if (partnerek == null || partner == null || !ReferenceEquals(partner.Table, partnerek)
                || partner.RowState is DataRowState.Detached or DataRowState.Deleted
                || !partnerek.Columns.Contains("partner_tipus") || !partnerek.Columns.Contains("sorszam")
                || partner.IsNull("sorszam"))
                throw new InvalidOperationException("A partnertípus módosításához egy létező partnert kell kijelölni.");
            EllenorizPartnerTipust(tipus);
            // Checked after validation, so an invalid type still throws even if it matches the
            // stored one.
            if (PartnerTipusKezelo.Olvas(partner) == tipus) return;
            // Any pending change in the partner table blocks the edit, so the save carries only
            // this type change.
            if (partnerek.Rows.Cast<DataRow>().Any(sor => sor.RowState != DataRowState.Unchanged))
                throw new InvalidOperationException("A partnertípus módosítása előtt rendezd a partnertörzs mentetlen változásait.");
            var allapot = DataRowAllapotKezelo.Rogzit(partner);
            try { partner["partner_tipus"] = DbSzoveg(tipus); mentes(); }
            catch { DataRowAllapotKezelo.Visszaallit(allapot); throw; }
        }

        private static void EllenorizPartnerTipust(string tipus)
        {
            if (!PartnerTipusKezelo.Ervenyes(tipus))
                throw new InvalidOperationException("Érvénytelen partnertípus.");
        }

        /// <summary>
        /// Records a supplier, lets PartnerBeszerzesiForrasKezelo link it to a partner, and returns
        /// the new supplier id.
        /// </summary>
        internal static int RogzitUjBeszallitot(DataSet adatbazis, UjBeszallitoAdatok adatok, Action adatbazisMentese)
        {
            // Reports which required table is missing; it is only called after the null check on
            // adatbazis below.
            DataTable SzuksegesTabla(string nev) => adatbazis.Tables[nev]
                ?? throw new InvalidOperationException(
                    "Az új beszállító rögzítéséhez szükséges tábla hiányzik: " + nev + ".");

            if (adatbazis == null) throw new ArgumentNullException(nameof(adatbazis));
            if (adatok == null) throw new ArgumentNullException(nameof(adatok));
            if (adatbazisMentese == null) throw new ArgumentNullException(nameof(adatbazisMentese));
            if (string.IsNullOrWhiteSpace(adatok.Nev)) throw new InvalidOperationException("A beszállító neve kötelező.");

            var beszallitok = SzuksegesTabla("beszallitok");
            var szamlalok = SzuksegesTabla("id_szamlalok");
            var partnerek = SzuksegesTabla("partnerek");
            // Pending partner edits are refused because the rollback calls RejectChanges on the
            // whole partner table, which would otherwise throw them away too.
            if (partnerek.GetChanges() != null)
                throw new InvalidOperationException("A partnertörzsben más mentetlen módosítás van.");
            var beszallitoId = IdSzamlaloKezelo.KovetkezoId(szamlalok, "beszallito_id", beszallitok, "beszallito_id");
            var ujSor = beszallitok.NewRow();
            var beszallitoAllapot = IdSzamlaloKezelo.RogzitAllapot(szamlalok, "beszallito_id");
            // The partner_id counter is snapshotted as well, and restored on failure together with
            // the partner table's changes.
            var partnerAllapot = IdSzamlaloKezelo.RogzitAllapot(szamlalok, "partner_id");

            ujSor["beszallito_id"] = beszallitoId;
            BeallitHaVan(ujSor, "beszallito_nev", adatok.Nev.Trim());
            BeallitHaVan(ujSor, "adoszam", DbSzoveg(adatok.Adoszam));

            try
            {
                beszallitok.Rows.Add(ujSor);
                PartnerBeszerzesiForrasKezelo.BiztositPartnert(adatbazis, ujSor);
                IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, "beszallito_id", beszallitoId + 1);
                adatbazisMentese();
            }
            catch
            {
                // Undo runs only while the new row is still in the Added state; if adding it
                // threw, it stays detached and nothing was changed.
                if (ujSor.RowState == DataRowState.Added)
                {
                    DataRowAllapotKezelo.EltavolitMuveletSor(ujSor);
                    // This undoes only this call's partner changes, since the table was checked to
                    // have none before.
                    partnerek.RejectChanges();
                    IdSzamlaloKezelo.VisszaallitAllapot(szamlalok, beszallitoAllapot);
                    IdSzamlaloKezelo.VisszaallitAllapot(szamlalok, partnerAllapot);
                }
                throw;
            }

            return beszallitoId;
        }

        /// <summary>
        /// Throws with the existing partner's name and id when the tax number is already used;
        /// private individuals are not checked.
        /// </summary>
        private static void EllenorizPartnerAdoszamEgyediseget(DataTable partnerek, UjPartnerAdatok adatok,
            DataRow kizarandoSor = null)
        {
            if (adatok == null || adatok.Maganszemely)
                return;

            // When editing, if the helper says the stored and the new tax numbers match, the
            // partner keeps its own number and the search is skipped.
            if (kizarandoSor != null
                && kizarandoSor.Table?.Columns.Contains("adoszam") == true
                && !kizarandoSor.IsNull("adoszam")
                && PartnerAdoszamKezelo.UgyanazAMagyarAdozo(Convert.ToString(kizarandoSor["adoszam"]), adatok.Adoszam))
                return;

            var meglevoPartner = PartnerAdoszamKezelo.KeresMeglevoPartnert(partnerek, adatok.Adoszam, kizarandoSor);
            if (meglevoPartner == null)
                return;

            var nev = meglevoPartner.Table.Columns.Contains("nev") && !meglevoPartner.IsNull("nev")
                ? Convert.ToString(meglevoPartner["nev"])?.Trim()
                : "";
            var azonosito = meglevoPartner.Table.Columns.Contains("sorszam") && !meglevoPartner.IsNull("sorszam")
                ? Convert.ToString(meglevoPartner["sorszam"])
                : "";
            // With name "Alfa" and sorszam 12 the message ends in " Meglévő partner: Alfa
            // (azonosító: 12)."; without a name no detail is added.
            var reszletek = string.IsNullOrWhiteSpace(nev)
                ? ""
                : " Meglévő partner: " + nev + (string.IsNullOrWhiteSpace(azonosito) ? "." : " (azonosító: " + azonosito + ").");
            throw new InvalidOperationException("Ez az adószám már szerepel a partnertörzsben." + reszletek);
        }

        /// <summary>
        /// Missing columns are skipped without error, and a null value is stored as DBNull.
        /// </summary>
        private static void BeallitHaVan(DataRow sor, string oszlopNev, object ertek)
        {
            if (sor.Table.Columns.Contains(oszlopNev))
                sor[oszlopNev] = ertek ?? DBNull.Value;
        }

        /// <summary>
        /// Blank or whitespace text becomes DBNull; anything else is trimmed, so "  x " is stored
        /// as "x".
        /// </summary>
        private static object DbSzoveg(string ertek)
        {
            return string.IsNullOrWhiteSpace(ertek) ? (object)DBNull.Value : ertek.Trim();
        }

        /// <summary>
        /// A missing decimal is stored as DBNull rather than zero.
        /// </summary>
        private static object DbErtek(decimal? ertek)
        {
            return ertek.HasValue ? (object)ertek.Value : DBNull.Value;
        }

        /// <summary>
        /// A null discount is allowed; otherwise the bounds are inclusive, so 0 and 100 pass while
        /// -1 or 100.5 throw.
        /// </summary>
        private static void EllenorizPartnerKedvezmenyt(decimal? szazalek)
        {
            if (szazalek.HasValue && (szazalek.Value < 0m || szazalek.Value > 100m))
                throw new InvalidOperationException("A partner kedvezménye 0 és 100 közötti százalék lehet.");
        }
    }
}
