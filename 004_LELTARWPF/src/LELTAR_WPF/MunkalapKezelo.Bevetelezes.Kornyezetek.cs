/*
 * Holds the shared fields of the context classes that replace the receipt worksheet's lambdas,
 * plus a few static input helpers. The context classes carry the controls, data and callbacks used
 * by the editors' handlers. TryBevetelezesOsszeg validates invoice totals. OlvasOpcionalisOsszeg
 * turns an optional text box into a nullable amount. KeresSzulo walks up the element tree to the
 * nearest ancestor of a given type.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LELTAR_WPF;

// A bevételezési munkalap lambdáinak kiemelt környezetei (JarulekosKoltsegSzerkesztoKornyezet: járulékos költségek szerkesztője,
// BevetelezesSorReszletSzerkesztoKornyezet: sorrészlet-szerkesztő, BevetelezesMunkalapNezet: a munkalap gombjai és figyelői).
// A metódusaik más fájlokban állnak; itt a közösen elért változóik.
public partial class MunkalapKezelo
{
    private sealed partial class JarulekosKoltsegSzerkesztoKornyezet
    {
        public MunkalapKezelo kezelo = null!;
        public BevetelezesiMunkalapAdatok adatok = null!;
        public TextBox[] nettoMezok = Array.Empty<TextBox>();
        public ComboBox[] afaMezok = Array.Empty<ComboBox>();
        public string[] nevek = Array.Empty<string>();
        public TextBlock hiba = null!;
        public bool kulsoFrissites;
        public Action? valtozas;
        public EventHandler? hibaValtozas;
        public Action? nezetFrissit;
        public Func<bool>? elfogad;
    }

    private sealed partial class BevetelezesSorReszletSzerkesztoKornyezet
    {
        public MunkalapKezelo kezelo = null!;
        public MunkalapAllapot munkalap = null!;
        public BevetelezesSorReszletSzerkesztoAllapot allapot = null!;
        public TextBox mennyiseg = null!;
        public TextBox netto = null!;
        public TextBlock hiba = null!;
        public Action<decimal, decimal, int>? csomagBontasKeszVisszahivas;
        public Action frissitGombok = null!;
    }

    // BevetelezesMunkalapNezet mezői: 1_Alkalmazas/WPF2/MunkalapKezelo.Bevetelezes.xaml.cs.

    // Számla-végösszeg bevitele: üres mező = nincs megadva; különben nemnegatív, legfeljebb két tizedesjegyű összeg.
    private static bool TryBevetelezesOsszeg(string? szoveg, out decimal ertek, out string hiba)
    {
        hiba = "";
        ertek = 0m;
        // Example: 12.345 fails because rounding to two places changes it, and -1 fails because it
        // is negative. 12.5 passes. Text that does not parse also fails.
        if (!TryParseDecimalBevitel(szoveg, out ertek) || ertek < 0m || decimal.Round(ertek, 2) != ertek)
        {
            hiba = "A számla végösszegeibe nemnegatív számot kell írni, legfeljebb két tizedesjeggyel.";
            return false;
        }

        return true;
    }

    private static decimal? OlvasOpcionalisOsszeg(TextBox mezo)
    {
        if (string.IsNullOrWhiteSpace(mezo.Text))
        {
            return null;
        }

        // A blank box returns null before any parsing. An invalid entry throws FormatException
        // carrying the user-facing message, so callers must catch it.
        return TryBevetelezesOsszeg(mezo.Text, out decimal ertek, out string hiba)
            ? ertek
            : throw new FormatException(hiba);
    }

    private static T? KeresSzulo<T>(DependencyObject? elem) where T : DependencyObject
    {
        while (elem is not null and not T)
        {
            // Visual elements are climbed through the visual tree and all others through the
            // logical tree, because VisualTreeHelper.GetParent only accepts visuals.
            elem = elem is Visual ? VisualTreeHelper.GetParent(elem) : LogicalTreeHelper.GetParent(elem);
        }

        return elem as T;
    }
}
