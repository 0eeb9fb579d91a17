/*
 * Builds one delivery note view model either from a stored note in the DataSet or from the live
 * sales worksheet. Both paths fill header and partner data, add lines one at a time, and end by
 * calling BefejezOsszegzest, which works out VAT groups and grand totals from the lines already
 * added. A closed stored note uses its frozen snapshot rows when there are any. Otherwise lines
 * are rebuilt from grouped transaction parts. Payment labels are merged per line, and "Hitel" is
 * shown as "Fizetve (utólag)" once a later payment has cleared an open note. The column readers
 * return defaults for missing columns or DBNull instead of throwing.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    /// <summary>
    /// A szállítólevél megjelenítési adatait állítja össze.
    /// Lezárt szállítólevélnél a lezáráskor befagyasztott tételeket használjuk,
    /// de az aktuális munkalap adataiból ugyanarra a megjelenítési szerkezetre építhetünk.
    /// </summary>
    internal static class SzallitolevelMegjelenitoKezelo
    {
        /// <summary>
        /// Utólagos rendezés: pozitív utólagos befizetés, ismert fizetettség, nulla tartozás.
        /// </summary>
        internal static bool UtolagRendezett(EladasiMunkalapAdatok adatok)
        {
            // Forwards the worksheet's later payment total, current debt and unknown-payment flag
            // to the three-value check below.
            return UtolagRendezett(adatok.SzallitolevelUtolagosBefizetesOsszeg, adatok.SzallitolevelAktualisTartozas, adatok.SzallitolevelFizetettsegIsmeretlen);
        }

        private static bool UtolagRendezett(decimal befizetes, decimal tartozas, bool ismeretlen)
        {
            // All three conditions must hold. For example, a payment of 5000 with debt 0 and known
            // status gives true; the same payment with debt 100 gives false, and so does debt 0
            // with no payment.
            return befizetes > 0m && tartozas == 0m && !ismeretlen;
        }

        /// <summary>Utólag rendezett tételnél a tárolt 'Hitel' helyett 'Fizetve (utólag)' olvasható.</summary>
        internal static string FizetettsegFelirat(string eredeti, bool utolagRendezett)
        {
            // The match ignores case, so "hitel" is replaced too. Every other label, including
            // null, comes back unchanged.
            if (utolagRendezett && string.Equals(eredeti, "Hitel", StringComparison.OrdinalIgnoreCase))
                return "Fizetve (utólag)";
            return eredeti;
        }

        /// <summary>
        /// Throws on a null DataSet, a missing "szallitolevelek" or "tranzakciok" table, or a
        /// header that is missing or deleted. Rows.Find needs a primary key on the note table.
        /// </summary>
        internal static SzallitolevelMegjelenitesiAdatok KeszitTaroltAdatokat(DataSet adatbazis, int szallitolevelId)
        {
            if (adatbazis == null) throw new ArgumentNullException(nameof(adatbazis));
            var szallitolevelek = adatbazis.Tables["szallitolevelek"];
            var tranzakciok = adatbazis.Tables["tranzakciok"];
            if (szallitolevelek == null || tranzakciok == null)
                throw new InvalidOperationException("Hiányzik a szállítólevél megjelenítéséhez szükséges adatbázistábla.");

            var fejlec = szallitolevelek.Rows.Find(szallitolevelId);
            if (fejlec == null || fejlec.RowState == DataRowState.Deleted)
                throw new InvalidOperationException("A kiválasztott szállítólevél már nem található.");

            bool lezart = LogikaiErtek(fejlec, "lezart");
            var korrekcio = SzallitolevelKorrekcioKapcsolatKezelo.Keres(adatbazis, fejlec);
            var adatok = KeszitFejlecAdatokat(adatbazis, fejlec);
            adatok.Lezart = lezart;
            adatok.KorrekciosSzallitolevel = korrekcio.Korrekcios;
            adatok.KorrekcioTipus = korrekcio.KorrekcioTipus;
            adatok.EredetiSzallitolevelId = korrekcio.EredetiSzallitolevelId;
            // A closed note's debt is worked out together with its header row. An open note's debt
            // comes from its transactions only.
            adatok.Tartozas = lezart
                ? SzallitolevelBizonylatKezelo.LezartTartozas(fejlec, tranzakciok, szallitolevelId)
                : SzallitolevelBizonylatKezelo.AktualisTartozas(tranzakciok, szallitolevelId);
            adatok.FizetettsegIsmeretlen = SzallitolevelBizonylatKezelo.VanIsmeretlenFizetettseg(tranzakciok, szallitolevelId);
            // The settled-later relabelling applies only to notes that are not closed. Closed
            // notes keep the labels they have.
            bool utolagRendezett = !lezart && UtolagRendezett(
                LELTAR.Shared.SzallitolevelBefizetesTarolo.Osszeg(adatbazis, szallitolevelId), adatok.Tartozas, adatok.FizetettsegIsmeretlen);
            // Correction notes take their state label from the correction lookup. Other notes get
            // either LEZÁRT or FÉLRETETT.
            adatok.AllapotFelirat = korrekcio.Korrekcios
                ? korrekcio.AllapotFelirat
                : lezart ? "LEZÁRT" : "FÉLRETETT";
            adatok.AllapotMagyarazat = korrekcio.Korrekcios
                ? "A korrekciós szállítólevél a kapcsolódó módosító vagy érvénytelenítő bizonylat készletmozgását rögzíti."
                : lezart
                    ? "A lezárt szállítólevél változtathatatlan állapota."
                    : "A félretett szállítólevél jelenleg szerkeszthető.";

            // Frozen rows are fetched only for closed notes. An open note gets an empty array, so
            // the rebuild branch below runs.
            var befagyasztottTetelek = lezart
                ? LELTAR.Shared.BizonylatPillanatkepIro.BefagyasztottTetelek(adatbazis, "szallitolevel", szallitolevelId)
                : Array.Empty<DataRow>();
            // A closed note that has no frozen rows also falls back to rebuilding its lines from
            // transactions.
            if (befagyasztottTetelek.Count > 0)
            {
                // Frozen rows are paired with transaction groups by position: group n matches the
                // frozen row whose "sorszam" is n. When no group matches, reszek stays null and
                // the label becomes "Ismeretlen". The settled-later flag is not passed here.
                var csoportokSorszamSzerint = FizetettsegiCsoportokSorszamSzerint(tranzakciok, szallitolevelId, korrekcio.Korrekcios);
                foreach (var tetel in befagyasztottTetelek)
                {
                    int sorszam = EgeszErtek(tetel, "sorszam");
                    csoportokSorszamSzerint.TryGetValue(sorszam, out var reszek);
                    HozzaadBefagyasztottTetelt(adatok, adatbazis, tetel, TetelFizetettsegFelirat(reszek));
                }
            }
            else
            {
                foreach (var csoport in SzallitolevelBizonylatKezelo.TetelCsoportok(tranzakciok, szallitolevelId, korrekcio.Korrekcios))
                {
                    // Product, name, unit, VAT and unit prices come from the first part, while
                    // quantity is summed over all parts. For example, parts of 2 and 3 give a line
                    // of 5.
                    var elso = csoport.First();
                    decimal mennyiseg = csoport.Sum(resz => resz.Mennyiseg);
                    HozzaadTetelt(
                        adatok,
                        adatbazis,
                        elso.TermekId,
                        elso.TermekNev,
                        mennyiseg,
                        elso.Me,
                        elso.Afa,
                        elso.AfaJelleg,
                        elso.NettoEgysegar,
                        elso.BruttoEgysegar,
                        TetelFizetettsegFelirat(csoport, utolagRendezett));
                }
            }

            // Must run after every line has been added, because the VAT groups and totals are read
            // from Tetelek.
            BefejezOsszegzest(adatok);
            return adatok;
        }

        /// <summary>
        /// Marks the result as a worksheet snapshot. If the worksheet has a note id and its header
        /// row exists, header data comes from the database. If the id has no row, only the id is
        /// set. Without an id, the labels say the note is not yet recorded.
        /// </summary>
        internal static SzallitolevelMegjelenitesiAdatok KeszitAktualisMunkalapAdatokat(DataSet adatbazis, EladasiMunkalapAdatok eladasiAdatok)
        {
            if (adatbazis == null) throw new ArgumentNullException(nameof(adatbazis));
            if (eladasiAdatok == null) throw new ArgumentNullException(nameof(eladasiAdatok));

            SzallitolevelMegjelenitesiAdatok adatok;
            if (eladasiAdatok.SzallitolevelId.HasValue)
            {
                var korabbiFejlec = adatbazis.Tables["szallitolevelek"]?.Rows.Find(eladasiAdatok.SzallitolevelId.Value);
                adatok = korabbiFejlec != null
                    ? KeszitFejlecAdatokat(adatbazis, korabbiFejlec)
                    : new SzallitolevelMegjelenitesiAdatok { SzallitolevelId = eladasiAdatok.SzallitolevelId };
                adatok.AllapotFelirat = "FÉLRETETT – AKTUÁLIS PILLANATKÉP";
                adatok.AllapotMagyarazat = "A nézet a munkalapon látható, még nem feltétlenül rögzített módosításokat is tartalmazza.";
            }
            else
            {
                adatok = new SzallitolevelMegjelenitesiAdatok
                {
                    AllapotFelirat = "NYITOTT – NEM RÖGZÍTETT",
                    AllapotMagyarazat = "A nézet a még nem félretett szállítólevél aktuális pillanatképe."
                };
            }
            adatok.AktualisMunkalapPillanatkep = true;
            // Debt includes the current worksheet input. The second argument is passed as null.
            adatok.Tartozas = MunkalapUzletiLogika.SzallitolevelTartozasAktualisFelvitellel(eladasiAdatok, null);
            adatok.FizetettsegIsmeretlen = eladasiAdatok.SzallitolevelFizetettsegIsmeretlen;
            // Partner id and name come from the worksheet and override any header values.
            // KitoltPartnerAdatokat then replaces the name only if the partner row has a non-blank
            // one, and sets address and tax number.
            adatok.PartnerId = eladasiAdatok.PartnerId;
            adatok.PartnerNev = eladasiAdatok.PartnerNev ?? "";
            adatok.Megjegyzes = eladasiAdatok.SzallitolevelMegjegyzes ?? "";
            KitoltPartnerAdatokat(adatbazis, adatok, eladasiAdatok.PartnerId);

            var eredeti = eladasiAdatok.TetelTabla;
            bool utolagRendezett = UtolagRendezett(eladasiAdatok);
            if (eredeti != null)
            {
                foreach (DataRow sor in eredeti.Rows)
                {
                    // Deleted rows are skipped because reading their current values throws
                    // DeletedRowInaccessibleException.
                    if (sor.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }
                    // The product id is read from the "sorsz" column of the worksheet row.
                    int termekId = EgeszErtek(sor, "sorsz");
                    var termek = KeresTermeket(adatbazis, termekId);
                    string nev = SzovegErtek(sor, "nev");
                    decimal mennyiseg = DecimalisErtek(sor, "mennyiség");
                    decimal brutto = DecimalisErtek(sor, "BRUTTO");
                    decimal netto = DecimalisErtek(sor, "NETTO");
                    // The rate stays 0 when the product is not found. Otherwise it is whatever
                    // TryAfaSzazalek writes out.
                    decimal afa = 0m;
                    string afaJelleg = AfaJellegKezelo.MunkalapForditottAfa(sor) ? "FAD" : "";
                    if (termek != null)
                    {
                        AfaKezelo.TryAfaSzazalek(termek, out afa);
                    }
                    // A net price is worked out from gross only when net is 0, gross is not 0 and
                    // the rate is not negative. A stored net value is never overwritten here.
                    if (netto == 0m && brutto != 0m && afa >= 0m)
                    {
                        netto = AfaJellegKezelo.NettoEgysegarFelszamitottArbol(brutto, afa, afaJelleg);
                    }
                    // The row's raw payment text is first turned into a label, then swapped for
                    // "Fizetve (utólag)" only when the note is settled later and
                    // MentettTranzakcioSor accepts this row.
                    HozzaadTetelt(
                        adatok,
                        adatbazis,
                        termekId,
                        nev,
                        mennyiseg,
                        termek == null ? "" : SzovegErtek(termek, "me"),
                        afa,
                        afaJelleg,
                        netto,
                        brutto,
                        FizetettsegFelirat(SzallitolevelBizonylatKezelo.TetelFizetettsegFelirat(SzovegErtek(sor, "fizetettség")), utolagRendezett && MunkalapUzletiLogika.MentettTranzakcioSor(sor)));
                }
            }

            BefejezOsszegzest(adatok);
            return adatok;
        }

        /// <summary>
        /// Shared header fill-in. A partner id of 0 or less, which includes a missing or null
        /// column, becomes null, and then no partner lookup happens.
        /// </summary>
        private static SzallitolevelMegjelenitesiAdatok KeszitFejlecAdatokat(DataSet adatbazis, DataRow fejlec)
        {
            int partnerId = EgeszErtek(fejlec, "partner_id");
            var adatok = new SzallitolevelMegjelenitesiAdatok
            {
                SzallitolevelId = EgeszErtek(fejlec, "szallitolevel_id"),
                Bizonylatszam = SzovegErtek(fejlec, "bizonylatszam"),
                PartnerId = partnerId <= 0 ? null : partnerId,
                Letrehozva = DatumErtek(fejlec, "letrehozva"),
                Lezarva = DatumErtek(fejlec, "lezarva"),
                Megjegyzes = SzovegErtek(fejlec, "megjegyzes"),
                KapcsolodoBizonylatFelirat = KapcsolodoBizonylatFelirat(adatbazis, fejlec)
            };
            KitoltPartnerAdatokat(adatbazis, adatok, adatok.PartnerId);
            return adatok;
        }

        /// <summary>
        /// Adds one line. The line values are computed here, not taken from the caller.
        /// </summary>
        private static void HozzaadTetelt(
            SzallitolevelMegjelenitesiAdatok adatok,
            DataSet adatbazis,
            int termekId,
            string termekNev,
            decimal mennyiseg,
            string me,
            decimal afa,
            string afaJelleg,
            decimal nettoEgysegar,
            decimal bruttoEgysegar,
            string fizetettsegFelirat)
        {
            var termek = KeresTermeket(adatbazis, termekId);
            (decimal NettoSorOsszeg, decimal AfaSorOsszeg, decimal BruttoSorOsszeg) sorErtekek;
            // When the document number passes SzamlazoBizonylatszam, the net unit price passed in
            // is discarded. It is worked out again from gross through SzamitasiLanc, and
            // EladasiSorErtekek supplies the line sums.
            if (LELTAR.Shared.OfflineSzallitolevelAtadas.SzamlazoBizonylatszam(adatok.Bizonylatszam))
            {
                bool forditottAfa = AfaJellegKezelo.Normalizal(afaJelleg) == "FAD";
                nettoEgysegar = LELTAR.Szamlazas.SzamitasiLanc.NettoEgysegar(bruttoEgysegar, afa, forditottAfa);
                sorErtekek = LELTAR.Shared.BizonylatSorOsszevono.EladasiSorErtekek(mennyiseg, bruttoEgysegar, afa, forditottAfa);
            }
            else
            {
                // Otherwise net and gross line sums come from quantity times each unit price. VAT
                // is HivatalosErtek of their difference, e.g. 1270 and 1000 give
                // HivatalosErtek(270).
                decimal nettoSor = PenzugyiErtekKezelo.HivatalosSorOsszeg(mennyiseg, nettoEgysegar);
                decimal bruttoSor = PenzugyiErtekKezelo.HivatalosSorOsszeg(mennyiseg, bruttoEgysegar);
                sorErtekek = (nettoSor, PenzugyiErtekKezelo.HivatalosErtek(bruttoSor - nettoSor), bruttoSor);
            }
            // Name and unit fall back to the product row only when the value passed in is blank
            // and the product exists. Cikkszam is empty when there is no product, and a blank
            // payment label becomes "Ismeretlen".
            adatok.Tetelek.Add(new SzallitolevelMegjelenitoTetel
            {
                TermekId = termekId,
                Cikkszam = termek == null ? "" : TermekCikkszamKezelo.EredetiCikkszamListaSzoveg(adatbazis, termekId),
                TermekNev = string.IsNullOrWhiteSpace(termekNev) && termek != null ? SzovegErtek(termek, "nev") : termekNev ?? "",
                Mennyiseg = mennyiseg,
                Me = !string.IsNullOrWhiteSpace(me) ? me : termek == null ? "" : SzovegErtek(termek, "me"),
                Afa = afa,
                AfaJelleg = AfaJellegKezelo.Normalizal(afaJelleg),
                NettoEgysegar = PenzugyiErtekKezelo.HivatalosErtek(nettoEgysegar),
                BruttoEgysegar = PenzugyiErtekKezelo.HivatalosErtek(bruttoEgysegar),
                NettoSorOsszeg = sorErtekek.NettoSorOsszeg,
                AfaSorOsszeg = sorErtekek.AfaSorOsszeg,
                BruttoSorOsszeg = sorErtekek.BruttoSorOsszeg,
                FizetettsegFelirat = string.IsNullOrWhiteSpace(fizetettsegFelirat) ? "Ismeretlen" : fizetettsegFelirat
            });
        }


        /// <summary>
        /// Every amount is copied from the frozen row exactly as stored, with no recalculation.
        /// Only Cikkszam is read live from the product table.
        /// </summary>
        private static void HozzaadBefagyasztottTetelt(
            SzallitolevelMegjelenitesiAdatok adatok,
            DataSet adatbazis,
            DataRow tetel,
            string fizetettsegFelirat)
        {
            int termekId = EgeszErtek(tetel, "termek_id");
            var termek = KeresTermeket(adatbazis, termekId);
            adatok.Tetelek.Add(new SzallitolevelMegjelenitoTetel
            {
                TermekId = termekId,
                Cikkszam = termek == null ? "" : TermekCikkszamKezelo.EredetiCikkszamListaSzoveg(adatbazis, termekId),
                TermekNev = SzovegErtek(tetel, "termek_nev"),
                Mennyiseg = DecimalisErtek(tetel, "mennyiseg"),
                Me = SzovegErtek(tetel, "me"),
                Afa = DecimalisErtek(tetel, "afa"),
                AfaJelleg = AfaJellegKezelo.Normalizal(SzovegErtek(tetel, "afa_jelleg")),
                NettoEgysegar = DecimalisErtek(tetel, "netto_egysegar"),
                BruttoEgysegar = DecimalisErtek(tetel, "brutto_egysegar"),
                NettoSorOsszeg = DecimalisErtek(tetel, "netto_sorosszeg"),
                AfaSorOsszeg = DecimalisErtek(tetel, "afa_osszeg"),
                BruttoSorOsszeg = DecimalisErtek(tetel, "brutto_sorosszeg"),
                FizetettsegFelirat = string.IsNullOrWhiteSpace(fizetettsegFelirat) ? "Ismeretlen" : fizetettsegFelirat
            });
        }

        /// <summary>
        /// Numbers the groups 1, 2, 3… in the order TetelCsoportok yields them. The group keys are
        /// ignored, so pairing with frozen rows depends on that order matching their "sorszam"
        /// values.
        /// </summary>
        private static Dictionary<int, IGrouping<int, SzallitolevelTetelResz>> FizetettsegiCsoportokSorszamSzerint(
            DataTable tranzakciok,
            int szallitolevelId,
            bool korrekcios)
        {
            var uzletiTetelek = SzallitolevelBizonylatKezelo.TetelCsoportok(tranzakciok, szallitolevelId, korrekcios);
            var eredmeny = new Dictionary<int, IGrouping<int, SzallitolevelTetelResz>>();
            int sorszam = 0;
            foreach (var forras in uzletiTetelek)
            {
                eredmeny[++sorszam] = forras;
            }
            return eredmeny;
        }

        /// <summary>
        /// Labels are made unique without regard to case. An empty input, or any "Ismeretlen" part,
        /// gives "Ismeretlen". A single label is returned as is, and two or more different labels
        /// give "Vegyes".
        /// </summary>
        private static string TetelFizetettsegFelirat(IEnumerable<SzallitolevelTetelResz>? reszek, bool utolagRendezett = false)
        {
            var allapotok = (reszek ?? Enumerable.Empty<SzallitolevelTetelResz>())
                .Select(resz => SzallitolevelBizonylatKezelo.TetelFizetettsegFelirat(resz?.ElviteliRendezes))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (allapotok.Length == 0 || allapotok.Any(allapot => string.Equals(allapot, "Ismeretlen", StringComparison.OrdinalIgnoreCase)))
                return "Ismeretlen";
            // This Contains check matches exact case. When it matches, the result is "Fizetve
            // (utólag)" even if other parts had different labels.
            if (utolagRendezett && allapotok.Contains("Hitel"))
                return FizetettsegFelirat("Hitel", utolagRendezett);
            return allapotok.Length == 1 ? allapotok[0] : "Vegyes";
        }

        /// <summary>
        /// VAT groups come from each line's rate, reverse-charge flag and line sums.
        /// AfaOsszesitesek is appended to and never cleared, so a second call would add the groups
        /// again.
        /// </summary>
        private static void BefejezOsszegzest(SzallitolevelMegjelenitesiAdatok adatok)
        {
            var csoportok = BizonylatOsszesito.AfaCsoportok(adatok.Tetelek.Select(tetel =>
                new OsszesitendoSor(tetel.Afa, AfaJellegKezelo.Normalizal(tetel.AfaJelleg) == "FAD",
                    new SorErtekek(tetel.NettoSorOsszeg, tetel.AfaSorOsszeg, tetel.BruttoSorOsszeg))));
            foreach (var csoport in csoportok)
            {
                adatok.AfaOsszesitesek.Add(new SzallitolevelMegjelenitoAfaOsszesites
                {
                    Afa = csoport.AfaSzazalek,
                    AfaJelleg = csoport.ForditottAfa ? "FAD" : "",
                    NettoOsszeg = csoport.Netto,
                    AfaOsszeg = csoport.Afa,
                    BruttoOsszeg = csoport.Brutto
                });
            }
            // The grand totals are plain sums of the line sums, worked out separately from the
            // group sums.
            adatok.NettoVegosszeg = adatok.Tetelek.Sum(tetel => tetel.NettoSorOsszeg);
            adatok.AfaVegosszeg = adatok.Tetelek.Sum(tetel => tetel.AfaSorOsszeg);
            adatok.BruttoVegosszeg = adatok.Tetelek.Sum(tetel => tetel.BruttoSorOsszeg);
        }

        /// <summary>
        /// Does nothing when the id is null or the partner table or row is missing.
        /// </summary>
        private static void KitoltPartnerAdatokat(DataSet adatbazis, SzallitolevelMegjelenitesiAdatok adatok, int? partnerId)
        {
            if (!partnerId.HasValue)
                return;
            var partnerek = adatbazis.Tables["partnerek"];
            var partner = partnerek?.Rows.Find(partnerId.Value);
            if (partner == null)
                return;
            string nev = SzovegErtek(partner, "nev");
            if (!string.IsNullOrWhiteSpace(nev))
                adatok.PartnerNev = nev;
            // Address parts are joined with spaces and blank parts are dropped, e.g. "A", "", "C",
            // "D" gives "A C D".
            adatok.PartnerCim = string.Join(" ", new[]
            {
                SzovegErtek(partner, "orszag"),
                SzovegErtek(partner, "irsz"),
                SzovegErtek(partner, "varos"),
                SzovegErtek(partner, "cim")
            }.Where(elem => !string.IsNullOrWhiteSpace(elem)));
            adatok.PartnerAdoszam = SzovegErtek(partner, "adoszam");
        }

        /// <summary>
        /// The invoice link is checked before the receipt link, so if both columns are set only the
        /// invoice is shown. A missing number gives a label such as "Számla #7".
        /// </summary>
        private static string KapcsolodoBizonylatFelirat(DataSet adatbazis, DataRow fejlec)
        {
            if (fejlec != null && fejlec.Table.Columns.Contains("szamla_id") && !fejlec.IsNull("szamla_id"))
            {
                int id = Convert.ToInt32(fejlec["szamla_id"]);
                string szam = SzovegErtek(adatbazis?.Tables["szamlak"]?.Rows.Find(id), "bizonylatszam");
                return "Számla " + (string.IsNullOrWhiteSpace(szam) ? "#" + id : szam);
            }
            if (fejlec != null && fejlec.Table.Columns.Contains("nyugta_id") && !fejlec.IsNull("nyugta_id"))
            {
                int id = Convert.ToInt32(fejlec["nyugta_id"]);
                string szam = SzovegErtek(adatbazis?.Tables["nyugtak"]?.Rows.Find(id), "bizonylatszam");
                return "Nyugta " + (string.IsNullOrWhiteSpace(szam) ? "#" + id : szam);
            }
            return "";
        }

        private static DataRow? KeresTermeket(DataSet adatbazis, int termekId)
        {
            // Ids of 0 or less are never looked up. A missing "leltar" table also gives null.
            return termekId > 0 ? adatbazis.Tables["leltar"]?.Rows.Find(termekId) : null;
        }

        /// <summary>
        /// Returns 0 for a null row, a missing column, DBNull, or a value that fails to convert,
        /// because the exception is swallowed.
        /// </summary>
        private static int EgeszErtek(DataRow sor, string oszlopNev)
        {
            if (sor == null || sor.Table == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
                return 0;
            try { return Convert.ToInt32(sor[oszlopNev]); } catch { return 0; }
        }

        private static decimal DecimalisErtek(DataRow sor, string oszlopNev)
        {
            if (sor == null || sor.Table == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
                return 0m;
            object ertek = sor[oszlopNev];
            // Decimal values are returned directly. Anything else is parsed from its text, first
            // in the current culture and then in the invariant one. Text that fails both becomes
            // 0.
            if (ertek is decimal d) return d;
            if (decimal.TryParse(ertek.ToString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out d)) return d;
            if (decimal.TryParse(ertek.ToString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
            return 0m;
        }

        /// <summary>
        /// Unlike the integer reader, this reader does not catch conversion failures.
        /// </summary>
        private static DateTime? DatumErtek(DataRow sor, string oszlopNev)
        {
            return sor != null && sor.Table != null && sor.Table.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
                ? Convert.ToDateTime(sor[oszlopNev])
                : null;
        }

        /// <summary>
        /// False for a missing column or DBNull. Otherwise Convert.ToBoolean decides, and it can
        /// throw on values it cannot convert.
        /// </summary>
        private static bool LogikaiErtek(DataRow sor, string oszlopNev)
        {
            return sor != null
                && sor.Table != null
                && sor.Table.Columns.Contains(oszlopNev)
                && !sor.IsNull(oszlopNev)
                && Convert.ToBoolean(sor[oszlopNev]);
        }

        /// <summary>
        /// Gives an empty string for a null row, a missing column or DBNull, so callers can test
        /// for blank instead of null.
        /// </summary>
        private static string SzovegErtek(DataRow sor, string oszlopNev)
        {
            return sor != null && sor.Table != null && sor.Table.Columns.Contains(oszlopNev) && !sor.IsNull(oszlopNev)
                ? sor[oszlopNev].ToString() ?? ""
                : "";
        }
    }
}
