using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>Állapotjelző színek a felület szövegeihez.</summary>
internal static class UiStatusz
{
    internal static Brush HibaSzin { get; } = Fagyasztott(Color.FromRgb(0xC6, 0x28, 0x28));

    private static Brush Fagyasztott(Color szin)
    {
        var ecset = new SolidColorBrush(szin);
        ecset.Freeze();
        return ecset;
    }
}
