/*
 * Fills in missing net, VAT and gross amounts in NAV-style invoice XML, working on a copy of the
 * input. For each NORMAL or SIMPLIFIED invoice, Keszit first completes each line from its own
 * amounts, then checks each VAT-rate summary group against the lines that share its rate key, and
 * finally checks the header against the summed lines and groups. Beir writes only into missing
 * elements, and summed values are written only when every compared source agrees. An unparsable
 * value, a contradiction or an overflow stops completion of that group, of the header or of the
 * rest of the invoice. Elements are matched by local name, so any namespace is accepted.
 */
using System.Globalization;
using System.Xml.Linq;
using LELTAR.Szamlazas;

namespace LELTAR.NAV;

/// <summary>
/// NAV modellszámlához csak a kitöltött összegek alapján hiányzó összegek pótolása.
/// </summary>
public static class NavSzamlaOsszegKiegeszito {
    /// <summary>
    /// Mindig új dokumentumfát ad vissza; ellentmondásos számlát érintetlenül hagy.
    /// </summary>
    public static XDocument Keszit(XDocument forras) {
        ArgumentNullException.ThrowIfNull(forras);
        // The copy constructor makes a deep copy, so the caller's document is not modified when
        // amounts are added.
        XDocument doc = new(forras);
        // ToArray takes the invoices before elements are added to the tree inside the loop.
        foreach (var inv in doc.Descendants().Where(e => e.Name.LocalName == "invoice").ToArray()) {
            // If invoiceHead, invoiceDetail or invoiceCategory is missing, the category is empty
            // and the invoice is skipped.
            var head = Gyerek(Gyerek(Gyerek(inv, "invoiceHead"), "invoiceDetail"), "invoiceCategory")?.Value.Trim() ?? "";
            if (head is not ("NORMAL" or "SIMPLIFIED"))
                continue;
            bool simple = head == "SIMPLIFIED";
            // The rate may be absent despite the null-forgiving operator; Forditott then returns
            // false and Kulcs returns null.
            XElement VatRate(XElement line) =>
                Gyerek(Gyerek(line, simple ? "lineAmountsSimplified" : "lineAmountsNormal"), "lineVatRate")!;
            Utak sorUt = simple ? EgyszeruSor : NormalSor;
            Utak csoportUt = simple ? EgyszeruCsoport : NormalCsoport;
            Utak fejlecUt = simple ? EgyszeruFejlec : NormalFejlec;
            var sorBlokkok = inv.Elements().Where(e => e.Name.LocalName == "invoiceLines").ToArray();
            var sorok = sorBlokkok.SelectMany(c => c.Elements().Where(e => e.Name.LocalName == "line")).ToArray();
            // Each line is completed from its own amounts before any comparison, using the
            // reverse-charge flag of its rate.
            foreach (var l in sorok)
                Azonossag(l, sorUt, Forditott(VatRate(l)));
            var osszesito = Gyerek(inv, "invoiceSummary");
            var osszesitoBlokkok = simple
                ? (osszesito is null ? null : osszesito.Elements().Where(e => e.Name.LocalName == "summarySimplified"))?.ToArray()
                : Gyerek(osszesito, "summaryNormal") is { } n ? n.Elements().Where(e => e.Name.LocalName == "summaryByVatRate")?.ToArray() : null;
            var csoportok = osszesitoBlokkok ?? Array.Empty<XElement>();
            // A reference disables matching lines to groups through maxEgyInvoiceLines, and the
            // header is then completed only from itself.
            bool hasRef = Gyerek(inv, "invoiceReference") != null
                || sorok.Any(l => l.Descendants().Any(e => e.Name.LocalName == "lineModificationReference"));
            bool maxEgyInvoiceLines = !hasRef && sorBlokkok.Length == 1 && sorok.Length > 0;
            var keys = sorok.Select(l => Kulcs(VatRate(l))).ToArray();
            // A single line without a recognised rate key disables group matching for the whole
            // invoice.
            bool sorKulcsokHasznalhatok = maxEgyInvoiceLines && keys.All(k => k != null);
            if (sorok.Any(l => Hibas(l, sorUt) || !BizonylatOsszesito.EllentmondasmentesForrasOsszegek(Olvas(l, sorUt)))) continue; // hibás vagy ellentmondásos sor esetén nem pótlunk
            bool csoportHibas = false;
            // A bad group sets csoportHibas, which blocks the header but not the remaining groups.
            foreach (var g in csoportok) {
                var vr = Gyerek(g, "vatRate");
                var key = Kulcs(vr);
                if (Hibas(g, csoportUt) || !BizonylatOsszesito.EllentmondasmentesForrasOsszegek(Olvas(g, csoportUt)))
                    { csoportHibas = true; continue; }
                // Example: lines keyed 27%, 27% and 5% give the 27% group the first two lines;
                // without usable keys a group is completed only from its own values.
                var ls = sorKulcsokHasznalhatok && key != null
                    ? sorok.Where((l, i) => keys[i] == key).ToArray() : Array.Empty<XElement>();
                if (ls.Length > 0) try {
                    var s = BizonylatOsszesito.OsszesitForrasOsszegeket(ls.Select(l => Olvas(l, sorUt)));
                    var c = Olvas(g, csoportUt);
                    // Normal groups are completed from their own values before comparison. A null
                    // on either side counts as a match, so (100, null, 127) agrees with (100, 27,
                    // 127) but not with (100, 27, 128).
                    if (!Egyezik(csoportUt.Egyszerusitett ? c : BizonylatOsszesito.KiegeszitForrasOsszegeket(c.Netto, c.Afa, c.Brutto, Forditott(vr)), s))
                    { csoportHibas = true; continue; }
                } catch (OverflowException) { csoportHibas = true; continue; }
                // Completing, then filling gaps from the line sum, then completing again lets
                // amounts written by the sum derive the one still missing.
                Azonossag(g, csoportUt, Forditott(vr));
                if (ls.Length > 0) Osszegez(g, csoportUt, ls.Select(l => Olvas(l, sorUt)));
                Azonossag(g, csoportUt, Forditott(vr));
            }
            if (hasRef) { Azonossag(inv, fejlecUt); continue; }
            if (csoportHibas || Hibas(inv, fejlecUt)) continue;
            var csKulcsok = csoportok.Select(g => Kulcs(Gyerek(g, "vatRate"))!).ToArray();
            // Groups for 27% and 5% against lines at 27% and 5% qualify; a lone 27% group or two
            // 27% groups do not.
            bool kesz = sorKulcsokHasznalhatok && csoportok.Length > 0 && csKulcsok.All(k => k != null) && csKulcsok.Distinct().Count() == csoportok.Length && new HashSet<AdoKulcs>(csKulcsok).SetEquals(keys);
            try {
                // A null source is not compared; if both are null, the header is checked only
                // against itself.
                ReszlegesBizonylatOsszegek? s = maxEgyInvoiceLines ? BizonylatOsszesito.OsszesitForrasOsszegeket(sorok.Select(l => Olvas(l, sorUt))) : null;
                ReszlegesBizonylatOsszegek? c = kesz
                    ? BizonylatOsszesito.OsszesitForrasOsszegeket(csoportok.Select(g => Olvas(g, csoportUt))) : null;
                var f = Olvas(inv, fejlecUt);
                var fc = fejlecUt.Egyszerusitett ? f : BizonylatOsszesito.KiegeszitForrasOsszegeket(f.Netto, f.Afa, f.Brutto);
                if (BizonylatOsszesito.EllentmondasmentesForrasOsszegek(f)
                    && (s == null || Egyezik(fc, s.Value)) && (c == null || Egyezik(fc, c.Value)) && (s == null || c == null || Egyezik(s.Value, c.Value))) {
                    Azonossag(inv, fejlecUt);
                    // The group sum is written first, and the line sum then fills only the slots
                    // that are still empty.
                    if (kesz) Osszegez(inv, fejlecUt, csoportok.Select(g => Olvas(g, csoportUt)));
                    if (maxEgyInvoiceLines) Osszegez(inv, fejlecUt, sorok.Select(l => Olvas(l, sorUt)));
                    Azonossag(inv, fejlecUt);
                }
            } catch (OverflowException) { }
        }
        return doc;
    }

    /// <summary>
    /// Line paths are relative to a line element, group paths to a summary group and header paths
    /// to the invoice element.
    /// </summary>
    private static readonly Utak NormalSor = new(["lineAmountsNormal", "lineNetAmountData", "lineNetAmount"],
        ["lineAmountsNormal", "lineVatData", "lineVatAmount"],
        ["lineAmountsNormal", "lineGrossAmountData", "lineGrossAmountNormal"]);

    private static readonly Utak NormalCsoport = new(["vatRateNetData", "vatRateNetAmount"], ["vatRateVatData", "vatRateVatAmount"], ["vatRateGrossData", "vatRateGrossAmount"]);

    private static readonly Utak NormalFejlec = new(["invoiceSummary", "summaryNormal", "invoiceNetAmount"], ["invoiceSummary", "summaryNormal", "invoiceVatAmount"], ["invoiceSummary", "summaryGrossData", "invoiceGrossAmount"]);

    /// <summary>
    /// Empty net and VAT paths make Elem return null, so these values always read as null and are
    /// never written.
    /// </summary>
    private static readonly Utak EgyszeruSor = new([], [], ["lineAmountsSimplified", "lineGrossAmountSimplified"], Egyszerusitett: true);

    // Nincs külön nettó és áfaösszeg a NAV Simplified csoportban.
    private static readonly Utak EgyszeruCsoport = new([], [], ["vatContentGrossAmount"], Egyszerusitett: true);

    private static readonly Utak EgyszeruFejlec = new([], [], ["invoiceSummary", "summaryGrossData", "invoiceGrossAmount"], Egyszerusitett: true);
    // ======================================================
    // Segédek
    // ======================================================

    // XNamespace kikerülése: keresés helyi név szerint.
    private static XElement? Gyerek(XElement? e, string name) =>
        e?.Elements().SingleOrDefault(x => x.Name.LocalName == name);

    /// <summary>
    /// If a step is missing, the result is null. If a name occurs twice under one parent,
    /// SingleOrDefault in Gyerek throws.
    /// </summary>
    private static XElement? Elem(XElement e, string[] path) {
        if (path.Length == 0) return null;
        XElement? cur = e;
        foreach (var p in path)
            cur = Gyerek(cur, p);
        return cur;
    }

    /// <summary>
    /// Only an optional sign and a decimal point are accepted, so "1,270" or "1e3" read as null, as
    /// does a missing element.
    /// </summary>
    private static decimal? Szam(XElement? e) =>
        decimal.TryParse(e?.Value.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static ReszlegesBizonylatOsszegek Olvas(XElement e, Utak utak) =>
        new(Szam(Elem(e, utak.Netto)), Szam(Elem(e, utak.Afa)), Szam(Elem(e, utak.Brutto)));

    /// <summary>
    /// True only when an amount element exists but does not parse; a missing element is not an
    /// error.
    /// </summary>
    private static bool Hibas(XElement e, Utak utak) =>
        new[] { utak.Netto, utak.Afa, utak.Brutto }.Any(p => Elem(e, p) is { } x && Szam(x) == null);

    /// <summary>
    /// Only amounts present on both sides are compared.
    /// </summary>
    private static bool Egyezik(ReszlegesBizonylatOsszegek a, ReszlegesBizonylatOsszegek b) =>
        (a.Netto == null || b.Netto == null || a.Netto == b.Netto)
        && (a.Afa == null || b.Afa == null || a.Afa == b.Afa)
        && (a.Brutto == null || b.Brutto == null || a.Brutto == b.Brutto);

    /// <summary>
    /// Returns without writing when the value is null or the target already exists. Missing
    /// intermediate elements are created in the parent's namespace.
    /// </summary>
    private static void Beir(XElement e, string[] path, decimal? value) {
        if (path.Length == 0 || value == null || Elem(e, path) is not null) return;
        var cur = e;
        for (int i = 0; i < path.Length - 1; i++) {
            var next = Gyerek(cur, path[i]);
            if (next == null) {
                next = new XElement(cur.Name.Namespace + path[i]);
                cur.Add(next);
            }
            cur = next;
        }
        cur.Add(new XElement(cur.Name.Namespace + path[^1], value.Value.ToString(CultureInfo.InvariantCulture)));
    }

    // Egyszerűsített sorban/csoportban/fejlécben nincs nettó és afa.
    private static void Beir(XElement e, Utak utak, ReszlegesBizonylatOsszegek value) {
        if (!utak.Egyszerusitett) {
            Beir(e, utak.Netto, value.Netto);
            Beir(e, utak.Afa, value.Afa);
        }
        Beir(e, utak.Brutto, value.Brutto);
    }

    // Belföldi fordított adózás jelölése az áfakulcsban.
    private static bool Forditott(XElement? vat) {
        // Only the exact text "true" or "1" counts; a missing rate or child gives false.
        var state = Gyerek(vat, "vatDomesticReverseCharge")?.Value.Trim();
        return state is "true" or "1";
    }

    /// <summary>
    /// Derives missing amounts from the ones present through KiegeszitForrasOsszegeket; an overflow
    /// leaves the element as it was.
    /// </summary>
    private static void Azonossag(XElement e, Utak utak, bool forditott = false) {
        if (utak.Egyszerusitett || Hibas(e, utak)) return; // egyszerűsített: nincs nettó
        var s = Olvas(e, utak);
        try {
            Beir(e, utak, BizonylatOsszesito.KiegeszitForrasOsszegeket(s.Netto, s.Afa, s.Brutto, forditott));
        } catch (OverflowException) { }
    }

    private static AdoKulcs? Kulcs(XElement? vat) {
        // A rate with zero or several child elements has no key.
        if (vat is null || vat.Elements().Count() != 1) return null;
        var c = vat.Elements().Single();
        // Example: vatPercentage 0.27 gives ("vatPercentage", 0.27, ""). Exemption and
        // out-of-scope keys carry the case code; any other or incomplete child gives null.
        return c.Name.LocalName is "vatPercentage" or "vatContent" && Szam(c) is { } n
            ? new AdoKulcs(c.Name.LocalName, n, "")
            : c.Name.LocalName == "vatDomesticReverseCharge" && c.Value.Trim() is "true" or "1"
                ? new AdoKulcs(c.Name.LocalName, null, "")
                : c.Name.LocalName is "vatExemption" or "vatOutOfScope" && Gyerek(c, "case")?.Value.Trim() is { Length: > 0 } code
                    ? new AdoKulcs(c.Name.LocalName, null, code)
                    : null;
    }

    private sealed record Utak(string[] Netto, string[] Afa, string[] Brutto, bool Egyszerusitett = false);

    /// <summary>
    /// Record equality compares type, rate and code together, which the HashSet and Distinct checks
    /// rely on.
    /// </summary>
    private sealed record AdoKulcs(string Tipus, decimal? Arany, string Kod);

    // ======================================================
    // Összegzés
    // ======================================================
    private static void Osszegez(XElement cel, Utak utak, IEnumerable<ReszlegesBizonylatOsszegek> ertekek) {
        // Returns without writing when the target has an unparsable amount or when the sum
        // disagrees with its present values.
        if (Hibas(cel, utak)) return;
        try {
            var o = BizonylatOsszesito.OsszesitForrasOsszegeket(ertekek);
            if (Egyezik(Olvas(cel, utak), o))
                Beir(cel, utak, o);
        } catch (OverflowException) { }
    }
}
