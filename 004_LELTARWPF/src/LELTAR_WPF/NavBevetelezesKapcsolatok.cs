/*
 * Defines an immutable record holding a version, an identity string, a revision and a list of
 * links, plus optional lists that default to empty, and an exception whose fixed message says the
 * links changed meanwhile and asks the user to reopen the view.
 */
using System;
using System.Collections.Generic;

namespace LELTAR_WPF;

internal sealed record NavElolegUgyletKapcsolat(string ElolegKulcs, string VegszamlaKulcs);

internal sealed class NavKapcsolatiAllapotValtozottKivetel : InvalidOperationException
{
    internal NavKapcsolatiAllapotValtozottKivetel()
        : base("A kapcsolatok közben megváltoztak. Nyisd meg újra a nézetet a friss állapothoz.")
    {
    }
}

internal sealed record NavBevetelezesKapcsolatok(
    int Verzio,
    string Azonossag,
    long Revizio,
    IReadOnlyList<NavBevetelezesKapcsolat> Kapcsolatok)
{
    /// <summary>
    /// An unset init-only list reads as a shared empty array rather than null.
    /// </summary>
    public IReadOnlyList<NavCsomagSzabaly> CsomagSzabalyok { get; init; }
        = Array.Empty<NavCsomagSzabaly>();

    public IReadOnlyList<NavElolegUgyletKapcsolat> ElolegUgyletek { get; init; }
        = Array.Empty<NavElolegUgyletKapcsolat>();

    public IReadOnlyList<NavElolegUgyletKapcsolat> ElolegUgyletKizarasok { get; init; }
        = Array.Empty<NavElolegUgyletKapcsolat>();
}
