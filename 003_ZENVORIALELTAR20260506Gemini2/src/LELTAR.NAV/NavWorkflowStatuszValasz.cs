namespace LELTAR.NAV;

/// <summary>Egy queryTransactionStatus válasz állapotai (nagybetűsen).</summary>
internal sealed record NavWorkflowStatuszValasz(
    string RequestStatus,
    string InvoiceStatus,
    string AnnulmentVerificationStatus,
    IReadOnlyList<string> ValidaciosUzenetek,
    string ValaszXml);
