/*
 * Validates a direct sale document, either a receipt ("Nyugta") or an invoice ("Számla"), built
 * from a worksheet's item rows, and saves it into an in-memory DataSet before calling a persist
 * action supplied by the caller. LezarKozvetlenBizonylatot drives the chain: type and payment
 * check, worksheet check, schema and row checks, building a sale plan, then the save. The save
 * first snapshots the id counters, then lowers stock while recording the original values in a
 * shared KozvetlenBizonylatMentesAllapot, adds transaction rows and a header row with a reserved
 * document number, and undoes all of this through that state object on any exception. Validation
 * failures come back in the nested result classes; exceptions are thrown only for missing
 * arguments or broken save-time data. Separate rollback helpers serve delivery-note saves and
 * plain stock restores.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Stateless helpers; every piece of data lives in the DataTables passed in or in the result
    /// objects returned.
    /// </summary>
    internal static class BizonylatTranzakcioMentesKezelo
    {
        /// <summary>
        /// Matches both strings ordinally, so case and spelling must be exact: "nyugta" or a null
        /// group gives "Ismeretlen bizonylattípus." and a stop before the payment mode is looked
        /// at. For example, ("Nyugta", "atutalas") gives a valid type with an invalid payment mode
        /// and the receipt-specific message.
        /// </summary>
        public static KozvetlenBizonylatTipusEredmeny EllenorizKozvetlenBizonylatTipustEsFizetesiModot(
            string bizonylatCsoport,
            string fizetesiMod)
        {
            KozvetlenBizonylatTipusEredmeny eredmeny = new KozvetlenBizonylatTipusEredmeny();
            eredmeny.NyugtaKeszult = string.Equals(bizonylatCsoport, "Nyugta", System.StringComparison.Ordinal);
            eredmeny.SzamlaKeszult = string.Equals(bizonylatCsoport, "Számla", System.StringComparison.Ordinal);
            // At most one of the two flags can be true, since the group string can equal only one
            // literal.
            eredmeny.ErvenyesBizonylatTipus = eredmeny.NyugtaKeszult || eredmeny.SzamlaKeszult;

            if (!eredmeny.ErvenyesBizonylatTipus)
            {
                eredmeny.HibaUzenet = "Ismeretlen bizonylattípus.";
                return eredmeny;
            }

            // Receipts accept only "keszpenz" and "bankkartya"; invoices also accept "atutalas". A
            // null payment mode matches none of these.
            bool bizonylatCsoportEnged = string.Equals(fizetesiMod, "keszpenz", System.StringComparison.Ordinal)
                || string.Equals(fizetesiMod, "bankkartya", System.StringComparison.Ordinal)
                || (eredmeny.SzamlaKeszult && string.Equals(fizetesiMod, "atutalas", System.StringComparison.Ordinal));
            eredmeny.ErvenyesFizetesiMod = bizonylatCsoportEnged;

            if (!eredmeny.ErvenyesFizetesiMod)
            {
                // When the type is valid but the payment mode is not, the message is chosen by
                // document type, so it lists only the modes that type allows.
                eredmeny.HibaUzenet = eredmeny.NyugtaKeszult
                    ? "A nyugtához készpénz vagy bankkártya fizetési mód kell."
                    : "A számlához készpénz, bankkártya vagy átutalás fizetési mód kell.";
            }

            return eredmeny;
        }

        /// <summary>
        /// Runs its checks in a fixed order and stops at the first failure: the worksheet must
        /// exist (and still be in the open list), must not be tied to a delivery note, must have an
        /// item table, must have at least one live row, and an invoice needs a partner. Ervenyes
        /// starts false and turns true only after every check has passed. On success MentendoSorok
        /// holds the live rows in table order.
        /// </summary>
        public static KozvetlenBizonylatMunkalapEredmeny EllenorizKozvetlenBizonylatMunkalapot(
            EladasiMunkalapAdatok eladasiAdatok,
            IEnumerable<EladasiMunkalapAdatok> munkalapok,
            bool szamlaKeszult)
        {
            KozvetlenBizonylatMunkalapEredmeny eredmeny = new KozvetlenBizonylatMunkalapEredmeny
            {
                Ervenyes = false,
                HibaCim = "Bizonylatrögzítés"
            };

            // A null munkalapok list skips the membership test, so only a non-null eladasiAdatok
            // is required. When a list is given, membership is by reference, not by Equals, so an
            // equal copy of the worksheet does not count.
            bool eladasiMunkalapJelen = eladasiAdatok != null
                && (munkalapok == null || ObjectReferenceContains(munkalapok, eladasiAdatok));

            if (!eladasiMunkalapJelen)
            {
                eredmeny.HibaUzenet = "A lezáráshoz tartozó munkalap már nem érhető el.";
                return eredmeny;
            }

            // A worksheet with a delivery note id is rejected as a warning, because those closures
            // run through a separate path.
            if (eladasiAdatok.SzallitolevelId.HasValue)
            {
                eredmeny.HibaUzenet = "A szállítólevél lezárását a saját gombjaival kell indítani.";
                eredmeny.Figyelmeztetes = true;
                return eredmeny;
            }

            if (eladasiAdatok.TetelTabla == null)
            {
                eredmeny.HibaUzenet = "A munkalap tételtáblája nem érhető el.";
                return eredmeny;
            }

            // Rows marked Deleted are left out. They still sit in Rows until changes are accepted,
            // and reading their current values would throw.
            foreach (DataRow sor in eladasiAdatok.TetelTabla.Rows)
            {
                if (sor.RowState != DataRowState.Deleted)
                {
                    eredmeny.MentendoSorok.Add(sor);
                }
            }

            // Counts only the live rows, so a table whose rows were all deleted counts as an empty
            // sale.
            if (eredmeny.MentendoSorok.Count == 0)
            {
                eredmeny.HibaUzenet = "Üres eladást nem lehet lezárni.";
                eredmeny.Figyelmeztetes = true;
                return eredmeny;
            }

            // Checked last, so an invoice without a partner is reported only when everything else
            // about the worksheet is fine. Its title is the invoice-specific one.
            if (szamlaKeszult && !eladasiAdatok.PartnerId.HasValue)
            {
                eredmeny.HibaUzenet = "Számlához előbb válassz partnert.";
                eredmeny.HibaCim = "Számlarögzítés";
                eredmeny.Figyelmeztetes = true;
                return eredmeny;
            }

            eredmeny.Ervenyes = true;
            return eredmeny;
        }

        /// <summary>
        /// Looks tables up by name. The DataTableCollection indexer returns null for an unknown
        /// name, so missing tables show up as null properties and are not an error here; the caller
        /// checks HianyzikSzuksegesTabla. The receipt flag picks both the header table and its id
        /// counter key together: "nyugtak"/"nyugta_id" or "szamlak"/"szamla_id".
        /// </summary>
        public static KozvetlenBizonylatAdatbazisTablak KikeresKozvetlenBizonylatAdatbazisTablakat(
            DataSet adatbazis,
            bool nyugtaKeszult)
        {
            if (adatbazis == null)
            {
                throw new System.ArgumentNullException("adatbazis");
            }

            return new KozvetlenBizonylatAdatbazisTablak
            {
                Leltar = adatbazis.Tables["leltar"],
                Tranzakciok = adatbazis.Tables["tranzakciok"],
                IdSzamlalok = adatbazis.Tables["id_szamlalok"],
                Fejlec = nyugtaKeszult ? adatbazis.Tables["nyugtak"] : adatbazis.Tables["szamlak"],
                Partnerek = adatbazis.Tables["partnerek"],
                FejlecIdTipus = nyugtaKeszult ? "nyugta_id" : "szamla_id"
            };
        }

        /// <summary>
        /// Short-circuits in order, so Rows.Find runs only when both tables exist and the header
        /// table has a partner_id column. Rows.Find searches by the table's primary key, so the
        /// partner table must have one for this check.
        /// </summary>
        public static bool SzamlaPartnerKapcsolatErvenyes(
            DataTable partnerekTabla,
            DataTable fejlecTabla,
            int partnerId)
        {
            return partnerekTabla != null
                && fejlecTabla != null
                && fejlecTabla.Columns.Contains("partner_id")
                && partnerekTabla.Rows.Find(partnerId) != null;
        }

        /// <summary>
        /// Second stage of validation, run after the type check. It reuses the worksheet check,
        /// then the database and row checks, then builds the sale plan from the leltar table. Each
        /// failure copies the inner message, title and warning flag unchanged, so the caller sees
        /// the earliest failing stage.
        /// </summary>
        public static KozvetlenBizonylatLezarasiAdatEllenorzesEredmeny EllenorizKozvetlenBizonylatLezarasiAdatokat(
            EladasiMunkalapAdatok eladasiAdatok,
            IEnumerable<EladasiMunkalapAdatok> munkalapok,
            DataSet adatbazis,
            bool nyugtaKeszult,
            bool szamlaKeszult)
        {
            KozvetlenBizonylatLezarasiAdatEllenorzesEredmeny eredmeny = new KozvetlenBizonylatLezarasiAdatEllenorzesEredmeny
            {
                Ervenyes = false,
                HibaCim = "Bizonylatrögzítés"
            };

            // The invoice flag is passed on so that the worksheet check can ask for a partner.
            KozvetlenBizonylatMunkalapEredmeny munkalapEredmeny = EllenorizKozvetlenBizonylatMunkalapot(
                eladasiAdatok,
                munkalapok,
                szamlaKeszult);

            if (!munkalapEredmeny.Ervenyes)
            {
                eredmeny.HibaUzenet = munkalapEredmeny.HibaUzenet;
                eredmeny.HibaCim = munkalapEredmeny.HibaCim;
                eredmeny.Figyelmeztetes = munkalapEredmeny.Figyelmeztetes;
                return eredmeny;
            }

            // Shares the same list instance the worksheet check filled; nothing is copied.
            eredmeny.MentendoSorok = munkalapEredmeny.MentendoSorok;

            // PartnerId is read without a null check because the worksheet check above already
            // rejected a null eladasiAdatok.
            KozvetlenBizonylatAdatbazisEllenorzesEredmeny adatbazisEllenorzes =
                EllenorizKozvetlenBizonylatAdatbazistEsSorokat(
                    adatbazis,
                    eredmeny.MentendoSorok,
                    nyugtaKeszult,
                    szamlaKeszult,
                    eladasiAdatok.PartnerId);

            if (!adatbazisEllenorzes.Ervenyes)
            {
                eredmeny.HibaUzenet = adatbazisEllenorzes.HibaUzenet;
                eredmeny.HibaCim = adatbazisEllenorzes.HibaCim;
                eredmeny.Figyelmeztetes = adatbazisEllenorzes.Figyelmeztetes;
                // Tablak is passed back even on failure, so a caller can still see which tables
                // were found.
                eredmeny.Tablak = adatbazisEllenorzes.Tablak;
                return eredmeny;
            }

            eredmeny.Tablak = adatbazisEllenorzes.Tablak;

            // The timestamp is taken once here and travels through the result, so the header date
            // and the yearly or periodic number counter key used later all come from the same
            // instant.
            eredmeny.Idopont = System.DateTime.Now;
            List<EladasiTetelTerv> eladasiTerv;
            string tervHiba;
            // The plan is built only after every row has passed validation, so
            // TryKeszitEladasiTerv sees rows whose id, quantity and stock values have already been
            // checked.
            if (!EladasiTetelTervKezelo.TryKeszitEladasiTerv(
                eredmeny.Tablak.Leltar,
                eredmeny.MentendoSorok,
                nyugtaKeszult,
                out eladasiTerv,
                out tervHiba))
            {
                // Plan failures get their own title and are always warnings; the CRLF pair puts a
                // blank line between the heading and the planner's reason.
                eredmeny.HibaUzenet = "A lezárás nem történt meg:\r\n\r\n" + tervHiba;
                eredmeny.HibaCim = "Készletellenőrzés";
                eredmeny.Figyelmeztetes = true;
                return eredmeny;
            }
            eredmeny.EladasiTerv = eladasiTerv;

            eredmeny.Ervenyes = true;
            eredmeny.HibaUzenet = "";
            return eredmeny;
        }

        /// <summary>
        /// Entry-level validation used by LezarKozvetlenBizonylatot: decides the document type from
        /// the group string, checks the payment mode, then runs the full data check. On success it
        /// carries everything the save needs, so the save itself does no further lookups.
        /// </summary>
        public static KozvetlenBizonylatInditasiEllenorzesEredmeny EllenorizKozvetlenBizonylatInditasiAdatait(
            EladasiMunkalapAdatok eladasiAdatok,
            IEnumerable<EladasiMunkalapAdatok> munkalapok,
            DataSet adatbazis,
            string bizonylatCsoport,
            string fizetesiMod)
        {
            KozvetlenBizonylatInditasiEllenorzesEredmeny eredmeny = new KozvetlenBizonylatInditasiEllenorzesEredmeny
            {
                Ervenyes = false,
                HibaCim = "Bizonylatrögzítés"
            };

            KozvetlenBizonylatTipusEredmeny tipusEredmeny =
                EllenorizKozvetlenBizonylatTipustEsFizetesiModot(bizonylatCsoport, fizetesiMod);
            // The type flags are copied before any early return, so even a failed result tells the
            // caller which document type was asked for.
            eredmeny.NyugtaKeszult = tipusEredmeny.NyugtaKeszult;
            eredmeny.SzamlaKeszult = tipusEredmeny.SzamlaKeszult;

            // An unknown type is an error, not a warning, so Figyelmeztetes stays false; a wrong
            // payment mode below is a warning.
            if (!tipusEredmeny.ErvenyesBizonylatTipus)
            {
                eredmeny.HibaUzenet = tipusEredmeny.HibaUzenet;
                return eredmeny;
            }

            if (!tipusEredmeny.ErvenyesFizetesiMod)
            {
                eredmeny.HibaUzenet = tipusEredmeny.HibaUzenet;
                eredmeny.Figyelmeztetes = true;
                return eredmeny;
            }

            KozvetlenBizonylatLezarasiAdatEllenorzesEredmeny adatEllenorzesEredmeny =
                EllenorizKozvetlenBizonylatLezarasiAdatokat(
                    eladasiAdatok,
                    munkalapok,
                    adatbazis,
                    eredmeny.NyugtaKeszult,
                    eredmeny.SzamlaKeszult);

            if (!adatEllenorzesEredmeny.Ervenyes)
            {
                eredmeny.HibaUzenet = adatEllenorzesEredmeny.HibaUzenet;
                eredmeny.HibaCim = adatEllenorzesEredmeny.HibaCim;
                eredmeny.Figyelmeztetes = adatEllenorzesEredmeny.Figyelmeztetes;
                eredmeny.Tablak = adatEllenorzesEredmeny.Tablak;
                return eredmeny;
            }

            eredmeny.MentendoSorok = adatEllenorzesEredmeny.MentendoSorok;
            eredmeny.Tablak = adatEllenorzesEredmeny.Tablak;
            eredmeny.EladasiTerv = adatEllenorzesEredmeny.EladasiTerv;
            eredmeny.Idopont = adatEllenorzesEredmeny.Idopont;
            // The null-conditional is only defensive: reaching this line means the worksheet check
            // has accepted a non-null eladasiAdatok.
            eredmeny.PartnerId = eladasiAdatok?.PartnerId;
            eredmeny.Ervenyes = true;
            eredmeny.HibaUzenet = "";

            return eredmeny;
        }

        /// <summary>
        /// Full closure: validate, make sure issuer settings are present when needed, then save.
        /// The state tells the outcome apart: Ervenytelen means nothing was attempted
        /// (MentesMegkiserelve stays false), Sikertelen means a save was attempted and rolled back,
        /// and Sikeres carries the new header id in BizonylatId.
        /// </summary>
        public static KozvetlenBizonylatLezarasiEredmeny LezarKozvetlenBizonylatot(
            EladasiMunkalapAdatok eladasiAdatok,
            IEnumerable<EladasiMunkalapAdatok> munkalapok,
            DataSet adatbazis,
            string bizonylatCsoport,
            string fizetesiMod,
            System.Action adatbazisMentes,
            string szamlaKategoria = null,
            SzamlakibocsatoBeallitasok szamlakibocsato = null,
            System.DateTime? fizetesiHatarido = null)
        {
            KozvetlenBizonylatInditasiEllenorzesEredmeny eredmeny =
                EllenorizKozvetlenBizonylatInditasiAdatait(
                    eladasiAdatok,
                    munkalapok,
                    adatbazis,
                    bizonylatCsoport,
                    fizetesiMod);

            if (!eredmeny.Ervenyes)
            {
                return new KozvetlenBizonylatLezarasiEredmeny
                {
                    Allapot = KozvetlenBizonylatLezarasiAllapot.Ervenytelen,
                    Uzenet = eredmeny.HibaUzenet,
                    Cim = eredmeny.HibaCim,
                    Figyelmeztetes = eredmeny.Figyelmeztetes
                };
            }

            // A caller-supplied issuer settings object is used as is; loading is attempted only
            // when it is null and needed.
            SzamlakibocsatoBeallitasok bizonylatKibocsato = szamlakibocsato;
            // Invoices always need issuer data; receipts need it only when
            // SzamlakibocsatoBeallitasTarolo has a shared connection configured.
            bool bizonylatKibocsatoSzukseges = eredmeny.SzamlaKeszult
                || (eredmeny.NyugtaKeszult && SzamlakibocsatoBeallitasTarolo.KozosKapcsolat != null);
            // Thanks to short-circuiting, TryBetolt runs only when settings are both needed and
            // missing, and kozvetitoHiba is read only on that failed path. When settings are not
            // needed, bizonylatKibocsato may stay null and is passed on as null.
            if (bizonylatKibocsatoSzukseges
                && bizonylatKibocsato == null
                && !SzamlakibocsatoBeallitasTarolo.TryBetolt(out bizonylatKibocsato, out string kozvetitoHiba))
            {
                return new KozvetlenBizonylatLezarasiEredmeny
                {
                    Allapot = KozvetlenBizonylatLezarasiAllapot.Ervenytelen,
                    Uzenet = kozvetitoHiba,
                    Cim = "Cégadatok",
                    Figyelmeztetes = true
                };
            }

            // The validated result object goes along whole; the overload below unpacks its tables,
            // rows, plan, timestamp and partner.
            KozvetlenBizonylatTeljesMentesEredmeny mentesEredmeny = MentiKozvetlenBizonylatot(
                adatbazis,
                eredmeny,
                fizetesiMod,
                adatbazisMentes,
                szamlaKategoria,
                bizonylatKibocsato,
                fizetesiHatarido);

            // A failed save has already been rolled back inside
            // MentiKozvetlenBizonylatotEsAdatbazist, so only its message and title are passed on
            // here.
            if (!mentesEredmeny.Sikeres)
            {
                return new KozvetlenBizonylatLezarasiEredmeny
                {
                    Allapot = KozvetlenBizonylatLezarasiAllapot.Sikertelen,
                    Uzenet = mentesEredmeny.HibaUzenet,
                    Cim = mentesEredmeny.HibaCim,
                    MentesMegkiserelve = true
                };
            }

            return new KozvetlenBizonylatLezarasiEredmeny
            {
                Allapot = KozvetlenBizonylatLezarasiAllapot.Sikeres,
                Uzenet = mentesEredmeny.SikerUzenet,
                Cim = mentesEredmeny.SikerCim,
                MentesMegkiserelve = true,
                BizonylatId = mentesEredmeny.BizonylatId
            };
        }

        /// <summary>
        /// Checks that run against the DataSet rather than the worksheet: required tables, the
        /// invoice partner link, reverse-charge VAT rules, and each row against the leltar table.
        /// The found tables are stored in the result before any check, so callers get them on
        /// failure too.
        /// </summary>
        public static KozvetlenBizonylatAdatbazisEllenorzesEredmeny EllenorizKozvetlenBizonylatAdatbazistEsSorokat(
            DataSet adatbazis,
            IEnumerable<DataRow> mentendoSorok,
            bool nyugtaKeszult,
            bool szamlaKeszult,
            int? partnerId)
        {
            KozvetlenBizonylatAdatbazisEllenorzesEredmeny eredmeny = new KozvetlenBizonylatAdatbazisEllenorzesEredmeny
            {
                Ervenyes = false,
                HibaCim = "Bizonylatrögzítés"
            };

            // The schema is normalized before any table lookup, so the name lookups and column
            // checks below work on the normalized tables.
            AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);

            KozvetlenBizonylatAdatbazisTablak tablak =
                KikeresKozvetlenBizonylatAdatbazisTablakat(adatbazis, nyugtaKeszult);

            eredmeny.Tablak = tablak;

            // Partnerek is not part of this test; for invoices, a missing partner table surfaces
            // through the partner link check just below.
            if (tablak.HianyzikSzuksegesTabla)
            {
                eredmeny.HibaUzenet = "Hiányzik a bizonylat mentéséhez szükséges adatbázistábla.";
                return eredmeny;
            }

            // The partner is checked again here even though the worksheet check did so, because
            // this also confirms that the partner row still exists and that the header table has a
            // partner_id column.
            if (szamlaKeszult)
            {
                if (!partnerId.HasValue
                    || !SzamlaPartnerKapcsolatErvenyes(tablak.Partnerek, tablak.Fejlec, partnerId.Value))
                {
                    eredmeny.HibaUzenet =
                        "A kiválasztott partner már nem található, vagy a számla fejlécéből hiányzik a partnerkapcsolat.";
                    eredmeny.HibaCim = "Számlarögzítés";
                    eredmeny.Figyelmeztetes = true;
                    return eredmeny;
                }
            }

            // Null and deleted rows are dropped once here, so the VAT and row checks below see the
            // same filtered list.
            List<DataRow> sorlistaEllenorzesre = (mentendoSorok ?? Enumerable.Empty<DataRow>())
                .Where(sor => sor != null && sor.RowState != DataRowState.Deleted)
                .ToList();

            // Reverse-charge VAT rules differ by type: a receipt with any reverse-charge row is
            // rejected outright, while an invoice needs a buyer that passes the domestic
            // reverse-charge check.
            bool fordítottAfaVanTételben = AfaJellegKezelo.VanForditottAfa(sorlistaEllenorzesre);
            if (nyugtaKeszult && fordítottAfaVanTételben)
            {
                eredmeny.HibaUzenet = "Fordított adózású tétel nyugtával nem zárható le.";
                eredmeny.Figyelmeztetes = true;
                return eredmeny;
            }

            if (szamlaKeszult && fordítottAfaVanTételben)
            {
                string vevoIndokolas;
                // With no partner id, null is passed as the buyer row, and the VAT handler decides
                // the outcome and supplies the reason text.
                bool vevoRendben = AfaJellegKezelo.ErvenyesBelfoldiForditottAfaVevo(
                    partnerId.HasValue ? tablak.Partnerek?.Rows.Find(partnerId.Value) : null,
                    out vevoIndokolas);
                if (!vevoRendben)
                {
                    eredmeny.HibaUzenet = vevoIndokolas;
                    eredmeny.HibaCim = "Fordított adózás";
                    eredmeny.Figyelmeztetes = true;
                    return eredmeny;
                }
            }

            // All row problems are collected and shown together, one per line, rather than
            // stopping at the first bad row.
            List<string> sorHibak = EllenorizKozvetlenBizonylatSorokat(sorlistaEllenorzesre, tablak.Leltar);
            if (sorHibak.Count > 0)
            {
                eredmeny.HibaUzenet = "A lezárás nem történt meg:\r\n\r\n" + string.Join("\r\n", sorHibak);
                eredmeny.Figyelmeztetes = true;
                return eredmeny;
            }

            eredmeny.Ervenyes = true;
            eredmeny.HibaUzenet = "";
            return eredmeny;
        }

        /// <summary>
        /// Returns one message per faulty row, never more, because each failing check continues to
        /// the next row. An empty list means every row can be saved. A null row list or a leltar
        /// table lacking the azonosito or mennyi column gives a single message at once. Negative
        /// quantities pass; only zero is rejected.
        /// </summary>
        public static List<string> EllenorizKozvetlenBizonylatSorokat(
            IEnumerable<DataRow> mentendoSorok,
            DataTable leltar)
        {
            List<string> sorHibak = new List<string>();

            if (mentendoSorok == null)
            {
                sorHibak.Add("A lezárandó bizonylatsorok nem érhetők el.");
                return sorHibak;
            }

            if (leltar == null
                || !leltar.Columns.Contains("azonosito")
                || !leltar.Columns.Contains("mennyi"))
            {
                sorHibak.Add("A leltar táblából hiányzik az azonosito vagy mennyi oszlop.");
                return sorHibak;
            }

            foreach (DataRow gyorsSor in mentendoSorok)
            {
                if (gyorsSor == null || gyorsSor.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                string termekNev = SorNev(gyorsSor);

                // A row without a product id gets a generic message, since there is no id to
                // quote.
                if (gyorsSor.IsNull("sorsz"))
                {
                    sorHibak.Add("Van olyan bizonylatsor, amelyben hiányzik a termékazonosító.");
                    continue;
                }

                if (gyorsSor.IsNull("mennyiség"))
                {
                    sorHibak.Add(termekNev + ": hiányzik a mennyiség.");
                    continue;
                }

                // Any conversion failure counts as a bad quantity: for example, the text "abc"
                // gives "<name>: hibás mennyiség." and the row is skipped.
                decimal mennyiseg;
                try
                {
                    mennyiseg = System.Convert.ToDecimal(gyorsSor["mennyiség"]);
                }
                catch
                {
                    sorHibak.Add(termekNev + ": hibás mennyiség.");
                    continue;
                }

                // Example: a quantity of 0 or 0.0 is rejected; -2 passes this check.
                if (mennyiseg == 0)
                {
                    sorHibak.Add(termekNev + ": a mennyiség nem lehet nulla.");
                    continue;
                }

                // The product id is compared as text against the leltar azonosito column, so both
                // sides go through ToString before the linear search.
                string keresettAzonosito = gyorsSor["sorsz"].ToString();
                DataRow leltarSor = KeresLeltarSortAzonositoAlapjan(leltar, keresettAzonosito);

                if (leltarSor == null)
                {
                    sorHibak.Add(termekNev + ": nincs ilyen termék a leltárban. Azonosító: " + keresettAzonosito);
                    continue;
                }

                // The stock value is checked only for being present and numeric, and the converted
                // number is thrown away, because the stock change happens later in
                // LevesziKozvetlenBizonylatSorokKeszletet.
                if (leltarSor.IsNull("mennyi"))
                {
                    sorHibak.Add(termekNev + ": a készlet értéke üres, ezért nem módosítható.");
                    continue;
                }

                try
                {
                    System.Convert.ToDecimal(leltarSor["mennyi"]);
                }
                catch
                {
                    sorHibak.Add(termekNev + ": a készlet értéke nem számként értelmezhető.");
                    continue;
                }
            }

            return sorHibak;
        }

        /// <summary>
        /// Membership by object identity; returns false for a null list or a null item, so callers
        /// cannot mistake null for a match.
        /// </summary>
        private static bool ObjectReferenceContains<T>(IEnumerable<T> lista, T keresettElem)
            where T : class
        {
            if (lista == null || keresettElem == null)
            {
                return false;
            }

            foreach (T listaElem in lista)
            {
                if (ReferenceEquals(listaElem, keresettElem))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Linear scan returning the first live row whose azonosito text equals the search text, or
        /// null. The leltar table must have an azonosito column, which
        /// EllenorizKozvetlenBizonylatSorokat checks before calling.
        /// </summary>
        private static DataRow KeresLeltarSortAzonositoAlapjan(DataTable leltar, string keresettAzonosito)
        {
            foreach (DataRow sor in leltar.Rows)
            {
                if (sor.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                if (sor["azonosito"].ToString() == keresettAzonosito)
                {
                    return sor;
                }
            }

            return null;
        }

        /// <summary>
        /// Falls back to "Ismeretlen tétel" when the row, its table or the nev column is missing,
        /// or when the value is DBNull or whitespace, so error messages always have a label.
        /// </summary>
        internal static string SorNev(DataRow sor)
        {
            if (sor != null
                && sor.Table != null
                && sor.Table.Columns.Contains("nev")
                && !sor.IsNull("nev")
                && !string.IsNullOrWhiteSpace(sor["nev"].ToString()))
            {
                return sor["nev"].ToString();
            }

            return "Ismeretlen tétel";
        }

        /// <summary>
        /// Thin wrapper that puts the row and number pairs returned by
        /// EladasiTranzakcioMentesKezelo.MentiEladasiTranzakciokat into a new EladasiMentettSorok.
        /// </summary>
        public static EladasiMentettSorok MentiEladasiTranzakcioCsomagot(
            DataTable tranzakciokTabla,
            DataTable leltar,
            IEnumerable<EladasiTetelTerv> eladasiTerv,
            string kapcsoltTipus,
            int kapcsoltId,
            System.DateTime idopont,
            string elviteliRendezes,
            int elsoTranzakcioId,
            List<DataRow> ujTranzakcioSorok)
        {
            // The list must exist because it is the same list the rollback later hands to
            // TorliUjSorokat, so whatever ends up in it is deleted if the save fails.
            if (ujTranzakcioSorok == null)
            {
                throw new System.ArgumentNullException("ujTranzakcioSorok");
            }

            EladasiMentettSorok eredmeny = new EladasiMentettSorok();
            eredmeny.RacsSorok.AddRange(EladasiTranzakcioMentesKezelo.MentiEladasiTranzakciokat(
                tranzakciokTabla,
                leltar,
                eladasiTerv,
                kapcsoltTipus,
                kapcsoltId,
                idopont,
                elviteliRendezes,
                elsoTranzakcioId,
                ujTranzakcioSorok));

            return eredmeny;
        }

        /// <summary>
        /// Reserves nothing itself; it only asks the counter helpers for the next transaction id
        /// range and the next header id. The counters are moved forward later by
        /// MentiKozvetlenBizonylatIdSzamlalokat. All four tables and the plan are required.
        /// </summary>
        public static KozvetlenBizonylatAzonositoEredmeny ElokeszitKozvetlenBizonylatAzonositokat(
            DataTable idSzamlalokTabla,
            DataTable fejlecTabla,
            string fejlecIdTipus,
            DataTable tranzakciokTabla,
            IList<EladasiTetelTerv> eladasiTerv)
        {
            if (idSzamlalokTabla == null)
            {
                throw new System.ArgumentNullException("idSzamlalokTabla");
            }

            if (fejlecTabla == null)
            {
                throw new System.ArgumentNullException("fejlecTabla");
            }

            if (tranzakciokTabla == null)
            {
                throw new System.ArgumentNullException("tranzakciokTabla");
            }

            if (eladasiTerv == null)
            {
                throw new System.ArgumentNullException("eladasiTerv");
            }

            EladasiTranzakcioMentesKezelo.EladasiMentesAzonositok tranzakciosAzonositok =
                EladasiTranzakcioMentesKezelo.ElokeszitMentesiAzonositokat(
                    idSzamlalokTabla,
                    tranzakciokTabla,
                    eladasiTerv);

            // The id type string serves as both the counter key and the id column of the header
            // table.
            int fejlecId = IdSzamlaloKezelo.KovetkezoId(
                idSzamlalokTabla,
                fejlecIdTipus,
                fejlecTabla,
                fejlecIdTipus);

            // The transaction count and first id come from the same helper call, so they describe
            // one contiguous range: first id 120 with a count of 3 means ids 120 to 122.
            return new KozvetlenBizonylatAzonositoEredmeny
            {
                TranzakcioDarab = tranzakciosAzonositok.TranzakcioDarab,
                ElsoTranzakcioId = tranzakciosAzonositok.ElsoTranzakcioId,
                FejlecId = fejlecId
            };
        }

        /// <summary>
        /// Applies the document to the DataTables without persisting anything, in this order: lower
        /// stock and total the amounts, check the invoice category, add transaction rows, mark the
        /// sold products, then add the header and move the counters forward. It records its changes
        /// in allapot as it goes, so if any later step throws, the caller can undo the earlier ones
        /// from that object.
        /// </summary>
        public static void MentiKozvetlenBizonylatotMemoriaban(
            KozvetlenBizonylatMentesAllapot allapot,
            DataTable leltar,
            DataTable tranzakciokTabla,
            DataTable fejlecTabla,
            DataTable idSzamlalokTabla,
            IEnumerable<DataRow> mentendoSorok,
            IEnumerable<EladasiTetelTerv> eladasiTerv,
            bool nyugtaKeszult,
            string fejlecIdTipus,
            int fejlecId,
            System.DateTime idopont,
            string fizetesiMod,
            int elsoTranzakcioId,
            int tranzakcioDarab,
            bool szamlaKeszult,
            int? partnerId,
            string szamlaKategoria = null)
        {
            if (allapot == null)
            {
                throw new System.ArgumentNullException("allapot");
            }

            // Stock is changed first because this step also produces the net and gross totals the
            // header needs, and it records the original product values that the rollback relies
            // on.
            KozvetlenBizonylatKeszletEredmeny keszletEredmeny = LevesziKozvetlenBizonylatSorokKeszletet(
                leltar,
                mentendoSorok);
            allapot.NettoVegosszeg = keszletEredmeny.NettoVegosszeg;
            allapot.BruttoVegosszeg = keszletEredmeny.BruttoVegosszeg;
            // AddRange keeps the allapot list instance, which the rollback reads; only the entries
            // are copied in.
            allapot.EredetiTermekAllapotok.AddRange(keszletEredmeny.EredetiTermekAllapotok);

            // The category is normalized only for invoices; receipts pass null through to the
            // header.
            string normalizaltKategoria = szamlaKeszult
                ? SzamlaKategoriaKezelo.Normalizal(szamlaKategoria)
                : null;
            // This check runs after stock has already been lowered, so a failure here depends on
            // the caller's rollback to put the stock back.
            if (szamlaKeszult && !SzamlaKategoriaKezelo.KategoriaEngedelyezett(normalizaltKategoria, fizetesiMod))
            {
                throw new System.InvalidOperationException(
                    "A 80 mm-es egyszerűsített számla csak készpénzes vagy bankkártyás fizetésnél használható.");
            }

            // The linked document type string ("nyugta" or "szamla") and the header id tie each
            // transaction row to this document.
            MentiEladasiTranzakcioCsomagot(
                tranzakciokTabla,
                leltar,
                eladasiTerv,
                nyugtaKeszult ? "nyugta" : "szamla",
                fejlecId,
                idopont,
                fizetesiMod,
                elsoTranzakcioId,
                allapot.UjTranzakcioSorok);
            // Null plan items are skipped, and a null plan gives an empty id sequence rather than
            // an exception.
            TermekHasznalatKezelo.JelolLezartEladasTermekeit(
                leltar,
                (eladasiTerv ?? Enumerable.Empty<EladasiTetelTerv>())
                    .Where(tetel => tetel != null)
                    .Select(tetel => tetel.TermekId));

            // The header is written last, with the totals already in allapot, and its row is kept
            // for the issuer snapshot and the rollback.
            allapot.UjFejlecSor = MentiKozvetlenBizonylatFejlecetEsIdSzamlalokat(
                fejlecTabla,
                idSzamlalokTabla,
                fejlecIdTipus,
                fejlecId,
                idopont,
                allapot.NettoVegosszeg,
                allapot.BruttoVegosszeg,
                fizetesiMod,
                elsoTranzakcioId,
                tranzakcioDarab,
                szamlaKeszult,
                partnerId,
                normalizaltKategoria);
        }

        /// <summary>
        /// Convenience overload that unpacks a validated start result; only the result itself is
        /// checked for null here.
        /// </summary>
        public static KozvetlenBizonylatTeljesMentesEredmeny MentiKozvetlenBizonylatot(
            DataSet adatbazis,
            KozvetlenBizonylatInditasiEllenorzesEredmeny inditasiEredmeny,
            string fizetesiMod,
            System.Action adatbazisMentes,
            string szamlaKategoria = null,
            SzamlakibocsatoBeallitasok szamlakibocsato = null,
            System.DateTime? fizetesiHatarido = null)
        {
            if (inditasiEredmeny == null)
            {
                throw new System.ArgumentNullException("inditasiEredmeny");
            }

            return MentiKozvetlenBizonylatot(
                adatbazis,
                inditasiEredmeny.Tablak,
                inditasiEredmeny.MentendoSorok,
                inditasiEredmeny.EladasiTerv,
                inditasiEredmeny.NyugtaKeszult,
                inditasiEredmeny.SzamlaKeszult,
                inditasiEredmeny.Idopont,
                fizetesiMod,
                inditasiEredmeny.PartnerId,
                adatbazisMentes,
                szamlaKategoria,
                szamlakibocsato,
                fizetesiHatarido);
        }

        /// <summary>
        /// Reserves header and transaction ids from the counter tables, then hands everything to
        /// the full save. The tables object is required; the other arguments are checked further
        /// down.
        /// </summary>
        public static KozvetlenBizonylatTeljesMentesEredmeny MentiKozvetlenBizonylatot(
            DataSet adatbazis,
            KozvetlenBizonylatAdatbazisTablak bizonylatTablak,
            IEnumerable<DataRow> mentendoSorok,
            IList<EladasiTetelTerv> eladasiTerv,
            bool nyugtaKeszult,
            bool szamlaKeszult,
            System.DateTime idopont,
            string fizetesiMod,
            int? partnerId,
            System.Action adatbazisMentes,
            string szamlaKategoria = null,
            SzamlakibocsatoBeallitasok szamlakibocsato = null,
            System.DateTime? fizetesiHatarido = null)
        {
            if (bizonylatTablak == null)
            {
                throw new System.ArgumentNullException("bizonylatTablak");
            }

            KozvetlenBizonylatAzonositoEredmeny azonositok = ElokeszitKozvetlenBizonylatAzonositokat(
                bizonylatTablak.IdSzamlalok,
                bizonylatTablak.Fejlec,
                bizonylatTablak.FejlecIdTipus,
                bizonylatTablak.Tranzakciok,
                eladasiTerv);

            return MentiKozvetlenBizonylatotEsAdatbazist(
                adatbazis,
                bizonylatTablak.Leltar,
                bizonylatTablak.Tranzakciok,
                bizonylatTablak.Fejlec,
                bizonylatTablak.IdSzamlalok,
                mentendoSorok,
                eladasiTerv,
                nyugtaKeszult,
                bizonylatTablak.FejlecIdTipus,
                azonositok.FejlecId,
                idopont,
                fizetesiMod,
                azonositok.ElsoTranzakcioId,
                azonositok.TranzakcioDarab,
                szamlaKeszult,
                partnerId,
                adatbazisMentes,
                szamlaKategoria,
                szamlakibocsato,
                fizetesiHatarido);
        }

        /// <summary>
        /// Runs the in-memory save, records the issuer snapshot, calls the persist action and
        /// finalizes the snapshot scope. Any exception on this path rolls back every in-memory
        /// change and returns a failure result instead of throwing. The only exceptions that can
        /// leave this method are those raised while the counter snapshots are taken, before the try
        /// block.
        /// </summary>
        public static KozvetlenBizonylatTeljesMentesEredmeny MentiKozvetlenBizonylatotEsAdatbazist(
            DataSet adatbazis,
            DataTable leltar,
            DataTable tranzakciokTabla,
            DataTable fejlecTabla,
            DataTable idSzamlalokTabla,
            IEnumerable<DataRow> mentendoSorok,
            IEnumerable<EladasiTetelTerv> eladasiTerv,
            bool nyugtaKeszult,
            string fejlecIdTipus,
            int fejlecId,
            System.DateTime idopont,
            string fizetesiMod,
            int elsoTranzakcioId,
            int tranzakcioDarab,
            bool szamlaKeszult,
            int? partnerId,
            System.Action adatbazisMentes,
            string szamlaKategoria = null,
            SzamlakibocsatoBeallitasok szamlakibocsato = null,
            System.DateTime? fizetesiHatarido = null)
        {
            // All three counters are snapshotted before anything changes, so the catch block can
            // restore them even if the failure happened after
            // MentiKozvetlenBizonylatFejlecetEsIdSzamlalokat had moved them. The document number
            // counter key depends on the type and on idopont, the same values that are later used
            // to reserve the number.
            KozvetlenBizonylatMentesAllapot allapot = new KozvetlenBizonylatMentesAllapot
            {
                FejlecIdSzamlaloAllapot = IdSzamlaloKezelo.RogzitAllapot(idSzamlalokTabla, fejlecIdTipus),
                TranzakcioIdSzamlaloAllapot = IdSzamlaloKezelo.RogzitAllapot(idSzamlalokTabla, "tranzakcio_id"),
                BizonylatSorszamSzamlaloAllapot = IdSzamlaloKezelo.RogzitAllapot(
                    idSzamlalokTabla,
                    BizonylatSorszamKezelo.SzamlaloKulcs(
                        BizonylatSorszamSzamlaloTipus(fejlecIdTipus),
                        idopont))
            };

            try
            {
                // The scope takes the DataSet and must see RogzitBizonylatot and then Veglegesit;
                // the return inside the using block runs only after both.
                using (BizonylatPillanatkepScope pillanatkepScope = new BizonylatPillanatkepScope(adatbazis))
                {
                MentiKozvetlenBizonylatotMemoriaban(
                    allapot,
                    leltar,
                    tranzakciokTabla,
                    fejlecTabla,
                    idSzamlalokTabla,
                    mentendoSorok,
                    eladasiTerv,
                    nyugtaKeszult,
                    fejlecIdTipus,
                    fejlecId,
                    idopont,
                    fizetesiMod,
                    elsoTranzakcioId,
                    tranzakcioDarab,
                    szamlaKeszult,
                    partnerId,
                    szamlaKategoria);

                // Invoices snapshot partner and issuer data with the current time and the due
                // date; receipts snapshot only the issuer. Partners are found by primary key in
                // the partnerek table.
                if (szamlaKeszult)
                {
                    DataRow partner = partnerId.HasValue
                        ? adatbazis?.Tables["partnerek"]?.Rows.Find(partnerId.Value)
                        : null;
                    KozvetlenSzamlaPillanatkepKezelo.Rogzit(
                        allapot.UjFejlecSor,
                        partner,
                        szamlakibocsato,
                        System.DateTime.Now,
                        fizetesiHatarido);
                }
                else
                {
                    // Reached only when neither flag is set; throwing here sends the already-made
                    // in-memory changes through the catch block's rollback.
                    if (!nyugtaKeszult)
                    {
                        throw new System.InvalidOperationException(
                            "A közvetlen bizonylat típusa nem nyugta vagy számla.");
                    }

                    BizonylatKibocsatoPillanatkep.Rogzit(allapot.UjFejlecSor, szamlakibocsato);
                }

                // The persist action is checked only after the in-memory work, so a missing action
                // still ends up in a full rollback rather than leaving half-written rows.
                if (adatbazisMentes == null)
                {
                    throw new System.InvalidOperationException("Az adatbázismentés nem érhető el.");
                }

                // The document is registered with the scope before the persist call, so the scope
                // covers exactly the header that is about to be saved.
                pillanatkepScope.RogzitBizonylatot(
                    allapot.UjFejlecSor,
                    nyugtaKeszult ? "nyugta" : "szamla",
                    fejlecId,
                    fizetesiMod);
                // If persisting throws, Veglegesit is skipped and the catch below undoes the
                // in-memory changes.
                adatbazisMentes();
                pillanatkepScope.Veglegesit();

                // The success message is built from the gross total, the same value stored as
                // brutto_vegosszeg in the header.
                return new KozvetlenBizonylatTeljesMentesEredmeny
                {
                    Sikeres = true,
                    HibaUzenet = "",
                    SikerCim = "Bizonylatrögzítés",
                    BizonylatId = fejlecId,
                    SikerUzenet = KozvetlenBizonylatSikerUzenet(
                        nyugtaKeszult,
                        fizetesiMod,
                        allapot.BruttoVegosszeg)
                };
                }
            }
            catch (System.Exception ex)
            {
                // The rollback uses whatever allapot holds at the moment of failure: an empty
                // transaction list, no header row or no product originals are each skipped.
                VisszagorgetKozvetlenBizonylatMentest(
                    allapot.UjFejlecSor,
                    allapot.UjTranzakcioSorok,
                    allapot.EredetiTermekAllapotok,
                    idSzamlalokTabla,
                    allapot.FejlecIdSzamlaloAllapot,
                    allapot.TranzakcioIdSzamlaloAllapot,
                    allapot.BizonylatSorszamSzamlaloAllapot);

                // The exception's message is appended after a blank line; the exception itself is
                // not rethrown.
                return new KozvetlenBizonylatTeljesMentesEredmeny
                {
                    Sikeres = false,
                    HibaCim = "Mentési hiba",
                    HibaUzenet = "A bizonylat mentése nem történt meg:\r\n\r\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Any id type other than "nyugta_id", including null, maps to the invoice number counter.
        /// </summary>
        private static string BizonylatSorszamSzamlaloTipus(string fejlecIdTipus)
        {
            return string.Equals(fejlecIdTipus, "nyugta_id", System.StringComparison.Ordinal)
                ? "nyugta_sorszam"
                : "szamla_sorszam";
        }

        /// <summary>
        /// Receipts get the fixed "NY" prefix; invoices take theirs from the current program
        /// variant.
        /// </summary>
        private static string BizonylatSorszamPrefix(string fejlecIdTipus)
        {
            return string.Equals(fejlecIdTipus, "nyugta_id", System.StringComparison.Ordinal)
                ? "NY"
                : LeltarProgramValtozatKezelo.AktualisSzamlaPrefix;
        }

        /// <summary>
        /// Builds three CRLF-separated lines: the document total, the amount payable as computed by
        /// FizetesiOsszegKezelo for this payment mode, and the payment mode label. The payable line
        /// is formatted separately because it can differ from the total.
        /// </summary>
        private static string KozvetlenBizonylatSikerUzenet(
            bool nyugtaKeszult,
            string fizetesiMod,
            decimal bizonylatiVegosszeg)
        {
            decimal erteklesiVegosszeg =
                FizetesiOsszegKezelo.KiszamitFizetendoOsszeget(bizonylatiVegosszeg, fizetesiMod);
            return "Bizonylat végösszege: "
                + PenzugyiErtekKezelo.FormazMegjelenitesre(bizonylatiVegosszeg) + " Ft."
                + "\r\nFizetendő: "
                + FizetesiOsszegKezelo.FormazFizetendoOsszeget(erteklesiVegosszeg) + " Ft."
                + "\r\nFizetési mód: "
                + FizetesiOsszegKezelo.FizetesiModFelirat(fizetesiMod) + ".";
        }

        /// <summary>
        /// Lowers stock for each row and sums the net and gross totals; both arguments are
        /// required. Rows must be non-null with convertible sorsz and mennyiség values. The first
        /// failure restores every stock row touched so far and rethrows. Example: two rows for one
        /// product with stock 10 and quantities 3 and 2 leave 5, and a later failure puts back 10.
        /// </summary>
        public static KozvetlenBizonylatKeszletEredmeny LevesziKozvetlenBizonylatSorokKeszletet(
            DataTable leltar,
            IEnumerable<DataRow> mentendoSorok)
        {
            if (leltar == null)
            {
                throw new System.ArgumentNullException("leltar");
            }

            if (mentendoSorok == null)
            {
                throw new System.ArgumentNullException("mentendoSorok");
            }

            KozvetlenBizonylatKeszletEredmeny eredmeny = new KozvetlenBizonylatKeszletEredmeny();

            try
            {
                foreach (DataRow mentendoSor in mentendoSorok)
                {
                    // Products are found here by primary key with the int sorsz value, which
                    // EllenorizKozvetlenBizonylatSorokat has checked through the azonosito text.
                    int sorId = System.Convert.ToInt32(mentendoSor["sorsz"]);
                    decimal mennyiseg = System.Convert.ToDecimal(mentendoSor["mennyiség"]);
                    // A missing or unreadable BRUTTO value counts as a gross unit price of 0.
                    decimal bruttoArSor = TryDecimalFromRow(mentendoSor, "BRUTTO") ?? 0m;

                    DataRow leltarSor = leltar.Rows.Find(sorId);
                    decimal afaSzazalek;
                    // A missing product or an unreadable VAT rate aborts the whole save, since the
                    // totals would be wrong.
                    if (leltarSor == null || !AfaKezelo.TryAfaSzazalek(leltarSor, out afaSzazalek))
                    {
                        throw new System.InvalidOperationException("A mentés közben érvénytelen termék- vagy áfaadat került elő.");
                    }

                    // The original state is recorded only the first time a product row is seen, so
                    // repeated lines of the same product keep the value from before any change.
                    if (!eredmeny.EredetiTermekAllapotok.Any(eredetiAllapot => ReferenceEquals(eredetiAllapot.Sor, leltarSor)))
                    {
                        eredmeny.EredetiTermekAllapotok.Add(new KozvetlenBizonylatTermekAllapot
                        {
                            Sor = leltarSor,
                            Mennyiseg = System.Convert.ToDecimal(leltarSor["mennyi"]),
                            Hasznalva = KeszletKorrekcioKezelo.TermekBoolErteke(leltarSor, "hasznalva", false),
                            Leltarozando = KeszletKorrekcioKezelo.TermekLeltarozando(leltarSor),
                            SorAllapot = leltarSor.RowState
                        });
                    }

                    // Products that are not stock-managed keep their quantity but still count
                    // toward the totals.
                    if (TermekKeszletkezelesKezelo.Keszletkezelt(leltarSor))
                    {
                        leltarSor["mennyi"] = System.Convert.ToDecimal(leltarSor["mennyi"]) - mennyiseg;
                    }
                    // The net unit price is worked back from the gross price and the VAT rate;
                    // reverse-charge rows pass the "FAD" marker so the helper applies that rule.
                    bool fordítottAfa = AfaJellegKezelo.MunkalapForditottAfa(mentendoSor);
                    decimal nettoEgyseg = AfaJellegKezelo.NettoEgysegarFelszamitottArbol(
                        bruttoArSor,
                        afaSzazalek,
                        fordítottAfa ? "FAD" : "");
                    // Each row's net and gross amounts are computed per line and then added up,
                    // rather than computed once on the totals.
                    eredmeny.NettoVegosszeg += PenzugyiErtekKezelo.HivatalosSorOsszeg(mennyiseg, nettoEgyseg);
                    eredmeny.BruttoVegosszeg += BizonylatSorOsszevono.EladasiSorBrutto(mennyiseg, bruttoArSor, 2);
                }
            }
            catch
            {
                // Restores the recorded originals before rethrowing, so a failed pass leaves no
                // partly lowered stock behind.
                VisszaallitKozvetlenBizonylatTermekAllapotokat(eredmeny.EredetiTermekAllapotok);
                throw;
            }

            return eredmeny;
        }

        /// <summary>
        /// Returns null when the row, its table or the column is missing, when the value is DBNull,
        /// or when conversion fails; it never throws.
        /// </summary>
        private static decimal? TryDecimalFromRow(DataRow sor, string oszlopNev)
        {
            if (sor == null || sor.Table == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
            {
                return null;
            }

            try
            {
                return System.Convert.ToDecimal(sor[oszlopNev]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the header in a detached row from NewRow and adds it to the table only at the
        /// end, so a throw before Rows.Add, such as an invoice without a partner, leaves the table
        /// unchanged. szallitolevel_id is always DBNull because direct documents have no delivery
        /// note.
        /// </summary>
        private static DataRow MentiKozvetlenBizonylatFejlecet(
            DataTable fejlecTabla,
            string fejlecIdTipus,
            int fejlecId,
            System.DateTime idopont,
            decimal nettoVegosszeg,
            decimal bruttoVegosszeg,
            string fizetesiMod,
            int elsoTranzakcioId,
            int tranzakcioDarab,
            bool szamlaKeszult,
            int? partnerId,
            string szamlaKategoria,
            string bizonylatszam)
        {
            if (fejlecTabla == null)
            {
                throw new System.ArgumentNullException("fejlecTabla");
            }

            DataRow ujFejlec = fejlecTabla.NewRow();
            ujFejlec[fejlecIdTipus] = fejlecId;
            RogzitoSzemelyKezelo.Rair(ujFejlec);
            ujFejlec["bizonylatszam"] = bizonylatszam;
            ujFejlec["datum"] = idopont;
            ujFejlec["netto_vegosszeg"] = nettoVegosszeg;
            ujFejlec["brutto_vegosszeg"] = bruttoVegosszeg;
            ujFejlec["fizetesi_mod"] = fizetesiMod;
            ujFejlec["szallitolevel_id"] = System.DBNull.Value;
            ujFejlec["elso_tranzakcio_id"] = elsoTranzakcioId;
            // The last id is inclusive: first id 120 with a count of 3 gives 122; a count of 0
            // stores 0, meaning no transactions.
            ujFejlec["utolso_tranzakcio_id"] = tranzakcioDarab == 0 ? 0 : elsoTranzakcioId + tranzakcioDarab - 1;
            BizonylatKimenetiAllapotKezelo.BeallitUjBizonylatAllapotot(ujFejlec, szamlaKeszult);
            // The category is written only when the column exists, so older header schemas still
            // save, but the partner id is always required for invoices.
            if (szamlaKeszult)
            {
                if (fejlecTabla.Columns.Contains("szamla_kategoria"))
                {
                    ujFejlec["szamla_kategoria"] = SzamlaKategoriaKezelo.Normalizal(szamlaKategoria);
                }

                if (!partnerId.HasValue)
                {
                    throw new System.InvalidOperationException("Számla fejléc mentéséhez partnerazonosító szükséges.");
                }

                ujFejlec["partner_id"] = partnerId.Value;
            }

            fejlecTabla.Rows.Add(ujFejlec);
            return ujFejlec;
        }

        /// <summary>
        /// Reserves the next document number, adds the header, and moves the header and transaction
        /// counters forward. On failure it deletes the header row and restores all three counters
        /// from snapshots taken on entry, then rethrows, so the caller sees the counters as they
        /// were before this call.
        /// </summary>
        public static DataRow MentiKozvetlenBizonylatFejlecetEsIdSzamlalokat(
            DataTable fejlecTabla,
            DataTable idSzamlalokTabla,
            string fejlecIdTipus,
            int fejlecId,
            System.DateTime idopont,
            decimal nettoVegosszeg,
            decimal bruttoVegosszeg,
            string fizetesiMod,
            int elsoTranzakcioId,
            int tranzakcioDarab,
            bool szamlaKeszult,
            int? partnerId,
            string szamlaKategoria = null)
        {
            if (idSzamlalokTabla == null)
            {
                throw new System.ArgumentNullException("idSzamlalokTabla");
            }

            // These snapshots cover only this method's own changes; the caller keeps its own
            // snapshots for the wider rollback.
            IdSzamlaloAllapot fejlecIdAllapot = IdSzamlaloKezelo.RogzitAllapot(idSzamlalokTabla, fejlecIdTipus);
            IdSzamlaloAllapot tranzakcioIdAllapot = IdSzamlaloKezelo.RogzitAllapot(idSzamlalokTabla, "tranzakcio_id");
            string bizonylatSorszamSzamlaloTipus = BizonylatSorszamSzamlaloTipus(fejlecIdTipus);
            IdSzamlaloAllapot bizonylatSorszamAllapot = IdSzamlaloKezelo.RogzitAllapot(
                idSzamlalokTabla,
                BizonylatSorszamKezelo.SzamlaloKulcs(bizonylatSorszamSzamlaloTipus, idopont));

            DataRow ujFejlecSor = null;
            try
            {
                // The number is reserved from the counter keyed by type and idopont, with the
                // prefix, against the header table's bizonylatszam column.
                string bizonylatszam = BizonylatSorszamKezelo.FoglalKovetkezo(
                    idSzamlalokTabla,
                    fejlecTabla,
                    bizonylatSorszamSzamlaloTipus,
                    BizonylatSorszamPrefix(fejlecIdTipus),
                    idopont,
                    "bizonylatszam");

                ujFejlecSor = MentiKozvetlenBizonylatFejlecet(
                    fejlecTabla,
                    fejlecIdTipus,
                    fejlecId,
                    idopont,
                    nettoVegosszeg,
                    bruttoVegosszeg,
                    fizetesiMod,
                    elsoTranzakcioId,
                    tranzakcioDarab,
                    szamlaKeszult,
                    partnerId,
                    szamlaKategoria,
                    bizonylatszam);

                // Counters move forward only after the header row has been added, so a failure
                // while adding never advances them.
                MentiKozvetlenBizonylatIdSzamlalokat(
                    idSzamlalokTabla,
                    fejlecIdTipus,
                    fejlecId,
                    elsoTranzakcioId,
                    tranzakcioDarab);

                return ujFejlecSor;
            }
            catch
            {
                // The row is non-null only if MentiKozvetlenBizonylatFejlecet returned it, meaning
                // it was added; deleting an Added row removes it from the table.
                if (ujFejlecSor != null && ujFejlecSor.RowState != DataRowState.Detached)
                {
                    ujFejlecSor.Delete();
                }

                IdSzamlaloKezelo.VisszaallitAllapot(idSzamlalokTabla, fejlecIdAllapot);
                IdSzamlaloKezelo.VisszaallitAllapot(idSzamlalokTabla, tranzakcioIdAllapot);
                IdSzamlaloKezelo.VisszaallitAllapot(idSzamlalokTabla, bizonylatSorszamAllapot);
                throw;
            }
        }

        /// <summary>
        /// Sets each counter to the value after the range just used: header id 57 makes the next
        /// one 58, and first transaction 120 with a count of 3 makes the next 123. With no
        /// transactions the transaction counter is left alone.
        /// </summary>
        private static void MentiKozvetlenBizonylatIdSzamlalokat(
            DataTable idSzamlalokTabla,
            string fejlecIdTipus,
            int fejlecId,
            int elsoTranzakcioId,
            int tranzakcioDarab)
        {
            if (idSzamlalokTabla == null)
            {
                throw new System.ArgumentNullException("idSzamlalokTabla");
            }

            IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalokTabla, fejlecIdTipus, fejlecId + 1);
            if (tranzakcioDarab > 0)
            {
                IdSzamlaloKezelo.BeallitKovetkezoId(
                    idSzamlalokTabla,
                    "tranzakcio_id",
                    elsoTranzakcioId + tranzakcioDarab);
            }
        }

        /// <summary>
        /// Deletes each row that is attached to a table; null and already detached rows are
        /// skipped, and a null sequence does nothing. Deleting an Added row removes it, while an
        /// earlier row is only marked Deleted.
        /// </summary>
        public static void TorliUjSorokat(IEnumerable<DataRow> sorok)
        {
            if (sorok == null)
            {
                return;
            }

            foreach (DataRow sor in sorok)
            {
                if (sor != null && sor.RowState != DataRowState.Detached)
                {
                    sor.Delete();
                }
            }
        }

        /// <summary>
        /// Restores products from their recorded originals, skipping null entries, entries without
        /// a row, and detached rows.
        /// </summary>
        private static void VisszaallitKozvetlenBizonylatTermekAllapotokat(
            IEnumerable<KozvetlenBizonylatTermekAllapot> eredetiAllapotok)
        {
            foreach (KozvetlenBizonylatTermekAllapot eredetiAllapot in eredetiAllapotok
                ?? Enumerable.Empty<KozvetlenBizonylatTermekAllapot>())
            {
                if (eredetiAllapot?.Sor == null)
                {
                    continue;
                }

                if (eredetiAllapot.Sor.RowState != DataRowState.Detached)
                {
                    // A row that was Unchanged before the save can simply reject its changes. A
                    // row that already had pending edits cannot, since RejectChanges would also
                    // undo those edits or drop an Added row, so the three saved values are written
                    // back instead.
                    if (eredetiAllapot.SorAllapot == DataRowState.Unchanged)
                    {
                        eredetiAllapot.Sor.RejectChanges();
                    }
                    else
                    {
                        eredetiAllapot.Sor["mennyi"] = eredetiAllapot.Mennyiseg;
                        eredetiAllapot.Sor["hasznalva"] = eredetiAllapot.Hasznalva;
                        eredetiAllapot.Sor["leltarozando"] = eredetiAllapot.Leltarozando;
                    }
                }
            }
        }

        /// <summary>
        /// Overload for callers without a document number snapshot; it passes null, and the full
        /// overload then skips that counter.
        /// </summary>
        public static void VisszagorgetKozvetlenBizonylatMentest(
            DataRow ujFejlecSor,
            IEnumerable<DataRow> ujTranzakcioSorok,
            IEnumerable<KozvetlenBizonylatTermekAllapot> eredetiTermekAllapotok,
            DataTable idSzamlalokTabla,
            IdSzamlaloAllapot fejlecIdSzamlaloAllapot,
            IdSzamlaloAllapot tranzakcioIdSzamlaloAllapot)
        {
            VisszagorgetKozvetlenBizonylatMentest(
                ujFejlecSor,
                ujTranzakcioSorok,
                eredetiTermekAllapotok,
                idSzamlalokTabla,
                fejlecIdSzamlaloAllapot,
                tranzakcioIdSzamlaloAllapot,
                null);
        }

        /// <summary>
        /// Undoes an in-memory direct document save in the reverse order of creation: header row,
        /// transaction rows, product states, then counters. Every step tolerates partial state, so
        /// it can run after a failure at any point of the save.
        /// </summary>
        public static void VisszagorgetKozvetlenBizonylatMentest(
            DataRow ujFejlecSor,
            IEnumerable<DataRow> ujTranzakcioSorok,
            IEnumerable<KozvetlenBizonylatTermekAllapot> eredetiTermekAllapotok,
            DataTable idSzamlalokTabla,
            IdSzamlaloAllapot fejlecIdSzamlaloAllapot,
            IdSzamlaloAllapot tranzakcioIdSzamlaloAllapot,
            IdSzamlaloAllapot bizonylatSorszamSzamlaloAllapot)
        {
            if (ujFejlecSor != null && ujFejlecSor.RowState != DataRowState.Detached)
            {
                ujFejlecSor.Delete();
            }

            TorliUjSorokat(ujTranzakcioSorok);
            VisszaallitKozvetlenBizonylatTermekAllapotokat(eredetiTermekAllapotok);
            IdSzamlaloKezelo.VisszaallitAllapot(idSzamlalokTabla, fejlecIdSzamlaloAllapot);
            IdSzamlaloKezelo.VisszaallitAllapot(idSzamlalokTabla, tranzakcioIdSzamlaloAllapot);
            if (bizonylatSorszamSzamlaloAllapot != null)
            {
                IdSzamlaloKezelo.VisszaallitAllapot(idSzamlalokTabla, bizonylatSorszamSzamlaloAllapot);
            }
        }

        /// <summary>
        /// Delivery-note variant without the two number counter snapshots; it passes null for both.
        /// </summary>
        public static void VisszagorgetSzallitolevelBizonylatMentest(
            DataRow ujFejlecSor,
            IEnumerable<DataRow> ujTranzakcioSorok,
            IEnumerable<DataRowAllapotPillanatkep> eredetiTermekAllapotok,
            DataRowAllapotPillanatkep szallitolevelSorAllapot,
            DataRow ujSzallitolevelSor,
            KulcsosDataRowAllapotPillanatkep fejlecIdAllapot,
            KulcsosDataRowAllapotPillanatkep tranzakcioIdAllapot,
            KulcsosDataRowAllapotPillanatkep szallitolevelIdAllapot)
        {
            VisszagorgetSzallitolevelBizonylatMentest(
                ujFejlecSor,
                ujTranzakcioSorok,
                eredetiTermekAllapotok,
                szallitolevelSorAllapot,
                ujSzallitolevelSor,
                fejlecIdAllapot,
                tranzakcioIdAllapot,
                szallitolevelIdAllapot,
                null,
                null);
        }

        /// <summary>
        /// Undoes a delivery-note based save using generic row snapshots: removes the new header
        /// and transaction rows, removes the new delivery note row or else restores the existing
        /// one, then restores product rows and the five counter rows.
        /// </summary>
        public static void VisszagorgetSzallitolevelBizonylatMentest(
            DataRow ujFejlecSor,
            IEnumerable<DataRow> ujTranzakcioSorok,
            IEnumerable<DataRowAllapotPillanatkep> eredetiTermekAllapotok,
            DataRowAllapotPillanatkep szallitolevelSorAllapot,
            DataRow ujSzallitolevelSor,
            KulcsosDataRowAllapotPillanatkep fejlecIdAllapot,
            KulcsosDataRowAllapotPillanatkep tranzakcioIdAllapot,
            KulcsosDataRowAllapotPillanatkep szallitolevelIdAllapot,
            KulcsosDataRowAllapotPillanatkep fejlecSorszamAllapot,
            KulcsosDataRowAllapotPillanatkep szallitolevelSorszamAllapot)
        {
            if (ujFejlecSor != null && ujFejlecSor.RowState != DataRowState.Detached)
            {
                ujFejlecSor.Delete();
            }

            TorliUjSorokat(ujTranzakcioSorok);

            // A newly created delivery note row is deleted; when there is none, the existing
            // delivery note row is put back to its snapshot.
            if (ujSzallitolevelSor != null && ujSzallitolevelSor.RowState != DataRowState.Detached)
            {
                ujSzallitolevelSor.Delete();
            }
            else
            {
                DataRowAllapotKezelo.Visszaallit(szallitolevelSorAllapot);
            }

            foreach (DataRowAllapotPillanatkep eredetiTermekAllapot in eredetiTermekAllapotok
                ?? Enumerable.Empty<DataRowAllapotPillanatkep>())
            {
                DataRowAllapotKezelo.Visszaallit(eredetiTermekAllapot);
            }

            DataRowAllapotKezelo.Visszaallit(fejlecIdAllapot);
            DataRowAllapotKezelo.Visszaallit(tranzakcioIdAllapot);
            DataRowAllapotKezelo.Visszaallit(szallitolevelIdAllapot);
            DataRowAllapotKezelo.Visszaallit(fejlecSorszamAllapot);
            DataRowAllapotKezelo.Visszaallit(szallitolevelSorszamAllapot);
        }

        /// <summary>
        /// Writes the saved quantity back into the mennyi column of each row; null keys, detached
        /// rows and a null sequence are skipped.
        /// </summary>
        public static void VisszaallitKeszleteket(
            IEnumerable<KeyValuePair<DataRow, decimal>> eredetiKeszletek)
        {
            if (eredetiKeszletek == null)
            {
                return;
            }

            foreach (KeyValuePair<DataRow, decimal> eredetiKeszlet in eredetiKeszletek)
            {
                if (eredetiKeszlet.Key != null && eredetiKeszlet.Key.RowState != DataRowState.Detached)
                {
                    eredetiKeszlet.Key["mennyi"] = eredetiKeszlet.Value;
                }
            }
        }

        /// <summary>
        /// Result of the type and payment check; HibaUzenet is set only when one of the two
        /// validity flags is false.
        /// </summary>
        public sealed class KozvetlenBizonylatTipusEredmeny
        {
            public bool NyugtaKeszult { get; set; }
            public bool SzamlaKeszult { get; set; }
            public bool ErvenyesBizonylatTipus { get; set; }
            public bool ErvenyesFizetesiMod { get; set; }
            public string HibaUzenet { get; set; }
        }

        /// <summary>
        /// MentendoSorok is get-only and created empty, so callers read or share the list but never
        /// replace it.
        /// </summary>
        public sealed class KozvetlenBizonylatMunkalapEredmeny
        {
            public bool Ervenyes { get; set; }
            public string HibaUzenet { get; set; }
            public string HibaCim { get; set; }
            public bool Figyelmeztetes { get; set; }
            public List<DataRow> MentendoSorok { get; } = new List<DataRow>();
        }

        /// <summary>
        /// The looked-up tables plus the header id column name; any table may be null if the
        /// DataSet lacks it.
        /// </summary>
        public sealed class KozvetlenBizonylatAdatbazisTablak
        {
            public DataTable Leltar { get; set; }
            public DataTable Tranzakciok { get; set; }
            public DataTable IdSzamlalok { get; set; }
            public DataTable Fejlec { get; set; }
            public DataTable Partnerek { get; set; }
            public string FejlecIdTipus { get; set; }
            /// <summary>
            /// Partnerek is not required here, because receipts do not use it.
            /// </summary>
            public bool HianyzikSzuksegesTabla =>
                Leltar == null || Tranzakciok == null || IdSzamlalok == null || Fejlec == null;
        }

        public sealed class KozvetlenBizonylatAdatbazisEllenorzesEredmeny
        {
            public bool Ervenyes { get; set; }
            public string HibaUzenet { get; set; }
            public string HibaCim { get; set; }
            public bool Figyelmeztetes { get; set; }
            public KozvetlenBizonylatAdatbazisTablak Tablak { get; set; }
        }

        public sealed class KozvetlenBizonylatLezarasiAdatEllenorzesEredmeny
        {
            public bool Ervenyes { get; set; }
            public string HibaUzenet { get; set; }
            public string HibaCim { get; set; }
            public bool Figyelmeztetes { get; set; }
            public List<DataRow> MentendoSorok { get; set; }
            public KozvetlenBizonylatAdatbazisTablak Tablak { get; set; }
            public List<EladasiTetelTerv> EladasiTerv { get; set; }
            public System.DateTime Idopont { get; set; }
            public int? PartnerId { get; set; }
        }

        public sealed class KozvetlenBizonylatInditasiEllenorzesEredmeny
        {
            public bool Ervenyes { get; set; }
            public string HibaUzenet { get; set; }
            public string HibaCim { get; set; }
            public bool Figyelmeztetes { get; set; }
            public bool NyugtaKeszult { get; set; }
            public bool SzamlaKeszult { get; set; }
            public List<DataRow> MentendoSorok { get; set; }
            public KozvetlenBizonylatAdatbazisTablak Tablak { get; set; }
            public List<EladasiTetelTerv> EladasiTerv { get; set; }
            public System.DateTime Idopont { get; set; }
            public int? PartnerId { get; set; }
        }

        /// <summary>
        /// Outcome of a closure: Ervenytelen means rejected before saving, Sikertelen means a save
        /// was attempted and rolled back, Sikeres means saved.
        /// </summary>
        public enum KozvetlenBizonylatLezarasiAllapot
        {
            Ervenytelen,
            Sikertelen,
            Sikeres
        }

        public sealed class KozvetlenBizonylatLezarasiEredmeny
        {
            public KozvetlenBizonylatLezarasiAllapot Allapot { get; set; }
            public string Uzenet { get; set; }
            public string Cim { get; set; }
            public bool Figyelmeztetes { get; set; }
            /// <summary>
            /// True for both Sikertelen and Sikeres, so callers can tell whether anything was
            /// attempted against the data.
            /// </summary>
            public bool MentesMegkiserelve { get; set; }
            public int? BizonylatId { get; set; }
        }

        /// <summary>
        /// Holds the row and number pairs returned by the transaction save; the list is created
        /// empty and only filled.
        /// </summary>
        public sealed class EladasiMentettSorok
        {
            public List<KeyValuePair<DataRow, int>> RacsSorok { get; } = new List<KeyValuePair<DataRow, int>>();
        }

        public sealed class KozvetlenBizonylatAzonositoEredmeny
        {
            public int TranzakcioDarab { get; set; }
            public int FejlecId { get; set; }
            public int ElsoTranzakcioId { get; set; }
        }

        /// <summary>
        /// Original values of one leltar row taken before the stock change. SorAllapot decides
        /// during rollback whether RejectChanges is enough or the saved values must be written
        /// back.
        /// </summary>
        public sealed class KozvetlenBizonylatTermekAllapot
        {
            public DataRow Sor { get; set; }
            public decimal Mennyiseg { get; set; }
            public bool Hasznalva { get; set; }
            public bool Leltarozando { get; set; }
            public DataRowState SorAllapot { get; set; }
        }

        /// <summary>
        /// Shared between the in-memory save and the rollback: the save fills the totals,
        /// originals, new transaction rows and header row as it goes, and the rollback reads them
        /// in whatever state the failure left them. The counter snapshots are set before the save
        /// starts.
        /// </summary>
        public sealed class KozvetlenBizonylatMentesAllapot
        {
            public decimal NettoVegosszeg { get; set; }
            public decimal BruttoVegosszeg { get; set; }
            public List<KozvetlenBizonylatTermekAllapot> EredetiTermekAllapotok { get; } = new List<KozvetlenBizonylatTermekAllapot>();
            public List<DataRow> UjTranzakcioSorok { get; } = new List<DataRow>();
            public DataRow UjFejlecSor { get; set; }
            public IdSzamlaloAllapot FejlecIdSzamlaloAllapot { get; set; }
            public IdSzamlaloAllapot TranzakcioIdSzamlaloAllapot { get; set; }
            public IdSzamlaloAllapot BizonylatSorszamSzamlaloAllapot { get; set; }
        }

        public sealed class KozvetlenBizonylatTeljesMentesEredmeny
        {
            public bool Sikeres { get; set; }
            public string HibaUzenet { get; set; }
            public string HibaCim { get; set; }
            public string SikerUzenet { get; set; }
            public string SikerCim { get; set; }
            public int? BizonylatId { get; set; }
        }

        /// <summary>
        /// Totals start at zero and the originals list starts empty, so a save with no rows yields
        /// zero totals and nothing to restore.
        /// </summary>
        public sealed class KozvetlenBizonylatKeszletEredmeny
        {
            public decimal NettoVegosszeg { get; set; }
            public decimal BruttoVegosszeg { get; set; }
            public List<KozvetlenBizonylatTermekAllapot> EredetiTermekAllapotok { get; } = new List<KozvetlenBizonylatTermekAllapot>();
        }
    }
}
