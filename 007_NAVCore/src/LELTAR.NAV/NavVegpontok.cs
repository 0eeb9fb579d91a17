using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using LELTAR.Szamlazas;

namespace LELTAR.NAV;

/// <summary>An HTTP status or NAV processing failure that callers can treat as an error.</summary>
public sealed class NavEafaKivetel : Exception
{
    /// <summary>
    /// The server's Retry-After value when given; only this assembly can set or read it.
    /// </summary>
    internal RetryConditionHeaderValue? RetryAfter { get; init; }

    public NavEafaKivetel(
        string uzenet,
        HttpStatusCode? httpStatusz = null,
        string? kod = null)
        : base(uzenet)
    {
        HttpStatusz = httpStatusz;
        Kod = kod;
    }

    public HttpStatusCode? HttpStatusz { get; }

    public string? Kod { get; }

    /// <summary>
    /// Only 429, 502, 503 and 504 count as transient; a null status never does.
    /// </summary>
    public bool Atmeneti => HttpStatusz is HttpStatusCode.TooManyRequests or
        HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable
        or HttpStatusCode.GatewayTimeout;
}

/// <summary>Egy feldolgozott eÁFA-listaválasz állapota és bizonylatai.</summary>
public sealed record NavEafaListaValasz(
    bool Kesz,
    DateTimeOffset? ElerhetoEddig,
    IReadOnlyList<XElement> Bizonylatok);

/// <summary>Egy feldolgozott vámlista-oldal bizonylatai és lapozási állapota.</summary>
public sealed record NavEafaVamOldal(
    int Aktualis,
    int Osszes,
    IReadOnlyList<XElement> Bizonylatok);
