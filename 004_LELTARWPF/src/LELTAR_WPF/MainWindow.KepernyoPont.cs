using System.Runtime.InteropServices;

namespace LELTAR_WPF;

public partial class MainWindow
{
    /// <summary>Natív képernyőpont (Win32 POINT) fizikai képpontban, a GetCursorPos kimenete.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KepernyoPont
    {
        /// <summary>
        /// X before Y mirrors the native POINT layout; don't reorder.
        /// </summary>
        public int X;
        public int Y;
    }
}
