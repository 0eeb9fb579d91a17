/*
 * Creates new products, switches the program back to a saved restore point, sends each scanned
 * barcode to the view that should receive it, and resolves barcode clashes, all inside the main
 * window. New products come from a dialog whose barcode check runs FeloldVonalkodUtkozest. The
 * result is then recorded into the loaded DataSet and saved atomically before the dependent views
 * are refreshed. The restore path closes the window through temporary Closing and Closed handlers,
 * then queues an application restart. Scans pass through a fixed chain of checks, and the first
 * matching visible view takes the scan.
 */
using ExcelDataReader;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;



namespace LELTAR_WPF
{
    public partial class MainWindow : Window
    {
        private void TorolTermekKulsoVonalkodot(DataRow termek, string kod)
        {
            // A row from a DataSet that has since been replaced would be edited while the save
            // targets the new database, so the method throws instead.
            if (termek.Table.DataSet != this._adatbazis)
                throw new System.InvalidOperationException("Az adatbázis megváltozott. Nyisd meg újra a termék sorát.");

            TermekAzonositoSzerkesztesKezelo.TorolVonalkodot(termek, kod,
                mentes: () => SqliteAdatbazisService.MentTeljesTermekModositastAtomikusan(this._adatbazis, false, false));
        }

        private void UjTermek_Click(object sender, RoutedEventArgs e)
        {
            this.LetrehozUjTermeket(sikerUzenetMegjelenitese: true, mod: TermekAblakMod.Letrehozas);
        }

        /// <summary>
        /// Returns the new identifier, or null if the dialog is cancelled, a required table is
        /// missing, or recording fails; failures are shown to the user rather than rethrown.
        /// </summary>
        private int? LetrehozUjTermeket(bool sikerUzenetMegjelenitese = true,
            UjTermekAdatok kezdetiAdatok = null,
            Window tulajdonos = null,
            bool adatbazisNezetFrissitese = true,
            TermekAblakMod mod = TermekAblakMod.Letrehozas)
        {
            DataTable kategoriaTabla = this._adatbazis?.Tables["kategoria"];

            // Deleted rows are skipped because reading a deleted DataRow's fields throws, and null
            // names are dropped; a missing table or kat_str column gives an empty list.
            string[] kategoriak = kategoriaTabla != null && kategoriaTabla.Columns.Contains("kat_str")
                ? kategoriaTabla.AsEnumerable()
                    .Where(sor =>
                        sor.RowState != DataRowState.Deleted
                        && !sor.IsNull("kat_str"))
                    .Select(sor => sor["kat_str"].ToString())
                    .ToArray()
                : System.Array.Empty<string>();

            var ablak = new UjTermekWindow(kategoriak, kezdetiAdatok, mod);
            ablak.Owner = tulajdonos ?? this;
            // Validation passes whenever FeloldVonalkodUtkozest returns non-null: no conflicting
            // products, a stored plan that still checks out, or a confirmed conflict dialog. A
            // cancelled dialog blocks it. termekId is null because the product does not exist yet,
            // and binding to an existing product is not allowed.
            ablak.VonalkodEllenorzes = (adatok) => this.FeloldVonalkodUtkozest(adatok, null, false, ablak) != null;
            if (!ablak.ShowDialog().GetValueOrDefault())
                return null;

            DataTable leltarTabla = this._adatbazis?.Tables["leltar"];
            DataTable szamlaloTabla = this._adatbazis?.Tables["id_szamlalok"];
            if (leltarTabla == null || szamlaloTabla == null)
            {
                FelhasznaloiUzenetMegjelenitese("A termék nem menthető, mert hiányzik a leltár- vagy az ID-számláló tábla.", "Új termék", MessageBoxImage.Error);
                return null;
            }

            int azonosito;
            try
            {
                UjTermekAdatok adatok = ablak.TermekAdatok;
                // This is overwritten on every path, so with no kezdetiAdatok the supplier article
                // id becomes null whatever the dialog filled in.
                adatok.CikkszamBeszallitoId = kezdetiAdatok?.CikkszamBeszallitoId;

                // Any exception from recording or from the atomic save delegate lands in the catch
                // below, so the caller gets null instead of an id.
                azonosito = TorzsRogzitesKezelo.RogzitUjTermeket(this._adatbazis, adatok,
                    () => SqliteAdatbazisService.MentUjTermeketAtomikusan(this._adatbazis), null);
            }
            catch (System.Exception hiba)
            {
                FelhasznaloiUzenetMegjelenitese("A termék mentése nem sikerült:\r\n\r\n" + hiba.Message,
                    "Új termék", MessageBoxImage.Error);
                return null;
            }

            // When adatbazisNezetFrissitese is false, views, category filter and selection are
            // left as they were.
            if (adatbazisNezetFrissitese)
                using (FejlesztoiIdomeres.Mer("UI: új termék utáni nézetfrissítés"))
                {
                    FrissitFuggoNezetekTorzsValtozasUtan();
                    // The category filter is rebuilt only while the right-hand table shows leltar,
                    // so a newly added category appears there.
                    if (_jobbTablaNev == "leltar")
                        FeltoltTermekKategoriaSzurot(leltarTabla);
                    KijelolMasoltTermeket(leltarTabla.Rows.Find(azonosito));
                }
            if (sikerUzenetMegjelenitese)
                FelhasznaloiUzenetMegjelenitese("A termék létrejött. Azonosító: " + azonosito, "Új termék", MessageBoxImage.Information);
            return azonosito;
        }

        private void VisszavaltasMenu_Click(object sender, RoutedEventArgs e)
        {
            // Stops when the open workspaces cannot be closed for a database switch.
            if (!AdatbazisCserehezMunkafeluletekLezarva("Visszaváltás nem indítható"))
                return;
            this.MegnyitVisszavaltast();
        }

        private void MegnyitVisszavaltast()
        {
            VisszavaltasiPontTarolo store = VisszavaltasiPontTarolo.Aktualis();
            var ablak = new VisszavaltasWindow(store);
            // A hidden main window is not used as owner; the dialog is centered on screen instead.
            if (this.IsVisible)
                ablak.Owner = this;
            else ablak.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            if (!ablak.ShowDialog().GetValueOrDefault() || ablak.KivalasztottPont == null)
                return;

            // Both handlers are declared before being assigned so each lambda can detach itself
            // and the other one.
            EventHandler closed = null;
            CancelEventHandler closing = null;
            // Runs only after the close really happened. It then points the next start at the
            // edited database in the chosen point's package folder and flags the replacement.
            closed = (sender, args) =>
            {
                this.Closed -= closed;
                this.Closing -= closing;
                App.IndulasiAdatbazisCelutvonalPeldanya = new VisszavaltasiIndulasBelso(ablak.KivalasztottPont.CsomagMappa).SzerkesztettAdatbazisUt;
                App.VisszavaltasiAdatbazisCseret = true;
            };
            // If the current program cannot be preserved, the close is cancelled and the flag
            // cleared. Both handlers are detached so a later ordinary close is unaffected.
            closing = (sender, args) =>
            {
                if (!MegorizAktualisProgramotVisszavaltashoz())
                {
                    args.Cancel = true;
                    App.VisszavaltasiAdatbazisCseret = false;
                    this.Closed -= closed;
                    this.Closing -= closing;
                }
            };
            this.Closed += closed;
            this.Closing += closing;
            // For a hidden window the close animation is marked as already played before Close is
            // called.
            if (!this.IsVisible)
                this.closeAnimationPlayed = true;
            this.Close();
            // Background priority lets this run after Close and its handlers have returned. The
            // restart is inline while App's MainWindow is still a MainWindow, otherwise a full
            // restart.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                if (App.Current.MainWindow is MainWindow)
                    App.RestartApplicationInline();
                else App.RestartApplication();
            }));
        }

        private bool MegorizAktualisProgramotVisszavaltashoz()
        {
            // Outside an App instance there is nothing to register, so preservation counts as
            // successful.
            if (!(System.Windows.Application.Current is App))
                return true;
            try
            {
                VisszavaltasiInditasKezelo.RegisztralAktualisProgramot();
                return true;
            }
            catch (System.Exception hiba)
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A program–adatbázis pár megőrzése vagy frissítésének lezárása nem sikerült. A program biztonsági okból nem folytatható.\r\n\r\n"
                    + hiba.Message, "Visszaváltási programcsomag", MessageBoxImage.Error);
                // False makes the Closing handler cancel the switch.
                return false;
            }
        }

        /// <summary>
        /// Scans are routed to VonalkodBeolvasva and accepted only while this window is active and
        /// enabled.
        /// </summary>
        void FeliratkozikVonalkodBevitelre() => new VonalkodBevitelKezelo(this,
            this.VonalkodBeolvasva,
            () => this.IsActive && this.IsEnabled);

        private void VonalkodBeolvasva(string beolvasottVonalkod)
        {
            // While any of the three stock-value windows is active, scans are ignored here.
            if ((keszletErtekAblak?.IsActive ?? false) || (arvisszakeresesesKeszletErtekAblak?.IsActive ?? false) || (napiKeszletertekGrafikonAblak?.IsActive ?? false))
                return;

            // With the table panel hidden, a focused product editor takes the code as typed input
            // and nothing else happens.
            if (this.tablaMegjelenitoPanel.Visibility != Visibility.Visible)
            {
                TermekAdatSzerkeszto szerkeszto = this.termekTablaSorSzerkeszto?.Szerkeszto;
                if (szerkeszto != null && szerkeszto.IsKeyboardFocusWithin)
                {
                    szerkeszto.BeirBeolvasottVonalkodot(beolvasottVonalkod);
                    return;
                }
            }

            // An active NAV intake schedules the code, and the NAV incoming-invoices view selects
            // the matching line; either one consumes the scan.
            if (this.munkalapKezelo.AktivNavBevetelezesLatszik)
            {
                this.navBejovoSzamlakNezet?.UtemezBeolvasottVonalkodot(beolvasottVonalkod);
                return;
            }

            if (this.navBejovoSzamlakHost.Visibility == Visibility.Visible)
            {
                this.navBejovoSzamlakNezet?.KijelolBeolvasottTetelt(beolvasottVonalkod);
                return;
            }

            // Document, comparison and delivery-note previews swallow scans.
            if (this.bizonylatMegjelenito.Visibility == Visibility.Visible
                || this.navSzamlaOsszehasonlito.Visibility == Visibility.Visible
                || this.szallitolevelEloNezet.Visibility == Visibility.Visible)
                return;

            // Excel intake handles the scan itself, deferred through the dispatcher.
            if (this.munkalapKezelo.AktivExcelBevetelezesLatszik)
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                    this.munkalapKezelo.KezelAktivExcelVonalkodBeolvasast(this._adatbazis, beolvasottVonalkod));
                return;
            }

            // Outside the table panel, lookup continues only if the intake row could be collapsed
            // for the barcode.
            if (this.tablaMegjelenitoPanel.Visibility != Visibility.Visible && !this.munkalapKezelo.OsszecsukBevetelezesiSortVonalkodhoz())
                return;

            // Distinct removes repeated rows, so the count reflects distinct products.
            List<DataRow> talalatok = MunkalapUzletiLogika.KeresTermekeketVonalkodAlapjan(this._adatbazis, beolvasottVonalkod).Distinct().ToList();

            // In the table panel the first hit is used even when several products match.
            if (this.tablaMegjelenitoPanel.Visibility == Visibility.Visible)
            {
                if (talalatok.Count > 0)
                {
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        this.termekTablaSorSzerkeszto?.Szerkeszto?.MutatTablaResztBeolvasottVonalkoddal();
                        this.termekTablaSorSzerkeszto?.Szerkeszto?.TalaloVonalkodBeirasaUtemezve(talalatok[0], beolvasottVonalkod);
                    });
                }
            }
            else if (talalatok.Count > 1)
                Application.Current.Dispatcher.InvokeAsync(() =>
                    FelhasznaloiUzenetMegjelenitese(
                        "A beolvasott vonalkód több termékhez tartozik. Válaszd ki a terméket kézzel.",
                        "Vonalkód",
                        MessageBoxImage.Warning));
            else if (talalatok.Count == 1)
            {
                // A single hit opens item entry in an open intake. Otherwise the product is
                // offered for sale, and if it cannot be selected its modification card opens.
                if (this.munkalapKezelo.AktivNyitottBevetelezesLatszik)
                    this.munkalapKezelo.MutatBeolvasottTermekTetelAdatbevitelt(talalatok[0]);
                else Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (!this.munkalapKezelo.KivalasztEladasiTermeket(talalatok[0]))
                        MegnyitTermekModositoKartyat(talalatok[0]);
                });
            }
        }
        private void VonalkodDiagnosztikaMenu_Click(object sender, RoutedEventArgs e)
        {
            VonalkodDiagnosztikaWindow ablak = new VonalkodDiagnosztikaWindow() { Owner = this };
            TulajdonosonBeluliAblakKezelo.Beallit(ablak, false);
            ablak.ShowDialog();
        }

        /// <summary>
        /// Returns an empty result (no chosen id) when nothing conflicts or a stored plan still
        /// verifies, null when the user cancels, else the product picked in the dialog.
        /// </summary>
        private LELTAR_WPF.VonalkodUtkozesEredmeny FeloldVonalkodUtkozest(
            UjTermekAdatok adatok, int? termekId, bool kotesEngedelyezett, Window tulajdonos = null)
        {
            // A stored plan is copied and rebound to the current data; otherwise a fresh plan is
            // built from the database for termekId.
            VonalkodUtkozesTerv terv = adatok.VonalkodUtkozes?.Masolat(adatok)
                ?? new VonalkodUtkozesTerv(this._adatbazis, adatok, termekId);
            terv.Adatok = adatok;
            terv.VonalkodokSzoveg = string.Join("; ", VonalkodUtkozesTerv.Kodok(adatok));
            if (adatok.VonalkodUtkozes != null)
            {
                // An InvalidOperationException from Ellenoriz means the stored plan no longer
                // holds, so control falls through to the conflict list and dialog.
                try
                {
                    terv.Ellenoriz();
                    adatok.VonalkodUtkozes = terv;
                    return new VonalkodUtkozesEredmeny();
                }
                catch (InvalidOperationException)
                {
                }
            }

            // No conflicting products means nothing to resolve.
            if (terv.Termekek.Count == 0)
                return new VonalkodUtkozesEredmeny();
            // The accept callback stores the plan on adatok, so a later check can reuse it through
            // the Ellenoriz path.
            VonalkodUtkozesWindow ablak = new VonalkodUtkozesWindow(terv,
                () => adatok.VonalkodUtkozes = terv,
                kotesEngedelyezett) { Owner = tulajdonos ?? this };
            if (!ablak.ShowDialog().GetValueOrDefault())
                return null;
            return new VonalkodUtkozesEredmeny { KivalasztottTermekId = ablak.KivalasztottTermekId };
        }
    }
}
