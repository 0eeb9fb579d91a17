/*
 * Defines immutable carrier types for a test submission flow against the invoice service: the
 * identity and environment of a prepared request, a copied UTF-8 request body, raw manage and
 * recovery response XML, a status change with validation messages, a final submission outcome, and
 * an exception that carries the rejecting response XML. Every constructor turns null strings into
 * empty strings and null message lists into empty arrays, so readers of these properties get no
 * null. All constructors except the status change's are internal, so only this assembly can build
 * the other types.
 */
namespace LELTAR.NAV;

public sealed class NavTesztStatuszValtozas
{
    /// <summary>
    /// This is the only public constructor here; each optional argument left out ends up as an
    /// empty string or an empty list.
    /// </summary>
    public NavTesztStatuszValtozas(
        string transactionId,
        string muvelet,
        string allapot,
        IReadOnlyList<string>? validaciosUzenetek = null,
        string? bekuldesValaszXml = null,
        string? statuszValaszXml = null,
        string? requestId = null)
    {
        // Coalescing here lets callers test for "" without also checking for null.
        TransactionId = transactionId ?? "";
        Muvelet = muvelet ?? "";
        Allapot = allapot ?? "";
        ValidaciosUzenetek = validaciosUzenetek ?? Array.Empty<string>();
        BekuldesValaszXml = bekuldesValaszXml ?? "";
        StatuszValaszXml = statuszValaszXml ?? "";
        RequestId = requestId ?? "";
    }

    public string TransactionId { get; }
    public string Muvelet { get; }
    public string Allapot { get; }
    public IReadOnlyList<string> ValidaciosUzenetek { get; }
    public string BekuldesValaszXml { get; }
    public string StatuszValaszXml { get; }
    public string RequestId { get; }
}

public sealed class NavTesztBekuldesElokeszites
{
    /// <summary>
    /// When no environment is passed, Kornyezet is NavKornyezet.Teszt.
    /// </summary>
    internal NavTesztBekuldesElokeszites(
        string requestId,
        string technicalUser,
        string muvelet,
        NavKornyezet kornyezet = NavKornyezet.Teszt)
    {
        RequestId = requestId ?? "";
        TechnicalUser = technicalUser ?? "";
        Muvelet = muvelet ?? "";
        Kornyezet = kornyezet;
    }

    public string RequestId { get; }
    public string TechnicalUser { get; }
    public string Muvelet { get; }
    public NavKornyezet Kornyezet { get; }
}

public sealed class NavTesztBekuldesKeres
{
    private readonly byte[] _utf8Body;

    internal NavTesztBekuldesKeres(string requestId, string muvelet, ReadOnlyMemory<byte> utf8Body)
    {
        RequestId = requestId ?? "";
        Muvelet = muvelet ?? "";
        // ToArray copies the bytes, so later writes to the caller's buffer do not change the
        // stored body.
        _utf8Body = utf8Body.ToArray();
    }

    public string RequestId { get; }
    public string Muvelet { get; }
    /// <summary>
    /// Each read returns a fresh clone, so a caller that edits the returned array does not alter
    /// the stored body; each access allocates, so keep the result if you need it more than once.
    /// </summary>
    public byte[] Utf8Body => (byte[])_utf8Body.Clone();
}

public sealed class NavTesztManageValasz
{
    internal NavTesztManageValasz(string requestId, string muvelet, string valaszXml)
    {
        RequestId = requestId ?? "";
        Muvelet = muvelet ?? "";
        ValaszXml = valaszXml ?? "";
    }

    public string RequestId { get; }
    public string Muvelet { get; }
    public string ValaszXml { get; }
}

public sealed class NavTesztHelyreallitasEredmeny
{
    internal NavTesztHelyreallitasEredmeny(string transactionId, string valaszXml)
    {
        TransactionId = transactionId ?? "";
        ValaszXml = valaszXml ?? "";
    }

    public string TransactionId { get; }
    public string ValaszXml { get; }
}

public sealed class NavTesztBekuldesElutasitvaException : InvalidOperationException
{
    /// <summary>
    /// Deriving from InvalidOperationException means existing handlers for that type also catch
    /// this rejection.
    /// </summary>
    internal NavTesztBekuldesElutasitvaException(string message, string valaszXml) : base(message)
    {
        ValaszXml = valaszXml ?? "";
    }

    public string ValaszXml { get; }
}

public sealed class NavTesztBekuldesEredmeny
{
    internal NavTesztBekuldesEredmeny(
        string transactionId,
        string muvelet,
        string allapot,
        bool vegleges,
        IReadOnlyList<string> validaciosUzenetek,
        string statuszValaszXml)
    {
        TransactionId = transactionId ?? "";
        Muvelet = muvelet ?? "";
        Allapot = allapot ?? "";
        Vegleges = vegleges;
        ValidaciosUzenetek = validaciosUzenetek ?? Array.Empty<string>();
        StatuszValaszXml = statuszValaszXml ?? "";
    }

    public string TransactionId { get; }
    public string Muvelet { get; }
    public string Allapot { get; }
    /// <summary>
    /// Vegleges is stored as given and does not affect Siker below; for example Muvelet "annul"
    /// with Allapot "VERIFICATION_DONE" gives Siker true, because the operation match ignores case,
    /// while Allapot "done" with any other operation gives false, because the state match is
    /// ordinal.
    /// </summary>
    public bool Vegleges { get; }
    /// <summary>ANNUL esetén a VERIFICATION_DONE, egyébként a DONE állapot sikeres.</summary>
    public bool Siker => string.Equals(Muvelet, "ANNUL", StringComparison.OrdinalIgnoreCase)
        ? string.Equals(Allapot, "VERIFICATION_DONE", StringComparison.Ordinal)
        : string.Equals(Allapot, "DONE", StringComparison.Ordinal);
    public IReadOnlyList<string> ValidaciosUzenetek { get; }
    public string StatuszValaszXml { get; }
}
