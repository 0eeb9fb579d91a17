namespace LELTAR_WPF;

public partial class MainWindow
{
    /// <summary>A címkesablon-szerkesztő panel, első megnyitáskor jön létre, és a gazdaelemben marad.</summary>
    private CimkeSablonSzerkesztoPanel? cimkeSablonSzerkesztoPanel;
}
