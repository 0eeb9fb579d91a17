/*
 * Shows daily stock-value rows, obtained from a caller-supplied reader delegate, both in a grid
 * and in a chart (rajzolo), narrowed by a start and end date picker. FrissitEredmenyt pulls and
 * sorts the rows, then calls Szur, which filters the grid and passes the chart all rows plus the
 * range bounds. Grid selection and chart point clicks both end in FrissitPontAdatot, which fills
 * the detail panel and marks the point on the chart. Closing the window drops the reader and all
 * rows, and later refreshes then return at once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class NapiKeszletertekGrafikonWindow
    {
        /// <summary>
        /// Set to null when the window closes, after which FrissitEredmenyt stops early on bezarva
        /// anyway.
        /// </summary>
        private Func<IReadOnlyList<NapiKeszletertekSor>>? olvasEredmenyt;
        private IReadOnlyList<NapiKeszletertekSor> eredmenySorok = Array.Empty<NapiKeszletertekSor>();
        /// <summary>
        /// The exact list instance last returned by the reader; it is compared by reference, so an
        /// unchanged instance skips the reload.
        /// </summary>
        private IReadOnlyList<NapiKeszletertekSor>? elozoForras;
        /// <summary>
        /// Set only at the end of the constructor, so Szures_Valtozott ignores picker events raised
        /// before construction finishes.
        /// </summary>
        private bool kesz;
        private bool betoltve;
        /// <summary>
        /// While true, every refresh resets the pickers to the first and last loaded day; a manual
        /// date change clears it and the full-period button sets it again.
        /// </summary>
        private bool teljesIdoszak = true;
        /// <summary>
        /// True while code sets the pickers, so their SelectionChanged events neither clear
        /// teljesIdoszak nor trigger an extra Szur.
        /// </summary>
        private bool szuresBeallitas;
        private bool bezarva;

        /// <summary>
        /// When it has a subscriber, the refresh button raises this event instead of reloading the
        /// window directly.
        /// </summary>
        public event EventHandler? FrissitesKert;
        public event EventHandler? KeszlettortenetEllenorzesKert;

        private void Keszlettortenet_Click(object sender, System.Windows.RoutedEventArgs e) =>
            KeszlettortenetEllenorzesKert?.Invoke(this, EventArgs.Empty);

        public NapiKeszletertekGrafikonWindow(Func<IReadOnlyList<NapiKeszletertekSor>> olvasEredmenyt)
        {
            this.olvasEredmenyt = olvasEredmenyt ?? throw new ArgumentNullException(nameof(olvasEredmenyt));
            InitializeComponent();
            nyitoTajekoztatoText.Text = "A " + KijelzesiFormatumKezelo.FormazDatumot(new DateTime(2023, 1, 1)) +
                "-i kezdő készlet nulla. Minden készletmozgás a tárolt készlethatási időpontján szerepel.";
            Oszlop("Nap", nameof(NapiKeszletertekSor.Nap), "{0:yyyy':'MM':'dd}");
            sorGrid.Columns.Add(PenzErtekOszlopKezelo.Letrehoz(
                "Ismert nettó részérték", nameof(NapiKeszletertekSor.IsmertNettoErtek),
                DataGridLength.Auto, null, "Ft"));
            sorGrid.Columns.Add(PenzErtekOszlopKezelo.Letrehoz(
                "Teljes nettó érték", nameof(NapiKeszletertekSor.NettoErtek),
                DataGridLength.Auto, null, "Ft"));
            Oszlop("Adatállapot", nameof(NapiKeszletertekSor.Adatallapot), felirat: true);
            Oszlop("Hiány oka", nameof(NapiKeszletertekSor.AdatallapotMegjegyzes));
            Oszlop("Nem értékelhető termékek", nameof(NapiKeszletertekSor.NemErtekelhetoTermekekSzama));
            Oszlop("Forrásállapot tényleges időpontja", nameof(NapiKeszletertekSor.ForrasallapotEkkor),
                "{0:yyyy':'MM':'dd HH':'mm}");
            Oszlop("Számítás tényleges időpontja", nameof(NapiKeszletertekSor.SzamitvaEkkor),
                "{0:yyyy':'MM':'dd HH':'mm}");
            // Selecting the row in the grid raises SorKivalasztas_Valtozott, which refreshes the
            // detail panel for the clicked point.
            rajzolo.PontKivalasztva += (_, _) =>
            {
                sorGrid.SelectedItem = rajzolo.KivalasztottSor;
                sorGrid.ScrollIntoView(sorGrid.SelectedItem);
            };
            // Clears the grid, chart and panel, and sets bezarva so that later FrissitEredmenyt
            // calls do nothing.
            Closed += (_, _) =>
            {
                bezarva = true;
                olvasEredmenyt = null;
                elozoForras = null;
                eredmenySorok = Array.Empty<NapiKeszletertekSor>();
                sorGrid.ItemsSource = null;
                rajzolo.Sorok = eredmenySorok;
                rajzolo.KivalasztottSor = null;
                FrissitPontAdatot(null);
            };
            kesz = true;
        }

        /// <summary>
        /// Adds a read-only auto-width column bound to, and sorted by, the given property; felirat
        /// turns enum values into display labels through NapiKeszletertekFelirat.
        /// </summary>
        private void Oszlop(string cim, string mezo, string? formatum = null, bool felirat = false)
        {
            sorGrid.Columns.Add(new DataGridTextColumn
            {
                Header = cim,
                IsReadOnly = true,
                SortMemberPath = mezo,
                Binding = new Binding(mezo)
                {
                    StringFormat = formatum,
                    Converter = felirat ? new NapiKeszletertekFelirat() : null,
                },
                Width = DataGridLength.Auto
            });
        }

        public void FrissitEredmenyt()
        {
            // Throws if called off the UI thread, because the method touches controls directly.
            Dispatcher.VerifyAccess();
            if (bezarva) return;
            try
            {
                IReadOnlyList<NapiKeszletertekSor> forras =
                    olvasEredmenyt?.Invoke() ?? Array.Empty<NapiKeszletertekSor>();
                // Skipped only after a first successful load, so the first call always fills the
                // window even when the reader returns the same instance.
                if (betoltve && ReferenceEquals(elozoForras, forras)) return;
                // The sorted copy is ascending by Nap, so [^1] is the latest day and
                // First/LastOrDefault give the range bounds.
                ReadOnlyCollection<NapiKeszletertekSor> sorok = Array.AsReadOnly(
                    forras.OrderBy(s => s.Nap).ToArray());
                // Captured before the rows are replaced; the selection is restored by day rather
                // than by reference, since the new list may hold different objects.
                DateTime? kijeloltNap = (sorGrid.SelectedItem as NapiKeszletertekSor)?.Nap;
                elozoForras = forras;
                eredmenySorok = sorok;
                utolsoNapText.Text = eredmenySorok.Count == 0
                    ? "Nincs elkészült kimutatás."
                    : "Időszak vége: " + KijelzesiFormatumKezelo.FormazDatumot(eredmenySorok[^1].Nap);
                // Sets the pickers under the szuresBeallitas guard; the single filter pass happens
                // in Szur below.
                if (teljesIdoszak)
                    BeallitTeljesIdoszakot();
                betoltesText.Text = eredmenySorok.Count == 0
                    ? "Nincs elkészült készletérték-kimutatás."
                    : "Forrásállapot rögzítve: " +
                        KijelzesiFormatumKezelo.FormazDatumIdopontot(eredmenySorok[^1].ForrasallapotEkkor);
                betoltve = true;
                Szur();
                // If the remembered day is not among the visible rows, FirstOrDefault yields null,
                // which replaces the first-row selection Szur made.
                if (kijeloltNap.HasValue)
                    sorGrid.SelectedItem = sorGrid.Items.Cast<NapiKeszletertekSor>()
                        .FirstOrDefault(s => s.Nap == kijeloltNap.Value);
                FrissitPontAdatot(sorGrid.SelectedItem as NapiKeszletertekSor);
            }
            catch (Exception ex)
            {
                // Any failure in the reader or while updating the UI is only shown as text; the
                // fields already assigned keep their new values.
                betoltesText.Text = "A kimutatás nem jeleníthető meg: " + ex.Message;
            }
        }

        public void JelezFeldolgozasiAllapotot(string allapot, bool folyamatban, bool elavult = false,
            string? nyitokeszletUzenet = null)
        {
            Dispatcher.VerifyAccess();
            elavultText.Text = elavult
                ? "Az adatok megváltoztak – frissítés szükséges."
                : "";
            allapotText.Text = (folyamatban ? "Készletérték számítása folyamatban. " : "") + allapot;
            nyitoVizsgalatText.Text = nyitokeszletUzenet ?? "";
            // The notice is hidden when no message is passed, so it takes no space.
            nyitoVizsgalatText.Visibility = string.IsNullOrEmpty(nyitoVizsgalatText.Text)
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Loads only if an external FrissitEredmenyt call has not already filled the window.
            if (!betoltve) FrissitEredmenyt();
        }

        private void Frissites_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (FrissitesKert == null)
                FrissitEredmenyt();
            else
                FrissitesKert(this, EventArgs.Empty);
        }

        private void Becsukas_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

        private void TeljesIdoszak_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            teljesIdoszak = true;
            BeallitTeljesIdoszakot();
            Szur();
        }

        private void BeallitTeljesIdoszakot()
        {
            // With no rows, both pickers become null, which Szur treats as open ends.
            szuresBeallitas = true;
            kezdoDatum.SelectedDate = eredmenySorok.FirstOrDefault()?.Nap;
            vegDatum.SelectedDate = eredmenySorok.LastOrDefault()?.Nap;
            szuresBeallitas = false;
        }

        private void DatumTorles_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The clear button sits inside the DatePicker template, so its TemplatedParent is the
            // picker; setting null raises SelectionChanged and refilters.
            if (((System.Windows.FrameworkElement)sender).TemplatedParent is DatePicker datum)
                datum.SelectedDate = null;
        }

        private void DatumBillentyu(object sender, KeyEventArgs e)
        {
            DatePicker datum = (DatePicker)sender;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+Down is matched that way.
            if (e.Key == Key.F4 || (e.Key == Key.System && e.SystemKey == Key.Down))
            {
                datum.IsDropDownOpen = !datum.IsDropDownOpen;
                e.Handled = true;
            }
            else if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                datum.SelectedDate = null;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && datum.IsDropDownOpen)
            {
                datum.IsDropDownOpen = false;
                e.Handled = true;
            }
        }

        private void Szures_Valtozott(object sender, SelectionChangedEventArgs e)
        {
            if (!kesz || szuresBeallitas) return;
            // Any user date change leaves full-period mode, so the next refresh keeps the chosen
            // range.
            teljesIdoszak = false;
            Szur();
        }

        private void Szur()
        {
            // A start after the end empties the grid and shows an error, while the chart still
            // receives all rows and both bounds. Example: rows for days 1–10 with range 3–5 give
            // three grid rows and a chart with ten rows bounded at 3 and 5.
            bool hibasTartomany = kezdoDatum.SelectedDate is { } kezdo &&
                vegDatum.SelectedDate is { } veg && kezdo > veg;
            szuresHibaText.Text = hibasTartomany ? "A kezdő nap nem lehet későbbi a záró napnál." : "";
            NapiKeszletertekSor[] latott = hibasTartomany ? Array.Empty<NapiKeszletertekSor>()
                : eredmenySorok.Where(s => (!kezdoDatum.SelectedDate.HasValue ||
                        s.Nap >= kezdoDatum.SelectedDate.Value.Date) &&
                    (!vegDatum.SelectedDate.HasValue || s.Nap <= vegDatum.SelectedDate.Value.Date))
                    .ToArray();
            var aktualis = sorGrid.SelectedItem as NapiKeszletertekSor;
            sorGrid.ItemsSource = latott;
            rajzolo.KezdoNap = kezdoDatum.SelectedDate;
            rajzolo.VegNap = vegDatum.SelectedDate;
            rajzolo.Sorok = eredmenySorok;
            // Keeps the current row if it is still visible, otherwise takes the first visible row,
            // or null when nothing is visible.
            sorGrid.SelectedItem = aktualis is not null && latott.Contains(aktualis) ? aktualis :
                latott.FirstOrDefault();
            FrissitPontAdatot(sorGrid.SelectedItem as NapiKeszletertekSor);
        }

        private void SorKivalasztas_Valtozott(object sender, SelectionChangedEventArgs e) =>
            FrissitPontAdatot(sorGrid.SelectedItem as NapiKeszletertekSor);

        private void FrissitPontAdatot(NapiKeszletertekSor? sor)
        {
            pontAdatokPanel.DataContext = sor;
            // A row with no NettoErtek shows the missing-value notice in place of the value
            // scroller; with no row, both stay hidden.
            teljesHianyText.Visibility = sor is { NettoErtek: null } ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            teljesErtekGorgeto.Visibility = sor is { NettoErtek: not null } ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            rajzolo.KivalasztottSor = sor;
            pontNapText.Text = sor is null ? "Válassz napot a grafikonon vagy a táblázatban." :
                sor.Nap == sor.ForrasallapotEkkor.Date
                    ? "Pillanatnyi állapot: " + KijelzesiFormatumKezelo.FormazDatumIdopontot(sor.ForrasallapotEkkor)
                    : "Nap: " + KijelzesiFormatumKezelo.FormazDatumot(sor.Nap);
            pontForrasIdoText.Text = sor is null ? "" : "Forrásállapot tényleges időpontja: " +
                KijelzesiFormatumKezelo.FormazDatumIdopontot(sor.ForrasallapotEkkor);
            pontSzamitasIdoText.Text = sor is null ? "" : "Számítás tényleges időpontja: " +
                KijelzesiFormatumKezelo.FormazDatumIdopontot(sor.SzamitvaEkkor);
            pontAllapotText.Text = sor is null ? "" :
                "Adatállapot: " + NapiKeszletertekFelirat.Szoveg(sor.Adatallapot);
            pontHianyosTermekekText.Text = sor is null ? "" :
                "Nem értékelhető termékek: " +
                (sor.NemErtekelhetoTermekekSzama?.ToString(System.Globalization.CultureInfo.CurrentCulture) ??
                    "Nem állapítható meg");
        }
    }

    /// <summary>
    /// One-way converter: the known states of two enum types become display labels, other values
    /// their ToString, and null an empty string; ConvertBack always throws.
    /// </summary>
    internal sealed class NapiKeszletertekFelirat : System.Windows.Data.IValueConverter
    {
        internal static string Szoveg(object? ertek) => ertek switch
        {
            NapiKeszletertekAdatallapot.Teljes => "Teljes",
            NapiKeszletertekAdatallapot.Reszleges => "Részleges",
            NapiKeszletertekAdatallapot.ForraslefedettsegIsmeretlen => "Forráslefedettség ismeretlen",
            NapiKeszletertekEredet.Torteneti => "Történeti napvégi rekonstrukció",
            NapiKeszletertekEredet.Napi => "Reggeli megfigyelés, előző napi dátummal",
            NapiKeszletertekEredet.Tovabbvitt => "Továbbvitt",
            _ => ertek?.ToString() ?? ""
        };

        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) => Szoveg(value);

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
