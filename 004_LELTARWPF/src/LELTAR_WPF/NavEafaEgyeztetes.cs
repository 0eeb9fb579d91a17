/*
 * Reconciles NAV eÁFA digest records against the locally stored incoming and outgoing invoice
 * extracts, giving each record a status and a Hungarian reason. Egyeztet parses every source XML
 * through Olvas and builds local records through HelyiSzamlak and Szamla. It joins both sides on
 * the Kulcs tuple of direction, issuer, invoice number and batch index. A source invoice with
 * exactly one local match goes to Osszevet for a field-by-field check. Unmatched source invoices
 * are judged by the stored state's coverage, and unmatched local invoices in the period are
 * reported last.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using LELTAR.NAV;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

internal static class NavEafaEgyeztetes
{
    /// <summary>
    /// Local invoices whose delivery date, or else issue date, falls before this day are reported
    /// as TortenetiSzamla rather than as gaps or candidates.
    /// </summary>
    private static readonly DateOnly SzamlaLefedettsegKezdete = new(2023, 12, 1);

    /// <summary>
    /// Coverage of one stored invoice state: the shared KezdetUtc start, the history cursor, the
    /// refresh limit and the last full check. Egyeztet uses it only for source invoices with no
    /// local match.
    /// </summary>
    internal static NavEafaLefedettseg Lefedettseg(NavBejovoTaroltAllapot allapot)
    {
        return new(NavBejovoTaroltAllapot.KezdetUtc, allapot.TortenetKovetkezoUtc, allapot.FrissitesIgUtc,
            allapot.UtolsoTeljesEllenorzesUtc);
    }

    /// <summary>
    /// Returns source rows first, in the order of szakaszok and then accepted tovabbiSzakaszok,
    /// followed by local invoices that no source invoice claimed. hianyok holds date ranges where a
    /// missing eÁFA record is not reported, and helyiReszlet is consulted only for simplified
    /// invoices.
    /// </summary>
    internal static NavEafaSor[] Egyeztet(string adoszam, DateOnly tol, DateOnly ig,
        IReadOnlyList<NavEafaSzakasz> szakaszok, NavBejovoTaroltAllapot bejovo, NavBejovoTaroltAllapot kimeno,
        IReadOnlyList<(DateOnly Tol, DateOnly Ig)>? hianyok = null, Func<NavEafaBizonylat, NavBejovoSzamla?>? helyiReszlet = null,
        IReadOnlyList<NavEafaSzakasz>? tovabbiSzakaszok = null)
    {
        // Direction is part of the key, so an incoming and an outgoing invoice with the same
        // number never collide. HelyiSzamlak is lazy, so its parsing errors surface here.
        var helyi = HelyiSzamlak(bejovo, NavEafaIrany.Bejovo, adoszam)
            .Concat(HelyiSzamlak(kimeno, NavEafaIrany.Kimeno, adoszam)).ToLookup(Kulcs);
        // Letoltve is forced to a value, so a section passed in without a download time throws
        // InvalidOperationException.
        IEnumerable<ForrasSor> Sorok(IReadOnlyList<NavEafaSzakasz> forrasok) => forrasok.SelectMany(s =>
            s.Kivonatok.Select(xml => new ForrasSor(Olvas(xml, adoszam), s.Azonosito, s.Letoltve!.Value)));
        var forrasSorok = Sorok(szakaszok).ToList();
        // Extra sections add only invoices with a known direction, whose key is absent from the
        // primary sections and whose local counterpart is dated inside the period.
        if (tovabbiSzakaszok?.Count > 0)
        {
            var jovahagyottKulcsok = forrasSorok.Where(x => x.Bizonylat.Forras == NavEafaForras.Szamla).Select(x => Kulcs(x.Bizonylat)).ToHashSet();
            forrasSorok.AddRange(Sorok(tovabbiSzakaszok).Where(x => x.Bizonylat.Forras == NavEafaForras.Szamla
                && x.Bizonylat.Irany != NavEafaIrany.Ismeretlen && !jovahagyottKulcsok.Contains(Kulcs(x.Bizonylat))
                && helyi[Kulcs(x.Bizonylat)].Any(b => (b.Teljesites ?? b.Kiallitas) is { } d && Idoszakban(d, tol, ig))));
        }
        // Counting rows per key here finds duplicates across primary and accepted extra sections
        // alike.
        var szamlaForrasok = forrasSorok.Where(x => x.Bizonylat.Forras == NavEafaForras.Szamla).ToLookup(x => Kulcs(x.Bizonylat));
        var eredmeny = new List<NavEafaSor>();
        foreach (var (forras, a) in forrasSorok.Select(x => (x, x.Bizonylat)))
        {
            // Local records are always invoices, so cash register and import digests are listed
            // without comparison.
            if (a.Forras != NavEafaForras.Szamla)
                eredmeny.Add(Sor(NavEafaAllapot.Forrasadat, "eÁFA-forrásadat", null, forras, a));
            else if (a.Irany == NavEafaIrany.Ismeretlen)
                eredmeny.Add(Sor(NavEafaAllapot.NemErtekelheto,
                    "A cég számlázási szerepe nem egyértelmű.", null, forras, a));
            else
            {
                var k = Kulcs(a);
                var jelolt = helyi[k].ToArray();
                // Two source rows or two local invoices with the same key make the pairing
                // ambiguous, so no comparison is attempted.
                if (szamlaForrasok[k].Count() > 1 || jelolt.Length > 1)
                    eredmeny.Add(Sor(NavEafaAllapot.TobbJelolt, "Ismétlődő forrásrekord vagy több számlatári jelölt.",
                        null, forras, a));
                else if (jelolt.Length == 1)
                {
                    var (allapot, indok) = Osszevet(a, jelolt[0], helyiReszlet);
                    eredmeny.Add(Sor(allapot, indok, jelolt[0], forras, a));
                }
                else
                {
                    // With no local match, a record counts as eÁFA-only only if its direction's
                    // coverage contains its insertion time and a full check ran after both that
                    // time and the download. For example, inserted 10:00, downloaded 11:00 and
                    // checked 12:00 gives CsakEafa. A check at 10:30 gives NemErtekelheto.
                    var lefedettseg = Lefedettseg(a.Irany == NavEafaIrany.Bejovo ? bejovo : kimeno);
                    eredmeny.Add(lefedettseg.Tartalmazza(a.IktatasUtc) &&
                        a.IktatasUtc < lefedettseg.UtolsoTeljesEllenorzesUtc &&
                        lefedettseg.UtolsoTeljesEllenorzesUtc >= forras.Letoltve.UtcDateTime
                        ? Sor(NavEafaAllapot.CsakEafa, "Az eÁFA-minta után ellenőrzött számlatárban nincs találat.",
                            null, forras, a)
                        : Sor(NavEafaAllapot.NemErtekelheto,
                            "Az iktatási időt lefedő, az eÁFA-minta utáni teljes számlatári ellenőrzés szükséges.", null,
                            forras, a));
                }
            }
        }

        // Unknown-direction source invoices can never match the four-part key, so local invoices
        // are matched against them by issuer, number and batch index alone.
        var forrasKulcsok = forrasSorok.Where(x => x.Bizonylat.Forras == NavEafaForras.Szamla
            && x.Bizonylat.Irany == NavEafaIrany.Ismeretlen).Select(x => (x.Bizonylat.Kibocsato, x.Bizonylat.Azonosito, x.Bizonylat.Koteg)).ToHashSet();
        // Covers local invoices whose key has no source invoice, judged by delivery date or else
        // issue date within the inclusive period.
        foreach (var g in helyi)
            if (!szamlaForrasok.Contains(g.Key))
                foreach (var a in g)
                {
                    var datum = a.Teljesites ?? a.Kiallitas;
                    if (!Idoszakban(datum, tol, ig)) continue;
                    // A date inside any hianyok range produces no row at all. Otherwise, an
                    // unavailable extract or a match with an unknown-direction source gives
                    // NemErtekelheto, and every other invoice gives SzamlatariJelolt.
                    if (datum < SzamlaLefedettsegKezdete)
                        eredmeny.Add(new(NavEafaAllapot.TortenetiSzamla,
                            "A 2023. december előtti időszakra nincs eÁFA-számlaadat.", null, a));
                    else if (hianyok?.Any(h => Idoszakban(datum, h.Tol, h.Ig)) != true)
                        eredmeny.Add(forrasKulcsok.Contains((a.Kibocsato, a.Azonosito, a.Koteg)) || !a.Elerheto
                            ? new(NavEafaAllapot.NemErtekelheto, "A számla szerepe vagy elérhetősége bizonytalan.", null, a)
                            : new(NavEafaAllapot.SzamlatariJelolt,
                                "Csak a számlatárban talált jelölt. Az eÁFA-időszakhoz tartozás külön ellenőrzendő.", null,
                                a));
                }

        return eredmeny.ToArray();
    }

    /// <summary>
    /// The root and every child must be in the NavEafaKliens.Api namespace, and no child name may
    /// repeat; otherwise InvalidDataException is thrown. The root name selects a cash register,
    /// import declaration or invoice digest.
    /// </summary>
    internal static NavEafaBizonylat Olvas(string xml, string adoszam)
    {
        var x = NavValaszFeldolgozo.OlvasXml(xml).Root
                ?? throw new InvalidDataException("Üres eÁFA bizonylat.");
        var ns = NavEafaKliens.Api;
        if (x.Name.Namespace != ns || x.Elements().Any(y => y.Name.Namespace != ns) ||
            x.Elements().GroupBy(y => y.Name).Any(g => g.Count() > 1))
            throw new InvalidDataException("Hibás eÁFA bizonylatnévtér vagy mező.");
        // J yields an empty string for an absent element. E rejects absent or empty ones, and O
        // wraps a required amount in HUF.
        string J(string n)
        {
            return (string?)x.Element(ns + n) ?? "";
        }

        string E(string n)
        {
            var v = J(n);
            if (string.IsNullOrEmpty(v)) throw new InvalidDataException("Hiányzó eÁFA-mező: " + n);
            return v;
        }

        NavEafaOsszeg O(string nev, string mezo)
        {
            return new(nev, Ertek(E(mezo)), "HUF");
        }

        // Cash register digests always get unknown direction, no issuer, batch index or insertion
        // time. The AP number serves as identifier and the tax point date as the second date.
        if (x.Name == ns + "cashRegisterDigest")
            return new(NavEafaForras.Penztargep, NavEafaIrany.Ismeretlen, E("apNumber"), "", null,
                E("registerType"), "", null, null,
                Nap(E("taxpointDate")), null, "",
                [O("Nyugta nettó", "baseReceiptNetAmount"), O("Nyugta áfa", "baseReceiptVatAmount"),
                    O("Sztornó nettó", "stornoReceiptNetAmount"), O("Sztornó áfa", "stornoReceiptVatAmount"),
                    O("Visszáru nettó", "returnReceiptNetAmount"), O("Visszáru áfa", "returnReceiptVatAmount")],
                true, xml);
        if (x.Name == ns + "declarationDigest")
            return new(NavEafaForras.Importvam, NavEafaIrany.Ismeretlen, E("resolutionId"),
                E("importerTaxNumber"), null, E("declarationOperation"), "", null,
                Nap(E("deliveryDate")), Nap(E("taxpointDate")), null, "",
                [O("Nettó", "totalNetAmount"), O("Áfa", "totalVatAmount")], true, xml);
        if (x.Name != ns + "invoiceDigest")
            throw new InvalidDataException("Ismeretlen eÁFA-forrástípus.");
        // The company's tax number as supplier or supplier group member means Kimeno; as customer
        // or customer group member it means Bejovo. Both sides or neither give Ismeretlen. insDate
        // is read as UTC.
        var kibocsato = E("supplierTaxNumber");
        var cegKibocsato = adoszam == kibocsato || adoszam == J("supplierGroupMemberTaxNumber");
        var cegVevo = adoszam == J("customerTaxNumber") || adoszam == J("customerGroupMemberTaxNumber");
        return Szamla(cegKibocsato == cegVevo
                ? NavEafaIrany.Ismeretlen
                : cegKibocsato ? NavEafaIrany.Kimeno : NavEafaIrany.Bejovo,
            E("invoiceNumber"), kibocsato, E("invoiceOperation"), J, Nap(E("invoiceIssueDate"))!.Value,
            XmlConvert.ToDateTime(E("insDate"), XmlDateTimeSerializationMode.Utc), true, xml);
    }

    /// <summary>
    /// Lazily turns each stored extract into a local invoice of the given direction. An extract
    /// whose SzamlaKulcs is in NemElerhetoSzamlak is marked unavailable.
    /// </summary>
    private static IEnumerable<NavEafaBizonylat> HelyiSzamlak(NavBejovoTaroltAllapot allapot, NavEafaIrany irany, string adoszam)
    {
        var nemElerheto = (allapot.NemElerhetoSzamlak ?? []).ToHashSet(StringComparer.Ordinal);
        foreach (var xml in allapot.Kivonatok)
        {
            var x = NavValaszFeldolgozo.OlvasXml(xml).Root!;
            // Matches by local name in any namespace; SingleOrDefault throws if a name repeats.
            string J(string n) => (string?)x.Elements().SingleOrDefault(e => e.Name.LocalName == n) ?? "";
            var s = NavBejovoTarolo.Kivonat(xml);
            // The issuer is supplierTaxNumber when present. Otherwise outgoing invoices use the
            // company's tax number and incoming ones the stored partner tax number.
            yield return Szamla(irany, s.Bizonylatszam, J("supplierTaxNumber") is { Length: > 0 } szamlaKibocsato ? szamlaKibocsato
                    : irany == NavEafaIrany.Kimeno ? adoszam : s.PartnerAdoszam, s.Muvelet, J,
                DateOnly.FromDateTime(s.KiallitasDatuma), NavBejovoTarolo.IktatasUtc(s),
                !nemElerheto.Contains(NavBejovoTarolo.SzamlaKulcs(s)), xml);
        }
    }

    /// <summary>
    /// Source and local invoices share this layout. Osszevet relies on the amount order: net and
    /// VAT in invoice currency, then net and VAT in HUF.
    /// </summary>
    private static NavEafaBizonylat Szamla(NavEafaIrany irany, string azon, string kibocsato, string muvelet,
        Func<string, string> v, DateOnly? kiallitas, DateTime iktatas, bool elerheto, string xml)
    {
        return new(NavEafaForras.Szamla, irany, azon, kibocsato, Szam(v("batchIndex")), muvelet,
                v("originalInvoiceNumber"), Szam(v("modificationIndex")), kiallitas,
                Nap(v("invoiceDeliveryDate")), iktatas, v("transactionId"),
                [
                    new("Nettó", Ertek(v("invoiceNetAmount")), v("currency")),
                    new("Áfa", Ertek(v("invoiceVatAmount")), v("currency")),
                    new("Nettó (HUF)", Ertek(v("invoiceNetAmountHUF")), "HUF"),
                    new("Áfa (HUF)", Ertek(v("invoiceVatAmountHUF")), "HUF")
                ], elerheto, xml)
            { Kategoria = v("invoiceCategory") };
    }

    private static NavEafaSor Sor(NavEafaAllapot allapot, string szoveg, NavEafaBizonylat? b, ForrasSor forras,
        NavEafaBizonylat a)
    {
        return new(allapot, szoveg, a, b, forras.Azonosito, forras.Letoltve);
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure decides. So an amount difference is
    /// reported as Elter even when another amount is missing.
    /// </summary>
    private static (NavEafaAllapot, string) Osszevet(NavEafaBizonylat a, NavEafaBizonylat b,
        Func<NavEafaBizonylat, NavBejovoSzamla?>? helyiReszlet)
    {
        if (!b.Elerheto)
            return (NavEafaAllapot.NemErtekelheto, "A helyi számlatárban a kivonat elérhetősége nem igazolt.");
        // Differing original numbers or modification indexes count only when both sides carry one.
        if (a.Muvelet != b.Muvelet ||
            a.EredetiSzam.Length > 0 && b.EredetiSzam.Length > 0 && a.EredetiSzam != b.EredetiSzam ||
            a.Modositas is { } m1 && b.Modositas is { } m2 && m1 != m2)
            return (NavEafaAllapot.NemErtekelheto, "Ellentmondó számlalánc vagy módosítási hivatkozás.");

        if (a.Osszegek[0].Penznem.Length == 0 || b.Osszegek[0].Penznem.Length == 0)
            return (NavEafaAllapot.NemErtekelheto, "Hiányzó számlapénznem.");
        if (a.Osszegek[0].Penznem != b.Osszegek[0].Penznem)
            return (NavEafaAllapot.Elter, "Eltérő számlapénznem.");
        // If either side is simplified, per-amount comparison is skipped and the saved detail's
        // gross amount is checked instead.
        var egyszerusitett = a.Kategoria == "SIMPLIFIED" || b.Kategoria == "SIMPLIFIED";
        var osszegek = a.Osszegek.Zip(b.Osszegek).ToArray();
        // Only pairs with both values present are compared, and the first difference names the
        // row. For example, Áfa 2700 against 2750 gives "Eltérő összeg (Áfa)."
        if (!egyszerusitett && osszegek.FirstOrDefault(p => p.Item1.Ertek is { } e1 && p.Item2.Ertek is { } e2 && e1 != e2)
                .Item1 is { } elter)
            return (NavEafaAllapot.Elter, "Eltérő összeg (" + elter.Nev + ").");
        // Issue dates must match even when null, while delivery dates are compared only when both
        // exist.
        if (a.Kiallitas != b.Kiallitas || (a.Teljesites is { } h1 && b.Teljesites is { } h2 && h1 != h2))
            return (NavEafaAllapot.Elter, "Eltérő bizonylati dátum.");
        // Invoice-currency net and VAT must exist on both sides, while each HUF amount must be
        // present on both or on neither.
        if (!egyszerusitett && (osszegek.Take(2).Any(p => p.Item1.Ertek is null || p.Item2.Ertek is null) ||
                                osszegek.Skip(2).Any(p => p.Item1.Ertek is null != (p.Item2.Ertek is null))))
            return (NavEafaAllapot.NemErtekelheto, "Hiányzó nettó- vagy áfaösszeg.");
        // A modification or cancellation needs the original number and the modification index on
        // both sides.
        if (a.Muvelet is ("MODIFY" or "STORNO") &&
            (a.EredetiSzam is not { Length: > 0 } || b.EredetiSzam is not { Length: > 0 } ||
             a.Modositas is null || b.Modositas is null))
            return (NavEafaAllapot.NemErtekelheto, "A módosítási hivatkozás hiányos.");
        // Both categories must equal SIMPLIFIED here, because either one being so led into this
        // branch.
        if (egyszerusitett)
        {
            if (a.Kategoria != b.Kategoria)
                return (NavEafaAllapot.NemErtekelheto, "A számlakategória nem egyértelmű.");
            if (a.Osszegek[0].Ertek is not { } netto || a.Osszegek[1].Ertek is not { } afa)
                return (NavEafaAllapot.NemErtekelheto, "Az eÁFA nettó- vagy áfaösszege hiányzik.");
            var reszlet = helyiReszlet?.Invoke(b);
            if (reszlet?.Kategoria != "SIMPLIFIED" || reszlet.BruttoOsszeg is not { } brutto)
                return (NavEafaAllapot.NemErtekelheto, "A mentett számlarészlet bruttó összege nem érhető el.");
            if (reszlet.Penznem != a.Osszegek[0].Penznem)
                return (NavEafaAllapot.Elter, "Eltérő számlapénznem.");
            try
            {
                // The gross is derived from the eÁFA net and VAT and must equal the saved detail's
                // gross. An overflow while deriving it gives NemErtekelheto.
                if (BizonylatOsszesito.KiegeszitForrasOsszegeket(netto, afa, null).Brutto != brutto)
                    return (NavEafaAllapot.Elter, "Eltérő bruttó összeg.");
            }
            catch (OverflowException)
            {
                return (NavEafaAllapot.NemErtekelheto, "Az eÁFA bruttó összege nem képezhető.");
            }
        }

        return (NavEafaAllapot.Egyezik, "Az összevethető bizonylati értékek egyeznek.");
    }

    private sealed record ForrasSor(NavEafaBizonylat Bizonylat, string Azonosito, DateTimeOffset Letoltve);

    /// <summary>
    /// A null batch index matches only another null.
    /// </summary>
    private static (NavEafaIrany, string, string, int?) Kulcs(NavEafaBizonylat b)
    {
        return (b.Irany, b.Kibocsato, b.Azonosito, b.Koteg);
    }

    /// <summary>
    /// Inclusive at both ends, so a date equal to ig counts, and a null date never does.
    /// </summary>
    private static bool Idoszakban(DateOnly? datum, DateOnly tol, DateOnly ig)
    {
        return datum is { } d && d >= tol && d <= ig;
    }

    /// <summary>
    /// An empty value means no date, and any shape other than yyyy-MM-dd throws FormatException.
    /// </summary>
    private static DateOnly? Nap(string ertek)
    {
        return string.IsNullOrEmpty(ertek)
            ? null
            : DateOnly.ParseExact(ertek, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Empty means no index; non-integers or values beyond the int range throw.
    /// </summary>
    private static int? Szam(string ertek)
    {
        return string.IsNullOrEmpty(ertek) ? null : XmlConvert.ToInt32(ertek);
    }

    /// <summary>
    /// Empty means no amount; XmlConvert expects invariant XML decimals with a dot separator.
    /// </summary>
    private static decimal? Ertek(string ertek)
    {
        return string.IsNullOrEmpty(ertek) ? null : XmlConvert.ToDecimal(ertek);
    }
}
