/*
 * Immutable records for a validated licence entitlement and an expiry ledger mark.
 */
namespace LELTAR_WPF.Licenc;

internal sealed record LicencJogosultsag(
    Guid LicencId,
    Guid AktivalasId,
    int MaxGepek,
    IReadOnlyList<string> Funkciok,
    DateTimeOffset KiadvaUtc,
    DateTimeOffset ErvenyesTolUtc,
    DateTimeOffset LejaratUtc)
{
    /// <summary>
    /// Trial status requires an exact, case-sensitive "trial" feature entry.
    /// </summary>
    internal bool Probalicenc => this.Funkciok.Contains("trial", StringComparer.Ordinal);
}
internal sealed record LicencKeretJel(Guid Azonosito, long Lejarat);
