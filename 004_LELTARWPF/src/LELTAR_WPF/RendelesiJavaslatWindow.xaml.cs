/*
 * Shows the reorder suggestions read-only in a dialog. The constructor computes the rows once and
 * wraps each in MegjelenitettSor for binding. It groups them in a ListCollectionView by supplier
 * group key and sets the count, the empty-list text and the campaign notice. Nothing recalculates
 * while the window is open.
 */
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

/// <summary>
/// Rendelési javaslat ablak. Nem módosítja az adatokat, csak a függő DataSet alapján
/// készült, azonosítón alapuló nézetet jeleníti meg.
/// </summary>
public partial class RendelesiJavaslatWindow : Window
{
    public RendelesiJavaslatWindow(DataSet adatbazis)
    {
        InitializeComponent();
        var sorok = RendelesiJavaslatKezelo.Keszit(adatbazis)
            .Select(sor => new MegjelenitettSor(sor))
            .ToArray();
        var nezet = new ListCollectionView(sorok);
        // A product with exactly one source is grouped under that source's key. Products with no
        // source, or with several, go into two fixed groups.
        nezet.GroupDescriptions.Add(new PropertyGroupDescription(nameof(MegjelenitettSor.CsoportKulcs)));
        javaslatGrid.ItemsSource = nezet;
        osszesitoText.Text = $"Termékek: {sorok.Length}";
        uresText.Visibility = sorok.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The campaign notice appears if at least one row is unverified in the active campaign.
        kampanyText.Visibility = sorok.Any(sor => sor.Leltarozatlan)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Becsukas_Click(object sender, RoutedEventArgs e) => Close();

    private sealed class MegjelenitettSor
    {
        private readonly RendelesiJavaslatSor _sor;

        public MegjelenitettSor(RendelesiJavaslatSor sor)
        {
            _sor = sor;
        }

        public int TermekId => _sor.TermekId;
        public string TermekNev => _sor.TermekNev;
        public string Mertekegyseg => _sor.Mertekegyseg;
        public bool Leltarozatlan => _sor.Leltarozatlan;
        public decimal? Keszlet => _sor.Keszlet;
        public decimal Minimum => _sor.Minimum;
        public decimal? Rendelendo => _sor.Rendelendo;
        /// <summary>
        /// The fixed keys keep products with no source or several sources apart from real supplier
        /// groups, so each product appears in exactly one group.
        /// </summary>
        public string CsoportKulcs => _sor.Forrasok.Count == 0 ? "synthetic:unknown"
            : _sor.Forrasok.Count == 1 ? _sor.Forrasok[0].CsoportKulcs : "synthetic:multiple";
        public string CsoportNev => _sor.Forrasok.Count == 0 ? "Ismeretlen beszállító"
            : _sor.Forrasok.Count == 1 ? _sor.Forrasok[0].MegjelenitettNev : "Több beszállító";
        public string ForrasokSzoveg => string.Join("; ", _sor.Forrasok.Select(forras =>
            forras.MegjelenitettNev));
        public string KeszletSzoveg => Mennyiseg(_sor.Keszlet);
        public string MinimumSzoveg => Mennyiseg(_sor.Minimum);
        public string RendelendoSzoveg => Mennyiseg(_sor.Rendelendo);
        /// <summary>
        /// Only the notes that apply are joined with " · ". If none apply, the result is an empty
        /// string.
        /// </summary>
        public string AllapotSzoveg => string.Join(" · ", new[]
        {
            _sor.Leltarozatlan ? "Még nem leltározott az aktív kampányban" : "",
            _sor.Keszlet is null ? "Ismeretlen készlet" : "",
            _sor.Forrasok.Count > 1 ? "Több ismert beszállító" : ""
        }.Where(szoveg => szoveg.Length > 0));

        /// <summary>
        /// A null quantity shows as "Ismeretlen" instead of a formatted number.
        /// </summary>
        private static string Mennyiseg(decimal? ertek)
            => ertek is null ? "Ismeretlen"
                : PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(ertek.Value);
    }
}
