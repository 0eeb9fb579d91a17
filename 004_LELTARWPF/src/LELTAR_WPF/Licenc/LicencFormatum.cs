/*
 * Strict validators and bounded readers shared by the licence JSON contract. They cover
 * character-class and length checks, canonical uuid and base64url decoding, exact field sets and
 * size-limited stream reads. Each returns false or throws rather than accepting a near match.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LELTAR_WPF.Licenc;

/// <summary>Az eszköz és a kiszolgáló közötti JSON-szerződés szigorú formátumszabályai.</summary>
internal static class LicencFormatum
{
    internal const int MaxTokenHossz = 16_384;
    internal const long MaxUnixIdo = 253_402_300_799;
    internal static readonly JsonDocumentOptions JsonBeallitas = new() { MaxDepth = 8 };

    internal static bool KisbetusHex(string? ertek, int hossz) =>
        ertek is not null && ertek.Length == hossz && ertek.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// ToString("D") gives lowercase with hyphens, so uppercase or braced input fails the round
    /// trip.
    /// </summary>
    internal static bool Uuid(string? ertek, out Guid azonosito) =>
        Guid.TryParseExact(ertek, "D", out azonosito) && ertek == azonosito.ToString("D");

    internal static bool Kod(string? ertek, int min, int max, bool nagybetu = true) =>
        ertek is not null && ertek.Length >= min && ertek.Length <= max &&
        ertek.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' || nagybetu && c is >= 'A' and <= 'Z');

    internal static bool Titok(string? ertek) => Kod(ertek, 43, 43);

    internal static byte[] Base64UrlBajtok(string ertek)
    {
        if (!Kod(ertek, 1, MaxTokenHossz)) throw new FormatException();
        var bajtok = Base64Url.DecodeFromChars(ertek.AsSpan());
        // The re-encode comparison lets only the one canonical encoding of each byte sequence
        // pass.
        if (Base64Url.EncodeToString(bajtok) != ertek) throw new FormatException();
        return bajtok;
    }

    internal static bool MezoLista(JsonElement objektum, params string[] vartMezok)
    {
        if (objektum.ValueKind is not JsonValueKind.Object) return false;
        var mezok = new System.Collections.Generic.HashSet<string>(vartMezok, StringComparer.Ordinal);
        // A duplicate or unexpected name fails, because Remove returns false for it. Any expected
        // name left over also fails.
        foreach (var mezo in objektum.EnumerateObject()) if (!mezok.Remove(mezo.Name)) return false;
        return mezok.Count == 0;
    }

    internal static string? Szoveg(JsonElement elem, string mezo) =>
        elem.TryGetProperty(mezo, out var ert) && ert.ValueKind == JsonValueKind.String ? ert.GetString() : null;

    internal static byte[] OlvasKorlatozva(Stream folyam, int hatar)
    {
        // Reading one byte past the limit is what proves the stream is too long. With hatar=16,
        // reading 17 bytes throws, while 16 or fewer are returned.
        var bajtok = new byte[hatar + 1];
        var olvasva = folyam.ReadAtLeast(bajtok, bajtok.Length, throwOnEndOfStream: false);
        if (olvasva > hatar) throw new InvalidDataException();
        return bajtok.AsSpan(0, olvasva).ToArray();
    }

    internal static async Task<byte[]> OlvasKorlatozvaAsync(Stream folyam, int hatar, CancellationToken ct)
    {
        var bajtok = new byte[hatar + 1];
        var olvasva = await folyam.ReadAtLeastAsync(bajtok, bajtok.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (olvasva > hatar) throw new InvalidDataException();
        return bajtok.AsSpan(0, olvasva).ToArray();
    }
}
