/*
 * Turns stored NAV eÁFA and Online Számla data into flat, labelled display rows of source, field
 * and value. Forrasok parses each stored document's raw XML and walks it with Mezok, which
 * recurses through every element and attribute. AdokodKiegeszites does the same for a tax-code
 * response, covering only its warnings and deduction options. Mezonev turns XML local names into
 * Hungarian labels, and Ertek formats amounts and enum values. Every method is a lazy iterator, so
 * the XML is parsed again each time the result is enumerated.
 */
using System.Globalization;
using System.Xml.Linq;
using LELTAR.NAV;

namespace LELTAR_WPF;

internal sealed record NavEafaForrasadatSor(string Forras, string Mezo, string Ertek);

internal static class NavEafaForrasadatNezet
{
    internal static IEnumerable<NavEafaForrasadatSor> Forrasok(NavEafaSor sor)
    {
        // A null row yields nothing. The eÁFA rows always come before the Online Számla rows.
        if (sor?.Eafa is { } eafa)
        {
            if (!string.IsNullOrEmpty(sor.LekerdezesAzonosito))
                yield return new("eÁFA", "Lekérdezés azonosítója", sor.LekerdezesAzonosito);

            if (sor.Letoltve is { } letoltve)
                yield return new("eÁFA", "Letöltés ideje", letoltve.ToLocalTime().ToString("yyyy:MM:dd HH:mm"));

            foreach (var maszk in Kivonat("eÁFA", eafa))
                yield return maszk;
        }

        if (sor?.Szamla is { } szamla)
        {
            foreach (var maszk in Kivonat("Online Számla", szamla))
                yield return maszk;
        }
    }

    /// <summary>
    /// A null response yields an empty sequence rather than an exception.
    /// </summary>
    internal static IEnumerable<NavEafaForrasadatSor> AdokodKiegeszites(XElement? xml)
    {
        if (xml is null)
            yield break;

        XNamespace api = NavEafaKliens.Api;
        XNamespace adat = "http://schemas.nav.gov.hu/EAR/2.0/data";

        // The index starts at 1, so the first warning is labelled "NAV-figyelmeztetés 1". Warnings
        // get an empty currency, so only the fixed forint amount fields get a unit.
        foreach (var (elem, index) in xml.Elements(api + "vatRelevantWarning").Select((x, i) => (x, i + 1)))
        {
            foreach (var maszk in Mezok($"NAV-figyelmeztetés {index}", elem, "", ""))
                yield return maszk;
        }

        foreach (var tetel in xml.Elements(api + "taxCodeInformation"))
        {
            // Lines without a lineNumber are still listed, with "—" in the label.
            var tetelszam = (string?)tetel.Element(api + "lineNumber") ?? "—";
            foreach (var pozicio in tetel.Elements(api + "taxPosition"))
            {
                // The position's children are looked up in the data namespace, unlike the
                // api-namespace elements above them. A position with no deductionOptions adds no
                // rows.
                var opciok = pozicio.Element(adat + "deductionOptions");
                if (opciok is null)
                    continue;
                var pozicioNeve = PozicioNeve((string?)pozicio.Element(adat + "positionType") ?? "—");
                // Each label is prefixed with the line and the position, for example "3. tétel ·
                // Levonható · Levonási lehetőségek · …". The currency is "Ft", so invoiceNetAmount
                // and invoiceVatAmount also print in forints here.
                foreach (var maszk in Mezok("eÁFA levonás", opciok,
                             $"{tetelszam}. tétel · {pozicioNeve} · ", "Ft"))
                    yield return maszk;
            }
        }
    }

    private static IEnumerable<NavEafaForrasadatSor> Kivonat(string forras, NavEafaBizonylat bizonylat)
    {
        // The root is assumed to exist. The currency is taken from the first direct child whose
        // local name is currency, whatever its namespace, and it is applied to every field below.
        XElement kivonat = NavValaszFeldolgozo.OlvasXml(bizonylat.NyersXml).Root!;
        var penznem = kivonat.Elements().FirstOrDefault(x => x.Name.LocalName == "currency")?.Value ?? "";
        foreach (var elem in kivonat.Elements())
            foreach (var maszk in Mezok(forras, elem, "", penznem))
                yield return maszk;
    }

    private static IEnumerable<NavEafaForrasadatSor> Mezok(
        string forras, XElement elem, string utvonal, string penznem)
    {
        var nev = elem.Name.LocalName;
        // The path prefix builds labels such as "supplierInfo · Kibocsátó neve", where unmapped
        // names stay as they are.
        var cimke = utvonal + Mezonev(nev);

        // Each attribute becomes its own row, labelled "element · attribute". Namespace
        // declarations are skipped so that xmlns rows do not appear.
        foreach (var attribútum in elem.Attributes().Where(a => !a.IsNamespaceDeclaration))
            yield return new(forras, $"{cimke} · {Mezonev(attribútum.Name.LocalName)}", attribútum.Value);

        // A leaf element gives exactly one row, and only leaves go through Ertek for formatting.
        if (!elem.HasElements)
        {
            yield return new(forras, cimke, Ertek(nev, elem.Value, penznem));
            yield break;
        }

        // Only the direct non-blank text of a mixed-content element is emitted. It is shown raw,
        // and then the children are recursed with the label as a prefix.
        foreach (var szöveg in elem.Nodes().OfType<XText>().Where(x => !string.IsNullOrWhiteSpace(x.Value)))
            yield return new(forras, cimke, szöveg.Value);

        foreach (var gyerek in elem.Elements())
            foreach (var maszk in Mezok(forras, gyerek, cimke + " · ", penznem))
                yield return maszk;
    }

    private static string Ertek(string nev, string ertek, string penznem)
    {
        // The invoice amounts use the document's currency, while the HUF and receipt or total
        // amounts are always shown in forints. Any other name gets null and is never treated as a
        // number.
        var penznemNev = nev switch { "invoiceNetAmount" or "invoiceVatAmount" => penznem, "invoiceNetAmountHUF" or "invoiceVatAmountHUF" or "baseReceiptNetAmount" or "baseReceiptVatAmount" or "stornoReceiptNetAmount" or "stornoReceiptVatAmount" or "returnReceiptNetAmount" or "returnReceiptVatAmount" or "totalNetAmount" or "totalVatAmount" => "Ft", _ => null };
        if (penznemNev is not null && decimal.TryParse(
                ertek,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                    | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var osszeg))
            return $"{LELTAR.Szamlazas.PenzugyiSzabalyok.FormazMegjelenitesre(osszeg)} {(penznemNev == "HUF" ? "Ft" : penznemNev)}".TrimEnd();

        return nev switch
        {
            "invoiceOperation" => ertek switch { "CREATE" => "Eredeti", "MODIFY" => "Módosítás",
                "STORNO" => "Érvénytelenítés", _ => ertek },
            "invoiceCategory" => ertek switch { "NORMAL" => "Normál", "SIMPLIFIED" => "Egyszerűsített",
                "AGGREGATE" => "Gyűjtő", _ => ertek },
            _ => ertek
        };
    }

    /// <summary>
    /// Unknown position types are returned unchanged.
    /// </summary>
    internal static string PozicioNeve(string ertek) => ertek switch
    {
        "PAYABLE" => "Fizetendő",
        "DEDUCTIBLE" => "Levonható",
        "OTHER" => "Egyéb",
        _ => ertek
    };

    /// <summary>
    /// Names that are not listed fall through unchanged, so new XML fields still appear under their
    /// raw local name. Some labels are shared, such as deliveryDate and invoiceDeliveryDate.
    /// </summary>
    private static string Mezonev(string nev) => nev switch
    {
        "invoiceNumber" => "Számlaszám",
        "originalInvoiceNumber" => "Eredeti számlaszám",
        "invoiceOperation" => "Számlaművelet",
        "invoiceCategory" => "Számla kategóriája",
        "invoiceIssueDate" => "Kiállítás dátuma",
        "invoiceDeliveryDate" => "Teljesítés dátuma",
        "supplierTaxNumber" => "Kibocsátó adószáma",
        "supplierGroupMemberTaxNumber" => "Kibocsátó csoporttagi adószáma",
        "supplierName" => "Kibocsátó neve",
        "customerTaxNumber" => "Vevő adószáma",
        "customerGroupMemberTaxNumber" => "Vevő csoporttagi adószáma",
        "customerName" => "Vevő neve",
        "invoiceNetAmount" => "Nettó összeg",
        "invoiceVatAmount" => "Áfaösszeg",
        "invoiceNetAmountHUF" => "Nettó összeg forintban",
        "invoiceVatAmountHUF" => "Áfaösszeg forintban",
        "currency" => "Pénznem",
        "transactionId" => "Tranzakcióazonosító",
        "index" => "Tranzakción belüli sorszám",
        "batchIndex" => "Kötegen belüli sorszám",
        "modificationIndex" => "Módosítás sorszáma",
        "insDate" => "Iktatás időpontja",
        "paymentMethod" => "Fizetési mód",
        "paymentDate" => "Fizetési határidő",
        "invoiceAppearance" => "Számla megjelenési formája",
        "source" => "Adatszolgáltatás forrása",
        "completenessIndicator" => "Teljességjelző",
        "apNumber" => "Pénztárgép AP-száma",
        "registerType" => "Pénztárgép típusa",
        "taxpointDate" => "Adózási nap",
        "baseReceiptNetAmount" => "Nyugták nettó összege",
        "baseReceiptVatAmount" => "Nyugták áfaösszege",
        "stornoReceiptNetAmount" => "Sztornók nettó összege",
        "stornoReceiptVatAmount" => "Sztornók áfaösszege",
        "returnReceiptNetAmount" => "Visszáru nettó összege",
        "returnReceiptVatAmount" => "Visszáru áfaösszege",
        "cdpsId" => "CDPS-azonosító",
        "resolutionId" => "Vámhatározat azonosítója",
        "declarationOperation" => "Vámhatározat művelete",
        "deliveryDate" => "Teljesítés dátuma",
        "importerTaxNumber" => "Importőr adószáma",
        "indirectRepresentativeTaxNumber" => "Közvetett vámjogi képviselő adószáma",
        "totalNetAmount" => "Nettó összeg",
        "totalVatAmount" => "Áfaösszeg",
        "vatRelevantWarning" => "Áfát érintő figyelmeztetés",
        "validationResultCode" => "Ellenőrzés eredménykódja",
        "validationErrorCode" => "Ellenőrzés hibakódja",
        "message" => "Üzenet",
        "deductionOptions" => "Levonási lehetőségek",
        _ => nev
    };
}
