/*
 * Immutable list entries, and a page of entries with its paging counters.
 */
using System;
using System.Collections.Generic;

namespace LELTAR.NAV;

public sealed record NavNyugtaListaElem(
    string Id, DateOnly Nap, string KezdoSorszam, string SzoftverNev,
    string Statusz, decimal Vegosszeg, int ErtekesitesDarab, int ModositasDarab);

/// <summary>Egy oldalnyi lista + lapozási metaadat.</summary>
public sealed record NavNyugtaLista(
    IReadOnlyList<NavNyugtaListaElem> Elemei, int Oldal, int OsszesOldal, int OsszesElem)
{
    /// <summary>
    /// Page 2 of 3 gives true; 3 of 3 gives false.
    /// </summary>
    public bool VanTovabbiOldal => Oldal < OsszesOldal;
}
