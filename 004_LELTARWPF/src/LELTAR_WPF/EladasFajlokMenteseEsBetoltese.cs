/*
 * Validates sale rows on a worksheet against the inventory table, numbers them, and writes them as
 * transaction rows, and it also computes how a worksheet changes a product's stock.
 * TryKeszitEladasiTerv turns worksheet rows into EladasiTetelTerv entries.
 * ElokeszitMentesiAzonositokat then reserves the first transaction ID and fills BizonylatSorId on
 * each entry, because MentiEladasiTranzakciokat rejects entries without both. After saving,
 * BeallitKovetkezoMentesiAzonositokat moves the counter past the IDs that were used.
 * EladasKeszletKezelo reads the EladasiMunkalapAdatok state of an open worksheet to compute the
 * pending stock change and the stock left after the sale.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// State of one open sales worksheet: its item table and ID, the linked delivery note and
    /// partner, and the discount and note. The Mentett* values keep what was last saved, and the
    /// two ID sets mark saved delivery-note items to delete or update.
    /// </summary>
    internal sealed class EladasiMunkalapAdatok
    {
        internal string PiszkozatKulcs { get; set; }
        internal DataTable TetelTabla { get; }
        internal string Id { get; }
        internal int? SzallitolevelId { get; set; }
        internal int? PartnerId { get; set; }
        internal string PartnerNev { get; set; }
        internal bool SzallitolevelFizetettsegIsmeretlen { get; set; }
        internal decimal SzallitolevelUtolagosBefizetesOsszeg { get; set; }
        internal decimal SzallitolevelAktualisTartozas { get; set; }
        internal int? UjSzallitolevelJovahagyottPartnerId { get; set; }
        internal int? MentettPartnerId { get; set; }
        internal decimal AltalanosKedvezmenySzazalek { get; set; }
        internal decimal? MentettAltalanosKedvezmenySzazalek { get; set; }
        internal string SzallitolevelMegjegyzes { get; set; } = "";
        internal string UjTetelElviteliRendezes { get; set; } = "";
        internal string SzallitolevelFizetesiAllapot { get; set; } = "";
        internal string MentettSzallitolevelMegjegyzes { get; set; } = "";
        internal HashSet<int> TorlendoMentettSzallitolevelTetelAzonositok { get; } = new HashSet<int>();
        internal HashSet<int> ModositottMentettSzallitolevelTetelAzonositok { get; } = new HashSet<int>();
        internal EladasiMunkalapAdatok(DataTable tetelTabla, string id,
                                       int? szallitolevelId = null, int? partnerId = null, string partnerNev = "")
        {
            TetelTabla = tetelTabla;
            Id = id;
            SzallitolevelId = szallitolevelId;
            PartnerId = partnerId;
            // A null partner name is stored as an empty string, so readers never see null here.
            PartnerNev = partnerNev ?? "";
            // The saved partner is recorded only when the worksheet is opened for an existing
            // delivery note; a new worksheet starts with no saved partner.
            MentettPartnerId = szallitolevelId.HasValue ? partnerId : null;
        }
    }

    
    /// <summary>
    /// One planned transaction line. BizonylatSorId stays 0 until KiosztBizonylatSorAzonositokat
    /// numbers the plan.
    /// </summary>
    internal sealed class EladasiTetelTerv
    {
        public DataRow EredetiSor { get; set; }
        public int TermekId { get; set; }
        public decimal Mennyiseg { get; set; }
        public int BizonylatSorId { get; set; }
    }

    internal static class EladasiTetelTervKezelo
    {
        /// <summary>
        /// Shorthand that allows only positive quantities.
        /// </summary>
        public static bool TryKeszitEladasiTerv(DataTable leltar, IEnumerable<DataRow> eladasiSorok, out List<EladasiTetelTerv> terv, out string hiba)
        {
            return TryKeszitEladasiTerv(leltar, eladasiSorok, false, out terv, out hiba);
        }

        /// <summary>
        /// Checks the whole inventory table first and then each sale row, and stops at the first
        /// problem with false and a message. On failure, terv can already hold the rows accepted
        /// before the problem.
        /// </summary>
        public static bool TryKeszitEladasiTerv(DataTable leltar, IEnumerable<DataRow> eladasiSorok,
            bool elojelesMennyisegEngedelyezett, out List<EladasiTetelTerv> terv, out string hiba)
        {
            terv = new List<EladasiTetelTerv>();
            hiba = "";
            if (leltar == null) { hiba = "Hiányzik a leltar tábla."; return false; }
            if (!leltar.Columns.Contains("azonosito") || !leltar.Columns.Contains("mennyi")) { hiba = "A leltar táblából hiányzik a termékazonosító vagy a készlet."; return false; }
            // Only positive product IDs go in here, so a sale row that points to ID 0 or a
            // negative ID fails the lookup below.
            var ismertTermekek = new HashSet<int>();
            foreach (DataRow termek in leltar.Rows)
            {
                // Deleted rows and rows without an ID are skipped, not reported as errors.
                if (termek.RowState == DataRowState.Deleted || termek.IsNull("azonosito"))
                {
                    continue;
                }

                try
                {
                    int termekId = Convert.ToInt32(termek["azonosito"]);
                    // A stock-managed product must have a stock value that converts to decimal.
                    // Otherwise the exception is caught below and becomes the shared error
                    // message.
                    bool keszletkezelt = LELTAR.Shared.TermekKeszletkezelesKezelo.Keszletkezelt(termek);
                    if (keszletkezelt)
                    {
                        if (termek.IsNull("mennyi"))
                        {
                            throw new InvalidOperationException();
                        }
                        // The result is discarded. The call is there only so that a value that
                        // can't be converted throws.
                        Convert.ToDecimal(termek["mennyi"]);
                    }
                    if (termekId > 0)
                    {
                        ismertTermekek.Add(termekId);
                    }
                }
                catch
                {
                    hiba = "Hibás termékazonosító vagy készlet található a leltárban.";
                    return false;
                }
            }

            // A null sequence counts as empty, and null or deleted rows are dropped. ToList takes
            // a snapshot before the rows are read.
            foreach (DataRow sor in (eladasiSorok ?? Enumerable.Empty<DataRow>()).Where(d => d != null && d.RowState != DataRowState.Deleted).ToList())
            {
                // One incomplete row aborts the whole plan instead of being skipped.
                if (sor.Table == null || !sor.Table.Columns.Contains("sorsz") || !sor.Table.Columns.Contains("mennyiség") || sor.IsNull("sorsz") || sor.IsNull("mennyiség"))
                {
                    hiba = "Hiányos eladási sor miatt nem készíthető mentési terv.";
                    return false;
                }

                int termekId;
                decimal mennyiseg;
                try
                {
                    termekId = Convert.ToInt32(sor["sorsz"]);
                    mennyiseg = Convert.ToDecimal(sor["mennyiség"]);
                }
                catch
                {
                    hiba = "Hibás termékazonosító vagy mennyiség miatt nem készíthető mentési terv.";
                    return false;
                }

                // Zero is always rejected. A negative quantity passes only when the flag allows
                // signed amounts, as for receipts. For example, -2 fails with "must be positive"
                // when the flag is false and is accepted when it is true.
                if (termekId <= 0
                    || mennyiseg == 0m
                    || (!elojelesMennyisegEngedelyezett && mennyiseg < 0m))
                {
                    hiba = elojelesMennyisegEngedelyezett
                        ? "A nyugtatétel mennyisége nem lehet nulla."
                        : "Az eladási mennyiségnek pozitívnak kell lennie.";
                    return false;
                }
                if (!ismertTermekek.Contains(termekId)) { hiba = "Az eladási sorhoz tartozó termék nem található a leltárban."; return false; }
                // BizonylatSorId is left at 0 here; numbering happens in a separate step.
                terv.Add(new EladasiTetelTerv { EredetiSor = sor, TermekId = termekId, Mennyiseg = mennyiseg });
            }

            return true;
        }

        public static int TranzakciokSzama(IEnumerable<EladasiTetelTerv> terv)
        {
            // Counts only non-null entries, so a null plan gives 0 and no transaction ID is
            // reserved.
            return (terv ?? Enumerable.Empty<EladasiTetelTerv>()).Count(eladasiTerv => eladasiTerv != null);
        }
    }

    internal static class EladasiTranzakcioMentesKezelo
    {
        /// <summary>
        /// Adds one transaction row per plan, with consecutive IDs starting at elsoTranzakcioId.
        /// Each row also goes into ujTranzakcioSorok, and the method returns pairs of worksheet row
        /// and document row ID. Any invalid plan throws, and rows added before it stay in the table
        /// and in the list.
        /// </summary>
        internal static List<KeyValuePair<DataRow, int>> MentiEladasiTranzakciokat(
            DataTable tranzakciokTabla, DataTable leltar,
            IEnumerable<EladasiTetelTerv> eladasiTervek,
            string kapcsoltTipus, int kapcsoltId, DateTime idopont, string elviteliRendezes,
            int elsoTranzakcioId, List<DataRow> ujTranzakcioSorok)
        {
            if (tranzakciokTabla == null || leltar == null)
            {
                throw new InvalidOperationException("Hiányzik az eladási tranzakció mentéséhez szükséges adatbázistábla.");
            }

            if (ujTranzakcioSorok == null)
            {
                throw new ArgumentNullException(nameof(ujTranzakcioSorok));
            }

            var bizonylatSorKovetok = new List<KeyValuePair<DataRow, int>>();
            int kovetkezoId = elsoTranzakcioId;
            // The case-insensitive "nyugta" check lets receipts carry negative quantities,
            // matching the signed option of the plan builder.
            bool nyugta = string.Equals(kapcsoltTipus, "nyugta", StringComparison.OrdinalIgnoreCase);
            foreach (EladasiTetelTerv eladasiTerv in eladasiTervek ?? Enumerable.Empty<EladasiTetelTerv>())
            {
                // The plan must already be numbered. A zero BizonylatSorId or a zero starting ID
                // (returned by ElokeszitMentesiAzonositokat when the count is zero) throws here.
                if (eladasiTerv == null || eladasiTerv.EredetiSor == null
                    || eladasiTerv.BizonylatSorId <= 0 || eladasiTerv.Mennyiseg == 0m
                    || (!nyugta && eladasiTerv.Mennyiseg < 0m) || kovetkezoId <= 0)
                {
                    throw new InvalidOperationException("Hiányos eladási tranzakcióterv került mentésre.");
                }

                DataRow eredetiSor = eladasiTerv.EredetiSor;
                // Rows.Find looks up by primary key, so the inventory table needs one defined.
                DataRow termek = leltar.Rows.Find(eladasiTerv.TermekId);
                if (termek == null || !AfaKezelo.TryAfaSzazalek(termek, out decimal afa))
                {
                    throw new InvalidOperationException("Az eladás mentése közben érvénytelen termék- vagy áfaadat került elő.");
                }

                if (!eredetiSor.Table.Columns.Contains("BRUTTO") || eredetiSor.IsNull("BRUTTO"))
                {
                    throw new InvalidOperationException("Az eladás mentéséhez hiányzik a bruttó egységár.");
                }
                decimal brutto = Convert.ToDecimal(eredetiSor["BRUTTO"]);
                // Reverse-charge rows pass "FAD" both to the net price calculation and to the
                // stored afa_jelleg, so the two always agree.
                bool forditottAfa = AfaJellegKezelo.MunkalapForditottAfa(eredetiSor);
                decimal netto = AfaJellegKezelo.NettoEgysegarFelszamitottArbol(
                    brutto, afa, forditottAfa ? "FAD" : "");

                DataRow tranzakcio = tranzakciokTabla.NewRow();
                tranzakcio["tranzakcio_id"] = kovetkezoId;
                tranzakcio["kapcsolt_tipus"] = kapcsoltTipus;
                tranzakcio["kapcsolt_id"] = kapcsoltId;
                tranzakcio["idopont"] = idopont;
                tranzakcio["termek_id"] = eladasiTerv.TermekId;
                tranzakcio["termek_nev"] = eredetiSor.Table.Columns.Contains("nev") && !eredetiSor.IsNull("nev") ? eredetiSor["nev"].ToString() : "";
                bool keszletkezelt = LELTAR.Shared.TermekKeszletkezelesKezelo.Keszletkezelt(termek);
                // A stock-managed product gets the negated quantity: selling 3 records -3, and a
                // receipt line of -2 records +2. A product without stock management records 0.
                tranzakcio["keszletvaltozas"] = keszletkezelt ? -eladasiTerv.Mennyiseg : 0m;
                tranzakcio["mennyiseg"] = eladasiTerv.Mennyiseg;
                tranzakcio["me"] = termek.IsNull("me") ? "" : termek["me"].ToString();
                tranzakcio["afa"] = afa;
                tranzakcio["afa_jelleg"] = forditottAfa ? "FAD" : "";
                tranzakcio["netto_egysegar"] = netto;
                tranzakcio["netto_beszerzesi_egysegar"] = DBNull.Value;
                tranzakcio["brutto_egysegar"] = brutto;
                tranzakcio["megjegyzes"] = eredetiSor.Table.Columns.Contains("megjegyzes") && !eredetiSor.IsNull("megjegyzes")
                    ? eredetiSor["megjegyzes"].ToString()
                    : "";
                tranzakcio["elviteli_rendezes"] = elviteliRendezes;
                tranzakcio["bizonylat_sor_id"] = eladasiTerv.BizonylatSorId;
                // Copies the original price and the per-row discount flag before the row is added
                // to the table.
                RairKedvezmenyAllapotot(tranzakcio, eredetiSor);
                tranzakciokTabla.Rows.Add(tranzakcio);
                ujTranzakcioSorok.Add(tranzakcio);
                bizonylatSorKovetok.Add(new KeyValuePair<DataRow, int>(eredetiSor, eladasiTerv.BizonylatSorId));
                // With a first ID of 100 and three plans, the rows get 100, 101 and 102.
                kovetkezoId++;
            }

            return bizonylatSorKovetok;
        }

        /// <summary>
        /// Elkülöníti a listaár-visszaállításhoz szükséges eredeti árat és
        /// a sor-specifikus kedvezménytagot.
        /// </summary>
        internal static void RairKedvezmenyAllapotot(DataRow tranzakcioSor, DataRow munkalapSor)
        {
            // Does nothing when either row or its table is missing. Each field below is written
            // only if the transaction table has that column.
            if (tranzakcioSor?.Table == null || munkalapSor?.Table == null)
            {
                return;
            }
            if (tranzakcioSor.Table.Columns.Contains("eredeti_brutto_egysegar"))
            {
                decimal? eredeti = MunkalapUzletiLogika.SorEredetiBruttoEgysegar(munkalapSor);
                // A missing original price is stored as DBNull, not as zero.
                tranzakcioSor["eredeti_brutto_egysegar"] = eredeti.HasValue ? eredeti.Value : DBNull.Value;
            }
            if (tranzakcioSor.Table.Columns.Contains("kedvezmeny_egyedi"))
            {
                tranzakcioSor["kedvezmeny_egyedi"] = MunkalapUzletiLogika.EgyediKedvezmenyuSor(munkalapSor);
            }
        }

        /// <summary>
        /// The transaction count and first transaction ID reserved for one save;
        /// BeallitKovetkezoMentesiAzonositokat needs both.
        /// </summary>
        internal sealed class EladasiMentesAzonositok
        {
            public int TranzakcioDarab { get; set; }
            public int ElsoTranzakcioId { get; set; }
        }

        /// <summary>
        /// Changes the passed plans: it sets BizonylatSorId on each non-null entry, numbering from
        /// one above the highest existing document row ID.
        /// </summary>
        internal static EladasiMentesAzonositok ElokeszitMentesiAzonositokat(
            DataTable idSzamlalokTabla, DataTable tranzakciokTabla,
            IList<EladasiTetelTerv> eladasiTerv)
        {
            var azonositok = new EladasiMentesAzonositok
            {
                TranzakcioDarab = EladasiTetelTervKezelo.TranzakciokSzama(eladasiTerv)
            };
            // With no plans, the counter is not consulted and the first ID stays 0.
            azonositok.ElsoTranzakcioId = azonositok.TranzakcioDarab == 0
                ? 0
                : IdSzamlaloKezelo.KovetkezoId(idSzamlalokTabla, "tranzakcio_id", tranzakciokTabla, "tranzakcio_id");
            KiosztBizonylatSorAzonositokat(eladasiTerv, KovetkezoBizonylatSorId(tranzakciokTabla));
            return azonositok;
        }

        /// <summary>
        /// Run after the rows are saved. For example, first ID 100 and 3 rows set the counter to
        /// 103. A zero count leaves the counter unchanged.
        /// </summary>
        internal static void BeallitKovetkezoMentesiAzonositokat(DataTable idSzamlalokTabla,
                                                                 EladasiMentesAzonositok azonositok)
        {
            if (azonositok.TranzakcioDarab > 0)
            {
                IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, "tranzakcio_id",
                    azonositok.ElsoTranzakcioId + azonositok.TranzakcioDarab);
            }
        }

        internal static void KiosztBizonylatSorAzonositokat(IEnumerable<EladasiTetelTerv> eladasiTerv,
            int elsoBizonylatSorId)
        {
            int kovetkezo = elsoBizonylatSorId;
            // Null entries are skipped without using up a number, so the non-null entries get
            // consecutive IDs.
            foreach (EladasiTetelTerv terv in eladasiTerv ?? Enumerable.Empty<EladasiTetelTerv>())
            {
                if (terv == null) { continue; }
                terv.BizonylatSorId = kovetkezo;
                kovetkezo++;
            }
        }

        /// <summary>
        /// Returns the highest bizonylat_sor_id plus one, ignoring deleted rows and values that
        /// can't be converted. For example, existing 4 and 9 give 10. A missing table, a missing
        /// column or no values gives 1.
        /// </summary>
        internal static int KovetkezoBizonylatSorId(DataTable tranzakciokTabla)
        {
            int kovetkezo = 1;
            if (tranzakciokTabla == null || !tranzakciokTabla.Columns.Contains("bizonylat_sor_id"))
            {
                return kovetkezo;
            }

            foreach (DataRow sor in tranzakciokTabla.Rows)
            {
                if (sor.RowState != DataRowState.Deleted && !sor.IsNull("bizonylat_sor_id"))
                {
                    try
                    {
                        int azonosito = Convert.ToInt32(sor["bizonylat_sor_id"]);
                        if (azonosito >= kovetkezo) { kovetkezo = azonosito + 1; }
                    }
                    catch { }
                }
            }
            return kovetkezo;
        }
    }

    internal static class EladasKeszletKezelo
    {
        // Eladások és szállítólevélen rögzített készletváltozások összesítése.
        // Egy-egy eladási sor szerkesztése esetén felülírja az adott sor mennyiségét.
        internal static decimal FuggoKeszletvaltozas(
            EladasiMunkalapAdatok adatok,
            DataTable tranzakciok,
            int termekId,
            DataRow szerkesztettSor = null,
            decimal? szerkesztettMennyiseg = null)
        {
            // Adds up the quantities of every live worksheet row for this product, using the
            // edited quantity for the row being edited. For example, rows of 2 and 3 with the
            // second edited to 5 give 7.
            decimal eladasokMennyiseg = adatok.TetelTabla.Rows
                .Cast<DataRow>()
                .Where(s => s.RowState != DataRowState.Deleted
                         && !s.IsNull("sorsz")
                         && Convert.ToInt32(s["sorsz"]) == termekId)
                .Sum(s => s == szerkesztettSor && szerkesztettMennyiseg.HasValue
                       ? szerkesztettMennyiseg.Value
                       : Convert.ToDecimal(s["mennyiség"]));

            // Counted only when the worksheet belongs to a delivery note and a transaction table
            // is given. It sums the stored stock changes of that note's transactions for this
            // product.
            decimal szallitolevelMennyiseg = adatok.SzallitolevelId.HasValue && tranzakciok != null
                ? tranzakciok.Rows
                    .Cast<DataRow>()
                    .Where(s => s.RowState != DataRowState.Deleted
                             && Equals(s["kapcsolt_tipus"], "szallitolevel")
                             && !s.IsNull("kapcsolt_id")
                             && Convert.ToInt32(s["kapcsolt_id"]) == adatok.SzallitolevelId.Value
                             && !s.IsNull("termek_id")
                             && Convert.ToInt32(s["termek_id"]) == termekId)
                    .Sum(s => Convert.ToDecimal(s["keszletvaltozas"]))
                : 0m;

            // Both sums are negated. For example, worksheet 7 and saved note changes of -4 give -7
            // + 4 = -3.
            return -eladasokMennyiseg - szallitolevelMennyiseg;
        }

        internal static decimal? TranzakcioUtaniKeszlet(
            DataRow termek,
            EladasiMunkalapAdatok adatok,
            DataRow szerkesztettSor = null,
            decimal? szerkesztettMennyiseg = null)
        {
            // Returns no value when the product is missing, deleted, not stock-managed, or has no
            // stock.
            if (termek == null || termek.RowState == DataRowState.Deleted
                || !LELTAR.Shared.TermekKeszletkezelesKezelo.Keszletkezelt(termek)
                || termek.IsNull("mennyi"))
            {
                return null;
            }
            // When the edited row belongs to this product but no new quantity is given, the result
            // is left undefined rather than computed from the old value.
            bool szerkesztetlenNyugtaSor = szerkesztettSor != null
                && szerkesztettSor.RowState != DataRowState.Detached
                && szerkesztettSor.RowState != DataRowState.Deleted
                && Equals(szerkesztettSor["sorsz"], termek["azonosito"])
                && !szerkesztettMennyiseg.HasValue;
            if (szerkesztetlenNyugtaSor)
            {
                return null;
            }
            // The transaction table is looked up by name in the product row's DataSet. Without
            // one, the delivery-note part is 0.
            decimal servervaltozas = FuggoKeszletvaltozas(
                adatok,
                termek.Table.DataSet?.Tables["tranzakciok"],
                Convert.ToInt32(termek["azonosito"]),
                szerkesztettSor,
                szerkesztettMennyiseg);
            // For example, stock 10 with a pending change of -3 gives 7.
            return Convert.ToDecimal(termek["mennyi"]) + servervaltozas;
        }
    }
}
