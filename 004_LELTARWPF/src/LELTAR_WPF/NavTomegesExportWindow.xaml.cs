using LELTAR.NAV;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF
{
    public partial class NavTomegesExportWindow : Window
    {
    }
}
