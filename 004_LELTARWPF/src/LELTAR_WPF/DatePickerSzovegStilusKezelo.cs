/*
 * Keeps the text box inside a DatePicker readable under the picker's own colors. When the attached
 * flag is set, the template's text box is found once the picker has loaded. Its background and
 * selection brush are bound to the picker's Background. Its text, selected-text and caret brushes
 * go through a converter that blends the picker's Foreground over its Background, checks the
 * contrast ratio and falls back to white or black below 4.5.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// A DatePicker szovegmezojenek eloteret, hatteret, kijeloleset es kurzorat
/// a DatePicker sajat szineihez koti. Ha az eloter a hatteren nem eleg olvashato,
/// a szoveg feherre vagy feketere valt.
/// </summary>
public static class DatePickerSzovegStilusKezelo
{
    // WCAG AA minimalis kontrasztarany normal meretu szovegre.
    private const double MinimalisSzovegKontraszt = 4.5;

    public static readonly DependencyProperty AktivProperty =
        DependencyProperty.RegisterAttached(
            "Aktiv",
            typeof(bool),
            typeof(DatePickerSzovegStilusKezelo),
            new FrameworkPropertyMetadata(false, AktivValtozott));

    /// <summary>
    /// The converter keeps no state, so a single instance serves every picker.
    /// </summary>
    private static readonly IMultiValueConverter OlvashatoSzovegKonverter =
        new OlvashatoSzovegEcsetKonverter();

    public static void SetAktiv(DependencyObject elem, bool ertek) =>
        elem.SetValue(AktivProperty, ertek);

    public static bool GetAktiv(DependencyObject elem) =>
        (bool)elem.GetValue(AktivProperty);

    private static void AktivValtozott(DependencyObject elem, DependencyPropertyChangedEventArgs e)
    {
        if (elem is not DatePicker datumValaszto)
            return;

        // Setting false only detaches the Loaded handler. Bindings already placed on the text box
        // stay in effect.
        datumValaszto.Loaded -= DatumValaszto_Loaded;
        if ((bool)e.NewValue)
        {
            // A sablon (PART_TextBox) Loaded utan biztosan elerheto.
            datumValaszto.Loaded += DatumValaszto_Loaded;
            // A picker that has already loaded won't raise Loaded again until it reloads, so the
            // bindings are applied now.
            if (datumValaszto.IsLoaded)
                Alkalmaz(datumValaszto);
        }
    }

    private static void DatumValaszto_Loaded(object sender, RoutedEventArgs e) =>
        Alkalmaz((DatePicker)sender);

    internal static void Alkalmaz(DatePicker? datumValaszto)
    {
        if (datumValaszto is null || !GetAktiv(datumValaszto))
            return;

        // Forces the template to build so that FindName can see PART_TextBox even before the first
        // layout pass.
        datumValaszto.ApplyTemplate();
        if (datumValaszto.Template?.FindName("PART_TextBox", datumValaszto)
            is not DatePickerTextBox szovegMezo)
        {
            return;
        }

        // A hatter es a kijeloles hattere a DatePicker Background erteket koveti,
        // a szoveg, a kijelolt szoveg es a kurzor az olvashatova igazitott eloteret.
        BekotOlvashatoSzoveget(szovegMezo, Control.ForegroundProperty, datumValaszto);
        Bekot(szovegMezo, Control.BackgroundProperty, datumValaszto, nameof(Control.Background));
        Bekot(
            szovegMezo,
            TextBoxBase.SelectionBrushProperty,
            datumValaszto,
            nameof(Control.Background));
        BekotOlvashatoSzoveget(
            szovegMezo,
            TextBoxBase.SelectionTextBrushProperty,
            datumValaszto);
        BekotOlvashatoSzoveget(
            szovegMezo,
            TextBoxBase.CaretBrushProperty,
            datumValaszto);

        // A zero SelectionOpacity makes the selection brush, bound to Background, fully
        // transparent over the selected text.
        szovegMezo.SelectionOpacity = 0;
    }

    private static void BekotOlvashatoSzoveget(
        DependencyObject cel,
        DependencyProperty celTulajdonsag,
        Control forras)
    {
        // The order of the inner bindings matters: the converter reads Foreground at index 0 and
        // Background at index 1.
        MultiBinding kotes = new()
        {
            Mode = BindingMode.OneWay,
            Converter = OlvashatoSzovegKonverter
        };
        kotes.Bindings.Add(new Binding(nameof(Control.Foreground))
        {
            Source = forras,
            Mode = BindingMode.OneWay
        });
        kotes.Bindings.Add(new Binding(nameof(Control.Background))
        {
            Source = forras,
            Mode = BindingMode.OneWay
        });

        BindingOperations.SetBinding(cel, celTulajdonsag, kotes);
    }

    private static void Bekot(
        DependencyObject cel,
        DependencyProperty celTulajdonsag,
        object forras,
        string forrasTulajdonsag)
    {
        BindingOperations.SetBinding(cel, celTulajdonsag, new Binding(forrasTulajdonsag)
        {
            Source = forras,
            Mode = BindingMode.OneWay
        });
    }

    internal sealed class OlvashatoSzovegEcsetKonverter : IMultiValueConverter
    {
        public object Convert(object[] ertekek, Type celTipus, object parameter, CultureInfo kultura)
        {
            if (ertekek is null || ertekek.Length < 2 ||
                ertekek[0] is not Brush eloter)
            {
                return Brushes.Black;
            }

            // Gradient or image brushes have no single color to measure, so the foreground is
            // returned unchanged.
            if (eloter is not SolidColorBrush eloterEcset ||
                ertekek[1] is not SolidColorBrush hatterEcset)
            {
                return eloter;
            }

            Color hatterSzin = hatterEcset.Color;
            // Measures the color the eye actually sees. For example, white at brush opacity 0.5
            // over black gives 127.5 per channel, rounded to 128.
            Color szovegSzin = HatterreKever(
                eloterEcset.Color,
                eloter.Opacity,
                hatterSzin);
            double kontraszt = KontrasztArany(szovegSzin, hatterSzin);
            if (kontraszt >= MinimalisSzovegKontraszt)
                return eloter;

            // For example, gray 128 text on white has a ratio of about 3.95, which is below 4.5.
            // White against white scores 1 and black scores 21, so black is chosen. On a tie,
            // white wins.
            double feherKontraszt = KontrasztArany(Colors.White, hatterSzin);
            double feketeKontraszt = KontrasztArany(Colors.Black, hatterSzin);
            return feherKontraszt >= feketeKontraszt
                ? Brushes.White
                : Brushes.Black;
        }

        public object[] ConvertBack(
            object ertek,
            Type[] celTipusok,
            object parameter,
            CultureInfo kultura)
        {
            // Every binding that uses this converter is one-way, so ConvertBack is never needed.
            throw new NotSupportedException();
        }

        private static Color HatterreKever(Color eloter, double ecsetAtlatszatlansag, Color hatter)
        {
            // The effective coverage is the color's alpha times the brush opacity. The
            // background's own alpha is ignored, and the result is opaque.
            double alfa = eloter.A / 255.0 * ecsetAtlatszatlansag;
            return Color.FromRgb(
                KeverCsatornat(eloter.R, hatter.R, alfa),
                KeverCsatornat(eloter.G, hatter.G, alfa),
                KeverCsatornat(eloter.B, hatter.B, alfa));
        }

        private static byte KeverCsatornat(byte eloter, byte hatter, double alfa) =>
            (byte)Math.Round(
                eloter * alfa + hatter * (1 - alfa),
                MidpointRounding.AwayFromZero);

        private static double KontrasztArany(Color egyik, Color masik)
        {
            double egyikFenyerosseg = RelativFenyertek(egyik);
            double masikFenyerosseg = RelativFenyertek(masik);
            double vilagosabb = Math.Max(egyikFenyerosseg, masikFenyerosseg);
            double sotetebb = Math.Min(egyikFenyerosseg, masikFenyerosseg);
            // Contrast uses the luminance ratio with 0.05 added to each side. For example, white
            // against black gives 1.05 / 0.05 = 21, the maximum.
            return (vilagosabb + 0.05) / (sotetebb + 0.05);
        }

        /// <summary>
        /// Weights the linearized channels with the sRGB luminance coefficients, so green counts
        /// most and blue least.
        /// </summary>
        private static double RelativFenyertek(Color szin) =>
            0.2126 * LinearisCsatorna(szin.R) +
            0.7152 * LinearisCsatorna(szin.G) +
            0.0722 * LinearisCsatorna(szin.B);

        private static double LinearisCsatorna(byte ertek)
        {
            double normalt = ertek / 255.0;
            // Applies the sRGB transfer curve, linear near black and a power curve above it. For
            // example, 128 becomes 0.502, which maps to about 0.216.
            return normalt <= 0.04045
                ? normalt / 12.92
                : Math.Pow((normalt + 0.055) / 1.055, 2.4);
        }
    }
}
