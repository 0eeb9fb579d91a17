/*
 * Dialog that asks for a minimum stock level for one or more selected products, prefilled with a
 * formatted starting value and limited to quantity input. On Apply, an empty or whitespace field
 * yields null, which means clear. Any other text must pass the input limiter, the quantity
 * precision check and parsing as a nonnegative decimal. Errors are shown inline and the dialog
 * stays open. On success, Minimum is set and DialogResult becomes true.
 */
using System.Windows;
using System.Windows.Controls;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    /// <summary>Egy vagy több kiválasztott termék minimumkészletének megadása üres mezőt nem mentett érték törlésként kezelve.</summary>
    public partial class KeszletFigyelesBeallitasWindow : Window
    {
        /// <summary>
        /// Holds the starting value until a successful Apply, so it should be read only when the
        /// dialog returned true.
        /// </summary>
        public decimal? Minimum { get; private set; }

        public KeszletFigyelesBeallitasWindow(int kijeloltTermekekSzama, decimal? kezdetiMinimum)
        {
            InitializeComponent();
            Minimum = kezdetiMinimum;
            kijelolesText.Text = "Kijelölt termékek: " + kijeloltTermekekSzama.ToString();
            minimumErtek.Text = kezdetiMinimum.HasValue ? PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(kezdetiMinimum.Value) : "";
            BeviteliKorlatKezelo.Korlatoz(minimumErtek, BeviteliMezoosztaly.DarabMennyiseg);
            // Selecting all on load means typing replaces the prefilled value.
            Loaded += (_, _) => { minimumErtek.Focus(); minimumErtek.SelectAll(); };
        }

        private void Alkalmazas_Click(object sender, RoutedEventArgs e)
        {
            decimal? ertek = null;
            string nyersErtek = (minimumErtek.Text ?? "").Trim();
            // Whitespace-only input counts as empty and clears the minimum.
            if (nyersErtek.Length > 0)
            {
                if (!BeviteliKorlatKezelo.ErvenyesVeglegesBevitel(minimumErtek, out string hiba))
                { HibatMutat(hiba); return; }
                // Zero is accepted; "-1" or a value with too many decimals shows the message
                // below.
                if (!BeviteliPontossag.ErvenyesReszlegesBevitel(nyersErtek, BeviteliMezoosztaly.DarabMennyiseg)
                    || !MunkalapKezelo.TryParseDecimalBevitel(nyersErtek, out decimal parsed) || parsed < 0m)
                { HibatMutat("Nemnegatív mennyiséget adj meg, vagy hagyd üresen a mezőt."); return; }
                ertek = parsed;
            }
            Minimum = ertek;
            // Setting DialogResult closes the modal dialog.
            DialogResult = true;
        }

        private void HibatMutat(string szoveg)
        {
            hibaText.Text = szoveg;
            hibaText.Visibility = Visibility.Visible;
            minimumErtek.Focus();
        }
    }
}
