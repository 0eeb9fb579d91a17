/*
 * Holds two private helpers: a mutable state object for an inline receiving-row detail editor, and
 * a multi-value converter that builds a payment-status label. The state object keeps the grid, the
 * row, the input controls and the string snapshots of the row's original values together, plus two
 * callbacks and a flag. The converter is one-way only. It reads a deadline string and a boolean
 * from its bound values and hands both to SzallitolevelMegjelenitoKezelo.FizetettsegFelirat.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LELTAR.Shared;
using LELTAR.Szamlazas;
namespace LELTAR_WPF
{
public partial class MunkalapKezelo
{
    private sealed class BevetelezesSorReszletSzerkesztoAllapot
    {
        public DataGrid Racs;
        public object SorNezet;
        public MunkalapAllapot Tulajdonos;
        public ExcelBevetelezesSorModel ExcelSor;
        public DataRow Sor;
        public ContentControl Hely;
        public FrameworkElement Tartalom;
        public TextBox Mennyiseg;
        public TextBox NettoBeszerzesiAr;
        public TextBox UjBruttoEladasiAr;
        public TextBox TermekNev;
        public ComboBox Mertekegyseg;
        public AzonositoMezoLista Cikkszamok;
        /// <summary>
        /// These Eredeti* fields keep the values the row had before editing, next to the live
        /// controls that show the current input.
        /// </summary>
        public string EredetiMertekegyseg;
        public string EredetiTermekNev;
        public DataRow Termek;
        public ComboBox Afa;
        public TextBlock Hiba;
        public string EredetiMennyiseg;
        public string EredetiNetto;
        public string EredetiEladasiAr;
        public object EredetiAfa;
        /// <summary>
        /// Csomag and EredetiCsomag are separate references, so the current package data can be
        /// compared with the original.
        /// </summary>
        public BevetelezesCsomagAdatok Csomag;
        public BevetelezesCsomagAdatok EredetiCsomag;
        public Action FrissitGombok;
        public Action MeretezesLezarasa;
        public bool AutomatikusMentesFolyamatban;

        // A szerkesztett név/mértékegység után a termék címkeelőnézeteit újrarajzolja.
        internal void FrissitTermekCimkeket() => (Tartalom as BevetelezesSorSzerkesztoFelulet)?.Cimkek?.Frissit();
    }
    private sealed class SzallitolevelFizetettsegKonverter : IMultiValueConverter
    {
        /// <summary>
        /// A single shared instance is enough because the converter keeps no state.
        /// </summary>
        public static readonly MunkalapKezelo.SzallitolevelFizetettsegKonverter Peldany = new MunkalapKezelo.SzallitolevelFizetettsegKonverter();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The "as" cast turns any non-string input, including DBNull, into null instead of
            // throwing.
            string hatarido = values[0] as string;
            // Only a boxed true counts as true, so false, null and DBNull all pass false.
            return SzallitolevelMegjelenitoKezelo.FizetettsegFelirat(hatarido, values[1] is true);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The converter supports only one-way bindings, so any write-back attempt throws.
            throw new NotSupportedException();
        }
    }
}
}
