/*
 * Answers eÁFA analytics requests from the invoices held by the paired OnlineSzamlaSzolgaltatas
 * and the tax codes in NavCsereAdatok, not from NAV's own records. Document-list queries are kept
 * in memory by queryId, and because customs declarations are never held, requests for a
 * declaration's tax codes always fail.
 */
using System.Xml;
using System.Xml.Linq;
using static NavCsere.NavCsereKozos;

namespace NavCsere;

/// <summary>eÁFA analyticsService/v1: aszinkron bizonylatlista, adókódok, vámhatározatok — a tárolt számlákból.</summary>
public sealed class EafaSzolgaltatas(NavCsereAdatok adatok, OnlineSzamlaSzolgaltatas onlineSzamla)
{
    internal static readonly XNamespace Api = "http://schemas.nav.gov.hu/EAR/2.0/api";
    internal static readonly XNamespace Adat = "http://schemas.nav.gov.hu/EAR/2.0/data";
    private const int LegnagyobbNaptavolsag = 35;
    private readonly Dictionary<string, Lekerdezes> lekerdezesek = new(StringComparer.Ordinal);

    private sealed class Lekerdezes(string adoszam, DateOnly tol, DateOnly ig)
    {
        public string Adoszam { get; } = adoszam;
        public DateOnly Tol { get; } = tol;
        public DateOnly Ig { get; } = ig;
        public List<XElement>? Eredmeny { get; set; }
        public DateTime Kesz { get; set; }
    }

    public NavCsereValasz Kezel(string muvelet, string torzs)
    {
        XElement? gyoker = null;
        try
        {
            try { gyoker = XDocument.Parse(torzs).Root; }
            catch (XmlException) { throw new NavCsereHiba("INVALID_REQUEST", "A kérés nem értelmezhető XML."); }
            string nev = muvelet.Length == 0 ? "" : char.ToUpperInvariant(muvelet[0]) + muvelet[1..];
            if (gyoker is null || gyoker.Name != Api + (nev + "Request"))
                throw new NavCsereHiba("INVALID_REQUEST", "A kérés gyökéreleme nem a(z) " + muvelet + " művelethez tartozik.");
            TechnikaiFelhasznalo f = onlineSzamla.Hitelesit(gyoker, null);
            DateTime most = DateTime.UtcNow;
            object?[] tartalom = muvelet switch
            {
                "queryDocumentList" => QueryDocumentList(gyoker, f),
                "queryDocumentListResult" => QueryDocumentListResult(gyoker, f, most),
                "queryInvoiceTaxCode" => QueryInvoiceTaxCode(gyoker, f, most),
                "queryCustomsDeclarationDigest" => QueryCustomsDeclarationDigest(gyoker),
                "queryCustomsDeclarationTaxCode" => throw new NavCsereHiba("DECLARATION_NOT_FOUND",
                    "A vámhatározat nem található: " + Ertek(gyoker, "cdpsId")),
                "queryTaxCodeCatalog" => QueryTaxCodeCatalog(gyoker),
                _ => throw new NavCsereHiba("OPERATION_NOT_FOUND", "Ismeretlen eÁFA-művelet: " + muvelet, 404)
            };
            return OnlineSzamlaSzolgaltatas.OkValasz(Api, nev + "Response", gyoker, tartalom);
        }
        catch (NavCsereHiba h)
        {
            string nev = muvelet.Length == 0 ? "General" : char.ToUpperInvariant(muvelet[0]) + muvelet[1..];
            return OnlineSzamlaSzolgaltatas.HibaValasz(Api, nev + "Response", gyoker, h);
        }
    }

    private static XElement E(string nev, params object?[] tartalom) => new(Api + nev, tartalom);

    private object?[] QueryDocumentList(XElement gyoker, TechnikaiFelhasznalo f)
    {
        DateOnly tol = NapParam(gyoker, "taxpointDateFrom"), ig = NapParam(gyoker, "taxpointDateTo");
        if (ig < tol || ig.DayNumber - tol.DayNumber > LegnagyobbNaptavolsag)
            throw new NavCsereHiba("INVALID_REQUEST", "A taxpointDateFrom/To között legfeljebb 35 nap lehet.");
        string id = VeletlenAzonosito(30);
        lekerdezesek[id] = new Lekerdezes(f.Adoszam, tol, ig);
        return [E("queryId", id)];
    }

    /// <summary>Első lekérdezésre PROCESSING, utána DONE a lekérdezés időszakába eső (teljesítési nap) számlákkal.</summary>
    private object?[] QueryDocumentListResult(XElement gyoker, TechnikaiFelhasznalo f, DateTime most)
    {
        if (!lekerdezesek.TryGetValue(Ertek(gyoker, "queryId"), out Lekerdezes? l) || l.Adoszam != f.Adoszam)
            throw new NavCsereHiba("QUERY_NOT_FOUND", "Ismeretlen queryId.");
        if (l.Eredmeny is null)
        {
            l.Eredmeny = onlineSzamla.ElfogadottSzamlak(most)
                .Where(s => s.SzallitoAdoszam == l.Adoszam || s.SzallitoCsoporttag == l.Adoszam
                    || s.VevoAdoszam == l.Adoszam || s.VevoCsoporttag == l.Adoszam)
                .Where(s => AdozasiNap(s) is { } nap && nap >= l.Tol && nap <= l.Ig)
                .OrderBy(s => s.Iktatas)
                .Select(s => s.Kivonat(Api, eafa: true)).ToList();
            l.Kesz = most;
            return [E("documentList", E("queryResultStatus", "PROCESSING"))];
        }
        return [E("documentList", E("queryResultStatus", "DONE"),
            E("queryResultAvailableFrom", Ido(l.Kesz)), E("queryResultAvailableTo", Ido(l.Kesz.AddDays(1))),
            l.Eredmeny.Select(x => new XElement(x)))];
    }

    private object?[] QueryInvoiceTaxCode(XElement gyoker, TechnikaiFelhasznalo f, DateTime most)
    {
        XElement? q = Elem(gyoker, "invoiceNumberQuery");
        string szam = Ertek(q, "invoiceNumber");
        bool bejovo = Ertek(q, "invoiceDirection") == "INBOUND";
        string kibocsato = Ertek(q, "supplierTaxNumber");
        TaroltSzamla s = onlineSzamla.ElfogadottSzamlak(most)
            .LastOrDefault(x => x.Szamlaszam == szam && (bejovo
                ? (x.VevoAdoszam == f.Adoszam || x.VevoCsoporttag == f.Adoszam) && x.SzallitoAdoszam == kibocsato
                : x.SzallitoAdoszam == f.Adoszam || x.SzallitoCsoporttag == f.Adoszam))
            ?? throw new NavCsereHiba("INVOICE_NOT_FOUND", "A számla nem található: " + szam);
        string pozicio = bejovo ? "DEDUCTIBLE" : "PAYABLE";
        DateOnly nap = AdozasiNap(s) ?? s.Kelte;
        return [.. s.Sorok.Select(sor =>
        {
            string szazalek = Ertek(sor, "lineAmountsNormal", "lineVatRate", "vatPercentage");
            decimal? kulcs = decimal.TryParse(szazalek, System.Globalization.NumberStyles.Number, Inv, out decimal k) ? k * 100 : null;
            Adokod? kod = Ervenyes(nap).FirstOrDefault(a => a.Pozicio == pozicio && a.AfaKulcs == kulcs);
            decimal afa = decimal.TryParse(Ertek(sor, "lineAmountsNormal", "lineVatData", "lineVatAmountHUF"),
                System.Globalization.NumberStyles.Number, Inv, out decimal v) ? v : 0m;
            return E("taxCodeInformation",
                E("lineNumber", Ertek(sor, "lineNumber")),
                E("taxPosition",
                    new XElement(Adat + "positionType", pozicio),
                    new XElement(Adat + "taxCode", kod?.Kod ?? "EGYEB"),
                    bejovo ? new XElement(Adat + "deductionOptions",
                        new XElement(Adat + "deductibleVatAmount", Penz(afa))) : null));
        })];
    }

    private static object?[] QueryCustomsDeclarationDigest(XElement gyoker)
    {
        if (!int.TryParse(Ertek(gyoker, "page"), out int oldal) || oldal < 1)
            throw new NavCsereHiba("INVALID_REQUEST", "Hibás page.");
        // Vámhatározatot a csere-szerver nem tárol: üres oldal.
        return [E("currentPage", oldal), E("availablePage", 0)];
    }

    private object?[] QueryTaxCodeCatalog(XElement gyoker)
    {
        DateOnly nap = NapParam(gyoker, "taxpointDate");
        return [.. Ervenyes(nap).Select(a => E("taxCode",
            E("code", a.Kod), E("description", a.Leiras), E("positionType", a.Pozicio),
            a.AfaKulcs is { } k ? E("vatRate", k.ToString(Inv)) : null,
            E("validFrom", a.ErvenyesTol), a.ErvenyesIg is { } ig ? E("validTo", ig) : null))];
    }

    private IEnumerable<Adokod> Ervenyes(DateOnly nap) => adatok.Adokodok.Where(a =>
        Nap(a.ErvenyesTol) <= nap && (a.ErvenyesIg is null || Nap(a.ErvenyesIg) >= nap));

    private static DateOnly? AdozasiNap(TaroltSzamla s) =>
        Ertek(s.Reszletek, "invoiceDeliveryDate") is { Length: > 0 } t ? Nap(t) : s.Kelte;

    private static DateOnly NapParam(XElement gyoker, string nev)
    {
        XElement? e = gyoker.Descendants().FirstOrDefault(x => x.Name.LocalName == nev);
        try { return Nap(e?.Value ?? ""); }
        catch (FormatException) { throw new NavCsereHiba("INVALID_REQUEST", "Hibás " + nev + "."); }
    }
}
