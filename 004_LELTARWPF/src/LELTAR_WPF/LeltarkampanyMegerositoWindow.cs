/*
 * Builds modal confirmation dialogs for closing or aborting an inventory campaign. The private
 * constructor lays out the highlighted text, the explanation, an optional typed-confirmation field
 * and the buttons in a grid. When a required text is given, the confirm button stays disabled
 * until that text is typed. LezarasMegerositese requires typing the remaining product count when
 * products will be zeroed, while MegszakitasMegerositese asks a plain question. Both return true
 * only when the confirm button set DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    internal sealed class LeltarkampanyMegerositoWindow : Window
    {
        internal const string MegszakitasKiemeltSzoveg = "Az eddig elvégzett korrekciók megmaradnak.";

        private LeltarkampanyMegerositoWindow(Window owner, string cim, string kiemeltSzoveg, bool kiemelesPiros, string magyarazoSzoveg, string megerositoGombFelirat, string? kotelezoBeiras = null, string? kotelezoBeirasFelirat = null)
        {
            Owner = owner; Title = cim; Width = 700; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            Grid root = new() { Margin = new Thickness(24) }; root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            // Any non-blank kotelezoBeiras enables the typed field, giving four auto rows instead
            // of three.
            root.RowDefinitions.Add(new() { Height = GridLength.Auto }); bool ketfaktoros = !string.IsNullOrWhiteSpace(kotelezoBeiras);
            if (ketfaktoros) root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            TextBlock kiemeles = new() {
                Text = kiemeltSzoveg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18),
                Style = kiemelesPiros ? UiStilusEroforrasKezelo.Kotelezo("UiHibaStilus") : UiStilusEroforrasKezelo.Kotelezo("UiCimStilus")
            };
            // The red highlight also takes the heading font size and weight from resources, on top
            // of the error style.
            if (kiemelesPiros) { kiemeles.SetResourceReference(TextBlock.FontSizeProperty, "UiCimBetumeret"); kiemeles.SetResourceReference(TextBlock.FontWeightProperty, "UiCimBetuvastagsag"); }
            TextBlock magyarazo = new() { Text = magyarazoSzoveg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, ketfaktoros ? 18 : 22) };
            StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // With the typed field present, the button starts disabled. It is not the default
            // button, so Enter lands on Mégse, the default button, which like Escape closes
            // without confirming.
            Button megerosites = new() { Content = megerositoGombFelirat, MinWidth = 130, MinHeight = 38, Margin = new Thickness(0, 0, 10, 0), IsDefault = false, IsEnabled = !ketfaktoros };
            megerosites.Click += (_, _) => DialogResult = true;
            Button megse = new() { Content = "Mégse", MinWidth = 100, MinHeight = 38, IsCancel = true, IsDefault = true };
            buttons.Children.Add(megerosites); buttons.Children.Add(megse);
            // sor starts at 2 and moves past the optional field, so the buttons land in row 2 or
            // 3.
            Grid.SetRow(kiemeles, 0); Grid.SetRow(magyarazo, 1); root.Children.Add(kiemeles); root.Children.Add(magyarazo); int sor = 2;
            TextBox? beirt = null;
            if (ketfaktoros)
            {
                StackPanel mezo = new() { Margin = new Thickness(0, 0, 0, 22) };
                mezo.Children.Add(new TextBlock { Text = kotelezoBeirasFelirat ?? "A véglegesítéshez írd be a kijelzett számot:", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
                beirt = new TextBox { MinWidth = 180, MinHeight = 34, HorizontalAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center };
                // Re-evaluated on every keystroke, so deleting a correct character disables the
                // button again.
                beirt.TextChanged += (_, _) => megerosites.IsEnabled = MegerositoSzovegHelyes(beirt.Text, kotelezoBeiras!);
                mezo.Children.Add(beirt); Grid.SetRow(mezo, sor); root.Children.Add(mezo); sor++;
            }
            Grid.SetRow(buttons, sor); root.Children.Add(buttons); Content = root;
            // Focus goes to the typed field if present, otherwise to Mégse.
            Loaded += (_, _) => (beirt ?? (Control)megse).Focus();
        }

        /// <summary>
        /// A blank required text always matches. Input is trimmed and compared ordinally, e.g. " 15
        /// " matches "15" but "015" does not, and null input fails.
        /// </summary>
        internal static bool MegerositoSzovegHelyes(string? beirtSzoveg, string kotelezoSzoveg) =>
            string.IsNullOrWhiteSpace(kotelezoSzoveg) || string.Equals(beirtSzoveg?.Trim(), kotelezoSzoveg, StringComparison.Ordinal);

        /// <summary>
        /// Zero or negative gives the plain label; 3 gives "3 termék nullázása és kampány
        /// lezárása".
        /// </summary>
        internal static string LezarasMegerositoGombFelirat(int maradekTermekekSzama) =>
            maradekTermekekSzama <= 0 ? "Kampány lezárása" : $"{maradekTermekekSzama.ToString(System.Globalization.CultureInfo.InvariantCulture)} termék nullázása és kampány lezárása";

        internal static bool LezarasMegerositese(Window owner, int maradekTermekekSzama)
        {
            // The same invariant-culture string is shown in the texts and required as input, so
            // the user types exactly what is displayed.
            string db = maradekTermekekSzama.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool korrekcio = maradekTermekekSzama > 0;
            string kiemelt = korrekcio ? "FIGYELEM! A kampány lezárásakor " + db + " még nem leltározott termék készlete 0-ra lesz korrigálva." : "A leltárkampány lezárásra kerül.";
            string magyarazo = korrekcio ? "A nullázások rendes készletkorrekcióként kerülnek rögzítésre. A lezárás csak a hátralévő termékek számának kézi beírása után véglegesíthető." : "Nincs hátralévő leltározandó termék. A lezárás ténye külön készletkorrekciós bejegyzésként kerül rögzítésre.";
            // With no remaining products both values are null, so the dialog has no typed field
            // and the button is enabled at once.
            string? kotelezoBeirat = korrekcio ? db : null;
            string? ketfaktoros = korrekcio ? $"A lezáráshoz írd be a hátralévő termékek számát ({db}):" : null;
            // ShowDialog returns bool?; closing via Mégse, Escape or the window's close button
            // gives false or null, hence the == true.
            return new LeltarkampanyMegerositoWindow(owner, "Leltárkampány lezárása", kiemelt, korrekcio, magyarazo, LezarasMegerositoGombFelirat(maradekTermekekSzama), kotelezoBeirat, ketfaktoros).ShowDialog() == true;
        }

        /// <summary>
        /// No required text, so confirmation needs one click.
        /// </summary>
        internal static bool MegszakitasMegerositese(Window owner) =>
            new LeltarkampanyMegerositoWindow(owner, "Leltárkampány megszakítása", MegszakitasKiemeltSzoveg, false, "Megszakítod a leltárkampányt?", "Kampány megszakítása").ShowDialog() == true;
    }
}
