/*
 * Wraps the NAV M2M REST API: it fetches and caches a bearer token, redeems a one-time code into a
 * signing key, activates that key and runs the taxpayer queries. Every call goes through
 * KuldAsync, which attaches a fresh messageId, reduces the response to a validated resultCode and
 * reports each outcome to the optional logger. The common-service POSTs pass through KozosAsync,
 * which also requires an expected success code. Queries sign each attempt and retry transient GET
 * failures. The expected order is KulcsKiegesziteseAsync, then building a client from the account
 * it returns, then AktivalAsync and LekerdezAsync.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LELTAR.NAV;

/// <summary>Kimenő Adózó API-kliens: Token, Nonce, Aktiválás és adólekérdezések.</summary>
public sealed class NavAdozoApiKliens
{
    private readonly HttpClient http;
    private readonly NavM2mFiok fiok;
    private readonly string host;
    private readonly TimeProvider ora;
    /// <summary>
    /// Optional logger called once per request with the time, the operation name, the messageId and
    /// the final code.
    /// </summary>
    private readonly Action<DateTimeOffset, string, string, string>? naplo;
    /// <summary>
    /// Cached bearer token, reused while the current time is before tokenLejar; null forces a fresh
    /// token request.
    /// </summary>
    private string? token;
    private DateTimeOffset tokenLejar;

    /// <summary>Létrehozza a NAV M2M protokollkliensét.</summary>
    public NavAdozoApiKliens(HttpClient http, NavKornyezet kornyezet, NavM2mFiok fiok,
        TimeProvider? ora = null, Action<DateTimeOffset, string, string, string>? naplo = null)
    {
        this.http = http;
        this.fiok = fiok;
        this.ora = ora ?? TimeProvider.System;
        this.naplo = naplo;
        // Trailing slashes are trimmed because every request path starts with '/', so the two join
        // without a doubled slash.
        host = NavAlapCim.Cim(kornyezet switch
        {
            NavKornyezet.Teszt => "https://m2m-dev.nav.gov.hu",
            NavKornyezet.Eles => "https://m2m.nav.gov.hu",
            _ => throw new ArgumentOutOfRangeException(nameof(kornyezet)),
        }).TrimEnd('/');
        // The signing key is not checked here, so a client can be built before the one-time code
        // is redeemed.
        if (new[] { fiok.ClientId, fiok.ClientSecret, fiok.Username, fiok.Password }.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("A NAV M2M kliens és felhasználó adatai szükségesek.");
    }

    /// <summary>A NAV visszatérési kódjából alkotja meg a véglegesített belépési kulcsot.</summary>
    public async Task<NavM2mFiok> KulcsKiegesziteseAsync(string nonce, string elsoKulcsresz, CancellationToken ct)
    {
        var bearer = await TokenAsync(ct).ConfigureAwait(false);
        var id = Guid.NewGuid().ToString();
        var koteg = await KozosAsync("userregistrationService/Nonce", "Nonce", id, bearer, new { nonce },
            "REDEEM_NONCE_SUCCESSFUL", ct).ConfigureAwait(false);
        // The NAV response supplies only the second half of the key; the caller holds the first
        // half.
        var masodik = Szoveg(koteg, "signatureKeySecondPart");
        if (string.IsNullOrWhiteSpace(masodik))
            throw new NavAdozoHiba("Nonce", "HIBAS_VALASZ", id);
        // Returns a new account instead of changing this client, so the caller must build a new
        // client with it before activating.
        return new(fiok.ClientId, fiok.ClientSecret, fiok.Username, fiok.Password, elsoKulcsresz + masodik);
    }

    /// <summary>Véglegesíti a kulcsot; már aktivált példányt idempotensen elfogad.</summary>
    public async Task AktivalAsync(CancellationToken ct)
    {
        // AlairoKulcs comes from the account passed to the constructor, so this client must have
        // been built with the completed key.
        if (string.IsNullOrWhiteSpace(fiok.AlairoKulcs))
            throw new InvalidOperationException("Az aktiváláshoz előbb váltsd be a NAV egyszeri kódját.");
        var bearer = await TokenAsync(ct).ConfigureAwait(false);
        var id = Guid.NewGuid().ToString();
        try
        {
            // The activation signature covers only the messageId and the current time, because the
            // data argument of Alairas defaults to empty.
            await KozosAsync("userregistrationService/Activation", "Aktiválás", id, bearer,
                new { signature = Alairas(id, ora.GetUtcNow(), fiok.AlairoKulcs) },
                "ACTIVATE_USER_REGISTRATION_SUCCESSFUL", ct).ConfigureAwait(false);
        }
        catch (NavAdozoHiba hiba) when (hiba.Kod == "USER_REGISTRATION_ALREADY_ACTIVATED")
        {
            // Az idempotens kliens újrapróbálása sikeresen zárul.
        }
        // Clears the cached token, so the next call requests a fresh one.
        token = null;
    }

    /// <summary>
    /// Adózói lekérdezés (NAV M2M Adózó API): GET /rest-api/1.0/NavM2mAdozo/adozoService/{művelet}/{adóalany}
    /// ?signature=..[&amp;idoszakVege=yyyy-MM-dd][&amp;adonemKodok=..], az aláírás a messageId-ra, az időpontra és a
    /// kulcsra készül. Siker: resultCode QUERY_SUCCESSFUL, az adat a "data" mezőben. Átmeneti HTTP-hibánál
    /// (429, 502, 503, 504) a Retry-After szerint legfeljebb háromszor próbálkozik.
    /// </summary>
    public async Task<NavAdozoValasz> LekerdezAsync(NavAdozoMuvelet muvelet, string adoalany, DateOnly? zaronap,
        string? adonem, CancellationToken ct)
    {
        var (ut, nev) = muvelet switch
        {
            NavAdozoMuvelet.TetelesAdoszamla => ("adozoService/TetelesAdoszamla", "Tételes adószámla"),
            NavAdozoMuvelet.OsszesitetAdoszamla => ("adozoService/OsszesitettAdoszamla", "Összesített adószámla"),
            NavAdozoMuvelet.KoztartozasEgyenleg => ("adozoService/KoztartozasEgyenleg", "Köztartozás-egyenleg"),
            NavAdozoMuvelet.HianyzoBevallasLista => ("adozoService/HianyzoBevallas", "Hiányzó bevallások"),
            _ => throw new ArgumentOutOfRangeException(nameof(muvelet), "Ezt a lekérdezést az Adózó API nem nyújtja."),
        };
        if (string.IsNullOrWhiteSpace(adoalany))
            throw new ArgumentException("A lekérdezett adóalany azonosítója szükséges.", nameof(adoalany));
        if (string.IsNullOrWhiteSpace(fiok.AlairoKulcs))
            throw new InvalidOperationException("A lekérdezéshez előbb aktiváld a NAV M2M-kapcsolatot.");
        // Built once, outside the retry loop. It adds the optional end date and tax-type filter
        // after the signature parameter.
        var lekerdezes = (zaronap is { } nap ? "&idoszakVege=" + nap.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "")
            + (adonem is null ? "" : "&adonemKodok=" + Uri.EscapeDataString(adonem));
        // The filter below allows a retry only while probalkozas is 1 or 2. If attempt 3 fails,
        // its error reaches the caller, so there are three attempts at most.
        for (var probalkozas = 1; ; probalkozas++)
        {
            // Each attempt rechecks the token, so one that expired during a wait is renewed. Each
            // attempt also gets a new messageId and timestamp, and so a new signature.
            var bearer = await TokenAsync(ct).ConfigureAwait(false);
            var id = Guid.NewGuid().ToString();
            var most = ora.GetUtcNow();
            var cim = "/rest-api/1.0/NavM2mAdozo/" + ut + "/" + Uri.EscapeDataString(adoalany.Trim())
                + "?signature=" + Uri.EscapeDataString(Alairas(id, most, fiok.AlairoKulcs)) + lekerdezes;
            try
            {
                var (koteg, kod) = await KuldAsync(HttpMethod.Get, cim, nev, id, bearer, null, ct).ConfigureAwait(false);
                if (kod != "QUERY_SUCCESSFUL")
                    throw new NavAdozoHiba(nev, kod, id);
                var adat = Mezo(koteg, "data");
                // The data must be an array exactly when the missing-returns list was requested,
                // and an object for the other queries. Any other shape, or a failed field check,
                // counts as a bad response.
                if (adat.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array)
                    || (muvelet == NavAdozoMuvelet.HianyzoBevallasLista) != (adat.ValueKind == JsonValueKind.Array)
                    || !KotelezoMezokErvenyesek(muvelet, adat))
                    throw new NavAdozoHiba(nev, "HIBAS_VALASZ", id);
                // Clone detaches the returned data from the response element.
                return new NavAdozoValasz(adat.Clone(), ora.GetUtcNow(), id, zaronap);
            }
            catch (NavAdozoHiba hiba) when (hiba.Ujraproba is { } varakozas && probalkozas < 3)
            {
                // The wait honours both the injected TimeProvider and the caller's cancellation
                // token.
                await Task.Delay(varakozas, ora, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task<string> TokenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var most = ora.GetUtcNow();
        // The cache is ignored once the current time reaches tokenLejar.
        if (token is not null && most < tokenLejar)
            return token;

        var id = Guid.NewGuid().ToString();
        var koteg = await KozosAsync("tokenService/Token", "Token", id, null, new
        {
            clientId = fiok.ClientId,
            clientSecret = fiok.ClientSecret,
            username = fiok.Username,
            password = fiok.Password,
        }, "TOKEN_CREATION_SUCCESSFUL", ct).ConfigureAwait(false);
        var lejarMp = Mezo(koteg, "expires");
        // A missing "expires" field defaults to 600 seconds. A non-number, or a number that does
        // not fit an int, becomes 0 and is rejected below.
        var lejaratMp = lejarMp.ValueKind == JsonValueKind.Undefined ? 600 :
            lejarMp.ValueKind == JsonValueKind.Number && lejarMp.TryGetInt32(out var m) ? m : 0;
        var uj = Szoveg(koteg, "accessToken");
        // The token may only contain ASCII from '!' to '~', so it cannot carry spaces or control
        // characters into the Authorization header.
        if (lejaratMp <= 0 || string.IsNullOrWhiteSpace(uj) || uj.Any(c => c <= ' ' || c > '~'))
            throw new NavAdozoHiba("Token", "HIBAS_VALASZ", id);
        // Expiry is set 5 seconds early and measured from before the request. For example, expires
        // 600 gives 595 seconds, while expires 3 gives 0 seconds, so the token is requested again
        // on the next call.
        tokenLejar = most.AddSeconds(Math.Max(0, lejaratMp - 5));
        return token = uj;
    }

    private async Task<JsonElement> KozosAsync(string ut, string muvelet, string id, string? bearer, object? adat, string siker, CancellationToken ct)
    {
        // The payload is always wrapped as {"data": ...}; for Nonce that is
        // {"data":{"nonce":...}}.
        var (koteg, kod) = await KuldAsync(HttpMethod.Post, "/rest-api/1.1/NavM2mCommon/" + ut, muvelet, id, bearer, new { data = adat }, ct).ConfigureAwait(false);
        if (kod != siker)
            throw new NavAdozoHiba(muvelet, kod, id);
        return koteg;
    }

    private async Task<(JsonElement Koteg, string Kod)> KuldAsync(HttpMethod method, string ut, string muvelet, string id, string? bearer, object? adat, CancellationToken ct)
    {
        using var keres = new HttpRequestMessage(method, host + ut);
        keres.Headers.Accept.Add(new("application/json"));
        keres.Headers.Add("messageId", id);
        if (bearer is not null)
            keres.Headers.Authorization = new("Bearer", bearer);
        if (adat is not null)
            keres.Content = new StringContent(JsonSerializer.Serialize(adat), Encoding.UTF8, "application/json");
        // kod tracks how far the request got, so both the thrown error and the log show the stage.
        // It is KAPCSOLATI_HIBA before any response, HTTP_<status> for a failed status,
        // HIBAS_VALASZ for unparsable JSON, and otherwise the resultCode.
        var kod = "KAPCSOLATI_HIBA";
        try
        {
            using var valasz = await http.SendAsync(keres, ct).ConfigureAwait(false);
            if (!valasz.IsSuccessStatusCode)
            {
                kod = "HTTP_" + (int)valasz.StatusCode;
                TimeSpan? ismetles = null;
                // A wait is computed only for GET requests. Token, Nonce and Activation POSTs
                // therefore carry no retry wait and are never repeated.
                if (method == HttpMethod.Get && (valasz.StatusCode == HttpStatusCode.TooManyRequests ||
                    valasz.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout))
                {
                    // Retry-After as a delay wins; as a date it is turned into the remaining time;
                    // with no header the wait is 2 seconds. Negative results become zero.
                    var megmarad = valasz.Headers.RetryAfter?.Delta
                        ?? (valasz.Headers.RetryAfter?.Date - ora.GetUtcNow() ?? TimeSpan.FromSeconds(2));
                    ismetles = megmarad > TimeSpan.Zero ? megmarad : TimeSpan.Zero;
                }
                throw new NavAdozoHiba(muvelet, kod, id, valasz.StatusCode, ismetles);
            }
            kod = "HIBAS_VALASZ";
            await using var adatfolyam = await valasz.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var dokumentum = await JsonDocument.ParseAsync(adatfolyam, cancellationToken: ct).ConfigureAwait(false);
            var eredmeny = Szoveg(dokumentum.RootElement, "resultCode");
            // The resultCode must be 1 to 96 characters of uppercase ASCII letters, digits or '_';
            // otherwise the response counts as HIBAS_VALASZ.
            if (eredmeny is null || eredmeny.Length is < 1 or > 96 || !eredmeny.All(c =>
                char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_'))
                throw new NavAdozoHiba(muvelet, kod, id);
            kod = eredmeny;
            // Cloned because the JsonDocument is disposed when this method returns.
            return (dokumentum.RootElement.Clone(), kod);
        }
        catch (JsonException)
        {
            throw new NavAdozoHiba(muvelet, kod, id);
        }
        catch (HttpRequestException)
        {
            throw new NavAdozoHiba(muvelet, kod, id);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged. The log records MEGSZAKITVA if the caller's
            // token was cancelled, and IDO_TULLEPES otherwise, such as an HttpClient timeout.
            kod = ct.IsCancellationRequested ? "MEGSZAKITVA" : "IDO_TULLEPES";
            throw;
        }
        finally
        {
            // Runs on every exit, so each request is logged exactly once with its final code.
            naplo?.Invoke(ora.GetUtcNow(), muvelet, id, kod);
        }
    }

    /// <summary>
    /// Concatenates the messageId, the UTC time as yyyyMMddHHmmss, any extra data and the key. It
    /// then hashes this with SHA-256, Base64-encodes the hash and uppercases the result.
    /// </summary>
    internal static string Alairas(string id, DateTimeOffset most, string kulcs, string adat = "") =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(
            id + most.UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + adat + kulcs))).ToUpperInvariant();

    /// <summary>
    /// Debt balance requires five fields that are JSON numbers readable as decimal. Each
    /// missing-returns entry needs four non-blank strings, and an empty list passes. Other queries
    /// are not checked.
    /// </summary>
    private static bool KotelezoMezokErvenyesek(NavAdozoMuvelet muvelet, JsonElement adat) => muvelet switch
    {
        NavAdozoMuvelet.KoztartozasEgyenleg => new[] { "osszesBefizetes", "osszesEloiras", "osszesJogcimTeljesFennalloHatralek", "osszesJovairas", "osszesVisszafizetes" }
            .All(n =>
            {
                var mezo = Mezo(adat, n);
                return mezo.ValueKind == JsonValueKind.Number && mezo.TryGetDecimal(out _);
            }),
        NavAdozoMuvelet.HianyzoBevallasLista => adat.EnumerateArray().All(x =>
            new[] { "bevallasIdoszak", "bevallasMegnevezes", "bevallasTipus", "eredetiEsedekesseg" }
                .All(n => !string.IsNullOrWhiteSpace(Szoveg(x, n)))),
        _ => true,
    };

    /// <summary>
    /// Returns a default element (ValueKind Undefined) when the input is not an object or lacks the
    /// property; TokenAsync relies on this to detect a missing "expires".
    /// </summary>
    private static JsonElement Mezo(JsonElement obj, string nev) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(nev, out var mezo) ? mezo : default;

    /// <summary>
    /// Yields null for a missing property and for non-string values alike, such as numbers or JSON
    /// null.
    /// </summary>
    private static string? Szoveg(JsonElement obj, string nev) =>
        Mezo(obj, nev) is { ValueKind: JsonValueKind.String } mezo ? mezo.GetString() : null;
}
