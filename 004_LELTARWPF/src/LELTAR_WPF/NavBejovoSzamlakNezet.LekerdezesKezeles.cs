/*
 * Manages the query lifecycle and the detail panel of the incoming NAV invoice view. Each query
 * gets its own CancellationTokenSource held in keres. InditKerest cancels any earlier one before
 * storing the new one. Aktualis lets a finishing query check whether its result is still wanted,
 * and BefejezKerest releases it. The query button's label, style and progress indicator follow
 * LekerdezesFut. The button toggles between starting a refresh and cancelling.
 */
using System;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
 
namespace LELTAR_WPF
{
    public partial class NavBejovoSzamlakNezet : UserControl
    {
        /// <summary>Frissíti egy számlatétel termékkötésének állapotát; nem új termék vagy azonnali rögzítés.</summary>
        private void FrissitKotest(NavBejovoTetelSor row)
        {
            // Saját termékkód csak kapcsolt NAV-beszállítónál köthető beszerzési forrás alapján.
            row.Hozzarendelhetoseg(Beszallito.HasValue && !string.IsNullOrWhiteSpace(row.KivalasztottKod));
            // The checks run in a fixed order: missing article numbers, then no chosen code, then
            // no linked supplier. The database is searched only when all three are present.
            if (row.Cikkszamok.Count == 0)
            {
                row.Kotes("", "A számlatételhez nincs cikkszám megadva vagy felismerve.");
                return;
            }
            if (string.IsNullOrWhiteSpace(row.KivalasztottKod))
            {
                row.Kotes("", "Válasszon saját termékkódot a részletekben.");
                return;
            }
            if (!Beszallito.HasValue)
            {
                row.Kotes("", "Kapcsold a NAV-beszállítót beszerzési forráshoz.");
                return;
            }
            var egyezesek = NavBejovoCikkszamKotesKezelo.Keres(adatbazis, row.KivalasztottKod, Beszallito.Value);
            // A product name is shown only for exactly one match, looked up by primary key in the
            // "leltar" table. With zero matches the name stays empty and the user is asked to pick
            // an item. With two or more matches the code is reported as ambiguous.
            row.Kotes(egyezesek.Count == 1 ? Convert.ToString(adatbazis.Tables["leltar"].Rows.Find(egyezesek[0])["nev"]) : "",
                      egyezesek.Count == 1 ? "Meglévő hozzárendelés" : egyezesek.Count == 0 ? "Jelöld ki a hozzá tartozó tételt a jobb oldalon." : "A cikkszám több termékhez tartozik.");
        }

        /// <summary>Kiüríti a megnyitott számla részleteit, és törli a beszállító kiválasztását.</summary>
        private void UritReszleteket()
        {
            FrissitReszletPanelMeretet(false);
            szamla = null;
            ugyletPanel.Children.Clear();
            ugyletPanel.Visibility = Visibility.Collapsed;
            szamlaKedvezmenyek = null;
            tetelLista.ItemsSource = null;
            kedvezmenyAranyOszlop.Visibility = Visibility.Collapsed;
            kedvezmenyOsszegOszlop.Visibility = Visibility.Collapsed;
            szamlaFejlec.Text = "";
            szamlaVegosszegFejlec.Text = "";
            beszallitoValaszto.SelectedIndex = -1;
            FrissitForrasFelismerest();
            // After clearing, one of two lists is refreshed: the receipt items when
            // ValasztJavitasiPar holds and KoltsegSzuro is off, otherwise the item matches.
            if (ValasztJavitasiPar() && !KoltsegSzuro)
            {
                FrissitBevetelezesTeteleket();
            }
            else
            {
                FrissitTetelEgyezeseket();
            }
        }

        /// <summary>Leállítja és eltávolítja az előző kérést, nem indít párhuzamos lekérdezést.</summary>
        private CancellationTokenSource InditKerest()
        {
            // Cancelling first means keres never refers to more than one live request.
            Megszakit();
            keres = new CancellationTokenSource();
            FrissitLekerdezesGombot();
            return keres;
        }

        private bool Aktualis(CancellationTokenSource request, DataSet db)
        {
            // A result counts as stale if the view is closed, a newer request replaced this one,
            // the data source changed, or cancellation was requested.
            return !bezarva && ReferenceEquals(keres, request)
                && ReferenceEquals(db, forras()) && !request.IsCancellationRequested;
        }

        /// <summary>Lezárja a kérést, ha az továbbra is a keresési folyamat aktuális kérése.</summary>
        private void BefejezKerest(CancellationTokenSource request)
        {
            // Only the current request resets the UI. An older request finishing late still
            // disposes its own source but leaves a newer request's state alone.
            if (ReferenceEquals(keres, request))
            {
                keres = null;
                FrissitLekerdezesGombot();
                szamlaLista.IsEnabled = true;
            }
            request.Dispose();
        }

        /// <summary>Lemondja a NAV-keresést; nem töröl és nem módosít adatot.</summary>
        private void Megszakit()
        {
            // The source is cancelled but not disposed here; BefejezKerest disposes it when the
            // request finishes.
            keres?.Cancel();
            keres = null;
            FrissitLekerdezesGombot();
            szamlaLista.IsEnabled = true;
        }

        /// <summary>
        /// A query counts as running if background work is flagged or a request is still held.
        /// </summary>
        private bool LekerdezesFut => hatterFut || keres != null;

        private void FrissitLekerdezesGombot()
        {
            var fut = LekerdezesFut;
            haladas.Visibility = fut ? Visibility.Visible : Visibility.Collapsed;
            var felirat = fut ? "Megszakítás" : "Frissítés a NAV-ból";
            // The style is touched only when the label actually changes, so repeated calls leave
            // it as is.
            if (!Equals(lekerdezesGomb.Content, felirat))
            {
                lekerdezesGomb.Content = felirat;
                if (fut)
                {
                    lekerdezesGomb.SetResourceReference(StyleProperty, "UiVeszelyesGombSzinStilus");
                }
                else
                {
                    lekerdezesGomb.ClearValue(StyleProperty);
                }
            }
        }

        private void Lekerdezes_Click(object sender, RoutedEventArgs e)
        {
            if (!LekerdezesFut)
            {
                FrissitesKerve?.Invoke();
                return;
            }
            Megszakit();
            // The panel shrinks only when no invoice is open.
            if (szamla == null)
                FrissitReszletPanelMeretet(false);
            MegszakitasKerve?.Invoke();
            allapotSzoveg.Text = "A lekérdezés megszakítva.";
        }
    }
}
