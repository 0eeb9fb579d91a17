/*
 * Client for the NAV receipt API, covering everything from obtaining a token to creating,
 * modifying, invalidating, listing and reading receipt summaries. Each operation checks the token
 * against this client's environment and the tax number, then builds the request XML with a fresh
 * identifier. Post sends it, limits the size of the response, loads the reply against that
 * identifier and the expected root name, and turns non-success statuses into
 * NavNyugtaProtokollException. Reply parsing runs inside Parszol, so a malformed reply surfaces as
 * the same exception type. AuthenticateAsync must come first, since every other call needs its
 * token; the flag passed along is true only for the state-changing calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LELTAR.NAV;

/// <summary>Az Online Nyugta API friss, tokenfüggő műveleti kliense.</summary>
public sealed class NavNyugtaKliens : INavNyugtaKliens, IDisposable
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Upper bound on a response body, 4 × 1024 × 1024 = 4,194,304 bytes. It is checked against
    /// Content-Length and again while the body is read.
    /// </summary>
    private const int MaxValaszMeret = 4 * 1024 * 1024;
    /// <summary>
    /// Every token used with this client must carry this same environment.
    /// </summary>
    private readonly NavNyugtaKornyezet kornyezet;
    private readonly HttpClient http;

    public NavNyugtaKliens(NavNyugtaKornyezet kornyezet, HttpMessageHandler? handler = null)
    {
        var cim = NavNyugtaXmlKeszito.AlapCim(kornyezet);
        this.kornyezet = kornyezet;
        // A caller-supplied HttpClientHandler or SocketsHttpHandler that follows redirects is
        // refused. The default handler also disables cookies and default credentials.
        if (handler is HttpClientHandler { AllowAutoRedirect: true } or SocketsHttpHandler { AllowAutoRedirect: true })
            throw new ArgumentException("A NAV nyugta HTTP-szállítás nem követhet átirányítást.");
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false };
        // With disposeHandler true, disposing this client also disposes a handler passed in by the
        // caller.
        http = new HttpClient(handler, disposeHandler: true) { BaseAddress = cim, Timeout = TimeSpan.FromSeconds(60) };
    }

    public async Task<NavNyugtaToken> AuthenticateAsync(NavNyugtaHitelesites adat, CancellationToken ct = default)
    {
        // Authentication takes its identifier from UjKeresAzonosito, unlike the other calls, and
        // sends no token header.
        var id = NavNyugtaXmlKeszito.UjKeresAzonosito();
        var root = await Post("auth/token", NavNyugtaXmlKeszito.Auth(adat, id, DateTimeOffset.UtcNow), id,
            "AuthTokenResponse", null, false, ct).ConfigureAwait(false);
        return Parszol(false, () =>
        {
            var token = Ertek(root, NavNyugtaXmlKeszito.R + "token");
            // The token must pass the same shape rules TokenEllenorzes applies later: at most 600
            // characters, no whitespace, and an expiry still in the future.
            if (token.Length > 600 || token.Any(char.IsWhiteSpace)) throw new FormatException();
            var ervenyesseg = Idopont(Ertek(root, NavNyugtaXmlKeszito.R + "validTo"));
            if (ervenyesseg <= DateTimeOffset.UtcNow) throw new FormatException();
            // The token is bound to this client's environment and the authenticated tax number, so
            // TokenEllenorzes rejects it for any other taxpayer.
            return new NavNyugtaToken(token, ervenyesseg, kornyezet, adat.Adoszam);
        });
    }

    public async Task EnsureSoftwareAsync(NavNyugtaToken token, string adoszam, string nev,
        CancellationToken ct = default)
    {
        NavNyugtaXmlKeszito.SzoftverEllenorzes(nev);
        TokenEllenorzes(token, adoszam);
        var id = NavNyugtaXmlKeszito.UjMuveletAzonosito();
        var root = await Post("issuing-software/list", NavNyugtaXmlKeszito.SoftwareList(adoszam, id,
            DateTimeOffset.UtcNow), id, "IssuingSoftwareListResponse", token, false, ct).ConfigureAwait(false);
        // The issuingSoftwareList element must occur exactly once but may hold no software, in
        // which case the name is created below.
        var nevek = Parszol(false, () => Egy(root, NavNyugtaXmlKeszito.R + "issuingSoftwareList")
            .Elements(NavNyugtaXmlKeszito.R + "software")
            .Select(x => Ertek(x, NavNyugtaXmlKeszito.R + "name")).ToArray());
        // Matching is exact and case-sensitive; an existing name ends the call without a second
        // request.
        if (nevek.Contains(nev, StringComparer.Ordinal)) return;
        id = NavNyugtaXmlKeszito.UjMuveletAzonosito();
        await Post("issuing-software/create", NavNyugtaXmlKeszito.SoftwareCreate(adoszam, nev, id,
            DateTimeOffset.UtcNow), id, "CreateIssuingSoftwareResponse", token, true, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<NavNyugtaAfaKategoria>> VatCategoriesAsync(
        NavNyugtaToken token, CancellationToken ct = default)
    {
        // The token is compared with its own tax number, so only the environment, expiry and shape
        // are really checked here.
        TokenEllenorzes(token, token.Adoszam);
        var id = NavNyugtaXmlKeszito.UjMuveletAzonosito();
        var root = await Post("vat-category/list", NavNyugtaXmlKeszito.VatCategories(id, DateTimeOffset.UtcNow),
            id, "VatCategoryResponse", token, false, ct).ConfigureAwait(false);
        return Parszol(false, () =>
        {
            var tetelek = Egy(root, NavNyugtaXmlKeszito.R + "categories")
                .Elements(NavNyugtaXmlKeszito.R + "category")
                .Select(x =>
                {
                    var vege = x.Element(NavNyugtaXmlKeszito.R + "validTo");
                    var tetel = new NavNyugtaAfaKategoria(
                        Ertek(x, NavNyugtaXmlKeszito.R + "name"),
                        Datum(Ertek(x, NavNyugtaXmlKeszito.R + "validFrom")),
                        vege is null ? null : Datum(Ertek(x, NavNyugtaXmlKeszito.R + "validTo")));
                    // A name may be at most 50 characters long. An end date, when present, may not
                    // precede the start date.
                    if (tetel.Nev.Length > 50 || tetel.ErvenyesIg is { } ig && ig < tetel.ErvenyesTol)
                        throw new FormatException();
                    return tetel;
                }).ToArray();
            // An empty list, or a name that appears twice, is treated as a malformed reply.
            if (tetelek.Length == 0 || tetelek.Select(x => x.Nev).Distinct(StringComparer.Ordinal).Count() != tetelek.Length)
                throw new FormatException();
            return Array.AsReadOnly(tetelek);
        });
    }

    public async Task<string> CreateAsync(NavNyugtaToken token, NavNyugtaOsszesites adat, CancellationToken ct = default)
    {
        TokenEllenorzes(token, adat.Adoszam);
        var id = NavNyugtaXmlKeszito.UjMuveletAzonosito();
        var root = await Post("receipt/create", NavNyugtaXmlKeszito.Create(adat, id, DateTimeOffset.UtcNow), id,
            "CreateReceiptResponse", token, true, ct).ConfigureAwait(false);
        // Creation succeeds only if the reply carries exactly one id that AzonositoEllenorzes
        // accepts for this tax number.
        return Parszol(true, () => NavId(root, adat.Adoszam));
    }

    public async Task<string> ModifyAsync(NavNyugtaToken token, string id, NavNyugtaOsszesites adat,
        CancellationToken ct = default)
    {
        TokenEllenorzes(token, adat.Adoszam);
        var muvelet = NavNyugtaXmlKeszito.UjMuveletAzonosito();
        // The id of the receipt being modified goes into the body, while the fresh operation
        // identifier is what Post pairs with the reply.
        var root = await Post("receipt/modify", NavNyugtaXmlKeszito.Modify(adat, id, muvelet,
            DateTimeOffset.UtcNow), muvelet, "ModifyReceiptResponse", token, true, ct).ConfigureAwait(false);
        return Parszol(true, () => NavId(root, adat.Adoszam));
    }

    public async Task InvalidateAsync(NavNyugtaToken token, string adoszam, string id,
        CancellationToken ct = default)
    {
        TokenEllenorzes(token, adoszam);
        var muvelet = NavNyugtaXmlKeszito.UjMuveletAzonosito();
        // Beyond what Post itself checks, the reply content is not read.
        await Post("receipt/invalidate", NavNyugtaXmlKeszito.Invalidate(adoszam, id, muvelet,
            DateTimeOffset.UtcNow), muvelet, "InvalidateReceiptResponse", token, true, ct).ConfigureAwait(false);
    }

    public async Task<NavNyugtaLista> ListAsync(NavNyugtaToken token, string adoszam, DateOnly tol, DateOnly ig,
        int oldal = 1, CancellationToken ct = default)
    {
        TokenEllenorzes(token, adoszam);
        var id = NavNyugtaXmlKeszito.UjMuveletAzonosito();
        var root = await Post("receipt/list", NavNyugtaXmlKeszito.List(adoszam, tol, ig, oldal, id,
            DateTimeOffset.UtcNow), id, "ReceiptListResponse", token, false, ct).ConfigureAwait(false);
        return Parszol(false, () =>
        {
            var paging = Egy(root, NavNyugtaXmlKeszito.R + "paging");
            var meret = Egesz(paging, NavNyugtaXmlKeszito.P + "pageSize");
            var aktualis = Egesz(paging, NavNyugtaXmlKeszito.P + "page");
            var osszes = Egesz(paging, NavNyugtaXmlKeszito.P + "totalRowCount");
            // The server must report a page size of 50, echo the requested page and give a
            // non-negative total.
            if (meret != 50 || aktualis != oldal || osszes < 0) throw new FormatException();
            var elemek = Egy(root, NavNyugtaXmlKeszito.R + "result").Elements(NavNyugtaXmlKeszito.R + "receipt")
                .Select(x =>
                {
                    // Called only to reject a receipt whose forint total is missing or not a whole
                    // number; the value itself is not kept.
                    Forint(x);
                    var nyugta = new NavNyugtaListaElem(
                        NavId(x, adoszam),
                        Datum(Ertek(x, NavNyugtaXmlKeszito.R + "applicableDate")),
                        Ertek(x, NavNyugtaXmlKeszito.R + "serialNumber"),
                        Ertek(Egy(x, NavNyugtaXmlKeszito.R + "issuingSoftware"), NavNyugtaXmlKeszito.R + "name"),
                        Statusz(x), Penz(x, "totalAmount"), Darab(x, "numberOfSaleDocument"),
                        Darab(x, "numberOfModifyingDocument"));
                    // Each receipt's date must lie within the requested range, with both ends
                    // included.
                    if (nyugta.Nap < tol || nyugta.Nap > ig) throw new FormatException();
                    return nyugta;
                }).ToArray();
            // Ceiling division done in long to avoid overflow. For example, 120 rows at 50 per
            // page give (120 + 49) / 50 = 3 pages, and 0 rows give 0 pages.
            var utolso = (int)(((long)osszes + meret - 1) / meret);
            // Expected number of items on the requested page, clamped to 0..50. With 120 rows,
            // page 3 holds 120 − 100 = 20, and page 4 gives −30, which clamps to 0.
            var oldalLimit = Math.Max(0L, Math.Min(meret, osszes - ((long)oldal - 1) * meret));
            // The page must hold exactly that many receipts, and all their ids must be distinct.
            if (elemek.Length != oldalLimit || elemek.Select(x => x.Id).Distinct().Count() != elemek.Length)
                throw new FormatException();
            return new NavNyugtaLista(Array.AsReadOnly(elemek), aktualis, utolso, osszes);
        });
    }

    public async Task<NavNyugtaReszlet> DetailAsync(NavNyugtaToken token, string adoszam, string id,
        CancellationToken ct = default)
    {
        TokenEllenorzes(token, adoszam);
        var muvelet = NavNyugtaXmlKeszito.UjMuveletAzonosito();
        var root = await Post("receipt/detail", NavNyugtaXmlKeszito.Detail(adoszam, id, muvelet,
            DateTimeOffset.UtcNow), muvelet, "ReceiptDetailResponse", token, false, ct).ConfigureAwait(false);
        return Parszol(false, () =>
        {
            Forint(root);
            var azonosito = NavId(root, adoszam);
            // A reply for a different receipt than the one requested is rejected.
            if (azonosito != id) throw new FormatException();
            var arfolyam = Egy(root, NavNyugtaXmlKeszito.R + "exchangeRate");
            if (arfolyam.HasElements) throw new FormatException();
            // An xsi:nil value of "true" or "1" means there is no rate. Otherwise the text must
            // parse as a decimal, so an empty element that is not nil fails.
            var nil = arfolyam.Attribute(NavNyugtaXmlKeszito.Xsi + "nil")?.Value;
            decimal? arf = nil is "true" or "1" ? null : Decimal(arfolyam.Value);
            // A nil element that still carries text is rejected.
            if (arf is null && (!string.IsNullOrWhiteSpace(arfolyam.Value) || arfolyam.HasElements)) throw new FormatException();
            var afa = Egy(root, NavNyugtaXmlKeszito.R + "vatCategoryItems")
                .Elements(NavNyugtaXmlKeszito.R + "vatCategory")
                .Select(x => new NavNyugtaAfaOsszeg(Ertek(x, NavNyugtaXmlKeszito.R + "vat"),
                    Penz(x, "saleDocument"), Penz(x, "modifyingDocument"))).ToArray();
            var reszlet = new NavNyugtaOsszesites(adoszam,
                Ertek(Egy(root, NavNyugtaXmlKeszito.R + "issuingSoftware"), NavNyugtaXmlKeszito.R + "name"),
                Datum(Ertek(root, NavNyugtaXmlKeszito.R + "applicableDate")),
                Ertek(root, NavNyugtaXmlKeszito.R + "serialNumber"),
                Ertek(root, NavNyugtaXmlKeszito.R + "currency"),
                arf, Array.AsReadOnly(afa), Penz(root, "total"),
                Darab(root, "numberOfSaleDocument"), Darab(root, "numberOfModifyingDocument"));
            // Any format, argument, invalid-operation or overflow exception thrown by this check
            // becomes a protocol error through Parszol.
            NavNyugtaXmlKeszito.OsszesitesEllenorzes(reszlet);
            return new NavNyugtaReszlet(azonosito, Statusz(root), reszlet);
        });
    }

    /// <summary>
    /// Rejects a token from another environment or taxpayer, one that has already expired at call
    /// time, or one that breaks the 600-character, no-whitespace shape. The resulting exception
    /// carries the flag false.
    /// </summary>
    private void TokenEllenorzes(NavNyugtaToken token, string adoszam)
    {
        ArgumentNullException.ThrowIfNull(token);
        NavNyugtaXmlKeszito.AdoszamEllenorzes(adoszam);
        if (token.Kornyezet != kornyezet || token.Adoszam != adoszam
            || token.Ervenyesseg <= DateTimeOffset.UtcNow || string.IsNullOrWhiteSpace(token.Ertek)
            || token.Ertek.Length > 600 || token.Ertek.Any(char.IsWhiteSpace))
            throw new NavNyugtaProtokollException("A NAV nyugta token lejárt vagy más környezethez/adózóhoz tartozik.", false);
    }

    /// <summary>
    /// Transport failures and the 60-second timeout are not caught here and reach the caller as
    /// HttpClient raises them.
    /// </summary>
    private async Task<XElement> Post(string ut, string xml, string id, string valaszNev, NavNyugtaToken? token,
        bool modositas, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, ut) { Content = new StringContent(xml, NavNyugtaXmlKeszito.Nyelv, "application/xml") };
        // The token header is added only when a token is given, so the authentication request goes
        // out without it.
        if (token is not null) request.Headers.TryAddWithoutValidation("token", token.Ertek);
        // ResponseHeadersRead lets the headers be checked, and the body then read in bounded
        // chunks, instead of buffering the whole body first.
        using (request)
        using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false))
        {
            // Any Content-Encoding, or a media type other than application/xml, is refused before
            // the body is read, for error statuses too.
            if (response.Content.Headers.ContentEncoding.Count > 0 || response.Content.Headers.ContentType is not
                { MediaType: "application/xml" })
                throw new NavNyugtaProtokollException("Érvénytelen NAV nyugta XML-válasz.", modositas);
            // Content-Length may be absent, so the loop below also counts the bytes actually read.
            if (response.Content.Headers.ContentLength > MaxValaszMeret)
                throw new NavNyugtaProtokollException("A NAV nyugta válasza meghaladja a megengedett méretet.", modositas);
            await using (var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            using (var ram = new MemoryStream())
            {
                var puffer = new byte[81920];
                int olvasott;
                while ((olvasott = await stream.ReadAsync(puffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
                {
                    if (ram.Length + olvasott > MaxValaszMeret)
                        throw new NavNyugtaProtokollException("A NAV nyugta válasza meghaladja a megengedett méretet.", modositas);
                    ram.Write(puffer, 0, olvasott);
                }
                // The body goes to ValaszBetoltes with the request identifier and the expected
                // root name before the status is looked at, so error replies pass through the same
                // loading.
                var root = NavNyugtaXmlKeszito.ValaszBetoltes(ram.ToArray(), id, valaszNev, modositas);
                if ((int)response.StatusCode is >= 200 and < 300) return root;
                var errorCode = root.Element(NavNyugtaXmlKeszito.R + "error")
                    ?.Element(NavNyugtaXmlKeszito.R + "errorCode")?.Value;
                var message = root.Element(NavNyugtaXmlKeszito.R + "error")
                    ?.Element(NavNyugtaXmlKeszito.R + "message")?.Value;
                // A 422 without an errorCode surfaces the server's message, or a fixed text if
                // there is none. Every other failure gets a generic message with the errorCode
                // attached for the caller.
                throw new NavNyugtaProtokollException(
                    (int)response.StatusCode == 422 && errorCode is null
                        ? message ?? "Érvénytelen NAV nyugta válasz."
                        : "A NAV nyugta művelete hibával zárult.",
                    modositas, errorCode);
            }
        }
    }

    private static T Parszol<T>(bool modositas, Func<T> parse)
    {
        // Only these four exception types are wrapped, and the original is not kept as the inner
        // exception. Anything else propagates unchanged.
        try { return parse(); }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException or OverflowException)
        { throw new NavNyugtaProtokollException("Érvénytelen NAV nyugta válasz.", modositas); }
    }

    private static XElement Egy(XElement root, XName name)
    {
        var nodes = root.Elements(name).ToArray();
        // Zero elements and repeated elements both count as malformed.
        if (nodes.Length != 1) throw new FormatException();
        return nodes[0];
    }

    private static string Ertek(XElement root, XName name)
    {
        var node = Egy(root, name);
        // The element must be a leaf, must not be xsi:nil with "true" or "1", and must not be
        // blank. Its text is returned untrimmed, so " 5" reaches the number parsers with its space
        // and fails there.
        if (node.HasElements || node.Attribute(NavNyugtaXmlKeszito.Xsi + "nil") is { Value: "true" or "1" }
            || string.IsNullOrWhiteSpace(node.Value)) throw new FormatException();
        return node.Value;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only. "-1" or "+1" throw FormatException, and values beyond
    /// the int range throw OverflowException.
    /// </summary>
    private static int Egesz(XElement root, XName name) => int.Parse(Ertek(root, name), NumberStyles.None, Invariant);
    /// <summary>
    /// Only a leading sign and a decimal point are allowed, so "1,000", "1e3" and padded text are
    /// rejected.
    /// </summary>
    private static decimal Decimal(string text) => decimal.Parse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant);
    private static decimal Penz(XElement root, string name)
    {
        var d = Decimal(Ertek(root, NavNyugtaXmlKeszito.R + name));
        NavNyugtaXmlKeszito.OsszegEllenorzes(d, 9_999_999_999_999_999_999.99m);
        return d;
    }
    private static decimal Forint(XElement root)
    {
        var d = Decimal(Ertek(root, NavNyugtaXmlKeszito.R + "totalAmountInForint"));
        // 1200.00 passes because it equals its truncation; 1200.5 fails.
        if (d != decimal.Truncate(d)) throw new FormatException();
        return d;
    }
    private static int Darab(XElement root, string name)
    {
        var value = Egesz(root, NavNyugtaXmlKeszito.R + name);
        NavNyugtaXmlKeszito.DarabEllenorzes(value);
        return value;
    }
    /// <summary>
    /// The format must match exactly, so a single-digit month or day fails.
    /// </summary>
    private static DateOnly Datum(string text) => DateOnly.ParseExact(text, "yyyy-MM-dd", Invariant);
    private static DateTimeOffset Idopont(string text)
    {
        // Only UTC times ending in Z with up to nine fractional digits pass, so an offset such as
        // +01:00 is refused before parsing.
        if (!Regex.IsMatch(text, @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]{1,9})?Z\z", RegexOptions.CultureInvariant))
            throw new FormatException();
        return DateTimeOffset.Parse(text, Invariant, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }
    private static string NavId(XElement root, string adoszam)
    {
        var id = Ertek(root, NavNyugtaXmlKeszito.R + "id");
        NavNyugtaXmlKeszito.AzonositoEllenorzes(id, adoszam);
        return id;
    }
    private static string Statusz(XElement root)
    {
        var erteke = Ertek(root, NavNyugtaXmlKeszito.R + "status");
        // Any status other than RECORDED or INVALIDATED marks the reply as malformed.
        if (erteke is not ("RECORDED" or "INVALIDATED")) throw new FormatException();
        return erteke;
    }

    /// <summary>
    /// This also disposes the handler, including one passed to the constructor.
    /// </summary>
    public void Dispose() => http.Dispose();
}
