/*
 * Builds read-only list and detail views of receipts and invoices from a DataSet that is already
 * loaded. The list path reads the "nyugtak" and "szamlak" tables and works out each row's partner,
 * delivery note, payable amount and NAV state. It then links corrections to their originals and
 * sorts the result newest first. The detail path collects an invoice's NAV transactions and its
 * line items, which come from a frozen snapshot or from linked transaction rows. It also builds
 * VAT group totals, a total-mismatch warning and, for invoices, a partner block. The column
 * helpers at the bottom turn missing tables, columns or DBNull values into 0, "",
 * DateTime.MinValue or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    // Meglévő nyugták, számlák, nav_tranzakciók és korrekciós kapcsolatok felderítése már fennálló DataSetből.
    // Nem ír adatot és nem hív NAV-műveletet.

    internal static class BizonylatMegjelenitoKezelo
    {
        /// <summary>
        /// Reads the active NAV environment again on every call, so the list always reflects the
        /// current setting.
        /// </summary>
        internal static List<BizonylatListaElem> KeszitBizonylatListat(DataSet adatbazis, string tipusSzuroKulcs = null)
        {
            return KeszitBizonylatListatKornyezetben(
                adatbazis,
                tipusSzuroKulcs,
                NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet());
        }

        /// <summary>
        /// Takes the NAV environment as a parameter, which lets a caller build the list for an
        /// environment other than the active one.
        /// </summary>
        internal static List<BizonylatListaElem> KeszitBizonylatListatKornyezetben(
            DataSet adatbazis,
            string tipusSzuroKulcs,
            NavKornyezet kornyezet)
        {
            List<BizonylatListaElem> eredmeny = new List<BizonylatListaElem>();

            // The environment code chooses which NAV transaction rows count as matching in the
            // per-invoice state index built later.
            string kornyezetKod = NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);

            // Filter rules: a null or whitespace key includes both types, "nyugta" includes only
            // receipts and "szamla" includes only invoices. Any other key, including "Szamla" (the
            // comparison is ordinal and case-sensitive), matches neither and yields an empty list.
            bool vanSzuro = !string.IsNullOrWhiteSpace(tipusSzuroKulcs);
            bool nyugtaKell = !vanSzuro || string.Equals(tipusSzuroKulcs, "nyugta", StringComparison.Ordinal);
            bool szamlaKell = !vanSzuro || string.Equals(tipusSzuroKulcs, "szamla", StringComparison.Ordinal);

            // Receipts are passed with vanPartner false: they get no NAV index, their NAV state is
            // "nem_alkalmazhato", and their partner can come only from a linked delivery note.
            if (nyugtaKell)
                HozzaadBizonylatokat(eredmeny, adatbazis, "nyugtak", "nyugta_id", "nyugta", "Nyugta", false, kornyezetKod);

            if (szamlaKell)
                HozzaadBizonylatokat(eredmeny, adatbazis, "szamlak", "szamla_id", "szamla", "Számla", true, kornyezetKod);

            // This must run after both tables have been added, because corrections are matched to
            // originals only within the collected list. If the filter removes an original, its
            // corrections keep an empty original number.
            FrissitKorrekciosAllapotokat(eredmeny);

            // Sorts newest first, then by higher id, then by label. Rows without a date get
            // DateTime.MinValue and so end up last.
            return eredmeny
                .OrderByDescending(elem => elem.Datum)
                .ThenByDescending(elem => elem.Azonosito)
                .ThenBy(elem => elem.TipusFelirat)
                .ToList();
        }

        internal static BizonylatReszletek KeszitReszleteket(DataSet adatbazis, BizonylatListaElem fejlec)
        {
            var eredmeny = new BizonylatReszletek { Fejlec = fejlec };

            // Called before the null checks because it does its own guarding. A null DataSet or
            // header therefore still returns a details object holding only the header.
            HozzaadNavTranzakcioReszleteket(adatbazis, fejlec, eredmeny);

            // Without a "tranzakciok" table the method returns here, so items, VAT totals, the
            // warning and the partner block all stay unset.
            if (adatbazis == null || fejlec == null || adatbazis.Tables["tranzakciok"] == null)
                return eredmeny;

            eredmeny.Tetelek.AddRange(BizonylatTetelek(adatbazis, fejlec));

            // Each item becomes an input row made of its VAT rate, a reverse-charge flag (true
            // when the normalised VAT type is "FAD") and its net, VAT and gross amounts.
            // BizonylatOsszesito turns these rows into the group totals.
            foreach (AfaCsoportOsszesites osszesites in BizonylatOsszesito.AfaCsoportok(
                eredmeny.Tetelek.Select(tetel => new OsszesitendoSor(
                    tetel.Afa,
                    AfaJellegKezelo.Normalizal(tetel.AfaJelleg) == "FAD",
                    new SorErtekek(tetel.NettoSorOsszeg, tetel.AfaOsszeg, tetel.BruttoSorOsszeg)))))
            {
                // The summary's reverse-charge flag is turned back into the "FAD" marker, or into
                // an empty string when the flag is off.
                eredmeny.AfaOsszesitesek.Add(new BizonylatAfaOsszesitoElem
                {
                    Afa = osszesites.AfaSzazalek,
                    AfaJelleg = osszesites.ForditottAfa ? "FAD" : "",
                    NettoOsszeg = osszesites.Netto,
                    AfaOsszeg = osszesites.Afa,
                    BruttoOsszeg = osszesites.Brutto
                });
            }

            // Exact decimal comparison with no tolerance. Items summing to 1000 against a stored
            // 1001 produce the warning, which is informational and does not stop the details from
            // being returned.
            decimal tetelBruttoOsszeg = eredmeny.Tetelek.Sum(tetel => tetel.BruttoSorOsszeg);
            if (tetelBruttoOsszeg != fejlec.BruttoVegosszeg)
            {
                eredmeny.EllenorzesiFigyelmeztetes =
                    "Figyelem: a tételsorok összege (" +
                    PenzugyiErtekKezelo.FormazMegjelenitesre(tetelBruttoOsszeg) +
                    " Ft) eltér a tárolt bizonylati végösszegtől (" +
                    PenzugyiErtekKezelo.FormazMegjelenitesre(fejlec.BruttoVegosszeg) + " Ft).";
            }

            // The list's partner name is the default. Only invoices replace it with the multi-line
            // block built below.
            eredmeny.PartnerAdatok = fejlec.PartnerNev;
            if (fejlec.TipusKulcs == "szamla")
            {
                SzamlaMegjelenitesiAdatok megjelenitesiAdatok = SzamlaMegjelenitesiAdatKeszito.Keszit(
                    adatbazis,
                    fejlec,
                    eredmeny,
                    null);
                // Newlines in the address become ", " so the address fits on one line of the
                // block. Name and address are always added; the other fields are added only when
                // non-blank.
                List<string> resztvevo = new List<string>
                {
                    megjelenitesiAdatok.VevoNev,
                    megjelenitesiAdatok.VevoCim.Replace("\n", ", ")
                };
                if (!string.IsNullOrWhiteSpace(megjelenitesiAdatok.VevoAdoszam))
                    resztvevo.Add("Adószám: " + megjelenitesiAdatok.VevoAdoszam);
                if (!string.IsNullOrWhiteSpace(megjelenitesiAdatok.VevoCsoporttagAdoszam))
                    resztvevo.Add("Csoporttag adószáma: " + megjelenitesiAdatok.VevoCsoporttagAdoszam);
                if (!string.IsNullOrWhiteSpace(megjelenitesiAdatok.VevoEuAdoszam))
                    resztvevo.Add("EU-adószám: " + megjelenitesiAdatok.VevoEuAdoszam);
                if (!string.IsNullOrWhiteSpace(megjelenitesiAdatok.VevoEmail))
                    resztvevo.Add("E-mail: " + megjelenitesiAdatok.VevoEmail);
                // The Where also drops a blank name or address, so the block never contains empty
                // lines.
                eredmeny.PartnerAdatok = string.Join("\n", resztvevo
                    .Where(sor => !string.IsNullOrWhiteSpace(sor)));
                // Rows.Find needs a primary key on "szamlak" and looks the row up by the invoice
                // id. A missing table gives a null row.
                DataRow szamlaFejlecRow = adatbazis.Tables["szamlak"]?.Rows.Find(fejlec.Azonosito);
                // The label says whether the partner data above were frozen at issue time or come
                // from the current partner records.
                eredmeny.PartnerAdatForras = SzamlaPillanatkepFejlecOlvaso.VanRogzitettPillanatkep(szamlaFejlecRow)
                    ? "Kiállításkor rögzített partneradatok"
                    : "Kiállításkori partneradat nem maradt fenn; a jelenlegi partnertörzs adatai láthatók.";
            }

            return eredmeny;
        }

        /// <summary>
        /// For an invoice issued from delivery note 5, both the snapshot lookup and the transaction
        /// fallback use ("szallitolevel", 5), not the invoice's own type and id.
        /// TranzakcioBizonylathozTartozik applies the same rule.
        /// </summary>
        internal static List<BizonylatTetelElem> BizonylatTetelek(DataSet adatbazis, BizonylatListaElem fejlec)
        {
            string pillanatkepTipus = fejlec.SzallitolevelId.HasValue ? "szallitolevel" : fejlec.TipusKulcs;
            int pillanatkepAzonosito = fejlec.SzallitolevelId ?? fejlec.Azonosito;
            IReadOnlyList<DataRow> pillanatkepTetelek = BizonylatPillanatkepIro.BefagyasztottTetelek(
                adatbazis,
                pillanatkepTipus,
                pillanatkepAzonosito);
            // A non-empty snapshot always wins over live transaction rows.
            if (pillanatkepTetelek.Count > 0)
            {
                // Discounts are shown only for invoices that come from a delivery note and are not
                // corrections, that is, have no original document id.
                bool szallitolevelSzamlaja = fejlec.TipusKulcs == "szamla"
                    && fejlec.SzallitolevelId.HasValue
                    && !fejlec.EredetiBizonylatId.HasValue;
                // The general discount percentage is read from the delivery-note row. It is null
                // when that row or column is missing.
                decimal? altalanosKedvezmeny = szallitolevelSzamlaja
                    ? NullableDecimalisErtek(adatbazis.Tables["szallitolevelek"]?.Rows.Find(pillanatkepAzonosito), "altalanos_kedvezmeny_szazalek")
                    : null;
                // Zero-quantity snapshot lines are dropped from the view.
                return pillanatkepTetelek
                    .Select(tetel => BefagyasztottTetelElem(tetel, szallitolevelSzamlaja, altalanosKedvezmeny))
                    .Where(tetel => tetel.Mennyiseg != 0)
                    .ToList();
            }

            // Fallback path: non-deleted transaction rows linked to this document are merged into
            // sale lines by BizonylatSorOsszevono, with 1 as its second argument, and
            // zero-quantity results are removed.
            var tranzakciok = adatbazis.Tables["tranzakciok"];
            return BizonylatSorOsszevono.EladasiSorok(tranzakciok.Rows.Cast<DataRow>()
                    .Where(sor => sor.RowState != DataRowState.Deleted && TranzakcioBizonylathozTartozik(sor, fejlec)), 1)
                .Where(sor => sor.Mennyiseg != 0)
                .Select(OsszevontTetelElem)
                .ToList();
        }

        /// <summary>
        /// Maps one snapshot row to a display item. Missing columns become 0 or "", and the
        /// discount is filled in only when the caller asks for it.
        /// </summary>
        private static BizonylatTetelElem BefagyasztottTetelElem(DataRow tetel, bool kedvezmenytKijelez, decimal? altalanosKedvezmeny)
        {
            decimal bruttoEgysegar = DecimalisErtek(tetel, "brutto_egysegar");
            return new BizonylatTetelElem
            {
                BizonylatSorId = EgeszErtek(tetel, "sorszam"),
                TermekId = EgeszErtek(tetel, "termek_id"),
                TermekNev = SzovegErtek(tetel, "termek_nev"),
                Mennyiseg = DecimalisErtek(tetel, "mennyiseg"),
                Me = SzovegErtek(tetel, "me"),
                Afa = DecimalisErtek(tetel, "afa"),
                AfaJelleg = AfaJellegKezelo.Normalizal(SzovegErtek(tetel, "afa_jelleg")),
                NettoEgysegar = DecimalisErtek(tetel, "netto_egysegar"),
                BruttoEgysegar = bruttoEgysegar,
                KedvezmenySzazalek = kedvezmenytKijelez ? BefagyasztottKedvezmeny(tetel, bruttoEgysegar, altalanosKedvezmeny) : null,
                NettoSorOsszeg = DecimalisErtek(tetel, "netto_sorosszeg"),
                AfaOsszeg = DecimalisErtek(tetel, "afa_osszeg"),
                BruttoSorOsszeg = DecimalisErtek(tetel, "brutto_sorosszeg"),
                Arkulonbozet = LogikaiErtek(tetel, "arkulonbozet")
            };
        }

        /// <summary>
        /// Returns null for a negative price, for an original price that is missing or not
        /// positive, and for a price that is not below the original. Otherwise it returns the
        /// general percentage only when that percentage applied to the original price gives exactly
        /// this price; in every other case it returns a per-line percentage. Example: with original
        /// 1000, price 900 and general 10, it shows 10 if KedvezmenyesBruttoEgysegar(1000, 10)
        /// returns 900. The same happens unless the line is flagged as individually discounted.
        /// </summary>
        private static decimal? BefagyasztottKedvezmeny(DataRow tetel, decimal brutto, decimal? altalanos)
        {
            if (brutto < 0)
                return null;
            decimal? eredeti = NullableDecimalisErtek(tetel, "eredeti_brutto_egysegar");
            if (eredeti is not > 0 || brutto >= eredeti.Value)
                return null;
            // The per-line case also covers an individual-discount flag and a general value
            // outside (0, 100]. The ?. means a null result from EladasiKedvezmenyMegjelenitese
            // shows no discount.
            return LogikaiErtek(tetel, "kedvezmeny_egyedi")
                || !altalanos.HasValue
                || altalanos.Value <= 0
                || altalanos.Value > 100
                || MunkalapUzletiLogika.KedvezmenyesBruttoEgysegar(eredeti.Value, altalanos.Value) != brutto
                ? MunkalapUzletiLogika.EladasiKedvezmenyMegjelenitese(eredeti.Value, brutto)?.Item2
                : altalanos;
        }

        /// <summary>
        /// KedvezmenySzazalek is not set here, so merged transaction lines never show a discount
        /// percentage.
        /// </summary>
        private static BizonylatTetelElem OsszevontTetelElem(BizonylatSorOsszevono.OsszevontSor sor)
        {
            return new BizonylatTetelElem
            {
                BizonylatSorId = sor.BizonylatSorId,
                TermekId = sor.TermekId,
                TermekNev = sor.TermekNev,
                Mennyiseg = sor.Mennyiseg,
                Me = sor.Me,
                Afa = sor.Afa,
                AfaJelleg = sor.AfaJelleg,
                NettoEgysegar = sor.NettoEgysegar,
                BruttoEgysegar = sor.BruttoEgysegar,
                NettoSorOsszeg = sor.NettoSorosszeg,
                AfaOsszeg = sor.AfaOsszeg,
                BruttoSorOsszeg = sor.BruttoSorosszeg,
                Arkulonbozet = sor.Arkulonbozet
            };
        }

        /// <summary>
        /// Returns false, not an error, when the row is null, the column is missing or the value is
        /// DBNull.
        /// </summary>
        private static bool LogikaiErtek(DataRow sor, string oszlopNev)
        {
            return sor != null
                && sor.Table.Columns.Contains(oszlopNev)
                && !sor.IsNull(oszlopNev)
                && Convert.ToBoolean(sor[oszlopNev]);
        }

        private static void HozzaadBizonylatokat(
            ICollection<BizonylatListaElem> cel,
            DataSet adatbazis,
            string tablaNev,
            string idOszlopNev,
            string tipusKulcs,
            string tipusFelirat,
            bool vanPartner,
            string navKornyezet)
        {
            // A missing table is skipped quietly, so the list simply lacks that document type.
            DataTable tabla = adatbazis?.Tables[tablaNev];
            if (tabla == null)
                return;

            // The index is keyed by document id and holds three rows: the latest transaction, the
            // latest environment-matching one and the latest invoice-level one. It is built only
            // for the invoice table.
            Dictionary<int, (DataRow Tranzakcio, DataRow KornyezetMegfelelo, DataRow Szamla)> navAllapotok =
                vanPartner ? NavTranzakcioKezelo.KeszitSzamlaAllapotIndexet(adatbazis, navKornyezet) : null;

            foreach (DataRow sor in tabla.Rows)
            {
                // Reading field values from a deleted DataRow throws, so deleted rows must be
                // skipped before any value is accessed.
                if (sor.RowState == DataRowState.Deleted)
                    continue;

                string fizetesiMod = SzovegErtek(sor, "fizetesi_mod");
                decimal bruttoVegosszeg = DecimalisErtek(sor, "brutto_vegosszeg");
                // The delivery-note id is taken only when the column exists and holds a value, so
                // tables without that column are handled.
                int? szallitolevelId = sor.Table.Columns.Contains("szallitolevel_id")
                    && !sor.IsNull("szallitolevel_id")
                    ? Convert.ToInt32(sor["szallitolevel_id"])
                    : (int?)null;
                // An invoice uses its own partner_id when it is present. Receipts, and invoices
                // with no partner_id, fall back to the linked delivery note's partner, which stays
                // null when there is none.
                int? partnerId = vanPartner && sor.Table.Columns.Contains("partner_id") && !sor.IsNull("partner_id")
                    ? Convert.ToInt32(sor["partner_id"])
                    : SzallitolevelPartnerId(adatbazis, szallitolevelId);
                int azonosito = EgeszErtek(sor, idOszlopNev);
                (DataRow legutobbiTranzakcio,
                    DataRow legutobbiKornyezetMegfeleloTranzakcio,
                    DataRow legutobbiSzamlaTranzakcio) navAllapot = default;
                // When there is no index or no entry for this id, navAllapot stays default and all
                // three rows are null.
                navAllapotok?.TryGetValue(azonosito, out navAllapot);
                DataRow legutobbiNavTranzakcio = navAllapot.legutobbiTranzakcio;
                DataRow legutobbiKornyezetMegfeleloTranzakcio = navAllapot.legutobbiKornyezetMegfeleloTranzakcio;
                // Outside the "ELES" environment (compared case-insensitively), a transaction
                // matching the current environment takes precedence over the latest overall. In
                // "ELES" the latest transaction overall is kept.
                if (legutobbiKornyezetMegfeleloTranzakcio != null
                    && !string.Equals(navKornyezet, "ELES", StringComparison.OrdinalIgnoreCase))
                    legutobbiNavTranzakcio = legutobbiKornyezetMegfeleloTranzakcio;
                DataRow legutobbiSzamlaTranzakcio = navAllapot.legutobbiSzamlaTranzakcio;
                string taroltSzamlaAllapot = SzovegErtek(sor, "nav_allapot");
                // When no latest transaction was chosen but an invoice-level transaction exists,
                // the stored NAV state is replaced with "nem_kuldott" before it is summarised.
                if (legutobbiNavTranzakcio == null && legutobbiSzamlaTranzakcio != null)
                    taroltSzamlaAllapot = "nem_kuldott";

                // A row with no partner shows "—" and an empty tax number. The payable amount
                // comes from the stored column, or is computed from the gross total and payment
                // method when that column is null. The uncertain-submission flag is set when the
                // chosen transaction has a request id but no transaction id and its state is
                // "elokeszitve" or "bizonytalan".
                cel.Add(new BizonylatListaElem
                {
                    TipusKulcs = tipusKulcs,
                    TipusFelirat = tipusFelirat,
                    Azonosito = azonosito,
                    Bizonylatszam = SzovegErtek(sor, "bizonylatszam"),
                    Datum = DatumErtek(sor, "datum"),
                    PartnerId = partnerId,
                    PartnerNev = partnerId.HasValue
                        ? PartnerNev(adatbazis, partnerId.Value)
                        : "—",
                    PartnerAdoszam = partnerId.HasValue
                        ? PartnerAdoszam(adatbazis, partnerId.Value)
                        : "",
                    FizetesiMod = fizetesiMod,
                    FizetesiModFelirat = FizetesiOsszegKezelo.FizetesiModFelirat(fizetesiMod),
                    SzamlaKategoria = string.Equals(tipusKulcs, "szamla", StringComparison.Ordinal)
                        ? SzamlaKategoriaKezelo.BizonylatKategoriaja(sor)
                        : "",
                    NettoVegosszeg = DecimalisErtek(sor, "netto_vegosszeg"),
                    BruttoVegosszeg = bruttoVegosszeg,
                    FizetendoOsszeg = NullableDecimalisErtek(sor, "fizetendo_osszeg")
                        ?? KiszamitFizetendoOsszegetBiztonsagosan(bruttoVegosszeg, fizetesiMod),
                    KorrekcioTeljesBrutto = NullableDecimalisErtek(sor, "korrekcio_teljes_brutto"),
                    KorrekcioKorabbanFizetett = NullableDecimalisErtek(sor, "korrekcio_korabban_fizetett"),
                    KorabbanFizetettOsszeg = NullableDecimalisErtek(sor, "korabban_fizetett_osszeg"),
                    SzallitolevelId = szallitolevelId,
                    SzallitolevelBizonylatszam = SzallitolevelBizonylatszam(adatbazis, szallitolevelId),
                    DokumentumAllapot = SzovegErtek(sor, "dokumentum_allapot"),
                    NyomtatasiAllapot = SzovegErtek(sor, "nyomtatasi_allapot"),
                    NavAllapot = vanPartner
                        ? OsszesitettNavAllapot(legutobbiNavTranzakcio, taroltSzamlaAllapot)
                        : "nem_alkalmazhato",
                    NavTesztTransactionId = NavTranzakcioKezelo.SzovegErtek(legutobbiNavTranzakcio, "transaction_id"),
                    NavTesztBekuldesBizonytalan = legutobbiNavTranzakcio != null
                        && string.IsNullOrWhiteSpace(NavTranzakcioKezelo.SzovegErtek(legutobbiNavTranzakcio, "transaction_id"))
                        && !string.IsNullOrWhiteSpace(NavTranzakcioKezelo.SzovegErtek(legutobbiNavTranzakcio, "request_id"))
                        && (string.Equals(NavTranzakcioKezelo.SzovegErtek(legutobbiNavTranzakcio, "allapot"), "elokeszitve", StringComparison.Ordinal)
                            || string.Equals(NavTranzakcioKezelo.SzovegErtek(legutobbiNavTranzakcio, "allapot"), "bizonytalan", StringComparison.Ordinal)),
                    NavLegutobbiFigyelmeztetes = NavTranzakcioKezelo.VanFigyelmeztetes(legutobbiNavTranzakcio),
                    KorrekcioTipus = SzovegErtek(sor, "korrekcio_tipus"),
                    EredetiBizonylatId = NullableEgeszErtek(sor, "eredeti_bizonylat_id"),
                    KorrekcioSorszam = EgeszErtek(sor, "korrekcio_sorszam"),
                    KorrekcioOk = SzovegErtek(sor, "korrekcio_ok"),
                    AdatForras = SzovegErtek(sor, "bizonylat_forras")
                });
            }
        }

        /// <summary>
        /// With no transaction, the stored state is normalised. "elokeszitve" maps to "varakozik",
        /// and "bizonytalan" or "elutasitva" map to "hiba". Any other transaction state is resolved
        /// by NavTranzakcioKezelo.SzamlaSzintuAllapot.
        /// </summary>
        private static string OsszesitettNavAllapot(DataRow legutobbiNavTranzakcio, string taroltSzamlaAllapot)
        {
            if (legutobbiNavTranzakcio == null)
                return BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(taroltSzamlaAllapot);

            string tranzakcioAllapot = NavTranzakcioKezelo.SzovegErtek(legutobbiNavTranzakcio, "allapot");
            if (string.Equals(tranzakcioAllapot, "elokeszitve", StringComparison.Ordinal))
                return "varakozik";
            if (string.Equals(tranzakcioAllapot, "bizonytalan", StringComparison.Ordinal) || string.Equals(tranzakcioAllapot, "elutasitva", StringComparison.Ordinal))
                return "hiba";

            return NavTranzakcioKezelo.SzamlaSzintuAllapot(legutobbiNavTranzakcio);
        }

        /// <summary>
        /// Only invoices get NAV rows. They are matched on szamla_id and listed newest first by
        /// transaction id, with the creation time as tie-breaker.
        /// </summary>
        private static void HozzaadNavTranzakcioReszleteket(DataSet adatbazis, BizonylatListaElem fejlec, BizonylatReszletek cel)
        {
            if (adatbazis == null || fejlec == null || cel == null || !string.Equals(fejlec.TipusKulcs, "szamla", StringComparison.Ordinal))
                return;

            DataTable tabla = adatbazis.Tables["nav_tranzakciok"];
            if (tabla == null)
                return;

            var sorok = tabla.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted)
                .Where(sor => NavTranzakcioKezelo.EgeszErtek(sor, "szamla_id") == fejlec.Azonosito)
                .OrderByDescending(sor => NavTranzakcioKezelo.EgeszErtek(sor, "nav_tranzakcio_id"))
                .ThenByDescending(sor => NavTranzakcioKezelo.DatumErtek(sor, "letrehozva"));

            foreach (DataRow sor in sorok)
            {
                cel.NavTranzakciok.Add(new NavTranzakcioReszletElem
                {
                    NavTranzakcioId = NavTranzakcioKezelo.EgeszErtek(sor, "nav_tranzakcio_id"),
                    TransactionId = NavTranzakcioKezelo.SzovegErtek(sor, "transaction_id"),
                    Kornyezet = NavTranzakcioKezelo.Kornyezet(sor),
                    Muvelet = NavTranzakcioKezelo.SzovegErtek(sor, "muvelet"),
                    Letrehozva = NavTranzakcioKezelo.DatumErtek(sor, "letrehozva"),
                    Frissitve = NavTranzakcioKezelo.DatumErtek(sor, "frissitve"),
                    Allapot = NavTranzakcioKezelo.SzovegErtek(sor, "allapot"),
                    ValidaciosUzenetek = NavTranzakcioKezelo.SzovegErtek(sor, "validacios_uzenetek"),
                    TechnikaiHiba = NavTranzakcioKezelo.SzovegErtek(sor, "technikai_hiba")
                });
            }
        }

        /// <summary>
        /// Works in two passes: it first groups corrections by (type, original id), then updates
        /// each original in place. The type is part of the key, so a receipt correction never
        /// attaches to an invoice that has the same id.
        /// </summary>
        private static void FrissitKorrekciosAllapotokat(IEnumerable<BizonylatListaElem> bizonylatok)
        {
            var lista = (bizonylatok ?? Enumerable.Empty<BizonylatListaElem>()).ToList();
            var korrekciokEredeti = new Dictionary<(string TipusKulcs, int Azonosito), List<BizonylatListaElem>>();
            foreach (BizonylatListaElem korrekcio in lista.Where(elem => elem != null && elem.KorrekciosBizonylat && elem.EredetiBizonylatId.HasValue))
            {
                // A null type key becomes "", so grouping does not fail on it.
                var kulcs = (korrekcio.TipusKulcs ?? "", korrekcio.EredetiBizonylatId.Value);
                if (!korrekciokEredeti.TryGetValue(kulcs, out List<BizonylatListaElem> csoport))
                {
                    csoport = new List<BizonylatListaElem>();
                    korrekciokEredeti.Add(kulcs, csoport);
                }
                csoport.Add(korrekcio);
            }

            // Elements flagged as corrections are never treated as originals here, so a correction
            // pointing at another correction gets no original number.
            foreach (BizonylatListaElem eredeti in lista.Where(elem => elem != null && !elem.KorrekciosBizonylat))
            {
                var kulcs = (eredeti.TipusKulcs ?? "", eredeti.Azonosito);
                if (!korrekciokEredeti.TryGetValue(kulcs, out List<BizonylatListaElem> korrekciok))
                    continue;
                // The order is correction sequence, then date, then id, and the last element
                // decides whether the original counts as cancelled. A modification #1 followed by
                // cancellation #2 gives one modification and Ervenytelenitve true. A cancellation
                // #1 followed by modification #2 gives Ervenytelenitve false.
                var rendezett = korrekciok
                    .OrderBy(elem => elem.KorrekcioSorszam)
                    .ThenBy(elem => elem.Datum)
                    .ThenBy(elem => elem.Azonosito)
                    .ToList();
                foreach (BizonylatListaElem korrekcio in rendezett)
                    korrekcio.EredetiBizonylatszam = eredeti.Bizonylatszam;
                eredeti.KapcsolodoKorrekciokFelirat = string.Join("; ", rendezett
                    .Select(KorrekcioKapcsolatResz));
                eredeti.ModositasokSzama = rendezett.Count(elem => string.Equals(elem.KorrekcioTipus, "modositas", StringComparison.Ordinal));
                BizonylatListaElem legutolso = rendezett.LastOrDefault();
                eredeti.Ervenytelenitve = legutolso != null && string.Equals(legutolso.KorrekcioTipus, "ervenytelenites", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Builds one part of the joined label. For example, a modification with sequence 2 and a
        /// blank number gives "Módosító #2: (hiányzó bizonylatszám)". Types other than the two
        /// known ones show as "Korrekció".
        /// </summary>
        private static string KorrekcioKapcsolatResz(BizonylatListaElem korrekcio)
        {
            if (korrekcio == null)
                return "";
            var tipus = string.Equals(korrekcio.KorrekcioTipus, "modositas", StringComparison.Ordinal)
                ? "Módosító"
                : string.Equals(korrekcio.KorrekcioTipus, "ervenytelenites", StringComparison.Ordinal)
                    ? "Érvénytelenítő (sztornó)"
                    : "Korrekció";
            var azonosito = string.IsNullOrWhiteSpace(korrekcio.Bizonylatszam)
                ? "(hiányzó bizonylatszám)"
                : korrekcio.Bizonylatszam;
            return tipus + " #" + korrekcio.KorrekcioSorszam + ": " + azonosito;
        }

        /// <summary>
        /// Unlike the non-nullable helpers, this also guards against a row that has no table. It
        /// returns null rather than 0, so an absent original id is not mistaken for id 0.
        /// </summary>
        private static int? NullableEgeszErtek(DataRow sor, string oszlopNev)
        {
            return sor == null || sor.Table == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev)
                ? null
                : (int?)Convert.ToInt32(sor[oszlopNev]);
        }

        /// <summary>
        /// Returns false when either link column is missing or null. The type is compared
        /// case-insensitively and the id must match exactly.
        /// </summary>
        private static bool TranzakcioBizonylathozTartozik(DataRow tranzakcio, BizonylatListaElem fejlec)
        {
            if (tranzakcio == null || fejlec == null || tranzakcio.Table == null
                || !tranzakcio.Table.Columns.Contains("kapcsolt_tipus")
                || !tranzakcio.Table.Columns.Contains("kapcsolt_id")
                || tranzakcio.IsNull("kapcsolt_tipus")
                || tranzakcio.IsNull("kapcsolt_id"))
                return false;

            string tipus = fejlec.SzallitolevelId.HasValue ? "szallitolevel" : fejlec.TipusKulcs;
            int azonosito = fejlec.SzallitolevelId ?? fejlec.Azonosito;
            return string.Equals(tranzakcio["kapcsolt_tipus"].ToString(), tipus, StringComparison.OrdinalIgnoreCase)
                && Convert.ToInt32(tranzakcio["kapcsolt_id"]) == azonosito;
        }

        /// <summary>
        /// Only ArgumentException falls back to the gross total, for example for a payment method
        /// the calculator rejects. Other exceptions still propagate.
        /// </summary>
        private static decimal KiszamitFizetendoOsszegetBiztonsagosan(decimal bruttoVegosszeg, string fizetesiMod)
        {
            try { return FizetesiOsszegKezelo.KiszamitFizetendoOsszeget(bruttoVegosszeg, fizetesiMod); }
            catch (ArgumentException) { return bruttoVegosszeg; }
        }

        /// <summary>
        /// Returns "" when there is no delivery note or no matching row, and Find needs a primary
        /// key on "szallitolevelek".
        /// </summary>
        private static string SzallitolevelBizonylatszam(DataSet adatbazis, int? szallitolevelId)
        {
            if (!szallitolevelId.HasValue)
                return "";

            DataRow szallitolevel = adatbazis?.Tables["szallitolevelek"]?.Rows.Find(szallitolevelId.Value);
            return szallitolevel != null ? SzovegErtek(szallitolevel, "bizonylatszam") : "";
        }

        /// <summary>
        /// Returns null when the delivery note, its row, the partner_id column or its value is
        /// missing.
        /// </summary>
        private static int? SzallitolevelPartnerId(DataSet adatbazis, int? szallitolevelId)
        {
            if (!szallitolevelId.HasValue)
                return null;

            DataRow szallitolevel = adatbazis?.Tables["szallitolevelek"]?.Rows.Find(szallitolevelId.Value);
            return szallitolevel != null
                && szallitolevel.Table.Columns.Contains("partner_id")
                && !szallitolevel.IsNull("partner_id")
                    ? Convert.ToInt32(szallitolevel["partner_id"])
                    : (int?)null;
        }

        /// <summary>
        /// A partner that is missing or unnamed shows as, for example, "Ismeretlen partner (#7)"
        /// for id 7.
        /// </summary>
        private static string PartnerNev(DataSet adatbazis, int partnerId)
        {
            DataRow sor = adatbazis?.Tables["partnerek"]?.Rows.Find(partnerId);
            if (sor != null && !sor.IsNull("nev"))
                return sor["nev"].ToString();

            return "Ismeretlen partner (#" + partnerId + ")";
        }

        /// <summary>
        /// Private individuals show the fixed "Magánszemély" label instead of a tax number. The
        /// flag is converted with the invariant culture.
        /// </summary>
        private static string PartnerAdoszam(DataSet adatbazis, int partnerId)
        {
            DataRow sor = adatbazis?.Tables["partnerek"]?.Rows.Find(partnerId);
            if (sor == null)
                return "";
            return sor.Table.Columns.Contains("maganszemely")
                && !sor.IsNull("maganszemely")
                && Convert.ToBoolean(sor["maganszemely"], CultureInfo.InvariantCulture)
                    ? "Magánszemély"
                    : SzovegErtek(sor, "adoszam");
        }

        /// <summary>
        /// A missing value becomes 0, which cannot be told apart from a real 0. The nullable
        /// variants are used where absence matters, such as the payable-amount fallback.
        /// </summary>
        private static int EgeszErtek(DataRow sor, string oszlopNev)
        {
            return sor == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev)
                ? 0
                : Convert.ToInt32(sor[oszlopNev]);
        }

        /// <summary>
        /// The null row is checked with ?. and the == true comparison, and the value is then read
        /// through DecimalisErtek.
        /// </summary>
        private static decimal? NullableDecimalisErtek(DataRow sor, string oszlopNev)
        {
            return sor?.Table.Columns.Contains(oszlopNev) == true && !sor.IsNull(oszlopNev)
                ? DecimalisErtek(sor, oszlopNev)
                : null;
        }

        private static decimal DecimalisErtek(DataRow sor, string oszlopNev)
        {
            return sor == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev)
                ? 0m
                : Convert.ToDecimal(sor[oszlopNev]);
        }

        /// <summary>
        /// Missing dates become DateTime.MinValue, which sorts rows to the end of the descending
        /// list.
        /// </summary>
        private static DateTime DatumErtek(DataRow sor, string oszlopNev)
        {
            return sor == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev)
                ? DateTime.MinValue
                : Convert.ToDateTime(sor[oszlopNev]);
        }

        /// <summary>
        /// Returns "" for a null row, a missing column or DBNull. Other values are turned into text
        /// with ToString.
        /// </summary>
        private static string SzovegErtek(DataRow sor, string oszlopNev)
        {
            return sor == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev)
                ? ""
                : sor[oszlopNev].ToString();
        }
    }
}
