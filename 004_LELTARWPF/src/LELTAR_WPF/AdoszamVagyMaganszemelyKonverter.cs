using System.Data;
using System.Globalization;
using System.Windows.Data;

namespace LELTAR_WPF;

/// <summary>Partnersor „Adószám / magánszemély” értéke: magánszemélynél „Magánszemély”, egyébként az adószám.</summary>
internal sealed class AdoszamVagyMaganszemelyKonverter : IValueConverter
{
    /// <summary>
    /// Anything other than a row, including null, shows as empty text.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DataRowView sor
            ? TablaKeresesKezelo.PartnerMegjelenitettKeresesiErtek(sor, "adoszam")
            : string.Empty;

    /// <summary>
    /// One-way converter: edits in the view never write back to the row.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
