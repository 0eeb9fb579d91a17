using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// A DataGrid kijelolt sorat fuggolegesen a lathato terulet kozepere gorgeti.
/// Felhasznaloi bevitel (eger, gorgo, billentyu) megszakitja a folyamatban levo igazitast.
/// </summary>
internal sealed class DataGridSorKozepreGorgeto
{
    private readonly DataGrid racs;
    private readonly bool szeliHelyetHagy;
    /// <summary>
    /// Original margins of realized rows, so the edge padding can be undone. Rows are recycled, so
    /// entries are added on LoadingRow and restored and removed on UnloadingRow.
    /// </summary>
    private readonly Dictionary<DataGridRow, Thickness> eredetiMargok = [];
    private bool aktiv;
    private int keres;

    internal DataGridSorKozepreGorgeto(DataGrid racs, bool szeliHelyetHagy = true)
    {
        this.racs = racs;
        this.szeliHelyetHagy = szeliHelyetHagy;
    }

    /// <summary>
    /// Alignments still queued compare against the old id and stop.
    /// </summary>
    internal void Megszakit() => keres++;

    internal void Leallit()
    {
        Megszakit();
        if (!aktiv)
            return;

        aktiv = false;
        racs.LoadingRow -= SorBetoltve;
        racs.UnloadingRow -= SorElhagyva;
        racs.LayoutUpdated -= ElrendezesValtozott;
        racs.Unloaded -= Elhagyva;
        racs.PreviewMouseDown -= FelhasznaloiBevitel;
        racs.PreviewMouseWheel -= FelhasznaloiBevitel;
        racs.PreviewKeyDown -= FelhasznaloiBevitel;

        // SetCurrentValue restores the margin without replacing a binding or style that sets
        // Margin.
        foreach (KeyValuePair<DataGridRow, Thickness> eredeti in eredetiMargok.ToArray())
            eredeti.Key.SetCurrentValue(FrameworkElement.MarginProperty, eredeti.Value);
        eredetiMargok.Clear();
    }

    /// <summary>
    /// Kijeloli es lathatova teszi az elemet, majd a sor cellareszenek fuggoleges
    /// felezopontjat a viewport kozepere gorgeti. Az igazitas azonnal, valamint
    /// Loaded es ContextIdle prioritason is lefut. Az elso es utolso sor kore fel
    /// viewportnyi hezag kerul, hogy ezek is kozepre gorgethetok legyenek.
    /// </summary>
    internal void KijelolEsKozepreGorget(object? tetel)
    {
        if (tetel == null || !racs.Items.Contains(tetel))
            return;

        if (!aktiv)
        {
            aktiv = true;
            racs.LoadingRow += SorBetoltve;
            racs.UnloadingRow += SorElhagyva;
            racs.LayoutUpdated += ElrendezesValtozott;
            racs.Unloaded += Elhagyva;
            racs.PreviewMouseDown += FelhasznaloiBevitel;
            racs.PreviewMouseWheel += FelhasznaloiBevitel;
            racs.PreviewKeyDown += FelhasznaloiBevitel;

            // Rows realized before activation never raise LoadingRow, so their margins are
            // recorded here.
            foreach (DataGridRow sor in Gyermekek<DataGridRow>(racs))
            {
                // Rows of DataGrids nested in details belong to another ItemsControl and are
                // skipped.
                if (ItemsControl.ItemsControlFromItemContainer(sor) != racs)
                    continue;
                eredetiMargok.TryAdd(sor, sor.Margin);
            }
        }

        // Each call takes a new id. A later call or user input makes queued passes of this call
        // return.
        int azonosito = ++keres;
        object? forras = racs.ItemsSource;
        racs.SelectedItem = tetel;
        racs.CurrentItem = tetel;
        racs.ScrollIntoView(tetel);

        void KeresesKozepreIgazitas()
        {
            // A changed ItemsSource or selection ends the pass, because the item would no longer
            // be the one requested.
            if (azonosito != keres || !aktiv || !racs.IsVisible || forras != racs.ItemsSource ||
                racs.SelectedItem != tetel)
            {
                return;
            }

            // A ScrollIntoView utani elrendezest azonnal lefuttatjuk.
            racs.UpdateLayout();
            for (int iteracio = 0; iteracio < 8; iteracio++)
            {
                // A szeli hezag a viewport aktualis magassagatol fugg,
                // ezert minden korben frissul.
                FrissitSzeliHelyet();
                racs.UpdateLayout();
                ScrollViewer gorgeto = Gorgeto();
                ScrollContentPresenter? viewport = Viewport(gorgeto);
                if (viewport == null)
                    return;

                if (racs.ItemContainerGenerator.ContainerFromItem(tetel) is not DataGridRow sor)
                    return;

                DataGridCellsPresenter? cellak = Gyermekek<DataGridCellsPresenter>(sor).FirstOrDefault();
                if (cellak == null)
                    return;

                double sormagassag = cellak.ActualHeight;
                // The midpoint of the cells part is used, so a row's details never pull the centre
                // down.
                Point pontGridReszen = new(0, sormagassag / 2);

                // A cellareszleg kozepet a viewport kozepehez igazitjuk; legfeljebb
                // 8 korben, fel pixelen beluli elteresnel megall.
                Point gridPont = cellak.TranslatePoint(pontGridReszen, viewport);
                // Example: viewport 600 and row midpoint at 420 give a deviation of 120, so the
                // grid scrolls down by 120.
                double elteres = gridPont.Y - viewport.ActualHeight / 2;
                if (Math.Abs(elteres) < 0.5)
                    return;

                gorgeto.ScrollToVerticalOffset(gorgeto.VerticalOffset + elteres);
                racs.UpdateLayout();
            }
        }

        KeresesKozepreIgazitas();
        racs.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)KeresesKozepreIgazitas);
        racs.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
            (Action)KeresesKozepreIgazitas);
    }

    // Eger-, gorgo- vagy billentyubevitel megszakitja a folyamatban levo automatikus igazitast.
    private void FelhasznaloiBevitel(object? sender, System.Windows.RoutedEventArgs e) => Megszakit();
    private void Elhagyva(object? sender, System.Windows.RoutedEventArgs e) => Leallit();
    private void ElrendezesValtozott(object? sender, EventArgs e) => FrissitSzeliHelyet();

    private void SorBetoltve(object? sender, DataGridRowEventArgs e) =>
        eredetiMargok.TryAdd(e.Row, e.Row.Margin);

    private void SorElhagyva(object? sender, DataGridRowEventArgs e)
    {
        if (eredetiMargok.Remove(e.Row, out Thickness eredeti))
            e.Row.SetCurrentValue(FrameworkElement.MarginProperty, eredeti);
    }

    /// <summary>
    /// Csak az elso es utolso elemhez ad felezi viewport-magassagot; a tobbi sor
    /// az eredeti margojat kapja vissza, ha az elter.
    /// </summary>
    private void FrissitSzeliHelyet()
    {
        if (!szeliHelyetHagy || !aktiv || racs.Items.Count == 0)
            return;
        // Nothing is padded until the viewport has a measured height.
        if (Viewport(Gorgeto()) is not { ActualHeight: > 0 } viewport)
            return;

        // Example: a 600-high viewport gives 300 above the first item and 300 below the last,
        // enough for either to reach the centre. With a single item, that row gets both.
        double felezo = viewport.ActualHeight / 2;
        object elsoElem = racs.Items[0];
        object utolsoElem = racs.Items[racs.Items.Count - 1];
        foreach (KeyValuePair<DataGridRow, Thickness> eredeti in eredetiMargok.ToArray())
        {
            Thickness eredetiMargo = eredeti.Value;
            Thickness ujMargo = new(
                eredetiMargo.Left,
                eredetiMargo.Top + (ReferenceEquals(eredeti.Key.Item, elsoElem) ? felezo : 0),
                eredetiMargo.Right,
                eredetiMargo.Bottom + (ReferenceEquals(eredeti.Key.Item, utolsoElem) ? felezo : 0));
            // The margin is written only when it differs. This runs from LayoutUpdated, and an
            // unconditional write would trigger another layout every time.
            if (eredeti.Key.Margin != ujMargo) eredeti.Key.SetCurrentValue(FrameworkElement.MarginProperty, ujMargo);
        }
    }

    private ScrollViewer? Gorgeto() =>
        racs.Template?.FindName("DG_ScrollViewer", racs) as ScrollViewer;

    private static ScrollContentPresenter? Viewport(ScrollViewer? gorgeto) =>
        gorgeto?.Template?.FindName("PART_ScrollContentPresenter", gorgeto) as ScrollContentPresenter;

    private static IEnumerable<T> Gyermekek<T>(DependencyObject szulo) where T : DependencyObject
    {
        // Minden agon vegigmegyunk: a keresett elem nem mindig kozvetlen gyermek.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(szulo); i++)
        {
            DependencyObject gyerek = VisualTreeHelper.GetChild(szulo, i);
            if (gyerek is T talalat)
                yield return talalat;

            foreach (T leszarmazott in Gyermekek<T>(gyerek))
                yield return leszarmazott;
        }
    }
}
