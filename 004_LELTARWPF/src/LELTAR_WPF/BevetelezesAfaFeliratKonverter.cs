#nullable disable

using System;
using System.Windows.Data;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// A bevételezési tételsor ÁFA-cellájának szövegét adja.
    /// A FAD nem ÁFA-kulcs, ezért nem lehet szám formátummal,
    /// szöveges felirattal és %-jellel megjeleníteni.
    /// </summary>
    internal sealed class BevetelezesAfaFeliratKonverter : IMultiValueConverter
    {
        /// <summary>
        /// values[0] is the VAT rate and values[1] is the FAD flag. FAD takes precedence over the
        /// rate. Fewer than two values, or a non-decimal rate, gives empty text. Trailing zeros are
        /// dropped, so 27.00 shows as "27 %".
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            {
                return "";
            }
            if (values[1] is bool fad && fad)
            {
                return "FAD";
            }
            return values[0] is decimal afa
                ? afa.ToString("#,0.############################", PenzugyiErtekKezelo.KijelzesiKultura) + " %"
                : "";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // This converter is display-only and has no reverse conversion.
            throw new NotSupportedException();
        }
    }
}
