using System.Windows.Threading;

namespace LELTAR_WPF;

public partial class MainWindow
{
    /// <summary>A licencállapot-sáv 5 másodperces frissítése (kereskedelmi kiadásban).</summary>
    private DispatcherTimer? licencAllapotIdozito;

    /// <summary>Igaz, amíg egy háttérbeli licencállapot-olvasás fut (nem indul párhuzamosan másik).</summary>
    private bool licencAllapotOlvasasFut;
}
