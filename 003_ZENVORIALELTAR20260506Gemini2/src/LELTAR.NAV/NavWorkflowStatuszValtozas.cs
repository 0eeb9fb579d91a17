namespace LELTAR.NAV;

/// <summary>A követés közben megváltozott tranzakcióállapot.</summary>
internal sealed record NavWorkflowStatuszValtozas(
    string TransactionId,
    string Muvelet,
    string Allapot,
    IReadOnlyList<string> ValidaciosUzenetek,
    string StatuszValaszXml);
