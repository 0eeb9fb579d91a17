/*
 * View models for document lists and detail panes. BizonylatListaElem is one list row: either a
 * locally stored document or, when CsakNav is set, a row known only from NAV outgoing data, and
 * its display properties switch between stored fields and NavKimenoAdat. NavKiolvasasListaElem
 * copies a NAV invoice digest into get-only values. NavTranzakcioReszletElem formats one NAV
 * transaction entry. BizonylatReszletek bundles a header row with item lines, VAT summaries and
 * transactions, and joins the transactions into one text block. Amounts go through shared
 * formatters, and a missing amount shows "—".
 */
namespace LELTAR_WPF;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

public sealed class BizonylatListaElem
{
    public int Azonosito { get; set; }

    /// <summary>
    /// When true, amounts, currency suffix and NAV status come from NavKimenoAdat. That property
    /// must then be non-null, because those getters dereference it with the null-forgiving
    /// operator.
    /// </summary>
    public bool CsakNav { get; internal set; }

    /// <summary>
    /// Setting this to non-null affects local rows too: it changes NezetKulcs and adds " + NAV" to
    /// NezetiForrasFelirat even when CsakNav is false.
    /// </summary>
    internal NavKimenoListaAdat? NavKimenoAdat { get; set; }

    /// <summary>
    /// A row without NAV data gets a key from its type and id, so TipusKulcs "szamla" with
    /// Azonosito 42 gives "helyi:szamla:42". A row with NAV data uses NavKimenoKulcs instead, so a
    /// local row with NAV data attached is keyed like the NAV entry.
    /// </summary>
    public string NezetKulcs => NavKimenoAdat is null
        ? $"helyi:{TipusKulcs}:{Azonosito}"
        : NavKimenoKulcs;

    public string TipusKulcs { get; set; } = "";

    public string TipusFelirat { get; set; } = "";

    internal string NavKimenoKulcs { get; set; } = "";

    public string Bizonylatszam { get; set; } = "";

    public DateTime Datum { get; set; }

    public int? PartnerId { get; set; }

    public string PartnerNev { get; set; } = "";

    public string PartnerAdoszam { get; set; } = "";

    public decimal NettoVegosszeg { get; set; }

    public decimal BruttoVegosszeg { get; set; }

    /// <summary>
    /// Recomputed by calling Osszegek on every read for NAV-only rows. Local rows return the stored
    /// gross total, so here the result is never null.
    /// </summary>
    public decimal? MegjelenitettBruttoVegosszeg => CsakNav
        ? NavKimenoListaEgyesito.Osszegek(NavKimenoAdat!).Brutto
        : BruttoVegosszeg;

    /// <summary>
    /// Same switch as the gross value: NAV totals for NAV-only rows, the stored net total
    /// otherwise.
    /// </summary>
    public decimal? MegjelenitettNettoVegosszeg => CsakNav
        ? NavKimenoListaEgyesito.Osszegek(NavKimenoAdat!).Netto
        : NettoVegosszeg;

    public decimal? KorabbanFizetettOsszeg { get; set; }

    public decimal FizetendoOsszeg { get; set; }

    public decimal? KorrekcioTeljesBrutto { get; set; }

    public decimal? KorrekcioKorabbanFizetett { get; set; }

    public string FizetesiMod { get; set; } = "";

    public string FizetesiModFelirat { get; set; } = "";

    public string SzamlaKategoria { get; set; } = "";

    public int? SzallitolevelId { get; set; }

    public string SzallitolevelBizonylatszam { get; set; } = "";

    public string DokumentumAllapot { get; set; } = "";

    public string NyomtatasiAllapot { get; set; } = "";

    public string NavAllapot { get; set; } = "";

    public string NavTesztAllapot { get; set; } = "";

    public string NavTesztTransactionId { get; set; } = "";

    public bool NavLegutobbiFigyelmeztetes { get; set; }

    public bool NavTesztBekuldesFolyamatban { get; set; }

    public bool NavTesztBekuldesBizonytalan { get; set; }

    public string KorrekcioTipus { get; set; } = "";

    public int? EredetiBizonylatId { get; set; }

    public string EredetiBizonylatszam { get; set; } = "";

    public string KapcsolodoKorrekciokFelirat { get; set; } = "";

    public string KorrekcioOk { get; set; } = "";

    public int KorrekcioSorszam { get; set; }

    public bool Ervenytelenitve { get; set; }

    public int ModositasokSzama { get; set; }

    public bool KorrekciosBizonylat => !string.IsNullOrWhiteSpace(KorrekcioTipus);

    /// <summary>
    /// The correction type is checked before the cancelled flag, so a modifying or cancelling
    /// document shows its own sequence number. Otherwise the modification count decides: 0 or less
    /// gives "Rögzítve", and 2 gives "Rögzítve – 2 módosítás".
    /// </summary>
    public string BelsoAllapotFelirat
    {
        get
        {
            if (KorrekcioTipus == "modositas")
                return "Módosító #" + KorrekcioSorszam;
            if (KorrekcioTipus == "ervenytelenites")
                return "Érvénytelenítő (sztornó) #" + KorrekcioSorszam;
            if (Ervenytelenitve)
                return "Érvénytelenítve";
            return ModositasokSzama <= 0
                ? "Rögzítve"
                : "Rögzítve – " + ModositasokSzama + " módosítás";
        }
    }

    /// <summary>
    /// Checks in priority order: link to the original document (its number, or "#" plus the id when
    /// the number is blank), then the prepared related-corrections label, then the cancelled flag,
    /// then the modification count. Falls back to "—" when none applies.
    /// </summary>
    public string KorrekcioKapcsolatFelirat
    {
        get
        {
            if (EredetiBizonylatId.HasValue)
            {
                return !string.IsNullOrWhiteSpace(EredetiBizonylatszam)
                    ? "Eredeti bizonylat " + EredetiBizonylatszam
                    : "Eredeti bizonylat #" + EredetiBizonylatId.Value;
            }
            if (!string.IsNullOrWhiteSpace(KapcsolodoKorrekciokFelirat))
                return KapcsolodoKorrekciokFelirat;
            if (Ervenytelenitve)
                return "Érvénytelenítve";
            return ModositasokSzama > 0
                ? ModositasokSzama + " módosítás kapcsolódik"
                : "—";
        }
    }

    public string AdatForras { get; set; } = "";

    /// <summary>
    /// CsakNav wins over AdatForras. The source values match case-insensitively, and any other
    /// value, including empty, gives "Ismeretlen".
    /// </summary>
    public string AdatForrasFelirat
    {
        get
        {
            if (CsakNav)
                return "NAV";
            if (string.Equals(AdatForras, "IMPORT", System.StringComparison.OrdinalIgnoreCase))
                return "NaturaSoft-import";
            if (string.Equals(AdatForras, "LELTAR", System.StringComparison.OrdinalIgnoreCase))
                return "LELTÁR";
            return "Ismeretlen";
        }
    }

    /// <summary>
    /// Starts as "NINCS LEKÉRDEZVE" until something outside this class assigns a status.
    /// </summary>
    public string EgyeztetesiAllapot { get; set; } = "NINCS LEKÉRDEZVE";

    /// <summary>
    /// Example: a row with AdatForras "LELTAR" and NAV data attached shows "LELTÁR + NAV", while a
    /// NAV-only row shows just "NAV".
    /// </summary>
    public string NezetiForrasFelirat => CsakNav
        ? "NAV"
        : NavKimenoAdat is null
            ? AdatForrasFelirat
            : AdatForrasFelirat + " + NAV";

    /// <summary>
    /// A row without a linked delivery note reads "Közvetlen". A linked note with a blank number
    /// shows a placeholder instead of an empty label.
    /// </summary>
    public string ForrasFelirat
    {
        get
        {
            if (!SzallitolevelId.HasValue)
                return "Közvetlen";
            return !string.IsNullOrWhiteSpace(SzallitolevelBizonylatszam)
                ? "Szállítólevél " + SzallitolevelBizonylatszam
                : "Szállítólevél – HIÁNYZÓ BIZONYLATSZÁM";
        }
    }

    public string DokumentumAllapotFelirat =>
        BizonylatKimenetiAllapotKezelo.DokumentumAllapotFelirat(DokumentumAllapot);

    public string NyomtatasiAllapotFelirat =>
        BizonylatKimenetiAllapotKezelo.NyomtatasiAllapotFelirat(NyomtatasiAllapot);

    public string NavAllapotFelirat =>
        BizonylatKimenetiAllapotKezelo.NavAllapotFelirat(NavAllapot);

    /// <summary>
    /// NAV-only rows show the verified status from the NAV data, or "Nem ellenőrzött" when it is
    /// null or empty. Local rows prefer a non-blank test status. Next, a "done" state (exact,
    /// case-sensitive match) becomes "WARN" when NavLegutobbiFigyelmeztetes is set. Otherwise the
    /// mapped NAV status label is returned.
    /// </summary>
    public string NavMegjelenitettAllapotFelirat
    {
        get
        {
            if (CsakNav)
                return string.IsNullOrEmpty(NavKimenoAdat?.IgazoltNavAllapot)
                    ? "Nem ellenőrzött"
                    : NavKimenoAdat.IgazoltNavAllapot!;
            if (!string.IsNullOrWhiteSpace(NavTesztAllapot))
                return NavTesztAllapot;

            if (NavLegutobbiFigyelmeztetes && string.Equals(NavAllapot, "done", System.StringComparison.Ordinal))
                return "WARN";

            return NavAllapotFelirat;
        }
    }

    /// <summary>
    /// Only local rows with type key exactly "szamla" qualify, and only while no submission is
    /// marked in progress.
    /// </summary>
    public bool NavTesztBekuldesEngedelyezett =>
        !CsakNav && string.Equals(TipusKulcs, "szamla", System.StringComparison.Ordinal)
        && !NavTesztBekuldesFolyamatban;

    /// <summary>
    /// The uncertain flag is checked first, so "Ellenőrzés szükséges" shows even if the in-progress
    /// flag is also still set.
    /// </summary>
    public string NavTesztBekuldesGombFelirat =>
        NavTesztBekuldesBizonytalan
        ? "Ellenőrzés szükséges"
        : NavTesztBekuldesFolyamatban
            ? "Küldés..."
            : "Beküldés";

    public string DatumFelirat => KijelzesiFormatumKezelo.FormazDatumIdopontot(Datum);

    public string BruttoVegosszegFelirat =>
        MegjelenitettBruttoVegosszeg.HasValue
        ? PenzugyiErtekKezelo.FormazMegjelenitesre(MegjelenitettBruttoVegosszeg.Value) + " " + PenznemUtotag
        : "—";

    public string NettoVegosszegFelirat =>
        MegjelenitettNettoVegosszeg.HasValue
        ? PenzugyiErtekKezelo.FormazMegjelenitesre(MegjelenitettNettoVegosszeg.Value) + " " + PenznemUtotag
        : "—";

    /// <summary>
    /// The suffix comes from the NAV data for NAV-only rows and is "Ft" otherwise.
    /// FizetendoOsszegFelirat below ignores this and always appends "Ft".
    /// </summary>
    public string PenznemUtotag => CsakNav
        ? NavKimenoListaEgyesito.PenznemUtotag(NavKimenoAdat!)
        : "Ft";

    public string FizetendoOsszegFelirat =>
        PenzugyiErtekKezelo.FormazMegjelenitesre(FizetendoOsszeg) + " Ft";

    public string BizonylatszamFelirat =>
        !string.IsNullOrWhiteSpace(Bizonylatszam)
        ? Bizonylatszam
        : "HIÁNYZÓ BIZONYLATSZÁM";

    public string Cim => TipusFelirat + " " + BizonylatszamFelirat;
}

public sealed class NavKiolvasasListaElem
{
    /// <summary>
    /// Throws on a null digest, then copies each value once. Every property except
    /// EgyeztetesiAllapot is get-only, so the row stays fixed after construction.
    /// </summary>
    public NavKiolvasasListaElem(NavSzamlaKivonat? kivonat)
    {
        if (kivonat is null)
            throw new ArgumentNullException(nameof(kivonat));
        Bizonylatszam = kivonat.Bizonylatszam;
        KiallitasDatuma = kivonat.KiallitasDatuma;
        Muvelet = kivonat.Muvelet;
        PartnerNev = kivonat.PartnerNev;
        PartnerAdoszam = kivonat.PartnerAdoszam;
        NettoOsszeg = kivonat.NettoOsszeg;
        AfaOsszeg = kivonat.AfaOsszeg;
        BruttoOsszeg = kivonat.BruttoOsszeg;
        TransactionId = kivonat.TransactionId;
        Index = kivonat.Index;
    }

    public string Bizonylatszam { get; }

    public DateTime KiallitasDatuma { get; }

    public string Muvelet { get; }

    public string PartnerNev { get; }

    public string PartnerAdoszam { get; }

    public decimal? NettoOsszeg { get; }

    public decimal? AfaOsszeg { get; }

    public decimal? BruttoOsszeg { get; }

    public string TransactionId { get; }

    public int Index { get; }

    public string EgyeztetesiAllapot { get; set; } = "NINCS LEKÉRDEZVE";

    public string NettoOsszegFelirat => OsszegFelirat(NettoOsszeg);

    public string AfaOsszegFelirat => OsszegFelirat(AfaOsszeg);

    public string BruttoOsszegFelirat => OsszegFelirat(BruttoOsszeg);

    /// <summary>
    /// A null amount shows "—". Present amounts always get the "Ft" suffix regardless of the source
    /// invoice.
    /// </summary>
    private static string OsszegFelirat(decimal? ertek) => ertek.HasValue
        ? LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(ertek.Value) + " Ft"
        : "—";
}

public sealed class NavTranzakcioReszletElem
{
    public int NavTranzakcioId { get; set; }

    public string TransactionId { get; set; } = "";

    public string Kornyezet { get; set; } = "";

    public string Muvelet { get; set; } = "";

    public string Allapot { get; set; } = "";

    public DateTime Letrehozva { get; set; }

    public DateTime Frissitve { get; set; }

    public string ValidaciosUzenetek { get; set; } = "";

    public string TechnikaiHiba { get; set; } = "";

    public string AllapotFelirat =>
        BizonylatKimenetiAllapotKezelo.NavAllapotFelirat(Allapot);

    /// <summary>
    /// QUERY entries show the update time once it differs from DateTime.MinValue, which is the
    /// unset default. All other entries, and QUERY entries not yet updated, show the creation time.
    /// </summary>
    private DateTime MegjelenitesiIdopont =>
        string.Equals(Muvelet, "QUERY", System.StringComparison.Ordinal) && Frissitve != DateTime.MinValue
        ? Frissitve
        : Letrehozva;

    /// <summary>
    /// The four parts are joined with " · " in a fixed order: operation, status label, environment,
    /// time.
    /// </summary>
    public string FejlecFelirat =>
        Muvelet + " · " + AllapotFelirat + " · " + Kornyezet + " · " + KijelzesiFormatumKezelo.FormazDatumIdopontot(MegjelenitesiIdopont);

    /// <summary>
    /// A blank transaction id is explained for QUERY entries and shown as "—" for others. Non-blank
    /// validation messages and the technical error are each appended on a new CRLF line.
    /// </summary>
    public string ReszletFelirat
    {
        get
        {
            var reszlet = string.IsNullOrWhiteSpace(TransactionId)
                ? string.Equals(Muvelet, "QUERY", System.StringComparison.Ordinal)
                    ? "Nincs transactionId; ez történeti lekérdezési eredmény."
                    : "transactionId: —"
                : "transactionId: " + TransactionId;
            if (!string.IsNullOrWhiteSpace(ValidaciosUzenetek))
                reszlet += "\r\n" + ValidaciosUzenetek;
            if (!string.IsNullOrWhiteSpace(TechnikaiHiba))
                reszlet += "\r\nTechnikai hiba: " + TechnikaiHiba;
            return reszlet;
        }
    }
}

public sealed class BizonylatReszletek
{
    public BizonylatListaElem? Fejlec { get; set; }

    public string PartnerAdatok { get; set; } = "";

    public string PartnerAdatForras { get; set; } = "";

    public List<BizonylatTetelElem> Tetelek { get; } = new();

    public List<BizonylatAfaOsszesitoElem> AfaOsszesitesek { get; } = new();

    public List<NavTranzakcioReszletElem> NavTranzakciok { get; } = new();

    public bool VanNavTranzakcio => NavTranzakciok.Count > 0;

    /// <summary>
    /// Returns an empty string when there are no transactions. Otherwise it starts with the header
    /// title, or "Számla" when there is no header, then lists each entry as its title line plus
    /// detail, with blank lines between entries.
    /// </summary>
    public string NavTranzakciokVagolapSzoveg
    {
        get
        {
            if (!VanNavTranzakcio)
                return "";

            return (Fejlec?.Cim ?? "Számla") + "\r\nNAV tranzakciók\r\n\r\n" + string.Join(
                "\r\n\r\n",
                NavTranzakciok.Select(elem => elem.FejlecFelirat + "\r\n" + elem.ReszletFelirat));
        }
    }

    public string EllenorzesiFigyelmeztetes { get; set; } = "";
}

public sealed class BizonylatTetelElem
{
    public int BizonylatSorId { get; set; }

    public int TermekId { get; set; }

    public string TermekNev { get; set; } = "";

    public string Me { get; set; } = "";

    public decimal Mennyiseg { get; set; }

    public decimal Afa { get; set; }

    public string AfaJelleg { get; set; } = "";

    /// <summary>
    /// Built by the shared helper from both the rate and the VAT kind, so the same rate can show
    /// different labels.
    /// </summary>
    public string AfaFelirat =>
        LELTAR.Shared.AfaJellegKezelo.AfaFelirat(Afa, AfaJelleg);

    /// <summary>
    /// True only for the kind "FAD", compared case-insensitively.
    /// </summary>
    public bool ForditottAfa => string.Equals(AfaJelleg, "FAD", System.StringComparison.OrdinalIgnoreCase);

    public decimal NettoEgysegar { get; set; }

    public decimal BruttoEgysegar { get; set; }

    /// <summary>
    /// Left out of JSON output when null, so lines without a discount carry no discount field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? KedvezmenySzazalek { get; set; }

    public decimal NettoSorOsszeg { get; set; }

    public decimal AfaOsszeg { get; set; }

    public decimal BruttoSorOsszeg { get; set; }

    public bool Arkulonbozet { get; set; }
}

public sealed class BizonylatAfaOsszesitoElem
{
    public decimal Afa { get; set; }

    public string AfaJelleg { get; set; } = "";

    /// <summary>
    /// Uses the same helper as the item lines, so summary labels match the item labels for the same
    /// rate and kind.
    /// </summary>
    public string AfaFelirat =>
        LELTAR.Shared.AfaJellegKezelo.AfaFelirat(Afa, AfaJelleg);

    public decimal NettoOsszeg { get; set; }

    public decimal AfaOsszeg { get; set; }

    public decimal BruttoOsszeg { get; set; }
}
