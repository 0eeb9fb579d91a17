using System.Data;

namespace LELTAR_WPF;

/// <summary>
/// A lezárt eladásban hivatkozott termékeket használt jelöléssel látja el.
/// </summary>
internal static class TermekHasznalatKezelo
{
    /// <summary>
    /// A megadott termékazonosítókat hasznalva=1 értékre állítja, és újraszámítja a leltározandóságukat.
    /// Az első érvénytelen termékazonosító teljes műveleti hibát jelent a hívó réteg számára.
    /// </summary>
    internal static void JelolLezartEladasTermekeit(DataTable leltar, IEnumerable<int> termekAzonositok)
    {
        if (leltar is null) throw new ArgumentNullException(nameof(leltar));
        if (termekAzonositok is null) throw new ArgumentNullException(nameof(termekAzonositok));
        if (!leltar.Columns.Contains("hasznalva")) throw new InvalidOperationException("A terméktörzsből hiányzik a hasznalva mező.");

        // Each ID is handled once. A missing product throws midway, and rows marked before it stay
        // changed.
        foreach (int termekId in termekAzonositok.Distinct())
        {
            DataRow? termekSor = leltar.Rows.Find(termekId);
            if (termekSor is null) throw new InvalidOperationException("A lezárt eladás egyik terméke már nem található.");
            // Products already marked are skipped. The stocktake state is recalculated only when
            // the flag actually changes.
            if (KeszletKorrekcioKezelo.TermekBoolErteke(termekSor, "hasznalva", false)) continue;

            termekSor["hasznalva"] = true;
            KeszletKorrekcioKezelo.FrissitLeltarozandoAllapotot(leltar.DataSet, termekSor);
        }
    }
}
