/*
 * Performs bulk operations on products in the "leltar" table of an in-memory DataSet: setting one
 * allowed field, switching keszletkezelt, managing logikai_termek names, linking suppliers in
 * "beforr", and checking and deleting products. Each writing entry point validates its arguments
 * and calls AdatbazisSemaKezelo.NormalizeDatabaseSchema. It then resolves the ids to rows through
 * KeresTermekSorokat and records a DataRowAllapotPillanatkep for every row it will touch. After
 * that it edits the rows and calls the save action supplied by the caller. If editing or saving
 * throws, the recorded rows go to VisszaallitSorokat and the exception is rethrown. Deletion first
 * runs VizsgalTermekTorleseket, which reads saved Excel import states and worksheet drafts for
 * product references and checks each product's stock, usage and referencing tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using LELTAR.Shared;
using DataTable = System.Data.DataTable;

namespace LELTAR_WPF
{
    /// <summary>
    /// Stateless: every method works only on the DataSet and arguments it is given, and the only
    /// shared data is the read-only field set below.
    /// </summary>
    internal static class CsoportosTermekMuveletKezelo
    {
        /// <summary>
        /// Fields that BeallitTermekMezot will write. The match is ordinal, so the name must have
        /// exactly this case; for example "AFA" is rejected. Writing keszletkezelt through
        /// BeallitTermekMezot does not touch leltarozando; BeallitKeszletkezelest is the method
        /// that also updates it.
        /// </summary>
        private static readonly HashSet<string> CsoportosanIrhatoMezok =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "kat_str",
                "afa",
                "fad",
                "me",
                "logikai_termek",
                "keszletkezelt"};

        /// <summary>
        /// Writes one value into mezoNev on each selected product and returns how many rows
        /// actually changed. The field must be in the allowed set and must exist as a column. The
        /// value is normalised first and, for afa, reformatted. Rows that already hold an equal
        /// value are skipped: with three ids where one already has "27%", two rows are updated and
        /// 2 is returned. If no row differs, 0 is returned and the save action is never called.
        /// </summary>
        internal static int BeallitTermekMezot(
            DataSet adatbazis,
            IEnumerable<int> termekAzonositok,
            string mezoNev,
            object ujErtek,
            Action adatbazisMentese)
        {
            EllenorizAlapAdatokat(
                adatbazis,
                termekAzonositok,
                adatbazisMentese);

            if (!CsoportosanIrhatoMezok.Contains(mezoNev))
            {
                throw new InvalidOperationException(
                    "A mező nem módosítható csoportos termékművelettel: " +
                    mezoNev);
            }

            DataTable leltar = adatbazis.Tables["leltar"];
            if (!leltar.Columns.Contains(mezoNev))
            {
                throw new InvalidOperationException(
                    "A terméktörzsből hiányzik a módosítandó mező: " +
                    mezoNev);
            }

            object mentendoErtek = NormalizaltErtek(ujErtek);
            // An ÁFA value must be a string accepted by AfaKezelo.TryTermekAfaKulcs. A non-string
            // value is rejected, and so is a blank one, which NormalizaltErtek has already turned
            // into DBNull. The accepted decimal is stored as a whole-number percent string, so 27
            // becomes "27%".
            if (string.Equals(mezoNev, "afa", StringComparison.Ordinal))
            {
                string? afa = mentendoErtek as string;
                if (afa is null ||
                    !AfaKezelo.TryTermekAfaKulcs(
                        afa,
                        out decimal normalizaltAfa))
                {
                    throw new InvalidOperationException(
                        "A termék ÁFA-kulcsa csak 0%, 5%, 18% vagy 27% lehet.");
                }

                mentendoErtek = normalizaltAfa.ToString(
                    "0",
                    CultureInfo.InvariantCulture) + "%";
            }

            // KeresTermekSorokat drops duplicate ids and throws on the first id with no live row,
            // so nothing is changed unless every id resolves. The filter then keeps only the rows
            // whose current value differs from the value to store.
            List<DataRow> sorok = KeresTermekSorokat(
                    leltar,
                    termekAzonositok)
                .Where(
                    sor => !AzonosErtek(
                        sor[mezoNev],
                        mentendoErtek))
                .ToList();
            if (sorok.Count == 0)
            {
                return 0;
            }

            // Rows are recorded before any assignment so the catch block can pass them to
            // VisszaallitSorokat if an assignment or the save throws. The exception then still
            // reaches the caller.
            List<DataRowAllapotPillanatkep> allapotok = sorok
                .Select(
                    sor => DataRowAllapotKezelo.Rogzit(
                        sor))
                .ToList();
            try
            {
                foreach (DataRow sor in sorok)
                {
                    sor[mezoNev] = mentendoErtek;
                }

                adatbazisMentese();
            }
            catch
            {
                VisszaallitSorokat(allapotok);
                throw;
            }

            return sorok.Count;
        }

        /// <summary>
        /// Switches keszletkezelt on the selected products and keeps leltarozando in line wherever
        /// that column exists. Turning it off is refused if any selected product has a non-zero
        /// mennyi; a null mennyi counts as zero. For example, two products with mennyi 5 and 0 fail
        /// with a count of 1, and no row is changed.
        /// </summary>
        internal static int BeallitKeszletkezelest(
            DataSet adatbazis,
            IEnumerable<int> termekAzonositok,
            bool keszletkezelt,
            Action adatbazisMentese)
        {
            EllenorizAlapAdatokat(
                adatbazis,
                termekAzonositok,
                adatbazisMentese);

            List<int> celAzonositok = termekAzonositok
                .Distinct()
                .ToList();
            List<DataRow> cel = KeresTermekSorokat(
                adatbazis.Tables["leltar"],
                celAzonositok);

            if (!keszletkezelt)
            {
                int nemNulla = cel.Count(
                    sor => sor.Table.Columns.Contains("mennyi")
                           && !sor.IsNull("mennyi")
                           && Convert.ToDecimal(sor["mennyi"]) != 0M);
                if (nemNulla > 0)
                {
                    throw new InvalidOperationException(
                        "A készletkezelés nem kapcsolható ki, mert " +
                        nemNulla + " kijelölt termék készlete nem nulla.");
                }
            }

            // A row needs writing when its current keszletkezelt differs from the target. Where
            // leltarozando exists, it also needs writing when its current leltarozando differs
            // from what KeszletKorrekcioKezelo.KivantLeltarozandoAllapot gives for the target. So
            // a call can change rows whose keszletkezelt already matches.
            List<DataRow> sorok = cel
                .Where(
                    sor =>
                    {
                        bool keszletkezelesElter =
                            !TermekKeszletkezelesKezelo
                                .Keszletkezelt(sor)
                                .Equals(keszletkezelt);
                        if (!sor.Table.Columns.Contains(
                                "leltarozando"))
                        {
                            return keszletkezelesElter;
                        }

                        bool kivantLeltarozandoAllapot =
                            KeszletKorrekcioKezelo
                                .KivantLeltarozandoAllapot(
                                    adatbazis,
                                    sor,
                                    keszletkezelt);
                        bool jelenlegiLeltarozandoAllapot =
                            KeszletKorrekcioKezelo
                                .TermekBoolErteke(
                                    sor,
                                    "leltarozando",
                                    false);
                        return keszletkezelesElter
                               || jelenlegiLeltarozandoAllapot !=
                               kivantLeltarozandoAllapot;
                    })
                .ToList();
            if (sorok.Count == 0)
            {
                return 0;
            }

            List<DataRowAllapotPillanatkep> allapotok = sorok
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToList();
            try
            {
                foreach (DataRow sor in sorok)
                {
                    // keszletkezelt is assigned first, so the row already holds the new value when
                    // FrissitLeltarozandoAllapotot is called for it.
                    sor["keszletkezelt"] = keszletkezelt;
                    if (sor.Table.Columns.Contains("leltarozando"))
                    {
                        KeszletKorrekcioKezelo
                            .FrissitLeltarozandoAllapotot(
                                adatbazis,
                                sor);
                    }
                }

                adatbazisMentese();
            }
            catch
            {
                VisszaallitSorokat(allapotok);
                throw;
            }

            return sorok.Count;
        }

        /// <summary>
        /// Lists the distinct logical product names in use on non-deleted rows. Names are trimmed
        /// and blanks dropped, then compared and sorted case-insensitively in the current culture.
        /// So "Alpha" and " alpha " give one entry, with the first spelling met. Returns an empty
        /// list for a null DataSet, a missing leltar table or a missing logikai_termek column.
        /// </summary>
        internal static IReadOnlyList<string> LogikaiTermekNevek(DataSet? adatbazis)
        {
            DataTable? leltar = adatbazis?.Tables["leltar"];
            if (leltar is null || !leltar.Columns.Contains("logikai_termek"))
            {
                return Array.Empty<string>();
            }

            return leltar.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                              && !sor.IsNull("logikai_termek")
                              && !string.IsNullOrWhiteSpace(
                                  Convert.ToString(sor["logikai_termek"])))
                .Select(sor => Convert.ToString(sor["logikai_termek"])!.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(nev => nev, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Assigns a new name to the selected products. Names exist only as values on product rows,
        /// so the check refuses any name that a live product already carries, ignoring case and
        /// surrounding spaces.
        /// </summary>
        internal static int LetrehozLogikaiTermeket(
            DataSet adatbazis,
            IEnumerable<int> termekAzonositok,
            string logikaiTermekNev,
            Action adatbazisMentese)
        {
            string nev = NormalizaltKotelezoSzoveg(
                logikaiTermekNev,
                "A logikai termék neve kötelező.");
            if (LogikaiTermekNevek(adatbazis)
                .Any(
                    meglevo => string.Equals(
                        meglevo,
                        nev,
                        StringComparison.CurrentCultureIgnoreCase)))
            {
                throw new InvalidOperationException(
                    "Már létezik ilyen nevű logikai termék. Használd a meglévő logikai termékhez rendelést.");
            }

            return BeallitTermekMezot(
                adatbazis,
                termekAzonositok,
                "logikai_termek",
                nev,
                adatbazisMentese);
        }

        /// <summary>
        /// The trimmed name must already be carried by at least one live product, compared
        /// case-insensitively. The value stored is the caller's trimmed spelling. Because
        /// AzonosErtek compares strings case-sensitively, products holding "Alpha" are rewritten
        /// when "alpha" is passed.
        /// </summary>
        internal static int HozzarendelLogikaiTermekhez(
            DataSet adatbazis,
            IEnumerable<int> termekAzonositok,
            string logikaiTermekNev,
            Action adatbazisMentese)
        {
            string nev = NormalizaltKotelezoSzoveg(
                logikaiTermekNev,
                "A logikai termék neve kötelező.");
            if (!LogikaiTermekNevek(adatbazis)
                .Any(
                    meglevo => string.Equals(
                        meglevo,
                        nev,
                        StringComparison.CurrentCultureIgnoreCase)))
            {
                throw new InvalidOperationException(
                    "A kiválasztott logikai termék már nem létezik.");
            }

            return BeallitTermekMezot(
                adatbazis,
                termekAzonositok,
                "logikai_termek",
                nev,
                adatbazisMentese);
        }

        /// <summary>
        /// Clears logikai_termek by storing DBNull. Products that already have no name match in
        /// AzonosErtek and are not counted.
        /// </summary>
        internal static int LevalasztLogikaiTermekrol(
            DataSet adatbazis,
            IEnumerable<int> termekAzonositok,
            Action adatbazisMentese)
        {
            return BeallitTermekMezot(
                adatbazis,
                termekAzonositok,
                "logikai_termek",
                DBNull.Value,
                adatbazisMentese);
        }

        /// <summary>
        /// Removes a name by clearing it on every live product that has an azonosito and whose
        /// trimmed value matches case-insensitively. If no product matches, the id list is empty
        /// and the call returns 0 without saving.
        /// </summary>
        internal static int TorolLogikaiTermeket(
            DataSet adatbazis,
            string logikaiTermekNev,
            Action adatbazisMentese)
        {
            string nev = NormalizaltKotelezoSzoveg(
                logikaiTermekNev,
                "A logikai termék neve kötelező.");
            DataTable? leltar = adatbazis?.Tables["leltar"];
            if (leltar is null)
            {
                throw new InvalidOperationException(
                    "Hiányzik a terméktörzs.");
            }

            List<int> termekek = leltar.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                              && !sor.IsNull("azonosito")
                              && !sor.IsNull("logikai_termek")
                              && string.Equals(
                                  Convert.ToString(sor["logikai_termek"])!.Trim(),
                                  nev,
                                  StringComparison.CurrentCultureIgnoreCase))
                .Select(sor => Convert.ToInt32(sor["azonosito"]))
                .ToList();
            return LevalasztLogikaiTermekrol(
                adatbazis!,
                termekek,
                adatbazisMentese);
        }

        /// <summary>
        /// Set mode: each product ends up linked to beszallitoNev. Its single existing supplier
        /// link is renamed, or a first link is added.
        /// </summary>
        internal static int BeallitBeszallitot(
            DataSet adatbazis,
            IEnumerable<int> termekAzonositok,
            string beszallitoNev,
            Action adatbazisMentese)
        {
            return ModositBeszallitoKapcsolatokat(
                adatbazis,
                termekAzonositok,
                beszallitoNev,
                false,
                adatbazisMentese);
        }

        /// <summary>
        /// Alternative mode: adds beszallitoNev as an extra link, and every selected product must
        /// already have at least one link.
        /// </summary>
        internal static int HozzaadAlternativBeszallitot(
            DataSet adatbazis,
            IEnumerable<int> termekAzonositok,
            string beszallitoNev,
            Action adatbazisMentese)
        {
            return ModositBeszallitoKapcsolatokat(
                adatbazis,
                termekAzonositok,
                beszallitoNev,
                true,
                adatbazisMentese);
        }

        /// <summary>
        /// Classifies each distinct id as deletable or blocked, giving the first blocking reason,
        /// without editing any rows. Saved references are read once for all ids, and if that read
        /// fails, every id gets the same failure message. Otherwise an id is blocked when a saved
        /// Excel import state references it, or a draft whose key is not in lezartPiszkozatKulcsok
        /// references it. The remaining ids go through TermekTorlesAkadalya. A null list of
        /// open-worksheet ids counts as empty.
        /// </summary>
        internal static TermekTorlesVizsgalat VizsgalTermekTorleseket(
            DataSet adatbazis,
            IEnumerable<int> termekAzonositok,
            IEnumerable<int> nyitottMunkalapTermekAzonositok,
            ISet<string>? lezartPiszkozatKulcsok = null)
        {
            if (adatbazis is null)
            {
                throw new ArgumentNullException(nameof(adatbazis));
            }

            if (termekAzonositok is null)
            {
                throw new ArgumentNullException(nameof(termekAzonositok));
            }

            AdatbazisSemaKezelo.NormalizeDatabaseSchema(
                adatbazis);
            DataTable? leltar = adatbazis.Tables["leltar"];
            HashSet<int> nyitottTermekek = new HashSet<int>(
                nyitottMunkalapTermekAzonositok
                ?? Enumerable.Empty<int>());
            TermekTorlesVizsgalat eredmeny =
                new TermekTorlesVizsgalat();
            HashSet<int> lezartPiszkozatTermekek =
                new HashSet<int>();
            string? mentettHivatkozasHiba =
                OlvasMentettTermekHivatkozasokat(
                    adatbazis,
                    lezartPiszkozatTermekek,
                    lezartPiszkozatKulcsok);
            foreach (int termekAzonosito in termekAzonositok.Distinct())
            {
                // Rows.Find looks the id up by the table's primary key. A missing table or id
                // gives null, which TermekTorlesAkadalya reports as not found.
                DataRow? termekSor = leltar?.Rows.Find(termekAzonosito);
                string? akadaly = mentettHivatkozasHiba
                                  ?? (lezartPiszkozatTermekek.Contains(
                                          termekAzonosito)
                                      ? "a termék mentett munkalapon vagy Excel-bevételezésben szerepel"
                                      : TermekTorlesAkadalya(
                                          adatbazis,
                                          termekSor,
                                          termekAzonosito,
                                          nyitottTermekek));
                if (akadaly is null)
                {
                    eredmeny
                        .TorolhetoTermekAzonositok
                        .Add(termekAzonosito);
                }
                else
                {
                    eredmeny.NemTorolhetoTermekek[termekAzonosito] =
                        akadaly;
                }
            }

            return eredmeny;
        }

        /// <summary>
        /// Deletes the products together with their vonalkod and beforr rows (matched on sorsz) and
        /// their termek_cikkszamok rows (matched on termek_id), then saves. It reruns the deletion
        /// check and throws before changing anything if any id is blocked. It returns the number of
        /// distinct ids, not of deleted rows: ids {7, 7, 9} with two barcodes each return 2 while
        /// six rows are deleted. With an empty id list nothing is deleted, but the save action
        /// still runs.
        /// </summary>
        internal static int TorolTermekeket(
            DataSet adatbazis,
            IEnumerable<int> termekAzonositok,
            IEnumerable<int> nyitottMunkalapTermekAzonositok,
            Action adatbazisMentese,
            ISet<string>? lezartPiszkozatKulcsok = null)
        {
            EllenorizAlapAdatokat(
                adatbazis,
                termekAzonositok,
                adatbazisMentese);

            HashSet<int> azonositokHashSet =
                new HashSet<int>(termekAzonositok.Distinct());
            TermekTorlesVizsgalat vizsgalat = VizsgalTermekTorleseket(
                adatbazis,
                azonositokHashSet,
                nyitottMunkalapTermekAzonositok,
                lezartPiszkozatKulcsok);
            if (vizsgalat.NemTorolhetoTermekek.Count > 0)
            {
                throw new InvalidOperationException(
                    "A törlésre átadott termékek között nem törölhető termék van.");
            }

            List<DataRow> sorok = KeresTermekSorokat(
                adatbazis.Tables["leltar"],
                azonositokHashSet);

            // Only these two child tables are matched on sorsz, and a table that is absent or
            // lacks that column is skipped.
            string[] hozzakapcsoltTablak =
            {
                "vonalkod",
                "beforr"
            };
            foreach (string tablaNev in hozzakapcsoltTablak)
            {
                DataTable? hozzakapcsoltTabla =
                    adatbazis.Tables[tablaNev];
                if (hozzakapcsoltTabla is not null
                    && hozzakapcsoltTabla.Columns.Contains("sorsz"))
                {
                    sorok.AddRange(
                        hozzakapcsoltTabla.Rows.Cast<DataRow>()
                            .Where(
                                sor => sor.RowState
                                       != DataRowState.Deleted
                                       && !sor.IsNull("sorsz")
                                       && azonositokHashSet.Contains(
                                           Convert.ToInt32(
                                               sor["sorsz"]))));
                }
            }

            DataTable? cikkszamokTabla =
                adatbazis.Tables["termek_cikkszamok"];
            if (cikkszamokTabla is not null
                && cikkszamokTabla.Columns.Contains(
                    "termek_id"))
            {
                sorok.AddRange(
                    cikkszamokTabla.Rows.Cast<DataRow>()
                        .Where(
                            sor => sor.RowState
                                   != DataRowState.Deleted
                                   && !sor.IsNull("termek_id")
                                   && azonositokHashSet.Contains(
                                       Convert.ToInt32(sor["termek_id"]))));
            }

            // Every row is recorded before any Delete, products first and child rows after.
            // VisszaallitSorokat restores them in the reverse order of recording.
            List<DataRowAllapotPillanatkep> allapotok = sorok
                .Select(
                    sor => DataRowAllapotKezelo.Rogzit(
                        sor))
                .ToList();
            try
            {
                foreach (DataRow sor in sorok)
                {
                    sor.Delete();
                }

                adatbazisMentese();
            }
            catch
            {
                VisszaallitSorokat(allapotok);
                throw;
            }

            return azonositokHashSet.Count;
        }

        /// <summary>
        /// Deletes whichever subset of termekek passes the checks, then saves; blocked ids are left
        /// in place without an error. If nothing is deletable, the save action runs on its own, so
        /// the caller's save happens either way. The open ids are materialised once because both
        /// the check and TorolTermekeket enumerate them.
        /// </summary>
        internal static void MentTorolhetoTermekekkel(
            DataSet db,
            int[] termekek,
            IEnumerable<int> nyitottTermekek,
            Action mentes,
            ISet<string>? lezartPiszkozatKulcsok = null)
        {
            int[] nyitott = nyitottTermekek.ToArray();
            TermekTorlesVizsgalat vizsgalat =
                VizsgalTermekTorleseket(
                    db,
                    termekek,
                    nyitott,
                    lezartPiszkozatKulcsok);
            if (vizsgalat.TorolhetoTermekAzonositok.Count > 0)
            {
                TorolTermekeket(
                    db,
                    vizsgalat.TorolhetoTermekAzonositok,
                    nyitott,
                    mentes,
                    lezartPiszkozatKulcsok);
            }
            else
            {
                mentes();
            }
        }

        /// <summary>
        /// Shared by the two supplier methods. It checks that the supplier exists in beszallitok,
        /// that every product row exists, and that each product has an article number or a barcode.
        /// Then it applies the mode rule to all products before editing any: alternative mode needs
        /// at least one link per product, and set mode allows at most one. The save runs only if
        /// some product changed, and the number of changed products is returned.
        /// </summary>
        private static int ModositBeszallitoKapcsolatokat(
            DataSet adatbazis,
            IEnumerable<int> termekAzonositok,
            string beszallitoNev,
            bool alternativHozzaadas,
            Action adatbazisMentese)
        {
            EllenorizAlapAdatokat(
                adatbazis,
                termekAzonositok,
                adatbazisMentese);

            string nev = NormalizaltKotelezoSzoveg(
                beszallitoNev,
                "A beszállító kiválasztása kötelező.");
            EllenorizBeszallitot(
                adatbazis,
                nev);

            DataTable beforr = adatbazis.Tables["beforr"]
                ?? throw new InvalidOperationException(
                    "Hiányzik a termék–beszállító kapcsolatok táblája.");

            List<int> azonositok = termekAzonositok
                .Distinct()
                .ToList();
            // Called only for its check, which throws if any id has no live leltar row; the
            // returned rows are not used.
            KeresTermekSorokat(
                adatbazis.Tables["leltar"],
                azonositok);

            // Ids 3 and 8 that both lack an article number and a barcode give a message ending in
            // "#3, #8.".
            List<int> cikkszamNelkuli = azonositok
                .Where(
                    termekId =>
                        !TermekCikkszamKezelo
                            .VanCikkszamaVagyVonalkodja(
                                adatbazis,
                                termekId))
                .ToList();
            if (cikkszamNelkuli.Count > 0)
            {
                throw new InvalidOperationException(
                    "Cikkszám hiányában legalább egy vonalkód kötelező. Érintett termékazonosító: #" +
                    string.Join(", #", cikkszamNelkuli) + ".");
            }

            Dictionary<int, List<DataRow>> azonositokKapcsolati =
                azonositok.ToDictionary(
                    termekId => termekId,
                    termekId => BeszallitoKapcsolatok(
                        beforr,
                        termekId));

            if (alternativHozzaadas)
            {
                if (azonositokKapcsolati.Any(
                        elem => elem.Value.Count == 0))
                {
                    throw new InvalidOperationException(
                        "Alternatív beszállító csak már beszállítóhoz kötött termékhez adható.");
                }
            }

            if (!alternativHozzaadas)
            {
                if (azonositokKapcsolati.Any(
                        elem => elem.Value.Count > 1))
                {
                    throw new InvalidOperationException(
                        "A beszállító beállítása csak nulla vagy egy jelenlegi beszállítóval rendelkező termékeken használható.");
                }
            }

            List<DataRowAllapotPillanatkep> mentettAllapotok =
                new List<DataRowAllapotPillanatkep>();
            List<DataRow> ujSorok = new List<DataRow>();
            int modositottak = 0;
            try
            {
                foreach (int termekId in azonositok)
                {
                    List<DataRow> kapcsolatok = azonositokKapcsolati[termekId];
                    // A product whose links already include the name (trimmed, case-insensitive)
                    // counts as unchanged in either mode.
                    if (kapcsolatok.Any(
                            sor => string.Equals(
                                Convert.ToString(sor["beforr"])!.Trim(),
                                nev,
                                StringComparison.CurrentCultureIgnoreCase)))
                    {
                        continue;
                    }

                    // In set mode with one link, that link is renamed in place. Set mode with no
                    // link, and alternative mode, both add a row whose sorsz is the product id.
                    if (!alternativHozzaadas
                        && kapcsolatok.Count == 1)
                    {
                        DataRow aktualis = kapcsolatok[0];
                        mentettAllapotok.Add(
                            DataRowAllapotKezelo.Rogzit(
                                aktualis));
                        aktualis["beforr"] = nev;
                    }
                    else
                    {
                        DataRow ujSor = beforr.NewRow();
                        ujSor["sorsz"] = termekId;
                        ujSor["beforr"] = nev;
                        beforr.Rows.Add(ujSor);
                        ujSorok.Add(ujSor);
                    }

                    modositottak++;
                }

                if (modositottak > 0)
                {
                    adatbazisMentese();
                }
            }
            catch
            {
                // New rows were never recorded, so they are removed from the table rather than
                // restored; rows already detached are skipped. Renamed rows are then restored from
                // their records.
                foreach (DataRow ujSor in ujSorok)
                {
                    if (ujSor.RowState != DataRowState.Detached)
                    {
                        beforr.Rows.Remove(ujSor);
                    }
                }

                VisszaallitSorokat(mentettAllapotok);
                throw;
            }

            return modositottak;
        }

        /// <summary>
        /// Fills azonositok with product ids from two sources. The first is non-empty
        /// excel_import_allapot_json values in bevetelezesek. The second is worksheet drafts from
        /// MunkalapPiszkozatSorKezelo.Olvas. Returns null on success. The listed exception types
        /// become a message that the caller uses as the reason for every product, while other
        /// exception types propagate. Ids added before a failure stay in the set.
        /// </summary>
        private static string? OlvasMentettTermekHivatkozasokat(
            DataSet adatbazis,
            ISet<int> azonositok,
            ISet<string>? lezartPiszkozatKulcsok)
        {
            try
            {
                foreach (DataRow importSor in
                         adatbazis.Tables["bevetelezesek"]!.Rows)
                {
                    if (importSor.RowState == DataRowState.Deleted
                        || importSor.IsNull("excel_import_allapot_json"))
                    {
                        continue;
                    }

                    string allapotJson = Convert.ToString(
                        importSor["excel_import_allapot_json"])!;
                    if (string.IsNullOrWhiteSpace(allapotJson))
                    {
                        continue;
                    }

                    foreach (int termekId in
                             ExcelBevetelezesImportAllapotSzerializalo
                                 .OlvasTermekHivatkozasokat(
                                     allapotJson))
                    {
                        azonositok.Add(termekId);
                    }
                }

                foreach (DataRow piszkozatSor in
                         MunkalapPiszkozatSorKezelo.Olvas(adatbazis))
                {
                    MunkalapPiszkozat piszkozat =
                        new MunkalapPiszkozat(
                            Convert.ToString(piszkozatSor["kulcs"])!,
                            Convert.ToString(piszkozatSor["tipus"])!,
                            Convert.ToString(
                                piszkozatSor["allapot_json"])!);
                    // Drafts whose key is in the given set are ignored; a null set ignores none.
                    if (lezartPiszkozatKulcsok?.Contains(piszkozat.Kulcs)
                        == true)
                    {
                        continue;
                    }

                    foreach (int termekId in
                             MunkalapPiszkozatSzerializalo
                                 .OlvasTermekHivatkozasokat(
                                     piszkozat))
                    {
                        azonositok.Add(termekId);
                    }
                }

                return null;
            }
            catch (Exception ex)
                when (ex is InvalidOperationException
                          or JsonException
                          or XmlException
                          or DataException
                          or ArgumentException
                          or FormatException
                          or OverflowException)
            {
                return "a mentett munkalap- vagy Excel-állapot nem ellenőrizhető; a törlés nem biztonságos";
            }
        }

        /// <summary>
        /// Returns the first reason a product cannot be deleted, or null if there is none. The
        /// checks run in this order: the row is missing or deleted, hasznalva is true, mennyi is
        /// non-zero (null counts as zero), the id is among the open-worksheet ids, and finally any
        /// other table with a termek_id column holds this id.
        /// </summary>
        private static string? TermekTorlesAkadalya(
            DataSet adatbazis,
            DataRow? termekSor,
            int termekId,
            ISet<int>? nyitottMunkalapTermekAzonositok)
        {
            if (termekSor is null || termekSor.RowState == DataRowState.Deleted)
            {
                return "a termék már nem található";
            }

            if (KeszletKorrekcioKezelo.TermekBoolErteke(termekSor, "hasznalva", false))
            {
                return "a termék már használva volt";
            }

            if (termekSor.Table.Columns.Contains("mennyi")
                && !termekSor.IsNull("mennyi")
                && Convert.ToDecimal(termekSor["mennyi"]) != 0M)
            {
                return "a termék készlete nem nulla";
            }

            if (nyitottMunkalapTermekAzonositok is not null
                && nyitottMunkalapTermekAzonositok.Contains(termekId))
            {
                return "a termék nyitott munkalapon szerepel";
            }

            // The four excluded tables are the ones TorolTermekeket deletes along with the
            // product, so references from them do not block deletion.
            foreach (DataTable tabla in adatbazis.Tables)
            {
                bool ervenyesHivatkozasiTabla =
                    !string.Equals(
                        tabla.TableName,
                        "leltar",
                        StringComparison.Ordinal)
                    && !string.Equals(
                        tabla.TableName,
                        "vonalkod",
                        StringComparison.Ordinal)
                    && !string.Equals(
                        tabla.TableName,
                        "beforr",
                        StringComparison.Ordinal)
                    && !string.Equals(
                        tabla.TableName,
                        "termek_cikkszamok",
                        StringComparison.Ordinal)
                    && tabla.Columns.Contains("termek_id");
                if (!ervenyesHivatkozasiTabla)
                {
                    continue;
                }

                bool hivatkozik = tabla.Rows.Cast<DataRow>()
                    .Any(
                        sor => sor.RowState != DataRowState.Deleted
                               && !sor.IsNull("termek_id")
                               && Convert.ToInt32(sor["termek_id"]) == termekId);
                if (hivatkozik)
                {
                    return "a termékre a(z) " + tabla.TableName +
                           " tábla hivatkozik";
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves ids to live leltar rows in first-seen order, dropping duplicates. It throws on
        /// the first id with no row or a deleted row, so ids {4, 4, 12} either return two rows or
        /// throw naming #12.
        /// </summary>
        private static List<DataRow> KeresTermekSorokat(
            DataTable? leltar,
            IEnumerable<int> termekAzonositok)
        {
            if (leltar is null)
            {
                throw new InvalidOperationException(
                    "Hiányzik a terméktörzs.");
            }

            List<DataRow> sorok = new List<DataRow>();
            foreach (int azonosito in termekAzonositok.Distinct())
            {
                DataRow? sor = leltar.Rows.Find(azonosito);
                if (sor is null || sor.RowState == DataRowState.Deleted)
                {
                    throw new InvalidOperationException(
                        "A kijelölt termék már nem található: #" +
                        azonosito);
                }

                sorok.Add(sor);
            }

            return sorok;
        }

        /// <summary>
        /// Returns the live beforr rows whose sorsz equals the product id; an empty list means the
        /// product has no supplier.
        /// </summary>
        private static List<DataRow> BeszallitoKapcsolatok(
            DataTable beforr,
            int termekId)
        {
            return beforr.Rows.Cast<DataRow>()
                .Where(
                    sor => sor.RowState != DataRowState.Deleted
                           && !sor.IsNull("sorsz")
                           && Convert.ToInt32(sor["sorsz"]) == termekId)
                .ToList();
        }

        /// <summary>
        /// The supplier must exist as a live beszallitok row whose trimmed beszallito_nev matches
        /// case-insensitively. A missing table or column counts as not found.
        /// </summary>
        private static void EllenorizBeszallitot(
            DataSet adatbazis,
            string beszallitoNev)
        {
            DataTable? beszallitoTabla =
                adatbazis.Tables["beszallitok"];
            bool letezik = beszallitoTabla is not null
                           && beszallitoTabla.Columns.Contains(
                               "beszallito_nev")
                           && beszallitoTabla.Rows.Cast<DataRow>()
                               .Any(
                                   sor => sor.RowState != DataRowState.Deleted
                                          && !sor.IsNull("beszallito_nev")
                                          && string.Equals(
                                              Convert.ToString(
                                                  sor["beszallito_nev"])!.Trim(),
                                              beszallitoNev,
                                              StringComparison.CurrentCultureIgnoreCase));
            if (!letezik)
            {
                throw new InvalidOperationException(
                    "A kiválasztott beszállító már nem található.");
            }
        }

        /// <summary>
        /// Entry guard for the writing methods: null checks on the three arguments, then schema
        /// normalisation so the later table and column lookups run on the normalised DataSet.
        /// </summary>
        private static void EllenorizAlapAdatokat(
            DataSet adatbazis,
            IEnumerable<int>? termekAzonositok,
            Action? adatbazisMentese)
        {
            if (adatbazis is null)
            {
                throw new ArgumentNullException(nameof(adatbazis));
            }

            if (termekAzonositok is null)
            {
                throw new ArgumentNullException(
                    nameof(termekAzonositok));
            }

            if (adatbazisMentese is null)
            {
                throw new ArgumentNullException(
                    nameof(adatbazisMentese));
            }

            AdatbazisSemaKezelo.NormalizeDatabaseSchema(
                adatbazis);
        }

        /// <summary>
        /// Maps null, DBNull and blank or whitespace-only strings to DBNull and trims other
        /// strings, so "  A1 " becomes "A1". Non-string values pass through unchanged.
        /// </summary>
        private static object NormalizaltErtek(object? ertek)
        {
            if (ertek is null || ReferenceEquals(ertek, DBNull.Value))
            {
                return DBNull.Value;
            }

            if (ertek is string szoveg)
            {
                string normalizalt = szoveg.Trim();
                return normalizalt.Length == 0
                    ? DBNull.Value
                    : normalizalt;
            }

            return ertek;
        }

        /// <summary>
        /// Trims the value and throws InvalidOperationException with the given message if the
        /// result is empty; null counts as empty.
        /// </summary>
        private static string NormalizaltKotelezoSzoveg(
            string? ertek,
            string hibaUzenet)
        {
            string normalizalt = ertek?.Trim() ?? string.Empty;
            if (normalizalt.Length == 0)
            {
                throw new InvalidOperationException(
                    hibaUzenet);
            }

            return normalizalt;
        }

        /// <summary>
        /// Decides whether a row already holds the value. Two null or DBNull values match. Two
        /// strings match after trimming, using a case-sensitive current-culture comparison, so "
        /// Alpha" equals "Alpha" but not "alpha". Anything else falls through to object.Equals, so
        /// a boxed int 1 and a decimal 1 differ.
        /// </summary>
        private static bool AzonosErtek(
            object? elso,
            object masodik)
        {
            if (elso is null || ReferenceEquals(elso, DBNull.Value))
            {
                if (masodik is null
                    || ReferenceEquals(masodik, DBNull.Value))
                {
                    return true;
                }
            }

            if (elso is string elsoSzoveg
                && masodik is string masodikSzoveg)
            {
                return string.Equals(
                    elsoSzoveg.Trim(),
                    masodikSzoveg.Trim(),
                    StringComparison.CurrentCulture);
            }

            return Equals(elso, masodik);
        }

        /// <summary>
        /// Restores the records from last to first; a null list does nothing.
        /// </summary>
        private static void VisszaallitSorokat(
            IEnumerable<DataRowAllapotPillanatkep>? allapotok)
        {
            foreach (DataRowAllapotPillanatkep allapot in (allapotok
                         ?? Enumerable.Empty<DataRowAllapotPillanatkep>())
                         .Reverse())
            {
                DataRowAllapotKezelo.Visszaallit(
                    allapot);
            }
        }
    }
}
