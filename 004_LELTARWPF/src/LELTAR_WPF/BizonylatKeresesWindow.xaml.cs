/*
 * A dialog that searches sales documents and goods receipts as the user types, and passes the
 * chosen one back through two properties and DialogResult. Each text change restarts a 250 ms
 * timer, and the search runs on the timer's tick or at once when the mode changes. The index is
 * built at the first non-blank search and is never rebuilt while the window is open. Opening a hit
 * sets exactly one of KivalasztottEladas or KivalasztottBevetelezesId and closes the dialog with
 * true.
 */
using LELTAR.Shared;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LELTAR_WPF;

/// <summary>
/// Központi eladási és bevételezési bizonylatkereső.
/// A bizonylatokat lokálisan szűri, nem ír és nem indít internetkeresést.
/// </summary>
public partial class BizonylatKeresesWindow : Window
{
    private readonly DataSet _adatbazis;
    private readonly DispatcherTimer _keresesIdozito;
    /// <summary>
    /// Set only through ??= in FrissitTalalatokat, so later changes to the DataSet do not reach it.
    /// </summary>
    private BizonylatKeresesiIndex? _keresesiIndex;

    public BizonylatKeresesWindow(DataSet adatbazis)
    {
        _adatbazis = adatbazis;
        _keresesIdozito = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _keresesIdozito.Tick += KeresesIdozito_Tick;

        InitializeComponent();

        // Because IsLoaded is already true here, the selection change can run a search that fills
        // the grids with an empty result.
        Loaded += (sender, e) => keresesiModCombo.SelectedIndex = 0;
        // Stops a pending tick from searching after the window has closed.
        Closed += (sender, e) => _keresesIdozito.Stop();
    }

    public BizonylatListaElem? KivalasztottEladas { get; private set; }

    public int? KivalasztottBevetelezesId { get; private set; }

    private void KeresesText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores text changes that arrive before the window has loaded.
        if (!IsLoaded)
        {
            return;
        }

        // Restarting the timer means the search runs only after 250 ms without typing.
        _keresesIdozito.Stop();
        _keresesIdozito.Start();
    }

    private void KeresesIdozito_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each restart produce a single search.
        _keresesIdozito.Stop();
        FrissitTalalatokat();
    }

    private void KeresesiModCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            // A mode change searches at once and cancels any pending tick.
            _keresesIdozito.Stop();
            FrissitTalalatokat();
        }
    }

    private void FrissitTalalatokat()
    {
        string keresesiSzoveg = keresesText?.Text ?? "";
        // Blank text yields an empty result without building the index.
        BizonylatKeresesiEredmeny eredmeny = string.IsNullOrWhiteSpace(keresesiSzoveg)
            ? new BizonylatKeresesiEredmeny()
            : BizonylatKeresesKezelo.Keres(
                _keresesiIndex ??= BizonylatKeresesKezelo.KeszitIndexet(_adatbazis),
                keresesiSzoveg,
                KeresesiMod());

        eladasokGrid.ItemsSource = eredmeny.Eladasok;
        bevetelezesekGrid.ItemsSource = eredmeny.Bevetelezesek;
        talalatDarabText.Text = eredmeny.Eladasok.Count + " eladás, " + eredmeny.Bevetelezesek.Count + " bevételezés";
    }

    private BizonylatKeresesiMod KeresesiMod()
    {
        // The selected item's Tag is parsed as a mode name; a missing or unparsable Tag falls back
        // to Minden.
        return Enum.TryParse(
            (keresesiModCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
            out BizonylatKeresesiMod mod)
            ? mod
            : BizonylatKeresesiMod.Minden;
    }

    private void EladasokGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (eladasokGrid.SelectedItem is EladasiBizonylatKeresesiTalalat)
        {
            MegnyitKijeloltet();
        }
    }

    private void BevetelezesekGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (bevetelezesekGrid.SelectedItem is BevetelezesiBizonylatKeresesiTalalat)
        {
            MegnyitKijeloltet();
        }
    }

    private void Megnyitas_Click(object sender, RoutedEventArgs e)
    {
        MegnyitKijeloltet();
    }

    private void MegnyitKijeloltet()
    {
        // Tab 0 holds sales and tab 1 holds receipts, and only the selection on the active tab
        // counts. With nothing selected there, the dialog stays open.
        if (talalatTabok.SelectedIndex == 0 && eladasokGrid.SelectedItem is EladasiBizonylatKeresesiTalalat eladas)
        {
            KivalasztottEladas = eladas.Bizonylat;
            KivalasztottBevetelezesId = null;
            DialogResult = true;
            return;
        }

        if (talalatTabok.SelectedIndex == 1 && bevetelezesekGrid.SelectedItem is BevetelezesiBizonylatKeresesiTalalat bevetelezes)
        {
            KivalasztottEladas = null;
            KivalasztottBevetelezesId = bevetelezes.Azonosito;
            DialogResult = true;
        }
    }

    private void Bezaras_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

/// <summary>
/// Row model for the sales grid; its read-only properties forward Bizonylat fields and fall back to
/// empty, zero or MinValue when Bizonylat is null.
/// </summary>
public sealed class EladasiBizonylatKeresesiTalalat
{
    public BizonylatListaElem? Bizonylat { get; set; }

    public string Tipus => Bizonylat?.TipusFelirat ?? "";

    public int Azonosito => Bizonylat?.Azonosito ?? 0;

    public string Bizonylatszam => Bizonylat?.Bizonylatszam ?? "";

    public DateTime Datum => Bizonylat?.Datum ?? DateTime.MinValue;

    public string Partner => Bizonylat?.PartnerNev ?? "";

    public decimal BruttoVegosszeg => Bizonylat?.BruttoVegosszeg ?? 0m;

    public string Allapot => Bizonylat?.BelsoAllapotFelirat ?? "";

    public string TalalatOka { get; set; } = "";
}

/// <summary>
/// Row model for the receipts grid; Datum comes from the goods arrival date.
/// </summary>
public sealed class BevetelezesiBizonylatKeresesiTalalat
{
    public BevetelezesListaElem? Bevetelezes { get; set; }

    public int Azonosito => Bevetelezes?.BevetelezesId ?? 0;

    public DateTime Datum => Bevetelezes?.AruBeerkezese ?? DateTime.MinValue;

    public string Partner => Bevetelezes?.BeszallitoMegjelenitettNev ?? "";

    public string Bizonylatszam => Bevetelezes?.Bizonylatszam ?? "";

    public string SzallitoiSzamlaszam => Bevetelezes?.Szamlaszam ?? "";

    public string Allapot => Bevetelezes?.Allapot ?? "";

    public string TalalatOka { get; set; } = "";
}

/// <summary>
/// Both lists start empty and are never null.
/// </summary>
public sealed class BizonylatKeresesiEredmeny
{
    public List<EladasiBizonylatKeresesiTalalat> Eladasok { get; } = new List<EladasiBizonylatKeresesiTalalat>();

    public List<BevetelezesiBizonylatKeresesiTalalat> Bevetelezesek { get; } = new List<BevetelezesiBizonylatKeresesiTalalat>();
}
