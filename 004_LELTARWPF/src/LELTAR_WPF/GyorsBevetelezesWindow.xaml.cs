/*
 * Builds, in code, a fixed-size modal dialog for a quick goods receipt of one product. It shows
 * the product name and today's date, and it collects a quantity, a net unit price and an optional
 * supplier. When Rögzítés is pressed, the inputs are validated and handed to
 * GyorsBevetelezesKezelo.Letrehoz. The result is stored in Adatok and the dialog closes with
 * DialogResult true. Validation or creation errors appear in a red text block, and the dialog
 * stays open so the user can correct them.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

internal sealed class GyorsBevetelezesWindow : Window
{
    /// <summary>
    /// Stays null until a recording succeeds, so callers should read it only after ShowDialog
    /// returns true.
    /// </summary>
    internal BevetelezesiMunkalapAdatok? Adatok { get; private set; }

    internal GyorsBevetelezesWindow(DataSet adatbazis, int termekId)
    {
        // Rows.Find looks the row up by the table's primary key, and a missing product throws
        // before any UI is built, so the dialog never opens for it.
        var termek = adatbazis.Tables["leltar"].Rows.Find(termekId)
            ?? throw new InvalidOperationException("A termék már nem található.");
        Title = "Gyors bevételezés";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = Convert.ToString(termek["nev"]),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.Bold
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Dátum: " + KijelzesiFormatumKezelo.FormazDatumot(DateTime.Today),
            Margin = new Thickness(0, 8, 0, 12)
        });
        var mennyiseg = BeviteliMezo(panel, "Mennyiség", "GyorsBevetelezes.Mennyiseg",
            BeviteliMezoosztaly.PozitivMennyiseg);
        var netto = BeviteliMezo(panel, "Nettó beszerzési egységár (Ft)", "GyorsBevetelezes.Netto",
            BeviteliMezoosztaly.Penzertek);
        panel.Children.Add(new TextBlock { Text = "Beszállító (nem kötelező)" });
        // A placeholder with a null Id is put first, so "no supplier" can be chosen and Letrehoz
        // then receives null.
        var beszallitok = new[] { new GyorsBevetelezesKezelo.Beszallito(null, "Nincs megadva", null, null) }
            .Concat(GyorsBevetelezesKezelo.Beszallitok(adatbazis)).ToArray();
        var beszallito = new ComboBox
        {
            Tag = "GyorsBevetelezes.Beszallito",
            ItemsSource = beszallitok,
            DisplayMemberPath = nameof(GyorsBevetelezesKezelo.Beszallito.MegjelenitettNev),
            MinHeight = 30,
            Margin = new Thickness(0, 4, 0, 10)
        };
        TextSearch.SetTextPath(beszallito, nameof(GyorsBevetelezesKezelo.Beszallito.KeresesiNev));
        BeszallitoValasztoKereses.Csatol<GyorsBevetelezesKezelo.Beszallito>(beszallito, f => f.TeljesNev, f => f.MegjelenitettNev);
        var alap = GyorsBevetelezesKezelo.EgyetlenBeszallito(adatbazis, termekId);
        // The value of alap must equal an Id in the list, and null matches the placeholder;
        // otherwise First throws.
        beszallito.SelectedItem = beszallitok.First(f => f.Id == alap);
        panel.Children.Add(beszallito);
        var hiba = new TextBlock { Foreground = System.Windows.Media.Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(hiba);
        var gombok = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var rogzites = new Button { Content = "Rögzítés", Tag = "GyorsBevetelezes.Rogzites", IsDefault = true, MinWidth = 100 };
        rogzites.Click += (_, _) =>
        {
            // The input-restriction checks run first and their messages win. The parses below then
            // enforce the ranges: a quantity of "0" gets the positive-quantity message, while a
            // price of "0" is accepted.
            if (!BeviteliKorlatKezelo.ErvenyesVeglegesBevitel(mennyiseg, out var mennyisegHiba))
            {
                hiba.Text = mennyisegHiba;
                mennyiseg.Focus();
                return;
            }
            if (!BeviteliKorlatKezelo.ErvenyesVeglegesBevitel(netto, out var nettoHiba))
            {
                hiba.Text = nettoHiba;
                netto.Focus();
                return;
            }
            if (!ExcelBevetelezesImportKezelo.TryDecimal(mennyiseg.Text, out var mennyisegErtek) || mennyisegErtek <= 0)
            {
                hiba.Text = "Pozitív mennyiséget adj meg.";
                mennyiseg.Focus();
                return;
            }
            if (!ExcelBevetelezesImportKezelo.TryDecimal(netto.Text, out var nettoErtek) || nettoErtek < 0)
            {
                hiba.Text = "Add meg a nemnegatív nettó beszerzési egységárat.";
                netto.Focus();
                return;
            }
            try
            {
                // The as-cast with ?. passes null when nothing is selected, and the placeholder
                // passes null as well.
                Adatok = GyorsBevetelezesKezelo.Letrehoz(adatbazis, termekId, mennyisegErtek, nettoErtek,
                    (beszallito.SelectedItem as GyorsBevetelezesKezelo.Beszallito)?.Id);
                // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
                DialogResult = true;
            }
            catch (Exception eredeti) when (eredeti is ArgumentException or InvalidOperationException or OverflowException)
            {
                // Only these three exception types are shown inline; any other exception leaves
                // the handler.
                hiba.Text = eredeti.Message;
            }
        };
        gombok.Children.Add(rogzites);
        // IsCancel closes the dialog on Escape as well as on a click, leaving Adatok null.
        gombok.Children.Add(new Button { Content = "Mégse", IsCancel = true, MinWidth = 100, Margin = new Thickness(8, 0, 0, 0) });
        panel.Children.Add(gombok);
        Content = panel;
        // Focus is set on Loaded, because before the window is shown the text box cannot take
        // focus.
        Loaded += (_, _) => mennyiseg.Focus();
    }

    /// <summary>
    /// Adds a caption and a restricted text box to the panel in that order, and returns the box so
    /// the click handler can read it and move focus back to it.
    /// </summary>
    private TextBox BeviteliMezo(StackPanel panel, string cim, string tag, BeviteliMezoosztaly osztaly)
    {
        panel.Children.Add(new TextBlock { Text = cim });
        var txt = new TextBox { Tag = tag, MinHeight = 30, Margin = new Thickness(0, 4, 0, 10) };
        BeviteliKorlatKezelo.Korlatoz(txt, osztaly);
        panel.Children.Add(txt);
        return txt;
    }
}
