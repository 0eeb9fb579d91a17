/*
 * Declares four attached boolean properties that styles and triggers can read on any element, each
 * with the usual static getter and setter pair. Only GombStilusSorszamKihagyva inherits down the
 * element tree, so setting it on a container affects all descendants that do not set it
 * themselves. The other three apply only to the element they are set on. TeljesIntenzitas defaults
 * to true, and the others default to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>
    /// Csatolt megjelenési állapotok, amelyekre a stílusok építhetnek.
    /// </summary>
    public static class UiMegjelenesiAllapot
    {
        public static readonly DependencyProperty KontrasztosNezetProperty =
            DependencyProperty.RegisterAttached("KontrasztosNezet", typeof(bool), typeof(UiMegjelenesiAllapot),
                new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty KijeloltProperty =
            DependencyProperty.RegisterAttached("Kijelolt", typeof(bool), typeof(UiMegjelenesiAllapot),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Unlike the other flags, this one is true on every element until it is explicitly set to
        /// false.
        /// </summary>
        public static readonly DependencyProperty TeljesIntenzitasProperty =
            DependencyProperty.RegisterAttached("TeljesIntenzitas", typeof(bool), typeof(UiMegjelenesiAllapot),
                new FrameworkPropertyMetadata(true));

        /// <summary>
        /// Inherits makes a value set on a container visible to every descendant that does not set
        /// its own value.
        /// </summary>
        public static readonly DependencyProperty GombStilusSorszamKihagyvaProperty =
            DependencyProperty.RegisterAttached("GombStilusSorszamKihagyva", typeof(bool), typeof(UiMegjelenesiAllapot),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetKontrasztosNezet(DependencyObject elem, bool ertek) => elem.SetValue(KontrasztosNezetProperty, ertek);
        public static bool GetKontrasztosNezet(DependencyObject elem) => (bool)elem.GetValue(KontrasztosNezetProperty);
        public static void SetKijelolt(DependencyObject elem, bool ertek) => elem.SetValue(KijeloltProperty, ertek);
        public static bool GetKijelolt(DependencyObject elem) => (bool)elem.GetValue(KijeloltProperty);
        public static void SetTeljesIntenzitas(DependencyObject elem, bool ertek) => elem.SetValue(TeljesIntenzitasProperty, ertek);
        public static bool GetTeljesIntenzitas(DependencyObject elem) => (bool)elem.GetValue(TeljesIntenzitasProperty);
        public static void SetGombStilusSorszamKihagyva(DependencyObject elem, bool ertek) => elem.SetValue(GombStilusSorszamKihagyvaProperty, ertek);
        public static bool GetGombStilusSorszamKihagyva(DependencyObject elem) => (bool)elem.GetValue(GombStilusSorszamKihagyvaProperty);
    }
}
