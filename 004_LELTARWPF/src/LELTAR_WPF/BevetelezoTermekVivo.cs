using System.Data;
using System.Windows;

namespace LELTAR_WPF;

/// <summary>Meglévő termék kiválasztása a bevételezés hiányzó terméktételéhez a termékválasztó ablakkal.</summary>
internal static class BevetelezoTermekVivo
{
    internal static DataRow? Valaszt(FrameworkElement tulajdonos, DataTable leltar)
    {
        var ablak = new KorrekcioTermekValasztoWindow(leltar, "Hiányzó terméktétel pótlása")
        {
            Owner = Window.GetWindow(tulajdonos)
        };
        // A cancelled or closed dialog gives null; only a confirmed choice returns a row.
        return ablak.ShowDialog() == true ? ablak.KivalasztottTermek : null;
    }
}
