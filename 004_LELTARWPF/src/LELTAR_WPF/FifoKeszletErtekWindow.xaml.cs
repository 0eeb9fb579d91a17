/*
 * Displays a FIFO inventory value report in one of two modes chosen at construction: transaction
 * FIFO or price-lookup FIFO. FrissitAsync gathers the input data and a database identity on the UI
 * thread, runs the calculation on the thread pool, and returns to the UI through AUiSzalonAsync.
 * The result is applied only if no newer request, close or data change has happened in between.
 * Refresh, change notification and the Closed handler share a request counter and the current
 * cancellation source, and each one bumps the counter. The product grid shows a filtered default
 * collection view, and selecting a product fills the layer grid and the detail text.
 */
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// A tranzakciós-FIFO és az árvisszakereséses-FIFO készletkimutatás megjelenítése.
/// </summary>
public partial class FifoKeszletErtekWindow : Window
{
    /// <summary>
    /// Called synchronously on the UI thread at the start of each refresh; a null result is
    /// reported as an error in the status text.
    /// </summary>
    private readonly Func<FifoKeszletAdatok?> adatokKeszitese;
    /// <summary>
    /// Compared with Equals before and after the calculation; any difference means the data changed
    /// meanwhile and the result is discarded.
    /// </summary>
    private readonly Func<object> adatbazisAzonossag;
    private readonly bool arvisszakereseses;
    private readonly CancellationTokenSource bezarasMegszakitas = new();
    /// <summary>
    /// Captured at construction because the source is disposed in the Closed handler, after which
    /// reading its Token would throw; pending refreshes still pass it to the dispatcher.
    /// </summary>
    private readonly CancellationToken bezarasToken;
    /// <summary>
    /// Cancellation source of the running refresh, or null when none runs; the FrissitAsync call
    /// that created it also disposes it.
    /// </summary>
    private CancellationTokenSource? megszakitas;
    /// <summary>
    /// Generation number: every cancel increments it, and a refresh applies its result or messages
    /// only while its captured value is still current.
    /// </summary>
    private long keresAzonosito;
    /// <summary>
    /// Volatile because AUiSzalonAsync reads it on thread-pool threads after the calculation.
    /// </summary>
    private volatile bool bezarva;
    /// <summary>
    /// Set once a change notification has cleared the results, so further notifications do nothing
    /// until the next refresh resets it.
    /// </summary>
    private bool adatokErvenytelenek;
    private ICollectionView? termekNezet;

    private string KimutatasNev => arvisszakereseses
        ? "Árvisszakereséses-FIFO készletkimutatás"
        : "Tranzakciós-FIFO készletkimutatás";

    private string RetegCim => arvisszakereseses
        ? "Visszakeresett beszerzési rétegek"
        : "Megmaradt FIFO rétegek";

    /// <summary>
    /// Létrehozza az ablakot.
    /// </summary>
    /// <param name="adatokKeszitese">Háttérszálon futó adatgyűjtő művelet.</param>
    /// <param name="adatbazisAzonossag">Aktuális adatbázisváltozás-számláló.</param>
    /// <param name="arvisszakereseses">Igaz esetén a beszerzési tranzakciókkal lefedett készletet jeleníti meg.</param>
    internal FifoKeszletErtekWindow(Func<FifoKeszletAdatok?> adatokKeszitese,
        Func<object> adatbazisAzonossag, bool arvisszakereseses = false)
    {
        ArgumentNullException.ThrowIfNull(adatokKeszitese);
        ArgumentNullException.ThrowIfNull(adatbazisAzonossag);
        this.adatokKeszitese = adatokKeszitese;
        this.adatbazisAzonossag = adatbazisAzonossag;
        this.arvisszakereseses = arvisszakereseses;
        bezarasToken = bezarasMegszakitas.Token;
        InitializeComponent();

        cimText.Text = osszesitoCimText.Text = KimutatasNev;
        Title = cimText.Text;
        reszletCimText.Text = RetegCim;
        // Columns are built in code after InitializeComponent, which creates the grids.
        LetrehozOszlopokat();
        Closed += (_, _) =>
        {
            // Order matters: bumping the counter makes any in-flight refresh drop its result,
            // bezarva stops further UI callbacks, and cancelling the close token aborts dispatcher
            // invocations already queued.
            MegszakitKerest();
            megszakitas = null;
            bezarva = true;
            bezarasMegszakitas.Cancel();
            bezarasMegszakitas.Dispose();
            UritEredmenyt();
        };
    }

    /// <summary>
    /// Elkészíti az éppen érvényes készletértékkimutatást.
    /// </summary>
    /// <returns>Elvégzett aszinkron művelet.</returns>
    internal async Task FrissitAsync()
    {
        // Must run on the UI thread, since it reads the grid selection and swaps the shared
        // cancellation fields.
        Dispatcher.VerifyAccess();
        if (bezarva)
        {
            return;
        }

        adatokErvenytelenek = false;
        // Only the product id is kept, so the same product can be reselected in the new report
        // objects.
        int? kivalasztottTermek = (keszletErtekGrid.SelectedItem as FifoKeszletTermekErtek)?.TermekId;
        // Cancels any earlier refresh; the incremented counter captured next identifies this
        // request.
        MegszakitKerest();
        long aktualisKeres = keresAzonosito;
        CancellationTokenSource aktualisMegszakitas = new();
        megszakitas = aktualisMegszakitas;
        UritEredmenyt();
        allapotText.Text = "A készletérték számítása folyamatban…";
        try
        {
            // Identity is read before gathering, so a change during gathering or calculation shows
            // up in the comparison afterwards.
            object azonossag = adatbazisAzonossag();
            FifoKeszletAdatok adatok = adatokKeszitese()
                ?? throw new InvalidOperationException("A készletadatok nem készültek el.");
            DateTime pillanatkepIdopont = DateTime.Now;
            CancellationToken token = aktualisMegszakitas.Token;
            // ConfigureAwait(false) lets the continuation run on a pool thread, so every UI access
            // below goes through AUiSzalonAsync.
            FifoKeszletJelentes jelentes = await Task.Run(() => arvisszakereseses
                ? ArvisszakeresesesFifoKeszletJelentesKezelo.Szamol(adatok, token)
                : FifoKeszletJelentesKezelo.Szamol(adatok, token), token).ConfigureAwait(false);
            await AUiSzalonAsync(() =>
            {
                // A newer refresh, a change notification or closing has bumped the counter; this
                // result is stale and dropped silently.
                if (bezarva || aktualisKeres != keresAzonosito)
                {
                    return;
                }
                // The data changed since it was gathered: the result is discarded and the change
                // message is shown instead.
                if (!Equals(azonossag, adatbazisAzonossag()))
                {
                    JelezAdatvaltozast();
                    return;
                }
                AlkalmazJelentest(jelentes, pillanatkepIdopont, kivalasztottTermek);
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellations made through MegszakitKerest bump the counter first, so those stay
            // silent; the message appears only while this request is still current.
            await AUiSzalonAsync(() =>
            {
                if (!bezarva && aktualisKeres == keresAzonosito)
                {
                    allapotText.Text = "A számítás megszakadt. A Frissítés új számítást indít.";
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await AUiSzalonAsync(() =>
            {
                if (!bezarva && aktualisKeres == keresAzonosito)
                {
                    UritEredmenyt();
                    allapotText.Text = "A készletérték nem készíthető el: " + ex.Message;
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            await AUiSzalonAsync(() =>
            {
                // A newer refresh may already have installed its own source, so only this
                // request's own reference is cleared.
                if (ReferenceEquals(megszakitas, aktualisMegszakitas))
                {
                    megszakitas = null;
                }
            }).ConfigureAwait(false);
            aktualisMegszakitas.Dispose();
        }
    }

    /// <summary>
    /// Jelzi, hogy a készlet megváltozott: megszakítja a futó számítást, és törli a korábbi eredményt,
    /// amíg a felhasználó új pillanatképet nem kér.
    /// </summary>
    internal void JelezAdatvaltozast()
    {
        Dispatcher.VerifyAccess();
        // Repeated notifications clear the results only once.
        if (bezarva || adatokErvenytelenek)
        {
            return;
        }
        adatokErvenytelenek = true;
        MegszakitKerest();
        UritEredmenyt();
        allapotText.Text = "A készlet változott. Frissítsd a készletértéket.";
    }

    /// <summary>
    /// The counter is bumped before cancelling, so the cancelled refresh sees itself as stale when
    /// it next checks.
    /// </summary>
    private void MegszakitKerest()
    {
        keresAzonosito++;
        megszakitas?.Cancel();
    }

    private async Task AUiSzalonAsync(Action muvelet)
    {
        // After closing or dispatcher shutdown the action is skipped and the window is left
        // untouched.
        if (bezarva || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }
        // Already on the UI thread: run inline instead of queueing.
        if (Dispatcher.CheckAccess())
        {
            muvelet();
            return;
        }
        try
        {
            // Closing cancels the close token and drops the queued action; that cancellation is
            // swallowed only when closing or shutdown explains it, and otherwise it propagates.
            await Dispatcher.InvokeAsync(muvelet, DispatcherPriority.Normal, bezarasToken).Task
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (bezarva || Dispatcher.HasShutdownStarted
            || Dispatcher.HasShutdownFinished)
        {
        }
    }

    private void AlkalmazJelentest(FifoKeszletJelentes jelentes, DateTime pillanatkepIdopont,
        int? kivalasztottTermek)
    {
        // A null total switches the summary to the known-layer value and adds a prefix to the
        // title.
        bool osszesTermekErtekelheto = jelentes.NettoErtek.HasValue;
        osszesitoCimText.Text = osszesTermekErtekelheto
            ? KimutatasNev
            : "Ismert rétegek értéke — " + KimutatasNev;
        osszesitoErtek.SetBinding(PenzErtekMegjelenito.ErtekProperty, new Binding(
            osszesTermekErtekelheto ? nameof(FifoKeszletJelentes.NettoErtek)
                : nameof(FifoKeszletJelentes.IsmertNettoErtek))
        {
            Source = jelentes,
            Mode = BindingMode.OneWay
        });
        adathianyText.Text = jelentes.NemErtekelhetoTermekekSzama == 0
            ? "Minden termék készlete teljesen értékelhető."
            : "Nem értékelhető teljesen: " + jelentes.NemErtekelhetoTermekekSzama
                + " termék. A megjelenített összeg csak az ismert rétegek értéke.";
        allapotText.Text = "A számítás elkészült. A Frissítés az aktuális készletből új pillanatképet készít.";
        pillanatkepText.Text = "Pillanatkép: "
            + KijelzesiFormatumKezelo.FormazDatumIdopontot(pillanatkepIdopont);

        // The default view's filter keeps the text box and the zero-stock checkbox applied to this
        // report.
        termekNezet = CollectionViewSource.GetDefaultView(jelentes.Termekek);
        termekNezet.Filter = MegfelelASzuresnek;
        keszletErtekGrid.ItemsSource = termekNezet;
        // Enumerating the view yields only rows that pass the filter. The previous product is
        // reselected if still visible, otherwise the first visible row, and with no rows nothing
        // is selected.
        IEnumerable<FifoKeszletTermekErtek> termekek = termekNezet.Cast<FifoKeszletTermekErtek>();
        keszletErtekGrid.SelectedItem = termekek.FirstOrDefault(t => t.TermekId == kivalasztottTermek)
            ?? termekek.FirstOrDefault();
    }

    private void UritEredmenyt()
    {
        // The default view stays tied to the collection, so its filter, which references this
        // window, is removed before the view is dropped.
        if (termekNezet is not null)
        {
            termekNezet.Filter = null;
        }
        termekNezet = null;
        keszletErtekGrid.ItemsSource = null;
        retegGrid.ItemsSource = null;
        osszesitoErtek.ClearValue(PenzErtekMegjelenito.ErtekProperty);
        osszesitoCimText.Text = KimutatasNev;
        adathianyText.Text = "";
        pillanatkepText.Text = "Pillanatkép: nincs aktuális számítás.";
        reszletCimText.Text = RetegCim;
        termekAdatallapotText.Text = "";
    }

    private bool MegfelelASzuresnek(object elem)
    {
        if (elem is not FifoKeszletTermekErtek ertek)
        {
            return false;
        }
        // Complete rows with zero recorded and zero computed quantity are hidden unless the
        // checkbox is ticked; incomplete rows are never hidden by this check.
        if (nullaKeszletCheck.IsChecked != true && ertek.Teljes
            && ertek.NyilvantartottMennyiseg == 0 && ertek.SzamitottMennyiseg == 0)
        {
            return false;
        }
        // Trimmed, case-insensitive substring match on name or item number: " ab " matches an item
        // number containing "AB". An empty filter keeps every row that passed the zero check.
        string szuro = szuresText.Text?.Trim() ?? "";
        return szuro.Length == 0
            || ertek.Nev.Contains(szuro, StringComparison.OrdinalIgnoreCase)
            || ertek.Cikkszam.Contains(szuro, StringComparison.OrdinalIgnoreCase);
    }

    private void FrissitSzurest()
    {
        if (termekNezet is null)
        {
            return;
        }
        termekNezet.Refresh();
        // If no row is selected after re-filtering, the first visible row is selected so the layer
        // grid follows.
        if (keszletErtekGrid.SelectedItem is null)
        {
            keszletErtekGrid.SelectedItem = termekNezet.Cast<FifoKeszletTermekErtek>().FirstOrDefault();
        }
    }

    private void LetrehozOszlopokat()
    {
        keszletErtekGrid.Columns.Add(SzovegOszlop("Termék", nameof(FifoKeszletTermekErtek.Nev)));
        keszletErtekGrid.Columns.Add(SzovegOszlop("Cikkszám", nameof(FifoKeszletTermekErtek.Cikkszam)));
        keszletErtekGrid.Columns.Add(SzovegOszlop("M.e.", nameof(FifoKeszletTermekErtek.Me)));
        keszletErtekGrid.Columns.Add(MennyisegOszlop("Nyilvántartott készlet",
            nameof(FifoKeszletTermekErtek.NyilvantartottMennyiseg)));
        keszletErtekGrid.Columns.Add(PenzErtekOszlopKezelo.Letrehoz("Nettó FIFO érték",
            nameof(FifoKeszletTermekErtek.NettoErtek), DataGridLength.Auto, null, "Ft"));
        keszletErtekGrid.Columns.Add(PenzErtekOszlopKezelo.Letrehoz("Ismert rész",
            nameof(FifoKeszletTermekErtek.IsmertNettoErtek), DataGridLength.Auto, null, "Ft"));
        keszletErtekGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Adatállapot",
            IsReadOnly = true,
            Width = DataGridLength.Auto,
            Binding = new Binding(nameof(FifoKeszletTermekErtek.Teljes))
            {
                Converter = new AdatallapotKonverter()
            },
            SortMemberPath = nameof(FifoKeszletTermekErtek.Teljes)
        });

        // The colons are quoted, so they print literally instead of as the culture's time
        // separator.
        retegGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Időpont",
            IsReadOnly = true,
            Width = DataGridLength.Auto,
            Binding = new Binding(nameof(FifoKeszletReteg.Idopont))
            {
                StringFormat = "{0:yyyy':'MM':'dd HH':'mm}"
            },
            SortMemberPath = nameof(FifoKeszletReteg.Idopont)
        });
        retegGrid.Columns.Add(SzovegOszlop("Forrás", nameof(FifoKeszletReteg.ForrasMegnevezes)));
        retegGrid.Columns.Add(MennyisegOszlop("Mennyiség", nameof(FifoKeszletReteg.Mennyiseg)));
        retegGrid.Columns.Add(PenzErtekOszlopKezelo.Letrehoz("Nettó beszerzési egységár",
            nameof(FifoKeszletReteg.NettoBeszerzesiEgysegar), DataGridLength.Auto, null, "Ft"));
        retegGrid.Columns.Add(PenzErtekOszlopKezelo.Letrehoz("Nettó rétegérték",
            nameof(FifoKeszletReteg.NettoErtek), DataGridLength.Auto, null, "Ft"));
    }

    private static DataGridTextColumn SzovegOszlop(string fejlec, string mezo)
    {
        return new DataGridTextColumn
        {
            Header = fejlec,
            Binding = new Binding(mezo),
            SortMemberPath = mezo,
            Width = DataGridLength.Auto,
            IsReadOnly = true
        };
    }

    /// <summary>
    /// Up to 28 optional decimals and no trailing zeros: 2.500 shows as 2.5 and 3.000 as 3, using
    /// the display culture's decimal separator.
    /// </summary>
    private static DataGridTextColumn MennyisegOszlop(string fejlec, string mezo)
    {
        return new DataGridTextColumn
        {
            Header = fejlec,
            SortMemberPath = mezo,
            IsReadOnly = true,
            Width = DataGridLength.Auto,
            Binding = new Binding(mezo)
            {
                StringFormat = "{0:0.############################}",
                ConverterCulture = PenzugyiErtekKezelo.KijelzesiKultura
            }
        };
    }

    /// <summary>
    /// Errors raised by gathering or calculating are caught inside FrissitAsync and shown in the
    /// status text.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await FrissitAsync().ConfigureAwait(false);
    }

    private async void Frissites_Click(object sender, RoutedEventArgs e)
    {
        await FrissitAsync().ConfigureAwait(false);
    }

    private void Becsukas_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Szures_Valtozott(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        FrissitSzurest();
    }

    private void NullaSzures_Valtozott(object sender, RoutedEventArgs e)
    {
        FrissitSzurest();
    }

    private void TermekKivalasztas_Valtozott(object sender,
        System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // With no product selected, or after the report was cleared, the detail grid and texts
        // return to their empty state.
        if (keszletErtekGrid.SelectedItem is not FifoKeszletTermekErtek termek)
        {
            retegGrid.ItemsSource = null;
            termekAdatallapotText.Text = "";
            reszletCimText.Text = RetegCim;
            return;
        }
        reszletCimText.Text = RetegCim + " — " + termek.Nev;
        retegGrid.ItemsSource = termek.Retegek;
        // Starts with the computed quantity, then appends the data-gap messages, the unknown-price
        // quantity and the uncovered quantity, each on its own line and only when present.
        termekAdatallapotText.Text = (arvisszakereseses
            ? "Beszerzési rétegekkel lefedett készlet: "
            : "Mozgásokból számított készlet: ")
            + PenzugyiErtekKezelo.FormazMennyisegetMegjelenitesre(termek.SzamitottMennyiseg) + " " + termek.Me;
        if (termek.Adathianyok.Count > 0)
        {
            termekAdatallapotText.Text += Environment.NewLine
                + string.Join(Environment.NewLine, termek.Adathianyok);
        }
        if (termek.IsmeretlenAruMennyiseg > 0)
        {
            termekAdatallapotText.Text += Environment.NewLine + "Ismeretlen beszerzési árú mennyiség: "
                + PenzugyiErtekKezelo.FormazMennyisegetMegjelenitesre(termek.IsmeretlenAruMennyiseg)
                + " " + termek.Me;
        }
        if (termek.FedezetlenMennyiseg > 0)
        {
            // The label depends on the mode, while the value is the same uncovered quantity.
            termekAdatallapotText.Text += Environment.NewLine + (arvisszakereseses
                ? "Hiányzó beszerzési mennyiség: "
                : "Fedezetlen mennyiség: ")
                + PenzugyiErtekKezelo.FormazMennyisegetMegjelenitesre(termek.FedezetlenMennyiseg)
                + " " + termek.Me;
        }
    }

    private sealed class AdatallapotKonverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Only a boxed true counts as complete; false or null both show the incomplete text.
            return value is true ? "Teljes" : "Nem értékelhető teljesen";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The binding is display-only; converting back is rejected.
            throw new NotSupportedException();
        }
    }
}
