using System.Diagnostics;

namespace LELTAR_WPF;

/// <summary>A program hibanaplója: a nem megjelenített hibák a Trace-figyelőkhöz kerülnek.</summary>
internal static class AppNaplozo
{
    internal static void Hiba(string uzenet, Exception? hiba = null)
    {
        if (hiba is null)
            Trace.TraceError("{0}", uzenet);
        else
            Trace.TraceError("{0}: {1}", uzenet, hiba);
    }
}
