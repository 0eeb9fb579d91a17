using System;

namespace LELTAR.NAV;

public sealed class NavNyugtaProtokollException : Exception
{
    public NavNyugtaProtokollException(string uzenet, bool bizonytalan) : base(uzenet)
    {
        Bizonytalan = bizonytalan;
    }

    public bool Bizonytalan { get; }
}
