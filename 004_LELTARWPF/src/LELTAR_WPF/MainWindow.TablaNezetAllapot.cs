using System.Data;
using System.Windows;

namespace LELTAR_WPF;

public partial class MainWindow
{
    // A táblamegjelenítő két oldalának kiválasztott táblája és a jobb oldali tábla nézete.
    private string _jobbTablaNev = "leltar";
    private string _balTablaNev = "beszallitok";
    private DataView? _jobbTablaView;

    // A bal oldali táblapanel összecsukás előtti szélességei.
    private double _balTablaNyitottMinimum;
    private GridLength _balTablaNyitottSzelesseg = new(1, GridUnitType.Star);
    private GridLength _jobbTablaNyitottSzelesseg = new(1, GridUnitType.Star);

    /// <summary>
    /// A kiválasztott táblák nézeteit az aktuális adatbázishoz köti: kérésre, vagy ha a jobb oldali
    /// nézet még nincs meg, illetve egy korábbi adatbázis tábláját mutatja.
    /// </summary>
    private void BiztositAktualisTablaNezeteket(bool ujraepit)
    {
        if (!ujraepit && _jobbTablaView?.Table is { } tabla && ReferenceEquals(tabla.DataSet, _adatbazis))
            return;

        MutatBalTablat(_balTablaNev);
        MutatJobbTablat(_jobbTablaNev);
    }
}
