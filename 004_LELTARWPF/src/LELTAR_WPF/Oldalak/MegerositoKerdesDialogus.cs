using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>
    /// Végleges művelet megerősítése: a kérdés szövege alatt egy jelölőnégyzet, amelyet be kell pipálni,
    /// hogy az OK gomb elérhető legyen.
    /// </summary>
    internal sealed class MegerositoKerdesDialogus : Window
    {
        private readonly CheckBox pipa;

        internal MegerositoKerdesDialogus(string cim, string kerdes, string pipaSzoveg)
        {
            Title = cim;
            Width = 460;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            pipa = new CheckBox { Content = pipaSzoveg, Margin = new Thickness(0, 12, 0, 0) };
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0), IsEnabled = false };
            pipa.Checked += (_, _) => ok.IsEnabled = true;
            pipa.Unchecked += (_, _) => ok.IsEnabled = false;
            ok.Click += (_, _) => DialogResult = true;

            var gombok = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            gombok.Children.Add(ok);
            gombok.Children.Add(new Button { Content = "Mégse", IsCancel = true, MinWidth = 80 });
            var tartalom = new StackPanel { Margin = new Thickness(16) };
            tartalom.Children.Add(new TextBlock { Text = kerdes, TextWrapping = TextWrapping.Wrap });
            tartalom.Children.Add(pipa);
            tartalom.Children.Add(gombok);
            Content = tartalom;
        }

        /// <summary>A megerősítő jelölőnégyzet be van-e pipálva.</summary>
        internal bool Bepipalas => pipa.IsChecked == true;
    }
}
