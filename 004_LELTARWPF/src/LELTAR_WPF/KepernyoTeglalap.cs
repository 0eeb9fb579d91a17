using System.Runtime.InteropServices;

namespace LELTAR_WPF;

/// <summary>Natív képernyőtéglalap (Win32 RECT) fizikai képpontban.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct KepernyoTeglalap
{
    public int Bal;
    public int Felso;
    public int Jobb;
    public int Also;
}
