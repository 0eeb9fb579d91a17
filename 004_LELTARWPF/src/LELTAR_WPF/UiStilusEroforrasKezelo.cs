/*
 * Looks up required Style resources through Application.Current and throws
 * InvalidOperationException when a key resolves to nothing or to something other than a Style.
 * This way, a missing XAML declaration fails at the lookup instead of silently leaving a control
 * unstyled. The string overload rejects blank keys before the lookup.
 */
using System;
using System.Windows;

namespace LELTAR_WPF
{
    /// <summary>
    /// Kötelező, XAML-ben deklarált Style-erőforrásokat keres ki az alkalmazás erőforrásaiból;
    /// hiányzó erőforrás esetén kivételt dob.
    /// </summary>
    internal static class UiStilusEroforrasKezelo
    {
        internal static Style Kotelezo(string kulcs)
        {
            if (string.IsNullOrWhiteSpace(kulcs))
                throw new ArgumentException("A stíluserőforrás kulcsa nem lehet üres.", nameof(kulcs));

            return Kotelezo((object)kulcs);
        }

        /// <summary>A felületstílus-csoport (Panel, Informacio, Figyelmeztetes) stíluserőforrásának kulcsa.</summary>
        internal static string FeluletStilusKulcs(string csoportKulcs) => csoportKulcs switch
        {
            "Panel" => "UiPanelBorderStilus",
            "Informacio" => "UiInformacioPanelStilus",
            "Figyelmeztetes" => "UiFigyelmeztetesPanelStilus",
            _ => throw new ArgumentException($"Ismeretlen felületstílus-csoport: {csoportKulcs}", nameof(csoportKulcs))
        };

        internal static Style Kotelezo(object kulcs)
        {
            if (kulcs == null)
                throw new ArgumentNullException(nameof(kulcs));

            // When Application.Current is null, the null-conditional gives null, which is not a
            // Style, so this case also reaches the throw.
            if (Application.Current?.TryFindResource(kulcs) is Style stilus)
                return stilus;

            throw new InvalidOperationException("Hiányzó kötelező XAML stíluserőforrás: " + kulcs);
        }
    }
}
