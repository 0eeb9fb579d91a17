/*
 * Builds a code-only dialog for calibrating one printer's label output. Fields are prefilled from
 * a profile or a saved calibration. The test button prints the driver-area frame with the entered
 * values, and Mentés stores the validated values in Eredmeny and closes the window. Both buttons
 * go through Olvas, so a test print and a save use the same parsing and the same 5–500 mm size
 * check. Errors are shown in the status line instead of being thrown.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF;

/// <summary>
/// Próbacímkés kalibráció: a driverterület keretét nyomtatja a megadott behúzásokkal, a felhasználó a
/// nyomat alapján állítja a behúzásokat és a címke szélén mért üres helyeket. Mentéskor az
/// <see cref="Eredmeny"/> a kalibráció, bezáráskor mentés nélkül null.
/// </summary>
internal sealed class CimkeKalibracioWindow : Window
{
    private readonly string nyomtato;
    private readonly TextBox szelesseg = Mezo(), magassag = Mezo();
    private readonly TextBox balBehuzas = Mezo(), felsoBehuzas = Mezo(), jobbBehuzas = Mezo(), alsoBehuzas = Mezo();
    private readonly TextBox balUres = Mezo(), jobbUres = Mezo(), felsoUres = Mezo(), alsoUres = Mezo();
    private readonly TextBlock allapot = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

    internal CimkeKalibracioWindow(string nyomtato, CimkeNyomtatoProfil? profil, IEnumerable<CimkeKalibracio> kalibraciok)
    {
        this.nyomtato = nyomtato ?? throw new ArgumentNullException(nameof(nyomtato));
        // The last saved entry for this printer, matched case-insensitively, is the starting
        // point; without one, a 30 × 15 mm default is used.
        var kiindulo = (kalibraciok ?? []).LastOrDefault(k => k != null &&
                           string.Equals(k.Nyomtato, nyomtato, StringComparison.OrdinalIgnoreCase))
                       ?? new CimkeKalibracio { Nyomtato = nyomtato, Szelesseg = 30m, Magassag = 15m };
        Title = "Címkekalibrálás – " + nyomtato;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Beallit(szelesseg, kiindulo.Szelesseg);
        Beallit(magassag, kiindulo.Magassag);
        balBehuzas.Text = (profil?.BalBehuzas ?? kiindulo.BalBehuzas).ToString(CultureInfo.CurrentCulture);
        felsoBehuzas.Text = (profil?.FelsoBehuzas ?? kiindulo.FelsoBehuzas).ToString(CultureInfo.CurrentCulture);
        jobbBehuzas.Text = (profil?.JobbBehuzas ?? kiindulo.JobbBehuzas).ToString(CultureInfo.CurrentCulture);
        alsoBehuzas.Text = (profil?.AlsoBehuzas ?? kiindulo.AlsoBehuzas).ToString(CultureInfo.CurrentCulture);
        // Unlike the ?? used for the insets, the explicit null test keeps a profile's null
        // (unmeasured) value instead of falling back to the saved calibration.
        Beallit(balUres, profil is null ? kiindulo.BalUresHelyMm : profil.BalUresHelyMm);
        Beallit(jobbUres, profil is null ? kiindulo.JobbUresHelyMm : profil.JobbUresHelyMm);
        Beallit(felsoUres, profil is null ? kiindulo.FelsoUresHelyMm : profil.FelsoUresHelyMm);
        Beallit(alsoUres, profil is null ? kiindulo.AlsoUresHelyMm : profil.AlsoUresHelyMm);

        var racs = new Grid { Margin = new Thickness(16) };
        racs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        racs.ColumnDefinitions.Add(new ColumnDefinition());
        // Sor appends one auto-height row per call, with the label in column 0 and the element in
        // column 1, so the call order below is the on-screen order; an empty label leaves column 0
        // blank.
        void Sor(string felirat, UIElement elem)
        {
            racs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var cimke = new TextBlock { Text = felirat, Margin = new Thickness(0, 4, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(cimke, racs.RowDefinitions.Count - 1);
            Grid.SetRow(elem, racs.RowDefinitions.Count - 1);
            Grid.SetColumn(elem, 1);
            racs.Children.Add(cimke);
            racs.Children.Add(elem);
        }
        Sor("Próbacímke szélessége (mm)", szelesseg);
        Sor("Próbacímke magassága (mm)", magassag);
        Sor("Bal behúzás (printerpont)", balBehuzas);
        Sor("Felső behúzás (printerpont)", felsoBehuzas);
        Sor("Jobb behúzás (printerpont)", jobbBehuzas);
        Sor("Alsó behúzás (printerpont)", alsoBehuzas);
        Sor("Bal üres hely (mm, üres: nem mért)", balUres);
        Sor("Jobb üres hely (mm, üres: nem mért)", jobbUres);
        Sor("Felső üres hely (mm, üres: nem mért)", felsoUres);
        Sor("Alsó üres hely (mm, üres: nem mért)", alsoUres);
        var proba = new Button { Content = "Tesztcímke nyomtatása", Margin = new Thickness(0, 10, 8, 0) };
        var mentes = new Button { Content = "Mentés", Margin = new Thickness(0, 10, 8, 0) };
        var megse = new Button { Content = "Mégse", Margin = new Thickness(0, 10, 0, 0), IsCancel = true };
        // The test print reads the same values a save would but stores nothing; the status line
        // shows the returned text or the error message.
        proba.Click += (_, _) =>
        {
            try { allapot.Text = CimkeNyomtatoPlatform.NyomtatDriverTeruletKeretet(Olvas()); }
            catch (Exception ex) { allapot.Text = ex.Message; }
        };
        // Eredmeny is assigned only when Olvas succeeds, so a failed save keeps the window open
        // with the message shown. Mégse and closing leave Eredmeny null, and because Mégse is
        // IsCancel, Escape also closes the window.
        mentes.Click += (_, _) =>
        {
            try
            {
                Eredmeny = Olvas();
                Close();
            }
            catch (Exception ex) { allapot.Text = ex.Message; }
        };
        megse.Click += (_, _) => Close();
        var gombok = new StackPanel { Orientation = Orientation.Horizontal, Children = { proba, mentes, megse } };
        Sor("", gombok);
        Sor("", allapot);
        Content = racs;
    }

    internal CimkeKalibracio? Eredmeny { get; private set; }

    /// <summary>
    /// Width and height are required; an empty inset field reads as 0 and an empty space field as
    /// null. EltolasX and EltolasY are not set here, so the result carries their default zero.
    /// </summary>
    private CimkeKalibracio Olvas()
    {
        var kalibracio = new CimkeKalibracio
        {
            Nyomtato = nyomtato,
            Szelesseg = Tizedes(szelesseg) ?? throw new ArgumentException("Hiányzik a címke szélessége."),
            Magassag = Tizedes(magassag) ?? throw new ArgumentException("Hiányzik a címke magassága."),
            BalBehuzas = Pont(balBehuzas),
            FelsoBehuzas = Pont(felsoBehuzas),
            JobbBehuzas = Pont(jobbBehuzas),
            AlsoBehuzas = Pont(alsoBehuzas),
            BalUresHelyMm = Tizedes(balUres),
            JobbUresHelyMm = Tizedes(jobbUres),
            FelsoUresHelyMm = Tizedes(felsoUres),
            AlsoUresHelyMm = Tizedes(alsoUres)
        };
        CimkeKalibracio.MeretEllenorzes(kalibracio.Szelesseg, kalibracio.Magassag);
        return kalibracio;
    }

    private static TextBox Mezo() => new() { Margin = new Thickness(0, 4, 0, 4), MinWidth = 120 };

    private static void Beallit(TextBox mezo, decimal? ertek) =>
        mezo.Text = ertek?.ToString(CultureInfo.CurrentCulture) ?? "";

    /// <summary>
    /// Parses with the current culture and NumberStyles.Number, so under Hungarian settings 2,5
    /// reads as 2.5. Negative values and unparsable text raise an ArgumentException, whose message
    /// reaches the status line.
    /// </summary>
    private static decimal? Tizedes(TextBox mezo)
    {
        var szoveg = mezo.Text.Trim();
        if (szoveg.Length == 0) return null;
        if (!decimal.TryParse(szoveg, NumberStyles.Number, CultureInfo.CurrentCulture, out var ertek) || ertek < 0m)
            throw new ArgumentException("Hibás mm-érték: " + szoveg);
        return ertek;
    }

    /// <summary>
    /// Same rules for whole printer dots: an empty field means 0, and negatives or non-integers are
    /// rejected.
    /// </summary>
    private static int Pont(TextBox mezo)
    {
        var szoveg = mezo.Text.Trim();
        if (szoveg.Length == 0) return 0;
        if (!int.TryParse(szoveg, NumberStyles.Integer, CultureInfo.CurrentCulture, out var ertek) || ertek < 0)
            throw new ArgumentException("Hibás printerpont-érték: " + szoveg);
        return ertek;
    }
}
