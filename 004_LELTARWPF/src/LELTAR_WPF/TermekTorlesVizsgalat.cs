using System.Collections.Generic;

namespace LELTAR_WPF
{
    /// <summary>A törlésre kijelölt termékek vizsgálata: a törölhetők és a nem törölhetők az akadály okával.</summary>
    internal sealed class TermekTorlesVizsgalat
    {
        internal List<int> TorolhetoTermekAzonositok { get; } = new List<int>();

        internal Dictionary<int, string> NemTorolhetoTermekek { get; } = new Dictionary<int, string>();
    }
}
