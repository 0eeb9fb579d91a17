/*
 * Builds NAV request XML with LINQ to XML. Alap assembles the shared envelope: a header with id,
 * timestamp and versions; a user block with login, SHA-512 password hash, tax number and
 * signature; an optional software element; then the body elements. The other builders supply body
 * parts: invoice digests by issue date or NAV insert time, invoice-number, taxpayer and
 * transaction queries, and invoice and annulment submissions. KeszitTechnikaiErvenytelenitesXml
 * builds a separate annulment document in its own namespace.
 */
using System.Globalization;
using System.Xml.Linq;

namespace LELTAR.NAV;

/// <summary>
/// A NAV Online Számla v3 kéréseinek XML-je (api: http://schemas.nav.gov.hu/OSA/3.0/api,
/// common: http://schemas.nav.gov.hu/NTCA/1.0/common); az azonos felépítésű eÁFA-kérés a saját api-névterével.
/// </summary>
internal static class NavKeresXmlKeszito
{
    internal static readonly XNamespace Api = "http://schemas.nav.gov.hu/OSA/3.0/api";
    internal static readonly XNamespace Common = "http://schemas.nav.gov.hu/NTCA/1.0/common";
    internal static readonly XNamespace Annul = "http://schemas.nav.gov.hu/OSA/3.0/annul";
    internal const string KeresVerzio = "3.0";
    internal const string FejlecVerzio = "1.0";
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Online Számla kérés: header, user, software, majd a törzs elemei.</summary>
    internal static XDocument KeszitAlapot(string gyokerNev, RequestAuth auth, NavSettings settings,
        Func<string> adoszam, Func<XNamespace, XElement> szoftver, bool szoftverrel, params XElement[] torzs)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The software callback runs only when szoftverrel is true, always with the Online Számla
        // api namespace; the tax number comes from its own callback.
        return Alap(Api, KeresVerzio, gyokerNev, auth, settings.TechnicalUser, settings.Password, adoszam(),
            szoftverrel ? szoftver(Api) : null, torzs);
    }

    /// <summary>eÁFA (vagy más NTCA-alapú) kérés a megadott api-névtérrel és kérésverzióval.</summary>
    internal static XDocument Keszit(XNamespace api, string keresVerzio, string gyokerNev, DateTime idopontUtc,
        string requestId, NavHitelesitesiAdatok azonositas, NavSzoftverAdatok szoftver, string? reszAlairas,
        params XElement?[] torzs)
    {
        ArgumentNullException.ThrowIfNull(azonositas);
        // Signs the request here from the credentials' signing key, reduces the tax number to its
        // 8-digit base and always includes the software element.
        RequestAuth auth = NavKeresHitelesitesKeszito.Keszit(idopontUtc, requestId, azonositas.SigningKey, reszAlairas);
        return Alap(api, keresVerzio, gyokerNev, auth, azonositas.TechnicalUser, azonositas.Password,
            NavHitelesitesiFajlTarolo.EllenorizAdoszamTorzsszamot(azonositas.TaxNumber),
            NavSzoftverXmlKeszito.Keszit(api, szoftver), torzs);
    }

    private static XDocument Alap(XNamespace api, string keresVerzio, string gyokerNev, RequestAuth auth,
        string login, string jelszo, string adoszam, XElement? szoftver, IEnumerable<XElement?> torzs)
    {
        if (string.IsNullOrWhiteSpace(gyokerNev))
            throw new ArgumentException("A NAV-kérés gyökérelemének neve kötelező.", nameof(gyokerNev));
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(jelszo))
            throw new ArgumentException("A NAV-kéréshez technikai felhasználó és jelszó szükséges.");
        // The explicit xmlns attribute makes api the default namespace, and common elements get
        // the "common" prefix. The login is trimmed but the password is hashed exactly as given. A
        // null software element is ignored by XElement, and Where drops null body items.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(api + gyokerNev,
                new XAttribute("xmlns", api.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "common", Common.NamespaceName),
                new XElement(Common + "header",
                    new XElement(Common + "requestId", auth.RequestId),
                    new XElement(Common + "timestamp", auth.Timestamp),
                    new XElement(Common + "requestVersion", keresVerzio),
                    new XElement(Common + "headerVersion", FejlecVerzio)),
                new XElement(Common + "user",
                    new XElement(Common + "login", login.Trim()),
                    new XElement(Common + "passwordHash", new XAttribute("cryptoType", "SHA-512"),
                        NavKriptografia.Sha512Hex(jelszo)),
                    new XElement(Common + "taxNumber", adoszam),
                    new XElement(Common + "requestSignature", new XAttribute("cryptoType", "SHA3-512"),
                        auth.RequestSignature)),
                szoftver,
                torzs.Where(e => e is not null)));
    }

    /// <summary>
    /// Only the calendar date of each bound is sent, so time of day and Kind have no effect.
    /// </summary>
    internal static XElement[] QueryInvoiceDigestTorzs(DateTime datumTol, DateTime datumIg, int oldal)
        => DigestTorzs(oldal, "OUTBOUND", KiallitasiIdoszak(datumTol, datumIg));

    /// <summary>
    /// Same as the outbound digest query, but for incoming invoices.
    /// </summary>
    internal static XElement[] QueryBejovoInvoiceDigestTorzs(DateTime datumTol, DateTime datumIg, int oldal)
        => DigestTorzs(oldal, "INBOUND", KiallitasiIdoszak(datumTol, datumIg));

    /// <summary>Kimenő kivonat a NAV-iktatás (insDate, UTC) ideje szerint.</summary>
    internal static XElement[] QueryInvoiceDigestIktatasiTorzs(DateTime tolUtc, DateTime igUtc, int oldal)
        => DigestTorzs(oldal, "OUTBOUND", IktatasiIdoszak(tolUtc, igUtc));

    /// <summary>Bejövő kivonat a NAV-iktatás (insDate, UTC) ideje szerint.</summary>
    internal static XElement[] QueryBejovoInvoiceDigestIktatasiTorzs(DateTime tolUtc, DateTime igUtc, int oldal)
        => DigestTorzs(oldal, "INBOUND", IktatasiIdoszak(tolUtc, igUtc));

    private static XElement[] DigestTorzs(int oldal, string irany, XElement kotelezoFeltetel)
    {
        // Pages start at 1. The body is emitted as page, direction, then the mandatory filter
        // wrapped in invoiceQueryParams.
        if (oldal < 1) throw new ArgumentOutOfRangeException(nameof(oldal));
        return
        [
            E("page", oldal),
            E("invoiceDirection", irany),
            E("invoiceQueryParams", E("mandatoryQueryParams", kotelezoFeltetel))
        ];
    }

    /// <summary>
    /// Issue-date bounds are not checked for order here.
    /// </summary>
    private static XElement KiallitasiIdoszak(DateTime tol, DateTime ig)
        => E("invoiceIssueDate", E("dateFrom", Datum(tol)), E("dateTo", Datum(ig)));

    private static XElement IktatasiIdoszak(DateTime tol, DateTime ig)
    {
        // Insert-time bounds must not be reversed; equal bounds are allowed. Both are sent as UTC
        // timestamps through Idopont.
        if (ig < tol) throw new ArgumentException("A NAV iktatási időszak vége nem lehet korábbi a kezdeténél.");
        return E("insDate", E("dateTimeFrom", Idopont(tol)), E("dateTimeTo", Idopont(ig)));
    }

    /// <summary>
    /// Outbound lookups send no supplier tax number.
    /// </summary>
    internal static XElement KeszitKimenoSzamlaszamLekerdezest(string? szamlaszam, int? kotegIndex)
        => SzamlaszamLekerdezes(szamlaszam, "OUTBOUND", kotegIndex, null);

    internal static XElement KeszitBejovoSzamlaszamLekerdezest(
        string? szamlaszam, string? beszallitoAdoszam, int? kotegIndex)
    {
        string adoszam = (beszallitoAdoszam ?? "").Trim();
        // Requires exactly 8 ASCII digits after trimming; an 11-digit or hyphenated tax number is
        // rejected rather than shortened.
        if (adoszam.Length != 8 || !adoszam.All(char.IsAsciiDigit))
            throw new ArgumentException(
                "A bejövő NAV-számla lekérdezéséhez a szállító 8 számjegyű adószámtörzse szükséges.",
                nameof(beszallitoAdoszam));
        return SzamlaszamLekerdezes(szamlaszam, "INBOUND", kotegIndex, adoszam);
    }

    private static XElement SzamlaszamLekerdezes(string? szamlaszam, string irany, int? kotegIndex, string? szallito)
    {
        // The invoice number is trimmed and must be 1–50 characters. A null kotegIndex passes the
        // pattern and omits batchIndex, while 0 or negative values throw; null child elements are
        // skipped by XElement.
        string szam = (szamlaszam ?? "").Trim();
        if (szam.Length is 0 or > 50)
            throw new ArgumentException("A NAV-számlalekérdezéshez 1-50 karakteres számlaszám szükséges.",
                nameof(szamlaszam));
        if (kotegIndex is < 1)
            throw new ArgumentOutOfRangeException(nameof(kotegIndex), "A kötegindex 1-től kezdődik.");
        return E("invoiceNumberQuery",
            E("invoiceNumber", szam),
            E("invoiceDirection", irany),
            kotegIndex is null ? null : E("batchIndex", kotegIndex.Value),
            szallito is null ? null : E("supplierTaxNumber", szallito));
    }

    internal static XElement[] QueryTaxpayerTorzs(string torzsszam)
    {
        // No trimming or shortening is done here, unlike EllenorizAdoszamTorzsszamot: the input
        // must already be exactly 8 digits.
        if (torzsszam is null || torzsszam.Length != 8 || !torzsszam.All(char.IsAsciiDigit))
            throw new ArgumentException("A queryTaxpayer 8 számjegyű adószámtörzset vár.", nameof(torzsszam));
        return [E("taxNumber", torzsszam)];
    }

    internal static XElement[] QueryTransactionStatusTorzs(string transactionId, bool eredetiKeres = false)
    {
        if (string.IsNullOrWhiteSpace(transactionId))
            throw new ArgumentException("A NAV-státuszlekérdezéshez transactionId szükséges.", nameof(transactionId));
        // returnOriginalRequest is added only when requested; the id is trimmed in both cases.
        return eredetiKeres
            ? [E("transactionId", transactionId.Trim()), E("returnOriginalRequest", true)]
            : [E("transactionId", transactionId.Trim())];
    }

    internal static XElement[] QueryTransactionListTorzs(int oldal, DateTime tolUtc, DateTime igUtc)
    {
        if (oldal < 1) throw new ArgumentOutOfRangeException(nameof(oldal));
        // The transaction list is always filtered by insert time, with the order check in
        // IktatasiIdoszak.
        return [E("page", oldal), IktatasiIdoszak(tolUtc, igUtc)];
    }

    internal static XElement[] ManageInvoiceTorzs(string exchangeToken, string invoiceBase64, string invoiceOperation)
    {
        if (string.IsNullOrWhiteSpace(exchangeToken)) throw new ArgumentException("Hiányzó NAV exchangeToken.");
        if (invoiceOperation is not ("CREATE" or "MODIFY" or "STORNO"))
            throw new ArgumentException("Ismeretlen NAV számlaművelet: " + invoiceOperation, nameof(invoiceOperation));
        return
        [
            E("exchangeToken", exchangeToken),
            E("invoiceOperations",
                E("compressedContent", false),
                E("invoiceOperation",
                    E("index", 1),
                    E("invoiceOperation", invoiceOperation),
                    E("invoiceData", invoiceBase64)))
        ];
    }

    internal static XElement[] ManageAnnulmentTorzs(string exchangeToken, string annulmentBase64, string muvelet)
    {
        // Sends a single operation with index 1, and the operation must be exactly ANNUL.
        if (string.IsNullOrWhiteSpace(exchangeToken)) throw new ArgumentException("Hiányzó NAV exchangeToken.");
        if (muvelet != "ANNUL") throw new ArgumentException("A technikai érvénytelenítés művelete ANNUL.", nameof(muvelet));
        return
        [
            E("exchangeToken", exchangeToken),
            E("annulmentOperations",
                E("annulmentOperation",
                    E("index", 1),
                    E("annulmentOperation", muvelet),
                    E("invoiceAnnulment", annulmentBase64)))
        ];
    }

    /// <summary>InvoiceAnnulment (http://schemas.nav.gov.hu/OSA/3.0/annul), ERRATIC_DATA kóddal.</summary>
    internal static XDocument KeszitTechnikaiErvenytelenitesXml(string bizonylatszam, string indok, DateTime idopontUtc)
    {
        // The reference number (1–50 characters) and reason (1–1024 characters) are measured after
        // trimming. The document uses the annul namespace directly rather than E, and its
        // timestamp goes through Idopont.
        string szam = (bizonylatszam ?? "").Trim();
        string ok = (indok ?? "").Trim();
        if (szam.Length is 0 or > 50)
            throw new ArgumentException("Az érvénytelenítendő számla száma 1-50 karakter.", nameof(bizonylatszam));
        if (ok.Length is 0 or > 1024)
            throw new ArgumentException("Az érvénytelenítés indoka 1-1024 karakter.", nameof(indok));
        return new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(Annul + "InvoiceAnnulment",
                new XAttribute("xmlns", Annul.NamespaceName),
                new XElement(Annul + "annulmentReference", szam),
                new XElement(Annul + "annulmentTimestamp", Idopont(idopontUtc)),
                new XElement(Annul + "annulmentCode", "ERRATIC_DATA"),
                new XElement(Annul + "annulmentReason", ok)));
    }

    /// <summary>
    /// Every body helper creates elements in the Online Számla api namespace. XElement skips null
    /// items and writes bool and int as XML text, e.g. false as "false".
    /// </summary>
    private static XElement E(string nev, params object?[] tartalom) => new(Api + nev, tartalom);

    /// <summary>
    /// Formatting with the invariant culture keeps the hyphenated ISO date regardless of the user's
    /// culture.
    /// </summary>
    private static string Datum(DateTime datum) => datum.ToString("yyyy-MM-dd", Invariant);

    /// <summary>
    /// Local times are converted to UTC. Utc and Unspecified values are formatted as they are, with
    /// milliseconds and a 'Z' suffix.
    /// </summary>
    internal static string Idopont(DateTime idopont)
        => (idopont.Kind == DateTimeKind.Local ? idopont.ToUniversalTime() : idopont)
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Invariant);
}
