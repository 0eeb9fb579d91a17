/*
 * Verifies signed licence tokens against the RSA public keys given to the constructor. The
 * constructor checks each key id and PEM text, accepts only 3072–8192-bit keys, and keeps just the
 * public parameters keyed by id. An empty key set throws. Ellenoriz splits a compact JWS, picks
 * the key named by the header kid, and checks the signature over the first two segments. Only
 * after that does it parse the payload, which EllenorizAllitasokat checks against the exact claim
 * set, value ranges, machine fingerprint and time rules. Parsing and crypto failures of the caught
 * kinds come back as HibasFormatum rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace LELTAR_WPF.Licenc;

/// <summary>A beépített nyilvános kiadáskulcsok alapján ellenőrzi az aláírt licenctokeneket.</summary>
internal sealed class LicencEllenorzo
{
    /// <summary>
    /// If iat lies more than this far ahead of the local clock, the result is OraElteres. With
    /// most=1000, iat=1061 gives OraElteres and iat=1060 passes.
    /// </summary>
    internal const int OraElteresToleranciaMasodperc = 60;

    /// <summary>
    /// Ordinal comparison, so the kid must match a stored id exactly.
    /// </summary>
    private readonly Dictionary<string, RSAParameters> kulcsok = new(StringComparer.Ordinal);

    internal LicencEllenorzo(IReadOnlyDictionary<string, string> megbizhatoKulcsok)
    {
        foreach (var (azonosito, pem) in megbizhatoKulcsok)
        {
            // Each id must be 1–64 characters from the LicencFormatum.Kod alphabet, and each PEM
            // text at most 16384 characters.
            if (!LicencFormatum.Kod(azonosito, 1, 64) || string.IsNullOrEmpty(pem) || pem.Length > 16_384)
                throw new FormatException();
            var forras = pem.AsSpan().Trim();
            PemFields mezok = default;
            // The PEM block must cover the whole trimmed text, so no text may come before or after
            // it. The label must be PUBLIC KEY or RSA PUBLIC KEY.
            var pemEsDerKulcs = PemEncoding.TryFind(forras, out mezok) &&
                mezok.Location.GetOffsetAndLength(forras.Length) == (0, forras.Length) &&
                (forras[mezok.Label].SequenceEqual("PUBLIC KEY".AsSpan()) ||
                 forras[mezok.Label].SequenceEqual("RSA PUBLIC KEY".AsSpan()));
            if (!pemEsDerKulcs)
                throw new FormatException();
            using var rsa = RSA.Create();
            rsa.ImportFromPem(forras);
            if (rsa.KeySize is < 3072 or > 8192) throw new FormatException();
            // ExportParameters(false) keeps only the public modulus and exponent. The RSA object
            // is disposed at the end of each loop pass.
            kulcsok.Add(azonosito, rsa.ExportParameters(false));
        }
        if (kulcsok.Count == 0) throw new FormatException();
    }

    /// <summary>
    /// Egy kompakt JWS licenctoken (fejléc.payload.aláírás, base64url) ellenőrzése: a fejléc kid-je szerinti
    /// megbízható kulccsal PS256/RS256 aláírás, majd az állítások a gép lenyomatára és az adott időpontra.
    /// </summary>
    internal LicencAllapot Ellenoriz(string token, string gephash, DateTimeOffset most)
    {
        try
        {
            // The length limit is checked before any splitting or decoding.
            if (string.IsNullOrEmpty(token) || token.Length > LicencFormatum.MaxTokenHossz)
                return new(LicencEllenorzes.HibasFormatum, null);
            var reszek = token.Split('.');
            if (reszek.Length != 3)
                return new(LicencEllenorzes.HibasFormatum, null);
            using var fejlec = JsonDocument.Parse(LicencFormatum.Base64UrlBajtok(reszek[0]), LicencFormatum.JsonBeallitas);
            var alg = LicencFormatum.Szoveg(fejlec.RootElement, "alg");
            var kid = LicencFormatum.Szoveg(fejlec.RootElement, "kid");
            // Any algorithm other than PS256 or RS256 is rejected, and so is a kid that has no
            // stored key.
            if (alg is not ("PS256" or "RS256") || kid is null || !kulcsok.TryGetValue(kid, out var kulcs))
                return new(LicencEllenorzes.HibasFormatum, null);
            var alairas = LicencFormatum.Base64UrlBajtok(reszek[2]);
            // The signed bytes are the first two segments exactly as they appear in the token,
            // joined by a dot.
            var alairt = System.Text.Encoding.ASCII.GetBytes(reszek[0] + "." + reszek[1]);
            using (var rsa = RSA.Create(kulcs))
            {
                // PS256 uses PSS padding and RS256 uses PKCS#1 v1.5 padding, both with SHA-256.
                if (!rsa.VerifyData(alairt, alairas, HashAlgorithmName.SHA256,
                        alg == "PS256" ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1))
                    return new(LicencEllenorzes.HibasFormatum, null);
            }
            // The payload is decoded and parsed only after the signature has been verified.
            using var payload = JsonDocument.Parse(LicencFormatum.Base64UrlBajtok(reszek[1]), LicencFormatum.JsonBeallitas);
            return EllenorizAllitasokat(payload.RootElement, gephash, most.ToUnixTimeSeconds());
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or KeyNotFoundException)
        {
            // Only the four listed exception types become HibasFormatum. Any other type reaches
            // the caller.
            return new(LicencEllenorzes.HibasFormatum, null);
        }
    }

    /// <summary>
    /// The payload must hold exactly these twelve fields. The uuids must be in canonical form, and
    /// exp must be later than both iat and nbf. After that the checks run in order: format, then
    /// machine, then clock skew, then nbf, then expiry.
    /// </summary>
    private static LicencAllapot EllenorizAllitasokat(JsonElement payload, string gephash, long most)
    {
        if (!LicencFormatum.MezoLista(payload,
                "version", "iss", "aud", "license_id", "activation_id", "machine_fingerprint",
                "max_machines", "features", "iat", "nbf", "exp", "jti") ||
            !Egesz(payload, "version", 1, 2, out var version) ||
            LicencFormatum.Szoveg(payload, "iss") != "https://licenckiado.example" ||
            LicencFormatum.Szoveg(payload, "aud") != "LELTAR-DESKTOP" ||
            !LicencFormatum.Uuid(LicencFormatum.Szoveg(payload, "license_id"), out var licenszId) ||
            !LicencFormatum.Uuid(LicencFormatum.Szoveg(payload, "activation_id"), out var aktivalasId) ||
            !LicencFormatum.Uuid(LicencFormatum.Szoveg(payload, "jti"), out _) ||
            !Egesz(payload, "max_machines", 1, 65_535, out var maxGep) ||
            !Egesz(payload, "iat", 1, LicencFormatum.MaxUnixIdo, out var iat) ||
            !Egesz(payload, "nbf", 1, LicencFormatum.MaxUnixIdo, out var nbf) ||
            !Egesz(payload, "exp", 1, LicencFormatum.MaxUnixIdo, out var lejarat) ||
            lejarat <= iat || lejarat <= nbf)
            return new(LicencEllenorzes.HibasFormatum, null);
        var kapottHash = LicencFormatum.Szoveg(payload, "machine_fingerprint");
        // MezoLista has already proved that this field exists, so GetProperty cannot miss it.
        var featureElem = payload.GetProperty("features");
        // 64 lowercase hex characters is the form LicencGep.LenyomatKeszitese produces.
        if (!LicencFormatum.KisbetusHex(kapottHash, 64) ||
            featureElem.ValueKind != JsonValueKind.Array || featureElem.GetArrayLength() > 32)
            return new(LicencEllenorzes.HibasFormatum, null);
        var features = new List<string>(featureElem.GetArrayLength());
        foreach (var feature in featureElem.EnumerateArray())
        {
            // Feature names are 1–64 characters with no uppercase letters, because nagybetu is
            // false.
            if (feature.ValueKind != JsonValueKind.String || !LicencFormatum.Kod(feature.GetString(), 1, 64, false))
                return new(LicencEllenorzes.HibasFormatum, null);
            features.Add(feature.GetString()!);
        }
        var probalicenc = features.Contains("trial");
        // A token with "trial" must be version 2 with max_machines 1. A token without it must be
        // version 1.
        if (version != (probalicenc ? 2 : 1) || (probalicenc && maxGep != 1))
            return new(LicencEllenorzes.HibasFormatum, null);
        if (kapottHash != gephash) return new(LicencEllenorzes.MasikGep, null);
        if (iat - most > OraElteresToleranciaMasodperc) return new(LicencEllenorzes.OraElteres, null);
        // A future nbf counts only when it is also later than iat. With iat=nbf=1000 and most=990,
        // the token is accepted as valid.
        if (nbf > most && nbf > iat) return new(LicencEllenorzes.MegNemErvenyes, null);
        var jogosultsag = new LicencJogosultsag(licenszId, aktivalasId, (int)maxGep, features.AsReadOnly(),
            DateTimeOffset.FromUnixTimeSeconds(iat), DateTimeOffset.FromUnixTimeSeconds(nbf), DateTimeOffset.FromUnixTimeSeconds(lejarat));
        // An expired licence still returns its entitlement, so the window can show the expiry
        // date.
        return new(most < lejarat ? LicencEllenorzes.Ervenyes : LicencEllenorzes.Lejart, jogosultsag);
    }

    private static bool Egesz(JsonElement payload, string mezo, long min, long max, out long ertek)
    {
        ertek = 0;
        var elem = payload.GetProperty(mezo);
        // Fractions and values outside Int64 fail TryGetInt64. Both bounds are inclusive.
        return elem.ValueKind == JsonValueKind.Number && elem.TryGetInt64(out ertek) && ertek >= min && ertek <= max;
    }
}
