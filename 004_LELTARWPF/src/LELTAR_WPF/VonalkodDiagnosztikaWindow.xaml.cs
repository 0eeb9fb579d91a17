/*
 * Diagnostic window that catches every keyboard event at window level through preview handlers and
 * writes each one as a numbered line into EsemenyekSzoveg. Key-down and key-up events each produce
 * a line through HozzaadEsemenyt. Text input produces a line only when it contains an STX or ETX
 * character. Printable key-down characters are also gathered into a buffer that
 * OsszeallitottSzoveg mirrors. Every handler marks its event handled. The counter and the buffer
 * are shared by all handlers, and only Torles_Click resets them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace LELTAR_WPF;

public partial class VonalkodDiagnosztikaWindow : Window
{
    /// <summary>
    /// Holds characters rebuilt from key-down events; each append is copied into
    /// OsszeallitottSzoveg so the text box always matches.
    /// </summary>
    private readonly StringBuilder _osszeallitottSzoveg = new();

    /// <summary>
    /// Shared by key and text lines and incremented before formatting, so the first line shows 001;
    /// values past 999 print in full.
    /// </summary>
    private int _esemenySorszam;

    public VonalkodDiagnosztikaWindow()
    {
        InitializeComponent();

        this.PreviewKeyDown += Ablak_PreviewKeyDown;
        this.PreviewKeyUp += Ablak_PreviewKeyUp;
        this.PreviewTextInput += Ablak_PreviewTextInput;

        // Focusing on load lets the preview events arrive without a click into the window.
        this.Loaded += (_, _) => this.Focus();
    }

    private void Ablak_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Ordinary text yields an empty note and is not logged or handled, so only STX/ETX input
        // is recorded here.
        var megjegyzes = SzovegVezerloMegjegyzes(e.Text);

        if (string.IsNullOrEmpty(megjegyzes))
            return;

        _esemenySorszam++;

        // Prints the code point of the first character, e.g. an STX composition shows U+0002.
        EsemenyekSzoveg.AppendText(
            $"{_esemenySorszam:000} TEXT  " +
            $"Karakter=U+{(int)e.Text[0]:X4}  " +
            $"[{megjegyzes}]" +
            Environment.NewLine);

        EsemenyekSzoveg.ScrollToEnd();

        e.Handled = true;
    }

    private void Ablak_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        // The effective key drives classification and character lookup, while the raw Key and
        // SystemKey are still logged for comparison.
        var key = KeyboardHelper.GetEffectiveKey(e.Key, e.SystemKey);
        var megjegyzes = VezerloMegjegyzes(key, modifiers);
        var karakter = "";

        // Annotated keys (prefix/suffix combinations, Enter) and modifier or control keys add
        // nothing to the rebuilt text.
        if (string.IsNullOrEmpty(megjegyzes) &&
            !IsModositoVagyVezerloBillentyu(key))
        {
            karakter = KeyboardHelper.GetCharacterFromKey(key);

            if (!string.IsNullOrEmpty(karakter))
            {
                _osszeallitottSzoveg.Append(karakter);
                OsszeallitottSzoveg.Text = _osszeallitottSzoveg.ToString();
            }
        }

        HozzaadEsemenyt(
            "DOWN",
            e.Key, e.SystemKey, key,
            modifiers,
            karakter,
            megjegyzes);

        e.Handled = true;
    }

    private void Ablak_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        var key = KeyboardHelper.GetEffectiveKey(e.Key, e.SystemKey);

        HozzaadEsemenyt(
            "UP  ",
            e.Key, e.SystemKey, key,
            modifiers,
            "",
            "");

        e.Handled = true;
    }

    private void HozzaadEsemenyt(
        string irany,
        Key key,
        Key systemKey,
        Key tenylegesBillentyu,
        ModifierKeys modifiers,
        string karakter,
        string megjegyzes)
    {
        _esemenySorszam++;

        // Uses the Win32 virtual-key code, e.g. Key.A logs VK=0x41.
        var virtualKey = KeyInterop.VirtualKeyFromKey(tenylegesBillentyu);
        // Combined flags print as the enum's list, e.g. Control and Shift give "Control, Shift".
        var modifierSzoveg = modifiers == ModifierKeys.None ? "-" : modifiers.ToString();
        var karakterSzoveg = MegjelenitKaraktert(karakter);
        var megjegyzesSzoveg = string.IsNullOrEmpty(megjegyzes) ? "" : $"  [{megjegyzes}]";

        EsemenyekSzoveg.AppendText(
            $"{_esemenySorszam:000} {irany}  " +
            $"Key={key,-12} " +
            $"System={systemKey,-12} " +
            $"Valódi={tenylegesBillentyu,-12} " +
            $"VK=0x{virtualKey:X2}  " +
            $"Mod={modifierSzoveg,-18} " +
            $"Karakter={karakterSzoveg}{megjegyzesSzoveg}" +
            Environment.NewLine);

        EsemenyekSzoveg.ScrollToEnd();
    }

    /// <summary>
    /// Order matters: the Alt checks require Alt alone, and the Ctrl branch runs before the Enter
    /// test, so a key with an accepted Ctrl combination is never labelled plain Enter.
    /// </summary>
    private static string VezerloMegjegyzes(Key key, ModifierKeys modifiers)
    {
        if (modifiers == ModifierKeys.Alt && key == Key.NumPad2)
            return "Alt+NumPad2 — STX, LELTÁR előtag";

        if (modifiers == ModifierKeys.Alt && key == Key.NumPad3)
            return "Alt+NumPad3 — ETX, LELTÁR utótag";

        if (KeyboardHelper.IsScannerControlCombination(modifiers))
        {
            if (key == Key.B)
                return "Ctrl+B — LELTÁR előtag";

            if (key == Key.C)
                return "Ctrl+C — LELTÁR utótag";

            return "Ctrl vezérlőkombináció";
        }

        // In WPF Key.Return and Key.Enter are the same value, so either test alone would match.
        if (key == Key.Return || key == Key.Enter)
            return "Enter";

        return "";
    }

    /// <summary>
    /// A null string makes IndexOf yield null, which is not &gt;= 0, so null returns "". STX is
    /// tested first, so text holding both characters is labelled STX.
    /// </summary>
    private static string SzovegVezerloMegjegyzes(string szoveg)
    {
        if (szoveg?.IndexOf('\u0002') >= 0)
            return "STX — LELTÁR előtag";

        if (szoveg?.IndexOf('\u0003') >= 0)
            return "ETX — LELTÁR utótag";

        return "";
    }

    private static bool IsModositoVagyVezerloBillentyu(Key key) =>
        key == Key.LeftAlt ||
        key == Key.RightAlt ||
        key == Key.LeftCtrl ||
        key == Key.RightCtrl ||
        key == Key.LeftShift ||
        key == Key.RightShift ||
        key == Key.Cancel ||
        key == Key.Return ||
        key == Key.Enter ||
        key == Key.Tab ||
        key == Key.None;

    /// <summary>
    /// Control characters are shown escaped, e.g. a tab prints as '\t' and a space as
    /// &lt;space&gt;.
    /// </summary>
    private static string MegjelenitKaraktert(string karakter)
    {
        if (string.IsNullOrEmpty(karakter))
            return "-";

        if (karakter == " ")
            return "<space>";

        return "'" +
               karakter
                   .Replace("\r", "\\r")
                   .Replace("\n", "\\n")
                   .Replace("\t", "\\t") +
               "'";
    }

    private void Torles_Click(object sender, RoutedEventArgs e)
    {
        _esemenySorszam = 0;
        _osszeallitottSzoveg.Clear();

        OsszeallitottSzoveg.Clear();
        EsemenyekSzoveg.Clear();
        // Refocusing the window after a button click keeps keystrokes flowing to the preview
        // handlers.
        this.Focus();
    }

    private void Masolas_Click(object sender, RoutedEventArgs e)
    {
        // An empty log is not copied, so the clipboard keeps its previous content.
        if (!string.IsNullOrEmpty(EsemenyekSzoveg.Text))
        {
            Clipboard.SetText(EsemenyekSzoveg.Text);
        }

        this.Focus();
    }

    private void Bezaras_Click(object sender, RoutedEventArgs e) => this.Close();
}
