/*
 * Handles main-window menu and header commands: switching the main views, opening the comparison,
 * FIFO stock value, stock history and reorder-list windows, bulk changes to product flags, saving
 * stock corrections, and the background-position and contrast settings. The message-box helpers
 * here route their prompts through WpfFelhasznaloiUzenetMegjelenito, so the icon and default
 * button are set in one place. The stock-value windows share one watched DataSet:
 * FrissitKeszletErtekFigyeltAdatbazist subscribes to the tables listed in
 * KeszletErtekForrasOszlopok, and every change handler ends in JelezKeszletErtekForrasValtozast.
 * Those subscriptions are dropped only once all windows that use them are closed. Most tool
 * windows are kept in a field that their Closed handler clears, so a second menu click activates
 * the open window instead of creating another.
 */
using LELTAR.Shared;
using LELTAR.Szamlazas;
using LELTAR_WPF;
using LELTAR_WPF.Lorritra;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;
using Path = System.IO.Path;

namespace LELTAR_WPF
{
    public partial class MainWindow : Window
    {
        private void FejlecNavKiolvasas_Click(object sender, RoutedEventArgs e)
        {
            // In the Felhasznaloi variant this button never opens the comparer; it only brings the
            // header highlight back in line with the view that is already active.
            if (LeltarProgramValtozatKezelo.Felhasznaloi)
            {
                FrissitFejlecKijelolestAktivNezetAlapjan();
                return;
            }

            // FonezetValtasIndithato can refuse the switch; when it returns false the current view
            // and header stay untouched.
            if (!FonezetValtasIndithato())
            {
                return;
            }

            MegnyitNavSzamlaOsszehasonlitot();
        }

        private void FejlecTablak_Click(object sender, RoutedEventArgs e)
        {
            if (!FonezetValtasIndithato())
            {
                return;
            }

            // The comparer is closed before the table viewer opens, and the header highlight is
            // refreshed last so it matches the view that actually ended up visible.
            BezarNavSzamlaOsszehasonlitot();
            MegnyitTablaMegjelenitot();
            FrissitFejlecKijelolestAktivNezetAlapjan();
        }

        internal static void FelhasznaloiUzenetMegjelenitese(string uzenet)
        {
            WpfFelhasznaloiUzenetMegjelenito.Megjelenit(uzenet);
        }

        internal static void FelhasznaloiUzenetMegjelenitese(
            string uzenet,
            string cim,
            MessageBoxImage kep)
        {
            WpfFelhasznaloiUzenetMegjelenito.Megjelenit(uzenet, cim, kep);
        }

        /// <summary>
        /// Warning icon with Yes preselected; returns true only for a Yes answer.
        /// </summary>
        private bool FelhasznaloiIgenNemKerdesFigyelmeztetes(
            string uzenet,
            string cim)
        {
            return FelhasznaloiIgenNemKerdesFigyelmeztetes(
                uzenet,
                cim,
                MessageBoxResult.Yes);
        }

        private bool FelhasznaloiIgenNemKerdesFigyelmeztetes(
            string uzenet,
            string cim,
            MessageBoxResult alapertelmezettValasz)
        {
            return WpfFelhasznaloiUzenetMegjelenito.IgenNemKerdes(
                uzenet,
                cim,
                MessageBoxImage.Warning,
                alapertelmezettValasz);
        }

        private bool FelhasznaloiIgenNemKerdes(
            string uzenet,
            string cim,
            MessageBoxImage kep,
            MessageBoxResult alapertelmezettValasz)
        {
            return WpfFelhasznaloiUzenetMegjelenito.IgenNemKerdes(uzenet, cim, kep, alapertelmezettValasz);
        }

        private bool FelhasznaloiOkMegseKerdesFigyelmeztetes(
            string uzenet,
            string cim)
        {
            return WpfFelhasznaloiUzenetMegjelenito.OkMegseKerdes(
                uzenet,
                cim,
                MessageBoxImage.Warning);
        }

        private MessageBoxResult FelhasznaloiIgenNemMegseKerdesFigyelmeztetes(
            string uzenet,
            string cim,
            MessageBoxResult alapertelmezettValasz)
        {
            return WpfFelhasznaloiUzenetMegjelenito.IgenNemMegseKerdes(
                uzenet,
                cim,
                MessageBoxImage.Warning,
                alapertelmezettValasz);
        }

        /// <summary>
        /// No is preselected, so pressing Enter declines; this overload is handed to the
        /// stock-correction code as its confirmation callback.
        /// </summary>
        private bool FelhasznaloiIgenNemKerdesFigyelmeztetesAlapertelmezettNem(
            string uzenet,
            string cim)
        {
            return FelhasznaloiIgenNemKerdesFigyelmeztetes(
                uzenet,
                cim,
                MessageBoxResult.No);
        }

        private void LorritraOsszehasonlitasMenu_Click(object sender, RoutedEventArgs e)
        {
            // Only one comparison window exists at a time; a repeated click brings the open one to
            // the front.
            if (lorritraOsszehasonlitoAblak != null)
            {
                lorritraOsszehasonlitoAblak.Activate();
                return;
            }

            // The database is passed as a getter, so the window reads whichever DataSet is loaded
            // when it asks. The pairing store path is built from a key derived from the active
            // database file, so each database file gets its own JSON file under the Katalogusok
            // folder.
            var ablak = new LorritraOsszehasonlitoWindow(
                () => _adatbazis,
                _ => { },
                true,
                null,
                db => SqliteAdatbazisService.MentCsoportosTermekAdatmodositastAtomikusan(db, null),
                (Application.Current as App)?.LorritraKatalogus,
                null,
                () => new LorritraParositasTarolo(Path.Combine(
                    LeltarKozosUtvonalak.GyokerKonyvtarUt,
                    "Katalogusok",
                    "LORRITRA-parositasok-" + LorritraParositasAdatbazisKulcs.FajlKulcs(
                        AktivAdatbazisFajlKezelo.AktivAdatbazisUt()) + ".json")))
            {
                Owner = this
            };
            lorritraOsszehasonlitoAblak = ablak;
            // Clearing the field on close lets the next click build a fresh window.
            ablak.Closed += (_, _) => lorritraOsszehasonlitoAblak = null;
            ablak.Show();
        }

        /// <summary>
        /// Builds a case-insensitive column-name set, so a lookup for "Netto" also matches "netto".
        /// </summary>
        private static HashSet<string> Oszlopok(params string[] nevek)
        {
            return new HashSet<string>(nevek, StringComparer.OrdinalIgnoreCase);
        }

        private void KeszletErtekMenu_Click(object sender, RoutedEventArgs e)
        {
            MegnyitKeszletErteket(false);
        }

        private void ArvisszakeresesesKeszletErtekMenu_Click(object sender, RoutedEventArgs e)
        {
            MegnyitKeszletErteket(true);
        }

        private void MegnyitKeszletErteket(bool arvisszakereseses)
        {
            // The plain and the price-lookup variants are two separate single-instance windows,
            // each held in its own field.
            FifoKeszletErtekWindow ablak = arvisszakereseses ? arvisszakeresesesKeszletErtekAblak : keszletErtekAblak;
            if (ablak != null)
            {
                // A minimized window is restored first, because Activate alone would leave it
                // minimized.
                if (ablak.WindowState == WindowState.Minimized)
                {
                    ablak.WindowState = WindowState.Normal;
                }
                ablak.Activate();
                return;
            }

            ablak = new FifoKeszletErtekWindow(
                () =>
                {
                    // The data builder runs only when the window asks for data. With no database
                    // loaded it throws InvalidOperationException instead of handing null to the
                    // builders.
                    DataSet adatbazis = _adatbazis ?? throw new InvalidOperationException("Nincs betöltött adatbázis.");
                    return arvisszakereseses
                        ? FifoKeszletAdatKeszito.KeszitArvisszakereseshez(adatbazis)
                        : FifoKeszletAdatKeszito.Keszit(adatbazis);
                },
                () => _adatbazis,
                arvisszakereseses)
            {
                Owner = this,
                ShowInTaskbar = false
            };
            if (arvisszakereseses)
            {
                arvisszakeresesesKeszletErtekAblak = ablak;
            }
            else
            {
                keszletErtekAblak = ablak;
            }
            // Subscribes to the source tables without forcing a rebind; if the same DataSet is
            // already being watched for another window, nothing changes.
            FrissitKeszletErtekFigyeltAdatbazist(false);
            // The field is cleared only when it still points at this window, so closing an older
            // instance cannot drop a newer one. The change subscriptions are released only when
            // all four windows that depend on them (both value windows, the daily chart and the
            // history window) are closed.
            ablak.Closed += (_, _) =>
            {
                if (keszletErtekAblak == ablak)
                {
                    keszletErtekAblak = null;
                }

                if (arvisszakeresesesKeszletErtekAblak == ablak)
                {
                    arvisszakeresesesKeszletErtekAblak = null;
                }

                if (keszletErtekAblak == null && arvisszakeresesesKeszletErtekAblak == null
                    && napiKeszletertekGrafikonAblak == null
                    && keszlettortenetAblak == null)
                {
                    LeiratkozikKeszletErtekForrasokrol();
                }
            };

            TulajdonosonBeluliAblakKezelo.Beallit(ablak, false);
            TulajdonosonBeluliAblakKezelo.VisszaadFokusztBezaraskor(ablak);
            ablak.Show();
        }

        private void FrissitKeszletErtekFigyeltAdatbazist(bool ujraKot = false)
        {
            // && binds tighter than ||, so the method returns early when no dependent window is
            // open, or when no rebind is forced and the watched DataSet is already the loaded one.
            // Example: value window open, ujraKot false, _adatbazis unchanged → return; after a
            // database swap the references differ and it rebinds.
            if (keszletErtekAblak == null && arvisszakeresesesKeszletErtekAblak == null
                && napiKeszletertekGrafikonAblak == null && keszlettortenetAblak == null
                || !ujraKot && ReferenceEquals(keszletErtekFigyeltAdatbazis, _adatbazis))
            {
                return;
            }

            // Unsubscribing first keeps each handler attached at most once per table, even on a
            // forced rebind of the same DataSet.
            LeiratkozikKeszletErtekForrasokrol();
            keszletErtekFigyeltAdatbazis = _adatbazis;
            // With no database loaded, the window stays unsubscribed until a later call binds one.
            if (keszletErtekFigyeltAdatbazis == null)
            {
                return;
            }

            // Adding or removing a table triggers a forced rebind, so new source tables start
            // being watched as well.
            keszletErtekFigyeltAdatbazis.Tables.CollectionChanged += KeszletErtekTablaKollekcio_Valtozott;
            foreach (DataTable tabla in keszletErtekFigyeltAdatbazis.Tables)
            {
                // Only tables that have an entry in KeszletErtekForrasOszlopok feed the stock
                // value; the rest are not watched.
                if (!KeszletErtekForrasOszlopok.ContainsKey(tabla.TableName))
                {
                    continue;
                }

                // The table is recorded in a list because it may later leave the DataSet; the list
                // still lets the unsubscribe step reach it.
                keszletErtekFigyeltTablak.Add(tabla);
                tabla.ColumnChanged += KeszletErtekForrasOszlop_Valtozott;
                tabla.RowChanged += KeszletErtekForrasSor_Valtozott;
                tabla.RowDeleted += KeszletErtekForrasSor_Torolve;
                tabla.TableCleared += KeszletErtekForrasTabla_Uritve;
            }
        }

        private void LeiratkozikKeszletErtekForrasokrol()
        {
            // Detaches everything recorded by the last bind. A repeated call finds a null field
            // and an empty list, so it does nothing.
            if (keszletErtekFigyeltAdatbazis != null)
            {
                keszletErtekFigyeltAdatbazis.Tables.CollectionChanged -= KeszletErtekTablaKollekcio_Valtozott;
            }

            foreach (DataTable tabla in keszletErtekFigyeltTablak)
            {
                tabla.ColumnChanged -= KeszletErtekForrasOszlop_Valtozott;
                tabla.RowChanged -= KeszletErtekForrasSor_Valtozott;
                tabla.RowDeleted -= KeszletErtekForrasSor_Torolve;
                tabla.TableCleared -= KeszletErtekForrasTabla_Uritve;
            }
            keszletErtekFigyeltTablak.Clear();
            keszletErtekFigyeltAdatbazis = null;
        }

        private void KeszletErtekForrasOszlop_Valtozott(object sender, DataColumnChangeEventArgs e)
        {
            // Detached rows are not yet part of the table; they are reported later through
            // RowChanged with Add.
            if (e.Row.RowState == DataRowState.Detached || e.Column == null)
            {
                return;
            }

            // The table name is needed for the lookup below, so events from any sender other than
            // a DataTable are ignored.
            if (!(sender is DataTable tabla))
            {
                return;
            }

            // A null column set in the map means every column of that table counts; otherwise only
            // the listed columns do.
            bool mennyisegValtozott = KeszletErtekForrasOszlopok.TryGetValue(tabla.TableName, out HashSet<string> oszlopok)
                && (oszlopok == null || oszlopok.Contains(e.Column.ColumnName));
            // These two columns are reported even when they are not in the map: the bevetelezesek
            // invalidation time and the leltar net value.
            bool torteneliHatasuAzAtmeneti = ((tabla.TableName == "bevetelezesek"
                && e.Column.ColumnName == "ervenytelenitve_ideje")
                || (tabla.TableName == "leltar" && e.Column.ColumnName == "netto"));
            bool torteneliValtozott = mennyisegValtozott || torteneliHatasuAzAtmeneti;
            // Price-only columns do not affect quantities. Example: netto_beszerzesi_egysegar in a
            // watched set gives fifo=true, torteneti=true, mennyisegi=false. leltar.netto outside
            // the set gives fifo=false, torteneti=true, mennyisegi=false.
            bool mennyisegiValtozott = torteneliValtozott
                && e.Column.ColumnName != "netto_beszerzesi_egysegar"
                && e.Column.ColumnName != "netto";
            if (torteneliValtozott)
            {
                JelezKeszletErtekForrasValtozast(
                    mennyisegValtozott,
                    torteneliValtozott,
                    mennyisegiValtozott);
            }
        }

        private void KeszletErtekForrasSor_Valtozott(object sender, DataRowChangeEventArgs e)
        {
            // Only added or rolled-back rows are reported here. Value edits are already reported
            // column by column through ColumnChanged, and other actions are ignored.
            if (e.Action == DataRowAction.Add || e.Action == DataRowAction.Rollback)
            {
                JelezKeszletErtekForrasValtozast();
            }
        }

        private void KeszletErtekForrasSor_Torolve(object sender, DataRowChangeEventArgs e)
        {
            // A deleted row can change any of the three views, so all flags keep their default of
            // true.
            JelezKeszletErtekForrasValtozast();
        }

        private void KeszletErtekForrasTabla_Uritve(object sender, DataTableClearEventArgs e)
        {
            JelezKeszletErtekForrasValtozast();
        }

        private void KeszletErtekTablaKollekcio_Valtozott(object sender, CollectionChangeEventArgs e)
        {
            // The table set changed, so the subscriptions are rebuilt before every view is told to
            // refresh.
            FrissitKeszletErtekFigyeltAdatbazist(ujraKot: true);
            JelezKeszletErtekForrasValtozast();
        }

        private void JelezKeszletErtekForrasValtozast(
            bool fifo = true,
            bool torteneti = true,
            bool mennyisegi = true)
        {
            // Window fields and the DataSet are copied into locals, so a deferred run uses the
            // targets that existed when the change happened, even if a field is cleared in the
            // meantime.
            FifoKeszletErtekWindow[] ablakok = { keszletErtekAblak, arvisszakeresesesKeszletErtekAblak };
            DataSet adatbazis = keszletErtekFigyeltAdatbazis;
            NapiKeszletertekGrafikonWindow tortenetiAblak = napiKeszletertekGrafikonAblak;
            KeszlettortenetWindow mennyisegiAblak = keszlettortenetAblak;
            Action frissites = () => KeszletertekAblakokErtesitese(
                adatbazis, torteneti, tortenetiAblak, mennyisegi, mennyisegiAblak, fifo, ablakok);

            // On the UI thread the windows update at once. Changes raised on another thread are
            // sent to the dispatcher at Send priority, the highest queue priority.
            if (Dispatcher.CheckAccess())
            {
                frissites();
                return;
            }

            Dispatcher.BeginInvoke(frissites, DispatcherPriority.Send);
        }

        private void TermekMinimumKeszlet_Click(object sender, RoutedEventArgs e)
        {
            if (!ProbalKijeloltTermekAzonositokatKerni(
                "módosítandó",
                "Minimumkészlet megadása",
                out List<int> termekAzonositok))
            {
                return;
            }

            // Rows are found by primary key, and the distinct current minimums are collected.
            // Example: minimums 5, 5 and empty give {5, null}, two values, so the dialog opens
            // with no preset; three products all at 5 open with 5 filled in.
            decimal?[] jelenlegiMinimumok = termekAzonositok
                .Select(id => _adatbazis.Tables["leltar"].Rows.Find(id))
                .Select(sor => sor.IsNull("minimum_keszlet")
                    ? (decimal?)null
                    : Convert.ToDecimal(sor["minimum_keszlet"]))
                .Distinct()
                .ToArray();
            KeszletFigyelesBeallitasWindow ablak = new KeszletFigyelesBeallitasWindow(
                termekAzonositok.Count,
                jelenlegiMinimumok.Length == 1 ? jelenlegiMinimumok[0] : null)
            {
                Owner = this
            };
            // Closing or cancelling the dialog leaves every product unchanged.
            if (ablak.ShowDialog() != true)
            {
                return;
            }

            // KeszletFigyelesKezelo receives MentCsoportosTermekAdatmodositast as its save step,
            // and FuttatCsoportosTermekMuveletet runs the whole change under the given title and
            // success message.
            FuttatCsoportosTermekMuveletet(
                "Minimumkészlet megadása",
                () => KeszletFigyelesKezelo.BeallitMinimum(
                    _adatbazis,
                    termekAzonositok,
                    ablak.Minimum,
                    MentCsoportosTermekAdatmodositast),
                "A minimumkészlet beállítása megtörtént.");
        }

        private void TermekNemKivanatos_Click(object sender, RoutedEventArgs e)
        {
            FuttatNemKivanatosBeallitast(true);
        }

        private void TermekNemKivanatosTorles_Click(object sender, RoutedEventArgs e)
        {
            FuttatNemKivanatosBeallitast(false);
        }

        private void FuttatNemKivanatosBeallitast(bool nemKivanatos)
        {
            // Setting and clearing share one path; only the title and the confirmation text
            // differ.
            string muveletCime = nemKivanatos
                ? "Nem kívánatosnak jelölés"
                : "Nem kívánatos jelölés törlése";
            // The flow stops if no product is selected or the user does not confirm the bulk
            // change.
            if (!ProbalKijeloltTermekAzonositokatKerni("módosítandó", muveletCime, out List<int> termekAzonositok)
                || !MegerositCsoportosMuveletet(
                    termekAzonositok.Count,
                    nemKivanatos
                        ? "A termékek kimaradnak a rendelendő listából. A minimumuk megmarad."
                        : "A termékek a megőrzött minimum alapján ismét szerepelhetnek a rendelendő listán.",
                    muveletCime))
            {
                return;
            }

            FuttatCsoportosTermekMuveletet(
                muveletCime,
                () => KeszletFigyelesKezelo.BeallitNemKivanatos(
                    _adatbazis,
                    termekAzonositok,
                    nemKivanatos,
                    MentCsoportosTermekAdatmodositast),
                "A készletfigyelési jelölés módosítása megtörtént.");
        }

        private void RendelesiJavaslat_Click(object sender, RoutedEventArgs e)
        {
            // An exception from building or showing the window is reported in an error box instead
            // of propagating out of the click handler.
            try
            {
                new RendelesiJavaslatWindow(_adatbazis) { Owner = this }.Show();
            }
            catch (Exception ex)
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A rendelendő lista nem nyitható meg:\r\n\r\n" + ex.Message,
                    "Rendelendő lista",
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the active worksheet's draft key, so a successful save also closes that draft.
        /// MentiKeszletkorrekciot below passes no key.
        /// </summary>
        private bool KeszletkorrekcioRogzitese(DataTable tetelTabla, string megjegyzes)
        {
            return _keszletKorrekcioKezelo.RogzitKeszletkorrekciot(
                _adatbazis,
                tetelTabla,
                megjegyzes,
                LetrehozKeszletkorrekcioMentesCallbackokat(munkalapKezelo.AktivKeszletkorrekcioPiszkozatKulcs));
        }

        private bool MentiKeszletkorrekciot(
            IEnumerable<KeszletKorrekcioMentendoTetel> mentendoTetelek,
            string megjegyzes,
            bool automatikusNullazas = false)
        {
            return _keszletKorrekcioKezelo.MentiKeszletkorrekciot(
                _adatbazis,
                mentendoTetelek,
                megjegyzes,
                LetrehozKeszletkorrekcioMentesCallbackokat(),
                automatikusNullazas);
        }

        /// <summary>
        /// Both rollback callbacks share one refresh, and so do both success callbacks.
        /// AdatbazisMentese wraps the atomic SQLite save in MentPiszkozatLezarassal with the given
        /// draft key, which is null when the caller passes none.
        /// </summary>
        private KeszletkorrekcioMentesCallbackok LetrehozKeszletkorrekcioMentesCallbackokat(
            string piszkozatKulcs = null)
        {
            return new KeszletkorrekcioMentesCallbackok
            {
                UzenetMegjelenitese = MegjelenitKeszletkorrekcioMentesUzenetet,
                RollbackUtanFrissites = FrissitKeszletkorrekcioRollbackUtan,
                SikeresMentesUtanFrissites = FrissitKeszletkorrekcioSikeresMentesUtan,
                IgenNemFigyelmeztetesAlapertelmezettNem =
                    FelhasznaloiIgenNemKerdesFigyelmeztetesAlapertelmezettNem,
                AutomatikusNullazasVisszavonasRollbackUtanFrissites = FrissitKeszletkorrekcioRollbackUtan,
                AutomatikusNullazasVisszavonasSikeresMentesUtanFrissites = FrissitKeszletkorrekcioSikeresMentesUtan,
                AdatbazisMentese = () =>
                {
                    MentPiszkozatLezarassal(
                        piszkozatKulcs,
                        () => SqliteAdatbazisService.MentKeszletkorrekciotAtomikusan(_adatbazis));
                }
            };
        }

        private void MegjelenitKeszletkorrekcioMentesUzenetet(
            string uzenet,
            string cim,
            KeszletkorrekcioMentesUzenetTipus tipus)
        {
            // Any message type other than warning or error is shown with the information icon.
            MessageBoxImage kep = MessageBoxImage.Information;
            if (tipus == KeszletkorrekcioMentesUzenetTipus.Figyelmeztetes)
            {
                kep = MessageBoxImage.Warning;
            }
            else if (tipus == KeszletkorrekcioMentesUzenetTipus.Hiba)
            {
                kep = MessageBoxImage.Error;
            }

            FelhasznaloiUzenetMegjelenitese(uzenet, cim, kep);
        }

        /// <summary>
        /// After a rollback the table view and the correction data are reloaded, so the screen
        /// shows the restored state instead of the discarded edits.
        /// </summary>
        private void FrissitKeszletkorrekcioRollbackUtan()
        {
            FrissitTablaMegjelenito();
            FrissitKeszletkorrekcioAdatokat();
        }

        /// <summary>
        /// After a successful save the worksheet choice lists are rebuilt, so they include the new
        /// correction.
        /// </summary>
        private void FrissitKeszletkorrekcioSikeresMentesUtan()
        {
            FrissitTablaMegjelenito();
            FrissitMunkalapValasztekokat();
        }

        private bool VisszavonAutomatikusNullazast(int eredetiKeszletkorrekcioId)
        {
            return _keszletKorrekcioKezelo.VisszavonAutomatikusNullazast(
                    eredetiKeszletkorrekcioId,
                    _adatbazis,
                    LetrehozKeszletkorrekcioMentesCallbackokat());
        }

        private void FrissitKeszletkorrekcioAdatokat()
        {
            // Nothing to update before the worksheet manager exists.
            if (munkalapKezelo == null)
            {
                return;
            }

            munkalapKezelo.SetLeltarKampanyAllapot(
                _keszletKorrekcioKezelo.KeszitLeltarKampanyAllapot(_adatbazis));
            munkalapKezelo.SetKeszletkorrekciok(_keszletKorrekcioKezelo.KeszitKeszletkorrekcioListat(_adatbazis));
        }

        /// <summary>
        /// Stays null until the stock-history window is opened for the first time.
        /// </summary>
        internal NapiKeszletertekFeldolgozo KeszlettortenetFeldolgozo => keszlettortenetFeldolgozo;

        private void MegnyitKeszlettortenetEllenorzest()
        {
            if (keszlettortenetAblak != null)
            {
                if (keszlettortenetAblak.WindowState == WindowState.Minimized)
                {
                    keszlettortenetAblak.WindowState = WindowState.Normal;
                }
                keszlettortenetAblak.Activate();
                return;
            }

            // The processor is created once and reused on later openings. Its state handler uses
            // ?., so state changes that arrive after the window closes are ignored.
            if (keszlettortenetFeldolgozo == null)
            {
                keszlettortenetFeldolgozo = NapiKeszletertekFeldolgozo.KeszitMennyisegiVizsgalathoz();
                keszlettortenetFeldolgozo.AllapotValtozott += (_, _) =>
                    keszlettortenetAblak?.AlkalmazAllapotot(
                        keszlettortenetFeldolgozo.MennyisegiVizsgalat,
                        keszlettortenetFeldolgozo.Fut,
                        keszlettortenetFeldolgozo.Elavult,
                        keszlettortenetFeldolgozo.Hiba);
            }

            // The processor is bound to the current database before the window exists, so the
            // first refresh at the end runs on the right data.
            keszlettortenetFeldolgozo.AdatbazisValtott(_adatbazis);
            KeszlettortenetWindow ablak = new KeszlettortenetWindow
            {
                Owner = this,
                ShowInTaskbar = false
            };
            keszlettortenetAblak = ablak;

            // A refresh request uses the database loaded at click time, not the one loaded when
            // the window opened.
            ablak.FrissitesKert += (_, _) => keszlettortenetFeldolgozo.FrissitAsync(_adatbazis);
            ablak.MegszakitasKert += (_, _) => keszlettortenetFeldolgozo.Megszakit();
            ablak.Closed += (_, _) =>
            {
                // A newer instance may already hold the field; in that case this close must not
                // unbind anything.
                if (keszlettortenetAblak != ablak)
                {
                    return;
                }

                keszlettortenetAblak = null;
                // Unbinding the database leaves the reused processor with no data until the next
                // opening binds it again.
                keszlettortenetFeldolgozo.AdatbazisValtott(null);
                // The history field is already null here, so only the other three windows are
                // checked before releasing the change subscriptions.
                if (keszletErtekAblak == null && arvisszakeresesesKeszletErtekAblak == null
                    && napiKeszletertekGrafikonAblak == null)
                {
                    LeiratkozikKeszletErtekForrasokrol();
                }
            };

            FrissitKeszletErtekFigyeltAdatbazist();
            TulajdonosonBeluliAblakKezelo.Beallit(ablak, false);
            TulajdonosonBeluliAblakKezelo.VisszaadFokusztBezaraskor(ablak);
            ablak.Show();
            // The first calculation starts after Show, so the window is visible while it runs; the
            // task is not awaited here.
            keszlettortenetFeldolgozo.FrissitAsync(_adatbazis);
        }

        private void FrissitBeallitasokGombLathatosagat()
        {
            if (beallitasokGomb == null)
            {
                return;
            }

            // Once the button exists it is always shown.
            beallitasokGomb.Visibility = Visibility.Visible;
        }

        private void FelsoMenuGomb_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button gomb) || gomb.ContextMenu == null)
            {
                return;
            }

            // Opens the button's own context menu on a normal click, placed directly below the
            // button.
            gomb.ContextMenu.PlacementTarget = gomb;
            gomb.ContextMenu.Placement = PlacementMode.Bottom;
            gomb.ContextMenu.IsOpen = true;
        }

        private void BeallitasokContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu menu)
            {
                BiztositFoAblakAnimacioKapcsolot(menu);
            }

            FrissitHatterFuggolegesHelyMenuFeliratot();
        }

        private void FrissitHatterFuggolegesHelyMenuFeliratot()
        {
            if (hatterFuggolegesHelyMenu == null)
            {
                return;
            }

            // The format "+0;-0;0" always shows a sign on nonzero offsets: 12 → "+12 px", -3 → "-3
            // px", 0 → "0 px".
            hatterFuggolegesHelyMenu.Header =
                $"Háttér függőleges helye: {GetAsztalHatterFuggolegesHelySzazalek()}%, " +
                $"{asztalHatterFuggolegesEltolasPixel:+0;-0;0} px";
        }

        private void HatterFuggolegesHelyValtoztat_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag holds a signed step as an integer; a missing or non-numeric tag
            // is ignored.
            if (!(sender is MenuItem item) || !int.TryParse(item.Tag?.ToString(), out int irany))
            {
                return;
            }

            EltolAsztalHatterFuggolegesen(irany);
            FrissitHatterFuggolegesHelyMenuFeliratot();
        }

        private void HatterFuggolegesHelyMenu_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!hatterFuggolegesHelyMenu.IsSubmenuOpen)
            {
                return;
            }

            // While the submenu is open, Space only switches to the larger step and is marked
            // handled so it goes no further.
            if (e.Key == Key.Space)
            {
                hatterPozicionalasSpaceLenyomva = true;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Space counts as held if its press was seen here or the keyboard reports it down
                // now. Up moves by a negative step: Space with Down gives +5, Up alone gives -1.
                int lepes = hatterPozicionalasSpaceLenyomva
                    || Keyboard.IsKeyDown(Key.Space)
                    ? 5
                    : 1;
                EltolAsztalHatterFuggolegesen(
                    e.Key == Key.Up ? -lepes : lepes);
                FrissitHatterFuggolegesHelyMenuFeliratot();
                e.Handled = true;
            }
        }

        private void HatterFuggolegesHelyMenu_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                hatterPozicionalasSpaceLenyomva = false;
                // The release is swallowed only while the submenu is open, so Space elsewhere
                // behaves as usual.
                e.Handled = hatterFuggolegesHelyMenu.IsSubmenuOpen;
            }
        }

        private void HatterFuggolegesHelyMenu_SubmenuClosed(object sender, RoutedEventArgs e)
        {
            // Closing the submenu, or losing focus below, clears the flag, so a Space release seen
            // elsewhere cannot leave the 5-step mode on.
            hatterPozicionalasSpaceLenyomva = false;
        }

        private void HatterFuggolegesHelyMenu_LostKeyboardFocus(
            object sender,
            KeyboardFocusChangedEventArgs e)
        {
            if (!hatterFuggolegesHelyMenu.IsKeyboardFocusWithin)
            {
                hatterPozicionalasSpaceLenyomva = false;
            }
        }

        private void HatterFuggolegesHelyBeallit_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
            {
                return;
            }

            // The tag must have the form "set:<integer>"; for example "set:50" skips the
            // four-character prefix and sets 50 percent. Anything else is ignored.
            string? ertek = item.Tag?.ToString();
            if (string.IsNullOrWhiteSpace(ertek)
                || !ertek.StartsWith("set:")
                || !int.TryParse(ertek.Substring(4), out int szazalek))
            {
                return;
            }

            AllitAsztalHatterFuggolegesHelySzazalek(szazalek);
            FrissitHatterFuggolegesHelyMenuFeliratot();
        }

        private void MunkalapMegjelenesMenu_Click(object sender, RoutedEventArgs e)
        {
            // The argument is true when any of the five non-worksheet views is visible.
            munkalapKezelo.MutatStilusSzerkesztot(
                tablaMegjelenitoPanel.Visibility == Visibility.Visible
                || bizonylatMegjelenito.Visibility == Visibility.Visible
                || navBejovoSzamlakHost.Visibility == Visibility.Visible
                || navSzamlaOsszehasonlito.Visibility == Visibility.Visible
                || szallitolevelEloNezet.Visibility == Visibility.Visible);
        }

        internal void KilepMunkalapNezetbolNyomtatasElott()
        {
            munkalapKezelo?.KilepMunkalapNezetbolNyomtatasElott();
        }

        /// <summary>
        /// Prefers the window content as the root and falls back to the worksheet manager when the
        /// content is not a UIElement.
        /// </summary>
        internal UIElement LathatoStilusVizsgalatiGyoker =>
            ablakTartalom as UIElement ?? munkalapKezelo;

        // --- Kontrasztos nézet --------------------------------------

        private void InicializalKontrasztosNezetet()
        {
            // The stored setting is applied and the toggle set before the handlers are attached,
            // so setting IsChecked here does not start a save.
            bool kontrasztos =
                ListaNezetBeallitasTarolo.BetoltFajlbol(navNezetBeallitasFajlUt).KontrasztosNezet;
            kontrasztosNezetGomb.IsChecked = kontrasztos;
            if (Application.Current is { } alkalmazas)
            {
                KontrasztosUiEroforrasok.Kapcsol(alkalmazas, kontrasztos);
            }

            kontrasztosNezetGomb.Checked += KontrasztosNezet_Valtozott;
            kontrasztosNezetGomb.Unchecked += KontrasztosNezet_Valtozott;
        }

        private void KontrasztosNezet_Valtozott(object sender, RoutedEventArgs e)
        {
            // Ignores Checked and Unchecked events that another element raised and routed here,
            // and does nothing when no application object exists.
            if (!(sender is ToggleButton gomb)
                || e.Source != gomb
                || !(Application.Current is { } alkalmazas))
            {
                return;
            }

            bool kontrasztos = gomb.IsChecked == true;
            // The look changes first; a failed save below does not undo it.
            KontrasztosUiEroforrasok.Kapcsol(alkalmazas, kontrasztos);
            try
            {
                ListaNezetBeallitasok beallitasok =
                    ListaNezetBeallitasTarolo.BetoltFajlbol(navNezetBeallitasFajlUt);
                // The file is written only when the stored value differs, so a repeated toggle to
                // the same state does not write.
                if (beallitasok.KontrasztosNezet != kontrasztos)
                {
                    beallitasok.KontrasztosNezet = kontrasztos;
                    ListaNezetBeallitasTarolo.MentFajlba(navNezetBeallitasFajlUt, beallitasok);
                }
            }
            catch (Exception mentesHiba) when (
                mentesHiba is IOException || mentesHiba is UnauthorizedAccessException)
            {
                Trace.TraceWarning("A kontrasztos nézet beállítása nem menthető: {0}", mentesHiba.Message);
            }
        }
    }
}
