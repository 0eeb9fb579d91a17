namespace LELTAR.NAV;

/// <summary>Egy bizonytalan beküldés NAV-oldalon megtalált tranzakciója.</summary>
internal sealed record NavWorkflowHelyreallitasEredmeny(string TransactionId, string ValaszXml);
