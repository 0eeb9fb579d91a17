/*
 * Holds one queryTransactionStatus outcome: the transaction id, the environment, one record per
 * processingResult and the raw response XML.
 */
namespace LELTAR.NAV;

/// <summary>Egy NAV-tranzakció queryTransactionStatus szerinti állapota, számlánként.</summary>
public sealed class NavTranzakcioVizsgalatEredmeny
{
    /// <summary>
    /// Only this assembly can construct it. A null id, list or XML is replaced by an empty value,
    /// so these get-only properties are never null.
    /// </summary>
    internal NavTranzakcioVizsgalatEredmeny(
        string transactionId,
        NavKornyezet kornyezet,
        IReadOnlyList<NavTranzakcioFeldolgozasiEredmeny> feldolgozasiEredmenyek,
        string valaszXml)
    {
        TransactionId = transactionId ?? "";
        Kornyezet = kornyezet;
        FeldolgozasiEredmenyek = feldolgozasiEredmenyek ?? Array.Empty<NavTranzakcioFeldolgozasiEredmeny>();
        ValaszXml = valaszXml ?? "";
    }

    public string TransactionId { get; }
    public NavKornyezet Kornyezet { get; }
    public IReadOnlyList<NavTranzakcioFeldolgozasiEredmeny> FeldolgozasiEredmenyek { get; }
    public string ValaszXml { get; }
}

/// <summary>Egy processingResult: a számla indexe, állapota és validációs üzenetei.</summary>
public sealed record NavTranzakcioFeldolgozasiEredmeny(
    int Index,
    string InvoiceStatus,
    IReadOnlyList<string> ValidaciosUzenetek);
