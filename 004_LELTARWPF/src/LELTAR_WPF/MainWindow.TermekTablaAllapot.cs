using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LELTAR_WPF;

public partial class MainWindow
{
    // A termék- és partnertábla nézetállapota: soron belüli termékszerkesztő, szűrővezérlők frissítésének
    // jelzője, a tranzakciók kezdete, a cikkszámlista felugró ablaka és a keresési oszlopok.
    private TermekTablaSorSzerkesztoKezelo? termekTablaSorSzerkeszto;
    private bool _termekSzuroVezerlokFrissulnek;
    private DateTime? _legkorabbiTranzakcioIdopont;
    private Popup? _termekCikkszamokPopup;
    private DataGridColumn? _termekTablaKeresesiOszlop;
    private DataGridColumn? _partnerTablaKeresesiOszlop;
}
