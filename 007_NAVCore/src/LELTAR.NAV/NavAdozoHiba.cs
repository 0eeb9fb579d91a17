using System.Net;

namespace LELTAR.NAV;

/// <summary>A NAV hibás válaszát jelző kivétel.</summary>
public sealed class NavAdozoHiba( string muvelet, string kod, string keresAzonosito, HttpStatusCode? httpStatusz = null, TimeSpan? ujraproba = null )
    : Exception( "A NAV nem válaszolt rendesen (" + muvelet + ": " + kod + ")." ) {

    /// <summary>A NAV hibakódja.</summary>
    public string Kod { get; } = kod;

    /// <summary>A kérés azonosítója.</summary>
    public string KeresAzonosito { get; } = keresAzonosito;

    /// <summary>HTTP státusz - ha van.</summary>
    public HttpStatusCode? HttpStatusz { get; } = httpStatusz;

    /// <summary>Újrapróbálkozás előtti várakozási idő.</summary>
    internal TimeSpan? Ujraproba { get; } = ujraproba;
}
