using System.Net;
using System.Net.Http.Headers;

namespace LELTAR.NAV;

/// <summary>Egy NAV-nak küldött XML-kérés HTTP-válasza.</summary>
public sealed record NavHttpValasz(
    HttpStatusCode StatusCode,
    string ValaszSzoveg,
    RetryConditionHeaderValue? RetryAfter)
{
    /// <summary>
    /// Every 2xx status counts as success, including 204 with an empty body.
    /// </summary>
    public bool Sikeres => (int)StatusCode is >= 200 and < 300;
}
