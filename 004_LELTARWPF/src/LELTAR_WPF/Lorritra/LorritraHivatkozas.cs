/*
 * Immutable record pairing a URL with its page type, optionally with product id and name.
 */
namespace LELTAR_WPF.Lorritra;

internal sealed record LorritraHivatkozas(
    Uri Url,
    LorritraOldalTipus Tipus,
    string? TermekId = null,
    string? Nev = null);
