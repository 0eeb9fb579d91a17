using System.Windows;

namespace LELTAR_WPF
{
    /// <summary>Külön ablakban megnyitott munkalap: az ablak tartalma a munkalapkezelő.</summary>
    internal sealed class MunkalapWindow : Window
    {
        internal MunkalapWindow(MunkalapKezelo munkalapKezelo)
        {
            Title = "Munkalap";
            Width = 1200;
            Height = 800;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = munkalapKezelo;
        }
    }
}
