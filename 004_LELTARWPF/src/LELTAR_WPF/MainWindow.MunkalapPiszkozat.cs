/*
 * Handles saving, restoring and deleting worksheet drafts, and filters what can be typed or pasted
 * into quantity cells in the worksheet grids. Restore is queued at idle priority against the
 * database that was active when it was queued, and is skipped if that database has been replaced
 * since. Deleting a draft decides whether a worksheet may close, and a failed delete keeps it
 * open. A shared error string and last-save time drive one status line. AddSor adds a product to
 * the active sales sheet and puts the new row's quantity cell into edit mode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LELTAR.Shared;
using LELTAR_WPF.Licenc;

namespace LELTAR_WPF
{
    public partial class MainWindow
    {
        private readonly MunkalapAutomatikusMentesKezelo munkalapAutomatikusMentes = new();
        private System.Windows.Threading.DispatcherTimer excelAutomatikusMentesIdozito;
        private readonly ExcelBevetelezesAutomatikusMentesKezelo excelAutomatikusMentes = new();
        /// <summary>
        /// An empty string means no save error; any text is shown in the status tooltip and turns
        /// on the error style.
        /// </summary>
        private string piszkozatMentesHiba = "";
        /// <summary>
        /// Null until a draft save time is recorded, which makes the status line fall back to the
        /// fixed interval text.
        /// </summary>
        private DateTime? utolsoPiszkozatMentes;
        /// <summary>
        /// Set while a queued draft restore is pending or running.
        /// </summary>
        private bool piszkozatHelyreallitasFolyamatban;

        private void FrissitPiszkozatMentesAllapotot(bool lathato)
        {
            // The panel appears only when both the caller asks for it and an error is present; for
            // example, with no error and a last save at 14:05:09 the panel stays collapsed and the
            // text reads that drafts were saved at 14:05:09.
            bool hiba = !string.IsNullOrEmpty(piszkozatMentesHiba);
            munkalapPiszkozatMentesAllapotPanel.Visibility = lathato && hiba ? Visibility.Visible : Visibility.Collapsed;
            munkalapPiszkozatMentesAllapot.Text = hiba
                ? "Automatikus piszkozatmentés: sikertelen – részletek az egérmutató alatt"
                : utolsoPiszkozatMentes.HasValue ? "Piszkozatok mentve: " + utolsoPiszkozatMentes.Value.ToString("HH:mm:ss") : "Automatikus piszkozatmentés: 5 másodpercenként";
            munkalapPiszkozatMentesAllapot.ToolTip = hiba ? piszkozatMentesHiba : null;
            if (hiba)
                munkalapPiszkozatMentesAllapot.SetResourceReference(FrameworkElement.StyleProperty, "UiHibaStilus");
            else
                munkalapPiszkozatMentesAllapot.ClearValue(FrameworkElement.StyleProperty);
        }

        private void UtemezMunkalapPiszkozatFolytatast()
        {
            // The database is captured now so the queued callback can tell whether it has been
            // replaced before it runs.
            DataSet adatbazis = _adatbazis;
            piszkozatHelyreallitasFolyamatban = true;
            utolsoPiszkozatMentes = null;
            piszkozatMentesHiba = "";
            FrissitPiszkozatMentesAllapotot(false);
            // ContextIdle priority runs the restore offer after pending layout and input work on
            // the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ReferenceEquals(_adatbazis, adatbazis))
                {
                    // An exception from the restore becomes a warning message, and the in-progress
                    // flag is cleared whatever the outcome.
                    try { FelajanlMunkalapPiszkozatFolytatast(adatbazis); }
                    catch (Exception ex) { JelziPiszkozatHelyreallitasHibat(ex.Message); }
                    finally { piszkozatHelyreallitasFolyamatban = false; }
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void FelajanlMunkalapPiszkozatFolytatast(DataSet adatbazis)
        {
            DataRow[] piszkozatok = MunkalapPiszkozatSorKezelo.Olvas(adatbazis);
            // The previous-run warning is decided at most once per session, and only when the app
            // reports an explicit false; null does not count. The shown flag is set even when no
            // warning is needed.
            bool figyelmeztes = !elozoFutasJelzeseMegjelent
                && Application.Current is App mainApp
                && mainApp.ElozoFutasSzabalyosanZarult == false;
            elozoFutasJelzeseMegjelent = true;
            string elozoFutasUzenet = figyelmeztes
                ? "Az előző futás szabályos bezárása nem igazolt. A program megszakadhatott, vagy a lezárási jelzés nem mentődött el.\r\n\r\n"
                : "";
            // With no drafts, nothing is restored, and the warning, if any, says that there is
            // nothing to recover.
            if (piszkozatok.Length == 0)
            {
                if (figyelmeztes)
                    FelhasznaloiUzenetMegjelenitese(elozoFutasUzenet.Trim() + "\r\n\r\nNincs visszaállítható munkalap-piszkozat.",
                        "Az előző futás ellenőrzése", MessageBoxImage.Warning);
                return;
            }

            List<string> hibak = new();
            bool navJavitas = false;
            // Restore is bracketed by begin and end calls on the worksheet manager, and the
            // finally block makes sure the end call runs even if the loop throws.
            munkalapKezelo.KezdMunkalapPiszkozatVisszaallitast();
            try
            {
                foreach (DataRow sor in piszkozatok)
                {
                    // NAV receipt correction drafts are not restored here; they are only noted so
                    // the closing message can say where to continue them.
                    if ((string)sor["tipus"] == "NavBevetelezesJavitas")
                    {
                        navJavitas = true;
                        continue;
                    }

                    // Each draft is restored in its own try, so one failure is recorded with its
                    // type prefix and the remaining drafts are still attempted.
                    try
                    {
                        munkalapKezelo.VisszaallitMunkalapPiszkozatot(
                            new MunkalapPiszkozat((string)sor["kulcs"], (string)sor["tipus"], (string)sor["allapot_json"]), adatbazis);
                    }
                    catch (Exception ex)
                    {
                        hibak.Add((string)sor["tipus"] + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                munkalapKezelo.BefejezMunkalapPiszkozatVisszaallitast();
            }

            // Restore errors are reported in one combined warning, and that takes the place of the
            // previous-run warning.
            if (hibak.Count > 0)
                JelziPiszkozatHelyreallitasHibat(string.Join(Environment.NewLine, hibak));
            else if (figyelmeztes)
                FelhasznaloiUzenetMegjelenitese(elozoFutasUzenet.Trim()
                    + (navJavitas ? "\r\n\r\nA NAV-bevételezés a Bejövő számlák nézet megfelelő sorára dupla kattintva folytatható." : "\r\n\r\nA mentett munkalapok automatikusan folytatódnak."),
                    "Az előző futás ellenőrzése", MessageBoxImage.Warning);
        }

        private void JelziPiszkozatHelyreallitasHibat(string hiba)
        {
            FelhasznaloiUzenetMegjelenitese(
                "Nem minden piszkozatművelet sikerült. A sikertelenül kezelt mentett piszkozatok megmaradtak.\r\n\r\n" + hiba,
                "Munkalap-piszkozat", MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns whether the worksheet may close. With a blank key, no database or no stored
        /// draft there is nothing to delete, so the answer is true.
        /// </summary>
        private bool TorolMunkalapPiszkozatot(string kulcs)
        {
            if (string.IsNullOrWhiteSpace(kulcs) || _adatbazis == null)
                return true;

            try
            {
                if (MunkalapPiszkozatSorKezelo.Keres(_adatbazis, kulcs) == null)
                    return true;

                // In read-only licence mode the draft is kept, and the user's yes or no answer
                // decides whether the sheet closes without saving its changes.
                if (BizonylatLicencKapu.Aktiv?.HasznalatiAllapot().Mod == LicencHasznalatiMod.CsakOlvashato)
                    return FelhasznaloiIgenNemKerdesFigyelmeztetes(
                        "A LELTÁR csak olvasható módban fut, ezért a mentett piszkozat megmarad. Bezárod a munkalapot az aktuális változtatások mentése nélkül?",
                        "Munkalap bezárása");

                // The draft row is removed from the DataSet first, then the draft table is saved
                // atomically.
                MunkalapPiszkozatSorKezelo.Torol(_adatbazis, kulcs);
                SqliteAdatbazisService.MentMunkalapPiszkozatokatAtomikusan(_adatbazis);
                return true;
            }
            catch (Exception ex)
            {
                // On failure the error is recorded and the status panel is forced visible, and
                // false keeps the worksheet open so deletion can be retried.
                piszkozatMentesHiba = "A munkalap piszkozatának törlése nem sikerült: " + ex.Message;
                FrissitPiszkozatMentesAllapotot(true);
                FelhasznaloiUzenetMegjelenitese(piszkozatMentesHiba + "\r\nA munkalap nyitva marad; a törlés újrapróbálható.",
                    "Piszkozat törlési hiba", MessageBoxImage.Error);
                return false;
            }
        }

        private void MentPiszkozatLezarassal(string kulcs, Action mentes, string tipus = null, int? forrasId = null)
        {
            // Looks up the draft keys linked to this source by type, id and key. With none, the
            // save runs directly; otherwise the service runs the save and closes those drafts in
            // one atomic step.
            string[] kulcsok = MunkalapPiszkozatKapcsolatKezelo.KulcsokForrashoz(_adatbazis, tipus, forrasId, kulcs);
            if (kulcsok.Length == 0)
                mentes();
            else
                SqliteAdatbazisService.MentPiszkozatokLezarasavalAtomikusan(_adatbazis, kulcsok, mentes);
        }

        private void racs_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (sender is DataGrid aktualis && aktualis.CurrentColumn is DataGridTextColumn aktualisOszlop
                && (aktualisOszlop.Binding as System.Windows.Data.Binding)?.Path?.Path == "mennyiség")
            {
                // The keystroke is judged by the text the quantity cell would contain after it is
                // applied, not by the typed characters alone.
                e.Handled = !MunkalapUzletiLogika.ErvenyesMennyisegBeviteliSzoveg(
                    MunkalapUzletiLogika.LeendoSzoveg(e.OriginalSource as TextBox, e.Text));
            }
        }

        private bool EladasRacsE(DataGrid dataGrid)
        {
            // Identifies the sales grid by reference; a null grid never matches.
            return dataGrid != null && ReferenceEquals(dataGrid, munkalapKezelo.AktivEladasRacs);
        }

        private void racs_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            DataGrid racs = sender as DataGrid;
            // Delete is swallowed on a sales grid row that is already a saved transaction, so that
            // row cannot be removed with the key.
            if (EladasRacsE(racs) && e.Key == Key.Delete
                && racs.SelectedItem is DataRowView kijelolt
                && MunkalapUzletiLogika.MentettTranzakcioSor(kijelolt.Row))
            {
                e.Handled = true;
                return;
            }

            // Space is blocked in quantity cells at key level, in addition to the text-input
            // filter.
            if (racs?.CurrentColumn is DataGridTextColumn aktualisOszlop
                && (aktualisOszlop.Binding as System.Windows.Data.Binding)?.Path?.Path == "mennyiség"
                && e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private void racs_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Column is not DataGridTextColumn oszlop
                || (oszlop.Binding as System.Windows.Data.Binding)?.Path?.Path != "mennyiség")
                return;

            if (e.EditingElement is not TextBox szovegmezo)
                return;

            // On commit the quantity is replaced by its normalized form; invalid input shows the
            // error and resets the cell to 1.
            if (MunkalapUzletiLogika.TryNormalizalMennyisegBevitelt(szovegmezo.Text, out string normalizalt, out string hiba))
            {
                szovegmezo.Text = normalizalt;
            }
            else
            {
                FelhasznaloiUzenetMegjelenitese(hiba);
                szovegmezo.Text = "1";
            }

            // On the sales grid the edited row is marked as a modified saved item whether or not
            // normalization succeeded.
            if (EladasRacsE(sender as DataGrid) && e.Row?.Item is DataRowView sor)
                MunkalapUzletiLogika.JelolMentettTetelModositast(GetAktivEladasiAdatok(), sor.Row);
        }

        private void DataGrid_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Paste into a grid is cancelled unless it carries a string that is a valid quantity
            // text by itself; the existing cell text is not combined with it here.
            if (!e.DataObject.GetDataPresent(typeof(string))
                || !MunkalapUzletiLogika.ErvenyesMennyisegBeviteliSzoveg((string)e.DataObject.GetData(typeof(string))))
                e.CancelCommand();
        }

        private void AddSor(DataRow termek)
        {
            if (termek == null)
                return;

            var adatok = GetAktivEladasiAdatok();
            if (adatok == null)
                return;

            var racs = GetAktivEladasRacs();
            if (racs == null)
                return;

            // Open item editors on the active sales data are accepted first, and a refusal cancels
            // the addition.
            if (!munkalapKezelo.ElfogadAktivEladasTetelSzerkesztoket(adatok))
                return;

            var eredmeny = MunkalapUzletiLogika.HozzaadTermeketMunkalaphoz(adatok, termek);
            if (!eredmeny.Sikeres)
            {
                // A failure without a message is silent; one with a message is shown as a warning.
                if (!string.IsNullOrWhiteSpace(eredmeny.HibaUzenet))
                    FelhasznaloiUzenetMegjelenitese(eredmeny.HibaUzenet, "A termék nem adható hozzá", MessageBoxImage.Warning);
                return;
            }

            munkalapKezelo.FrissitEladasMunkalapot(adatok);
            // The grid is read again after the refresh instead of reusing the reference taken
            // before it.
            racs = GetAktivEladasRacs();
            if (racs == null || racs.Items.Count == 0)
                return;

            // The new row is found by matching the view's underlying DataRow by reference with the
            // row the logic returned.
            var ujSor = racs.Items.OfType<DataRowView>()
                .FirstOrDefault(nezet => ReferenceEquals(nezet.Row, eredmeny.UjSor));
            if (ujSor == null)
                return;

            var mennyisegOszlop = racs.Columns.FirstOrDefault(oszlop =>
                (oszlop as DataGridTextColumn)?.Binding is System.Windows.Data.Binding binding
                && binding.Path.Path == "mennyiség");
            if (mennyisegOszlop == null)
                return;

            // UpdateLayout lets the grid build its rows before selection, scrolling and edit start
            // target the new quantity cell.
            racs.UpdateLayout();
            racs.SelectedItem = ujSor;
            racs.CurrentCell = new DataGridCellInfo(ujSor, mennyisegOszlop);
            racs.ScrollIntoView(ujSor, mennyisegOszlop);
            racs.Focus();
            racs.BeginEdit();
        }

        private EladasiMunkalapAdatok GetAktivEladasiAdatok()
        {
            return munkalapKezelo.AktivEladasiAdatok;
        }

        private DataGrid GetAktivEladasRacs()
        {
            return munkalapKezelo.AktivEladasRacs;
        }
    }
}
