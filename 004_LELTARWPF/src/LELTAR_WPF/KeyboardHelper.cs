using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;

namespace LELTAR_WPF;

/// <summary>Billentyűzet-segédfüggvények a vonalkódolvasó bevitelének értelmezéséhez.</summary>
internal static class KeyboardHelper
{
    /// <summary>Alt mellett a WPF Key.System-et ad; ilyenkor a valódi billentyű a SystemKey.</summary>
    internal static Key GetEffectiveKey(Key key, Key systemKey)
        => key == Key.System ? systemKey : key;

    /// <summary>Ctrl lenyomva Alt nélkül: vezérlőkombináció (a Ctrl+Alt, azaz AltGr karaktert ad).</summary>
    internal static bool IsScannerControlCombination(ModifierKeys modifiers)
        => (modifiers & ModifierKeys.Control) != 0 && (modifiers & ModifierKeys.Alt) == 0;

    /// <summary>A billentyű által az aktuális billentyűzetkiosztáson és módosítóállapotban adott karakter.</summary>
    internal static string GetCharacterFromKey(Key key)
    {
        int virtualKey = KeyInterop.VirtualKeyFromKey(key);
        var allapot = new byte[256];
        if (!GetKeyboardState(allapot))
            return string.Empty;
        uint scanKod = MapVirtualKey((uint)virtualKey, 0);
        var puffer = new StringBuilder(4);
        int eredmeny = ToUnicode((uint)virtualKey, scanKod, allapot, puffer, puffer.Capacity, 0);
        return eredmeny > 0 ? puffer.ToString(0, eredmeny) : string.Empty;
    }

    [DllImport("user32.dll")]
    private static extern bool GetKeyboardState(byte[] lpKeyState);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
        [Out, MarshalAs(UnmanagedType.LPWStr, SizeParamIndex = 4)] StringBuilder pwszBuff, int cchBuff, uint wFlags);
}
