/*
 * Computes a minimum width for a ComboBox wide enough to show its longest item. Each item's text
 * is measured with the box's own font. The result adds the arrow column, padding, border, margin,
 * the editable text box's inner margin and 2 extra units. It is rounded up and is never less than
 * the supplied minimum.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LELTAR_WPF
{
    /// <summary>
    /// A legördülő választólisták minimális szélességét a leghosszabb elem szövegéhez igazítja.
    /// </summary>
    internal static class KeskenyTablaValasztoMeretezes
    {
        /// <summary>
        /// The values are enumerated once. If they are empty, the text width is 0 and only the
        /// fixed parts and 2 remain.
        /// </summary>
        internal static double Minimum(ComboBox lista, IEnumerable<object> ertekek, double eredetiMinimum)
        {
            Typeface tipus = new Typeface(lista.FontFamily, lista.FontStyle, lista.FontWeight, lista.FontStretch);
            double legszelesebbSzoveg = 0;
            foreach (object ertek in ertekek)
            {
                // A ComboBoxItem is unwrapped to its Content, and null becomes an empty string.
                string elem = Convert.ToString(ertek is ComboBoxItem item ? item.Content : ertek) ?? "";
                FormattedText szoveg = new FormattedText(elem, CultureInfo.CurrentUICulture, lista.FlowDirection,
                    tipus, lista.FontSize, lista.Foreground, VisualTreeHelper.GetDpi(lista).PixelsPerDip);
                // Trailing spaces are included, so items padded with spaces are not clipped.
                legszelesebbSzoveg = Math.Max(legszelesebbSzoveg, szoveg.WidthIncludingTrailingWhitespace);
            }
            double szerkesztoBelsoMarginja = 0;
            // This applies only to an editable box whose template is applied and laid out; before
            // layout the viewport is 0 and this term stays 0.
            if (lista.IsEditable && lista.Template?.FindName("PART_EditableTextBox", lista) is TextBox szerkeszto
                && szerkeszto.Template?.FindName("PART_ContentHost", szerkeszto) is ScrollViewer tartalom
                && tartalom.ViewportWidth > 0)
            {
                // The gap between the editor and its viewport is inner chrome. Padding is
                // subtracted because it is counted below. For example, editor 120, viewport 110
                // and padding 3+3 give 4.
                double visszapozicioToltes = szerkeszto.ActualWidth - tartalom.ViewportWidth;
                szerkesztoBelsoMarginja = Math.Max(0, visszapozicioToltes - lista.Padding.Left - lista.Padding.Right);
            }
            // If the resource is missing or is not a GridLength, the arrow column counts as 0.
            double nyilOszlopSzelesseg = lista.TryFindResource("UiComboBoxNyilOszlopSzelesseg") is System.Windows.GridLength nyilOszlop
                ? nyilOszlop.Value : 0;
            double minimum = eredetiMinimum;
            double tartalmiMinimum = legszelesebbSzoveg + nyilOszlopSzelesseg + lista.Padding.Left
                + lista.Padding.Right + lista.BorderThickness.Left + lista.BorderThickness.Right
                + lista.Margin.Left + lista.Margin.Right + szerkesztoBelsoMarginja + 2;
            // For example, text 80.3 + arrow 20 + padding 4+4 + border 1+1 + 2 = 112.3, which
            // rounds up to 113. With eredetiMinimum 120 the result is 120.
            return Math.Max(minimum, Math.Ceiling(tartalmiMinimum));
        }
    }
}
