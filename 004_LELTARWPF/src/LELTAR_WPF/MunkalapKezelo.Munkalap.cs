/*
 * Declares the main control class with shared static data and small helpers. Two parallel arrays
 * hold the display names and identifiers of three incidental-cost kinds. Two dependency properties
 * are registered: an attached boolean and an integer property on the control. One helper formats
 * an optional amount as a label. Another reads a non-negative amount from a text box, returning
 * null for blank input and throwing on invalid input. A one-way converter produces a VAT label
 * from a grid row view.
 */
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using LELTAR.NAV;
using LELTAR.Szamlazas;
using Microsoft.Win32;
using LELTAR.Shared;
using LELTAR.Import;
namespace LELTAR_WPF
{
public partial class MunkalapKezelo : UserControl, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// This array and the identifier array below are matched by index: three entries each, in the
    /// same order. Changing one means changing the other.
    /// </summary>
    private static readonly string[] JarulekosKoltsegNevek = ["Sz\u00E1ll\u00EDt\u00E1si d\u00EDj", "Csomagol\u00E1si d\u00EDj", "Egy\u00E9b j\u00E1rul\u00E9kos k\u00F6lts\u00E9g"];
    private static readonly string[] JarulekosKoltsegAzonositok = ["Szallitas", "Csomagolas", "Egyeb"];
    /// <summary>
    /// Registered as attached, so it can be set on any element, not only on this control. It
    /// defaults to false.
    /// </summary>
    private static readonly DependencyProperty SzallitolevelUtolagRendezettProperty = DependencyProperty.RegisterAttached("SzallitolevelUtolagRendezett", typeof(bool), typeof(MunkalapKezelo), new PropertyMetadata(false));
    /// <summary>
    /// A regular dependency property of this control, with a default of 0.
    /// </summary>
    private static readonly DependencyProperty EladasSorOsszegFrissitesProperty = DependencyProperty.Register("EladasSorOsszegFrissites", typeof(int), typeof(MunkalapKezelo), new PropertyMetadata(0));
    /// <summary>
    /// A missing value gives a fixed placeholder text. Otherwise the formatted amount is followed
    /// by " Ft".
    /// </summary>
    internal static string RogzitettOsszegFelirat(decimal? ertek)
    {
        if (!ertek.HasValue)
        {
            return "nincs r\u00F6gz\u00EDtve";
        }

        return PenzugyiErtekKezelo.FormazMegjelenitesre(ertek.Value) + " Ft";
    }
    /// <summary>
    /// There are three outcomes. Blank or whitespace-only input returns null, invalid input throws
    /// FormatException, and anything else returns the value. For example, "" gives null, "0" gives
    /// 0, and "-1" throws.
    /// </summary>
    internal static decimal? NemNegativOsszegBeolvas(TextBox mezo)
    {
        if (string.IsNullOrWhiteSpace(mezo.Text))
        {
            return null;
        }

        // The precision rule for the goods-amount field is checked before parsing, and the sign is
        // checked last. Zero is accepted.
        if (!BeviteliPontossag.ErvenyesTizedesszam(mezo.Text, BeviteliMezoosztaly.AruArOsszeg) || !TryParseDecimalBevitel(mezo.Text, out var ertek) || ertek < decimal.Zero)
        {
            throw new FormatException();
        }

        return ertek;
    }
    private sealed class MunkalapAfaFeliratConverter : IValueConverter
    {
        internal static readonly MunkalapKezelo.MunkalapAfaFeliratConverter Instance = new MunkalapKezelo.MunkalapAfaFeliratConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a DataRowView passes a null row to the label helper.
            return AfaJellegKezelo.MunkalapAfaFelirat((value as DataRowView)?.Row);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
}
