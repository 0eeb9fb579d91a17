using System.Runtime.InteropServices;

namespace LELTAR_WPF;

/// <summary>A GetMonitorInfo által kitöltött Win32 MONITORINFO szerkezet.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MonitorInfo
{
    public int Meret;
    public KepernyoTeglalap MonitorTerulet;
    public KepernyoTeglalap Munkaterulet;
    public uint Jelzok;
}
