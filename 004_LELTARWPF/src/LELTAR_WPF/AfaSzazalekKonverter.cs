using System.Globalization;
using System.Windows.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>A termék afa oszlopának megjelenítése: számként értelmezhető kulcs százalékjellel, más érték (pl. AAM) változatlanul.</summary>
internal sealed class AfaSzazalekKonverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Both null and DBNull display as empty.
        if (value is null || value == DBNull.Value)
            return string.Empty;
        string szoveg = System.Convert.ToString(value, culture) ?? string.Empty;
        // A parsed 27 shows "27%"; a rate beyond two decimals is rounded by "0.##"; unparsed text
        // such as AAM passes through unchanged.
        return AfaKezelo.TryAfaSzazalek(szoveg, out decimal afa)
            ? afa.ToString("0.##", culture) + "%"
            : szoveg;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
