/*
 * Shows and edits the NAV credentials for one environment at a time, chosen in the combo box. The
 * constructor adapts the combo and the description text to the program variant, selects the stored
 * active environment, then loads that environment's saved values into the fields. Changing the
 * selection reloads the fields for the new environment. Loading, Save and Delete all act on
 * whatever environment AktualisKornyezet reads from the combo at that moment. The
 * active-environment label is set once and is not updated by saving or switching.
 */
using LELTAR.NAV;
using LELTAR.Shared;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF;

/// <summary>
/// A bejelentkezett Windows-felhasználó saját NAV kapcsolati beállításai.
/// A TESZT és az ÉLES NAV hitelesítési adatai környezet szerint külön,
/// DPAPI-val titkosítva tárolódnak.
/// </summary>
public partial class NavKapcsolatBeallitasWindow : Window
{
    /// <summary>
    /// True while the constructor fills the window, so a SelectionChanged raised by
    /// InitializeComponent or by a selection set in code does not start a load before the controls
    /// and the selection are ready.
    /// </summary>
    bool inicializalasFolyamatban;

    internal NavKapcsolatBeallitasWindow()
    {
        inicializalasFolyamatban = true;
        InitializeComponent();
        if (LeltarProgramValtozatKezelo.Felhasznaloi)
        {
            // In the user variant the test item is removed and the combo is locked, so
            // AktualisKornyezet can only yield Eles.
            if (tesztKornyezetElem != null) kornyezetCombo.Items.Remove(tesztKornyezetElem);
            kornyezetCombo.IsEnabled = false;
            leirasText.Text = "A felhasználói LELTÁR kizárólag az ÉLES NAV-rendszerrel működik. A NAV hitelesítési adatok a jelenlegi Windows-felhasználóhoz kötött, DPAPI-val titkosított fájlban vannak; TESZT környezet ebben a programváltozatban nincs.";
        }
        else
        {
            leirasText.Text = "A fejlesztői LELTÁR alapértelmezett beküldési környezete a TESZT NAV. Az ÉLES hitelesítési adatok csak lekérdezésekhez használhatók; ÉLES beküldést a program NAV-rétege is tilt.";
        }
        var aktiv = NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet();
        BeallitSzerkesztettKornyezetet(aktiv);
        aktivKornyezetText.Text = aktiv == NavKornyezet.Eles ? "ÉLES NAV" : "Teszt NAV";
        inicializalasFolyamatban = false;
        // The load is called directly because SelectionChanged is ignored while the flag is set
        // and also before the window is loaded.
        BetoltAktualisKornyezetet();
    }

    void BeallitSzerkesztettKornyezetet(NavKornyezet kornyezet)
    {
        foreach (var elem in kornyezetCombo.Items)
        {
            // Matches the item whose Tag text equals the enum member name, e.g. Tag "Eles" for
            // NavKornyezet.Eles. The comparison is ordinal, so case must match exactly.
            if (elem is ComboBoxItem tetel && string.Equals(tetel.Tag?.ToString(), kornyezet == NavKornyezet.Eles ? nameof(NavKornyezet.Eles) : nameof(NavKornyezet.Teszt), StringComparison.Ordinal))
            {
                kornyezetCombo.SelectedItem = tetel;
                return;
            }
        }
        // If no item carries a matching Tag, the second item of the current list is selected.
        kornyezetCombo.SelectedIndex = 1;
    }

    /// <summary>
    /// Only an item tagged "Teszt" yields Teszt; any other item, or no selection, yields Eles.
    /// </summary>
    NavKornyezet AktualisKornyezet()
        => kornyezetCombo.SelectedItem is ComboBoxItem tetel && string.Equals(tetel.Tag?.ToString(), nameof(NavKornyezet.Teszt), StringComparison.Ordinal)
            ? NavKornyezet.Teszt : NavKornyezet.Eles;

    void KornyezetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!inicializalasFolyamatban && IsLoaded) BetoltAktualisKornyezetet();
    }

    void BetoltAktualisKornyezetet()
    {
        var kornyezet = AktualisKornyezet();
        try
        {
            var adatok = NavHitelesitesiAdatTarolo.Betolt(kornyezet);
            adoszamText.Text = adatok.TaxNumber;
            technikaiFelhasznaloText.Text = adatok.TechnicalUser;
            jelszoText.Password = adatok.Password;
            alairoKulcsText.Password = adatok.SigningKey;
            csereKulcsText.Password = adatok.ExchangeKey;
            allapotText.Text = NavHitelesitesiAdatTarolo.VanMentettAdat(kornyezet) ? "Titkosítva mentve" : "Nincs beállítva";
        }
        catch (Exception ex)
        {
            // The fields are cleared on failure so values of the previously shown environment do
            // not stay on screen, where Save would store them under the newly selected
            // environment.
            UritMezoket();
            allapotText.Text = "Nem olvasható";
            HangtalanMessageBox.Show(this, ex.Message, "NAV kapcsolat", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void Mentes_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saves exactly what the fields hold, under the environment selected at click time;
            // empty fields are passed on as empty strings.
            NavHitelesitesiAdatTarolo.Ment(AktualisKornyezet(), new NavHitelesitesiAdatok
            {
                TaxNumber = adoszamText.Text,
                TechnicalUser = technikaiFelhasznaloText.Text,
                Password = jelszoText.Password,
                SigningKey = alairoKulcsText.Password,
                ExchangeKey = csereKulcsText.Password,
            });
            allapotText.Text = "Titkosítva mentve";
            HangtalanMessageBox.Show(this, "A NAV hitelesítési adatok titkosítva elmentve.", "NAV kapcsolat", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            HangtalanMessageBox.Show(this, "A NAV hitelesítési adatok nem menthetők:\r\n\r\n" + ex.Message, "NAV kapcsolat", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void Torles_Click(object sender, RoutedEventArgs e)
    {
        var kornyezet = AktualisKornyezet();
        var kornyezetSzoveg = kornyezet == NavKornyezet.Eles ? "éles" : "teszt";
        // The default button is No, and any answer other than Yes, including closing the dialog,
        // returns before anything is deleted.
        if (HangtalanMessageBox.Show(this, $"Biztosan törlöd a helyben tárolt {kornyezetSzoveg} NAV hitelesítési adatokat?", "NAV kapcsolat", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            NavHitelesitesiAdatTarolo.Torol(kornyezet);
            // The fields and the status are reset only after Torol returns; if it throws, they
            // keep their values.
            UritMezoket();
            allapotText.Text = "Nincs beállítva";
        }
        catch (Exception ex)
        {
            HangtalanMessageBox.Show(this, "A NAV hitelesítési adatok nem törölhetők:\r\n\r\n" + ex.Message, "NAV kapcsolat", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void UritMezoket()
    {
        adoszamText.Text = "";
        technikaiFelhasznaloText.Text = "";
        jelszoText.Password = "";
        alairoKulcsText.Password = "";
        csereKulcsText.Password = "";
    }

    void Bezaras_Click(object sender, RoutedEventArgs e) => Close();
}
