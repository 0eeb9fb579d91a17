using System;

namespace LELTAR_WPF;

/// <summary>Az ARGB-színválasztó új színe (#AARRGGBB alakban).</summary>
internal sealed class ArgbSzinValtozottEventArgs : EventArgs
{
    internal ArgbSzinValtozottEventArgs(string argb)
    {
        Argb = argb;
    }

    internal string Argb { get; }
}
