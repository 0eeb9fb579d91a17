/*
 * Attached, inheriting string property that carries a style group key. Setting it on a container
 * gives every descendant the same key unless a descendant sets its own; the default is null.
 */
using System.Windows;

namespace LELTAR_WPF
{
    /// <summary>Stabil csatolt azonosító a stíluscsoportok élő színbekötéséhez.</summary>
    public static class UiSzinBekotes
    {
        public static readonly DependencyProperty CsoportKulcsProperty =
            DependencyProperty.RegisterAttached("CsoportKulcs", typeof(string), typeof(UiSzinBekotes), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetCsoportKulcs(DependencyObject elem, string? ertek) => elem.SetValue(CsoportKulcsProperty, ertek);
        public static string? GetCsoportKulcs(DependencyObject elem) => (string?)elem.GetValue(CsoportKulcsProperty);
    }
}
