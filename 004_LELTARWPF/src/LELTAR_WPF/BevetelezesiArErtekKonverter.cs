using System.Globalization;
using System.Windows.Data;

namespace LELTAR_WPF;

/// <summary>
/// A bevételezési eladási ár szerkesztőmezője: a beírt szöveget a kultúra szerinti számként veszi át
/// (ezres tagolással, szóközökkel is); hibás szám a kötés érvényesítési hibájaként jelenik meg.
/// </summary>
internal sealed class BevetelezesiArErtekKonverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Ordinary and non-breaking spaces and the "Ft" suffix are removed, so input like "12 500
        // Ft" parses as 12500.
        string szoveg = (System.Convert.ToString(value, culture) ?? "")
            .Replace(" ", "").Replace("\u00A0", "").Replace("Ft", "").Trim();
        // Empty input clears the value instead of failing.
        if (szoveg.Length == 0)
            return null;
        // Malformed text makes Parse throw, and the binding reports that as its validation error.
        return decimal.Parse(szoveg, NumberStyles.Number, culture);
    }
}
