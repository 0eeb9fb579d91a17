/*
 * Two modal correction dialogs. The first edits a product's quantity or gross unit price, or asks
 * for a quantity to add, and returns the checked decimal in UjErtek. The second lets the user pick
 * a row from a partner DataTable and returns it in KivalasztottPartner. Each dialog sets
 * DialogResult to true only after its own checks pass, and the caller reads the result property
 * after that. In the partner dialog, sorting a column also makes it the search column, and typing
 * in the search box scrolls to a match in that column instead of filtering.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

public partial class KorrekcioErtekModositasWindow : Window
{
    /// <summary>
    /// Only BruttoEgysegar is treated as a price; every other type, including HozzaadottMennyiseg,
    /// uses quantity formatting and quantity error messages.
    /// </summary>
    private readonly KorrekcioErtekTipus _tipus;
    /// <summary>
    /// Null is turned into empty here, so Formaz can test the unit with IsNullOrWhiteSpace alone.
    /// </summary>
    private readonly string _me;

    internal KorrekcioErtekModositasWindow(
        KorrekcioErtekTipus tipus,
        string termekNev,
        decimal jelenlegiErtek,
        string me = "")
    {
        InitializeComponent();
        _tipus = tipus;
        _me = me ?? "";

        termekText.Text = termekNev ?? "";
        // Any type other than Mennyiseg gets the price labels first; the HozzaadottMennyiseg block
        // below then replaces them.
        bool mennyiseg = tipus == KorrekcioErtekTipus.Mennyiseg;
        Title = mennyiseg ? "Mennyiség módosítása" : "Egységár módosítása";
        jelenlegiFelirat.Text = mennyiseg ? "Jelenlegi mennyiség:" : "Jelenlegi bruttó egységár:";
        ujFelirat.Text = mennyiseg ? "Új mennyiség:" : "Új bruttó egységár:";

        jelenlegiText.Text = Formaz(jelenlegiErtek, teljesFelirat: true);
        // The unit is added only to the read-only current value, so the prefilled editable text
        // parses back through TryParseErteket without changes.
        ujErtekText.Text = Formaz(jelenlegiErtek, teljesFelirat: false);
        if (tipus == KorrekcioErtekTipus.HozzaadottMennyiseg)
        {
            Title = "Termék hozzáadása";
            jelenlegiFelirat.Text = "Javasolt mennyiség:";
            ujFelirat.Text = "Hozzáadott mennyiség:";
            // When adding a product, the editable field starts at 1 instead of the current value,
            // and typing is limited to the quantity field class.
            ujErtekText.Text = "1";
            BeviteliKorlatKezelo.Korlatoz(ujErtekText, BeviteliMezoosztaly.Mennyiseg);
        }

        // Selecting all the text after load means the first keystroke replaces the prefilled
        // value.
        Loaded += (_, _) =>
        {
            ujErtekText.Focus();
            ujErtekText.SelectAll();
        };
    }

    /// <summary>
    /// Set only when OK succeeds; if the dialog is cancelled it keeps its default of 0.
    /// </summary>
    public decimal UjErtek { get; private set; }

    /// <summary>
    /// Prices are shown with the financial formatter and, in the full form, a " Ft" suffix;
    /// quantities are shown with the unit only in the full form and only when a unit was given.
    /// </summary>
    private string Formaz(decimal ertek, bool teljesFelirat)
    {
        if (_tipus == KorrekcioErtekTipus.BruttoEgysegar)
        {
            string ar = PenzugyiErtekKezelo.FormazMegjelenitesre(ertek);
            return teljesFelirat ? ar + " Ft" : ar;
        }

        string mennyiseg = KijelzesiFormatumKezelo.FormazDecimalisErteket(ertek);
        return teljesFelirat && !string.IsNullOrWhiteSpace(_me)
            ? $"{mennyiseg} {_me}"
            : mennyiseg;
    }

    private void Rendben_Click(object sender, RoutedEventArgs e)
    {
        // On invalid input the dialog stays open and shows the error inline instead of closing.
        if (!TryEllenorizBevitelt(ujErtekText.Text, out decimal ertek, out string hiba))
        {
            MutatHibat(hiba);
            return;
        }

        UjErtek = ertek;
        DialogResult = true;
    }

    /// <summary>
    /// The checks run in order: parse, then not negative, then, for added quantity only, non-zero
    /// and a valid decimal precision on the raw text. For example, "0" passes for Mennyiseg and
    /// BruttoEgysegar but fails for HozzaadottMennyiseg.
    /// </summary>
    internal bool TryEllenorizBevitelt(string? szoveg, out decimal ujErtek, out string hiba)
    {
        bool mennyiseg = _tipus != KorrekcioErtekTipus.BruttoEgysegar;
        bool hozzaadottMennyiseg = _tipus == KorrekcioErtekTipus.HozzaadottMennyiseg;
        hiba = "";

        if (!TryParseErteket(szoveg, out ujErtek))
        {
            hiba = mennyiseg
                ? "A mennyiség nem értelmezhető szám."
                : "Az egységár nem értelmezhető szám.";
            return false;
        }

        if (ujErtek < 0)
        {
            hiba = mennyiseg
                ? "Az új mennyiség nem lehet negatív."
                : "Az új egységár nem lehet negatív.";
            return false;
        }

        // The precision check uses the original text, not the parsed decimal, so the digits the
        // user actually typed are what get judged.
        if (hozzaadottMennyiseg
            && (ujErtek == 0
                || !BeviteliPontossag.ErvenyesTizedesszam(szoveg, BeviteliMezoosztaly.Mennyiseg)))
        {
            hiba = "Adj meg pozitív mennyiséget, legfeljebb 3 tizedesjeggyel.";
            return false;
        }

        return true;
    }

    private void MutatHibat(string uzenet)
    {
        hibaText.Text = uzenet;
        ujErtekText.Focus();
        ujErtekText.SelectAll();
    }

    /// <summary>
    /// Spaces, no-break spaces and narrow no-break spaces are removed as possible group separators,
    /// and every "Ft" is removed wherever it appears. The display culture is tried first; the
    /// invariant culture is used only if that parse fails.
    /// </summary>
    internal static bool TryParseErteket(string? szoveg, out decimal ertek)
    {
        string feldolgozott = (szoveg ?? "")
            .Trim()
            .Replace(" ", "")
            .Replace("\u00A0", "")
            .Replace("\u202F", "")
            .Replace("Ft", "");

        if (decimal.TryParse(feldolgozott, System.Globalization.NumberStyles.Number,
            PenzugyiErtekKezelo.KijelzesiKultura, out ertek))
        {
            return true;
        }

        return decimal.TryParse(feldolgozott, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out ertek);
    }
}

public partial class KorrekcioPartnerValasztoWindow : Window
{
    private readonly DataTable? _partnerTabla;
    /// <summary>
    /// This stays null when no table is passed, and every handler that uses it checks for null
    /// first.
    /// </summary>
    private readonly DataView? _partnerView;
    /// <summary>
    /// Keeps track of which grid column the search box searches in, and updates the label for that
    /// column.
    /// </summary>
    private readonly TablaKeresoOszlopKezelo _keresoOszlop;

    public KorrekcioPartnerValasztoWindow(DataTable partnerTabla)
    {
        _partnerTabla = partnerTabla;
        InitializeComponent();
        _keresoOszlop = new TablaKeresoOszlopKezelo(
            partnerGrid,
            keresesTextBox,
            keresesOszlopCimke);

        if (_partnerTabla != null)
        {
            // Sorting and searching work on this view, so the rows of the DataTable itself are not
            // reordered.
            _partnerView = new DataView(_partnerTabla);
            partnerGrid.ItemsSource = _partnerView;
            FrissitAlapNezetet();
        }

        // The default sort and the search focus are queued at Input priority instead of running
        // directly in Loaded.
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                BiztositAlapRendezest();
                TablaKeresesKezelo.FokuszalKeresore(keresesTextBox);
            }));
    }

    public DataRow? KivalasztottPartner { get; private set; }

    private void KeresesTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each text change runs the search again on the active column.
        GorgetKeresesiTalalatra();
    }

    private void FrissitAlapNezetet()
    {
        MunkalapUzletiLogika.FrissitPartnerKeresest(_partnerView, _partnerTabla, "");
    }

    /// <summary>
    /// Partnerválasztásnál a név szerinti növekvő sorrendet állítjuk be alapértelmezettnek.
    /// Ha már van aktív rendezés, azt nem írjuk felül.
    /// </summary>
    private void BiztositAlapRendezest()
    {
        if (_partnerView == null
            || TablaKeresesKezelo.AktivRendezoOszlop(partnerGrid) != null)
        {
            return;
        }

        // The name column is found by its SortMemberPath, ignoring case; if the grid has no such
        // column, no default sort is set.
        var nevOszlop = partnerGrid.Columns.FirstOrDefault(oszlop =>
            string.Equals(oszlop.SortMemberPath, "nev", StringComparison.OrdinalIgnoreCase));
        if (nevOszlop == null)
        {
            return;
        }

        TablaKeresesKezelo.BeallitEgyOszloposRendezest(
            _partnerView,
            partnerGrid,
            nevOszlop,
            TablaKeresesKezelo.EgyszeruSortKifejezes(
                "nev",
                System.ComponentModel.ListSortDirection.Ascending),
            System.ComponentModel.ListSortDirection.Ascending);
        _keresoOszlop.FrissitFeliratot();
    }

    private void PartnerGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        if (_partnerView == null || e.Column == null)
        {
            return;
        }

        string mezoNev = e.Column.SortMemberPath;
        var irany = TablaKeresesKezelo.KovetkezoRendezesIrany(e.Column);
        string sortKifejezes;
        // The combined tax number / private person column sorts by maganszemely and then adoszam
        // in the same direction, for example "maganszemely DESC, adoszam DESC". This is checked
        // before the table-column test below, so it does not need a table column with that name.
        if (string.Equals(mezoNev, "adoszam_maganszemely", StringComparison.Ordinal))
        {
            string sortIrany = irany == System.ComponentModel.ListSortDirection.Descending ? "DESC" : "ASC";
            sortKifejezes = $"maganszemely {sortIrany}, adoszam {sortIrany}";
        }
        else if (string.IsNullOrWhiteSpace(mezoNev)
            || _partnerView.Table?.Columns.Contains(mezoNev) != true)
        {
            return;
        }
        else
        {
            sortKifejezes = TablaKeresesKezelo.EgyszeruSortKifejezes(mezoNev, irany);
        }

        e.Handled = true;
        TablaKeresesKezelo.BeallitEgyOszloposRendezest(
            _partnerView, partnerGrid, e.Column, sortKifejezes, irany);
        // The newly sorted column becomes the search column, and the current search text is run
        // again against it.
        _keresoOszlop.Valaszt(e.Column);
        GorgetKeresesiTalalatra();
        TablaKeresesKezelo.FokuszalKeresore(keresesTextBox, true);
    }

    private void PartnerGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typing while the grid has focus is sent to the search box.
        TablaKeresesKezelo.AtirGepelestKeresobe(keresesTextBox, e);
    }

    private void GorgetKeresesiTalalatra()
    {
        // Any pending search is cancelled first, even when the method then returns early.
        TablaKeresesUtemezo.Megszakit(partnerGrid);
        if (_partnerView == null || string.IsNullOrWhiteSpace(keresesTextBox?.Text))
        {
            return;
        }

        DataGridColumn? rendezett = _keresoOszlop?.AktivOszlop;
        string mezo = rendezett?.SortMemberPath;
        if (string.IsNullOrWhiteSpace(mezo))
        {
            return;
        }

        // For the combined column, matching uses the text shown in the grid instead of a raw field
        // value.
        Func<DataRowView, string, string>? kijelzesiErtek =
            string.Equals(mezo, "adoszam_maganszemely", StringComparison.Ordinal)
                ? TablaKeresesKezelo.PartnerMegjelenitettKeresesiErtek
                : null;
        // The text and the column are captured now, because the search steps run later through the
        // scheduler.
        string szoveg = keresesTextBox.Text;
        TablaKeresesUtemezo.Keres(
            partnerGrid,
            keresesTextBox,
            _partnerView,
            () => TablaKeresesKezelo.KezdoTalalatKeresesiLepesek(
                _partnerView,
                mezo,
                szoveg,
                kijelzesiErtek),
            () => ReferenceEquals(rendezett, _keresoOszlop?.AktivOszlop));
    }

    private void PartnerGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Before selecting, the first clicked row is made the selected one.
        _keresoOszlop.KijelolElsoKattintottSort();
        Kivalasztas();
    }

    private void Kivalasztas_Click(object sender, RoutedEventArgs e)
    {
        Kivalasztas();
    }

    private void Kivalasztas()
    {
        // If the pending search cannot be finished now, the selection does not go ahead.
        if (!TablaKeresesUtemezo.BefejezMost(partnerGrid))
        {
            return;
        }

        var kovetkezo = partnerGrid.SelectedItem as DataRowView;

        // Without a selected row, an information message is shown and the dialog stays open.
        if (kovetkezo == null)
        {
            HangtalanMessageBox.Show(this, "Válassz partnert.", "Partner kiválasztása",
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
            return;
        }

        // The caller gets the underlying DataRow, not the view row.
        KivalasztottPartner = kovetkezo.Row;
        DialogResult = true;
    }
}
