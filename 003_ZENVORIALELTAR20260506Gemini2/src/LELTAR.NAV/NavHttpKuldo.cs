/*
 * Sends a NAV XML request as an HTTP POST and returns the status, the decoded body and
 * Retry-After. The document is serialized once to UTF-8 without BOM or indentation, so the
 * optional request hook sees exactly the bytes that are sent. The optional response hook receives
 * the raw body only for success status codes.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace LELTAR.NAV;

/// <summary>Egy NAV XML-kérés POST-olása: BOM nélküli UTF-8, application/xml.</summary>
internal static class NavHttpKuldo
{
    /// <summary>
    /// Overload without request and response hooks.
    /// </summary>
    internal static Task<NavHttpValasz> KuldAsync(HttpClient http, string url, XDocument keres,
        CancellationToken cancellationToken)
        => KuldAsync(http, url, keres, null, cancellationToken);

    /// <param name="keresTartosito">A küldés előtt a pontos kérésbájtokat kapja (tartós mentéshez).</param>
    /// <param name="valaszTartosito">Sikeres HTTP-státusz esetén a nyers válaszbájtokat kapja.</param>
    internal static async Task<NavHttpValasz> KuldAsync(HttpClient http, string url, XDocument keres,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task>? keresTartosito,
        CancellationToken cancellationToken,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task>? valaszTartosito = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(keres);
        byte[] torzs = Bajtok(keres);
        // The request hook runs before the cancellation check and the send, so the request may
        // already be stored when the send is later cancelled or fails.
        if (keresTartosito is not null)
            await keresTartosito(torzs, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        using var uzenet = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(torzs) };
        uzenet.Content.Headers.ContentType = new MediaTypeHeaderValue("application/xml") { CharSet = "UTF-8" };
        using HttpResponseMessage valasz = await http.SendAsync(uzenet, cancellationToken).ConfigureAwait(false);
        // The body is read for every status, so error responses also reach NavHttpValasz as text.
        byte[] adat = await valasz.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        if (valasz.IsSuccessStatusCode && valaszTartosito is not null)
            await valaszTartosito(adat, cancellationToken).ConfigureAwait(false);
        // RetryAfter is null when the response has no Retry-After header.
        return new NavHttpValasz(valasz.StatusCode, Szoveg(adat), valasz.Headers.RetryAfter);
    }

    /// <summary>
    /// UTF8Encoding(false) omits the BOM, and Indent false adds no whitespace between elements.
    /// </summary>
    internal static byte[] Bajtok(XDocument keres)
    {
        using var folyam = new MemoryStream();
        using (var iro = XmlWriter.Create(folyam, new XmlWriterSettings
               { Encoding = new UTF8Encoding(false), Indent = false }))
            keres.Save(iro);
        return folyam.ToArray();
    }

    private static string Szoveg(byte[] adat)
    {
        // With BOM detection on, a response starting with a UTF-8 or UTF-16 BOM is decoded
        // accordingly and the BOM is stripped; otherwise UTF-8 is assumed.
        using var olvaso = new StreamReader(new MemoryStream(adat), new UTF8Encoding(false), true);
        return olvaso.ReadToEnd();
    }
}
