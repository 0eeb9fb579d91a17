/*
 * Holds two private sale-row helpers: a holder for a grid, a text box and a refresh callback, and
 * a multi-value converter that computes a row's gross value for display. The converter checks the
 * editor first. If the third bound value is the row view of the row currently being edited, it
 * uses the handler's in-progress amount, not the bound cell values. Otherwise it parses the first
 * two values and passes them, in swapped order, to PenzugyiErtekKezelo.HivatalosSorOsszeg. Missing
 * or unparseable input yields null, so a bad cell shows empty and does not throw.
 */
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Markup;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
public partial class MunkalapKezelo
{
    private sealed class EladasKeszletSorVezerlo
    {
        public Grid Gyoker;
        public TextBox Mezo;
        public Action Frissit;
    }
    private sealed class EladasBruttoErtekConverter : IMultiValueConverter
    {
        /// <summary>
        /// The owning handler is kept so the converter can read its current editing fields on each
        /// conversion.
        /// </summary>
        private readonly MunkalapKezelo kezelo;

        internal EladasBruttoErtekConverter(MunkalapKezelo kezelo)
        {
            this.kezelo = kezelo;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // ReferenceEquals compares DataRow identity, so only the exact row being edited takes
            // this path. A different row with equal values does not.
            if (values != null && values.Length >= 3 && values[2] is DataRowView sorNezet && ReferenceEquals(sorNezet.Row, kezelo.szerkesztettEladasSor))
            {
                var szerkesztettOsszeg = kezelo.szerkesztettEladasOsszeg;
                // While a row is being edited but has no amount yet, the result is null even if
                // the bound cells hold values. The tuple's Item2 and Item3 are passed in that
                // order.
                return szerkesztettOsszeg.HasValue
                    ? PenzugyiErtekKezelo.HivatalosSorOsszeg(szerkesztettOsszeg.Value.Item2, szerkesztettOsszeg.Value.Item3)
                    : (decimal?)null;
            }

            // A null or DBNull in either of the first two positions means there is nothing to
            // compute, so the result is null.
            if (values == null || values.Length < 2 || values[0] == null || values[0] == DBNull.Value || values[1] == null || values[1] == DBNull.Value)
            {
                return null;
            }

            // Parse and overflow failures are all mapped to null so a malformed cell does not
            // break the binding. A null culture falls back to invariant parsing.
            try
            {
                IFormatProvider formatum = culture ?? CultureInfo.InvariantCulture;
                decimal elsoErtek = System.Convert.ToDecimal(values[0], formatum);
                // The second bound value goes first and the first goes second. For example, values
                // of 3 and 250 call HivatalosSorOsszeg(250, 3).
                return PenzugyiErtekKezelo.HivatalosSorOsszeg(System.Convert.ToDecimal(values[1], formatum), elsoErtek);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (InvalidCastException)
            {
                return null;
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The gross value is display-only, so writing it back is not supported.
            throw new NotSupportedException();
        }
    }
}
}
