/*
 * Keeps track of one in-progress import package for the whole application and sends every import
 * step through a shared ImportPackageStore. The lazily created singleton reopens the latest stored
 * package when it is constructed, unless that package is marked completed, so an unfinished import
 * carries over. Each Save method loads the current package state, changes one part of it, saves it
 * back and keeps the index the store returns as the current one. BuildCurrentDatabase passes the
 * current state to the build service and clears the current index after a successful build, so the
 * next table import starts a new package. Profiles go through a separate store that uses the same
 * package store.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using LELTAR.Import.Models;
using LELTAR.Shared;

namespace LELTAR.Import
{
    internal sealed class ImportApplicationService
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode creates the instance once, even when several threads
        /// first read Current at the same time.
        /// </summary>
        private static readonly Lazy<ImportApplicationService> _current =
            new Lazy<ImportApplicationService>(() => new ImportApplicationService());

        private readonly ImportPackageStore _packageStore;
        private readonly ImportDatabaseBuildService _databaseBuildService;
        private readonly ImportProfileStore _profileStore;
        /// <summary>
        /// Index of the package that later Save calls write into. Null means no package is open:
        /// SaveImportedTable then takes a new index from the store, and the decision, analysis and
        /// barcode saves throw InvalidOperationException.
        /// </summary>
        private int? _currentPackageIndex;

        private ImportApplicationService()
            : this(new ImportPackageStore())
        { }

        /// <summary>
        /// Lets a caller supply the store. The build service and the profile store get this same
        /// instance, so all three read and write the same packages.
        /// </summary>
        internal ImportApplicationService(ImportPackageStore packageStore)
        {
            _packageStore = packageStore ?? throw new ArgumentNullException(nameof(packageStore));
            _databaseBuildService = new ImportDatabaseBuildService(_packageStore);
            _profileStore = new ImportProfileStore(_packageStore);

            int? latestIndex = _packageStore.GetLatestImportPackageIndex();
            if (latestIndex.HasValue)
            {
                ImportPackageState? latest = _packageStore.LoadImportPackage(latestIndex.Value);
                // A latest package that loads as null, or is not marked completed, becomes
                // current. Only a package whose Completed flag is exactly true is skipped.
                if (latest?.Completed != true)
                {
                    _currentPackageIndex = latestIndex;
                }
            }
        }

        internal static ImportApplicationService Current => _current.Value;

        /// <summary>
        /// Only forgets the current index and deletes nothing. The next SaveImportedTable allocates
        /// a fresh package index.
        /// </summary>
        internal void StartNewImportPackage()
        {
            _currentPackageIndex = null;
        }

        internal ImportSourceProfile LoadImportProfile(ImportContentType importType)
        {
            return _profileStore.Load(importType);
        }

        internal void SaveImportProfile(ImportSourceProfile profile)
        {
            _profileStore.Save(profile);
        }

        /// <summary>
        /// The zip is read before an index is allocated, so a read failure throws before anything
        /// is copied or saved. This always creates a new package and does not reuse the current
        /// one.
        /// </summary>
        internal int SaveNaturaSoftFullExport(string sourceZipPath)
        {
            NaturaSoftImportForrasok forrasok = NaturaSoftTeljesCsomagOlvaso.Beolvas(sourceZipPath);
            int packageIndex = _packageStore.GetNextPackageIndex();
            string exportPath = _packageStore.GetNaturaSoftFullExportPath(packageIndex);

            // The full paths are compared case-insensitively, so a source that already sits at the
            // package's export path is not copied onto itself. Any other file at that path is
            // overwritten.
            if (!string.Equals(Path.GetFullPath(sourceZipPath), Path.GetFullPath(exportPath), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(sourceZipPath, exportPath, true);
            }

            ImportPackageState state = new ImportPackageState
            {
                PackageIndex = packageIndex,
                ProductTable = forrasok.ProductTable,
                PartnerTable = forrasok.PartnerTable,
                TransactionTable = forrasok.TransactionTable,
                NaturaSoftFullExportPath = exportPath,
                Completed = false
            };
            // The same zip is recorded as the source of all three content types.
            state.SetSourceFile(ImportContentType.Termek, sourceZipPath);
            state.SetSourceFile(ImportContentType.Partner, sourceZipPath);
            state.SetSourceFile(ImportContentType.Keszletmozgas, sourceZipPath);

            _currentPackageIndex = _packageStore.SaveImportPackage(state);
            return _currentPackageIndex.Value;
        }

        internal int SaveImportedTable(ImportContentType importType, DataTable importedTable, string? sourceFilePath)
        {
            if (importedTable == null)
            {
                throw new ArgumentNullException(nameof(importedTable));
            }

            // Reuses the open package if there is one. Otherwise it takes the next index and
            // starts from an empty state when nothing loads for that index.
            int packageIndex = _currentPackageIndex ?? _packageStore.GetNextPackageIndex();
            ImportPackageState? loadedState = _packageStore.LoadImportPackage(packageIndex);
            ImportPackageState state = loadedState ?? new ImportPackageState { PackageIndex = packageIndex };
            // Any new table marks the package unfinished again and clears its full-export path.
            state.Completed = false;
            state.NaturaSoftFullExportPath = null;
            state.SetSourceFile(importType, sourceFilePath);

            // Partner and Keszletmozgas have their own branches. Termek and every other content
            // type land in the product branch.
            switch (importType)
            {
                case ImportContentType.Partner:
                    // DataTable.Copy duplicates structure and rows, so later edits to the caller's
                    // table do not reach the saved state.
                    state.PartnerTable = importedTable.Copy();
                    break;
                case ImportContentType.Keszletmozgas:
                    state.TransactionTable = importedTable.Copy();
                    break;
                default:
                    state.ProductTable = importedTable.Copy();
                    // Replacing the products also drops the service-category and problem-item
                    // decisions made against the previous product table.
                    state.ServiceCategoryKeys.Clear();
                    state.ProductProblemDecisions.Clear();
                    break;
            }

            _currentPackageIndex = _packageStore.SaveImportPackage(state);
            return _currentPackageIndex.Value;
        }

        /// <summary>
        /// Replaces the whole stored set. A null argument leaves it empty, and null or whitespace
        /// keys are dropped.
        /// </summary>
        internal void SaveServiceCategoryDecisions(IEnumerable<string>? serviceCategoryKeys)
        {
            ImportPackageState? state = LoadCurrentState();
            if (state == null)
            {
                throw new InvalidOperationException("Nincs folyamatban lévő importcsomag.");
            }

            state.ServiceCategoryKeys.Clear();
            if (serviceCategoryKeys != null)
            {
                foreach (string key in serviceCategoryKeys)
                {
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        state.ServiceCategoryKeys.Add(key);
                    }
                }
            }

            _currentPackageIndex = _packageStore.SaveImportPackage(state);
        }

        internal void SaveProductProblemDecisions(IDictionary<int, ImportProblemasTetelDontes>? decisions)
        {
            ImportPackageState? state = LoadCurrentState();
            if (state == null)
            {
                throw new InvalidOperationException("Nincs folyamatban lévő importcsomag.");
            }

            state.ProductProblemDecisions.Clear();
            if (decisions != null)
            {
                foreach (KeyValuePair<int, ImportProblemasTetelDontes> item in decisions)
                {
                    // Entries with a negative key are ignored. The remaining entries replace all
                    // earlier decisions.
                    if (item.Key >= 0)
                    {
                        state.ProductProblemDecisions[item.Key] = item.Value;
                    }
                }
            }

            _currentPackageIndex = _packageStore.SaveImportPackage(state);
        }

        internal void SaveAnalyzedProductTable(DataTable productTable)
        {
            if (productTable == null)
            {
                throw new ArgumentNullException(nameof(productTable));
            }

            ImportPackageState? state = LoadCurrentState();
            if (state == null)
            {
                throw new InvalidOperationException("Nincs folyamatban lévő importcsomag.");
            }

            state.ProductTable = productTable.Copy();
            _currentPackageIndex = _packageStore.SaveImportPackage(state);
        }

        /// <summary>
        /// After a failed or cancelled build the current index stays set, so the same package can
        /// be corrected and built again.
        /// </summary>
        internal ImportDatabaseBuildResult BuildCurrentDatabase(Func<DataTable, Dictionary<string, bool>>? supplierDecisionProvider)
        {
            ImportDatabaseBuildResult result = _databaseBuildService.Build(
                LoadCurrentState(),
                supplierDecisionProvider);

            if (result.Success)
            {
                _currentPackageIndex = null;
            }

            return result;
        }

        internal void SaveBarcodeCorrections(
            string originalCode,
            IDictionary<int, string> replacements,
            int? expectedPackageIndex = null)
        {
            ImportPackageState? state = LoadCurrentState()
                ?? throw new InvalidOperationException("Nincs folyamatban lévő importcsomag.");

            // When the caller passes the package index it worked on, a different current package
            // causes a throw instead of applying the corrections to the wrong package.
            if (expectedPackageIndex.HasValue && expectedPackageIndex.Value != state.PackageIndex)
            {
                throw new InvalidOperationException("Az aktív importcsomag megváltozott. Nyisd meg újra a javítást.");
            }

            ImportPackageState updated = ImportVonalkodUtkozesKezelo.KeszitJavitottMasolatot(
                state,
                originalCode,
                replacements);
            // The state returned by the barcode helper is what gets saved.
            _currentPackageIndex = _packageStore.SaveImportPackage(updated);
        }

        /// <summary>
        /// Returns null when no package is open. Otherwise it asks the store to load the current
        /// index on every call.
        /// </summary>
        internal ImportPackageState? LoadCurrentState()
        {
            return _currentPackageIndex.HasValue
                ? _packageStore.LoadImportPackage(_currentPackageIndex!.Value)
                : null;
        }
    }
}
