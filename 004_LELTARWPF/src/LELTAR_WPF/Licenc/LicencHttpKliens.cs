/*
 * Sends JSON POST requests to a licensing endpoint for two operations, activate and refresh, and
 * turns each HTTP response into a LicencValasz. Aktival sends the activation code and machine
 * fingerprint with an Idempotency-Key header, while Frissit sends the activation id with a Bearer
 * machine token. Kuldi records the status, the Retry-After time and the server Date first. It
 * reads the body only when it is JSON, taking tokens from a 200 reply or an error code and request
 * id from other replies. Any listed parsing failure leaves the result with status only.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LELTAR_WPF.Licenc;

internal sealed class LicencHttpKliens
{
    private readonly HttpClient http;
    private readonly Uri vegpont;
    public LicencHttpKliens(HttpClient http, Uri vegpont)
    {
        this.http = http;
        this.vegpont = vegpont;
    }
    internal Task<LicencValasz> Aktival(FuggoLicencAktivalas fuggo, CancellationToken ct)
        => Kuldi("activate", new { aktivalokod = fuggo.Aktivalokod, azonosito = fuggo.GepLenyomat }, fuggo.KeresKulcs, null, ct);
    internal Task<LicencValasz> Frissit(LicencGepHitelesito hitelesito, CancellationToken ct)
        => Kuldi("refresh", new { aktivalasi_azonosito = hitelesito.AktivalasId }, null, hitelesito.GepToken, ct);
    private async Task<LicencValasz> Kuldi<T>(string muvelet, T torzs, string? kereskulcs, string? geptoken, CancellationToken ct)
    {
        using CancellationTokenSource idokorlat = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels when either the caller's token fires or 15 seconds pass, and
        // this one token covers both sending and reading the body.
        idokorlat.CancelAfter(TimeSpan.FromSeconds(15));
        CancellationToken token = idokorlat.Token;
        using HttpRequestMessage keres = new(HttpMethod.Post, new Uri(this.vegpont, muvelet))
        {
            Content = new StringContent(JsonSerializer.Serialize(torzs, JsonSerializerOptions.Web), Encoding.UTF8, "application/json")
        };
        keres.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        keres.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        // Only Aktival passes a key, and only Frissit passes a machine token, so each request
        // carries at most one of these headers.
        if (kereskulcs is not null)
            keres.Headers.Add("Idempotency-Key", kereskulcs);
        if (geptoken is not null)
            keres.Headers.Authorization = new AuthenticationHeaderValue("Bearer", geptoken);
        using HttpResponseMessage valasz = await this.http.SendAsync(keres, HttpCompletionOption.ResponseHeadersRead, token)
            .ConfigureAwait(false);
        RetryConditionHeaderValue? kesleltetes = valasz.Headers.RetryAfter;
        HttpStatusCode allapot = valasz.StatusCode;
        // Retry-After may hold an absolute date or a delta. A delta of 30 seconds becomes the
        // current UTC time plus 30 seconds, and a missing header yields null.
        DateTimeOffset? idopont = kesleltetes?.Date ?? (kesleltetes?.Delta is { } delta ? DateTimeOffset.UtcNow + delta : (DateTimeOffset?)null);
        DateTimeOffset? szerverIdopont = valasz.Headers.Date;
        // Token fields stay null here and are filled only by a body that passes validation below.
        LicencValasz eredmeny = new(allapot, null, null, null, null, null, idopont, szerverIdopont);
        // A reply that is not JSON is never read, so the caller decides on the status code alone.
        if (!string.Equals(valasz.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            return eredmeny;
        try
        {
            using Stream folyam = await valasz.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // Because SendAsync returned after the headers, the body is streamed here under the
            // same 15-second token.
            byte[] tarolo = await LicencFormatum.OlvasKorlatozvaAsync(folyam, 18432, token).ConfigureAwait(false);
            using JsonDocument dokumentum = JsonDocument.Parse(tarolo, LicencFormatum.JsonBeallitas);
            JsonElement gyoker = dokumentum.RootElement;
            if (valasz.StatusCode == HttpStatusCode.OK)
                return FeldolgozSikeresValaszt(gyoker, eredmeny, muvelet);
            if (LicencFormatum.MezoLista(gyoker, "error") && LicencFormatum.MezoLista(gyoker.GetProperty("error"), "code", "request_id"))
            {
                JsonElement hiba = gyoker.GetProperty("error");
                string? kod = LicencFormatum.Szoveg(hiba, "code");
                string? azonosito = LicencFormatum.Szoveg(hiba, "request_id");
                // The server code counts only when it passes the 1–64 Kod check and the request id
                // is 32 lowercase hex characters, otherwise the status-only result is returned.
                if (LicencFormatum.Kod(kod, 1, 64, true) && LicencFormatum.KisbetusHex(azonosito, 32))
                    return eredmeny with { SzerverKod = kod, KeresAzonosito = azonosito };
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidOperationException)
        {
            // A HTTP-állapot önmagában hordoz elégséges döntési információt.
        }
        return eredmeny;
    }
    private static LicencValasz FeldolgozSikeresValaszt(JsonElement gyoker, LicencValasz eredmeny, string muvelet)
    {
        if (muvelet is not ("activate" or "refresh"))
            return eredmeny;
        bool betoltes = muvelet == "activate";
        // Activation must also return machine_token, but refresh does not require it and does not
        // validate it.
        if (!(betoltes ? LicencFormatum.MezoLista(gyoker, "activation_id", "machine_token", "license")
                       : LicencFormatum.MezoLista(gyoker, "activation_id", "license"))
            || !LicencFormatum.Uuid(LicencFormatum.Szoveg(gyoker, "activation_id"), out Guid aktivalasId))
            return eredmeny;
        string? token = LicencFormatum.Szoveg(gyoker, "license");
        string? geptoken = LicencFormatum.Szoveg(gyoker, "machine_token");
        // The license token must hold between 1 and 16384 characters. A failed check returns the
        // status-only result instead of throwing.
        if (token is null || token.Length > 16384 || token.Length == 0
            || (betoltes && !LicencFormatum.Titok(geptoken)))
            return eredmeny;
        return eredmeny with { AktivalasId = aktivalasId, GepToken = geptoken, Token = token };
    }
}
