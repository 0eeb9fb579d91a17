namespace LELTAR_WPF;

public partial class MainWindow
{
    /// <summary>A nyitott LORRITRA-összehasonlító ablak (egyszerre egy); bezáráskor null.</summary>
    private LorritraOsszehasonlitoWindow? lorritraOsszehasonlitoAblak;
}
