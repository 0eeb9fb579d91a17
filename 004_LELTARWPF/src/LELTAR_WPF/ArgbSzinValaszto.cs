using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// ARGB-színválasztó a munkalapstílus szerkesztőjéhez: négy csúszka (átlátszóság, vörös, zöld, kék)
/// és a #AARRGGBB alakú kód; minden változás SzinValtozott eseményt ad.
/// </summary>
internal sealed class ArgbSzinValaszto : UserControl
{
    private readonly TextBlock mezoFelirat = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
    private readonly Border minta = new() { Height = 28, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 6) };
    private readonly Slider[] csuszkak = new Slider[4];
    private readonly TextBox kodMezo = new() { Margin = new Thickness(0, 6, 0, 0) };
    private bool frissites;

    internal event EventHandler<ArgbSzinValtozottEventArgs>? SzinValtozott;

    public ArgbSzinValaszto()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(mezoFelirat);
        panel.Children.Add(minta);
        string[] nevek = ["Átlátszóság", "Vörös", "Zöld", "Kék"];
        for (int i = 0; i < csuszkak.Length; i++)
        {
            var csuszka = new Slider { Minimum = 0, Maximum = 255, IsSnapToTickEnabled = true, TickFrequency = 1 };
            csuszka.ValueChanged += (_, _) => CsuszkaValtozott();
            csuszkak[i] = csuszka;
            panel.Children.Add(new TextBlock { Text = nevek[i] });
            panel.Children.Add(csuszka);
        }
        kodMezo.LostKeyboardFocus += (_, _) => KodValtozott();
        kodMezo.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) KodValtozott();
        };
        panel.Children.Add(kodMezo);
        Content = panel;
    }

    /// <summary>A szerkesztett mező neve és jelenlegi színe (esemény nélkül).</summary>
    internal void Kivalaszt(string mezoNev, string? argb)
    {
        mezoFelirat.Text = mezoNev;
        Beallit(Olvas(argb) ?? Colors.Transparent, false);
    }

    private void CsuszkaValtozott()
    {
        if (frissites) return;
        var szin = Color.FromArgb((byte)csuszkak[0].Value, (byte)csuszkak[1].Value, (byte)csuszkak[2].Value, (byte)csuszkak[3].Value);
        Beallit(szin, true);
    }

    private void KodValtozott()
    {
        if (frissites) return;
        Color? szin = Olvas(kodMezo.Text);
        if (szin != null)
            Beallit(szin.Value, true);
    }

    private void Beallit(Color szin, bool jelez)
    {
        frissites = true;
        try
        {
            csuszkak[0].Value = szin.A;
            csuszkak[1].Value = szin.R;
            csuszkak[2].Value = szin.G;
            csuszkak[3].Value = szin.B;
            kodMezo.Text = Kod(szin);
            minta.Background = new SolidColorBrush(szin);
        }
        finally
        {
            frissites = false;
        }
        if (jelez)
            SzinValtozott?.Invoke(this, new ArgbSzinValtozottEventArgs(Kod(szin)));
    }

    private static string Kod(Color szin) => string.Create(CultureInfo.InvariantCulture, $"#{szin.A:X2}{szin.R:X2}{szin.G:X2}{szin.B:X2}");

    private static Color? Olvas(string? argb)
    {
        string kod = (argb ?? "").Trim().TrimStart('#');
        if (kod.Length == 6) kod = "FF" + kod;
        if (kod.Length != 8 || !uint.TryParse(kod, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint ertek))
            return null;
        return Color.FromArgb((byte)(ertek >> 24), (byte)(ertek >> 16), (byte)(ertek >> 8), (byte)ertek);
    }
}
