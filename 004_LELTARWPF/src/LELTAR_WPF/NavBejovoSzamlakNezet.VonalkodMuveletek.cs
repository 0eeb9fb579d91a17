/*
 * Adds one action button to the barcode panel for a row whose scanned code is not yet known.
 * Depending on `meglevoTermek`, a click either opens the missing-product search or assigns the
 * scanned code to the row as a new product, then ends the row selection. Known failures are shown
 * in the panel.
 */
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF;

public partial class NavBejovoSzamlakNezet
{
    /// <summary>Új, ismeretlen vonalkódnál a vonalkódpanel művelete: a NAV-sorból új termék a vonalkóddal,
    /// vagy meglévő termék kiválasztása a hiányzó terméktételhez.</summary>
    private void HozzaadVonalkodosTermekmuveletet(BevetelezesTetelElem sor, VonalkodSorvalasztas valasztas,
        string felirat, bool meglevoTermek)
    {
        var gomb = new Button
        {
            Content = (meglevoTermek ? "Meglévő termék kiválasztása" : "Új termék a vonalkóddal") + felirat,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(8, 2, 8, 2)
        };
        // The handler captures `sor` and `valasztas`, so each button acts on the row and code it
        // was built for.
        gomb.Click += (_, _) =>
        {
            try
            {
                if (meglevoTermek)
                    MegnyitHianyzoTermekKeresot();
                else
                    HozzarendelBeolvasottVonalkodot(sor, valasztas.Kod, null);
                // This runs only if the step above did not throw, so a failed assignment keeps the
                // row selection open while the panel shows the error.
                MegszakitVonalkodSorvalasztast();
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                MutatVonalkodPanelt("A vonalkód hozzárendelése nem sikerült. " + ex.Message);
            }
        };
        vonalkodTermekMuveletek.Children.Add(gomb);
    }
}
