/*
 * Fetches one page over HTTP GET and follows redirects by hand, up to ten hops, returning the
 * final address, the redirect chain, the status, timings and the decoded body. A single-slot
 * semaphore lets only one request run at a time per instance, and `lastStart` carries the previous
 * request's start time, so the randomized spacing applies across every caller. Network errors and
 * transient statuses are retried with backoff. Each attempt gets its own timeout, which covers
 * both the headers and the body. The session cookies are attached by hand, and only to addresses
 * the catalog URL reader accepts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

// Lekérési réteg: kérések közti szünet, újrapróbálkozás átmeneti hibáknál, az
// átirányítások kézi követése, kérésenkénti időkorlát és méretkorlát.
namespace LELTAR_WPF.Lorritra;

internal sealed class LorritraHttpLetolto : IDisposable
{
    private readonly HttpClient client;
    /// <summary>
    /// Serializes requests. It is released and re-taken between redirect hops, so other callers can
    /// interleave between the hops of one fetch.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Replaceable wait function; defaults to `Task.Delay`. All spacing and backoff waits go
    /// through it.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly TimeSpan spacing;
    private readonly TimeSpan timeout;
    private readonly CookieContainer? munkamenet;
    private long requests;
    /// <summary>
    /// Stopwatch timestamp of the last attempt that produced a response. Failed sends do not update
    /// it.
    /// </summary>
    private long? lastStart;

    internal long KeresekSzama => Interlocked.Read(ref requests);

    internal LorritraHttpLetolto(HttpMessageHandler? handler = null, Func<TimeSpan, CancellationToken, Task>? varakozas = null, TimeSpan? keresKoz = null, TimeSpan? idokorlat = null, CookieContainer? munkamenet = null)
    {
        this.munkamenet = munkamenet;
        // Cookies and redirects are disabled in the handler because this class handles both
        // itself. The client timeout is infinite because the per-request timeout comes from
        // `ctsTimeout`.
        client = new HttpClient(handler ?? new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None, UseDefaultCredentials = false }) { Timeout = Timeout.InfiniteTimeSpan };
        delay = varakozas ?? Task.Delay;
        spacing = keresKoz ?? TimeSpan.FromMilliseconds(500);
        timeout = idokorlat ?? TimeSpan.FromSeconds(60);
    }

    internal string FelhasznaloiUgynok { get; set; } = "LELTAR-LorritraCatalog/1.0";

    internal async Task<LorritraOldal> LetoltAsync(Uri url, CancellationToken cancellationToken)
    {
        var atiranyitasok = new List<LorritraAtiranyitas>();
        var aktualis = url;
        // Each pass handles one hop. A redirect breaks out of the inner loop, and the next pass
        // fetches `aktualis`. The eleventh redirect falls through to the `IOException`.
        for (var i = 0; i < 10; i++)
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Kérések közti szünet véletlen eltolással; átmeneti hibáknál visszalépés és újrapróbálkozás.
                for (var try_ = 0; ; try_++)
                {
                    if (lastStart is { } prev)
                    {
                        var eltelt = Stopwatch.GetElapsedTime(prev);
                        // With the default 500 ms spacing, the target gap is a random value from
                        // 250 to 500 ms. If 100 ms have passed since `lastStart` and 400 ms is
                        // drawn, the wait is 300 ms.
                        var jitter = (p: this.spacing.Ticks * 50 / 100, n: this.spacing.Ticks);
                        var varakozando = jitter.p + Random.Shared.NextInt64(jitter.n - jitter.p + 1);
                        var hatralevo = TimeSpan.FromTicks(varakozando) - eltelt;
                        if (hatralevo > TimeSpan.Zero) await delay(hatralevo, cancellationToken).ConfigureAwait(false);
                    }
                    // `kezd` is taken after the wait, so the timings exclude spacing and backoff.
                    ++requests; var kezd = Stopwatch.GetTimestamp();
                    using var request = new HttpRequestMessage(HttpMethod.Get, LorritraKatalogusUrlOlvaso.KeresCim(aktualis));
                    request.Headers.UserAgent.ParseAdd(FelhasznaloiUgynok);
                    request.Headers.Accept.ParseAdd("text/html,application/xhtml+xml;q=0.9,*/*;q=0.1");
                    // The check runs on the current hop's address, so a redirect to an address
                    // that fails it is sent without cookies.
                    if (munkamenet is not null && LorritraKatalogusUrlOlvaso.MegbizhatoLorritraUrl(aktualis))
                    {
                        // A munkamenet sütijei csak megbízható LORRITRA-címre mennek, átirányítás után is.
                        var headerek = munkamenet.GetCookieHeader(aktualis);
                        if (headerek.Length > 0) request.Headers.TryAddWithoutValidation("Cookie", headerek);
                    }
                    using var ctsTimeout = new CancellationTokenSource(timeout);
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, ctsTimeout.Token);
                    HttpResponseMessage response;
                    try { response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token).ConfigureAwait(false); }
                    catch (Exception ret) when ((ret is HttpRequestException or TaskCanceledException) && try_ < 3) { await delay(TimeSpan.FromSeconds(Math.Pow(2, try_)), cancellationToken).ConfigureAwait(false); continue; }
                    using (response)
                    {
                        lastStart = kezd;
                        if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Found or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
                        {
                            var loc = response.Headers.Location; if (loc is null) throw new HttpRequestException("Átirányítási válasz Location nélkül.");
                            // A relative `Location` is resolved against the current address before
                            // it is recorded and followed.
                            var cel = loc.IsAbsoluteUri ? loc : new(aktualis, loc); atiranyitasok.Add(new(aktualis, (int)response.StatusCode, cel)); aktualis = cel; break;
                        }
                        if (Transient((int)response.StatusCode))
                        {
                            TimeSpan parancsolt = response.Headers.RetryAfter?.Delta
                                ?? (response.Headers.RetryAfter?.Date is { } ido ? ido - DateTimeOffset.UtcNow : default);
                            // A `Retry-After` value in the future is used, capped at 120 s.
                            // Otherwise the backoff is 1 s, then 2 s. The third transient response
                            // in a row throws.
                            var varakozas = parancsolt > TimeSpan.Zero ? (parancsolt > TimeSpan.FromSeconds(120) ? TimeSpan.FromSeconds(120) : parancsolt) : TimeSpan.FromSeconds(Math.Pow(2, try_));
                            if (try_ >= 2) throw new LorritraHttpHibaKivetel("A LORRITRA-kiszolgáló azonos 429/5xx állapota három újrapróbálkozás után sem múlt el.");
                            await delay(varakozas, cancellationToken).ConfigureAwait(false); continue;
                        }
                        // Other failure statuses, including 500, are returned as a page with an
                        // empty body rather than thrown.
                        if (!response.IsSuccessStatusCode) return new(url, aktualis, "") { HttpStatusz = (int)response.StatusCode, Atiranyitasok = atiranyitasok.ToArray(), FejlecIdo = Stopwatch.GetElapsedTime(kezd) };
                        // A quoted charset such as `"utf-8"` is unquoted. A missing or empty
                        // charset falls back to utf-8.
                        var fejlecIdo = Stopwatch.GetElapsedTime(kezd); var kodolas = response.Content.Headers.ContentType?.CharSet?.Trim('"') is { Length: > 0 } k ? k : "utf-8";
                        var bajtok = await Olvas(await response.Content.ReadAsStreamAsync(linkedCts.Token).ConfigureAwait(false), linkedCts.Token).ConfigureAwait(false);
                        return new(url, aktualis, System.Text.Encoding.GetEncoding(kodolas).GetString(bajtok)) { HttpStatusz = (int)response.StatusCode, Atiranyitasok = atiranyitasok.ToArray(), Karakterkodolas = kodolas, FejlecIdo = fejlecIdo, TeljesIdo = Stopwatch.GetElapsedTime(kezd), LetoltottBajt = bajtok.Length, KibontottBajt = bajtok.Length };
                    }
                }
            }
            finally { gate.Release(); }
        }
        throw new IOException("A LORRITRA-túl sok átirányítást adott vissza.");
    }

    private static async Task<byte[]> Olvas(Stream stream, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var block = new byte[8192];
        int b;
        while ((b = await stream.ReadAsync(block, ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before each write, so exactly 16 MiB is accepted and one byte more
            // throws.
            if (buffer.Length + b > 16L * 1024 * 1024) throw new InvalidDataException("A HTML-válasz meghaladta a 16 MiB biztonsági korlátot.");
            buffer.Write(block, 0, b);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Only these statuses are retried; every other non-redirect status goes to the non-success
    /// return.
    /// </summary>
    private static bool Transient(int status) => status is 408 or 429 or 502 or 503 or 504;
    public void Dispose() { client.Dispose(); gate.Dispose(); }
}
