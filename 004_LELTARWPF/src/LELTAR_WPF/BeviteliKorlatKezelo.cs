/*
 * Enforces decimal-precision limits on WPF TextBoxes through two attached properties: the field
 * class and a flag recording user edits made while focused. Korlatoz stores the class and
 * subscribes the input, paste and text-change handlers. Typed or pasted text is applied to a copy
 * of the current text, and the input is rejected when BeviteliPontossag finds that result invalid.
 * ErvenyesVeglegesBevitel checks the whole text at the end and returns a message on failure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

internal static class BeviteliKorlatKezelo
{
    /// <summary>
    /// A null value means the box was never registered; Korlatoz uses this to avoid double
    /// subscription, and ErvenyesVeglegesBevitel uses it to skip validation.
    /// </summary>
    private static readonly DependencyProperty MezoosztalyProperty = DependencyProperty.RegisterAttached(
        "Mezoosztaly",
        typeof(BeviteliMezoosztaly?),
        typeof(BeviteliKorlatKezelo),
        new PropertyMetadata(null));

    /// <summary>
    /// Stays false until Mezo_TextChanged sees a change while keyboard focus is inside the box, so
    /// text set by code alone leaves it unset.
    /// </summary>
    private static readonly DependencyProperty FelhasznaloSzerkesztetteProperty = DependencyProperty.RegisterAttached(
        "FelhasznaloSzerkesztette",
        typeof(bool),
        typeof(BeviteliKorlatKezelo),
        new PropertyMetadata(false));

    internal static void Korlatoz(TextBox mezo, BeviteliMezoosztaly osztaly)
    {
        if (mezo == null)
        {
            return;
        }

        // When the box is already registered, only the class is replaced; subscribing again would
        // run every handler twice.
        if (mezo.GetValue(MezoosztalyProperty) is BeviteliMezoosztaly)
        {
            mezo.SetValue(MezoosztalyProperty, osztaly);
            return;
        }

        mezo.SetValue(MezoosztalyProperty, osztaly);
        mezo.PreviewTextInput += Mezo_PreviewTextInput;
        DataObject.AddPastingHandler(mezo, Mezo_Pasting);
        mezo.TextChanged += Mezo_TextChanged;
    }

    internal static bool ErvenyesVeglegesBevitel(TextBox mezo, out string hibaUzenet)
    {
        hibaUzenet = "";
        if (!(mezo?.GetValue(MezoosztalyProperty) is BeviteliMezoosztaly osztaly))
        {
            return true;
        }

        // In MaxHuszonotTizedes fields, text the user has not edited while focused passes the
        // final check unvalidated.
        if (osztaly == BeviteliMezoosztaly.MaxHuszonotTizedes
            && !(bool)mezo.GetValue(FelhasznaloSzerkesztetteProperty))
        {
            return true;
        }

        if (BeviteliPontossag.ErvenyesTizedesszam(mezo.Text, osztaly))
        {
            return true;
        }

        // The failure message depends only on the field class, not on the actual text.
        hibaUzenet = BeviteliPontossag.TulSokTizedesUzenet(osztaly);
        return false;
    }

    private static void Mezo_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox mezo && mezo.IsKeyboardFocusWithin)
        {
            mezo.SetValue(FelhasznaloSzerkesztetteProperty, true);
        }
    }

    private static BeviteliMezoosztaly Mezoosztaly(TextBox mezo)
    {
        // Falls back to MaxKetTizedes when no class is stored.
        return mezo.GetValue(MezoosztalyProperty) is BeviteliMezoosztaly osztaly
            ? osztaly
            : BeviteliMezoosztaly.MaxKetTizedes;
    }

    private static void Mezo_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!(sender is TextBox mezo))
        {
            return;
        }

        // Setting Handled to true blocks the keystroke. The check runs on the text as it would
        // look after replacing the selection, not on the typed characters alone.
        e.Handled = !BeviteliPontossag.ErvenyesReszlegesBevitel(
            LeendoSzoveg(mezo, e.Text),
            Mezoosztaly(mezo));
    }

    private static void Mezo_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!(sender is TextBox mezo))
        {
            e.CancelCommand();
            return;
        }

        // Unicode text is preferred, then plain text; a paste with neither format is cancelled.
        string szovegFormatum = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
            ? DataFormats.UnicodeText
            : e.DataObject.GetDataPresent(DataFormats.Text)
                ? DataFormats.Text
                : null;
        if (szovegFormatum == null)
        {
            e.CancelCommand();
            return;
        }

        // The "as" cast can give null; LeendoSzoveg treats null as empty, so the current text is
        // checked with the selection removed.
        string beillesztettSzoveg = e.DataObject.GetData(szovegFormatum) as string;
        if (!BeviteliPontossag.ErvenyesReszlegesBevitel(
            LeendoSzoveg(mezo, beillesztettSzoveg),
            Mezoosztaly(mezo)))
        {
            e.CancelCommand();
        }
    }

    private static string LeendoSzoveg(TextBox mezo, string ujSzoveg)
    {
        string eredeti = mezo.Text ?? "";
        // Start and length are clamped to the text so that Remove and Insert cannot go out of
        // range. Example: text "12,5", start 2, length 0, new text "3" gives "123,5".
        int kezdet = Math.Max(0, Math.Min(mezo.SelectionStart, eredeti.Length));
        int hossz = Math.Max(0, Math.Min(mezo.SelectionLength, eredeti.Length - kezdet));
        return eredeti.Remove(kezdet, hossz).Insert(kezdet, ujSzoveg ?? "");
    }
}
