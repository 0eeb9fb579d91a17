/*
 * Opens the window that shows a saved invoice and records its output state. Megnyit picks the A4
 * or the 80 mm window from the category, builds the display data and shows the window modally. The
 * produced state is saved once when the window is created, and the sent state each time its
 * NyomtatasElkuldve event fires. Every save goes through BeallitKimenetiAllapotot, which changes
 * the row and the list item together, persists both, restores both if persisting fails, and then
 * runs the caller's refresh callback.
 */
using System;
using System.Data;
using System.Windows;

using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Elmentett számlából helyi megjelenítési útvonalat választ.
    /// A nyomtatási állapot nem vált dokumentumállapottá.
    /// </summary>
    internal static class SzamlaMegjelenitesKezelo
    {
        /// <summary>
        /// Returns silently for a null or non-invoice item. Any exception inside the try ends in an
        /// error box and is not propagated. That covers route choice, data building, the
        /// produced-state save and the window itself.
        /// </summary>
        internal static void Megnyit(
            Window tulajdonos,
            DataSet adatbazis,
            BizonylatListaElem fejlec,
            Action sikeresAllapotvaltozas = null)
        {
            if (fejlec == null ||
                !string.Equals(fejlec.TipusKulcs, "szamla", StringComparison.Ordinal))
                return;

            try
            {
                // The route is chosen before the details are built, so an unknown category fails
                // before any data is read.
                SzamlaKimenetiUt kimenetiUt =
                    SzamlaKimenetiUtKezelo.Kivalaszt(fejlec.SzamlaKategoria);

                BizonylatReszletek reszletek =
                    BizonylatMegjelenitoKezelo.KeszitReszleteket(adatbazis, fejlec);

                // Rows.Find requires a primary key on the szamlak table, and the found row selects
                // the issuer settings passed to the builder.
                SzamlaMegjelenitesiAdatok adatok =
                    SzamlaMegjelenitesiAdatKeszito.Keszit(
                        adatbazis,
                        fejlec,
                        reszletek,
                        SzamlakibocsatoBeallitasTarolo.Szamlahoz(
                            adatbazis.Tables["szamlak"].Rows.Find(fejlec.Azonosito)));

                if (kimenetiUt == SzamlaKimenetiUt.Blokk80Mm)
                    MegnyitEgyszerusitettAblakot(tulajdonos, adatbazis, fejlec, adatok, sikeresAllapotvaltozas);
                else
                    MegnyitA4Ablakot(tulajdonos, adatbazis, fejlec, adatok, sikeresAllapotvaltozas);
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(
                    tulajdonos,
                    "A számlakép nem készíthető el:\r\n\r\n" + ex.Message,
                    "Számlakép",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static void MegnyitA4Ablakot(
            Window tulajdonos,
            DataSet adatbazis,
            BizonylatListaElem fejlec,
            SzamlaMegjelenitesiAdatok adatok,
            Action sikeresAllapotvaltozas)
        {
            SzamlaMegjelenitoWindow ablak = new SzamlaMegjelenitoWindow(adatok, adatbazis)
            {
                Owner = tulajdonos
            };
            // Saved before the window is shown, so the produced state is recorded even if the user
            // closes without printing. If this save throws, the catch in Megnyit reports it and
            // the window never opens.
            DokumentumAllapotMentese(ablak, adatbazis, fejlec, sikeresAllapotvaltozas);
            // Each print sent triggers another save, and the handler is never detached here.
            ablak.NyomtatasElkuldve += (kuldo, esemeny) =>
                NyomtatasAllapotMentese(ablak, adatbazis, fejlec, sikeresAllapotvaltozas);
            MutatSzamlakepet(ablak);
        }

        private static void MegnyitEgyszerusitettAblakot(
            Window tulajdonos,
            DataSet adatbazis,
            BizonylatListaElem fejlec,
            SzamlaMegjelenitesiAdatok adatok,
            Action sikeresAllapotvaltozas)
        {
            EgyszerusitettSzamlaMegjelenitoWindow ablak =
                new EgyszerusitettSzamlaMegjelenitoWindow(adatok, adatbazis)
                {
                    Owner = tulajdonos
                };
            DokumentumAllapotMentese(ablak, adatbazis, fejlec, sikeresAllapotvaltozas);
            ablak.NyomtatasElkuldve += (kuldo, esemeny) =>
                NyomtatasAllapotMentese(ablak, adatbazis, fejlec, sikeresAllapotvaltozas);
            MutatSzamlakepet(ablak);
        }

        /// <summary>
        /// If the owner is the main window and its worksheet view is visible and active, that view
        /// is left before the dialog and restored in finally, even if the dialog throws. Otherwise
        /// the dialog is shown directly.
        /// </summary>
        private static void MutatSzamlakepet(Window ablak)
        {
            MunkalapKezelo munkalapKezelo = (ablak.Owner as MainWindow)?.munkalapKezelo;
            if (munkalapKezelo?.IsVisible != true ||
                munkalapKezelo.AktivNezetKulcs != "munkalap")
            {
                ablak.ShowDialog();
                return;
            }

            munkalapKezelo.KilepMunkalapNezetbolNyomtatasElott();
            try
            {
                ablak.ShowDialog();
            }
            finally
            {
                munkalapKezelo.VisszaallitNyomtatasElottiMunkalapot();
            }
        }

        private static void DokumentumAllapotMentese(
            Window tulajdonos,
            DataSet adatbazis,
            BizonylatListaElem fejlec,
            Action sikeresAllapotvaltozas)
        {
            // Only the document state is passed; the null print state leaves the list item's print
            // label untouched.
            BeallitKimenetiAllapotot(
                tulajdonos,
                adatbazis,
                fejlec,
                sor => BizonylatKimenetiAllapotKezelo.BeallitSzamlaDokumentumEloallitva(sor),
                "eloallitva",
                null,
                sikeresAllapotvaltozas);
        }

        private static void NyomtatasAllapotMentese(
            Window tulajdonos,
            DataSet adatbazis,
            BizonylatListaElem fejlec,
            Action sikeresAllapotvaltozas)
        {
            // This runs from a window event, so a failure is shown as a warning instead of being
            // thrown back into the window.
            try
            {
                BeallitKimenetiAllapotot(
                    tulajdonos,
                    adatbazis,
                    fejlec,
                    sor => BizonylatKimenetiAllapotKezelo.BeallitSzamlaNyomtatasiFeladatElkuldve(sor),
                    null,
                    "elkuldve",
                    sikeresAllapotvaltozas);
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(
                    tulajdonos,
                    "A nyomtatási feladatot a program elküldte, de az állapot adatbázisba mentése nem sikerült:\r\n\r\n" +
                    ex.Message,
                    "Nyomtatási állapot",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private static void BeallitKimenetiAllapotot(
            Window tulajdonos,
            DataSet adatbazis,
            BizonylatListaElem fejlec,
            Action<DataRow> allapotBeallitas,
            string dokumentumAllapot,
            string nyomtatasiAllapot,
            Action sikeresAllapotvaltozas)
        {
            DataTable szamlakTabla = adatbazis?.Tables["szamlak"];
            if (szamlakTabla == null)
                throw new InvalidOperationException("A számlák táblája nem érhető el.");

            DataRow sor = szamlakTabla.Rows.Find(fejlec.Azonosito)
                ?? throw new InvalidOperationException("A kiválasztott számla már nem található.");
            // The row state and both list-item labels are captured before any change. If the
            // setter or the atomic save fails, the catch can then undo the in-memory row and the
            // visible labels before rethrowing.
            DataRowAllapotPillanatkep allapot = DataRowAllapotKezelo.Rogzit(sor);
            string megjelenitettDokumentumAllapot = fejlec.DokumentumAllapot;
            string megjelenitettNyomtatasiAllapot = fejlec.NyomtatasiAllapot;

            try
            {
                allapotBeallitas(sor);
                if (dokumentumAllapot != null)
                    fejlec.DokumentumAllapot = dokumentumAllapot;
                if (nyomtatasiAllapot != null)
                    fejlec.NyomtatasiAllapot = nyomtatasiAllapot;

                SqliteAdatbazisService.MentSzamlaKimenetiAllapototAtomikusan(adatbazis);
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(allapot);
                fejlec.DokumentumAllapot = megjelenitettDokumentumAllapot;
                fejlec.NyomtatasiAllapot = megjelenitettNyomtatasiAllapot;
                throw;
            }

            // The refresh callback runs only after a successful save. If it fails, a warning is
            // shown and the saved state is not undone.
            try
            {
                sikeresAllapotvaltozas?.Invoke();
            }
            catch (Exception megjelenitesHiba)
            {
                HangtalanMessageBox.Show(
                    tulajdonos,
                    "Az állapot mentése sikerült, de a kijelzés frissítése nem sikerült:\r\n\r\n" +
                    megjelenitesHiba.Message,
                    "Bizonylati állapot megjelenítése",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
