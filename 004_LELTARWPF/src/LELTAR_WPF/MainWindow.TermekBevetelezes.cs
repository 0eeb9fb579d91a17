/*
 * Two context-menu handlers act on the product selected in the right-hand table. One opens a modal
 * quick-receipt dialog for that product's identifier and records the data it returns. The other
 * opens the document search dialog preset to search receipts by the product's name and, if a
 * receipt is picked, opens it in the document viewer.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF;

public partial class MainWindow
{
    /// <summary>A terméktábla helyi menüje: gyors bevételezés a kijelölt termékre.</summary>
    private void GyorsBevetelezes_Click(object sender, RoutedEventArgs e)
    {
        DataRow? termek = KijeloltJobbTablaTermek();
        if (termek is null || _adatbazis is null)
            return;

        var ablak = new GyorsBevetelezesWindow(_adatbazis, Convert.ToInt32(termek["azonosito"]))
        {
            Owner = this
        };
        // Only a confirmed dialog with filled-in data is recorded, and dependent views refresh
        // only when recording reports success.
        if (ablak.ShowDialog() != true || ablak.Adatok is null)
            return;

        if (BevetelezesRogzitese(ablak.Adatok))
            FrissitFuggoNezetekTorzsValtozasUtan();
    }

    /// <summary>A terméktábla helyi menüje: a kijelölt termék bevételezései a bizonylatkeresőben, termékre szűrve.</summary>
    private void TermekBevetelezesei_Click(object sender, RoutedEventArgs e)
    {
        DataRow? termek = KijeloltJobbTablaTermek();
        if (termek is null || _adatbazis is null)
            return;

        var ablak = new BizonylatKeresesWindow(_adatbazis)
        {
            Owner = this
        };
        string termekNev = Convert.ToString(termek["nev"]) ?? string.Empty;
        // The search mode, result tab and search text are set in the Loaded handler, so the dialog
        // opens already searching for the product name in the mode tagged "Termek".
        ablak.Loaded += (_, _) =>
        {
            ablak.keresesiModCombo.SelectedItem = ablak.keresesiModCombo.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(elem => Equals(elem.Tag, "Termek"));
            ablak.talalatTabok.SelectedIndex = 1;
            ablak.keresesText.Text = termekNev;
        };
        // A receipt is opened only when the dialog is confirmed and a receipt identifier was
        // chosen.
        if (ablak.ShowDialog() == true && ablak.KivalasztottBevetelezesId is int bevetelezesId)
            BizonylatMegjelenito_KeresesiBevetelezesMegnyitasaKerve(bevetelezesId);
    }
}
