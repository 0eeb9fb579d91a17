/*
 * Keeps a product-list copy for the billing side in step with the "leltar" table of the active
 * DataSet. Binding subscribes to that table's RowChanging event and records the database scope.
 * Committed changes to relevant rows schedule one coalesced refresh on the dispatcher. The refresh
 * reads the product list for the scope and tax number and writes it out. The refresh can also be
 * started from the menu, which reports the result.
 */
using LELTAR.Shared;
using System;
using System.Data;
using System.Linq;

namespace LELTAR_WPF;

public partial class MainWindow
{
    /// <summary>
    /// Safe to call again after a database swap. The handler is first removed from the previous
    /// table so old tables stop triggering refreshes, and the scope is reset to null so a failed
    /// read below leaves refreshes refusing to run.
    /// </summary>
    private void BekotOfflineTermektorFrissitest()
    {
        if (!LeltarProgramValtozatKezelo.SzemelyesVeszuzemiAtadas)
            return;

        if (offlineTermektorTabla is not null)
        {
            offlineTermektorTabla.RowChanging -= OfflineTermekSorLezarasa;
        }

        offlineTermektorTabla = _adatbazis!.Tables["leltar"];
        offlineTermektorHatokor = null;
        if (offlineTermektorTabla is null)
            return;

        offlineTermektorTabla.RowChanging += OfflineTermekSorLezarasa;
        // A failed scope read is only traced. The handler stays attached, but
        // FrissitOfflineTermektort will throw because the scope is null.
        try
        {
            offlineTermektorHatokor =
                NavAdatbazisHatokor.Olvas(
                    AktivAdatbazisFajlKezelo.AktivAdatbazisUt());
            UtemezOfflineTermektorFrissitest();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(
                "Az offline terméktörzs adatbázisa nem azonosítható: {0}",
                ex);
        }
    }

    private void OfflineTermekSorLezarasa(
        object sender,
        DataRowChangeEventArgs e)
    {
        // Only the Commit action is of interest, which is raised when changes are accepted. While
        // a refresh is already pending, the row checks are skipped.
        if (e.Action != DataRowAction.Commit || offlineTermektorFrissitesVarakozik)
            return;

        // Added or deleted rows always trigger a refresh. A modified row triggers one only if a
        // column in OfflineTermekOszlopok differs between its Original and Current versions, so
        // edits to other columns are ignored. Equals also compares DBNull values correctly.
        if (e.Row.RowState is DataRowState.Added or DataRowState.Deleted ||
            (e.Row.RowState is DataRowState.Modified &&
             OfflineTermekOszlopok.Any(oszlop =>
                 !Equals(e.Row[oszlop, DataRowVersion.Original],
                     e.Row[oszlop, DataRowVersion.Current]))))
        {
            UtemezOfflineTermektorFrissitest();
        }
    }

    private void UtemezOfflineTermektorFrissitest()
    {
        if (!LeltarProgramValtozatKezelo.SzemelyesVeszuzemiAtadas ||
            offlineTermektorFrissitesVarakozik ||
            Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // The flag stays set until the queued callback runs, so a batch of commits, for example
        // 500 rows accepted at once, yields a single refresh. It is cleared before refreshing, so
        // a change made during the refresh can schedule another.
        offlineTermektorFrissitesVarakozik = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            offlineTermektorFrissitesVarakozik = false;
            FrissitOfflineTermektort(kezi: false);
        }), System.Windows.Threading.DispatcherPriority.Normal);
    }

    private void OfflineTermektorFrissites_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        FrissitOfflineTermektort(kezi: true);
    }

    /// <summary>
    /// Failures are shown to the user only for a manual run. An automatic run writes them to the
    /// trace as a warning.
    /// </summary>
    private void FrissitOfflineTermektort(bool kezi)
    {
        if (!LeltarProgramValtozatKezelo.SzemelyesVeszuzemiAtadas)
            return;

        try
        {
            // The scope is null when binding found no table or could not read the scope. The table
            // check catches a DataSet that was replaced since binding.
            if (offlineTermektorHatokor is null ||
                !ReferenceEquals(offlineTermektorTabla?.DataSet, _adatbazis))
            {
                throw new InvalidOperationException(
                    "Nincs azonosított aktív LELTÁR-adatbázis.");
            }

            string adotorzs = AktivKibocsatoAdotorzse();
            if (adotorzs.Length == 0)
            {
                throw new InvalidOperationException(
                    "Add meg a kibocsátó adószámát a Beállítások / " +
                    "Számlakibocsátó adatai ablakban.");
            }

            // hibasSor receives the number of active rows skipped for missing or invalid billing
            // data. These rows are reported only in a manual run.
            OfflineTermektor termektor = OfflineTermektorExport.Olvas(
                AktivAdatbazisFajlKezelo.AktivAdatbazisUt(),
                offlineTermektorHatokor,
                adotorzs,
                DateTimeOffset.UtcNow,
                out int hibasSor);
            OfflineSzamlaAtadas.TermektorIr(termektor);
            if (kezi)
            {
                string uzenet =
                    $"A SZÁMLÁZÓ számára elérhető termékek és szolgáltatások " +
                    $"száma: {termektor.Termekek.Length}.";
                if (hibasSor > 0)
                {
                    uzenet += "\r\nHiányzó vagy hibás számlázási adat miatt " +
                              $"kihagyott aktív termékek: {hibasSor}.";
                }

                FelhasznaloiUzenetMegjelenitese(
                    uzenet,
                    "SZÁMLÁZÓ terméktörzsmásolat",
                    System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            if (kezi)
            {
                FelhasznaloiUzenetMegjelenitese(
                    ex.Message,
                    "SZÁMLÁZÓ terméktörzsmásolat",
                    System.Windows.MessageBoxImage.Warning);
            }
            else
            {
                System.Diagnostics.Trace.TraceWarning(
                    "A SZÁMLÁZÓ terméktörzsmásolatának frissítése elmaradt: {0}",
                    ex.Message);
            }
        }
    }
}
