/*
 * Builds the final database from an import package and reports one of three outcomes: completed,
 * cancelled, or failed with a message. Build first checks that the package exists and holds all
 * three tables, runs the barcode conflict check and asks the caller for supplier decisions. It
 * then fills a fresh schema DataSet, cleans and normalizes it, runs a quantity correction pass and
 * a stock-value history check, and saves the corrected copy under the package index. Only then is
 * the package marked completed. Any exception is written to a log file in the import directory and
 * turned into a failure message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using LELTAR.Shared;

namespace LELTAR.Import
{
    /// <summary>
    /// Instances come only from the three factory methods because the setters are private.
    /// Completed sets Success, CancelledResult sets Cancelled, and Failed sets only ErrorMessage.
    /// </summary>
    internal sealed class ImportDatabaseBuildResult
    {
        internal bool Success { get; private set; }
        internal bool Cancelled { get; private set; }
        internal int PackageIndex { get; private set; }
        internal string? DatabasePath { get; private set; }
        internal ImportAdatbazisEpitesEredmeny? BuildResult { get; private set; }
        internal string? ErrorMessage { get; private set; }

        internal static ImportDatabaseBuildResult Completed(int packageIndex, string databasePath, ImportAdatbazisEpitesEredmeny buildResult)
        {
            return new ImportDatabaseBuildResult
            {
                Success = true,
                PackageIndex = packageIndex,
                DatabasePath = databasePath,
                BuildResult = buildResult
            };
        }

        internal static ImportDatabaseBuildResult CancelledResult()
        {
            return new ImportDatabaseBuildResult { Cancelled = true };
        }

        internal static ImportDatabaseBuildResult Failed(string message)
        {
            return new ImportDatabaseBuildResult { ErrorMessage = message };
        }
    }

    internal sealed class ImportDatabaseBuildService
    {
        private readonly ImportPackageStore _packageStore;

        internal ImportDatabaseBuildService(ImportPackageStore packageStore)
        {
            _packageStore = packageStore ?? throw new ArgumentNullException(nameof(packageStore));
        }

        internal ImportDatabaseBuildResult Build(
            ImportPackageState? state,
            Func<DataTable, Dictionary<string, bool>>? supplierDecisionProvider)
        {
            if (state == null)
            {
                return ImportDatabaseBuildResult.Failed("Nincs felépíthető importcsomag.");
            }

            if (state.ProductTable == null || state.PartnerTable == null || state.TransactionTable == null)
            {
                return ImportDatabaseBuildResult.Failed("Az adatbázis felépítéséhez mindhárom importált tábla szükséges.");
            }

            // Kept outside the try block so that a stock-value warning found before an exception
            // can still be added to the failure message.
            string? keszletertekFigyelmeztetes = null;
            try
            {
                // A barcode conflict stops the build before the supplier provider is asked or any
                // DataSet is created.
                if (!ImportVonalkodUtkozesKezelo.TryEllenoriz(state, out string? konfliktusHiba))
                {
                    return ImportDatabaseBuildResult.Failed(konfliktusHiba!);
                }

                // Without a provider the build uses an empty case-insensitive dictionary. A
                // provider that returns null means cancellation: nothing is saved and the package
                // stays uncompleted.
                Dictionary<string, bool> supplierDecisions = supplierDecisionProvider != null
                    ? supplierDecisionProvider(state.TransactionTable)
                    : new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                if (supplierDecisions == null)
                {
                    return ImportDatabaseBuildResult.CancelledResult();
                }

                using DataSet target = AdatbazisSemaKezelo.CreateDatabaseBuildTarget();
                // Fills the target from the package tables and supplier decisions. The returned
                // result later collects warnings and supplies the stock-value reference.
                ImportAdatbazisEpitesEredmeny buildResult = ImportAdatbazisEpito.Build(target, state, supplierDecisions);
                // Empty rows are removed and the schema normalized and keyed before the quantity
                // correction copy is made from the target.
                DataSetCleanupHelper.CleanEmptyRowsFromDataSet(target);
                AdatbazisSemaKezelo.NormalizeDatabaseSchema(target);
                AdatbazisSemaKezelo.EnsureDatabasePrimaryKey(target);
                using DataSet vonalkodJavitottAdatbazis = KeszletMennyisegJavito.KeszitJavitottMasolatot(target).Adatbazis;
                // The history check runs on the corrected copy, using the current local time and
                // the reference value from the build.
                KeszletertekTortenetVizsgalat keszletertekVizsgalat = KeszletertekTortenetVizsgalo.Vizsgal(
                    vonalkodJavitottAdatbazis,
                    DateTime.Now,
                    referencia: buildResult.KeszletertekReferencia);
                // A stock-value warning does not stop the build. It is stored on the result and
                // added to its warning list.
                if (keszletertekVizsgalat.Figyelmeztet)
                {
                    keszletertekFigyelmeztetes = keszletertekVizsgalat.Uzenet;
                    buildResult.KeszletertekFigyelmeztetes = keszletertekVizsgalat.Uzenet;
                    buildResult.Warnings.Add(keszletertekVizsgalat.Uzenet!);
                }
                // The corrected copy is saved, not the target itself.
                _packageStore.SaveBuiltDatabase(state.PackageIndex, vonalkodJavitottAdatbazis);

                // Completed is set only after the database has been saved. If SaveBuiltDatabase
                // throws, the package stays open.
                state.Completed = true;
                _packageStore.SaveImportPackage(state);

                return ImportDatabaseBuildResult.Completed(
                    state.PackageIndex,
                    _packageStore.GetDatabasePath(state.PackageIndex),
                    buildResult);
            }
            catch (Exception ex)
            {
                string logPath = Path.Combine(_packageStore.EnsureImportDirectory(), "build_error.txt");
                // WriteAllText overwrites build_error.txt, so the file holds only the most recent
                // failure.
                File.WriteAllText(logPath, ex.ToString(), Encoding.UTF8);
                return ImportDatabaseBuildResult.Failed(
                    "Az adatbázis felépítése hibával leállt.\r\n\r\n" +
                    ex.Message +
                    (string.IsNullOrEmpty(keszletertekFigyelmeztetes) ? "" : "\r\n\r\n" + keszletertekFigyelmeztetes) +
                    "\r\n\r\nRészletes hiba:\r\n" + logPath);
            }
        }
    }
}
