/*
 * A dialog that collects an invoice number and the category that was actually printed, with two
 * radio buttons mapped to the same canonical strings the rule class uses. The check button closes
 * it with success only when both are filled in, and Escape cancels. Callers read Szamlaszam and
 * NyomtatottSzamlaKategoria after a true DialogResult.
 */
using System.Windows;
using System.Windows.Input;

namespace LELTAR_WPF;

public partial class TechnikaiErvenytelenitesWindow : Window
{
    public TechnikaiErvenytelenitesWindow()
    {
        InitializeComponent();

        // Focus goes to the number box after the window has loaded, so the user can type straight
        // away.
        Loaded += (_, _) =>
        {
            szamlaszamText.Focus();
        };
    }

    public string Szamlaszam => (szamlaszamText.Text ?? string.Empty).Trim();

    public string NyomtatottSzamlaKategoria
    {
        get
        {
            if (normalA4Radio.IsChecked == true)
            {
                return "NORMAL";
            }

            if (egyszerusitett80Radio.IsChecked == true)
            {
                return "SIMPLIFIED";
            }

            // When neither radio button is checked, the result is an empty string, which the click
            // handler rejects.
            return string.Empty;
        }
    }

    private void Ellenorzes_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Szamlaszam))
        {
            HangtalanMessageBox.Show(
                this,
                "Írd be a teljes számlaszámot.",
                "Technikai érvénytelenítés",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Returns focus to the number box so the missing value can be typed in at once.
            szamlaszamText.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(NyomtatottSzamlaKategoria))
        {
            HangtalanMessageBox.Show(
                this,
                "Jelöld meg, hogy ténylegesen milyen számlát nyomtattál / adtál át a vevőnek.",
                "Technikai érvénytelenítés",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // Setting DialogResult closes a dialog that was opened with ShowDialog and reports success
        // to the caller.
        DialogResult = true;
    }

    private void SzamlaszamText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Cancels the dialog with a false result.
            DialogResult = false;
        }
    }
}
