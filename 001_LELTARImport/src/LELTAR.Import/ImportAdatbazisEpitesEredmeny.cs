/*
 * Carries the outcome of building the import database: integer tallies for each kind of record
 * that was imported, linked, normalized, skipped or discarded. It also holds an optional
 * stock-value warning text with its reference products and a list of general warnings. The class
 * has no logic of its own. Every property is freely settable except Warnings, so the builder fills
 * it in and callers read it afterwards.
 */
using LELTAR.Shared;

namespace LELTAR.Import;

/// <summary>Import adatbázis elkészítésének eredménye és diagnosztikai összefoglalója.</summary>
internal sealed class ImportAdatbazisEpitesEredmeny
{
    public int ImportedProductCount { get; set; }
    public int InactiveImportedProductCount { get; set; }
    public int ActiveChainReelCount { get; set; }
    public int NewTransactionBarcodeCount { get; set; }
    public int LinkedTransactionBarcodeCount { get; set; }
    public int UnresolvedTransactionBarcodeCount { get; set; }
    public int TransactionRowsWithoutProductMatchCount { get; set; }
    public int TransactionRowsWithMultipleProductMatchesCount { get; set; }
    public int ConflictingTransactionBarcodeCount { get; set; }
    public int HistoricalProductNameMismatchCount { get; set; }
    public int SkippedHistoricalSupplierLinkCount { get; set; }
    public int OpeningStockReceiptCount { get; set; }
    public int OpeningStockTransactionCount { get; set; }
    /// <summary>
    /// Nullable, so it stays null unless a stock-value warning is assigned; KeszletertekReferencia
    /// below is likewise optional.
    /// </summary>
    public string? KeszletertekFigyelmeztetes { get; set; }
    public IReadOnlyList<KeszletertekReferenciaTermek>? KeszletertekReferencia { get; set; }
    public int ImportedReceiptCount { get; set; }
    public int ImportedReceiptLineCount { get; set; }
    public int ImportedOpenDeliveryNoteCount { get; set; }
    public int ImportedPartnerlessDeliveryNoteCount { get; set; }
    public int ImportedClosedDeliveryNoteCount { get; set; }
    public int DiscardedClosedDeliveryNoteCount { get; set; }
    public int ImportedCashReceiptCount { get; set; }
    public int ImportedInvoiceCount { get; set; }
    public int SkippedDraftInvoiceCount { get; set; }
    public int ImportedStockCorrectionCount { get; set; }
    public int ImportedOperationalTransactionCount { get; set; }
    public int NormalizedNonStockTransactionCount { get; set; }
    /// <summary>
    /// The property is getter-only and starts as an empty list, so it is never null. Warnings are
    /// appended to it rather than the list being replaced.
    /// </summary>
    public List<string> Warnings { get; } = [];
}
