/*
 * Exception holding a message, an optional code and a caller-set flag.
 */
using System;

namespace LELTAR.NAV;

public sealed class NavNyugtaProtokollException : Exception
{
    public NavNyugtaProtokollException(string uzenet, bool bizonytalan, string? kod = null) : base(uzenet)
    {
        Bizonytalan = bizonytalan;
        Kod = kod;
    }

    public bool Bizonytalan { get; }

    /// <summary>
    /// Null unless the thrower passes a code.
    /// </summary>
    public string? Kod { get; }
}
