using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace LELTAR_WPF
{
    /// <summary>
    /// Billentyűzetként működő vonalkódolvasó figyelése egy ablakon: a gyorsan (olvasóval) érkező
    /// karakterek sorozatát Enterrel lezárva beolvasott vonalkódként adja át; a kézi gépelést nem zavarja.
    /// </summary>
    internal sealed class VonalkodBevitelKezelo
    {
        private const int MaxBillentyuKozMs = 60;
        private const int MinKodHossz = 4;

        private readonly Action<string> beolvasva;
        private readonly Func<bool> aktiv;
        private readonly StringBuilder puffer = new();
        private readonly Stopwatch utolsoBillentyu = new();

        internal VonalkodBevitelKezelo(Window ablak, Action<string> beolvasva, Func<bool>? aktiv = null)
        {
            this.beolvasva = beolvasva ?? throw new ArgumentNullException(nameof(beolvasva));
            this.aktiv = aktiv ?? (() => true);
            ablak.PreviewTextInput += Ablak_PreviewTextInput;
            ablak.PreviewKeyDown += Ablak_PreviewKeyDown;
        }

        private void Ablak_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
                return;
            if (utolsoBillentyu.IsRunning && utolsoBillentyu.ElapsedMilliseconds > MaxBillentyuKozMs)
                puffer.Clear();
            puffer.Append(e.Text);
            utolsoBillentyu.Restart();
        }

        private void Ablak_PreviewKeyDown(object sender, KeyEventArgs e)
        {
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
    }
}
