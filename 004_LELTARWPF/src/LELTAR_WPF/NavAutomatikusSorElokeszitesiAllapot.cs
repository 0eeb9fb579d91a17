/*
 * Holds what the automatic NAV-row preparation changed so it can be undone: the added transaction
 * rows, each invoice's prior NAV state, and the ID-counter snapshot.
 */
using LELTAR.Shared;
using System.Collections.Generic;
using System.Data;

namespace LELTAR_WPF;

/// <summary>Az automatikus NAV-sorok próbaidejű módosításának visszavonási állapota.</summary>
internal sealed class NavAutomatikusSorElokeszitesiAllapot
{
    internal IdSzamlaloAllapot? IdAllapot { get; set; }
    internal bool VanValtozas => UjNavSorok.Count > 0;
    internal List<DataRow> UjNavSorok { get; } = new();
    internal Dictionary<DataRow, string> EredetiSzamlaNavAllapotok { get; } = new();
}
