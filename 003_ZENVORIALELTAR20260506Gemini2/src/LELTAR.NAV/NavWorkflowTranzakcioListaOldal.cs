namespace LELTAR.NAV;

/// <summary>Egy queryTransactionList oldal tranzakciói és lapozási adata.</summary>
internal sealed record NavWorkflowTranzakcioListaOldal(
    int? ElerhetoOldal,
    IReadOnlyList<(string TransactionId, DateTime InsDate)> Tranzakciok,
    string ValaszXml);
