/*
 * Keeps a daily stock-value processor in step with its chart window. BekotNapiKeszleterteket
 * creates the processor and subscribes to its state changes, so it must run before the other
 * methods here, which use the processor without a null check. Each state change refreshes the
 * chart, if one is open, and pushes the status text to it. Opening the chart assigns the active
 * database and starts a recalculation. Closing it detaches the database and unsubscribes from the
 * stock-value sources once no related window remains.
 */
using System.Windows;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class MainWindow
    {
        internal NapiKeszletertekFeldolgozo NapiKeszletertekFeldolgozo => napiKeszletertekFeldolgozo;

        private void BekotNapiKeszleterteket()
        {
            napiKeszletertekFeldolgozo = new NapiKeszletertekFeldolgozo();
            // A state change may arrive while no chart window exists, hence the null-conditional
            // refresh; the status push is null-safe for the same reason.
            napiKeszletertekFeldolgozo.AllapotValtozott += (_, _) =>
            {
                napiKeszletertekGrafikonAblak?.FrissitEredmenyt();
                JelezNapiKeszletertekAllapotot();
            };
        }

        private void NapiKeszletertekGrafikonMenu_Click(object sender, RoutedEventArgs e)
        {
            // A second menu click reuses the open window: it restores it if minimized, brings it
            // forward and asks for a fresh calculation instead of opening another instance.
            if (napiKeszletertekGrafikonAblak != null)
            {
                if (napiKeszletertekGrafikonAblak.WindowState == WindowState.Minimized)
                    napiKeszletertekGrafikonAblak.WindowState = WindowState.Normal;
                napiKeszletertekGrafikonAblak.Activate();
                KerNapiKeszletertekUjraszamitast();
                return;
            }

            NapiKeszletertekFeldolgozo.AdatbazisValtott(_adatbazis);
            NapiKeszletertekGrafikonWindow ablak = new NapiKeszletertekGrafikonWindow(
                () => NapiKeszletertekFeldolgozo.Sorok);
            ablak.Owner = this;
            ablak.ShowInTaskbar = false;
            ablak.FrissitesKert += (_, _) => KerNapiKeszletertekUjraszamitast();
            ablak.KeszlettortenetEllenorzesKert += (_, _) => MegnyitKeszlettortenetEllenorzest();
            napiKeszletertekGrafikonAblak = ablak;
            FrissitKeszletErtekFigyeltAdatbazist(false);
            ablak.Closed += (_, _) =>
            {
                // Only the window that is still registered may clear the shared state, so a window
                // closing after it was replaced cannot detach a newer one.
                if (!ReferenceEquals(napiKeszletertekGrafikonAblak, ablak))
                    return;

                napiKeszletertekGrafikonAblak = null;
                NapiKeszletertekFeldolgozo.AdatbazisValtott(null);
                if (keszletErtekAblak == null
                    && arvisszakeresesesKeszletErtekAblak == null
                    && keszlettortenetAblak == null)
                    LeiratkozikKeszletErtekForrasokrol();
            };
            TulajdonosonBeluliAblakKezelo.Beallit(ablak, false);
            TulajdonosonBeluliAblakKezelo.VisszaadFokusztBezaraskor(ablak);
            ablak.Show();
            KerNapiKeszletertekUjraszamitast();
        }

        private void KerNapiKeszletertekUjraszamitast()
        {
            NapiKeszletertekFeldolgozo.FrissitAsync(_adatbazis);
        }

        private void JelezNapiKeszletertekAllapotot()
        {
            // An empty string means no error; otherwise the processor's error gets a prefix. The
            // opening-stock message is null when no check result exists.
            napiKeszletertekGrafikonAblak?.JelezFeldolgozasiAllapotot(
                NapiKeszletertekFeldolgozo.Hiba == null ? "" : "Készletérték-számítási hiba: " + NapiKeszletertekFeldolgozo.Hiba,
                NapiKeszletertekFeldolgozo.Fut,
                NapiKeszletertekFeldolgozo.Elavult,
                NapiKeszletertekFeldolgozo.NyitokeszletVizsgalat?.Uzenet);
        }

        private void NapiKeszletertekAdatbazisValtott()
        {
            // Both processors follow the newly active database; the stock-history processor may
            // not exist yet.
            NapiKeszletertekFeldolgozo.AdatbazisValtott(_adatbazis);
            keszlettortenetFeldolgozo?.AdatbazisValtott(_adatbazis);
            FrissitKeszletErtekFigyeltAdatbazist(false);
        }

        private void LeallitNapiKeszleterteket()
        {
            // Either processor may never have been created, so both disposals are null-safe.
            napiKeszletertekFeldolgozo?.Dispose();
            keszlettortenetFeldolgozo?.Dispose();
        }
    }
}
