using System.Data;

namespace LELTAR_WPF;

public partial class MainWindow
{
    // A SZÁMLÁZÓ terméktörzsmásolatának figyelt leltártáblája, adatbázis-hatóköre és az ütemezett frissítés jelzője.
    private DataTable? offlineTermektorTabla;
    /// <summary>
    /// This is compared with the active database file's scope before any offline takeover.
    /// </summary>
    private string? offlineTermektorHatokor;
    private bool offlineTermektorFrissitesVarakozik;
}
