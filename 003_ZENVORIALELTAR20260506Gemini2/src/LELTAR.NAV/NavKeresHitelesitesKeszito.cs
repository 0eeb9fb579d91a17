/*
 * Builds the authentication part of a NAV request header: the id, a UTC timestamp with
 * milliseconds, and an uppercase-hex SHA3-512 signature over the id, the UTC time to the second,
 * the signing key and an optional partial signature. The settings overload only takes the signing
 * key from NavSettings.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LELTAR.NAV;

/// <summary>
/// A NAV Online Számla v3 kérésaláírása: requestSignature = SHA3-512(requestId + UTC yyyyMMddHHmmss
/// + aláírókulcs [+ manageInvoice/manageAnnulment esetén a műveletenkénti SHA3-512(operation + base64) hash]),
/// nagybetűs hexában.
/// </summary>
internal static class NavKeresHitelesitesKeszito
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    internal static RequestAuth Keszit(DateTime idopontUtc, string requestId, NavSettings settings,
        string? reszAlairas = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return Keszit(idopontUtc, requestId, settings.SigningKey, reszAlairas);
    }

    internal static RequestAuth Keszit(DateTime idopontUtc, string requestId, string alairoKulcs,
        string? reszAlairas)
    {
        // The whole string must be 1 to 30 letters, digits, '+' or '_'; \A and \z anchor both
        // ends, so a trailing newline fails.
        if (requestId is null || !Regex.IsMatch(requestId, @"\A[+a-zA-Z0-9_]{1,30}\z"))
            throw new ArgumentException("A NAV requestId 1-30 karakteres, [+a-zA-Z0-9_] jelekből álló azonosító.",
                nameof(requestId));
        if (string.IsNullOrEmpty(alairoKulcs))
            throw new ArgumentException("A NAV kérésaláíráshoz aláírókulcs szükséges.", nameof(alairoKulcs));
        // Local times are converted to UTC, while Unspecified is taken as already UTC.
        DateTime utc = idopontUtc.Kind == DateTimeKind.Local ? idopontUtc.ToUniversalTime() : idopontUtc;
        string idobelyeg = utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Invariant);
        // The same instant appears in two formats: the timestamp element keeps milliseconds, while
        // the signature input is cut to whole seconds.
        string alairas = NavKriptografia.Sha3_512Hex(
            requestId + utc.ToString("yyyyMMddHHmmss", Invariant) + alairoKulcs + (reszAlairas ?? ""));
        return new RequestAuth(requestId, idobelyeg, alairas);
    }
}
