/*
 * Turns a stored invoice header and its lines from an in-memory DataSet into the invoice model
 * used for NAV submission, and lists recent invoices for quick selection. Keszit finds the header
 * by number with KeresSzamlaFejlecet and builds the data with KeszitSzamlaAdatokat. It then passes
 * the assembled invoice to NavSzamlaXmlKeszito and wraps that result with the summary totals. When
 * the header carries a recorded snapshot, the completion date, payment deadline, issuer and buyer
 * come from the snapshot; otherwise they come from the caller's issuer settings and the live
 * partner row. Correction documents are linked to their original invoice and get a chain line
 * reference counted from earlier documents. Column reads in this class go through tolerant helpers
 * that turn missing columns and DBNull into default values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

/// <summary>
/// LELTAR-számlafejből és tételsorokból készíti el a NAV-beküldéshez szükséges közös számlamodellt.
/// </summary>
internal static class LeltarSzamlaNavAdatKeszito
{
    /// <summary>
    /// A legutóbbi LELTÁR-számlákból készít felhasználóbarát választólistát.
    /// A partner neve a számlához tartozó partnersorból olvasható ki.
    /// </summary>
    /// <param name="adatbazis">Az aktív LELTÁR-adatbázis.</param>
    /// <param name="maximumDarab">Ennyi legutóbbi blokk jelenjen meg gyors választáshoz.</param>
    internal static IReadOnlyList<LeltarSzamlaValasztoElem> KeszitLegutobbiListat(
        DataSet adatbazis, int maximumDarab)
    {
        // Both tables must exist even when the list ends up empty; a missing table throws before
        // any row is read.
        DataTable szamlak = KovetelTablat(adatbazis, "szamlak");
        DataTable partnerek = KovetelTablat(adatbazis, "partnerek");

        // Deleted rows are skipped, and the newest date comes first; rows with the same date are
        // ordered by descending szamla_id, so the higher id wins. Take uses Math.Max, so a
        // maximumDarab of 0 or less still returns one row: with 5 invoices and maximumDarab = 0,
        // the list holds the single newest invoice.
        return szamlak.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted)
            .OrderByDescending(sor => Datum(sor, "datum"))
            .ThenByDescending(sor => Egesz(sor, "szamla_id"))
            .Take(Math.Max(1, maximumDarab))
            .Select(sor =>
            {
                int? partnerId = NullableEgesz(
                    sor, "partner_id");
                // Rows.Find searches by primary key, so the partner table needs one. An invoice
                // with no partner_id, or whose id matches no partner, shows "—" as its partner
                // name.
                DataRow? partner = partnerId.HasValue ? partnerek.Rows.Find(partnerId.Value) : null;

                return new LeltarSzamlaValasztoElem(Szoveg(
                    sor, "bizonylatszam"),
                    Datum(sor, "datum"),
                    partner == null ? "—" : Szoveg(
                        partner, "nev"),
                    Decimalis(
                        sor, "brutto_vegosszeg"),
                    Szoveg(
                        sor, "korrekcio_tipus"));
            })
            .ToList();
    }

    /// <summary>
    /// A megadott LELTÁR-számlaszámból előállítja a NAV XML-hez és auditnaplóhoz
    /// használt pillanatképszerű számlamodellt.
    /// </summary>
    internal static LeltarNavSzamla Keszit(DataSet adatbazis, string bizonylatszam,
        SupplierSettings kibocsato, TaxNumberParts kibocsatoAdoszam,
        bool adohatosagiEllenorzesiAdatszolgaltatas = false)
    {
        // Chains the lookup and data building with the final model step; any exception from the
        // lookup, the category check or the issuer checks propagates unchanged.
        return Keszit(
            KeszitSzamlaAdatokat(adatbazis, bizonylatszam, kibocsato, kibocsatoAdoszam),
            adohatosagiEllenorzesiAdatszolgaltatas);
    }

    /// <summary>
    /// Az előkészített számlaadatokból elkészíti a NAV-számla XML-jét és összesítő adatait.
    /// </summary>
    internal static LeltarNavSzamla Keszit(LeltarNavSzamlaAdatok adatok,
        bool adohatosagiEllenorzesiAdatszolgaltatas = false) =>
        new(
            adatok.Szamla.Bizonylatszam,
            adatok.Szamla.SzamlaKelte,
            adatok.PartnerNev,
            adatok.VevoVatStatus,
            adatok.Szamla.FizetesiMod,
            adatok.Szamla.NettoVegosszeg,
            adatok.AfaVegosszeg,
            adatok.Szamla.BruttoVegosszeg,
            adatok.Szamla.Tetelek.Count,
            adatok.InvoiceOperation,
            LELTAR.NAV.NavSzamlaXmlKeszito.Keszit(
                adatok.Szamla,
                adohatosagiEllenorzesiAdatszolgaltatas));

    /// <summary>
    /// Elkészíti a NAV teszt- vagy éles küldéséhez szükséges közös számlamodellt.
    /// </summary>
    internal static LeltarNavSzamlaAdatok KeszitSzamlaAdatokat(DataSet adatbazis,
        string bizonylatszam, SupplierSettings kibocsato, TaxNumberParts kibocsatoAdoszam)
    {
        // The lookup throws for an empty number or when no invoice matches, so no other table is
        // read in those cases.
        DataRow fejlec = KeresSzamlaFejlecet(adatbazis, bizonylatszam);
        return KeszitSzamlaAdatokat(
            adatbazis, bizonylatszam, fejlec, kibocsato, kibocsatoAdoszam);
    }

    /// <summary>
    /// Kikeresi a megadott számlaszámú, nem törölt számlafejet.
    /// </summary>
    internal static DataRow KeresSzamlaFejlecet(DataSet adatbazis, string bizonylatszam)
    {
        // A null DataSet fails here with ArgumentNullException; an empty or whitespace number is
        // then rejected with InvalidOperationException.
        ArgumentNullException.ThrowIfNull(adatbazis);

        // Null becomes "" and surrounding spaces are removed, so " A-12 " searches for "A-12".
        string keresettBizonylatszam = (bizonylatszam ?? "").Trim();
        if (keresettBizonylatszam.Length == 0)
        {
            throw new InvalidOperationException("A számlaszám nem lehet üres.");
        }

        DataTable szamlak = KovetelTablat(
            adatbazis, "szamlak");
        // Matching ignores case and skips deleted rows. If several rows carry the same number, the
        // first one in table order is returned.
        return szamlak.Rows.Cast<DataRow>()
            .FirstOrDefault(sor => sor.RowState != DataRowState.Deleted &&
                                   string.Equals(
                                       Szoveg(sor, "bizonylatszam"),
                                       keresettBizonylatszam,
                                       StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException(
                   "Nem található ilyen LELTÁR-számla: " + keresettBizonylatszam);
    }

    /// <summary>
    /// Tesztablak előzetes választásakor már beolvasott sorból készít számlamodellt.
    /// </summary>
    internal static LeltarNavSzamlaAdatok KeszitSzamlaAdatokat(DataSet adatbazis,
        string bizonylatszam, DataRow fejlec, SupplierSettings kibocsato,
        TaxNumberParts kibocsatoAdoszam)
    {
        // The number stored in the model is read from the header row, so the stored spelling is
        // sent rather than the caller's text.
        string bekuldottBizonylatszam = Szoveg(fejlec, "bizonylatszam");
        // The original invoice is searched in the same table that holds the header row.
        DataTable szamlak = fejlec.Table;
        DataTable partnerek = KovetelTablat(
            adatbazis, "partnerek");
        DataTable tranzakciok = KovetelTablat(
            adatbazis, "tranzakciok");

        string korrekcioTipus = Szoveg(fejlec, "korrekcio_tipus");
        bool korrekciosBizonylat = korrekcioTipus.Length > 0;
        // An empty correction type means a normal invoice. "modositas" maps to MODIFY and
        // "ervenytelenites" to STORNO; any other non-empty value is passed on unchanged as the
        // operation name.
        string invoiceOperation = korrekcioTipus switch
        {
            "" => "CREATE",
            "modositas" => "MODIFY",
            "ervenytelenites" =>
                "STORNO",
            _ => korrekcioTipus
        };
        DataRow? eredetiFejlec = null;
        string eredetiBizonylatszam = "";
        int eredetiKorrekcioSorszam = 0;
        if (korrekciosBizonylat)
        {
            // The original header is kept only when its id is present, exists in the table and is
            // not deleted; otherwise eredetiFejlec stays null and the check further down throws.
            int? eredetiId = NullableEgesz(fejlec, "eredeti_bizonylat_id");
            if (eredetiId.HasValue)
            {
                DataRow? eredeti = szamlak.Rows.Find(eredetiId.Value);
                if (eredeti != null && eredeti.RowState != DataRowState.Deleted)
                {
                    eredetiFejlec = eredeti;
                    eredetiBizonylatszam = Szoveg(
                        eredeti,
                        "bizonylatszam");
                }
            }

            // The correction sequence number is read even when the original was not found; a
            // missing value becomes 0.
            eredetiKorrekcioSorszam = Egesz(fejlec, "korrekcio_sorszam");
        }

        int? partnerId = NullableEgesz(fejlec, "partner_id");
        DataRow? partner = partnerId.HasValue
            ? partnerek.Rows.Find(partnerId.Value)
            : null;
        // The snapshot flag decides every later choice between recorded data and live data:
        // completion date, deadline, issuer, issuer tax number, buyer, buyer name and buyer
        // status.
        bool pillanatkeppelEllat = LELTAR.Shared.SzamlaPillanatkepFejlecOlvaso
            .VanRogzitettPillanatkep(fejlec);
        LELTAR.Shared.SzamlaPillanatkepFejlecAdatok? pillanatkep = pillanatkeppelEllat
            ? LELTAR.Shared.SzamlaPillanatkepFejlecOlvaso.Olvas(fejlec)
            : null;

        // Items are built before the totals; the header totals are not recomputed from the items.
        List<LELTAR.Szamlazas.SzamlaTetelAdatok> tetelek =
            KeszitTeteleket(fejlec, tranzakciok, korrekciosBizonylat);

        // Both totals are read from the header, with 0 for a missing value, and passed through
        // HivatalosErtek before use.
        decimal nettoVegosszeg = LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(
            Decimalis(fejlec, "netto_vegosszeg"));
        decimal bruttoVegosszeg = LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(
            Decimalis(fejlec, "brutto_vegosszeg"));

        // Stays 0 for a normal invoice; for a correction the chain reference counts the lines
        // already in the chain.
        int lancSorszam = 0;
        if (korrekciosBizonylat)
        {
            lancSorszam = eredetiFejlec == null
                ? 1 // Biztonsági visszaesés: korrekció alapszám nélkül is legyen NAV-kompatibilis 1-es sora.
                : KeszitKovetkezoLancSorReferenciat(
                    adatbazis, fejlec, eredetiFejlec, tranzakciok);
        }

        // The time part is dropped, so an issue time of 14:30 becomes midnight of the same day.
        DateTime kiallitasDatuma = Datum(fejlec, "datum").Date;
        DateTime teljesitesDatum = pillanatkeppelEllat
            ? pillanatkep!.TeljesitesDatum
            : kiallitasDatuma;
        string fizetesiMod = Szoveg(fejlec, "fizetesi_mod");
        // Without a snapshot, a payment mode of "keszpenz" or "bankkartya" (any casing) sets the
        // deadline to the issue date; any other mode leaves the deadline null.
        DateTime? fizetesiHatarido = pillanatkeppelEllat
            ? pillanatkep!.FizetesiHatarido
            : AzonnaliFizetes(fizetesiMod) ? kiallitasDatuma : null;
        // A correction whose original cannot be resolved is rejected here, after the dates and
        // payment mode have been read.
        if (korrekciosBizonylat && eredetiFejlec == null)
        {
            throw new InvalidOperationException(
                "A korrekció NAV-adatszolgáltatásához az alapszámla és annak típusa szükséges.");
        }
        string bizonylatKategoria = LELTAR.Shared.SzamlaKategoriaKezelo
            .BizonylatKategoriaja(fejlec);
        // The category is checked together with the payment mode and the correction flag before
        // the invoice model is assembled.
        LELTAR.NAV.NavSzamlaXmlKeszito.EllenorizKategoriat(
            szamlaKategoria: bizonylatKategoria,
            fizetesiMod: fizetesiMod,
            korrekciosBizonylat: korrekciosBizonylat);
        SupplierSettings kibocsatoAdat;
        if (pillanatkeppelEllat)
        {
            kibocsatoAdat = KeszitPillanatkepKibocsatot(pillanatkep!);
        }
        else
        {
            // Without a snapshot the caller's issuer settings are required; a null value stops
            // submission with an explanatory message.
            kibocsatoAdat = kibocsato ?? throw new InvalidOperationException(
                "A számlához nincs rögzített kiállításkori kibocsátó. " +
                "A NAV-beküldés nem indítható.");
        }

        // With a snapshot, the tax number parts come from the snapshot issuer. When no settings
        // were passed, EllenorizKibocsatot runs on the snapshot-built issuer; otherwise the
        // snapshot's tax number string is parsed. Without a snapshot, the caller's parts are used
        // as given.
        TaxNumberParts kibocsatoAdoszamReszek = pillanatkeppelEllat
            ? kibocsato == null
                ? LELTAR.NAV.NavTesztBekuldo.EllenorizKibocsatot(kibocsatoAdat)
                : KeszitPillanatkepKibocsatoAdoszamot(pillanatkep!)
            : kibocsatoAdoszam;
        LELTAR.Szamlazas.SzamlaVevoAdatok? vevoAdat = pillanatkeppelEllat
            ? KeszitVevoAdatot(pillanatkep!)
            : KeszitVevoAdatot(partner);
        // The correction block is attached only when the operation is not CREATE. It carries the
        // original number, the correction sequence number and the chain reference.
        LELTAR.Szamlazas.SzamlaAdatok szamla = new(
            bizonylatszam: bekuldottBizonylatszam,
            szamlaKelte: kiallitasDatuma,
            teljesitesDatum: teljesitesDatum,
            fizetesiHatarido: fizetesiHatarido,
            fizetesiMod: fizetesiMod,
            kategoria: bizonylatKategoria,
            kibocsato: new LELTAR.Szamlazas.SzamlaKibocsatoAdatok(
                kibocsatoAdat.Nev,
                kibocsatoAdat.Orszag,
                kibocsatoAdat.Iranyitoszam,
                kibocsatoAdat.Varos,
                kibocsatoAdat.Cim,
                kibocsatoAdat.Bankszamla,
                new LELTAR.Szamlazas.SzamlaAdoszamAdatok(
                    kibocsatoAdoszamReszek.TaxpayerId,
                    kibocsatoAdoszamReszek.VatCode,
                    kibocsatoAdoszamReszek.CountyCode)),
            vevo: vevoAdat,
            tetelek: tetelek,
            nettoVegosszeg: nettoVegosszeg,
            bruttoVegosszeg: bruttoVegosszeg,
            korrekcio: !string.Equals(invoiceOperation, "CREATE", StringComparison.Ordinal)
                ? new LELTAR.Szamlazas.SzamlaKorrekcioAdatok(
                    eredetiBizonylatszam,
                    eredetiKorrekcioSorszam,
                    lancSorszam)
                : null);

        // The buyer counts as known when either a snapshot or a live partner row exists.
        bool pillanatkepesVevo = pillanatkeppelEllat || partner != null;
        bool maganszemely = pillanatkeppelEllat
            ? pillanatkep!.VevoMaganszemely
            : Logikai(partner, "maganszemely");
        // Without a snapshot, the name and country come from the live partner row, or "" when
        // there is no partner.
        string vevoOrszag = pillanatkeppelEllat
            ? pillanatkep!.VevoOrszag
            : Szoveg(partner, "orszag");
        string partnerNev = pillanatkeppelEllat
            ? pillanatkep!.VevoNev
            : Szoveg(partner, "nev");
        // An unknown buyer gives "". A private person gives PRIVATE_PERSON even for a foreign
        // country; otherwise a country that MagyarOrszag accepts gives DOMESTIC and any other
        // country gives OTHER.
        string vevoVatStatus = !pillanatkepesVevo ? "" :
            maganszemely ? "PRIVATE_PERSON" :
            LELTAR.NAV.NavSzamlaXmlKeszito.MagyarOrszag(vevoOrszag) ? "DOMESTIC" :
            "OTHER";

        // The VAT total is gross minus net after both were passed through HivatalosErtek; for
        // example, 1270 gross and 1000 net give 270 before the final HivatalosErtek call.
        return new LeltarNavSzamlaAdatok(
            szamla,
            partnerNev,
            vevoVatStatus,
            LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(bruttoVegosszeg - nettoVegosszeg),
            invoiceOperation);
    }

    /// <summary>
    /// Items are linked either to the delivery note or to the invoice itself.
    /// </summary>
    private static List<LELTAR.Szamlazas.SzamlaTetelAdatok> KeszitTeteleket(
        DataRow fejlec, DataTable tranzakciok, bool korrekciosBizonylat)
    {
        int szamlaId = Egesz(fejlec, "szamla_id");
        int? szallitolevelId = NullableEgesz(fejlec, "szallitolevel_id");
        // A header with szallitolevel_id 42 searches for lines linked as ("szallitolevel", 42);
        // with no delivery note it uses ("szamla", szamla_id).
        string kapcsolatTipus = szallitolevelId.HasValue
            ? "szallitolevel" : "szamla";
        int kapcsoltId = szallitolevelId ?? szamlaId;

        // The transaction table must belong to a DataSet, because the frozen item lookup reads
        // through tranzakciok.DataSet.
        IReadOnlyList<DataRow> pillanatkepTetelek =
            LELTAR.Shared.BizonylatPillanatkepIro.BefagyasztottTetelek(
                tranzakciok.DataSet!, kapcsolatTipus, kapcsoltId);

        // A rögzített pillanatkép a modern fő forrás. A tranzakciós sorok csak régebbi,
        // még pillanatkép nélkül készült bizonylatok visszamenőleges NAV-tesztelését szolgálják.
        if (pillanatkepTetelek.Count > 0)
        {
            return pillanatkepTetelek.Select(BefagyasztottTetelAdat).ToList();
        }

        // In the fallback path, a line matches when it is not deleted, its link type equals the
        // chosen type ignoring case, and its kapcsolt_id equals the chosen id; matching lines are
        // merged under the legacy rule version.
        IEnumerable<DataRow> bizonylatsorok = tranzakciok.Rows
            .Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted &&
                          string.Equals(
                              Szoveg(sor, "kapcsolt_tipus"), kapcsolatTipus,
                              StringComparison.OrdinalIgnoreCase) &&
                          Egesz(sor, "kapcsolt_id") == kapcsoltId);

        return LELTAR.Shared.BizonylatSorOsszevono.EladasiSorok(bizonylatsorok, LELTAR.Shared.BizonylatPillanatkepIro.LegacySzabalyVerzio)
            .Select(OsszevontTetelAdat)
            .ToList();
    }

    /// <summary>
    /// Maps one frozen item row column by column; a missing column yields 0 or "".
    /// </summary>
    private static LELTAR.Szamlazas.SzamlaTetelAdatok BefagyasztottTetelAdat(DataRow tetel) =>
        new(
            Sorrend: Egesz(tetel, "sorszam"),
            Megnevezes: Szoveg(tetel, "termek_nev"),
            Mennyiseg: Decimalis(tetel, "mennyiseg"),
            MennyisegiEgyseg: Szoveg(tetel, "me"),
            Jelleg: NavTetelJelleg(
                LELTAR.Shared.BizonylatTetelJelleg.Normalizal(
                    Szoveg(tetel, "tetel_jelleg"))),
            AfaSzazalek: Decimalis(tetel, "afa"),
            ForditottAfa: string.Equals(
                LELTAR.Szamlazas.AfaJellegSzabalyok.Normalizal(
                    Szoveg(tetel, "afa_jelleg")),
                "FAD",
                StringComparison.Ordinal),
            NettoEgysegar: Decimalis(tetel, "netto_egysegar"),
            BruttoEgysegar: Decimalis(tetel, "brutto_egysegar"),
            NettoSorOsszeg: Decimalis(tetel, "netto_sorosszeg"),
            AfaOsszeg: Decimalis(tetel, "afa_osszeg"),
            BruttoSorOsszeg: Decimalis(tetel, "brutto_sorosszeg"));

    /// <summary>
    /// Maps a merged transaction line with the same jelleg mapping and FAD rule as the frozen rows,
    /// so both sources produce comparable items.
    /// </summary>
    private static LELTAR.Szamlazas.SzamlaTetelAdatok OsszevontTetelAdat(
        LELTAR.Shared.BizonylatSorOsszevono.OsszevontSor sor) => new(
            Sorrend: sor.Sorrend,
            Megnevezes: sor.TermekNev,
            Mennyiseg: sor.Mennyiseg,
            MennyisegiEgyseg: sor.Me,
            Jelleg: NavTetelJelleg(sor.TetelJelleg),
            AfaSzazalek: sor.Afa,
            ForditottAfa: string.Equals(
                LELTAR.Szamlazas.AfaJellegSzabalyok.Normalizal(sor.AfaJelleg),
                "FAD",
                StringComparison.Ordinal),
            NettoEgysegar: sor.NettoEgysegar,
            BruttoEgysegar: sor.BruttoEgysegar,
            NettoSorOsszeg: sor.NettoSorosszeg,
            AfaOsszeg: sor.AfaOsszeg,
            BruttoSorOsszeg: sor.BruttoSorosszeg);

    /// <summary>
    /// The comparison is exact and case-sensitive: only "TERMEK" and "SZOLGALTATAS" get their own
    /// kind, and everything else, including "", becomes Egyeb.
    /// </summary>
    private static LELTAR.Szamlazas.SzamlaTetelJelleg NavTetelJelleg(string tetelJelleg) =>
        tetelJelleg switch
        {
            "TERMEK" =>
                LELTAR.Szamlazas.SzamlaTetelJelleg.Termek,
            "SZOLGALTATAS" =>
                LELTAR.Szamlazas.SzamlaTetelJelleg.Szolgaltatas,
            _ => LELTAR.Szamlazas.SzamlaTetelJelleg.Egyeb
        };

    /// <summary>
    /// Counts the item lines already in the chain and returns the next position. For example, an
    /// original with 3 lines, correction 1 with 2 lines and a current correction numbered 2 gives 3
    /// + 2 + 1 = 6.
    /// </summary>
    private static int KeszitKovetkezoLancSorReferenciat(
        DataSet adatbazis,
        DataRow aktualisKorrekcio, DataRow eredetiFejlec, DataTable tranzakciok)
    {
        DataTable szamlak = KovetelTablat(adatbazis, "szamlak");
        int eredetiId = Egesz(eredetiFejlec, "szamla_id");
        int aktualisKorrekcioSorszam = Egesz(aktualisKorrekcio, "korrekcio_sorszam");

        // Az alapszámla is szerepel a leírt láncban.
        int osszesSorszam = KeszitTeteleket(
            eredetiFejlec, tranzakciok, false).Count;

        // Only non-deleted corrections of the same original with a sequence number from 1 up to
        // one below the current number are counted; corrections numbered 0 or later than the
        // current one are left out.
        IEnumerable<DataRow> lezartKorrekciok = szamlak.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted &&
                          NullableEgesz(
                              sor, "eredeti_bizonylat_id") == eredetiId &&
                          Egesz(sor, "korrekcio_sorszam") > 0 &&
                          Egesz(sor, "korrekcio_sorszam") <
                          aktualisKorrekcioSorszam)
            .OrderBy(sor => Egesz(sor, "korrekcio_sorszam"));

        // Each earlier correction's lines are built the same way as for submission, so frozen rows
        // take precedence over transaction lines here too.
        foreach (DataRow korrekcio in lezartKorrekciok)
        {
            osszesSorszam += KeszitTeteleket(
                korrekcio, tranzakciok, true).Count;
        }

        return osszesSorszam + 1;
    }

    /// <summary>
    /// No partner means no buyer block. The VAT group tax number is always empty here, because
    /// partner rows are not read for it.
    /// </summary>
    private static LELTAR.Szamlazas.SzamlaVevoAdatok? KeszitVevoAdatot(DataRow? partner)
    {
        if (partner == null)
        {
            return null;
        }

        return new LELTAR.Szamlazas.SzamlaVevoAdatok(
            Maganszemely: Logikai(partner, "maganszemely"),
            Orszag: Szoveg(partner, "orszag"),
            Iranyitoszam: Szoveg(partner, "irsz"),
            Varos: Szoveg(partner, "varos"),
            Cim: Szoveg(partner, "cim"),
            Nev: Szoveg(partner, "nev"),
            Adoszam: Szoveg(partner, "adoszam"),
            AfaCsoportAdoszam: "",
            EuAdoszam: Szoveg(partner, "eu_adoszam"));
    }

    /// <summary>
    /// Copies every buyer field from the snapshot, including the VAT group tax number that the
    /// partner-row variant leaves empty.
    /// </summary>
    private static LELTAR.Szamlazas.SzamlaVevoAdatok KeszitVevoAdatot(
        LELTAR.Shared.SzamlaPillanatkepFejlecAdatok pillanatkep) => new(
        Maganszemely: pillanatkep.VevoMaganszemely,
        Orszag: pillanatkep.VevoOrszag,
        Iranyitoszam: pillanatkep.VevoIranyitoszam,
        Varos: pillanatkep.VevoVaros,
        Cim: pillanatkep.VevoCim,
        Nev: pillanatkep.VevoNev,
        Adoszam: pillanatkep.VevoAdoszam,
        AfaCsoportAdoszam: pillanatkep.VevoAfaCsoportAdoszam,
        EuAdoszam: pillanatkep.VevoEuAdoszam);

    /// <summary>
    /// Builds issuer settings only from the snapshot, so the current settings play no part in the
    /// issuer name, address or bank account of a snapshot invoice.
    /// </summary>
    private static SupplierSettings KeszitPillanatkepKibocsatot(
        LELTAR.Shared.SzamlaPillanatkepFejlecAdatok pillanatkep) => new()
    {
        Nev = pillanatkep.KibocsatoNev,
        Orszag = pillanatkep.KibocsatoOrszag,
        Iranyitoszam = pillanatkep.KibocsatoIranyitoszam,
        Varos = pillanatkep.KibocsatoVaros,
        Cim = pillanatkep.KibocsatoCim,
        Adoszam = pillanatkep.KibocsatoAdoszam,
        Bankszamla = pillanatkep.KibocsatoBankszamla
    };

    /// <summary>
    /// The recorded tax number must be parseable; otherwise the exception message quotes the stored
    /// value.
    /// </summary>
    private static TaxNumberParts KeszitPillanatkepKibocsatoAdoszamot(
        LELTAR.Shared.SzamlaPillanatkepFejlecAdatok pillanatkep)
    {
        if (LELTAR.NAV.NavSzamlaXmlKeszito.TryParseTaxNumber(
                pillanatkep.KibocsatoAdoszam, out TaxNumberParts reszek))
        {
            return reszek;
        }

        throw new InvalidOperationException(
            "A rögzített számlapillanatkép kibocsátói adószáma nem értelmezhető " +
            "NAV-adószámként: " + pillanatkep.KibocsatoAdoszam);
    }

    /// <summary>
    /// Only these two payment modes, ignoring case, count as paid on the spot.
    /// </summary>
    private static bool AzonnaliFizetes(string fizetesiMod) =>
        string.Equals(fizetesiMod, "keszpenz", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(fizetesiMod, "bankkartya", StringComparison.OrdinalIgnoreCase);

    private static DataTable KovetelTablat(DataSet adatbazis, string tablaNev)
    {
        // A null DataSet also reaches the throw through the null-conditional access, so it is
        // reported as a missing table rather than as ArgumentNullException.
        DataTable? tabla = adatbazis?.Tables[tablaNev];
        if (tabla == null)
        {
            throw new InvalidOperationException(
                "Az aktív LELTÁR-adatbázisból hiányzik a(z) " + tablaNev + " tábla.");
        }

        return tabla;
    }

    /// <summary>
    /// A null row, a missing column or DBNull gives ""; any other value is converted with ToString
    /// and trimmed.
    /// </summary>
    private static string Szoveg(DataRow? sor, string oszlop)
    {
        if (sor == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
        {
            return "";
        }

        return (sor[oszlop]?.ToString() ?? "").Trim();
    }

    /// <summary>
    /// A missing value gives 0, so an absent id can match a row whose id really is 0. Non-numeric
    /// text makes Convert throw.
    /// </summary>
    private static int Egesz(DataRow sor, string oszlop)
    {
        if (sor == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
        {
            return 0;
        }

        return Convert.ToInt32(sor[oszlop], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same checks as Egesz, but a missing value gives null, so an absent reference is
    /// distinguishable from an id of 0.
    /// </summary>
    private static int? NullableEgesz(DataRow sor, string oszlop)
    {
        if (sor == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
        {
            return null;
        }

        return Convert.ToInt32(sor[oszlop], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing amount reads as 0m; conversion uses the invariant culture, so text values must use
    /// a period as the decimal separator.
    /// </summary>
    private static decimal Decimalis(DataRow sor, string oszlop)
    {
        if (sor == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
        {
            return 0m;
        }

        return Convert.ToDecimal(sor[oszlop], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same checks as Decimalis, but a missing value gives null instead of 0m.
    /// </summary>
    private static decimal? NullableDecimalis(DataRow sor, string oszlop)
    {
        if (sor == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
        {
            return null;
        }

        return Convert.ToDecimal(sor[oszlop], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing date becomes DateTime.MinValue, which puts such invoices last in the descending
    /// recent list.
    /// </summary>
    private static DateTime Datum(DataRow sor, string oszlop)
    {
        if (sor == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop))
        {
            return DateTime.MinValue;
        }

        return Convert.ToDateTime(sor[oszlop], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every missing case, including a null partner, reads as false, so an unknown buyer is never
    /// treated as a private person.
    /// </summary>
    private static bool Logikai(DataRow? sor, string oszlop)
    {
        return sor != null &&
               sor.Table.Columns.Contains(oszlop) &&
               !sor.IsNull(oszlop) &&
               Convert.ToBoolean(sor[oszlop], CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// A tesztablak számlaválasztó listájába töltött LELTÁR-számla rövid összefoglalója.
/// </summary>
internal sealed record LeltarSzamlaValasztoElem(
    string Bizonylatszam,
    DateTime Datum,
    string PartnerNev,
    decimal BruttoVegosszeg,
    string KorrekcioTipus);
