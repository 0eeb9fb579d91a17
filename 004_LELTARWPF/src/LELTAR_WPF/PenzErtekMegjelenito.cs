using System.Windows;
using System.Windows.Controls;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Pénzérték jobbra igazított megjelenítése utótaggal (pl. „Ft”). Az igazítási tizedesjegyek
    /// számáig a hiányzó tizedeseket számjegyszélességű szóközzel tölti ki, így egy oszlopban
    /// a tizedesvesszők egymás alá kerülnek.
    /// </summary>
    public class PenzErtekMegjelenito : TextBlock
    {
        private const char SzamjegySzokoz = '\u2007';

        public static readonly DependencyProperty ErtekProperty =
            DependencyProperty.Register(nameof(Ertek), typeof(decimal?), typeof(PenzErtekMegjelenito),
                new PropertyMetadata(null, Frissit));

        public static readonly DependencyProperty UtotagProperty =
            DependencyProperty.Register(nameof(Utotag), typeof(string), typeof(PenzErtekMegjelenito),
                new PropertyMetadata("", Frissit));

        public static readonly DependencyProperty IgazitasiTizedesjegyekProperty =
            DependencyProperty.Register(nameof(IgazitasiTizedesjegyek), typeof(int), typeof(PenzErtekMegjelenito),
                new PropertyMetadata(0, Frissit));

        public PenzErtekMegjelenito()
        {
            TextAlignment = TextAlignment.Right;
        }

        public decimal? Ertek
        {
            get => (decimal?)GetValue(ErtekProperty);
            set => SetValue(ErtekProperty, value);
        }

        public string Utotag
        {
            get => (string)GetValue(UtotagProperty);
            set => SetValue(UtotagProperty, value);
        }

        public int IgazitasiTizedesjegyek
        {
            get => (int)GetValue(IgazitasiTizedesjegyekProperty);
            set => SetValue(IgazitasiTizedesjegyekProperty, value);
        }

        /// <summary>A megjelenített érték tizedesjegyeinek száma (záró nullák nélkül).</summary>
        public static int TizedesjegyekSzama(decimal? ertek)
        {
            if (ertek == null)
                return 0;
            decimal normalizalt = ertek.Value / 1.0000000000000000000000000000m;
            int jegyek = (decimal.GetBits(normalizalt)[3] >> 16) & 0xFF;
            return jegyek;
        }

        /// <summary>Egy csoport megjelenítőit ugyanannyi tizedesjegyre igazítja.</summary>
        public static void IgazitCsoportot(IEnumerable<PenzErtekMegjelenito> megjelenitok)
        {
            var lista = megjelenitok.Where(m => m != null).ToList();
            int max = lista.Count == 0 ? 0 : lista.Max(m => TizedesjegyekSzama(m.Ertek));
            foreach (PenzErtekMegjelenito megjelenito in lista)
                megjelenito.IgazitasiTizedesjegyek = max;
        }

        internal static string Formaz(decimal? ertek, int igazitasiTizedesjegyek, string? utotag)
        {
            if (ertek == null)
                return "";
            string szoveg = PenzugyiErtekKezelo.FormazMegjelenitesre(ertek.Value, PenzugyiErtekKezelo.KijelzesiKultura);
            int jegyek = TizedesjegyekSzama(ertek);
            if (igazitasiTizedesjegyek > jegyek)
            {
                int hianyzo = igazitasiTizedesjegyek - jegyek + (jegyek == 0 ? 1 : 0);
                szoveg += new string(SzamjegySzokoz, hianyzo);
            }
            return string.IsNullOrEmpty(utotag) ? szoveg : szoveg + " " + utotag;
        }

        private static void Frissit(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var megjelenito = (PenzErtekMegjelenito)d;
            megjelenito.Text = Formaz(megjelenito.Ertek, megjelenito.IgazitasiTizedesjegyek, megjelenito.Utotag);
        }
    }
}
