/*
 * Holds one product id with its row-state snapshots; a null list is stored as an empty one, so
 * Sorok is never null.
 */
using System.Collections.Generic;

namespace LELTAR.Shared;

public sealed class TermekCikkszamAllapot
{
    internal TermekCikkszamAllapot(
        int termekId,
        IReadOnlyList<DataRowAllapotPillanatkep> sorok)
    {
        TermekId = termekId;
        Sorok = sorok ?? System.Array.Empty<DataRowAllapotPillanatkep>();
    }

    internal int TermekId { get; }
    internal IReadOnlyList<DataRowAllapotPillanatkep> Sorok { get; }
}
