/*
 * Builds a NavBejovoSzamla record, with its line items, from NAV invoice-data XML, and rejects
 * data whose invoice number or supplier tax id differs from the expected ones. Feldolgoz pulls the
 * invoice data out of a full query response, and KeszitNezetiMasolat rebuilds a record from stored
 * raw XML. Both end in FeldolgozAdatot, which also serializes the data into NyersXml.
 * OlvasElolegAdatokat and OlvasTetelekKedvezmenyeit parse that stored XML again to read advance
 * flags and line discounts. KivalasztSzamlat picks the one invoice element, and the lookup helpers
 * turn missing elements into empty strings or nulls.
 */
using System.Globalization;
using System.Xml.Linq;

namespace LELTAR.NAV;

/// <summary>NAV-válaszból bejövő beszállítói számlát készítő olvasó.</summary>
public static class NavBejovoSzamlaOlvaso
{
    /// <summary>
    /// Every record that FeldolgozAdatot builds carries this value in OlvasoVerzio.
    /// </summary>
    public const int AktualisOlvasoVerzio = 4;

    public static NavBejovoSzamla Feldolgoz(
        XDocument valasz,
        string szamlaszam,
        string beszallitoAdoszam,
        int? kotegIndex = null)
    {
        ArgumentNullException.ThrowIfNull(valasz);
        // SingleOrDefault searches the whole response tree, so more than one invoiceDataResult
        // element throws as well. A missing one gives the explicit "no invoice data" exception.
        var invoiceData = NavValaszFeldolgozo
            .KibontInvoiceDataDokumentumot(
                valasz.Descendants().SingleOrDefault(e =>
                    e.Name.LocalName == "invoiceDataResult")
                ?? throw new InvalidOperationException("A NAV-válasz nem tartalmaz számlaadatot."),
                szamlaszam,
                32 * 1024 * 1024);
        // The `with` copy stores the whole response, unindented, in NyersValaszXml.
        // FeldolgozAdatot fills NyersXml only with the extracted invoice data.
        return FeldolgozAdatot(
                invoiceData,
                szamlaszam,
                beszallitoAdoszam,
                kotegIndex)
            with { NyersValaszXml = valasz.ToString(SaveOptions.DisableFormatting) };
    }

    /// <summary>
    /// A megőrzött nyers NAV-számlaadatból újraépíti a nézeti számlát,
    /// a nyers XML-mezőket pedig változatlanul átveszi.
    /// </summary>
    public static NavBejovoSzamla KeszitNezetiMasolat(
        NavBejovoSzamla forras,
        int? kotegIndex = null)
    {
        ArgumentNullException.ThrowIfNull(forras);
        // Records with no raw XML come back as the same instance, with no rebuild.
        if (string.IsNullOrWhiteSpace(forras.NyersXml))
            return forras;
        var dokumentum = NavValaszFeldolgozo.OlvasXml(forras.NyersXml);
        // The raw XML goes through NavSzamlaOsszegKiegeszito.Keszit before reading. The `with`
        // then restores the stored NyersXml over the one FeldolgozAdatot serialized, and it
        // carries over NyersValaszXml, which FeldolgozAdatot leaves unset.
        return FeldolgozAdatot(
                NavSzamlaOsszegKiegeszito.Keszit(dokumentum),
                forras.Bizonylatszam,
                forras.BeszallitoAdoszam,
                kotegIndex)
            with { NyersXml = forras.NyersXml, NyersValaszXml = forras.NyersValaszXml };
    }

    public static NavBejovoSzamla FeldolgozAdatot(
        XDocument adat,
        string szamlaszam,
        string beszallitoAdoszam,
        int? kotegIndex = null)
    {
        var root = adat.Root ?? throw new InvalidOperationException("Hiányzó NAV-számlaadat.");
        XNamespace ns = root.Name.Namespace;
        // v1 decides where the invoice number and issue date are read (the head's invoiceData
        // element or the root). It also decides whether amounts sit directly in their parent or in
        // nested *Data elements.
        var v1 = ns == "http://schemas.nav.gov.hu/OSA/1.0/data";
        var invoice = KivalasztSzamlat(root, kotegIndex);
        // The null-forgiving operators only silence the compiler. Elem accepts a null parent, so a
        // missing element flows on as null, and later lookups give "" or null.
        var head = Elem(invoice, "invoiceHead")!;
        var data = Elem(head, v1 ? "invoiceData" : "invoiceDetail")!;
        if (Szoveg(v1 ? data : root, "invoiceNumber") != szamlaszam)
            throw new InvalidOperationException("A NAV másik számla adatait adta vissza.");
        var supplier = Elem(head, "supplierInfo")!;
        var supplierAdoszam = Szoveg(Elem(supplier, "supplierTaxNumber"), "taxpayerId");
        // The caller's id must be the bare 8-character core, e.g. "12345678", not "12345678-2-41".
        // The comparison is ordinal and made after trimming.
        if (supplierAdoszam.Length != 8
            || supplierAdoszam != beszallitoAdoszam)
        {
            throw new InvalidOperationException(
                "A NAV-számla beszállítója eltér a kiválasztott számláétól.");
        }
        var summary = Elem(invoice, "invoiceSummary")!;
        var normal = Elem(summary, "summaryNormal")!;
        var lines = Elem(invoice, "invoiceLines");
        var tetelek = new List<NavBejovoTetel>();

        // Lines match the exact namespace plus "line", unlike Elem, which matches local names
        // only. A missing invoiceLines element gives an empty item list.
        foreach (var line in lines?.Elements(ns + "line") ?? [])
        {
            var codes = NavTermekKodOlvaso.Olvas(line).ToArray();
            // Blank values are dropped, and the de-duplication ignores case and keeps the first
            // spelling: "ab" and "AB" give just "ab".
            var ownCodes = codes
                .Where(e => e.Fajta == "OWN" && !string.IsNullOrWhiteSpace(e.Ertek))
                .Select(e => e.Ertek)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var normalLine = Elem(line, "lineAmountsNormal");
            var simplifiedLine = Elem(line, "lineAmountsSimplified");
            // The normal amounts' rate wins over the simplified one. Each child of lineVatRate
            // becomes "name: value", joined by "; ", e.g. "vatPercentage: 0.27".
            var vat = Elem(normalLine ?? simplifiedLine, "lineVatRate");
            var vatText = vat is null
                ? ""
                : string.Join(
                    "; ",
                    vat.Elements().Select(e => $"{e.Name.LocalName}: {e.Value}"));
            // For 1.0 data, simplified lines replace that text with their lineVatContent value.
            if (v1 && simplifiedLine is not null)
            {
                vatText = $"lineVatContent: {Szoveg(simplifiedLine, "lineVatContent")}";
            }
            // int.Parse throws when lineNumber is missing or not numeric. A unit of "OWN" is
            // replaced by the free-text unitOfMeasureOwn. Simplified lines get null net and VAT
            // amounts, and their gross comes from lineGrossAmountSimplified.
            tetelek.Add(new NavBejovoTetel(
                int.Parse(Szoveg(line, "lineNumber"), CultureInfo.InvariantCulture),
                Szoveg(line, "lineDescription"),
                Szam(line, "quantity"),
                Szoveg(line, "unitOfMeasure") == "OWN"
                    ? Szoveg(line, "unitOfMeasureOwn")
                    : Szoveg(line, "unitOfMeasure"),
                Szam(line, "unitPrice"),
                Szam(v1 ? normalLine : Elem(normalLine, "lineNetAmountData"), "lineNetAmount"),
                Szam(v1 ? normalLine : Elem(normalLine, "lineVatData"), "lineVatAmount"),
                normalLine is not null
                    ? Szam(
                        v1 ? normalLine : Elem(normalLine, "lineGrossAmountData"),
                        "lineGrossAmountNormal")
                    : Szam(simplifiedLine, "lineGrossAmountSimplified"),
                vatText,
                Array.AsReadOnly(codes),
                Array.AsReadOnly(ownCodes))
            {
                // The advance indicator is read inside advanceData when that element exists,
                // otherwise directly on the line. Only "true" or "1" counts as set, and a missing
                // original invoice gives "".
                Jelleg = Szoveg(line, "lineNatureIndicator"),
                Eloleg = Szoveg(Elem(line, "advanceData") ?? line, "advanceIndicator") is "true" or "1",
                ElolegSzamlaszam = Szoveg(
                    Elem(Elem(line, "advanceData"), "advancePaymentData"),
                    "advanceOriginalInvoice"),
                KiegeszitoAdatok = line.Elements(ns + "additionalLineData")
                    .Select(e => new NavKiegeszitoAdat(
                        Szoveg(e, "dataName"),
                        Szoveg(e, "dataDescription"),
                        Szoveg(e, "dataValue")))
                    .ToArray().AsReadOnly()
            });
        }

        // For 1.0 data, a modificationIssueDate in invoiceReference takes precedence over the
        // issue date.
        var issue = Szoveg(v1 ? data : root, "invoiceIssueDate");
        var modification = v1
            ? Szoveg(
                Elem(invoice, "invoiceReference"),
                "modificationIssueDate")
            : "";
        // For 2.0/3.0 data the date is always parsed, so an empty issue date throws
        // FormatException. For 1.0 data the date is null only when both dates are empty. Net and
        // VAT totals come from summaryNormal and are null when that element is absent.
        return new NavBejovoSzamla(
            szamlaszam,
            !v1 || issue.Length > 0 || modification.Length > 0
                ? DateTime.ParseExact(
                    modification.Length == 0 ? issue : modification,
                    "yyyy-MM-dd", CultureInfo.InvariantCulture)
                : null,
            Szoveg(supplier, "supplierName"),
            supplierAdoszam,
            Szoveg(data, "currencyCode"),
            Szoveg(data, "invoiceCategory"),
            Szoveg(Elem(invoice, "invoiceReference"), "originalInvoiceNumber"),
            Szam(normal, "invoiceNetAmount"),
            Szam(normal, "invoiceVatAmount"),
            Szam(v1 ? summary : Elem(summary, "summaryGrossData"), "invoiceGrossAmount"),
            tetelek.AsReadOnly(),
            adat.ToString(SaveOptions.DisableFormatting),
            SajatAdoszam(supplier))
        {
            OlvasoVerzio = AktualisOlvasoVerzio,
            VevoNev = Szoveg(Elem(head, "customerInfo"), "customerName"),
            VevoAdoszam = VevoAdoszam(Elem(head, "customerInfo")),
            FizetesiMod = Szoveg(data, "paymentMethod"),
            TeljesitesDatuma = Datum(data, "invoiceDeliveryDate"),
            FizetesiHatarido = Datum(data, "paymentDate")
        };
    }

    /// <summary>
    /// Returns four flags: any line marked as an advance, every line marked (false when there are
    /// no lines), any marked line carrying advancePaymentData, and any line having an indicator
    /// element at all, whatever its value. Records without raw XML give all false.
    /// </summary>
    public static (
        bool VanElolegSzamla,
        bool MindenSorEloleg,
        bool VanElszamoltEloleg,
        bool VanSoronkentiElolegAdat) OlvasElolegAdatokat(
            NavBejovoSzamla szamla,
            int? kotegIndex = null)
    {
        ArgumentNullException.ThrowIfNull(szamla);
        if (string.IsNullOrWhiteSpace(szamla.NyersXml))
            return default;
        var dokumentum = NavValaszFeldolgozo.OlvasXml(szamla.NyersXml);
        var invoice = KivalasztSzamlat(
            dokumentum.Root
            ?? throw new InvalidOperationException("Hiányzó NAV-számlaadat."),
            kotegIndex);
        var lines = Elem(invoice, "invoiceLines")?.Elements(invoice.Name.Namespace + "line")
            .ToArray() ?? [];
        var flags = lines.Select(line =>
                Elem(Elem(line, "advanceData") ?? line, "advanceIndicator"))
            .ToArray();
        // flags is aligned with lines by index, so the position is enough to pair each line with
        // its flag.
        var paymentLines = lines.Where((_, i) => IgazJelzo(flags[i]));
        var paymentData = paymentLines.Any(line =>
            Elem(Elem(line, "advanceData") ?? line, "advancePaymentData") is not null);
        return (
            flags.Any(IgazJelzo),
            lines.Length > 0 && flags.All(IgazJelzo),
            paymentData,
            flags.Any(f => f is not null));
    }

    public static IReadOnlyDictionary<
            int,
            (decimal? Osszeg, decimal? Szazalek)>
        OlvasTetelekKedvezmenyeit(
            NavBejovoSzamla szamla,
            int? kotegIndex = null)
    {
        // The result is keyed by lineNumber, and Dictionary.Add throws when two discounted lines
        // share a number. Lines without lineDiscountData are left out.
        var result = new Dictionary<int, (decimal?, decimal?)>();
        if (string.IsNullOrWhiteSpace(szamla.NyersXml))
            return result;
        var dokumentum = NavValaszFeldolgozo.OlvasXml(szamla.NyersXml);
        var invoice = KivalasztSzamlat(
            dokumentum.Root
            ?? throw new InvalidOperationException("Hiányzó NAV-számlaadat."),
            kotegIndex);
        foreach (var line in Elem(invoice, "invoiceLines")?.Elements(invoice.Name.Namespace + "line")
                 ?? [])
        {
            var discount = Elem(line, "lineDiscountData");
            if (discount is null)
                continue;
            var index = int.Parse(
                Szoveg(line, "lineNumber"), CultureInfo.InvariantCulture);
            result.Add(index, (
                Szam(discount, "discountValue"),
                Szam(discount, "discountRate")));
        }
        return result;
    }

    /// <summary>
    /// A 1.0 Invoice root yields its invoiceExchange element and rejects any batch index. 2.0/3.0
    /// InvoiceData roots look under invoiceMain. Without an index they take the direct invoice
    /// children; with one they take the invoices of the batchInvoice whose batchIndex text equals
    /// the index, so 2 matches "2" but not "02". Anything other than exactly one invoice throws.
    /// </summary>
    static XElement KivalasztSzamlat(XElement root, int? kotegIndex)
    {
        XNamespace ns = root.Name.Namespace;
        if (ns == "http://schemas.nav.gov.hu/OSA/1.0/data" && root.Name.LocalName == "Invoice")
        {
            if (kotegIndex is not null)
                throw new InvalidOperationException(
                    "Az 1.x számlaadat nem tartalmaz kötegtagot.");
            return root.Element(ns + "invoiceExchange")
                   ?? throw new InvalidOperationException("Hiányzó történeti számlarészletek.");
        }
        if ((ns != "http://schemas.nav.gov.hu/OSA/2.0/data"
             && ns != "http://schemas.nav.gov.hu/OSA/3.0/data")
            || root.Name.LocalName != "InvoiceData")
        {
            throw new InvalidOperationException("Nem támogatott NAV-számlaadat formátum.");
        }
        var main = Elem(root, "invoiceMain")
                   ?? throw new InvalidOperationException("Hiányzó számlarészletek.");
        var invoices = kotegIndex is null
            ? main.Elements(ns + "invoice").ToArray()
            : main.Elements(ns + "batchInvoice")
                .Where(e => Szoveg(e, "batchIndex") ==
                            kotegIndex.Value.ToString(CultureInfo.InvariantCulture))
                .SelectMany(e => e.Elements(ns + "invoice")).ToArray();
        if (invoices.Length != 1)
            throw new InvalidOperationException(
                "A válasz nem egyetlen számlát tartalmaz; válassza ki a konkrét kötegtagot.");
        return invoices[0];
    }

    /// <summary>
    /// A group member number takes precedence over the supplier's own number. Its core must be
    /// exactly eight ASCII digits before it is formatted.
    /// </summary>
    static string SajatAdoszam(XElement supplier)
    {
        var number = Elem(supplier, "groupMemberTaxNumber") ?? Elem(supplier, "supplierTaxNumber");
        var core = Szoveg(number, "taxpayerId");
        if (core.Length != 8 || core.Any(c => c is < '0' or > '9'))
            throw new InvalidOperationException("A NAV-beszállító saját adószáma hiányos.");
        return FormazAdoszamot(number);
    }

    /// <summary>
    /// The lookup checks customerVatData if present, else the customer element itself. It tries a
    /// domestic number first (group member preferred), then the community VAT number, then the
    /// third-state id, and returns "" when none exists.
    /// </summary>
    static string VevoAdoszam(XElement? customer)
    {
        var data = Elem(customer, "customerVatData") ?? customer;
        var tax = Elem(data, "customerTaxNumber");
        if (tax is not null)
            return FormazAdoszamot(Elem(tax, "groupMemberTaxNumber") ?? tax);

        var communityVat = Szoveg(data, "communityVatNumber");
        return communityVat.Length > 0 ? communityVat : Szoveg(data, "thirdStateTaxId");
    }

    /// <summary>
    /// For example, taxpayerId 12345678, vatCode 2 and countyCode 41 give "12345678-2-41". If
    /// vatCode and countyCode are not one and two digits, only "12345678" is returned.
    /// </summary>
    static string FormazAdoszamot(XElement? number)
    {
        var core = Szoveg(number, "taxpayerId");
        if (core.Length == 0)
            return "";
        var vat = Szoveg(number, "vatCode");
        var county = Szoveg(number, "countyCode");
        if (vat.Length != 1 || county.Length != 2 || !(vat + county).All(c => c is >= '0' and <= '9'))
            return core;
        return $"{core}-{vat}-{county}";
    }

    static DateTime? Datum(XElement parent, string name)
    {
        var value = Szoveg(parent, name);
        return value.Length == 0
            ? null
            : DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matching ignores namespaces, and SingleOrDefault throws when two direct children share the
    /// name.
    /// </summary>
    static XElement? Elem(XElement? parent, string name) =>
        parent?.Elements().SingleOrDefault(e => e.Name.LocalName == name);

    static string Szoveg(XElement? parent, string name) =>
        Elem(parent, name)?.Value.Trim() ?? "";

    /// <summary>
    /// Only a leading sign and a decimal point are allowed, so "-1234.50" parses, while "1,234.50"
    /// or "1E3" throws FormatException.
    /// </summary>
    static decimal? Szam(XElement? parent, string name)
    {
        var value = Szoveg(parent, name);
        return value.Length == 0
            ? null
            : decimal.Parse(
                value,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null flag is false, and so is any text other than "true" or "1" after trimming.
    /// </summary>
    internal static bool IgazJelzo(XElement? flag)
    {
        var value = flag?.Value.Trim();
        return value is "true" or "1";
    }
}
