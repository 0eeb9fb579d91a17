/*
 * Opens the company settings dialog from its menu item and, when the dialog reports a change,
 * restarts NAV-related work in a fixed sequence. Any exception is caught and shown to the user
 * instead of being passed on.
 */
using System;
using LELTAR.NAV;

namespace LELTAR_WPF
{
    public partial class MainWindow
    {

        private void SzamlakibocsatoBeallitasokMenu_Click(
            object sender,
            System.Windows.RoutedEventArgs e)
        {
            try
            {
                var ablak = new SzamlakibocsatoBeallitasWindow
                {
                    Owner = this
                };
                TulajdonosonBeluliAblakKezelo.Beallit(ablak, false);
                // A cancelled dialog still counts as a change when it took over local data, so the
                // follow-up steps run in that case too. All of them work on the current
                // _adatbazis.
                if (ablak.ShowDialog() == true || ablak.HelyiAdatAtveve)
                {
                    UtemezOfflineTermektorFrissitest();
                    bizonylatMegjelenito?.FolytatFuggobenLevoNavTranzakciokat(
                        _adatbazis);
                    InditNavKimenoHatterfrissitest(_adatbazis, true);
                    InditNavBejovoHatterfrissitest(_adatbazis, true);
                }
            }
            catch (Exception hiba)
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A cégadatok nem nyithatók meg:\r\n\r\n" +
                    hiba.Message,
                    "Cégadatok",
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
