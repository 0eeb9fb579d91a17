/*
 * Immutable detail record pairing an id and status with a summary.
 */
namespace LELTAR.NAV;

public sealed record NavNyugtaReszlet(string Id, string Statusz, NavNyugtaOsszesites Osszesites);
