using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LELTAR_WPF
{
    /// <summary>
    /// Bármilyen háttéren olvasható figyelmeztető szöveg három rétegben: sötét árnyék,
    /// világos körvonal és a figyelmeztető színű felső szöveg.
    /// </summary>
    internal sealed class HaromretegFigyelmeztetoSzoveg : Grid
    {
        private readonly TextBlock arnyek = UjReteg(Brushes.Black, new Thickness(1, 1, 0, 0));
        private readonly TextBlock korvonal = UjReteg(Brushes.White, new Thickness(0, 0, 1, 1));
        private readonly TextBlock felso = UjReteg(Brushes.DarkRed, new Thickness(0));

        internal HaromretegFigyelmeztetoSzoveg()
        {
            IsHitTestVisible = false;
            arnyek.Opacity = 0.5;
            Children.Add(arnyek);
            Children.Add(korvonal);
            Children.Add(felso);
        }

        internal string Text
        {
            get => felso.Text;
            set
            {
                arnyek.Text = value;
                korvonal.Text = value;
                felso.Text = value;
            }
        }

        private static TextBlock UjReteg(Brush szin, Thickness eltolas) => new()
        {
            Foreground = szin,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = eltolas
        };
    }
}
