using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace LELTAR_WPF
{
    /// <summary>
    /// Billentyűzetként működő vonalkódolvasó figyelése egy ablakon: a gyorsan (olvasóval) érkező
    /// karakterek sorozatát Enterrel lezárva, vagy a LELTÁR elő- és utótagja (STX/ETX karakter, Alt+NumPad2/Alt+NumPad3,
    /// Ctrl+B/Ctrl+C) közé foglalva beolvasott vonalkódként adja át; a kézi gépelést nem zavarja.
    /// </summary>
    internal sealed class VonalkodBevitelKezelo
    {
        private const int MaxBillentyuKozMs = 60;
        private const int MinKodHossz = 4;

        private readonly Action<string> beolvasva;
        private readonly Func<bool> aktiv;
        private readonly StringBuilder puffer = new();
        private readonly Stopwatch utolsoBillentyu = new();
        private bool keretben;

        internal VonalkodBevitelKezelo(Window ablak, Action<string> beolvasva, Func<bool>? aktiv = null)
        {
            this.beolvasva = beolvasva ?? throw new ArgumentNullException(nameof(beolvasva));
            this.aktiv = aktiv ?? (() => true);
            ablak.PreviewTextInput += Ablak_PreviewTextInput;
            ablak.PreviewKeyDown += Ablak_PreviewKeyDown;
        }

        private void Ablak_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == "\u0002" || e.Text == "\u0003")
            {
                e.Handled = Keret(e.Text == "\u0002");
                return;
            }
            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
                return;
            if (utolsoBillentyu.IsRunning && utolsoBillentyu.ElapsedMilliseconds > MaxBillentyuKozMs)
            {
                puffer.Clear();
                keretben = false;
            }
            puffer.Append(e.Text);
            utolsoBillentyu.Restart();
        }

        private void Ablak_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Key billentyu = KeyboardHelper.GetEffectiveKey(e.Key, e.SystemKey);
            ModifierKeys modositok = Keyboard.Modifiers;
            bool vezerlo = KeyboardHelper.IsScannerControlCombination(modositok);
            if ((modositok == ModifierKeys.Alt && billentyu == Key.NumPad2) || (vezerlo && billentyu == Key.B))
            {
                e.Handled = Keret(true);
                return;
            }
            if ((modositok == ModifierKeys.Alt && billentyu == Key.NumPad3) || (vezerlo && billentyu == Key.C))
            {
                e.Handled = Keret(false);
                return;
            }
            if (e.Key != Key.Enter && e.Key != Key.Return)
                return;
            bool gyors = utolsoBillentyu.IsRunning && utolsoBillentyu.ElapsedMilliseconds <= MaxBillentyuKozMs;
            string kod = puffer.ToString().Trim();
            puffer.Clear();
            utolsoBillentyu.Reset();
            if (!gyors || kod.Length < MinKodHossz || !aktiv())
                return;
            e.Handled = true;
            beolvasva(kod);
        }

        /// <summary>
        /// Előtag: keretes kód kezdődik; utótag: a gyorsan érkezett keret tartalma beolvasott vonalkód.
        /// Igaz, ha a billentyű a keret része (a vezérlő nem kapja meg).
        /// </summary>
        private bool Keret(bool elotag)
        {
            if (elotag)
            {
                puffer.Clear();
                keretben = aktiv();
                utolsoBillentyu.Restart();
                return keretben;
            }
            bool keretes = keretben && utolsoBillentyu.IsRunning && utolsoBillentyu.ElapsedMilliseconds <= MaxBillentyuKozMs;
            keretben = false;
            if (!keretes)
                return false;
            string kod = puffer.ToString().Trim();
            puffer.Clear();
            utolsoBillentyu.Reset();
            if (kod.Length > 0 && aktiv())
                beolvasva(kod);
            return true;
        }
    }
}
