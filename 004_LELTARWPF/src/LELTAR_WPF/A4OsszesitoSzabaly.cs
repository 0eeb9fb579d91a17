namespace LELTAR_WPF;

/// <summary>
/// Az A4 bizonylat összesítőjének szabályai: kulcsonkénti ÁFA-tábla csak több ÁFA-kulcsnál kell;
/// egyetlen kulcsnál a végösszegsorok felirata mutatja a kulcsot.
/// </summary>
internal static class A4OsszesitoSzabaly
{
    /// <summary>
    /// A single ÁFA rate needs no per-rate table; zero or negative band counts also give false.
    /// </summary>
    internal static bool KellKulcsonkentiAfaTabla(int afaSavokSzama) => afaSavokSzama > 1;

    /// <summary>
    /// Only with exactly one band and a non-blank rate label is the label appended, e.g. "Összesen"
    /// and "27%" give "Összesen (27%)".
    /// </summary>
    internal static string VegosszegFelirat(string felirat, int afaSavokSzama, string egyetlenAfaFelirat)
        => afaSavokSzama == 1 && !string.IsNullOrWhiteSpace(egyetlenAfaFelirat)
            ? felirat + " (" + egyetlenAfaFelirat + ")"
            : felirat;
}
