/*
 * Saves, edits and deletes delivery notes held in an in-memory DataSet, keeping leltar stock
 * quantities and the tranzakciok rows in step; a transaction belongs to a note when its
 * kapcsolt_tipus is "szallitolevel" and its kapcsolt_id is the note's id. The public entry points
 * first validate the sales worksheet object (EladasiMunkalapAdatok) and report problems through
 * the callback object or a result object. Only then do they change rows inside a try block and
 * finally call the supplied database-save action. Before changing anything they record the state
 * of the header, the affected product rows, the touched transactions and the counter rows. On any
 * exception they restore those rows and the worksheet fields they changed. Edits of an existing
 * note run in two passes: Elokeszit... methods only collect rows and error texts, then Alkalmaz...
 * methods write stock and transaction values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Holds no state of its own: every method works only on the DataSet, tables, rows and
    /// worksheet object passed in, so the caller must pass the same DataSet that its save action
    /// later persists.
    /// </summary>
    internal static class SzallitolevelMentesKezelo
    {
        // Egy partner nyitott (nem lezárt) szállítóleveleinek száma.
        internal static int NyitottSzallitolevelekSzamaPartnerhez(DataSet adatbazis, int partnerId)
        {
            // Returns 0 when the DataSet, the szallitolevelek table or its partner_id column is
            // missing, so a partner is then treated as having no open note and no confirmation is
            // asked in MentiUjSzallitolevelet.
            DataTable szallitolevelekTabla = adatbazis?.Tables["szallitolevelek"];
            if (szallitolevelekTabla == null || !szallitolevelekTabla.Columns.Contains("partner_id"))
                return 0;

            // Deleted rows and rows with a null partner_id are skipped. A note counts as open when
            // the table has no lezart column, when lezart is null, or when it converts to false.
            // So if the column is absent, every note of the partner is counted.
            return szallitolevelekTabla.Rows
                .Cast<DataRow>()
                .Count(sor => sor.RowState != DataRowState.Deleted &&
                              !sor.IsNull("partner_id") &&
                              Convert.ToInt32(sor["partner_id"]) == partnerId &&
                              (!szallitolevelekTabla.Columns.Contains("lezart") ||
                               sor.IsNull("lezart") ||
                               !Convert.ToBoolean(sor["lezart"])));
        }

        /// <summary>
        /// Collects the saved transaction rows that the worksheet marked for deletion and checks
        /// that each can be reversed, without changing any data; AlkalmazMentettTetelTorleseket
        /// later applies the returned rows. Errors are gathered rather than thrown, so one call
        /// reports every bad item at once.
        /// </summary>
        internal static SzallitolevelMentettTetelTorlesElokeszitesEredmeny ElokeszitMentettTetelTorleseket(
            DataTable tranzakciokTabla,
            DataTable leltarTabla,
            EladasiMunkalapAdatok eladasiAdatok)
        {
            // The result starts with empty lists; returning it unchanged means there is nothing to
            // delete and nothing wrong.
            SzallitolevelMentettTetelTorlesElokeszitesEredmeny eredmeny = new SzallitolevelMentettTetelTorlesElokeszitesEredmeny();
            // Copying the ids into a HashSet removes duplicates and gives fast lookups; a null
            // worksheet yields an empty set, so the early return below runs before eladasiAdatok
            // is ever dereferenced.
            HashSet<int> torlendoAzonositok = eladasiAdatok == null
                ? new HashSet<int>()
                : new HashSet<int>(eladasiAdatok.TorlendoMentettSzallitolevelTetelAzonositok);
            if (torlendoAzonositok.Count == 0)
                return eredmeny;

            // Saved items can only exist on a note that already has an id, so marked ids without a
            // note id are reported as one error.
            if (!eladasiAdatok.SzallitolevelId.HasValue)
            {
                eredmeny.Hibak.Add("Mentett tétel csak már rögzített szállítólevélről törölhető.");
                return eredmeny;
            }

            if (tranzakciokTabla == null || leltarTabla == null)
            {
                eredmeny.Hibak.Add("Hiányzik a tételtörléshez szükséges adatbázistábla.");
                return eredmeny;
            }

            // Only transactions linked to this note are scanned, so ids that belong to another
            // note fall through to the "not found" loop at the end.
            int szallitolevelId = eladasiAdatok.SzallitolevelId.Value;
            // Records which requested ids matched a transaction, for the set difference after the
            // loop.
            HashSet<int> talaltAzonositok = new HashSet<int>();
            // Rows are walked in tranzakcio_id order, with null ids sorted last via int.MaxValue,
            // so rows and error messages come out in a stable order.
            foreach (DataRow sor in tranzakciokTabla.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted &&
                              !sor.IsNull("kapcsolt_tipus") &&
                              !sor.IsNull("kapcsolt_id") &&
                              string.Equals(sor["kapcsolt_tipus"].ToString(), "szallitolevel", StringComparison.Ordinal) &&
                              Convert.ToInt32(sor["kapcsolt_id"]) == szallitolevelId)
                .OrderBy(sor => sor.IsNull("tranzakcio_id") ? int.MaxValue : Convert.ToInt32(sor["tranzakcio_id"])))
            {
                // The item id of a transaction is derived by
                // SzallitolevelBizonylatKezelo.BizonylatSorAzonosito; only rows whose derived id
                // is in the marked set are processed.
                int azonosito = SzallitolevelBizonylatKezelo.BizonylatSorAzonosito(sor);
                if (!torlendoAzonositok.Contains(azonosito))
                    continue;

                // The id is marked as found and the row kept even if a later check fails. With the
                // error list non-empty the caller refuses the whole deletion anyway.
                talaltAzonositok.Add(azonosito);
                eredmeny.TranzakcioSorok.Add(sor);
                if (sor.IsNull("termek_id"))
                {
                    eredmeny.Hibak.Add($"A(z) {azonosito} azonosítójú tétel termékazonosítója hiányzik.");
                    continue;
                }

                int termekId = Convert.ToInt32(sor["termek_id"]);
                // Rows.Find uses the leltar primary key, here the product id; a missing product
                // means stock could not be restored, so the item is reported.
                DataRow leltarSor = leltarTabla.Rows.Find(termekId);
                if (leltarSor == null)
                {
                    eredmeny.Hibak.Add($"A törlendő tétel terméke már nem található a leltárban: {termekId}.");
                    continue;
                }

                // The stock change is what deletion adds back to stock, so a null value makes the
                // item unreversible.
                if (sor.IsNull("keszletvaltozas"))
                {
                    eredmeny.Hibak.Add($"A(z) {azonosito} azonosítójú tétel készletmozgása hiányzik.");
                    continue;
                }

                decimal keszletvaltozas;
                // Only conversion failures are caught here; both the transaction's stock change
                // and the product's mennyi value must convert to decimal before the item is
                // accepted.
                try
                {
                    keszletvaltozas = Convert.ToDecimal(sor["keszletvaltozas"]);
                    // A leltári mennyiségnek is olvashatónak kell lennie.
                    Convert.ToDecimal(leltarSor["mennyi"]);
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    eredmeny.Hibak.Add($"A(z) {azonosito} azonosítójú tétel készletadata hibás.");
                    continue;
                }

                // Csak készletcsökkentő (nem pozitív készletváltozású) bizonylatsor vonható vissza.
                if (keszletvaltozas > 0)
                    eredmeny.Hibak.Add($"A(z) {azonosito} azonosítójú tétel nem visszavonható eladási bizonylatsor.");
            }

            // Any marked id with no matching live transaction is reported, for example when the
            // item was already deleted elsewhere. Example: marked {5, 9}, found {5} gives one
            // error for 9.
            foreach (int hianyzoAzonosito in torlendoAzonositok.Except(talaltAzonositok))
                eredmeny.Hibak.Add($"A törlésre kijelölt tétel már nem található: {hianyzoAzonosito}.");

            return eredmeny;
        }

        /// <summary>
        /// Builds the list of value changes for saved items edited on the worksheet, without
        /// touching any data; AlkalmazMentettTetelModositasokat applies them. Like the deletion
        /// pass, it gathers all errors instead of stopping at the first.
        /// </summary>
        internal static SzallitolevelMentettTetelModositasElokeszitesEredmeny ElokeszitMentettTetelModositasokat(
            DataTable tranzakciokTabla,
            DataTable leltarTabla,
            EladasiMunkalapAdatok eladasiAdatok)
        {
            SzallitolevelMentettTetelModositasElokeszitesEredmeny eredmeny = new SzallitolevelMentettTetelModositasElokeszitesEredmeny();
            // No worksheet table or no edited ids means nothing to prepare, and the empty result
            // is returned.
            if (eladasiAdatok?.TetelTabla == null || eladasiAdatok.ModositottMentettSzallitolevelTetelAzonositok.Count == 0)
                return eredmeny;

            if (!eladasiAdatok.SzallitolevelId.HasValue)
            {
                eredmeny.Hibak.Add("Mentett tétel csak már rögzített szállítólevélen módosítható.");
                return eredmeny;
            }

            if (tranzakciokTabla == null || leltarTabla == null)
            {
                eredmeny.Hibak.Add("Hiányzik a tételmódosításhoz szükséges adatbázistábla.");
                return eredmeny;
            }

            // Items also marked for deletion are left out of the edit pass, so one item never
            // appears in both results.
            HashSet<int> torlendoAzonositok = new HashSet<int>(eladasiAdatok.TorlendoMentettSzallitolevelTetelAzonositok);
            // The worksheet rows are walked, not the transactions; each row that qualifies is
            // matched to its transactions by its saved item id.
            foreach (DataRow munkalapSor in eladasiAdatok.TetelTabla.Rows)
            {
                if (!ModositottMentettSor(munkalapSor, torlendoAzonositok, eladasiAdatok, out int tetelAzonosito))
                    continue;

                FeldolgozMentettTetelModositast(
                    tranzakciokTabla,
                    leltarTabla,
                    eladasiAdatok.SzallitolevelId.Value,
                    munkalapSor,
                    tetelAzonosito,
                    eredmeny);
            }

            return eredmeny;
        }

        /// <summary>
        /// True only for a live worksheet row that carries a saved item id, whose id is in the
        /// edited set and not in the deletion set; tetelAzonosito holds the parsed id on success.
        /// </summary>
        private static bool ModositottMentettSor(
            DataRow sor,
            HashSet<int> torlendoAzonositok,
            EladasiMunkalapAdatok eladasiAdatok,
            out int tetelAzonosito)
        {
            // The out parameter must be set before the short-circuit chain, because the Try call
            // may never run for a deleted row.
            tetelAzonosito = 0;
            return sor.RowState != DataRowState.Deleted &&
                   MunkalapUzletiLogika.TryMentettSzallitolevelTetelAzonosito(sor, out tetelAzonosito) &&
                   eladasiAdatok.ModositottMentettSzallitolevelTetelAzonositok.Contains(tetelAzonosito) &&
                   !torlendoAzonositok.Contains(tetelAzonosito);
        }

        /// <summary>
        /// Checks one edited worksheet row against its single saved transaction and, if anything
        /// differs, adds a modification to the result. Every failure adds an error and returns
        /// without adding a modification.
        /// </summary>
        private static void FeldolgozMentettTetelModositast(
            DataTable tranzakciokTabla,
            DataTable leltarTabla,
            int szallitolevelId,
            DataRow sor,
            int tetelAzonosito,
            SzallitolevelMentettTetelModositasElokeszitesEredmeny eredmeny)
        {
            // The row's display name prefixes every message, so the user can tell which line
            // failed.
            string sorNev = BizonylatTranzakcioMentesKezelo.SorNev(sor);
            List<DataRow> tranzakcioSorok = KeresTetelTranzakcioit(tranzakciokTabla, szallitolevelId, tetelAzonosito);
            // No matching transaction means the item vanished after the worksheet was loaded.
            if (tranzakcioSorok.Count == 0)
            {
                eredmeny.Hibak.Add(sorNev + ": a módosított tétel már nem található (" + tetelAzonosito + ").");
                return;
            }

            // Egy tételhez több tranzakció is kapcsolódhat. A többsoros tételt biztonságosan
            // nem lehet egyetlen ár- vagy mennyiségadatból újraszámolni — inkább blokkoljuk a mentést.
            if (tranzakcioSorok.Count > 1)
            {
                eredmeny.Hibak.Add(sorNev + ": a tétel több tranzakcióból áll (" + tranzakcioSorok.Count + " db), ezért az ára és a mennyisége ezen a munkalapon nem módosítható. Töröld a tételt, és vidd fel újra.");
                return;
            }

            // From here on exactly one transaction belongs to the item.
            DataRow tranzakcioSor = tranzakcioSorok[0];
            decimal ujMennyiseg;
            decimal ujBrutto;
            if (!TryOlvasMunkalapErtekeket(sor, sorNev, eredmeny, out ujMennyiseg, out ujBrutto))
                return;

            // The old quantity is the absolute value, because sale transactions may store
            // quantities or stock changes as negative numbers.
            decimal regiMennyiseg = TranzakcioBizonylatiMennyiseg(tranzakcioSor);
            bool mennyisegValtozott = regiMennyiseg != ujMennyiseg;
            // The product only has to exist when the quantity changes, because only then is leltar
            // stock touched; a price-only edit of a product that has since been removed is still
            // accepted.
            if (mennyisegValtozott &&
                (tranzakcioSor.IsNull("termek_id") ||
                 leltarTabla.Rows.Find(Convert.ToInt32(tranzakcioSor["termek_id"])) == null))
            {
                eredmeny.Hibak.Add(sorNev + ": a tétel terméke már nem található a leltárban.");
                return;
            }

            // A null result means nothing differs, and then no modification is recorded.
            SzallitolevelMentettTetelModositas modositas = KeszitTetelModositast(
                tranzakcioSor,
                sor,
                tetelAzonosito,
                ujMennyiseg,
                ujBrutto,
                mennyisegValtozott);
            if (modositas != null)
                eredmeny.Modositasok.Add(modositas);
        }

        /// <summary>
        /// Returns every live transaction of the note whose derived item id equals tetelAzonosito,
        /// in tranzakcio_id order with null ids last; the caller only needs the count and the first
        /// row.
        /// </summary>
        private static List<DataRow> KeresTetelTranzakcioit(DataTable tranzakciokTabla, int szallitolevelId, int tetelAzonosito)
        {
            // A szállítólevél tranzakciói közül a tételazonosítóhoz tartozók, tranzakcio_id szerint rendezve.
            return tranzakciokTabla.Rows.Cast<DataRow>()
                .Where(tranzakcioSor =>
                    tranzakcioSor.RowState != DataRowState.Deleted &&
                    !tranzakcioSor.IsNull("kapcsolt_tipus") &&
                    !tranzakcioSor.IsNull("kapcsolt_id") &&
                    string.Equals(tranzakcioSor["kapcsolt_tipus"].ToString(), "szallitolevel", StringComparison.Ordinal) &&
                    Convert.ToInt32(tranzakcioSor["kapcsolt_id"]) == szallitolevelId &&
                    SzallitolevelBizonylatKezelo.BizonylatSorAzonosito(tranzakcioSor) == tetelAzonosito)
                .OrderBy(tranzakcioSor => tranzakcioSor.IsNull("tranzakcio_id") ? int.MaxValue : Convert.ToInt32(tranzakcioSor["tranzakcio_id"]))
                .ToList();
        }

        /// <summary>
        /// Reads and checks the edited quantity and gross unit price from the worksheet row. Note
        /// the accented worksheet column "mennyiség" against the unaccented "mennyiseg" of the
        /// transaction table.
        /// </summary>
        private static bool TryOlvasMunkalapErtekeket(
            DataRow sor,
            string nev,
            SzallitolevelMentettTetelModositasElokeszitesEredmeny eredmeny,
            out decimal ujMennyiseg,
            out decimal ujBrutto)
        {
            // The out values are zeroed first, so the outputs are defined on every false return.
            ujMennyiseg = 0;
            ujBrutto = 0;
            if (sor.IsNull("mennyiség") || sor.IsNull("BRUTTO"))
            {
                eredmeny.Hibak.Add(nev + ": hiányzik a mennyiség vagy a bruttó egységár.");
                return false;
            }

            try
            {
                ujMennyiseg = Convert.ToDecimal(sor["mennyiség"]);
                // The gross unit price is passed through PenzugyiErtekKezelo.HivatalosErtek before
                // any comparison, so the old-versus-new price check in KeszitTetelModositast sees
                // the value that will be stored.
                ujBrutto = PenzugyiErtekKezelo.HivatalosErtek(Convert.ToDecimal(sor["BRUTTO"]));
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                eredmeny.Hibak.Add(nev + ": hibás mennyiség vagy egységár.");
                return false;
            }

            // A saved item cannot be edited down to zero or below; removing it goes through the
            // deletion marks instead.
            if (ujMennyiseg <= 0)
            {
                eredmeny.Hibak.Add(nev + ": a mentett tétel mennyisége nem lehet 0 vagy negatív.");
                return false;
            }

            // A zero gross price is allowed, only a negative one is rejected.
            if (ujBrutto < 0)
            {
                eredmeny.Hibak.Add(nev + ": a bruttó egységár nem lehet negatív.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares the saved transaction with the worksheet row and returns null when neither
        /// price, discount data nor quantity differs. Otherwise it returns the full set of new
        /// values, even for fields that did not change.
        /// </summary>
        private static SzallitolevelMentettTetelModositas KeszitTetelModositast(
            DataRow tranzakcioSor,
            DataRow munkalapSor,
            int tetelAzonosito,
            decimal ujMennyiseg,
            decimal ujBrutto,
            bool mennyisegValtozott)
        {
            // A null stored price is read as 0, so an item with no stored price and a new price of
            // 0 counts as unchanged.
            decimal regiBrutto = tranzakcioSor.IsNull("brutto_egysegar") ? 0m : Convert.ToDecimal(tranzakcioSor["brutto_egysegar"]);
            decimal? regiEredeti = NullableDecimalisOszlop(tranzakcioSor, "eredeti_brutto_egysegar");
            // Missing kedvezmeny_egyedi column or a null value both read as false, matching an
            // older table without that column.
            bool regiEgyedi = tranzakcioSor.Table.Columns.Contains("kedvezmeny_egyedi") &&
                              !tranzakcioSor.IsNull("kedvezmeny_egyedi") &&
                              Convert.ToBoolean(tranzakcioSor["kedvezmeny_egyedi"]);
            decimal? ujEredeti = MunkalapUzletiLogika.SorEredetiBruttoEgysegar(munkalapSor);
            bool ujEgyedi = MunkalapUzletiLogika.EgyediKedvezmenyuSor(munkalapSor);
            bool bruttoValtozott = regiBrutto != ujBrutto;
            // Comparing the nullable original prices treats null and a value as different; a
            // change of the custom-discount flag alone also counts as a discount change.
            bool kedvezmenyValtozott = regiEredeti != ujEredeti || regiEgyedi != ujEgyedi;
            if (!bruttoValtozott && !kedvezmenyValtozott && !mennyisegValtozott)
                return null;

            decimal regiAfa = tranzakcioSor.IsNull("afa") ? 0m : Convert.ToDecimal(tranzakcioSor["afa"]);
            // The old quantity is read again here; it becomes the new quantity when the quantity
            // did not change, so unchanged items keep their saved amount.
            decimal regiSorMennyiseg = TranzakcioBizonylatiMennyiseg(tranzakcioSor);
            // The net unit price is derived from the new gross price with the transaction's stored
            // VAT value and its VAT type. The paid amount is derived from the old quantity and old
            // gross price.
            return new SzallitolevelMentettTetelModositas
            {
                TranzakcioSor = tranzakcioSor,
                BizonylatSorId = tetelAzonosito,
                RegiMennyiseg = regiSorMennyiseg,
                UjMennyiseg = mennyisegValtozott ? ujMennyiseg : regiSorMennyiseg,
                RegiKeszletvaltozas = tranzakcioSor.IsNull("keszletvaltozas") ? 0m : Convert.ToDecimal(tranzakcioSor["keszletvaltozas"]),
                UjBruttoEgysegar = ujBrutto,
                UjNettoEgysegar = AfaJellegKezelo.NettoEgysegarFelszamitottArbol(ujBrutto, regiAfa, AfaJellegKezelo.Jelleg(tranzakcioSor)),
                UjEredetiBruttoEgysegar = ujEredeti,
                UjKedvezmenyEgyedi = ujEgyedi,
                UjFizetettOsszeg = SzamitFizetettReferenciaOsszeget(tranzakcioSor, regiSorMennyiseg, regiBrutto)
            };
        }

        // Készpénzes tételnél a mentett fizetett_osszeg, ennek hiányában a hivatalos sorösszeg a
        // referencia; hiteles vagy jelöletlen tételnél nincs fizetett összeg.
        private static decimal? SzamitFizetettReferenciaOsszeget(DataRow tranzakcioSor, decimal regiSorMennyiseg, decimal regiBrutto)
        {
            // The settlement text is trimmed first; an empty value or "hitel" in any letter case
            // gives null, meaning no paid amount is stored for credit or unmarked items.
            string rendezes = tranzakcioSor.IsNull("elviteli_rendezes") ? "" : tranzakcioSor["elviteli_rendezes"].ToString().Trim();
            if (string.IsNullOrWhiteSpace(rendezes) || string.Equals(rendezes, "hitel", StringComparison.OrdinalIgnoreCase))
                return null;

            decimal? mentettFizetett = NullableDecimalisOszlop(tranzakcioSor, "fizetett_osszeg");
            // Example: a cash item with null fizetett_osszeg, quantity 3 and gross price 1000 gets
            // the value of PenzugyiErtekKezelo.HivatalosSorOsszeg(3, 1000); a stored
            // fizetett_osszeg is returned as it is.
            return mentettFizetett ?? PenzugyiErtekKezelo.HivatalosSorOsszeg(regiSorMennyiseg, regiBrutto);
        }

        /// <summary>
        /// Gives null both when the column is not in the table and when the value is null, so
        /// callers can read optional columns of older tables without checks.
        /// </summary>
        private static decimal? NullableDecimalisOszlop(DataRow sor, string oszlopNev)
        {
            if (!sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
                return null;

            // Conversion errors are not caught here and reach the caller.
            return Convert.ToDecimal(sor[oszlopNev]);
        }

        /// <summary>
        /// Returns the positive document quantity of a transaction: the mennyiseg column when
        /// present and non-null, otherwise the stock change, otherwise 0. Example: no mennyiseg
        /// column and keszletvaltozas -4 gives 4.
        /// </summary>
        private static decimal TranzakcioBizonylatiMennyiseg(DataRow tranzakcioSor)
        {
            if (tranzakcioSor.Table.Columns.Contains("mennyiseg") && !tranzakcioSor.IsNull("mennyiseg"))
                return Math.Abs(Convert.ToDecimal(tranzakcioSor["mennyiseg"]));

            if (!tranzakcioSor.IsNull("keszletvaltozas"))
                return Math.Abs(Convert.ToDecimal(tranzakcioSor["keszletvaltozas"]));

            return 0;
        }

        /// <summary>
        /// Writes prepared modifications into the transaction rows and, for quantity changes, into
        /// leltar stock. Conditions that the preparation pass checked are checked again and end in
        /// an exception; the caller's catch block then restores its recorded states.
        /// </summary>
        internal static void AlkalmazMentettTetelModositasokat(
            IEnumerable<SzallitolevelMentettTetelModositas> modositasok,
            DataTable leltarTabla)
        {
            if (modositasok == null)
                throw new ArgumentNullException(nameof(modositasok));
            if (leltarTabla == null)
                throw new ArgumentNullException(nameof(leltarTabla));

            // If a later modification throws, earlier ones in this loop stay applied; the caller's
            // recorded row states are what undo them.
            foreach (SzallitolevelMentettTetelModositas modositas in modositasok)
            {
                DataRow tranzakcioSor = modositas.TranzakcioSor;
                // A row deleted since preparation cannot be written, so the whole save stops.
                if (tranzakcioSor == null || tranzakcioSor.RowState == DataRowState.Deleted)
                    throw new InvalidOperationException("A módosítandó szállítólevél-tranzakció már nem érhető el.");

                if (modositas.MennyisegValtozott)
                {
                    int termekId = Convert.ToInt32(tranzakcioSor["termek_id"]);
                    DataRow leltarSor = leltarTabla.Rows.Find(termekId);
                    if (leltarSor == null)
                        throw new InvalidOperationException("A módosított tétel terméke már nem található a leltárban.");

                    // Stock moves by the difference of the stock changes. Example: old
                    // keszletvaltozas -5, new -3, mennyi 10 gives 10 + (-3 - (-5)) = 12, i.e. two
                    // units return to stock.
                    decimal ujKeszletvaltozas = modositas.UjKeszletvaltozas;
                    leltarSor["mennyi"] = Convert.ToDecimal(leltarSor["mennyi"]) +
                                          (ujKeszletvaltozas - modositas.RegiKeszletvaltozas);
                    // The stock change and the quantity are only written in the quantity branch,
                    // so a price-only edit leaves both untouched.
                    tranzakcioSor["keszletvaltozas"] = ujKeszletvaltozas;
                    if (tranzakcioSor.Table.Columns.Contains("mennyiseg"))
                        tranzakcioSor["mennyiseg"] = modositas.UjMennyiseg;
                }

                // Prices are written on every modification, because a modification exists only
                // when something differs and it always carries the full set of new values.
                tranzakcioSor["brutto_egysegar"] = modositas.UjBruttoEgysegar;
                tranzakcioSor["netto_egysegar"] = modositas.UjNettoEgysegar;
                // Optional columns are written only when the table has them; null original price
                // and null paid amount become DBNull.
                if (tranzakcioSor.Table.Columns.Contains("eredeti_brutto_egysegar"))
                    tranzakcioSor["eredeti_brutto_egysegar"] = modositas.UjEredetiBruttoEgysegar.HasValue
                        ? (object)modositas.UjEredetiBruttoEgysegar.Value
                        : DBNull.Value;
                if (tranzakcioSor.Table.Columns.Contains("kedvezmeny_egyedi"))
                    tranzakcioSor["kedvezmeny_egyedi"] = modositas.UjKedvezmenyEgyedi;
                if (tranzakcioSor.Table.Columns.Contains("fizetett_osszeg"))
                    tranzakcioSor["fizetett_osszeg"] = modositas.UjFizetettOsszeg.HasValue
                        ? (object)modositas.UjFizetettOsszeg.Value
                        : DBNull.Value;
            }
        }

        /// <summary>
        /// Copies the worksheet's general discount percentage into the note header; does nothing
        /// when the row, its table, the worksheet or the column is missing.
        /// </summary>
        internal static void RairAltalanosKedvezmenyt(DataRow szallitolevelSor, EladasiMunkalapAdatok eladasiAdatok)
        {
            if (szallitolevelSor?.Table == null || eladasiAdatok == null || !szallitolevelSor.Table.Columns.Contains("altalanos_kedvezmeny_szazalek"))
                return;

            szallitolevelSor["altalanos_kedvezmeny_szazalek"] = eladasiAdatok.AltalanosKedvezmenySzazalek;
        }

        /// <summary>
        /// Tells whether the header's stored general discount differs from the worksheet's. A null
        /// stored value counts as 0, so a header with null and a worksheet with 0 is unchanged.
        /// </summary>
        internal static bool AltalanosKedvezmenyValtozott(DataRow szallitolevelSor, EladasiMunkalapAdatok eladasiAdatok)
        {
            // Without the column or the inputs there is nothing to compare, so false is returned
            // and the discount never forces a save on its own.
            if (szallitolevelSor?.Table == null || eladasiAdatok == null || !szallitolevelSor.Table.Columns.Contains("altalanos_kedvezmeny_szazalek"))
                return false;
            if (szallitolevelSor.IsNull("altalanos_kedvezmeny_szazalek"))
                return eladasiAdatok.AltalanosKedvezmenySzazalek != 0;

            return Convert.ToDecimal(szallitolevelSor["altalanos_kedvezmeny_szazalek"]) != eladasiAdatok.AltalanosKedvezmenySzazalek;
        }

        /// <summary>
        /// Reverses the stock effect of saved transaction rows and then deletes them. Every row
        /// must have a product id and a stock change; conversion errors are not caught here.
        /// </summary>
        internal static void AlkalmazMentettTetelTorleseket(
            IEnumerable<DataRow> torlendoTranzakcioSorok,
            DataTable leltarTabla)
        {
            if (torlendoTranzakcioSorok == null)
                throw new ArgumentNullException(nameof(torlendoTranzakcioSorok));
            if (leltarTabla == null)
                throw new ArgumentNullException(nameof(leltarTabla));

            // The input is materialised once, so both loops see the same rows even if the source
            // is a lazy query.
            List<DataRow> torlendoSorlista = torlendoTranzakcioSorok.ToList();
            foreach (DataRow tranzakcioSor in torlendoSorlista)
            {
                int termekId = Convert.ToInt32(tranzakcioSor["termek_id"]);
                decimal keszletvaltozas = Convert.ToDecimal(tranzakcioSor["keszletvaltozas"]);
                DataRow leltarSor = leltarTabla.Rows.Find(termekId);
                // Only stock-reducing rows, with a stock change of zero or less, may be reversed;
                // a positive change or a missing product throws.
                if (leltarSor == null || keszletvaltozas > 0)
                    throw new InvalidOperationException("A szállítólevél tételének visszavonása nem végezhető el biztonságosan.");

                // Subtracting the negative stock change puts the goods back. Example:
                // keszletvaltozas -3 and mennyi 10 give 13.
                leltarSor["mennyi"] = Convert.ToDecimal(leltarSor["mennyi"]) - keszletvaltozas;
            }

            // Rows are deleted only after every row has been checked and booked, so a throw in the
            // first loop leaves all rows in place; values of a deleted row could no longer be
            // read.
            foreach (DataRow tranzakcioSor in torlendoSorlista)
                tranzakcioSor.Delete();
        }

        /// <summary>
        /// Deletes an open note with its transactions, returns their stock and saves through
        /// adatbazisMentese. All checks run before the first change; after that a failure restores
        /// the recorded row states. HibasTorles's second argument separates missing data or a
        /// failed save (true) from a refusal the user can understand, such as a closed note
        /// (false).
        /// </summary>
        internal static SzallitolevelTorlesEredmeny TorolSzallitolevelet(
            DataSet adatbazis,
            int szallitolevelId,
            Action adatbazisMentese)
        {
            if (adatbazis == null)
                return HibasTorles("A szállítólevél törléséhez hiányzik az adatbázis.", true);
            if (adatbazisMentese == null)
                return HibasTorles("A szállítólevél törléséhez hiányzik az adatbázismentési művelet.", true);

            // Tables are looked up by name, and a missing one stops the deletion before anything
            // is read.
            DataTable szallitolevelekTabla = adatbazis.Tables["szallitolevelek"];
            DataTable tranzakciokTabla = adatbazis.Tables["tranzakciok"];
            DataTable leltarTabla = adatbazis.Tables["leltar"];
            if (szallitolevelekTabla == null || tranzakciokTabla == null || leltarTabla == null)
                return HibasTorles("Hiányzik a szállítólevél törléséhez szükséges adatbázistábla.", true);

            // Find uses the primary key of szallitolevelek, here the note id.
            DataRow szallitolevelSor = szallitolevelekTabla.Rows.Find(szallitolevelId);
            if (szallitolevelSor == null)
                return HibasTorles("A szállítólevél már nem található.", false);
            // A null lezart value counts as open.
            if (!szallitolevelSor.IsNull("lezart") && Convert.ToBoolean(szallitolevelSor["lezart"]))
                return HibasTorles("Lezárt szállítólevél nem törölhető.", false);

            // Befizetési előzménnyel rendelkező szállítólevél törlését megtagadjuk —
            // a pénzügyi előzményt meg kell őrizni.
            if (SzallitolevelBefizetesTarolo.VanElozmeny(adatbazis, szallitolevelId))
                return HibasTorles("Befizetési előzményt tartalmazó szállítólevél nem törölhető; a pénzügyi előzményt meg kell őrizni.", false);

            // The list is built before any change, so it keeps holding the rows after they are
            // marked deleted.
            List<DataRow> tranzakcioSorok = tranzakciokTabla.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted &&
                              !sor.IsNull("kapcsolt_tipus") &&
                              !sor.IsNull("kapcsolt_id") &&
                              string.Equals(sor["kapcsolt_tipus"].ToString(), "szallitolevel", StringComparison.Ordinal) &&
                              Convert.ToInt32(sor["kapcsolt_id"]) == szallitolevelId)
                .ToList();
            // Every item is checked up front, so a note with an incomplete item is refused before
            // its stock is touched; positive stock changes are only rejected later, inside
            // AlkalmazMentettTetelTorleseket.
            foreach (DataRow tranzakcioSor in tranzakcioSorok)
            {
                if (tranzakcioSor.IsNull("termek_id") || tranzakcioSor.IsNull("keszletvaltozas"))
                    return HibasTorles("A szállítólevél egyik tétele hiányos adatú, ezért nem törölhető biztonságosan.", true);

                int termekId = Convert.ToInt32(tranzakcioSor["termek_id"]);
                if (leltarTabla.Rows.Find(termekId) == null)
                    return HibasTorles("A szállítólevél egyik tételének terméke már nem található a leltárban.", true);
            }
            // The header, the affected product rows and every transaction row are recorded before
            // the try block, as these are exactly the rows the try block changes.
            DataRowAllapotPillanatkep eredetiSzallitolevelAllapot = DataRowAllapotKezelo.Rogzit(szallitolevelSor);
            List<DataRowAllapotPillanatkep> eredetiTermekAllapotok = new List<DataRowAllapotPillanatkep>();
            SzallitolevelMentesKezelo.RogzitErintettTermekAllapotokat(leltarTabla, tranzakcioSorok, eredetiTermekAllapotok);
            List<DataRowAllapotPillanatkep> eredetiTranzakcioAllapotok = tranzakcioSorok
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToList();

            try
            {
                // Stock and transactions are handled first, then the header is deleted, and only
                // then is the save action called; if the save throws, all three kinds of row are
                // restored.
                SzallitolevelMentesKezelo.AlkalmazMentettTetelTorleseket(tranzakcioSorok, leltarTabla);
                szallitolevelSor.Delete();
                adatbazisMentese();
            }
            catch (Exception ex)
            {
                // Transaction rows are restored first, then products, then the header.
                SzallitolevelMentesKezelo.VisszaallitTranzakcioSorAllapotokat(eredetiTranzakcioAllapotok);
                foreach (DataRowAllapotPillanatkep allapot in eredetiTermekAllapotok)
                    DataRowAllapotKezelo.Visszaallit(allapot);
                DataRowAllapotKezelo.Visszaallit(eredetiSzallitolevelAllapot);
                // The exception text is shown after a blank line; this is reported as an error,
                // not a refusal.
                return HibasTorles("A szállítólevél törlése nem sikerült:\r\n\r\n" + ex.Message, true);
            }

            return new SzallitolevelTorlesEredmeny
            {
                Sikeres = true,
                Cim = "Szállítólevél törlése"
            };
        }

        /// <summary>
        /// Builds a failed deletion result; a null message becomes an empty string.
        /// </summary>
        private static SzallitolevelTorlesEredmeny HibasTorles(string uzenet, bool hiba)
        {
            return new SzallitolevelTorlesEredmeny
            {
                Sikeres = false,
                Uzenet = uzenet ?? "",
                Hiba = hiba
            };
        }

        /// <summary>
        /// Adds to the collection the recorded state of each leltar row referenced by the given
        /// transactions, once per product. A row already present, compared by reference, is
        /// skipped, so repeated calls on one collection keep the earliest state. Null arguments
        /// make the call do nothing.
        /// </summary>
        internal static void RogzitErintettTermekAllapotokat(
            DataTable leltarTabla,
            IEnumerable<DataRow> tranzakcioSorok,
            ICollection<DataRowAllapotPillanatkep> eredetiTermekAllapotok)
        {
            if (leltarTabla == null || tranzakcioSorok == null || eredetiTermekAllapotok == null)
                return;

            // Rows that are null or have no product id are skipped, and Distinct stops one product
            // from being checked twice.
            foreach (int termekId in tranzakcioSorok
                .Where(sor => sor != null && !sor.IsNull("termek_id"))
                .Select(sor => Convert.ToInt32(sor["termek_id"]))
                .Distinct())
            {
                DataRow leltarSor = leltarTabla.Rows.Find(termekId);
                if (leltarSor == null || eredetiTermekAllapotok.Any(allapot => ReferenceEquals(allapot.Sor, leltarSor)))
                    continue;

                // Only products that still exist in leltar are recorded; missing ones are silently
                // skipped.
                eredetiTermekAllapotok.Add(DataRowAllapotKezelo.Rogzit(leltarSor));
            }
        }

        /// <summary>
        /// Restores each recorded transaction state in order; a null sequence is treated as empty.
        /// </summary>
        internal static void VisszaallitTranzakcioSorAllapotokat(
            IEnumerable<DataRowAllapotPillanatkep> sorAllapotok)
        {
            foreach (DataRowAllapotPillanatkep allapot in sorAllapotok ?? Enumerable.Empty<DataRowAllapotPillanatkep>())
                DataRowAllapotKezelo.Visszaallit(allapot);
        }

        /// <summary>
        /// Decides what a save request should do, without changing data. The checks run in this
        /// order: no worksheet gives NincsMuvelet; an existing note id gives
        /// MeglevoSzallitolevelMentese without further checks; validation errors give Hiba with a
        /// warning text; a missing partner gives PartnerValasztasSzukseges; otherwise
        /// UjSzallitolevelMentese.
        /// </summary>
        public static SzallitolevelMentesInditasEredmeny KeszitMentesInditasiEredmenyt(
            DataSet adatbazis,
            EladasiMunkalapAdatok eladasiAdatok)
        {
            if (eladasiAdatok == null)
                return new SzallitolevelMentesInditasEredmeny { Allapot = SzallitolevelMentesInditasAllapot.NincsMuvelet };

            if (eladasiAdatok.SzallitolevelId.HasValue)
                return new SzallitolevelMentesInditasEredmeny { Allapot = SzallitolevelMentesInditasAllapot.MeglevoSzallitolevelMentese };

            // A null DataSet gives a null leltar table, which EllenorizMentest reports as an error
            // instead of throwing.
            DataTable leltar = adatbazis == null ? null : adatbazis.Tables["leltar"];
            List<string> hibak = EllenorizMentest(eladasiAdatok, leltar);
            if (hibak.Count > 0)
            {
                return new SzallitolevelMentesInditasEredmeny
                {
                    Allapot = SzallitolevelMentesInditasAllapot.Hiba,
                    Uzenet = "A szállítólevél rögzítése nem történt meg:\r\n\r\n" + string.Join("\r\n", hibak),
                    Cim = "Szállítólevél rögzítése",
                    UzenetTipus = SzallitolevelMentesUzenetTipus.Figyelmeztetes
                };
            }

            // The partner check comes after validation, so a worksheet with both problems shows
            // the validation errors first.
            if (!eladasiAdatok.PartnerId.HasValue)
            {
                return new SzallitolevelMentesInditasEredmeny
                {
                    Allapot = SzallitolevelMentesInditasAllapot.PartnerValasztasSzukseges,
                    Uzenet = "A szállítólevél félretételéhez előbb válassz partnert.",
                    Cim = "Partner kiválasztása szükséges",
                    UzenetTipus = SzallitolevelMentesUzenetTipus.Figyelmeztetes
                };
            }

            return new SzallitolevelMentesInditasEredmeny { Allapot = SzallitolevelMentesInditasAllapot.UjSzallitolevelMentese };
        }

        /// <summary>
        /// Creates a new note from the worksheet: validates, asks about other open notes, reserves
        /// ids and a document number, adds the header and transactions, reduces stock and saves.
        /// When forras is given, its date and document number are used, the recording person is not
        /// written, and the final refreshes are left to the caller.
        /// </summary>
        public static void MentiUjSzallitolevelet(
            DataSet adatbazis,
            EladasiMunkalapAdatok eladasiAdatok,
            SzallitolevelMentesCallbackok callbackok,
            SzallitolevelForras forras = null)
        {
            if (eladasiAdatok == null)
                return;

            // adatbazis and callbackok are dereferenced without checks, so both must be non-null
            // when eladasiAdatok is non-null.
            DataTable leltar = adatbazis.Tables["leltar"];
            List<string> hibak = EllenorizMentest(eladasiAdatok, leltar);
            if (hibak.Count > 0)
            {
                callbackok.UzenetMegjelenitese(
                    "A szállítólevél rögzítése nem történt meg:\r\n\r\n" + string.Join("\r\n", hibak),
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                return;
            }

            if (!eladasiAdatok.PartnerId.HasValue)
            {
                callbackok.UzenetMegjelenitese(
                    "A szállítólevélhez partner szükséges.",
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                return;
            }

            int partnerId = eladasiAdatok.PartnerId.Value;
            DataTable partnerekTabla = adatbazis.Tables["partnerek"];
            // The partner must still exist in partnerek; a missing table gives null through the
            // null-conditional and is reported the same way.
            DataRow partnerSor = partnerekTabla?.Rows.Find(partnerId);
            if (partnerSor == null)
            {
                callbackok.UzenetMegjelenitese(
                    "A kiválasztott partner már nem található a partnerek táblában.",
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                return;
            }

            // A missing partner name on the worksheet is filled in from the partner row, because
            // the confirmation question below uses it.
            if (string.IsNullOrWhiteSpace(eladasiAdatok.PartnerNev) &&
                partnerekTabla.Columns.Contains("nev") &&
                !partnerSor.IsNull("nev"))
            {
                eladasiAdatok.PartnerNev = partnerSor["nev"].ToString();
            }

            DataTable szamlalokTabla = adatbazis.Tables["id_szamlalok"];
            DataTable szallitolevelekTabla = adatbazis.Tables["szallitolevelek"];
            DataTable tranzakciokTabla = adatbazis.Tables["tranzakciok"];
            // id_szamlalok, szallitolevelek and tranzakciok must all exist before any id is
            // reserved.
            if (szamlalokTabla == null || szallitolevelekTabla == null || tranzakciokTabla == null)
            {
                callbackok.UzenetMegjelenitese(
                    "Hiányzik a szállítólevél mentéséhez szükséges adatbázistábla.",
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Hiba);
                return;
            }

            int nyitottSzallitolevelekSzama = SzallitolevelMentesKezelo.NyitottSzallitolevelekSzamaPartnerhez(adatbazis, partnerId);
            // Once the user agrees, the partner id is stored on the worksheet, so repeated saves
            // for the same partner do not ask again; choosing another partner asks again.
            if (nyitottSzallitolevelekSzama > 0 && eladasiAdatok.UjSzallitolevelJovahagyottPartnerId != partnerId)
            {
                bool engedelymegadas = callbackok.IgenNemKerdes(
                    eladasiAdatok.PartnerNev + " partnernek már " + nyitottSzallitolevelekSzama + " nyitott szállítólevele van.\r\n\r\n" +
                    "Új szállítólevelet nyitsz neki?",
                    "Több nyitott szállítólevél");
                if (!engedelymegadas)
                    return;

                eladasiAdatok.UjSzallitolevelJovahagyottPartnerId = partnerId;
            }

            // Only rows not yet saved are written; when all rows were already saved, the note is
            // not created.
            List<DataRow> ujSorok = UjMentendoSorok(eladasiAdatok);
            if (ujSorok.Count == 0)
            {
                callbackok.UzenetMegjelenitese(
                    "Nincs rögzíthető új tétel.",
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Informacio);
                return;
            }

            // New items need a settlement type of exactly "keszpenz" or "hitel"; this value is
            // passed on to the transaction package.
            if (!ErvenyesElviteliRendezes(eladasiAdatok.UjTetelElviteliRendezes))
            {
                callbackok.UzenetMegjelenitese(
                    "A félretételhez jelöld meg, hogy a vevő készpénzzel fizetett vagy hitelre vitte a tételeket.",
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                return;
            }

            // The date is fixed once, because it becomes the header's letrehozva value, the
            // transaction date and the key of the document-number counter recorded below.
            DateTime kelt = forras?.Kelt ?? DateTime.Now;

            List<EladasiTetelTerv> eladasiTervek;
            string keszletHiba;
            // Builds the sale plans from leltar and the new rows; a false result carries a stock
            // error text that is shown and stops the save.
            if (!EladasiTetelTervKezelo.TryKeszitEladasiTerv(leltar, ujSorok, out eladasiTervek, out keszletHiba))
            {
                callbackok.UzenetMegjelenitese(
                    "A szállítólevél rögzítése nem történt meg:\r\n\r\n" + keszletHiba,
                    "Készletellenőrzés",
                    SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                return;
            }

            // Transaction ids are worked out from the counter and transaction tables before the
            // try block; BeallitKovetkezoMentesiAzonositokat commits them to the counter inside
            // it.
            EladasiTranzakcioMentesKezelo.EladasiMentesAzonositok mentesiAzonositok =
                EladasiTranzakcioMentesKezelo.ElokeszitMentesiAzonositokat(szamlalokTabla, tranzakciokTabla, eladasiTervek);
            int elsoTranzakcioId = mentesiAzonositok.ElsoTranzakcioId;
            // The next note id is worked out from the szallitolevel_id counter and the existing
            // notes; the counter is only advanced inside the try block.
            int szallitolevelId = IdSzamlaloKezelo.KovetkezoId(
                szamlalokTabla,
                "szallitolevel_id",
                szallitolevelekTabla,
                "szallitolevel_id");
            // These variables are created before the try block so the catch block can undo
            // whatever was done up to the point of failure; the empty lists make the undo calls
            // harmless when nothing was added yet.
            DataRow ujSzallitolevelSor = null;
            List<DataRow> ujTranzakcioSorok = new List<DataRow>();
            List<DataRowAllapotPillanatkep> eredetiTermekAllapotok = new List<DataRowAllapotPillanatkep>();
            List<KeyValuePair<DataRow, int>> ujTranzakcioRacsSorok = new List<KeyValuePair<DataRow, int>>();
            List<DataRowAllapotPillanatkep> jeloltTranzakcioAllapotok = new List<DataRowAllapotPillanatkep>();
            // The worksheet's note id and debt are kept so a failed save can put them back.
            int? eredetiSzallitolevelId = eladasiAdatok.SzallitolevelId;
            decimal eredetiSzallitolevelTartozas = eladasiAdatok.SzallitolevelAktualisTartozas;
            // A számlálótábla érintett kulcsos sorainak pillanatképe.
            KulcsosDataRowAllapotPillanatkep szallitolevelIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(szamlalokTabla, "szallitolevel_id");
            KulcsosDataRowAllapotPillanatkep tranzakcioIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(szamlalokTabla, "tranzakcio_id");
            // The document-number counter key depends on the date, so the state is recorded for
            // the key that FoglalKovetkezo will use.
            KulcsosDataRowAllapotPillanatkep szallitolevelSorszamAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(
                szamlalokTabla,
                BizonylatSorszamKezelo.SzamlaloKulcs("szallitolevel_sorszam", kelt));

            try
            {
                // The counter is set to the used id plus one. Example: id 41 sets the next value
                // to 42.
                IdSzamlaloKezelo.BeallitKovetkezoId(szamlalokTabla, "szallitolevel_id", szallitolevelId + 1);
                EladasiTranzakcioMentesKezelo.BeallitKovetkezoMentesiAzonositokat(szamlalokTabla, mentesiAzonositok);

                ujSzallitolevelSor = szallitolevelekTabla.NewRow();
                ujSzallitolevelSor["szallitolevel_id"] = szallitolevelId;
                // The recording person is written only for notes created directly from the
                // worksheet, not from a source.
                if (forras == null)
                    RogzitoSzemelyKezelo.Rair(ujSzallitolevelSor);
                // A document number given by the source is used as it is; otherwise a new "SL"
                // number is reserved from the date-keyed counter.
                ujSzallitolevelSor["bizonylatszam"] = forras?.Bizonylatszam ??
                    BizonylatSorszamKezelo.FoglalKovetkezo(szamlalokTabla, szallitolevelekTabla, "szallitolevel_sorszam", "SL", kelt, "bizonylatszam");
                ujSzallitolevelSor["partner_id"] = partnerId;
                ujSzallitolevelSor["letrehozva"] = kelt;
                ujSzallitolevelSor["megjegyzes"] = eladasiAdatok.SzallitolevelMegjegyzes ?? "";
                SzallitolevelMentesKezelo.RairAltalanosKedvezmenyt(ujSzallitolevelSor, eladasiAdatok);
                // The header is added before stock and transactions are changed, so on failure the
                // undo deletes it together with the new transactions.
                szallitolevelekTabla.Rows.Add(ujSzallitolevelSor);

                // Stock is reduced for each new row, and the product states before the change are
                // added to eredetiTermekAllapotok.
                SzallitolevelMentesKezelo.CsokkentiKeszletet(ujSorok, leltar, eredetiTermekAllapotok);

                // The transaction package writes one set of rows per sale plan, fills
                // ujTranzakcioSorok and returns the grid rows used for marking. For source-based
                // cash saves, fizetett_osszeg of each new row is then set to the third item
                // returned by BizonylatSorOsszevono.EladasiSorErtekek from its quantity, gross
                // price, VAT and reverse-VAT flag.
                ujTranzakcioRacsSorok.AddRange(BizonylatTranzakcioMentesKezelo.MentiEladasiTranzakcioCsomagot(
                    tranzakciokTabla,
                    leltar,
                    eladasiTervek,
                    "szallitolevel",
                    szallitolevelId,
                    kelt,
                    eladasiAdatok.UjTetelElviteliRendezes,
                    elsoTranzakcioId,
                    ujTranzakcioSorok).RacsSorok);
                // Forrásból (összevonásból) érkező készpénzes új sorok fizetett_osszegét
                // egyszer, a sor értékeiből rögzítjük.
                if (forras != null && eladasiAdatok.UjTetelElviteliRendezes == "keszpenz")
                    foreach (DataRow sor in ujTranzakcioSorok)
                        sor["fizetett_osszeg"] = BizonylatSorOsszevono.EladasiSorErtekek(
                            sor.Field<decimal>("mennyiseg"), sor.Field<decimal>("brutto_egysegar"), sor.Field<decimal>("afa"), AfaJellegKezelo.ForditottAfa(sor)).Item3;
                // The worksheet is switched to the new note id and its debt is recomputed before
                // saving; the catch block reverts both.
                eladasiAdatok.SzallitolevelId = szallitolevelId;
                eladasiAdatok.SzallitolevelAktualisTartozas = SzallitolevelBizonylatKezelo.AktualisTartozas(tranzakciokTabla, szallitolevelId);
                // The new grid rows are marked as saved before the save call; the returned states
                // let the catch block undo the marking.
                jeloltTranzakcioAllapotok = MentettTranzakcioJelolesKezelo.JelolMentesElott(ujTranzakcioRacsSorok);
                callbackok.AdatbazisMentese();
            }
            catch (Exception ex)
            {
                // The six-argument overload is used so the date-keyed document-number counter is
                // restored as well.
                SzallitolevelMentesKezelo.VisszagorgetUjSzallitolevelMentest(
                    ujSzallitolevelSor,
                    ujTranzakcioSorok,
                    eredetiTermekAllapotok,
                    szallitolevelIdAllapot,
                    tranzakcioIdAllapot,
                    szallitolevelSorszamAllapot);
                eladasiAdatok.SzallitolevelAktualisTartozas = eredetiSzallitolevelTartozas;
                MentettTranzakcioJelolesKezelo.Visszaallit(jeloltTranzakcioAllapotok);
                eladasiAdatok.SzallitolevelId = eredetiSzallitolevelId;
                // HibaUtaniFrissites is called directly here, so the callback object must supply
                // it.
                callbackok.HibaUtaniFrissites();
                callbackok.UzenetMegjelenitese(
                    "A szállítólevél rögzítése nem történt meg:\r\n\r\n" + ex.Message,
                    "Mentési hiba",
                    SzallitolevelMentesUzenetTipus.Hiba);
                return;
            }

            // Forrásból történő mentésnél a további frissítést a hívó végzi.
            if (forras != null)
                return;

            // Payment status, unknown-payment flag and debt are reread from the saved
            // transactions, and the saved discount is set to the current one so it no longer
            // counts as changed.
            FrissitSzallitolevelFizetettsegiAllapotot(adatbazis, eladasiAdatok);
            eladasiAdatok.MentettAltalanosKedvezmenySzazalek = eladasiAdatok.AltalanosKedvezmenySzazalek;
            callbackok.Frissites();
            callbackok.Befejezes();
        }

        /// <summary>
        /// Saves edits to an existing open note: header changes (partner, comment, general
        /// discount), deletion and modification of saved items, and new items. Everything is
        /// validated before the first change; then all changes are applied in one try block and
        /// saved once, so they succeed or are restored together. Missing inputs make the call
        /// return silently.
        /// </summary>
        public static void MentiUjTranzakciokatSzallitolevelhez(
            DataSet adatbazis,
            EladasiMunkalapAdatok eladasiAdatok,
            SzallitolevelMentesCallbackok callbackok)
        {
            if (adatbazis == null || eladasiAdatok == null ||
                !eladasiAdatok.SzallitolevelId.HasValue || callbackok == null)
            {
                return;
            }

            DataTable szallitolevelekTabla = adatbazis.Tables["szallitolevelek"];
            DataTable leltarTabla = adatbazis.Tables["leltar"];
            DataTable szamlalokTabla = adatbazis.Tables["id_szamlalok"];
            DataTable tranzakciokTabla = adatbazis.Tables["tranzakciok"];
            if (szallitolevelekTabla == null || leltarTabla == null ||
                szamlalokTabla == null || tranzakciokTabla == null)
            {
                callbackok.UzenetMegjelenitese(
                    "Hiányzik a szállítólevél mentéséhez szükséges adatbázistábla.",
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Hiba);
                return;
            }

            // Find uses the note id as the primary key of szallitolevelek.
            DataRow meglevoSzallitolevelSor = szallitolevelekTabla.Rows.Find(eladasiAdatok.SzallitolevelId.Value);
            if (meglevoSzallitolevelSor == null)
            {
                callbackok.UzenetMegjelenitese(
                    "A szállítólevél már nem található.",
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                return;
            }

            // A closed note cannot be changed at all; a null lezart counts as open.
            if (!meglevoSzallitolevelSor.IsNull("lezart") && Convert.ToBoolean(meglevoSzallitolevelSor["lezart"]))
            {
                callbackok.UzenetMegjelenitese(
                    "Lezárt szállítólevél tételei nem módosíthatók.",
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                return;
            }

            if (!eladasiAdatok.PartnerId.HasValue)
            {
                callbackok.UzenetMegjelenitese(
                    "A szállítólevélhez partner szükséges.",
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                return;
            }

            // The stored partner is needed to detect a partner change, so a header without one
            // stops the save.
            if (meglevoSzallitolevelSor.IsNull("partner_id"))
            {
                callbackok.UzenetMegjelenitese(
                    "A szállítólevél eredeti partnere hiányzik.",
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Hiba);
                return;
            }

            int eredetiPartnerId = Convert.ToInt32(meglevoSzallitolevelSor["partner_id"]);
            int ujPartnerId = eladasiAdatok.PartnerId.Value;
            bool partnerValtozott = eredetiPartnerId != ujPartnerId;
            // Only a changed partner must be looked up; an unchanged one is accepted even if its
            // partner row has since been removed.
            if (partnerValtozott)
            {
                DataTable partnerekTabla = adatbazis.Tables["partnerek"];
                DataRow ujPartnerSor = partnerekTabla?.Rows.Find(ujPartnerId);
                if (ujPartnerSor == null)
                {
                    callbackok.UzenetMegjelenitese(
                        "Az új partner már nem található a partnerek táblában.",
                        "Szállítólevél rögzítése",
                        SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                    return;
                }

                if (string.IsNullOrWhiteSpace(eladasiAdatok.PartnerNev) &&
                    partnerekTabla.Columns.Contains("nev") &&
                    !ujPartnerSor.IsNull("nev"))
                {
                    eladasiAdatok.PartnerNev = ujPartnerSor["nev"].ToString();
                }
            }

            List<DataRow> ujSorok = UjMentendoSorok(eladasiAdatok);
            // A null stored comment and a null worksheet comment both read as empty, so they
            // compare as equal.
            string eredetiMegjegyzes = meglevoSzallitolevelSor.IsNull("megjegyzes") ? "" : meglevoSzallitolevelSor["megjegyzes"].ToString();
            string ujMegjegyzes = eladasiAdatok.SzallitolevelMegjegyzes ?? "";
            bool megjegyzesValtozott = !string.Equals(eredetiMegjegyzes, ujMegjegyzes, StringComparison.Ordinal);
            // Deletions are prepared before modifications; a failed preparation is shown with all
            // its errors and nothing is changed.
            SzallitolevelMentettTetelTorlesElokeszitesEredmeny torlesEredmeny =
                SzallitolevelMentesKezelo.ElokeszitMentettTetelTorleseket(tranzakciokTabla, leltarTabla, eladasiAdatok);
            if (!torlesEredmeny.Sikeres)
            {
                callbackok.UzenetMegjelenitese(
                    "A kijelölt tételek törlése nem történt meg:\r\n\r\n" +
                    string.Join("\r\n", torlesEredmeny.Hibak),
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                return;
            }

            bool vanTorlendoMentettTetel = torlesEredmeny.TranzakcioSorok.Count > 0;
            SzallitolevelMentettTetelModositasElokeszitesEredmeny modositasEredmeny =
                SzallitolevelMentesKezelo.ElokeszitMentettTetelModositasokat(tranzakciokTabla, leltarTabla, eladasiAdatok);
            if (!modositasEredmeny.Sikeres)
            {
                callbackok.UzenetMegjelenitese(
                    "A módosított tételek mentése nem történt meg:\r\n\r\n" +
                    string.Join("\r\n", modositasEredmeny.Hibak),
                    "Szállítólevél rögzítése",
                    SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                return;
            }

            bool vanModositasraValasztottMentettTetel = modositasEredmeny.Modositasok.Count > 0;
            // The discount comparison uses the header before RairAltalanosKedvezmenyt writes into
            // it.
            bool altalanosKedvezmenyValtozott = SzallitolevelMentesKezelo.AltalanosKedvezmenyValtozott(
                meglevoSzallitolevelSor,
                eladasiAdatok);

            // When nothing would change, no save is done; the edit marks are cleared so the
            // worksheet no longer shows items as edited.
            if (ujSorok.Count == 0 && !vanTorlendoMentettTetel &&
                !vanModositasraValasztottMentettTetel && !altalanosKedvezmenyValtozott &&
                !partnerValtozott && !megjegyzesValtozott)
            {
                // Nincs mentendő változás.
                eladasiAdatok.ModositottMentettSzallitolevelTetelAzonositok.Clear();
                callbackok.Befejezes();
                return;
            }

            // The plan list stays empty when there are no new rows, and
            // ElokeszitMentesiAzonositokat is still called with it.
            List<EladasiTetelTerv> eladasiTervek = new List<EladasiTetelTerv>();
            if (ujSorok.Count > 0)
            {
                if (!ErvenyesElviteliRendezes(eladasiAdatok.UjTetelElviteliRendezes))
                {
                    callbackok.UzenetMegjelenitese(
                        "A félretételhez jelöld meg, hogy az új tételeket a vevő készpénzzel fizette vagy hitelre vitte.",
                        "Szállítólevél rögzítése",
                        SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                    return;
                }
                // A copy worksheet holding only the new rows is validated, so saved rows already
                // on the note are not checked again.
                EladasiMunkalapAdatok kapcsoltUjSorok = BizonylatUjSorokbol(eladasiAdatok, ujSorok);
                List<string> hibak = EllenorizMentest(kapcsoltUjSorok, leltarTabla);
                if (hibak.Count > 0)
                {
                    callbackok.UzenetMegjelenitese(
                        "Az új tételek mentése nem történt meg:\r\n\r\n" + string.Join("\r\n", hibak),
                        "Szállítólevél rögzítése",
                        SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                    return;
                }

                string keszletHiba;
                if (!EladasiTetelTervKezelo.TryKeszitEladasiTerv(leltarTabla, ujSorok, out eladasiTervek, out keszletHiba))
                {
                    callbackok.UzenetMegjelenitese(
                        "Az új tételek mentése nem történt meg:\r\n\r\n" + keszletHiba,
                        "Készletellenőrzés",
                        SzallitolevelMentesUzenetTipus.Figyelmeztetes);
                    return;
                }
            }

            // New transactions of an edited note get the current time, not the note's original
            // date.
            DateTime kelt = DateTime.Now;
            EladasiTranzakcioMentesKezelo.EladasiMentesAzonositok mentesiAzonositok =
                EladasiTranzakcioMentesKezelo.ElokeszitMentesiAzonositokat(szamlalokTabla, tranzakciokTabla, eladasiTervek);
            int elsoTranzakcioId = mentesiAzonositok.ElsoTranzakcioId;
            // The header, the rows to delete, the affected products and the modified transactions
            // are recorded before the try block. Only the tranzakcio_id counter is recorded,
            // because no new note id or document number is reserved here.
            DataRowAllapotPillanatkep szallitolevelSorAllapot = DataRowAllapotKezelo.Rogzit(meglevoSzallitolevelSor);
            List<DataRowAllapotPillanatkep> torlendoTranzakcioAllapotok = torlesEredmeny.TranzakcioSorok
                .Select(DataRowAllapotKezelo.Rogzit)
                .ToList();
            List<DataRow> ujTranzakcioSorok = new List<DataRow>();
            List<DataRowAllapotPillanatkep> eredetiTermekAllapotok = new List<DataRowAllapotPillanatkep>();
            List<KeyValuePair<DataRow, int>> ujTranzakcioRacsSorok = new List<KeyValuePair<DataRow, int>>();
            List<DataRowAllapotPillanatkep> jeloltTranzakcioAllapotok = new List<DataRowAllapotPillanatkep>();
            // A számlálótábla tranzakcio_id sorának pillanatképe.
            KulcsosDataRowAllapotPillanatkep tranzakcioIdAllapot = DataRowAllapotKezelo.RogzitKulcsosSort(szamlalokTabla, "tranzakcio_id");
            decimal eredetiSzallitolevelTartozas = eladasiAdatok.SzallitolevelAktualisTartozas;
            // Products touched by deletions and by modifications go into one list;
            // RogzitErintettTermekAllapotokat skips rows already recorded, so each product keeps
            // its state from before any change.
            SzallitolevelMentesKezelo.RogzitErintettTermekAllapotokat(leltarTabla, torlesEredmeny.TranzakcioSorok, eredetiTermekAllapotok);
            SzallitolevelMentesKezelo.RogzitErintettTermekAllapotokat(
                leltarTabla,
                modositasEredmeny.Modositasok.Select(modositas => modositas.TranzakcioSor),
                eredetiTermekAllapotok);
            List<DataRowAllapotPillanatkep> modositottTranzakcioAllapotok = modositasEredmeny.Modositasok
                .Select(modositas => DataRowAllapotKezelo.Rogzit(modositas.TranzakcioSor))
                .ToList();

            // The order inside is header fields, deletions, modifications, then new items.
            // CsokkentiKeszletet records only products not yet in the list; those were not touched
            // by the earlier steps, so their recorded state is still the original one.
            try
            {
                if (partnerValtozott)
                    meglevoSzallitolevelSor["partner_id"] = ujPartnerId;
                if (megjegyzesValtozott)
                    meglevoSzallitolevelSor["megjegyzes"] = ujMegjegyzes;
                SzallitolevelMentesKezelo.RairAltalanosKedvezmenyt(meglevoSzallitolevelSor, eladasiAdatok);
                SzallitolevelMentesKezelo.AlkalmazMentettTetelTorleseket(torlesEredmeny.TranzakcioSorok, leltarTabla);
                SzallitolevelMentesKezelo.AlkalmazMentettTetelModositasokat(modositasEredmeny.Modositasok, leltarTabla);
                if (ujSorok.Count > 0)
                {
                    // The transaction counter is advanced only when new rows are written;
                    // otherwise the reserved ids are not committed.
                    EladasiTranzakcioMentesKezelo.BeallitKovetkezoMentesiAzonositokat(szamlalokTabla, mentesiAzonositok);
                    SzallitolevelMentesKezelo.CsokkentiKeszletet(ujSorok, leltarTabla, eredetiTermekAllapotok);
                    ujTranzakcioRacsSorok.AddRange(BizonylatTranzakcioMentesKezelo.MentiEladasiTranzakcioCsomagot(
                        tranzakciokTabla,
                        leltarTabla,
                        eladasiTervek,
                        "szallitolevel",
                        eladasiAdatok.SzallitolevelId.Value,
                        kelt,
                        eladasiAdatok.UjTetelElviteliRendezes,
                        elsoTranzakcioId,
                        ujTranzakcioSorok).RacsSorok);
                }

                // The debt is recomputed from all transactions of the note after every change, but
                // before the save.
                eladasiAdatok.SzallitolevelAktualisTartozas =
                    SzallitolevelBizonylatKezelo.AktualisTartozas(tranzakciokTabla, eladasiAdatok.SzallitolevelId.Value);

                if (ujTranzakcioRacsSorok.Count > 0)
                    jeloltTranzakcioAllapotok = MentettTranzakcioJelolesKezelo.JelolMentesElott(ujTranzakcioRacsSorok);

                // A missing save action is turned into an exception, so it goes through the same
                // undo path as a failed save.
                if (callbackok.AdatbazisMentese == null)
                    throw new InvalidOperationException("Az adatbázismentés nem érhető el.");
                callbackok.AdatbazisMentese();
            }
            catch (Exception ex)
            {
                // The rollback deletes new transactions and restores products, the header and the
                // transaction counter. The deleted and the modified transactions are then restored
                // from their own states.
                SzallitolevelMentesKezelo.VisszagorgetSzallitolevelUjTetelekMenteset(
                    szallitolevelSorAllapot,
                    ujTranzakcioSorok,
                    eredetiTermekAllapotok,
                    tranzakcioIdAllapot);
                SzallitolevelMentesKezelo.VisszaallitTranzakcioSorAllapotokat(torlendoTranzakcioAllapotok);
                SzallitolevelMentesKezelo.VisszaallitTranzakcioSorAllapotokat(modositottTranzakcioAllapotok);
                eladasiAdatok.SzallitolevelAktualisTartozas = eredetiSzallitolevelTartozas;
                MentettTranzakcioJelolesKezelo.Visszaallit(jeloltTranzakcioAllapotok);
                // HibaUtaniFrissites is optional here, unlike in MentiUjSzallitolevelet.
                callbackok.HibaUtaniFrissites?.Invoke();
                callbackok.UzenetMegjelenitese(
                    "A szállítólevél módosítása nem történt meg:\r\n\r\n" + ex.Message,
                    "Mentési hiba",
                    SzallitolevelMentesUzenetTipus.Hiba);
                return;
            }

            // After a successful save the payment data is refreshed, the new paid amounts are
            // copied back to the worksheet, and the deletion and edit marks are cleared.
            FrissitSzallitolevelFizetettsegiAllapotot(adatbazis, eladasiAdatok);
            FrissitMentettTetelekFizetettOsszeget(eladasiAdatok, modositasEredmeny.Modositasok);
            eladasiAdatok.TorlendoMentettSzallitolevelTetelAzonositok.Clear();
            eladasiAdatok.ModositottMentettSzallitolevelTetelAzonositok.Clear();
            eladasiAdatok.MentettAltalanosKedvezmenySzazalek = eladasiAdatok.AltalanosKedvezmenySzazalek;
            callbackok.Frissites();
            callbackok.Befejezes();
        }

        // Visszaírja a ténylegesen mentett tételekhez a (hivatalosan kerekített) fizetett_osszeget,
        // hogy a lap ezután is ugyanazt a hivatalos értéket mutassa, mint a tranzakciók.
        private static void FrissitMentettTetelekFizetettOsszeget(EladasiMunkalapAdatok eladasiAdatok, IEnumerable<SzallitolevelMentettTetelModositas> modositasok)
        {
            // Copies the new paid amounts of modified items into the worksheet's fizetett_osszeg
            // column; does nothing when the table or the column is missing.
            DataTable tetelTabla = eladasiAdatok?.TetelTabla;
            if (tetelTabla == null || !tetelTabla.Columns.Contains("fizetett_osszeg"))
                return;

            // Amounts are summed per item id. Example: two modifications for item 7 with 1200 and
            // 300 give 1500. Modifications with a null paid amount are skipped, so their worksheet
            // rows keep the old value.
            Dictionary<int, decimal> fizetettTetelenkent = new Dictionary<int, decimal>();
            foreach (SzallitolevelMentettTetelModositas modositas in modositasok ?? Enumerable.Empty<SzallitolevelMentettTetelModositas>())
            {
                if (!modositas.UjFizetettOsszeg.HasValue)
                    continue;

                fizetettTetelenkent.TryGetValue(modositas.BizonylatSorId, out decimal osszeg);
                fizetettTetelenkent[modositas.BizonylatSorId] = osszeg + modositas.UjFizetettOsszeg.Value;
            }

            // Only live worksheet rows with a saved item id that appears in the sums are
            // overwritten.
            foreach (DataRow sor in tetelTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted)
                    continue;

                int tetelAzonosito;
                if (!MunkalapUzletiLogika.TryMentettSzallitolevelTetelAzonosito(sor, out tetelAzonosito))
                    continue;

                decimal fizetett;
                if (fizetettTetelenkent.TryGetValue(tetelAzonosito, out fizetett))
                    sor["fizetett_osszeg"] = fizetett;
            }
        }

        /// <summary>
        /// Rereads payment status, the unknown-payment flag and the current debt of the worksheet's
        /// note from tranzakciok; without a DataSet, a note id or the table it does nothing.
        /// </summary>
        private static void FrissitSzallitolevelFizetettsegiAllapotot(
            DataSet adatbazis,
            EladasiMunkalapAdatok eladasiAdatok)
        {
            if (adatbazis == null || !(eladasiAdatok?.SzallitolevelId.HasValue ?? false))
                return;

            DataTable tranzakciokTabla = adatbazis.Tables["tranzakciok"];
            if (tranzakciokTabla == null)
                return;

            int szallitolevelId = eladasiAdatok.SzallitolevelId.Value;
            eladasiAdatok.SzallitolevelFizetesiAllapot = SzallitolevelBizonylatKezelo.FizetesiAllapot(tranzakciokTabla, szallitolevelId);
            eladasiAdatok.SzallitolevelFizetettsegIsmeretlen = SzallitolevelBizonylatKezelo.VanIsmeretlenFizetettseg(tranzakciokTabla, szallitolevelId);
            eladasiAdatok.SzallitolevelAktualisTartozas = SzallitolevelBizonylatKezelo.AktualisTartozas(tranzakciokTabla, szallitolevelId);
        }

        /// <summary>
        /// Returns the list of problems that block a save; an empty list means the worksheet may be
        /// saved. The first three checks end the run early, and the remaining checks collect every
        /// row's errors.
        /// </summary>
        public static List<string> EllenorizMentest(EladasiMunkalapAdatok eladasiAdatok, DataTable leltar)
        {
            List<string> hibak = new List<string>();
            if (eladasiAdatok == null)
            {
                hibak.Add("Nincs aktív eladás.");
                return hibak;
            }

            // A table whose rows are all deleted counts as having no items, just like a missing
            // table; All is also true for a table with no rows.
            if (eladasiAdatok.TetelTabla == null || eladasiAdatok.TetelTabla.Rows.Cast<DataRow>().All(sor => sor.RowState == DataRowState.Deleted))
            {
                hibak.Add("Nincs rögzíthető tétel.");
                return hibak;
            }

            if (leltar == null)
            {
                hibak.Add("Hiányzik a leltar tábla.");
                return hibak;
            }

            // Shared per-row checks come from BizonylatTranzakcioMentesKezelo and are listed
            // first, before the gross price and VAT checks below.
            hibak.AddRange(BizonylatTranzakcioMentesKezelo.EllenorizKozvetlenBizonylatSorokat(
                eladasiAdatok.TetelTabla.Rows.Cast<DataRow>(),
                leltar));

            foreach (DataRow sor in eladasiAdatok.TetelTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted)
                    continue;

                string sorNev = BizonylatTranzakcioMentesKezelo.SorNev(sor);
                if (sor.IsNull("BRUTTO"))
                {
                    hibak.Add(sorNev + ": hiányzik a bruttó egységár.");
                }
                else
                {
                    try
                    {
                        // The converted value is thrown away; only whether the conversion succeeds
                        // matters, and any exception counts as a bad price.
                        _ = Convert.ToDecimal(sor["BRUTTO"]);
                    }
                    catch
                    {
                        hibak.Add(sorNev + ": hibás bruttó egységár.");
                    }
                }

                // The VAT check runs only for rows with a product id whose product is found in
                // leltar; a product that is not found adds no error here.
                if (!sor.IsNull("sorsz"))
                {
                    DataRow leltarSor = leltar.Rows.Find(Convert.ToInt32(sor["sorsz"]));
                    decimal afaSzazalek;
                    if (leltarSor != null && !AfaKezelo.TryAfaSzazalek(leltarSor, out afaSzazalek))
                        hibak.Add(sorNev + ": hibás vagy hiányzó áfaérték.");
                }
            }

            return hibak;
        }

        /// <summary>
        /// Reduces leltar stock for each new worksheet row and records each product's state before
        /// its first change. All three arguments are required; a missing product or bad VAT data
        /// throws and leaves earlier rows already reduced.
        /// </summary>
        public static void CsokkentiKeszletet(
            IEnumerable<DataRow> bizonylatSorok,
            DataTable leltar,
            List<DataRowAllapotPillanatkep> eredetiTermekAllapotok)
        {
            if (bizonylatSorok == null)
                throw new ArgumentNullException(nameof(bizonylatSorok));
            if (leltar == null)
                throw new ArgumentNullException(nameof(leltar));
            if (eredetiTermekAllapotok == null)
                throw new ArgumentNullException(nameof(eredetiTermekAllapotok));

            foreach (DataRow sor in bizonylatSorok)
            {
                // The worksheet's sorsz column holds the product id used as the leltar key, and
                // mennyiség holds the sold amount.
                int termekId = Convert.ToInt32(sor["sorsz"]);
                decimal mennyiseg = Convert.ToDecimal(sor["mennyiség"]);
                DataRow leltarSor = leltar.Rows.Find(termekId);
                decimal afaSzazalek;
                if (leltarSor == null || !AfaKezelo.TryAfaSzazalek(leltarSor, out afaSzazalek))
                    throw new InvalidOperationException("A mentés közben érvénytelen termék- vagy áfaadat került elő.");

                // The state is recorded only once per product row, so several rows of one product
                // keep the state from before the first reduction.
                if (!eredetiTermekAllapotok.Any(allapot => ReferenceEquals(allapot.Sor, leltarSor)))
                    eredetiTermekAllapotok.Add(DataRowAllapotKezelo.Rogzit(leltarSor));

                // Only stock-managed products lose stock. Example: mennyi 10 and quantity 3 give
                // 7; other products keep their mennyi but are still recorded.
                if (TermekKeszletkezelesKezelo.Keszletkezelt(leltarSor))
                {
                    leltarSor["mennyi"] = Convert.ToDecimal(leltarSor["mennyi"]) - mennyiseg;
                }
            }
        }

        /// <summary>
        /// Overload without the document-number counter; it passes null for that state.
        /// </summary>
        public static void VisszagorgetUjSzallitolevelMentest(
            DataRow ujSzallitolevelSor,
            IEnumerable<DataRow> ujTranzakcioSorok,
            IEnumerable<DataRowAllapotPillanatkep> eredetiTermekAllapotok,
            KulcsosDataRowAllapotPillanatkep szallitolevelIdAllapot,
            KulcsosDataRowAllapotPillanatkep tranzakcioIdAllapot)
        {
            VisszagorgetUjSzallitolevelMentest(ujSzallitolevelSor, ujTranzakcioSorok, eredetiTermekAllapotok, szallitolevelIdAllapot, tranzakcioIdAllapot, null);
        }

        /// <summary>
        /// Undoes a failed new-note save: first removes the new transaction rows and then the new
        /// header, then restores product rows and the id and document-number counters.
        /// </summary>
        public static void VisszagorgetUjSzallitolevelMentest(
            DataRow ujSzallitolevelSor,
            IEnumerable<DataRow> ujTranzakcioSorok,
            IEnumerable<DataRowAllapotPillanatkep> eredetiTermekAllapotok,
            KulcsosDataRowAllapotPillanatkep szallitolevelIdAllapot,
            KulcsosDataRowAllapotPillanatkep tranzakcioIdAllapot,
            KulcsosDataRowAllapotPillanatkep szallitolevelSorszamAllapot)
        {
            BizonylatTranzakcioMentesKezelo.TorliUjSorokat(ujTranzakcioSorok);
            // The header is wrapped in an array because TorliUjSorokat takes a sequence of rows.
            BizonylatTranzakcioMentesKezelo.TorliUjSorokat(new[] { ujSzallitolevelSor });

            // Product states are restored in list order; a null list is treated as empty.
            foreach (DataRowAllapotPillanatkep allapot in eredetiTermekAllapotok ?? Enumerable.Empty<DataRowAllapotPillanatkep>())
                DataRowAllapotKezelo.Visszaallit(allapot);

            DataRowAllapotKezelo.Visszaallit(szallitolevelIdAllapot);
            DataRowAllapotKezelo.Visszaallit(tranzakcioIdAllapot);
            // A lefoglalt szállítólevél-sorszám számlálóját is visszaállítjuk.
            DataRowAllapotKezelo.Visszaallit(szallitolevelSorszamAllapot);
        }

        /// <summary>
        /// Restores the recorded header state of an existing note.
        /// </summary>
        public static void VisszagorgetSzallitolevelAdatModositast(DataRowAllapotPillanatkep szallitolevelSorAllapot)
        {
            DataRowAllapotKezelo.Visszaallit(szallitolevelSorAllapot);
        }

        /// <summary>
        /// Undoes a failed edit of an existing note: removes new transactions, restores products
        /// and the header, then the tranzakcio_id counter. Deleted or modified saved transactions
        /// are not handled here; the caller restores them separately.
        /// </summary>
        public static void VisszagorgetSzallitolevelUjTetelekMenteset(
            DataRowAllapotPillanatkep szallitolevelSorAllapot,
            IEnumerable<DataRow> ujTranzakcioSorok,
            IEnumerable<DataRowAllapotPillanatkep> eredetiTermekAllapotok,
            KulcsosDataRowAllapotPillanatkep tranzakcioIdAllapot)
        {
            BizonylatTranzakcioMentesKezelo.TorliUjSorokat(ujTranzakcioSorok);

            foreach (DataRowAllapotPillanatkep allapot in eredetiTermekAllapotok ?? Enumerable.Empty<DataRowAllapotPillanatkep>())
                DataRowAllapotKezelo.Visszaallit(allapot);

            VisszagorgetSzallitolevelAdatModositast(szallitolevelSorAllapot);
            DataRowAllapotKezelo.Visszaallit(tranzakcioIdAllapot);
        }

        /// <summary>
        /// Returns the live worksheet rows not yet saved as transactions, judged by
        /// MunkalapUzletiLogika.MentettTranzakcioSor; a missing worksheet or table gives an empty
        /// list.
        /// </summary>
        public static List<DataRow> UjMentendoSorok(EladasiMunkalapAdatok eladasiAdatok)
        {
            if (eladasiAdatok == null || eladasiAdatok.TetelTabla == null)
                return new List<DataRow>();

            return eladasiAdatok.TetelTabla.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted && !MunkalapUzletiLogika.MentettTranzakcioSor(sor))
                .ToList();
        }

        /// <summary>
        /// Builds a separate worksheet holding only the given rows, so validation can look at them
        /// alone. A missing source table or a null sequence throws.
        /// </summary>
        public static EladasiMunkalapAdatok BizonylatUjSorokbol(EladasiMunkalapAdatok forrasEladasiAdatok, IEnumerable<DataRow> sorok)
        {
            if (forrasEladasiAdatok == null || forrasEladasiAdatok.TetelTabla == null)
                throw new ArgumentNullException(nameof(forrasEladasiAdatok));
            if (sorok == null)
                throw new ArgumentNullException(nameof(sorok));

            // Clone copies only the table schema; ImportRow then copies each row with its values
            // and state, leaving the source rows untouched.
            DataTable szamlaTabla = forrasEladasiAdatok.TetelTabla.Clone();
            foreach (DataRow sor in sorok)
                szamlaTabla.ImportRow(sor);

            // The copy gets a new GUID string as its second constructor argument.
            return new EladasiMunkalapAdatok(szamlaTabla, Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Restores recorded states after a failed merge of notes: transaction rows first, then
        /// header rows; null sequences are treated as empty.
        /// </summary>
        public static void VisszagorgetSzallitolevelekOsszevonasat(
            IEnumerable<DataRowAllapotPillanatkep> eredetiTranzakcioAllapotok,
            IEnumerable<DataRowAllapotPillanatkep> eredetiFejlecAllapotok)
        {
            foreach (DataRowAllapotPillanatkep allapot in eredetiTranzakcioAllapotok ?? Enumerable.Empty<DataRowAllapotPillanatkep>())
                DataRowAllapotKezelo.Visszaallit(allapot);

            foreach (DataRowAllapotPillanatkep allapot in eredetiFejlecAllapotok ?? Enumerable.Empty<DataRowAllapotPillanatkep>())
                DataRowAllapotKezelo.Visszaallit(allapot);
        }

        public static bool ErvenyesElviteliRendezes(string rendezes)
        {
            // Only the exact, case-sensitive values "keszpenz" and "hitel" are valid; null, empty
            // text or other casing give false.
            return string.Equals(rendezes, "keszpenz", StringComparison.Ordinal) ||
                   string.Equals(rendezes, "hitel", StringComparison.Ordinal);
        }
    }
}
