/*
 * Turns NAV Online Számla v3 response XML into the program's result types. Every lookup matches by
 * local name, so namespace prefixes do not matter. Missing elements read as empty strings or null
 * numbers, except where a required result element, a date or the invoice number is checked. Raw
 * text is parsed by OlvasXml and then walked with Gyerek (direct child) and Leszarmazott (any
 * depth). The invoice-data path also decodes, and may unzip, an embedded base64 document that is
 * parsed the same way.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace LELTAR.NAV;

/// <summary>
/// A NAV Online Számla v3 válaszainak olvasása. A válasz akkor sikeres, ha a gyökér common:result/funcCode
/// értéke OK vagy WARN; ERROR esetén (GeneralErrorResponse) a hívó a saját hibáját dobja.
/// </summary>
public static class NavValaszFeldolgozo
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Egy technikai vagy üzleti validációs üzenet.</summary>
    internal sealed record ValidaciosUzenet(
        bool Technikai, string Eredmenykod, string Hibakod, string Uzenet, IReadOnlyList<string> PointerMezok);

    /// <summary>DTD nélküli, biztonságos XML-olvasás; hibás XML esetén XmlException.</summary>
    public static XDocument OlvasXml(string? szoveg)
    {
        // Null or whitespace input raises the same exception type as malformed XML, so callers
        // handle one kind of error.
        if (string.IsNullOrWhiteSpace(szoveg)) throw new XmlException("Üres NAV-válasz.");
        // Prohibit makes any DOCTYPE raise XmlException, and a null resolver cannot fetch external
        // resources.
        using var olvaso = XmlReader.Create(new StringReader(szoveg),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(olvaso);
    }

    /// <summary>
    /// Only the root's direct result child and its funcCode child are read. A null document or
    /// root, or any other code such as ERROR, gives false.
    /// </summary>
    internal static bool Sikeres(XDocument valasz)
        => Gyerek(Gyerek(valasz?.Root, "result"), "funcCode")?.Value.Trim() is "OK" or "WARN";

    /// <summary>
    /// Takes the first match anywhere in document order, trimmed. An absent element gives "", the
    /// same as an empty one.
    /// </summary>
    internal static string ValueByLocalName(XDocument dokumentum, string nev)
        => dokumentum.Descendants().FirstOrDefault(e => e.Name.LocalName == nev)?.Value.Trim() ?? "";

    internal static string ChildValue(XElement? elem, string nev) => Gyerek(elem, nev)?.Value.Trim() ?? "";

    internal static IEnumerable<XElement> FeldolgozasiEredmenyek(XDocument valasz)
        => valasz.Descendants().Where(e => e.Name.LocalName == "processingResult");

    internal static IEnumerable<ValidaciosUzenet> ValidaciosUzenetek(XElement? gyoker)
    {
        // DescendantsAndSelf lets the passed element itself be a message element.
        if (gyoker is null) yield break;
        foreach (XElement uzenet in gyoker.DescendantsAndSelf()
                     .Where(e => e.Name.LocalName is "technicalValidationMessages" or "businessValidationMessages"))
        {
            // Each pointer's child elements become "name=value" strings. For example, children a
            // and b holding 1 and 2 give "a=1" and "b=2".
            yield return new ValidaciosUzenet(
                uzenet.Name.LocalName == "technicalValidationMessages",
                ChildValue(uzenet, "validationResultCode"),
                ChildValue(uzenet, "validationErrorCode"),
                ChildValue(uzenet, "message"),
                uzenet.Elements().Where(e => e.Name.LocalName == "pointer")
                    .SelectMany(p => p.Elements())
                    .Select(p => p.Name.LocalName + "=" + p.Value.Trim())
                    .ToArray());
        }
    }

    public static NavTranzakcioVizsgalatEredmeny FeldolgozTranzakcioVizsgalatValaszt(
        string transactionId, NavKornyezet kornyezet, XDocument valasz, string valaszXml,
        Func<string, string> statuszNormalizalo, Func<XElement?, IReadOnlyList<string>> validaciosUzenetek)
    {
        ArgumentNullException.ThrowIfNull(valasz);
        // A missing or non-numeric index becomes 0. NumberStyles.None also rejects a sign, so "-1"
        // gives 0 as well.
        var eredmenyek = FeldolgozasiEredmenyek(valasz)
            .Select(e => new NavTranzakcioFeldolgozasiEredmeny(
                int.TryParse(ChildValue(e, "index"), NumberStyles.None, Invariant, out int index) ? index : 0,
                statuszNormalizalo(ChildValue(e, "invoiceStatus")),
                validaciosUzenetek(e)))
            .ToList();
        return new NavTranzakcioVizsgalatEredmeny(transactionId, kornyezet, eredmenyek.AsReadOnly(), valaszXml);
    }

    internal static int? ElerhetoTranzakcioOldal(XDocument valasz)
    {
        // Returns null when the list result or its availablePage is missing or is not a plain
        // unsigned integer.
        string ertek = ChildValue(Leszarmazott(valasz, "transactionListResult"), "availablePage");
        return int.TryParse(ertek, NumberStyles.None, Invariant, out int oldal) ? oldal : null;
    }

    internal static IEnumerable<(string TransactionId, DateTime InsDate)> Tranzakciok(XDocument valasz)
    {
        XElement? lista = Leszarmazott(valasz, "transactionListResult");
        if (lista is null) yield break;
        foreach (XElement tranzakcio in lista.Elements().Where(e => e.Name.LocalName == "transaction"))
        {
            string id = ChildValue(tranzakcio, "transactionId");
            if (id.Length == 0) continue;
            // A bad or missing insDate leaves default(DateTime) and does not throw. A parsed value
            // is taken as UTC and returned with Kind Utc.
            DateTime.TryParse(ChildValue(tranzakcio, "insDate"), Invariant,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime ins);
            yield return (id, ins);
        }
    }

    /// <summary>queryInvoiceDigest: lapozási adat és kivonatok. <paramref name="szallitoPartner"/> esetén a
    /// partner a szállító (bejövő, illetve a saját kibocsátás azonosítása), különben a vevő.</summary>
    public static NavSzamlaKivonatOldal FeldolgozQueryInvoiceDigestValaszt(XDocument valasz, bool szallitoPartner = false)
    {
        XElement eredmeny = Leszarmazott(valasz, "invoiceDigestResult")
            ?? throw new InvalidOperationException("A NAV-válasz nem tartalmaz invoiceDigestResult elemet.");
        // TryParse leaves 0 when the value is missing or not a plain unsigned integer.
        int.TryParse(ChildValue(eredmeny, "currentPage"), NumberStyles.None, Invariant, out int aktualis);
        int.TryParse(ChildValue(eredmeny, "availablePage"), NumberStyles.None, Invariant, out int elerheto);
        var szamlak = eredmeny.Elements().Where(e => e.Name.LocalName == "invoiceDigest")
            .Select(e => Kivonat(e, szallitoPartner)).ToList();
        return new NavSzamlaKivonatOldal(aktualis, elerheto, szamlak.AsReadOnly());
    }

    private static NavSzamlaKivonat Kivonat(XElement digest, bool szallitoPartner)
    {
        // Gross is net plus VAT, for example 1000 + 270 = 1270. If either amount is null, the
        // lifted sum is null.
        decimal? netto = Szam(digest, "invoiceNetAmount");
        decimal? afa = Szam(digest, "invoiceVatAmount");
        // The partner flag picks the supplier or the customer fields. The digest's unformatted XML
        // is kept as the raw data. A missing batchIndex stays null, while a missing index becomes
        // 0.
        return new NavSzamlaKivonat(
            ChildValue(digest, "invoiceNumber"),
            ChildValue(digest, "invoiceOperation"),
            Datum(ChildValue(digest, "invoiceIssueDate")),
            netto, afa, netto + afa,
            ChildValue(digest, szallitoPartner ? "supplierName" : "customerName"),
            ChildValue(digest, szallitoPartner ? "supplierTaxNumber" : "customerTaxNumber"),
            ChildValue(digest, "transactionId"),
            int.TryParse(ChildValue(digest, "index"), NumberStyles.None, Invariant, out int index) ? index : 0,
            digest.ToString(SaveOptions.DisableFormatting),
            ChildValue(digest, "invoiceCategory"),
            int.TryParse(ChildValue(digest, "batchIndex"), NumberStyles.None, Invariant, out int koteg) ? koteg : null,
            ChildValue(digest, "currency"));
    }

    /// <summary>queryInvoiceData: a (kimenő) számla kivonata az auditData tranzakciójával.</summary>
    internal static NavSzamlaKivonat FeldolgozQueryInvoiceDataValaszt(
        XDocument valasz, string valaszXml, string bizonylatszam, string? vartTechnicalUser)
    {
        XElement eredmeny = Leszarmazott(valasz, "invoiceDataResult")
            ?? throw new InvalidOperationException("A NAV nem ismer ilyen számlát: " + bizonylatszam);
        XElement? audit = Gyerek(eredmeny, "auditData");
        string technikaiUser = ChildValue(audit, "insCusUser");
        // The check runs only when an expected user is given. Both sides are trimmed and compared
        // case-sensitively, so an absent insCusUser fails.
        if (!string.IsNullOrWhiteSpace(vartTechnicalUser)
            && !string.Equals(technikaiUser, vartTechnicalUser.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException(
                "A NAV-ban talált számlát más technikai felhasználó küldte be (" + technikaiUser + ").");
        // 32 MiB (33,554,432 bytes) caps both the base64 size estimate and the unzipped output.
        XDocument adat = KibontInvoiceDataDokumentumot(eredmeny, bizonylatszam, 32 * 1024 * 1024);
        XElement gyoker = adat.Root ?? throw new InvalidOperationException("Hiányzó NAV-számlaadat.");
        string szam = ChildValue(gyoker, "invoiceNumber");
        // The embedded root's invoiceNumber must equal the trimmed requested number exactly;
        // otherwise the method throws.
        if (!string.Equals(szam, bizonylatszam.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("A NAV másik számla adatait adta vissza.");
        XElement? szamla = gyoker.Descendants().FirstOrDefault(e => e.Name.LocalName == "invoice");
        XElement? fej = Gyerek(szamla, "invoiceHead");
        XElement? reszletek = Gyerek(fej, "invoiceDetail");
        XElement? vevo = Gyerek(fej, "customerInfo");
        decimal? netto = Szam(Leszarmazott(szamla, "summaryNormal"), "invoiceNetAmount");
        decimal? afa = Szam(Leszarmazott(szamla, "summaryNormal"), "invoiceVatAmount");
        // Gross prefers summaryGrossData and falls back to net plus VAT, which is null if either
        // part is missing.
        decimal? brutto = Szam(Leszarmazott(szamla, "summaryGrossData"), "invoiceGrossAmount") ?? netto + afa;
        return new NavSzamlaKivonat(
            szam,
            Gyerek(szamla, "invoiceReference") is null ? "CREATE" : "MODIFY",
            Datum(ChildValue(gyoker, "invoiceIssueDate")),
            netto, afa, brutto,
            ChildValue(vevo, "customerName"),
            ChildValue(Leszarmazott(vevo, "customerTaxNumber"), "taxpayerId"),
            ChildValue(audit, "transactionId"),
            int.TryParse(ChildValue(audit, "index"), NumberStyles.None, Invariant, out int index) ? index : 0,
            valaszXml,
            ChildValue(reszletek, "invoiceCategory"),
            int.TryParse(ChildValue(audit, "batchIndex"), NumberStyles.None, Invariant, out int koteg) ? koteg : null,
            ChildValue(reszletek, "currencyCode"));
    }

    /// <summary>Az invoiceDataResult base64 (compressedContentIndicator esetén gzip) számlaadata XML-ként.</summary>
    internal static XDocument KibontInvoiceDataDokumentumot(XElement invoiceDataResult, string szamlaszam, int maximumMeret)
    {
        ArgumentNullException.ThrowIfNull(invoiceDataResult);
        string base64 = ChildValue(invoiceDataResult, "invoiceData");
        if (base64.Length == 0)
            throw new InvalidOperationException("A NAV-válasz nem tartalmazza a számla adatait: " + szamlaszam);
        // Every 4 base64 characters decode to at most 3 bytes, so this is an upper bound, computed
        // in long. For example, with a limit of 3, an 8-character string (estimate 6) is rejected
        // before decoding.
        if (base64.Length / 4L * 3 > maximumMeret)
            throw new InvalidOperationException("A NAV-számlaadat meghaladja a megengedett méretet: " + szamlaszam);
        byte[] bajtok;
        try { bajtok = Convert.FromBase64String(base64); }
        catch (FormatException ex)
        { throw new InvalidOperationException("A NAV-számlaadat nem érvényes base64: " + szamlaszam, ex); }
        // Only the xs:boolean true forms "true" and "1" trigger decompression.
        if (ChildValue(invoiceDataResult, "compressedContentIndicator") is "true" or "1")
        {
            using var gzip = new GZipStream(new MemoryStream(bajtok), CompressionMode.Decompress);
            using var kimenet = new MemoryStream();
            byte[] puffer = new byte[81920];
            int olvasott;
            while ((olvasott = gzip.Read(puffer, 0, puffer.Length)) > 0)
            {
                // The limit is checked before each write of up to 81,920 bytes, so unzipping stops
                // as soon as the output would pass maximumMeret.
                if (kimenet.Length + olvasott > maximumMeret)
                    throw new InvalidOperationException("A NAV-számlaadat meghaladja a megengedett méretet: " + szamlaszam);
                kimenet.Write(puffer, 0, olvasott);
            }
            bajtok = kimenet.ToArray();
        }
        // The bytes are read as UTF-8 unless a byte order mark selects another encoding. The text
        // then goes through OlvasXml, so the same DTD rules apply.
        using var olvaso = new StreamReader(new MemoryStream(bajtok), new UTF8Encoding(false), true);
        return OlvasXml(olvaso.ReadToEnd());
    }

    /// <summary>queryTaxpayer: érvényesség, név, adószám, székhely és ÁFA-csoporttagság.</summary>
    internal static NavAdozoAdatok FeldolgozQueryTaxpayerValaszt(XDocument valasz)
    {
        ArgumentNullException.ThrowIfNull(valasz);
        // Only the exact text "true" counts as valid; "1" or a missing element counts as invalid.
        bool ervenyes = ValueByLocalName(valasz, "taxpayerValidity") == "true";
        XElement? adat = Leszarmazott(valasz, "taxpayerData");
        if (adat is null)
            return new NavAdozoAdatok(ervenyes, "", "", "", "", "", "", "");
        XElement? reszletek = Gyerek(adat, "taxNumberDetail");
        string torzs = ChildValue(reszletek, "taxpayerId");
        string afaKod = ChildValue(reszletek, "vatCode");
        string megye = ChildValue(reszletek, "countyCode");
        // The full number is built only when vatCode has 1 character and countyCode has 2. For
        // example, 12345678, 2 and 41 give "12345678-2-41"; otherwise only taxpayerId is returned.
        string adoszam = afaKod.Length == 1 && megye.Length == 2 ? $"{torzs}-{afaKod}-{megye}" : torzs;
        var cimek = Gyerek(adat, "taxpayerAddressList")?.Elements()
            .Where(e => e.Name.LocalName == "taxpayerAddressItem").ToList() ?? [];
        // The first HQ address is preferred, then the first address of any type. With no
        // addresses, every address field reads empty.
        XElement? cimElem = cimek.FirstOrDefault(e => ChildValue(e, "taxpayerAddressType") == "HQ") ?? cimek.FirstOrDefault();
        XElement? cim = Gyerek(cimElem, "taxpayerAddress");
        // Non-empty parts are joined by single spaces, so "Fő", "utca" and "1" give "Fő utca 1"
        // with no gaps for the missing parts.
        string utca = string.Join(" ", new[]
            {
                ChildValue(cim, "streetName"), ChildValue(cim, "publicPlaceCategory"), ChildValue(cim, "number"),
                ChildValue(cim, "building"), ChildValue(cim, "staircase"), ChildValue(cim, "floor"), ChildValue(cim, "door")
            }.Where(r => r.Length > 0));
        return new NavAdozoAdatok(ervenyes,
            ChildValue(adat, "taxpayerName"),
            ChildValue(adat, "taxpayerShortName"),
            adoszam,
            ChildValue(cim, "countryCode"),
            ChildValue(cim, "postalCode"),
            ChildValue(cim, "city"),
            utca,
            ChildValue(adat, "vatGroupMembership"));
    }

    private static XElement? Gyerek(XElement? szulo, string nev)
        => szulo?.Elements().FirstOrDefault(e => e.Name.LocalName == nev);

    private static XElement? Leszarmazott(XContainer? szulo, string nev)
        => szulo?.Descendants().FirstOrDefault(e => e.Name.LocalName == nev);

    private static decimal? Szam(XElement? szulo, string nev)
    {
        string ertek = ChildValue(szulo, nev);
        // Accepts only an optional sign and a '.' decimal point, as in "-1234.50". Thousands
        // separators, exponents or a missing value give null.
        return decimal.TryParse(ertek, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant,
            out decimal szam) ? szam : null;
    }

    private static DateTime Datum(string ertek)
        => DateTime.TryParseExact(ertek, "yyyy-MM-dd", Invariant, DateTimeStyles.None, out DateTime datum)
            ? datum
            : throw new InvalidOperationException("Hibás NAV-dátum: " + ertek);
}
