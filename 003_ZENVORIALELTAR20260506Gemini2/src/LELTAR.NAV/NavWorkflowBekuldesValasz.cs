namespace LELTAR.NAV;

/// <summary>Egy manageInvoice/manageAnnulment elfogadott válasza.</summary>
internal sealed record NavWorkflowBekuldesValasz(string TransactionId, string ValaszXml);
