namespace LELTAR.NAV;

/// <summary>Egy beküldött tranzakció követésének utolsó ismert állapota.</summary>
internal sealed record NavWorkflowKovetesiEredmeny(
    string TransactionId,
    string Muvelet,
    string Allapot,
    bool Vegleges,
    IReadOnlyList<string> ValidaciosUzenetek,
    string StatuszValaszXml);
