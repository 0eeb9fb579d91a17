/*
 * Builds, signs and posts NAV online-invoice XML requests over HttpClient, and turns the responses
 * into result objects for incoming and outgoing invoice digests, invoice details, taxpayer
 * lookups, transaction status, invoice submission, technical annulment and transaction recovery.
 * Most public entry points check the target environment first, then load credentials and create an
 * HttpClient through a NavBekuldoFuggosegek bundle; the internal overloads accept that bundle from
 * the caller. Each request follows the same chain: CreateRequestAuth, then CreateBasicRequest,
 * then PostXmlAsync or PostManageXmlAsync, then ParseOkResponse. Paging, status polling and
 * recovery run inside NavWorkflowKliens, which receives the per-request work from this class as
 * delegates. User callbacks are wrapped by HivoSzalKapu so that they run on the caller's
 * synchronization context.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using System.Data;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR.NAV;

public static class NavTesztBekuldo
{
    /// <summary>
    /// Uses the default incoming dependencies, which archive raw responses under the local data
    /// directory. No expected tax stem is passed, so the credential tax number is not compared with
    /// any company.
    /// </summary>
    public static NavBejovoLekerdezo LetrehozBejovoLekerdezot(NavKornyezet kornyezet)
        => LetrehozBejovoLekerdezot(kornyezet, BejovoFuggosegek());

    /// <summary>
    /// Only this overload passes vartAdotorzs. LetrehozSzamlaLekerdezot throws before any
    /// HttpClient exists if the loaded credential tax number differs from it.
    /// </summary>
    public static NavBejovoLekerdezo LetrehozBejovoLekerdezot(
        NavKornyezet kornyezet, string vartAdotorzs)
        => LetrehozSzamlaLekerdezot(kornyezet, BejovoFuggosegek(), false, vartAdotorzs);

    /// <summary>
    /// Returns null when the dependency bundle has no archive root, and callers then post without a
    /// response persister. An archive is keyed by root, tax number and environment, so responses
    /// from test and live, or from two companies, are stored apart.
    /// </summary>
    private static NavBejovoValaszArchivum? Archivum(
        NavBekuldoFuggosegek fuggosegek, string adoszam, NavKornyezet kornyezet)
    {
        string? gyoker = fuggosegek.BejovoArchivumGyoker;
        return gyoker is null
            ? null
            : new NavBejovoValaszArchivum(gyoker, adoszam, kornyezet);
    }

    /// <summary>
    /// Internal overload that takes an injected dependency bundle. It sets no expected tax stem, so
    /// the company identity check is skipped.
    /// </summary>
    internal static NavBejovoLekerdezo LetrehozBejovoLekerdezot(
        NavKornyezet kornyezet, NavBekuldoFuggosegek fuggosegek)
        => LetrehozSzamlaLekerdezot(kornyezet, fuggosegek, false);

    /// <summary>
    /// Outgoing lists never get an archive: LetrehozSzamlaLekerdezot skips Archivum when kimeno is
    /// true, and this bundle also has no archive root.
    /// </summary>
    public static NavBejovoLekerdezo LetrehozKimenoLekerdezot(NavKornyezet kornyezet)
        => LetrehozKimenoLekerdezot(kornyezet, new NavBekuldoFuggosegek(
            BetoltNavBeallitasokat, null, LetrehozHttpKlienst));

    public static NavBejovoLekerdezo LetrehozKimenoLekerdezot(
        NavKornyezet kornyezet, string vartAdotorzs)
        => LetrehozSzamlaLekerdezot(kornyezet, new NavBekuldoFuggosegek(
            BetoltNavBeallitasokat, null, LetrehozHttpKlienst), true, vartAdotorzs);

    internal static NavBejovoLekerdezo LetrehozKimenoLekerdezot(
        NavKornyezet kornyezet, NavBekuldoFuggosegek fuggosegek)
        => LetrehozSzamlaLekerdezot(kornyezet, fuggosegek, true);

    /// <summary>
    /// Validates the environment before loading credentials, so a user build never reads non-live
    /// credentials. It then copies the five credential fields into a fresh NavSettings that the
    /// returned delegates capture. The HttpClient is not disposed here; it is handed to the
    /// NavBejovoLekerdezo together with two delegates that use it, one that lists pages and one
    /// that fetches details. With kimeno set, both delegates also check that the response echoes
    /// the requestId and run the outgoing identity check against the own tax number.
    /// </summary>
    private static NavBejovoLekerdezo LetrehozSzamlaLekerdezot(
        NavKornyezet kornyezet,
        NavBekuldoFuggosegek fuggosegek,
        bool kimeno,
        string? vartAdotorzs = null)
    {
        EllenorizLekerdezesiKornyezetet(kornyezet);
        NavSettings hitelesites = fuggosegek.BeallitasBetolto(kornyezet);
        // Runs before the HttpClient is created, so a tax number mismatch fails with no network
        // traffic.
        EllenorizHelyiCeghezTartozoHitelesitest(hitelesites.TaxNumber, vartAdotorzs);
        NavSettings settings = new NavSettings
        {
            TaxNumber = hitelesites.TaxNumber,
            TechnicalUser = hitelesites.TechnicalUser,
            Password = hitelesites.Password,
            SigningKey = hitelesites.SigningKey,
            ExchangeKey = hitelesites.ExchangeKey
        };
        // Only incoming queries are archived; for outgoing queries the archive stays null.
        NavBejovoValaszArchivum? archivum = kimeno
            ? null : Archivum(fuggosegek, settings.TaxNumber, kornyezet);
        HttpClient http = fuggosegek.HttpKliensLetrehozo(kornyezet);
        // The list delegate passes (tol, ig) as the insertion window, so every digest on every
        // page must have an insDate inside it. Outgoing queries use the own-invoice digest body
        // and incoming queries use the incoming one; both filter by insertion date. The detail
        // delegate passes the item's TransactionId as the expected transaction, so a detail whose
        // auditData shows another transaction is rejected.
        return new NavBejovoLekerdezo(
            settings.TaxNumber,
            http,
            (tol, ig, ct) => LekerdezBejovoOldalakatAsync(
                settings, http, page => kimeno
                    ? NavKeresXmlKeszito.QueryInvoiceDigestIktatasiTorzs(tol, ig, page)
                    : NavKeresXmlKeszito.QueryBejovoInvoiceDigestIktatasiTorzs(tol, ig, page),
                () => Task.CompletedTask, ct, (tol, ig), kimeno, archivum),
            (item, ct) => LekerdezBejovoReszletetAsync(
                settings, http, item.Bizonylatszam, item.PartnerAdoszam,
                item.KotegIndex, ct, item.TransactionId, kimeno, archivum));
    }

    /// <summary>
    /// Lists incoming invoice digests by date with the default archive. lapozasKoztiAtengedes must
    /// not be null and is handed to the pager that NavWorkflowKliens runs.
    /// </summary>
    public static Task<IReadOnlyList<NavSzamlaKivonat>> LekerdezBejovoSzamlaKivonatokatAsync(
        DateTime datumTol,
        DateTime datumIg,
        NavKornyezet kornyezet,
        Func<Task> lapozasKoztiAtengedes,
        CancellationToken cancellationToken = default)
        => LekerdezBejovoKivonatokatFuggosegekkelAsync(
            datumTol, datumIg, kornyezet, lapozasKoztiAtengedes,
            cancellationToken, BejovoFuggosegek());

    /// <summary>
    /// Checks run in a fixed order: the environment, then a period of at most 35 calendar days,
    /// then a non-null atengedes, then cancellation. All of them run before credentials are loaded
    /// or a client is created. The client is disposed when the method returns. No insertion window
    /// is given here, so the insDate checks in LekerdezBejovoOldalakatAsync are skipped. The date
    /// range filters the request body only.
    /// </summary>
    internal static async Task<IReadOnlyList<NavSzamlaKivonat>>
        LekerdezBejovoKivonatokatFuggosegekkelAsync(
            DateTime datumTol, DateTime datumIg, NavKornyezet kornyezet,
            Func<Task> atengedes, CancellationToken token,
            NavBekuldoFuggosegek fuggosegek)
    {
        EllenorizLekerdezesiKornyezetet(kornyezet);
        EllenorizSzamlaKivonatIdoszakot(datumTol, datumIg);
        if (atengedes is null) throw new ArgumentNullException(nameof(atengedes));
        token.ThrowIfCancellationRequested();
        NavSettings settings = fuggosegek.BeallitasBetolto(kornyezet);
        using HttpClient http = fuggosegek.HttpKliensLetrehozo(kornyezet);
        // kimeno keeps its default of false, so this path makes no requestId echo check and no
        // outgoing identity check.
        return await LekerdezBejovoOldalakatAsync(
            settings, http,
            page => NavKeresXmlKeszito.QueryBejovoInvoiceDigestTorzs(datumTol, datumIg, page),
            atengedes, token,
            archivum: Archivum(fuggosegek, settings.TaxNumber, kornyezet));
    }

    /// <summary>
    /// Fetches one digest page for NavWorkflowKliens.LapozSzamlaKivonatAsync and rejects the whole
    /// period if any part of the page looks inconsistent. The checks cover the echoed page number,
    /// the count of parsed entries against raw entries, and, when a window is given, each entry's
    /// insertion time and identifiers. torzs maps a page number to the request body. iktatas is the
    /// window that insDate must fall into. kimeno adds the requestId echo check and the outgoing
    /// identity check. If an archive is given, the raw response bytes are passed to it under the
    /// operation name.
    /// </summary>
    private static Task<IReadOnlyList<NavSzamlaKivonat>> LekerdezBejovoOldalakatAsync(
        NavSettings settings, HttpClient http,
        Func<int, XElement[]> torzs,
        Func<Task> atengedes, CancellationToken token,
        (DateTime ToL, DateTime IgL)? iktatas = null,
        bool kimeno = false, NavBejovoValaszArchivum? archivum = null)
        => NavWorkflowKliens.LapozSzamlaKivonatAsync(async (page, ct) =>
            {
                // Cancellation is checked before each page, so a cancel between pages stops the
                // run before another signed request is built.
                ct.ThrowIfCancellationRequested();
                // Passing null means the auth block has no partial hash; digest queries send no
                // invoice payload to hash. Each page gets a new requestId from CreateRequestAuth.
                XDocument request = CreateBasicRequest(
                    "QueryInvoiceDigestRequest",
                    CreateRequestAuth(settings, null), settings, torzs(page));
                string? responseText = await PostXmlValaszTartositassalAsync(
                    http, ApiUrl(http, "queryInvoiceDigest"), request, ct,
                    archivum == null ? null : (bytes, token) => archivum.MentAsync(
                    "queryInvoiceDigest", bytes, token));
                XDocument response = ParseOkResponse("queryInvoiceDigest", responseText);
                if (kimeno) EllenorizLekerdezesKeresazonositojat(request, response);
                // SingleOrDefault returns null when the element is missing, and that becomes the
                // exception here. Two invoiceDigestResult elements also fail, because LINQ's
                // SingleOrDefault throws on more than one match.
                XElement raw = response.Descendants()
                    .SingleOrDefault(e => e.Name.LocalName == "invoiceDigestResult")
                    ?? throw new InvalidOperationException(
                        "Hiányzó NAV számlalista; az időszak nem tekinthető letöltöttnek.");
                // A missing child element yields an empty string, which int.TryParse rejects, so a
                // missing currentPage or availablePage fails the check below.
                string GyermekErtek(string nev)
                    => raw.Elements().SingleOrDefault(e => e.Name.LocalName == nev)?.Value ?? "";
                // The echoed currentPage must equal the requested page, and availablePage must be
                // non-negative and at least the page number. The one exception is an empty result:
                // page 1 with availablePage 0 and no invoiceDigest children is accepted. So page 1
                // with available 0 and no entries passes, page 1 with available 0 and one entry
                // throws, and page 3 with available 2 throws.
                if (!int.TryParse(GyermekErtek("currentPage"), out int current) || current != page
                    || !int.TryParse(GyermekErtek("availablePage"), out int available)
                    || available < 0 || (available < page
                        && !(available == 0 && page == 1
                        && !raw.Elements().Any(e => e.Name.LocalName == "invoiceDigest"))))
                    throw new InvalidOperationException(
                        "Hibás NAV oldalszám; az időszak nem tekinthető letöltöttnek.");
                // The count comparison below catches any entry that the parser drops or merges, so
                // a partial page cannot be saved as complete.
                NavSzamlaKivonatOldal result =
                    NavValaszFeldolgozo.FeldolgozQueryInvoiceDigestValaszt(response, true);
                if (result.Szamlak.Count != raw.Elements()
                    .Count(e => e.Name.LocalName == "invoiceDigest"))
                    throw new InvalidOperationException(
                        "Hiányos NAV számlalista; az időszak nem menthető.");
                // Each entry's raw XML is parsed again so that its own insDate can be read. The
                // time is parsed with the invariant culture, assumed to be UTC and kept in UTC. It
                // must lie within the window widened by 1 ms at each end. With an upper bound of
                // 12:00:00.000, an insDate of 12:00:00.001 passes and 12:00:00.002 throws. The
                // partner tax number must be exactly 8 ASCII digits and the invoice number must
                // not be blank.
                if (iktatas is not null)
                    foreach (var szamla in result.Szamlak)
                    {
                        var kivonat = NavValaszFeldolgozo.OlvasXml(szamla.NyersXml).Root
                            ?? throw new InvalidOperationException("Hiányzó NAV-kivonat.");
                        if (!DateTime.TryParse((kivonat.Elements()
                            .SingleOrDefault(e => e.Name.LocalName == "insDate")?.Value ?? ""),
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal
                            | System.Globalization.DateTimeStyles.AdjustToUniversal,
                            out DateTime iktatasIdo) || iktatasIdo < iktatas.Value.ToL.AddMilliseconds(-1)
                            || iktatasIdo > iktatas.Value.IgL.AddMilliseconds(1)
                            || szamla.PartnerAdoszam.Length != 8
                            || !szamla.PartnerAdoszam.All(char.IsAsciiDigit)
                            || string.IsNullOrWhiteSpace(szamla.Bizonylatszam))
                            throw new InvalidOperationException(
                                "Hibás NAV iktatási idő vagy számlaazonosító; az időszak nem menthető.");
                        // For outgoing lists, each entry must also pass NavKimenoSzamlaAzonossag
                        // against the own tax number. One failing entry rejects the whole page.
                        if (kimeno) NavKimenoSzamlaAzonossag.Ellenoriz(szamla, settings.TaxNumber);
                    }
                return result;
            },
            atengedes,
            token);

    /// <summary>
    /// Fetches one incoming invoice's data with the default archive. The batch index may be null.
    /// </summary>
    public static Task<NavBejovoSzamla> LekerdezBejovoSzamlatAsync(
        string szamlaszam, string beszallitoAdoszam, int? kotegIndex,
        NavKornyezet kornyezet,
        CancellationToken cancellationToken = default)
        => LekerdezBejovoSzamlatFuggosegekkelAsync(
            szamlaszam, beszallitoAdoszam, kotegIndex, kornyezet, cancellationToken,
            BejovoFuggosegek());

    /// <summary>
    /// Checks the environment, then builds the incoming filter once and discards it. Any exception
    /// that builder raises for the number, supplier tax number or batch index therefore surfaces
    /// before credentials are loaded or a client exists. The client is disposed when the call ends.
    /// </summary>
    internal static async Task<NavBejovoSzamla> LekerdezBejovoSzamlatFuggosegekkelAsync(
        string szamlaszam, string beszallitoAdoszam, int? kotegIndex,
        NavKornyezet kornyezet, CancellationToken token,
        NavBekuldoFuggosegek fuggosegek)
    {
        EllenorizLekerdezesiKornyezetet(kornyezet);
        NavKeresXmlKeszito.KeszitBejovoSzamlaszamLekerdezest(
            szamlaszam, beszallitoAdoszam, kotegIndex);
        token.ThrowIfCancellationRequested();
        NavSettings settings = fuggosegek.BeallitasBetolto(kornyezet);
        using HttpClient http = fuggosegek.HttpKliensLetrehozo(kornyezet);
        return await LekerdezBejovoReszletetAsync(
            settings, http, szamlaszam, beszallitoAdoszam, kotegIndex, token,
            archivum: Archivum(fuggosegek, settings.TaxNumber, kornyezet));
    }

    /// <summary>
    /// Builds the filter for the direction: outgoing filters ignore beszallitoAdoszam, and incoming
    /// filters use the supplier tax number and batch index. It posts a queryInvoiceData request
    /// with no partial hash, optionally archives the raw response, and parses it with
    /// NavBejovoSzamlaOlvaso using the trimmed invoice number. The caller's supplier tax number and
    /// batch index are passed to the parser unchanged. When vartTranzakcio is non-empty, the
    /// auditData transactionId in the response must match it exactly.
    /// </summary>
    private static async Task<NavBejovoSzamla> LekerdezBejovoReszletetAsync(
        NavSettings settings, HttpClient http,
        string szamlaszam, string beszallitoAdoszam, int? kotegIndex,
        CancellationToken token, string? vartTranzakcio = null,
        bool kimeno = false, NavBejovoValaszArchivum? archivum = null)
    {
        XElement szuro = kimeno
            ? NavKeresXmlKeszito.KeszitKimenoSzamlaszamLekerdezest(szamlaszam, kotegIndex)
            : NavKeresXmlKeszito.KeszitBejovoSzamlaszamLekerdezest(
                szamlaszam, beszallitoAdoszam, kotegIndex);
        token.ThrowIfCancellationRequested();
        XDocument request = CreateBasicRequest(
            "QueryInvoiceDataRequest", CreateRequestAuth(settings, null),
            settings, szuro);
        string? responseText = await PostXmlValaszTartositassalAsync(
            http, ApiUrl(http, "queryInvoiceData"), request, token,
            archivum == null ? null
            : (bytes, ct) => archivum.MentAsync("queryInvoiceData", bytes, ct)
            );
        // Checked again after the network call, so a cancel that arrives during the post stops the
        // method before parsing.
        token.ThrowIfCancellationRequested();
        XDocument response = ParseOkResponse("queryInvoiceData", responseText);
        if (kimeno) EllenorizLekerdezesKeresazonositojat(request, response);
        // A missing auditData or transactionId gives null, which differs from any non-empty
        // expected value, so the detail is rejected. That rejection also covers a response with no
        // audit data at all.
        if (!string.IsNullOrEmpty(vartTranzakcio)
            && response.Descendants().SingleOrDefault(e => e.Name.LocalName == "auditData")
            ?.Elements().SingleOrDefault(e => e.Name.LocalName == "transactionId")?.Value
            != vartTranzakcio)
            throw new InvalidOperationException(
                "A NAV-számla adatszolgáltatása közben megváltozott. A következő lista-frissítés után a részleteket újra lekérjük.");
        NavBejovoSzamla result = NavBejovoSzamlaOlvaso.Feldolgoz(
            response, szamlaszam.Trim(), beszallitoAdoszam, kotegIndex);
        // Outgoing details get the same identity check as outgoing list entries, this time on the
        // parsed invoice.
        if (kimeno) NavKimenoSzamlaAzonossag.Ellenoriz(result, settings.TaxNumber);
        return result;
    }

    /// <summary>
    /// Rejects the response when the request has no requestId or when the response header carries a
    /// different one, including a missing one. This ties each response to the signed request that
    /// was just sent.
    /// </summary>
    private static void EllenorizLekerdezesKeresazonositojat(
        XDocument request, XDocument response)
    {
        string? keres = RequestId(request);
        if (string.IsNullOrWhiteSpace(keres)
            || RequestId(response) != keres)
            throw new InvalidOperationException(
                "A NAV-válasz kérésazonosítója eltér az elküldött kérésétől.");
    }

    /// <summary>
    /// Normalizes the tax number first, only as a check; the 8-digit stem is derived again inside
    /// KeszitQueryTaxpayerKerest. The crypto self-test runs before credentials load.
    /// NavWorkflowKliens.LekerdezAdozotCsoporttalAsync calls the one-step lookup with whatever tax
    /// number it chooses, and every call reuses the same client and settings.
    /// </summary>
    public static async Task<NavAdozoAdatok> LekerdezAdozotAsync(
        string adoszam,
        NavKornyezet kornyezet,
        CancellationToken cancellationToken = default)
    {
        AdoszamTorzsszamLekerdezeshez(adoszam);
        NavKriptografia.CryptoSelfTest();
        NavSettings settings = BetoltNavBeallitasokat(kornyezet);
        using HttpClient http = LetrehozHttpKlienst(kornyezet);

        return await NavWorkflowKliens.LekerdezAdozotCsoporttalAsync(
            adoszam,
            (keresettAdoszam, token) => LekerdezAdozotEgyLepesbenAsync(
                http, settings, keresettAdoszam, token),
            cancellationToken);
    }

    /// <summary>
    /// One taxpayer lookup: it builds the request for the given number, posts it without an
    /// archive, requires a successful response and maps it with NavValaszFeldolgozo.
    /// </summary>
    private static async Task<NavAdozoAdatok> LekerdezAdozotEgyLepesbenAsync(
        HttpClient http, NavSettings settings, string adoszam,
        CancellationToken cancellationToken)
    {
        XDocument request = KeszitQueryTaxpayerKerest(settings, adoszam);
        string? responseText = await PostXmlAsync(http, ApiUrl(http, "queryTaxpayer"), request, cancellationToken);
        XDocument response = ParseOkResponse("queryTaxpayer", responseText);

        return FeldolgozQueryTaxpayerValaszt(response);
    }

    /// <summary>
    /// Only the 8-digit stem goes into the request body. For example, "11111111-2-33" queries
    /// "11111111".
    /// </summary>
    internal static XDocument KeszitQueryTaxpayerKerest(
        NavSettings settings, string adoszam)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        string torzsszam = AdoszamTorzsszamLekerdezeshez(adoszam);
        RequestAuth auth = CreateRequestAuth(settings, null);
        return CreateBasicRequest(
            "QueryTaxpayerRequest",
            auth,
            settings,
            NavKeresXmlKeszito.QueryTaxpayerTorzs(torzsszam));
    }

    /// <summary>
    /// Accepts only digits, hyphens and whitespace; any other character throws before digits are
    /// counted. After the separators are stripped, exactly 8 or 11 digits must remain, and the
    /// first 8 are returned. "11111111 2 33" gives "11111111", "1111111" with 7 digits throws, and
    /// an empty or all-space value throws.
    /// </summary>
    internal static string AdoszamTorzsszamLekerdezeshez(string? adoszam)
    {
        string value = (adoszam ?? "").Trim();
        if (value.Length == 0)
            throw new ArgumentException(
                "A NAV-adózólekérdezéshez adószám szükséges.", nameof(adoszam));
        // The pattern groups as (ch < '0' or ch > '9') and not a hyphen and not whitespace, so
        // each digit, hyphen or whitespace character passes.
        if (value.Any(ch => ch is < '0' or > '9' && ch != '-' && !char.IsWhiteSpace(ch)))
            throw new ArgumentException(
                "Az adószám csak számjegyeket, kötőjelet és szóközt tartalmazhat.", nameof(adoszam));
        string digits = new(value.Where(ch => ch is >= '0' and <= '9').ToArray());
        if (digits.Length != 8 && digits.Length != 11)
            throw new ArgumentException(
                "A NAV-lekérdezéshez az adószám első 8 számjegye vagy a teljes 11 számjegyű adószám szükséges.",
                nameof(adoszam));
        return digits[..8];
    }

    internal static NavAdozoAdatok FeldolgozQueryTaxpayerValaszt(XDocument valasz)
    {
        return NavValaszFeldolgozo.FeldolgozQueryTaxpayerValaszt(valasz);
    }

    /// <summary>
    /// Status check with no expected tax stem; it forwards to the full overload with a null
    /// vartAdotorzs.
    /// </summary>
    public static Task<NavTranzakcioVizsgalatEredmeny> LekerdezTranzakcioStatusztAsync(
        string transactionId,
        NavKornyezet kornyezet,
        CancellationToken cancellationToken = default)
        => LekerdezTranzakcioStatusztAsync(transactionId, kornyezet, null, cancellationToken);

    /// <summary>
    /// Rejects a blank id, runs the crypto self-test, then loads credentials and compares them with
    /// the optional expected tax stem before a client is created. The id is trimmed before it goes
    /// into the request and into the result. The auth block carries no partial hash. The raw
    /// response text is kept with the parsed document so that the result can include it.
    /// </summary>
    public static async Task<NavTranzakcioVizsgalatEredmeny> LekerdezTranzakcioStatusztAsync(
        string transactionId,
        NavKornyezet kornyezet,
        string? vartAdotorzs,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(transactionId))
            throw new ArgumentException("A NAV-tranzakció vizsgálatához transactionId szükséges.", nameof(transactionId));

        NavKriptografia.CryptoSelfTest();
        NavSettings settings = BetoltNavBeallitasokat(kornyezet);
        EllenorizHelyiCeghezTartozoHitelesitest(settings.TaxNumber, vartAdotorzs);
        using HttpClient http = LetrehozHttpKlienst(kornyezet);

        string transactionIdTisztit = transactionId.Trim();
        RequestAuth auth = CreateRequestAuth(settings);
        XDocument request = CreateBasicRequest(
            "QueryTransactionStatusRequest",
            auth,
            settings,
            NavKeresXmlKeszito.QueryTransactionStatusTorzs(transactionIdTisztit, false));
        string? responseText = await PostXmlAsync(
            http, ApiUrl(http, "queryTransactionStatus"), request, cancellationToken);
        XDocument response = ParseOkResponse("queryTransactionStatus", responseText);
        return FeldolgozTranzakcioVizsgalatValaszt(
            transactionIdTisztit, kornyezet, response, responseText);
    }

    /// <summary>
    /// Supplies the status parser with an upper-case normalizer and the validation message
    /// formatter used elsewhere in this class. Status values are therefore compared
    /// case-insensitively, and messages share one format.
    /// </summary>
    internal static NavTranzakcioVizsgalatEredmeny FeldolgozTranzakcioVizsgalatValaszt(
        string transactionId,
        NavKornyezet kornyezet,
        XDocument response,
        string valaszXml)
    {
        return NavValaszFeldolgozo.FeldolgozTranzakcioVizsgalatValaszt(
            transactionId, kornyezet, response, valaszXml,
            ertek => ertek.ToUpperInvariant(), KeszitValidaciosUzeneteket);
    }
    /// <summary>
    /// There is no explicit environment call here; BetoltNavBeallitasokat and LetrehozHttpKlienst
    /// each run the query environment check. Each page goes through QueryInvoiceDigestOldalAsync,
    /// which builds the request with KeszitQueryInvoiceDigestKerest and hands the successful
    /// response straight to the digest parser, without an archive.
    /// </summary>
    public static async Task<IReadOnlyList<NavSzamlaKivonat>> LekerdezKimenoSzamlaKivonatokatAsync(
        DateTime datumTol, DateTime datumIg, NavKornyezet kornyezet,
        Func<Task> lapozasKoztiAtengedes,
        CancellationToken cancellationToken = default)
    {
        EllenorizSzamlaKivonatIdoszakot(datumTol, datumIg);
        if (lapozasKoztiAtengedes is null)
            throw new ArgumentNullException(nameof(lapozasKoztiAtengedes));
        NavKriptografia.CryptoSelfTest();
        NavSettings settings = BetoltNavBeallitasokat(kornyezet);
        using HttpClient http = LetrehozHttpKlienst(kornyezet);
        return await NavWorkflowKliens.LapozSzamlaKivonatAsync(
            (oldal, token) => QueryInvoiceDigestOldalAsync(
                http, settings, datumTol, datumIg, oldal, token),
            lapozasKoztiAtengedes,
            cancellationToken);
    }

    /// <summary>
    /// KeszitQueryInvoiceDigestKerest repeats the period check and rejects page numbers below 1 for
    /// every page it builds.
    /// </summary>
    private static async Task<NavSzamlaKivonatOldal> QueryInvoiceDigestOldalAsync(
        HttpClient http, NavSettings settings,
        DateTime datumTol, DateTime datumIg, int oldal,
        CancellationToken cancellationToken)
    {
        XDocument request = KeszitQueryInvoiceDigestKerest(
            settings, datumTol, datumIg, oldal);
        string? responseText = await PostXmlAsync(
            http, ApiUrl(http, "queryInvoiceDigest"), request, cancellationToken);
        return FeldolgozQueryInvoiceDigestValaszt(
            ParseOkResponse("queryInvoiceDigest", responseText));
    }

    /// <summary>
    /// Fetches one outgoing invoice by trimmed number. An empty expected technical user is passed
    /// to the response parser.
    /// </summary>
    public static async Task<NavSzamlaKivonat> LekerdezKimenoSzamlaKivonatotAsync(
        string bizonylatszam,
        NavKornyezet kornyezet,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(bizonylatszam))
            throw new ArgumentException("A közvetlen NAV-számlalekérdezéshez számlaszám szükséges.",
                nameof(bizonylatszam));
        NavKriptografia.CryptoSelfTest();
        NavSettings settings = BetoltNavBeallitasokat(kornyezet);
        using HttpClient http = LetrehozHttpKlienst(kornyezet);
        return await QueryInvoiceDataKivonatAsync(
            http, settings, bizonylatszam.Trim(), "", cancellationToken);
    }

    /// <summary>
    /// Uses the environment that is currently active in the stored settings. The other arguments
    /// pass through unchanged.
    /// </summary>
    public static Task<NavTesztBekuldesEredmeny> BekuldEsKovetAsync(
        DataSet adatbazis,
        string bizonylatszam,
        Action<NavTesztBekuldesElokeszites>? bekuldesElokeszitve = null,
        Action<NavTesztStatuszValtozas>? statuszValtozott = null,
        int maximumStatuszLekerdezes = 600,
        CancellationToken cancellationToken = default,
        Action<NavTesztBekuldesKeres>? bekuldesKeresTartositando = null,
        Action<NavTesztManageValasz>? manageValaszErkezett = null)
        => BekuldEsKovetAsync(
        adatbazis, bizonylatszam,
        NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet(),
        bekuldesElokeszitve, statuszValtozott,
        maximumStatuszLekerdezes, cancellationToken,
        bekuldesKeresTartositando, manageValaszErkezett);

    /// <summary>
    /// Uses the production dependencies with no archive root, so manageInvoice traffic goes only to
    /// the persistence callbacks and never to the incoming archive.
    /// </summary>
    public static async Task<NavTesztBekuldesEredmeny> BekuldEsKovetAsync(
        DataSet adatbazis,
        string bizonylatszam,
        NavKornyezet kornyezet,
        Action<NavTesztBekuldesElokeszites>? bekuldesElokeszitve = null,
        Action<NavTesztStatuszValtozas>? statuszValtozott = null,
        int maximumStatuszLekerdezes = 600,
        CancellationToken cancellationToken = default,
        Action<NavTesztBekuldesKeres>? bekuldesKeresTartositando = null,
        Action<NavTesztManageValasz>? manageValaszErkezett = null)
        => await BekuldEsKovetFuggosegekkelAsync(
            adatbazis, bizonylatszam, kornyezet, bekuldesElokeszitve,
            statuszValtozott, maximumStatuszLekerdezes, cancellationToken,
            new NavBekuldoFuggosegek(BetoltNavBeallitasokat, null, LetrehozHttpKlienst),
            bekuldesKeresTartositando, manageValaszErkezett);

    /// <summary>
    /// Submits one invoice and follows it to a final status. Before any work runs, the DataSet,
    /// number, technical lock, environment, polling limit and issuer snapshot are checked.
    /// Callbacks are wrapped before any Task.Run, while the current thread is still the caller's
    /// thread. Credentials are loaded on a worker thread. The invoice data is read from the DataSet
    /// on the calling thread. The XML build, token exchange, send and status polling then run on a
    /// worker thread, driven by NavWorkflowKliens.BekuldEsKovetAsync, which decides when each
    /// delegate runs.
    /// </summary>
    internal static async Task<NavTesztBekuldesEredmeny> BekuldEsKovetFuggosegekkelAsync(
        DataSet adatbazis, string bizonylatszam, NavKornyezet kornyezet,
        Action<NavTesztBekuldesElokeszites>? bekuldesElokeszitve,
        Action<NavTesztStatuszValtozas>? statuszValtozott,
        int maximumStatuszLekerdezes, CancellationToken cancellationToken,
        NavBekuldoFuggosegek fuggosegek,
        Action<NavTesztBekuldesKeres>? bekuldesKeresTartositando = null,
        Action<NavTesztManageValasz>? manageValaszErkezett = null)
    {
        if (adatbazis is null) throw new ArgumentNullException(nameof(adatbazis));
        if (string.IsNullOrWhiteSpace(bizonylatszam))
            throw new ArgumentException("A NAV-beküldéshez számlaszám szükséges.", nameof(bizonylatszam));
        // A number locked for technical NAV settlement is refused here, and the lock is checked
        // again just before sending.
        if (NavTranzakcioKezelo.SzamlaTechnikaiNavRendezesZarolt(adatbazis, bizonylatszam))
            throw new InvalidOperationException(
                "A számla technikai NAV-rendezés miatt zárolt; manageInvoice beküldés nem indítható.");
        EllenorizBekuldesiKornyezetet(kornyezet);
        EllenorizMaximumStatuszLekerdezest(maximumStatuszLekerdezes);

        // The header row must carry an issuer snapshot recorded at issue time, otherwise nothing
        // is built or sent.
        DataRow fejlec = LeltarSzamlaNavAdatKeszito.KeresSzamlaFejlecet(adatbazis, bizonylatszam);
        if (!SzamlaPillanatkepFejlecOlvaso.VanRogzitettPillanatkep(fejlec))
            throw new InvalidOperationException(
                "A számlához nincs rögzített kiállításkori kibocsátó. A NAV-beküldés nem indítható.");

        // Minden felhasználói visszahívás a hívó szálán fut.
        var hivo = new HivoSzalKapu();
        // HivoSzalKapu captures the synchronization context and thread id at construction, so it
        // has to be created here, before the first await or Task.Run moves work off the caller.
        bekuldesElokeszitve = hivo.Callback(bekuldesElokeszitve);
        statuszValtozott = hivo.Callback(statuszValtozott);
        bekuldesKeresTartositando = hivo.Callback(bekuldesKeresTartositando);
        manageValaszErkezett = hivo.Callback(manageValaszErkezett);

        // The cancellation token here only stops the task from starting; a cancel after the lambda
        // starts does not interrupt credential loading.
        NavSettings settings = await Task.Run(() =>
        {
            NavKriptografia.CryptoSelfTest();
            return fuggosegek.BeallitasBetolto(kornyezet);
        }, cancellationToken);
        // KeszitSzamlaAdatokat reads the DataSet outside Task.Run, so the table is read only on
        // the calling thread.
        LeltarNavSzamlaAdatok szamlaAdatok = LeltarSzamlaNavAdatKeszito.KeszitSzamlaAdatokat(
            adatbazis, bizonylatszam, fejlec, null, default);

        return await Task.Run(async () =>
        {
            LeltarNavSzamla szamla = LeltarSzamlaNavAdatKeszito.Keszit(szamlaAdatok);
            // Serialized without formatting, so the Base64 payload and the partial hash below are
            // computed over exactly the bytes that are sent.
            string invoiceData = szamla.InvoiceData.ToString(SaveOptions.DisableFormatting);
            string invoiceBase64 = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(invoiceData));
            using HttpClient http = fuggosegek.HttpKliensLetrehozo(kornyezet);
            // The partial hash is the SHA3-512 hex of the operation name followed by the Base64
            // invoice. It is fixed once per submission and goes into every auth block the workflow
            // asks for.
            string partialHash = NavKriptografia.Sha3_512Hex(
                szamla.InvoiceOperation + invoiceBase64);

            NavWorkflowKovetesiEredmeny eredmeny = await NavWorkflowKliens.BekuldEsKovetAsync(
                szamla.InvoiceOperation,
                false,
                token => RequestExchangeTokenAsync(http, settings, token),
                () => CreateRequestAuth(settings, partialHash),
                () =>
                {
                    // The lock check runs through hivo.Futtat on the caller's context just before
                    // sending, so a lock set after the submission started still blocks the
                    // manageInvoice call. Its exception reaches the worker with the original
                    // stack.
                    hivo.Futtat(() =>
                    {
                        if (NavTranzakcioKezelo.SzamlaTechnikaiNavRendezesZarolt(
                            adatbazis, bizonylatszam))
                            throw new InvalidOperationException(
                                "A számla technikai NAV-rendezés miatt zárolt; manageInvoice beküldés nem indítható.");
                    });
                },
                auth => bekuldesElokeszitve?.Invoke(new NavTesztBekuldesElokeszites(
                    auth.RequestId, settings.TechnicalUser,
                    szamla.InvoiceOperation, kornyezet)),
                (exchangeToken, auth, token) => SendInvoiceAsync(
                    http, settings, exchangeToken, invoiceBase64,
                    szamla.InvoiceOperation, auth, bekuldesKeresTartositando,
                    manageValaszErkezett, token),
                (bekuldes, auth) => statuszValtozott?.Invoke(new NavTesztStatuszValtozas(
                    bekuldes.TransactionId,
                    szamla.InvoiceOperation, "BEKÜLDVE", null,
                    bekuldes.ValaszXml,
                    requestId: auth.RequestId)),
                (transactionId, muvelet, technikai, kezdoAllapot, workflowStatusz, maximum, token) =>
                    KovetWorkflowAsync(http, settings, transactionId, muvelet, technikai,
                        kezdoAllapot, workflowStatusz, maximum, token),
                WorkflowStatuszCallback(statuszValtozott),
                maximumStatuszLekerdezes,
                cancellationToken);

            // Converts the workflow result field by field into the public result type.
            return AtalakitKovetesiEredmenyt(eredmeny);
        }, cancellationToken);
    }

    /// <summary>
    /// Defaults to a single status query, unlike the 600 used for invoice submission; callers can
    /// raise it within the limit that EllenorizMaximumStatuszLekerdezest allows.
    /// </summary>
    public static async Task<NavTesztBekuldesEredmeny> BekuldTechnikaiErvenytelenitestAsync(
        string bizonylatszam,
        string indok,
        NavKornyezet kornyezet,
        Action<NavTesztBekuldesElokeszites>? bekuldesElokeszitve = null,
        Action<NavTesztStatuszValtozas>? statuszValtozott = null,
        int maximumStatuszLekerdezes = 1,
        CancellationToken cancellationToken = default,
        Action<NavTesztBekuldesKeres>? bekuldesKeresTartositando = null,
        Action<NavTesztManageValasz>? manageValaszErkezett = null)
        => await BekuldTechnikaiErvenytelenitestFuggosegekkelAsync(
            bizonylatszam, indok, kornyezet, bekuldesElokeszitve, statuszValtozott,
            maximumStatuszLekerdezes, cancellationToken,
            new NavBekuldoFuggosegek(BetoltNavBeallitasokat, null, LetrehozHttpKlienst),
            bekuldesKeresTartositando, manageValaszErkezett);

    /// <summary>
    /// The reason is trimmed first and may then be at most 1024 characters, so surrounding
    /// whitespace does not count toward the limit. The environment rules match those for
    /// submission. The operation is fixed to "ANNUL", the technical flag passed to the workflow is
    /// true, and the pre-send hook does nothing because this path reads no database lock.
    /// </summary>
    internal static async Task<NavTesztBekuldesEredmeny>
        BekuldTechnikaiErvenytelenitestFuggosegekkelAsync(
            string bizonylatszam, string indok, NavKornyezet kornyezet,
        Action<NavTesztBekuldesElokeszites>? bekuldesElokeszitve,
        Action<NavTesztStatuszValtozas>? statuszValtozott,
        int maximumStatuszLekerdezes, CancellationToken cancellationToken,
        NavBekuldoFuggosegek fuggosegek,
        Action<NavTesztBekuldesKeres>? bekuldesKeresTartositando = null,
        Action<NavTesztManageValasz>? manageValaszErkezett = null)
    {
        if (string.IsNullOrWhiteSpace(bizonylatszam))
            throw new ArgumentException("A NAV technikai érvénytelenítéshez számlaszám szükséges.", nameof(bizonylatszam));
        if (string.IsNullOrWhiteSpace(indok))
            throw new ArgumentException("A NAV technikai érvénytelenítés indoka kötelező.", nameof(indok));
        string tisztaIndok = indok.Trim();
        if (tisztaIndok.Length > 1024)
            throw new ArgumentOutOfRangeException(nameof(indok), "A NAV technikai érvénytelenítés indoka legfeljebb 1024 karakter lehet.");
        EllenorizBekuldesiKornyezetet(kornyezet);
        EllenorizMaximumStatuszLekerdezest(maximumStatuszLekerdezes);
        var hivo = new HivoSzalKapu();
        bekuldesElokeszitve = hivo.Callback(bekuldesElokeszitve);
        statuszValtozott = hivo.Callback(statuszValtozott);
        bekuldesKeresTartositando = hivo.Callback(bekuldesKeresTartositando);
        manageValaszErkezett = hivo.Callback(manageValaszErkezett);

        return await Task.Run(async () =>
        {
            NavKriptografia.CryptoSelfTest();
            NavSettings settings = fuggosegek.BeallitasBetolto(kornyezet);
            string muvelet = "ANNUL";
            // The annulment XML carries the UTC time of this moment. It is serialized once without
            // formatting, and both the Base64 payload and the partial hash come from that single
            // string.
            string annulmentXml = KeszitTechnikaiErvenytelenitesXml(
                bizonylatszam.Trim(), tisztaIndok, DateTime.UtcNow)
                .ToString(SaveOptions.DisableFormatting);
            string annulmentBase64 = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(annulmentXml));
            using HttpClient http = fuggosegek.HttpKliensLetrehozo(kornyezet);
            string partialHash = NavKriptografia.Sha3_512Hex(
                muvelet + annulmentBase64);
            NavWorkflowKovetesiEredmeny eredmeny =
                await NavWorkflowKliens.BekuldEsKovetAsync(
                    muvelet,
                    true,
                    token => RequestExchangeTokenAsync(http, settings, token),
                    () => CreateRequestAuth(settings, partialHash),
                    () => { },
                    auth => bekuldesElokeszitve?.Invoke(new NavTesztBekuldesElokeszites(
                        auth.RequestId, settings.TechnicalUser, muvelet, kornyezet)),
                    (exchangeToken, auth, token) => SendAnnulmentAsync(
                        http, settings, exchangeToken, annulmentBase64,
                        auth, bekuldesKeresTartositando, manageValaszErkezett, token),
                    (bekuldes, auth) => statuszValtozott?.Invoke(
                        new NavTesztStatuszValtozas(
                            bekuldes.TransactionId, muvelet, "BEKÜLDVE", null,
                            bekuldes.ValaszXml, requestId: auth.RequestId)),
                    (transactionId, workflowMuvelet, technikai, kezdoAllapot,
                        workflowStatusz, maximum, token) =>
                        KovetWorkflowAsync(http, settings, transactionId, workflowMuvelet,
                            technikai, kezdoAllapot, workflowStatusz, maximum, token),
                    WorkflowStatuszCallback(statuszValtozott),
                    maximumStatuszLekerdezes,
                    cancellationToken);
            return AtalakitKovetesiEredmenyt(eredmeny);
        }, cancellationToken);
    }

    /// <summary>
    /// Thin wrapper over NavKeresXmlKeszito, with the time given as a parameter instead of being
    /// read inside.
    /// </summary>
    internal static XDocument KeszitTechnikaiErvenytelenitesXml(
        string bizonylatszam, string indok, DateTime idopontUtc)
    {
        return NavKeresXmlKeszito.KeszitTechnikaiErvenytelenitesXml(
            bizonylatszam, indok, idopontUtc);
    }

    /// <summary>
    /// Recovery in the active environment with an empty operation, which NavWorkflowKliens then
    /// treats as a non-annulment search.
    /// </summary>
    public static Task<NavTesztHelyreallitasEredmeny> KeresSzamlaTranzakciotAsync(
        string bizonylatszam, string requestId, string vartTechnicalUser,
        CancellationToken cancellationToken = default)
        => KeresSzamlaTranzakciotAsync(
        bizonylatszam, requestId, vartTechnicalUser,
        NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet(), cancellationToken);

    public static Task<NavTesztHelyreallitasEredmeny> KeresSzamlaTranzakciotAsync(
        string bizonylatszam, string requestId, string vartTechnicalUser,
        NavKornyezet kornyezet,
        CancellationToken cancellationToken = default)
        => KeresSzamlaTranzakciotAsync(
        bizonylatszam, requestId, vartTechnicalUser, "", kornyezet, cancellationToken);

    public static async Task<NavTesztHelyreallitasEredmeny> KeresSzamlaTranzakciotAsync(
        string bizonylatszam, string requestId, string vartTechnicalUser,
        string muvelet, NavKornyezet kornyezet,
        CancellationToken cancellationToken = default)
        => await KeresSzamlaTranzakciotFuggosegekkelAsync(
            bizonylatszam, requestId, vartTechnicalUser, muvelet, kornyezet,
            cancellationToken, new NavBekuldoFuggosegek(
                BetoltNavBeallitasokat, null, LetrehozHttpKlienst));

    /// <summary>
    /// Locates the NAV transaction of an earlier send from its invoice number and requestId. The
    /// operation is trimmed and compared with "ANNUL" ignoring case to choose annulment mode; a
    /// null operation counts as empty. NavWorkflowKliens drives the search with four delegates: a
    /// direct invoice-data lookup, paged transaction lists for a time window, a check whether a
    /// transaction carried this invoice, and the conversion of a requestId to its UTC time. Only
    /// the transaction id and the response XML are passed back.
    /// </summary>
    internal static async Task<NavTesztHelyreallitasEredmeny> KeresSzamlaTranzakciotFuggosegekkelAsync(
        string bizonylatszam, string requestId, string? vartTechnicalUser,
        string muvelet, NavKornyezet kornyezet, CancellationToken cancellationToken,
        NavBekuldoFuggosegek fuggosegek)
    {
        if (string.IsNullOrWhiteSpace(bizonylatszam))
            throw new ArgumentException("A NAV-helyreállításhoz számlaszám szükséges.", nameof(bizonylatszam));
        EllenorizLekerdezesiKornyezetet(kornyezet);

        return await Task.Run(async () =>
        {
            NavKriptografia.CryptoSelfTest();
            NavSettings settings = fuggosegek.BeallitasBetolto(kornyezet);
            using HttpClient http = fuggosegek.HttpKliensLetrehozo(kornyezet);
            bool annulalas = string.Equals(
                (muvelet ?? "").Trim(), "ANNUL", StringComparison.OrdinalIgnoreCase);
            NavWorkflowHelyreallitasEredmeny eredmeny =
                await NavWorkflowKliens.KeresSzamlaTranzakciotAsync(
                    bizonylatszam, requestId, vartTechnicalUser,
                    annulalas,
                    (szamlaszam, technikaiUser, token) => QueryInvoiceDataKivonatAsync(
                        http, settings, szamlaszam, technikaiUser, token),
                    (oldal, tol, ig, token) => QueryTransactionListOldalAsync(
                        http, settings, oldal, tol, ig, token),
                    (transactionId, szamlaszam, token) => TransactionTartalmazzaSzamlatAsync(
                        http, settings, transactionId, szamlaszam, token),
                    RequestIdIdopontUtc,
                    cancellationToken);

            return new NavTesztHelyreallitasEredmeny(eredmeny.TransactionId, eredmeny.ValaszXml);
        }, cancellationToken);
    }

    /// <summary>
    /// Follows an existing transaction in the active environment with up to 600 status queries by
    /// default.
    /// </summary>
    public static Task<NavTesztBekuldesEredmeny> KovetAsync(
        string transactionId,
        string muvelet,
        Action<NavTesztStatuszValtozas>? statuszValtozott = null,
        int maximumStatuszLekerdezes = 600,
        CancellationToken cancellationToken = default)
        => KovetAsync(transactionId, muvelet,
            NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet(),
            statuszValtozott, maximumStatuszLekerdezes, cancellationToken);

    public static async Task<NavTesztBekuldesEredmeny> KovetAsync(
        string transactionId,
        string muvelet,
        NavKornyezet kornyezet,
        Action<NavTesztStatuszValtozas>? statuszValtozott = null,
        int maximumStatuszLekerdezes = 600,
        CancellationToken cancellationToken = default)
        => await KovetFuggosegekkelAsync(
            transactionId, muvelet, kornyezet, statuszValtozott,
            maximumStatuszLekerdezes, cancellationToken,
            new NavBekuldoFuggosegek(BetoltNavBeallitasokat, null, LetrehozHttpKlienst));

    /// <summary>
    /// The polling limit is checked before the environment. The operation is trimmed and
    /// upper-cased for reporting, and "ANNUL" in any case sets the technical flag. The starting
    /// state is empty, so the first status read is the first reported change.
    /// </summary>
    internal static async Task<NavTesztBekuldesEredmeny> KovetFuggosegekkelAsync(
        string transactionId, string muvelet, NavKornyezet kornyezet,
        Action<NavTesztStatuszValtozas>? statuszValtozott,
        int maximumStatuszLekerdezes, CancellationToken cancellationToken,
        NavBekuldoFuggosegek fuggosegek)
    {
        if (string.IsNullOrWhiteSpace(transactionId))
            throw new ArgumentException("A NAV-státusz követéséhez transactionId szükséges.", nameof(transactionId));
        NavWorkflowKliens.EllenorizMaximumStatuszLekerdezest(maximumStatuszLekerdezes);
        EllenorizLekerdezesiKornyezetet(kornyezet);
        var hivo = new HivoSzalKapu();
        statuszValtozott = hivo.Callback(statuszValtozott);

        return await Task.Run(async () =>
        {
            NavKriptografia.CryptoSelfTest();
            NavSettings settings = fuggosegek.BeallitasBetolto(kornyezet);
            using HttpClient http = fuggosegek.HttpKliensLetrehozo(kornyezet);
            NavWorkflowKovetesiEredmeny eredmeny = await KovetWorkflowAsync(
                http, settings, transactionId.Trim(),
                (muvelet ?? "").Trim().ToUpperInvariant(),
                string.Equals((muvelet ?? "").Trim(), "ANNUL",
                    StringComparison.OrdinalIgnoreCase),
                "", WorkflowStatuszCallback(statuszValtozott),
                maximumStatuszLekerdezes, cancellationToken);
            return AtalakitKovetesiEredmenyt(eredmeny);
        }, cancellationToken);
    }

    /// <summary>
    /// Adapts the status follow-up to NavWorkflowKliens.KovetAsync. Every poll goes through
    /// QueryTransactionStatusAsync on the shared client and settings, and each poll has a new
    /// requestId.
    /// </summary>
    private static Task<NavWorkflowKovetesiEredmeny> KovetWorkflowAsync(
        HttpClient http, NavSettings settings, string transactionId,
        string muvelet, bool technikaiErvenytelenites, string kezdoAllapot,
        Action<NavWorkflowStatuszValtozas>? statuszValtozott,
        int maximumStatuszLekerdezes, CancellationToken cancellationToken)
        => NavWorkflowKliens.KovetAsync(
            transactionId, muvelet, technikaiErvenytelenites, kezdoAllapot,
            statuszValtozott, maximumStatuszLekerdezes,
            (id, token) => QueryTransactionStatusAsync(http, settings, id, token),
            cancellationToken: cancellationToken);

    /// <summary>
    /// Maps workflow status changes to the public type. The fifth constructor slot, which holds the
    /// manageInvoice response in the "BEKÜLDVE" report, stays null here, and the status response
    /// goes in the sixth slot.
    /// </summary>
    private static Action<NavWorkflowStatuszValtozas>? WorkflowStatuszCallback(
        Action<NavTesztStatuszValtozas>? statuszValtozott)
        => statuszValtozott is null ? null
            : valtozas => statuszValtozott(new NavTesztStatuszValtozas(
                valtozas.TransactionId, valtozas.Muvelet, valtozas.Allapot,
                valtozas.ValidaciosUzenetek, null, valtozas.StatuszValaszXml));

    private static NavTesztBekuldesEredmeny AtalakitKovetesiEredmenyt(
        NavWorkflowKovetesiEredmeny eredmeny)
        => new(eredmeny.TransactionId, eredmeny.Muvelet, eredmeny.Allapot,
            eredmeny.Vegleges, eredmeny.ValidaciosUzenetek, eredmeny.StatuszValaszXml);

    // A visszahívásokat a létrehozó szál szinkronizációs környezetén futtatja.
    private sealed class HivoSzalKapu
    {
        /// <summary>
        /// Null when the creating thread has no synchronization context; Futtat then runs callbacks
        /// directly on whatever thread invokes them.
        /// </summary>
        private readonly System.Threading.SynchronizationContext? _kornyezet
            = System.Threading.SynchronizationContext.Current;
        private readonly int _szalId = Environment.CurrentManagedThreadId;

        /// <summary>
        /// Wraps a callback so that each invocation goes through Futtat. A null callback stays
        /// null, so the call sites' null-conditional invokes still skip it.
        /// </summary>
        internal Action<T>? Callback<T>(Action<T>? callback)
            => callback is null
                ? null
                : adat => Futtat(() => callback(adat));

        /// <summary>
        /// Runs the action inline on the creating thread or when there is no context, which avoids
        /// sending to the same context and blocking on it. Otherwise it sends the action
        /// synchronously to the captured context and waits for it.
        /// </summary>
        internal void Futtat(Action muvelet)
        {
            if (_kornyezet is null
                || Environment.CurrentManagedThreadId == _szalId) { muvelet(); return; }
            // The exception is caught on the context's thread and stored, so that the awaiting
            // worker receives it instead of the UI loop.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo? hiba = null;
            _kornyezet.Send(_ =>
            {
                try { muvelet(); }
                catch (Exception ex) { hiba = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
            }, null);
            // ExceptionDispatchInfo rethrows on the worker with the original stack trace intact.
            hiba?.Throw();
        }
    }

    /// <summary>
    /// Exposes the polling delay schedule of NavWorkflowKliens for a given query number.
    /// </summary>
    internal static TimeSpan StatuszLekerdezesVarakozasa(int lekerdezesSorszama)
        => NavWorkflowKliens.StatuszLekerdezesVarakozasa(lekerdezesSorszama);

    private static void EllenorizMaximumStatuszLekerdezest(int ertek)
        => NavWorkflowKliens.EllenorizMaximumStatuszLekerdezest(ertek);

    /// <summary>
    /// Only calendar dates count; times of day are dropped. Equal dates are allowed, and a
    /// difference of at most 34 days covers 35 calendar days inclusive. Day 1 to day 35 passes, and
    /// day 1 to day 36 has a difference of 35 and throws.
    /// </summary>
    internal static void EllenorizSzamlaKivonatIdoszakot(DateTime datumTol, DateTime datumIg)
    {
        DateTime kezdo = datumTol.Date, zaro = datumIg.Date;
        if (zaro < kezdo)
            throw new ArgumentException(
                "A NAV számlakivonat kezdődátuma nem lehet későbbi a záródátumnál.");
        if ((zaro - kezdo).TotalDays > 34)
            throw new ArgumentOutOfRangeException(nameof(datumIg),
                "Egy NAV számlakivonat-lekérdezés legfeljebb 35 naptári napot foghat át.");
    }

    /// <summary>
    /// Builds one outgoing digest request. Null settings, an invalid period or a page number below
    /// 1 throw before any auth is created.
    /// </summary>
    internal static XDocument KeszitQueryInvoiceDigestKerest(
        NavSettings settings, DateTime datumTol, DateTime datumIg, int oldal)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        EllenorizSzamlaKivonatIdoszakot(datumTol, datumIg);
        if (oldal <= 0) throw new ArgumentOutOfRangeException(nameof(oldal));
        RequestAuth auth = CreateRequestAuth(settings);
        return CreateBasicRequest(
            "QueryInvoiceDigestRequest", auth, settings,
            NavKeresXmlKeszito.QueryInvoiceDigestTorzs(datumTol, datumIg, oldal));
    }

    internal static NavSzamlaKivonatOldal FeldolgozQueryInvoiceDigestValaszt(
        XDocument valasz)
        => NavValaszFeldolgozo.FeldolgozQueryInvoiceDigestValaszt(valasz);

    /// <summary>
    /// User builds may query only the live system; other builds may query any environment.
    /// </summary>
    private static void EllenorizLekerdezesiKornyezetet(NavKornyezet kornyezet)
    {
        if (LeltarProgramValtozatKezelo.Felhasznaloi && kornyezet != NavKornyezet.Eles)
            throw new InvalidOperationException(
                "A felhasználói LELTÁR kizárólag az ÉLES NAV-rendszert érheti el.");
    }

    /// <summary>
    /// Submission rules are stricter than query rules: a user build may send only to live, and a
    /// non-user build may never send to live.
    /// </summary>
    private static void EllenorizBekuldesiKornyezetet(NavKornyezet kornyezet)
    {
        if (LeltarProgramValtozatKezelo.Felhasznaloi)
        {
            if (kornyezet != NavKornyezet.Eles)
                throw new InvalidOperationException(
                    "A felhasználói LELTÁR csak az ÉLES NAV-rendszerbe küldhet.");
            return;
        }
        if (kornyezet == NavKornyezet.Eles)
            throw new InvalidOperationException(
                "A fejlesztői LELTÁR-ból ÉLES NAV-beküldés tiltott. " +
                "Az éles rendszer ebben a kiadásban csak lekérdezhető.");
    }

    /// <summary>
    /// The environment check repeats here, so this factory cannot produce a client for a forbidden
    /// environment even when called directly. The base address is the live or the test v3 service
    /// root passed through NavAlapCim.Cim. Requests time out after 30 seconds and ask for XML
    /// responses.
    /// </summary>
    private static HttpClient LetrehozHttpKlienst(NavKornyezet kornyezet)
    {
        EllenorizLekerdezesiKornyezetet(kornyezet);
        return new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
            BaseAddress = NavAlapCim.Cim(new Uri(
                kornyezet == NavKornyezet.Eles
                    ? "https://api.onlineszamla.nav.gov.hu/invoiceService/v3/"
                    : "https://api-test.onlineszamla.nav.gov.hu/invoiceService/v3/")),
            DefaultRequestHeaders =
            {
                Accept = { new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml") }
            }
        };
    }

    /// <summary>
    /// The default archive root is the NAV-bejovo-nyers folder under the local data directory,
    /// unless the caller names another root.
    /// </summary>
    internal static NavBekuldoFuggosegek BejovoFuggosegek(string? archivumGyoker = null)
        => new(BetoltNavBeallitasokat, null, LetrehozHttpKlienst)
        {
            BejovoArchivumGyoker = archivumGyoker
                ?? Path.Combine(LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt, "NAV-bejovo-nyers")
        };

    /// <summary>
    /// Checks the environment before reading stored credentials, so credentials for a forbidden
    /// environment are never loaded.
    /// </summary>
    private static NavSettings BetoltNavBeallitasokat(NavKornyezet kornyezet)
    {
        EllenorizLekerdezesiKornyezetet(kornyezet);
        return NavHitelesitesiAdatTarolo.BetoltNavSettings(kornyezet);
    }

    /// <summary>
    /// The operation name is resolved against the client's base address, so the base must end in a
    /// slash. Leading slashes are trimmed because an absolute path would replace the base path.
    /// With a base ending in /v3/, "queryTaxpayer" resolves to /v3/queryTaxpayer, but
    /// "/queryTaxpayer" would resolve to /queryTaxpayer at the host root.
    /// </summary>
    private static string ApiUrl(HttpClient http, string muvelet)
    {
        if (http?.BaseAddress is null)
            throw new InvalidOperationException("A NAV API alapcíme nincs beállítva.");
        return new Uri(http.BaseAddress, (muvelet ?? "").TrimStart('/')).ToString();
    }

    /// <summary>
    /// A null expected stem skips the check. Otherwise the two values are compared as exact
    /// strings, with no trimming and no digit extraction.
    /// </summary>
    private static void EllenorizHelyiCeghezTartozoHitelesitest(
        string adotorzs, string? vartAdotorzs)
    {
        if (vartAdotorzs is not null && adotorzs != vartAdotorzs)
            throw new InvalidOperationException(
                "A NAV technikai felhasználó adószáma eltér az aktív adatbázis " +
                "kibocsátójának adótörzsétől. Ellenőrizd a NAV kapcsolat beállításait.");
    }

    /// <summary>
    /// Lists every missing issuer field in one message instead of stopping at the first. It then
    /// requires a full tax number of 8 digits, a VAT code from 1 to 5 and 2 county digits.
    /// TryParseFullTaxNumber accepts any Unicode digit, so the ASCII checks here reject non-ASCII
    /// digits. "11111111-2-33" returns the parts 11111111, 2 and 33, while "11111111-6-33" throws
    /// because 6 is out of range.
    /// </summary>
    internal static TaxNumberParts EllenorizKibocsatot(SupplierSettings? kibocsato)
    {
        if (kibocsato is null)
            throw new InvalidOperationException(
                "A NAV-beküldés nem indítható: a számlakibocsátó adatai nincsenek beállítva.");

        var hianyzok = new List<string>();
        if (string.IsNullOrWhiteSpace(kibocsato.Nev)) hianyzok.Add("név");
        if (string.IsNullOrWhiteSpace(kibocsato.Iranyitoszam)) hianyzok.Add("irányítószám");
        if (string.IsNullOrWhiteSpace(kibocsato.Varos)) hianyzok.Add("város");
        if (string.IsNullOrWhiteSpace(kibocsato.Cim)) hianyzok.Add("cím");
        if (string.IsNullOrWhiteSpace(kibocsato.Adoszam)) hianyzok.Add("teljes adószám");
        if (hianyzok.Count > 0)
            throw new InvalidOperationException(
                "A NAV-beküldés nem indítható, mert a Számlakibocsátó adatai közül hiányzik: " +
                string.Join(", ", hianyzok) +
                ". A számla helyben rögzítve marad; a Beállítások → Számlakibocsátó adatai mentése után a program újra megkísérli a küldést.");

        if (!TryParseFullTaxNumber(kibocsato.Adoszam, out TaxNumberParts kibocsatoAdo)
            || kibocsatoAdo.TaxpayerId.Length != 8
            || !kibocsatoAdo.TaxpayerId.All(AsciiSzamjegy)
            || kibocsatoAdo.VatCode.Length != 1
            || kibocsatoAdo.VatCode[0] is < '1' or > '5'
            || kibocsatoAdo.CountyCode.Length != 2
            || !kibocsatoAdo.CountyCode.All(AsciiSzamjegy))
            throw new InvalidOperationException(
                "A NAV-beküldés nem indítható: a számlakibocsátó teljes adószáma hibás. " +
                "A várt alak 12345678-1-12; az áfakód csak 1 és 5 közötti szám lehet. " +
                "A számla helyben rögzítve marad.");

        return kibocsatoAdo;
    }

    private static bool AsciiSzamjegy(char karakter) => karakter is >= '0' and <= '9';

    /// <summary>
    /// Requests a one-time exchange token with an auth that has no partial hash. An empty
    /// encodedExchangeToken throws with the NAV error text. A present token is decrypted with the
    /// exchange key from the credentials before it is returned.
    /// </summary>
    private static async Task<string> RequestExchangeTokenAsync(HttpClient http, NavSettings settings,
        CancellationToken cancellationToken)
    {
        RequestAuth auth = CreateRequestAuth(settings);

        XDocument request = CreateBasicRequest("TokenExchangeRequest", auth, settings);
        string? responseText = await PostXmlAsync(http, ApiUrl(http, "tokenExchange"), request, cancellationToken);
        XDocument response = ParseOkResponse("tokenExchange", responseText);
        string encodedToken = NavValaszFeldolgozo.ValueByLocalName(response, "encodedExchangeToken");

        if (encodedToken.Length == 0)
            throw KeszitNavKivetelt("tokenExchange: nincs encodedExchangeToken", responseText);

        return NavKriptografia.DecodeExchangeToken(encodedToken, settings.ExchangeKey);
    }

    /// <summary>
    /// Sends the Base64 invoice and the decoded exchange token in a ManageInvoiceRequest signed
    /// with the auth that the workflow supplies, which carries the partial hash. HTTP failures are
    /// thrown inside PostManageXmlAsync. Unparsable XML becomes InvalidOperationException. A
    /// well-formed non-success response becomes NavTesztBekuldesElutasitvaException, which carries
    /// the raw response text. A successful response without a transactionId still throws.
    /// </summary>
    private static async Task<NavWorkflowBekuldesValasz> SendInvoiceAsync(
        HttpClient http, NavSettings settings, string exchangeToken,
        string invoiceBase64, string invoiceOperation, RequestAuth auth,
        Action<NavTesztBekuldesKeres>? bekuldesKeresTartositando,
        Action<NavTesztManageValasz>? manageValaszErkezett,
        CancellationToken cancellationToken)
    {
        XDocument request = CreateBasicRequest(
            "ManageInvoiceRequest",
            auth,
            settings,
            NavKeresXmlKeszito.ManageInvoiceTorzs(exchangeToken, invoiceBase64, invoiceOperation));
        string responseText = await PostManageXmlAsync(
            http, ApiUrl(http, "manageInvoice"), request, auth.RequestId, invoiceOperation,
            bekuldesKeresTartositando, manageValaszErkezett, cancellationToken);

        XDocument response;
        try
        {
            response = NavValaszFeldolgozo.OlvasXml(responseText);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("A NAV manageInvoice válasza nem értelmezhető XML-ként.", ex);
        }

        if (!NavValaszFeldolgozo.Sikeres(response))
            throw new NavTesztBekuldesElutasitvaException(
                "NAV hiba - manageInvoice:\r\n" + KeszitNavHibaSzoveget(responseText),
                responseText);

        string transactionId = NavValaszFeldolgozo.ValueByLocalName(response, "transactionId");
        if (transactionId.Length == 0)
            throw KeszitNavKivetelt("manageInvoice: nincs transactionId", responseText);

        return new NavWorkflowBekuldesValasz(transactionId, responseText);
    }

    /// <summary>
    /// Same flow as SendInvoiceAsync, for a ManageAnnulmentRequest with the fixed "ANNUL" operation
    /// and the manageAnnulment endpoint.
    /// </summary>
    private static async Task<NavWorkflowBekuldesValasz> SendAnnulmentAsync(
        HttpClient http, NavSettings settings,
        string exchangeToken, string annulmentBase64, RequestAuth auth,
        Action<NavTesztBekuldesKeres>? bekuldesKeresTartositando,
        Action<NavTesztManageValasz>? manageValaszErkezett,
        CancellationToken cancellationToken)
    {
        XDocument request = CreateBasicRequest(
            "ManageAnnulmentRequest",
            auth,
            settings,
            NavKeresXmlKeszito.ManageAnnulmentTorzs(
                exchangeToken, annulmentBase64, "ANNUL"));
        string responseText = await PostManageXmlAsync(
            http, ApiUrl(http, "manageAnnulment"), request, auth.RequestId, "ANNUL",
            bekuldesKeresTartositando, manageValaszErkezett, cancellationToken);

        XDocument response;
        try
        {
            response = NavValaszFeldolgozo.OlvasXml(responseText);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("A NAV manageAnnulment válasza nem értelmezhető XML-ként.", ex);
        }

        if (!NavValaszFeldolgozo.Sikeres(response))
            throw new NavTesztBekuldesElutasitvaException(
                "NAV hiba - manageAnnulment:\r\n" + KeszitNavHibaSzoveget(responseText),
                responseText);

        string transactionId = NavValaszFeldolgozo.ValueByLocalName(response, "transactionId");
        if (transactionId.Length == 0)
            throw KeszitNavKivetelt("manageAnnulment: nincs transactionId", responseText);

        return new NavWorkflowBekuldesValasz(transactionId, responseText);
    }

    /// <summary>
    /// Builds an outgoing invoice-data query with no batch index and a new auth without a partial
    /// hash. The raw text travels with the parsed document so that the digest result can keep the
    /// original XML. The expected technical user is checked by the response parser.
    /// </summary>
    private static async Task<NavSzamlaKivonat> QueryInvoiceDataKivonatAsync(
        HttpClient http, NavSettings settings, string bizonylatszam,
        string vartTechnicalUser, CancellationToken cancellationToken)
    {
        RequestAuth auth = CreateRequestAuth(settings);
        XDocument request = CreateBasicRequest(
            "QueryInvoiceDataRequest", auth, settings,
            new[] { KeszitKimenoSzamlaszamLekerdezest(bizonylatszam) });
        string? responseText = await PostXmlAsync(
            http, ApiUrl(http, "queryInvoiceData"), request, cancellationToken);
        XDocument response = ParseOkResponse("queryInvoiceData", responseText);
        return FeldolgozQueryInvoiceDataValaszt(
            response, responseText, bizonylatszam, vartTechnicalUser);
    }

    internal static XElement KeszitKimenoSzamlaszamLekerdezest(string? bizonylatszam)
        => NavKeresXmlKeszito.KeszitKimenoSzamlaszamLekerdezest(
            bizonylatszam, null);

    internal static NavSzamlaKivonat FeldolgozQueryInvoiceDataValaszt(
        XDocument response, string responseText, string bizonylatszam,
        string vartTechnicalUser)
        => NavValaszFeldolgozo.FeldolgozQueryInvoiceDataValaszt(
            response, responseText, bizonylatszam, vartTechnicalUser);

    /// <summary>
    /// Reads one page of the transaction list for the given time window. The available page count
    /// may be null when the response does not report it. Each transaction becomes a pair of id and
    /// insDate, and the raw response is kept for the caller.
    /// </summary>
    private static async Task<NavWorkflowTranzakcioListaOldal> QueryTransactionListOldalAsync(
        HttpClient http, NavSettings settings,
        int oldal, DateTime tol, DateTime ig, CancellationToken cancellationToken)
    {
        RequestAuth auth = CreateRequestAuth(settings);
        XDocument request = CreateBasicRequest(
            "QueryTransactionListRequest", auth, settings,
            NavKeresXmlKeszito.QueryTransactionListTorzs(oldal, tol, ig));
        string? responseText = await PostXmlAsync(
            http, ApiUrl(http, "queryTransactionList"), request, cancellationToken);
        XDocument response = ParseOkResponse("queryTransactionList", responseText);

        int? elerhetoOldal = NavValaszFeldolgozo.ElerhetoTranzakcioOldal(response);
        var transactionId = NavValaszFeldolgozo.Tranzakciok(response)
            .Select(item => (item.TransactionId, item.InsDate)).ToList().AsReadOnly();
        return new NavWorkflowTranzakcioListaOldal(elerhetoOldal, transactionId, responseText);
    }

    /// <summary>
    /// Decides whether a transaction carried the given invoice by decoding the original requests
    /// that the status response returns. A match is an invoiceNumber or annulmentReference element
    /// whose trimmed text equals the number exactly, case included. The first match returns true,
    /// and the response text is returned in either case.
    /// </summary>
    private static async Task<(bool Tartalmazza, string ValaszXml)> TransactionTartalmazzaSzamlatAsync(
        HttpClient http, NavSettings settings,
        string transactionId, string bizonylatszam, CancellationToken cancellationToken)
    {
        RequestAuth auth = CreateRequestAuth(settings);
        XDocument request = CreateBasicRequest(
            "QueryTransactionStatusRequest", auth, settings,
            NavKeresXmlKeszito.QueryTransactionStatusTorzs(transactionId, true));
        string? responseText = await PostXmlAsync(
            http, ApiUrl(http, "queryTransactionStatus"), request, cancellationToken);
        XDocument response = ParseOkResponse("queryTransactionStatus", responseText);

        foreach (XElement result in NavValaszFeldolgozo.FeldolgozasiEredmenyek(response))
        {
            // Compressed contents are skipped because they are not plain Base64 XML and cannot be
            // searched this way.
            if (string.Equals(
                NavValaszFeldolgozo.ChildValue(result, "compressedContentIndicator"),
                "true", StringComparison.OrdinalIgnoreCase))
                continue;
            string original = NavValaszFeldolgozo.ChildValue(result, "originalRequest");
            if (string.IsNullOrWhiteSpace(original)) continue;
            // Bad Base64, invalid UTF-8 or invalid XML in one result skips only that result; the
            // remaining results are still searched.
            try
            {
                byte[] bytes = Convert.FromBase64String(original);
                string xml = Encoding.UTF8.GetString(bytes);
                XDocument doc = XDocument.Parse(xml);
                if (doc.Descendants().Any(elem =>
                        (string.Equals(elem.Name.LocalName, "invoiceNumber",
                            StringComparison.Ordinal)
                        || string.Equals(elem.Name.LocalName, "annulmentReference",
                            StringComparison.Ordinal))
                        && string.Equals(elem.Value.Trim(), bizonylatszam,
                            StringComparison.Ordinal)))
                    return (true, responseText);
            }
            catch { }
        }
        return (false, responseText);
    }

    /// <summary>
    /// Converts a requestId to the UTC instant it was created from, which the recovery search uses
    /// to bound its transaction-list window.
    /// </summary>
    private static DateTime RequestIdIdopontUtc(string requestId)
        => LeltarNavRequestIdKezelo.IdopontUtc(requestId);

    /// <summary>
    /// One status poll: posts queryTransactionStatus with a new auth and returns the request,
    /// invoice and annulment verification statuses upper-cased, so later comparisons ignore case.
    /// Formatted validation messages and the raw response are returned with them.
    /// </summary>
    private static async Task<NavWorkflowStatuszValasz> QueryTransactionStatusAsync(
        HttpClient http, NavSettings settings, string transactionId,
        CancellationToken cancellationToken)
    {
        RequestAuth statusAuth = CreateRequestAuth(settings);
        XDocument request = CreateBasicRequest(
            "QueryTransactionStatusRequest",
            statusAuth,
            settings,
            NavKeresXmlKeszito.QueryTransactionStatusTorzs(transactionId));
        string? responseText = await PostXmlAsync(http, ApiUrl(http, "queryTransactionStatus"), request, cancellationToken);
        XDocument response = ParseOkResponse("queryTransactionStatus", responseText);

        return new NavWorkflowStatuszValasz(
            NavValaszFeldolgozo.ValueByLocalName(response, "requestStatus").ToUpperInvariant(),
            NavValaszFeldolgozo.ValueByLocalName(response, "invoiceStatus").ToUpperInvariant(),
            NavValaszFeldolgozo.ValueByLocalName(response, "annulmentVerificationStatus").ToUpperInvariant(),
            KeszitValidaciosUzeneteket(response),
            responseText);
    }

    /// <summary>
    /// Every request body goes through here, so each request carries the software block and the tax
    /// stem validation from NavHitelesitesiAdatTarolo.
    /// </summary>
    private static XDocument CreateBasicRequest(string rootName, RequestAuth auth, NavSettings settings,
        params XElement[] body)
    {
        return NavKeresXmlKeszito.KeszitAlapot(
            rootName, auth, settings,
            () => NavHitelesitesiAdatTarolo
                .EllenorizAdoszamTorzsszamot(settings.TaxNumber),
            api => CreateSoftwareElement(api, settings), true, body);
    }
    /// <summary>
    /// The cleaned tax stem is computed on first use and cached in a local variable, so
    /// EllenorizAdoszamTorzsszamot runs once per software block.
    /// </summary>
    private static XElement CreateSoftwareElement(XNamespace api, NavSettings settings)
    {
        string? tisztitottAdoszam = null;
        Func<string> adoszam = () => tisztitottAdoszam ??=
            NavHitelesitesiAdatTarolo.EllenorizAdoszamTorzsszamot(settings.TaxNumber);
        NavSzoftverAdatok adatok =
            LeltarNavSzoftverAdatKeszito.Keszit(adoszam());
        return NavSzoftverXmlKeszito.Keszit(api, adatok);
    }

    /// <summary>
    /// The same UTC instant is used for the requestId and for the auth timestamp. Each call
    /// produces a new requestId, so two requests never share one. A partial hash is included only
    /// when the caller passes one; here that is manageInvoice and manageAnnulment.
    /// </summary>
    private static RequestAuth CreateRequestAuth(NavSettings settings, string? includePartialHash = null)
    {
        DateTime now = DateTime.UtcNow;
        string requestId = LeltarNavRequestIdKezelo.Letrehoz(now);
        return NavKeresHitelesitesKeszito.Keszit(now, requestId, settings, includePartialHash);
    }

    /// <summary>
    /// Posts without response persistence; the same HTTP error rules apply.
    /// </summary>
    private static Task<string> PostXmlAsync(HttpClient http, string url, XDocument request,
        CancellationToken cancellationToken) =>
        PostXmlValaszTartositassalAsync(
            http, url, request, cancellationToken, null);

    /// <summary>
    /// A non-success HTTP status throws with the numeric code, the status name and the extracted
    /// NAV error text. Otherwise the response text is returned as is, and the NAV-level result is
    /// checked later by ParseOkResponse.
    /// </summary>
    private static async Task<string> PostXmlValaszTartositassalAsync(
        HttpClient http, string url, XDocument request,
        CancellationToken cancellationToken,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task>? valaszTartosito)
    {
        var response = await NavHttpKuldo.KuldAsync(
            http, url, request, null, cancellationToken, valaszTartosito);
        string responseText = response.ValaszSzoveg;
        if (!response.Sikeres)
            throw new InvalidOperationException("NAV HTTP hiba: " + (int)response.StatusCode + " " + response.StatusCode + "\r\n" + KeszitNavHibaSzoveget(responseText));

        return responseText;
    }

    /// <summary>
    /// The request bytes are handed synchronously to bekuldesKeresTartositando through
    /// NavHttpKuldo. The manageInvoice or manageAnnulment response is reported to
    /// manageValaszErkezett before the HTTP status is checked, so error bodies are reported as
    /// well.
    /// </summary>
    private static async Task<string> PostManageXmlAsync(
        HttpClient http, string url, XDocument request, string requestId,
        string muvelet, Action<NavTesztBekuldesKeres>? bekuldesKeresTartositando,
        Action<NavTesztManageValasz>? manageValaszErkezett,
        CancellationToken cancellationToken)
    {
        Func<ReadOnlyMemory<byte>, CancellationToken, Task>? kuldesTartosito = null;
        if (bekuldesKeresTartositando is not null)
            kuldesTartosito = (bajtok, _) =>
            {
                bekuldesKeresTartositando(
                    new NavTesztBekuldesKeres(requestId, muvelet, bajtok));
                return Task.CompletedTask;
            };
        var response = await NavHttpKuldo.KuldAsync(
            http, url, request, kuldesTartosito, cancellationToken);
        string responseText = response.ValaszSzoveg;
        manageValaszErkezett?.Invoke(
            new NavTesztManageValasz(requestId, muvelet, responseText));
        if (!response.Sikeres)
            throw new InvalidOperationException("NAV HTTP hiba: " + (int)response.StatusCode + " " + response.StatusCode + "\r\n" + KeszitNavHibaSzoveget(responseText));
        return responseText;
    }

    /// <summary>
    /// Turns a response into a document only when NAV marks it successful. Unparsable text becomes
    /// InvalidOperationException with the operation name, and a parsed non-success response throws
    /// with the extracted error code, message and validation lines.
    /// </summary>
    private static XDocument ParseOkResponse(string muvelet, string responseText)
    {
        XDocument response;
        try
        {
            response = NavValaszFeldolgozo.OlvasXml(responseText);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("A NAV " + muvelet + " válasza nem értelmezhető XML-ként.", ex);
        }

        return NavValaszFeldolgozo.Sikeres(response) ? response : throw KeszitNavKivetelt(muvelet, responseText);
    }

    private static InvalidOperationException KeszitNavKivetelt(string muvelet, string responseText)
    {
        return new InvalidOperationException("NAV hiba - " + muvelet + ":\r\n" + KeszitNavHibaSzoveget(responseText));
    }

    /// <summary>
    /// Collects the error code, message and formatted validation messages line by line. If none are
    /// found, or the text is not XML, the raw response text is returned. For example, an errorCode
    /// of X with no message and no validation entries gives "Kód: X".
    /// </summary>
    private static string KeszitNavHibaSzoveget(string responseText)
    {
        try
        {
            XDocument response = NavValaszFeldolgozo.OlvasXml(responseText);
            List<string> reszek = new();
            string errorCode = NavValaszFeldolgozo.ValueByLocalName(response, "errorCode");
            string message = NavValaszFeldolgozo.ValueByLocalName(response, "message");
            if (errorCode.Length > 0) reszek.Add("Kód: " + errorCode);
            if (message.Length > 0) reszek.Add("Üzenet: " + message);
            reszek.AddRange(KeszitValidaciosUzeneteket(response));
            return reszek.Count > 0 ? string.Join("\r\n", reszek) : responseText;
        }
        catch
        {
            return responseText;
        }
    }

    private static IReadOnlyList<string> KeszitValidaciosUzeneteket(XDocument response)
        => KeszitValidaciosUzeneteket(response.Root);

    /// <summary>
    /// Formats each validation entry as "NAV", then the type, then the result code and error code
    /// when present, then ": text" and "[pointer, pointer]" when present. For example: NAV ÜZLETI
    /// ERROR E1: text [f1, f2].
    /// </summary>
    private static IReadOnlyList<string> KeszitValidaciosUzeneteket(XElement? gyoker)
    {
        List<string> uzenetek = new();
        foreach (var uzenet in NavValaszFeldolgozo.ValidaciosUzenetek(gyoker))
        {
            string tipus = uzenet.Technikai ? "TECHNIKAI" : "ÜZLETI";
            string kod = uzenet.Eredmenykod;
            string hiba = uzenet.Hibakod;
            string szoveg = uzenet.Uzenet;
            string pointer = string.Join(", ", uzenet.PointerMezok);
            StringBuilder reszlet = new StringBuilder("NAV ").Append(tipus);
            if (kod.Length > 0) reszlet.Append(' ').Append(kod);
            if (hiba.Length > 0) reszlet.Append(' ').Append(hiba);
            if (szoveg.Length > 0) reszlet.Append(": ").Append(szoveg);
            if (pointer.Length > 0) reszlet.Append(" [").Append(pointer).Append(']');
            uzenetek.Add(reszlet.ToString());
        }
        return uzenetek;
    }

    /// <summary>
    /// Accepts 11 digits in a row, or the 8-1-2 form with hyphens at index 8 and 10, after
    /// trimming. "11111111233" and "11111111-2-33" both split into 11111111, 2 and 33. Any other
    /// length or layout returns false, and the parts are then empty strings.
    /// </summary>
    private static bool TryParseFullTaxNumber(string? value, out TaxNumberParts taxNumber)
    {
        taxNumber = new TaxNumberParts("", "", "");
        string digits = (value ?? "").Trim();
        if (digits.Length == 11 && digits.All(char.IsDigit))
        {
            taxNumber = new TaxNumberParts(digits[..8], digits.Substring(8, 1), digits.Substring(9, 2));
            return true;
        }
        if (digits.Length == 13 && digits[8] == '-' && digits[10] == '-'
            && digits[..8].All(char.IsDigit) && char.IsDigit(digits[9])
            && digits.Substring(11, 2).All(char.IsDigit))
        {
            taxNumber = new TaxNumberParts(digits[..8], digits.Substring(9, 1), digits.Substring(11, 2));
            return true;
        }
        return false;
    }

    private static string DigitsOnly(string? value)
    {
        return Regex.Replace(value ?? "", "[^0-9]", "");
    }

    // A kérés vagy válasz fejlécében lévő requestId; hiányzó fejléc vagy elem esetén null.
    internal static string? RequestId(XDocument document)
    {
        XElement? gyoker = document.Root;
        if (gyoker is null) return null;
        // SingleOrDefault throws when the root has more than one header element, and the same
        // applies to requestId inside the header.
        XElement? header = gyoker.Elements().SingleOrDefault(e => e.Name.LocalName == "header");
        if (header is null) return null;
        return header.Elements().SingleOrDefault(e => e.Name.LocalName == "requestId")?.Value;
    }
}
