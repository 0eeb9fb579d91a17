/*
 * Collects the three import sources (products, partners, stock movements) for the current import
 * package, shows how far each has loaded along with any barcode conflicts, and builds the database
 * from them. Sources arrive in one of three ways: picked one at a time through ImportWindow,
 * loaded in sequence from saved profiles or from a new export folder, or supplemented by a full
 * export archive. Every path ends in RefreshStatus, which re-reads the state from
 * ImportApplicationService.Current and re-derives which buttons are enabled. Building runs a fixed
 * chain of decision dialogs and checks that stops at the first one returning false; on success the
 * database path is stored in AtveendoAdatbazisUt before DialogResult closes the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Data;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using Microsoft.Win32;
using LELTAR.Import.Models;
using LELTAR.Shared;

namespace LELTAR.Import;

public partial class ImportLobbyWindow : Window
{
    /// <summary>
    /// True only while LoadSourcesAutomaticallyAsync is running its sequential loop; OnClosing
    /// cancels every close attempt during that time, because the loop awaits an owned ImportWindow
    /// for each source type in turn.
    /// </summary>
    private bool _automaticLoading;
    /// <summary>
    /// Runs the conflict analysis on the given state, binds the groups to the grid and sets the
    /// panel header. The panel expands only when conflicts exist. The return value is true when at
    /// least one conflict remains, and BtnBuildDatabase_Click uses it as a hard stop before
    /// building.
    /// </summary>
    private bool RefreshBarcodeConflicts(ImportPackageState state)
    {
        var konfliktusok = ImportVonalkodUtkozesKezelo.Elemezz(state);
        BarcodeConflictsGrid.ItemsSource = konfliktusok;
        BarcodeConflictsPanel.Header = konfliktusok.Count == 0
            ? "Vonalkódütközések: nincs feloldatlan ütközés"
            : $"Vonalkódütközések: {konfliktusok.Count} – feloldásukig az adatbázis nem készíthető el";
        BarcodeConflictsPanel.IsExpanded = konfliktusok.Count > 0;
        return konfliktusok.Count > 0;
    }

    /// <summary>
    /// Per-row button handler; anything whose DataContext is not a conflict group is ignored. The
    /// package index is read once before the dialog opens and captured in the save callback, so
    /// corrections are saved against that package; with no current state a null index is passed.
    /// RefreshStatus then re-runs the analysis so the grid and header reflect what was saved.
    /// </summary>
    private void ResolveBarcodeConflict_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not ImportVonalkodUtkozesCsoport konfliktus)
        {
            return;
        }
        var csomag = ImportApplicationService.Current.LoadCurrentState()?.PackageIndex;
        new ImportVonalkodUtkozesWindow(
            konfliktus,
            javitasok => ImportApplicationService.Current.SaveBarcodeCorrections(konfliktus.Kod, javitasok, csomag))
        { Owner = this }.ShowDialog();
        RefreshStatus();
    }

    /// <summary>
    /// Set only after a successful build, immediately before DialogResult is set; stays null when
    /// the window closes any other way.
    /// </summary>
    public string? AtveendoAdatbazisUt { get; private set; }

    public ImportLobbyWindow()
    {
        InitializeComponent();

        // In the experimental variant the title and icon change; the icon URI is built from this
        // assembly's own name so the pack resource resolves inside this assembly.
        if (LeltarProgramValtozatKezelo.ImportKiserlet)
        {
            Title = "LELTÁR – IMPORTKÍSÉRLET · Adatimportálás";
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(
                $"/{typeof(ImportLobbyWindow).Assembly.GetName().Name};component/Resources/ImportKiserlet.ico",
                UriKind.Relative));
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The initial status comes from the persisted state, so a package left in progress shows
        // up at once.
        RefreshStatus();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The base handler runs first, then the close is cancelled during automatic loading; this
        // also blocks the title-bar close button, which BtnClose.IsEnabled does not cover.
        base.OnClosing(e);
        if (_automaticLoading)
        {
            e.Cancel = true;
        }
    }

    private void BtnImportProducts_Click(object sender, RoutedEventArgs e)
    {
        // Each of the three buttons starts a manual single-source import for one content type
        // through StartImport.
        StartImport(ImportContentType.Termek);
    }

    private void BtnImportPartners_Click(object sender, RoutedEventArgs e)
    {
        StartImport(ImportContentType.Partner);
    }

    private void BtnImportTransactions_Click(object sender, RoutedEventArgs e)
    {
        StartImport(ImportContentType.Keszletmozgas);
    }

    /// <summary>
    /// Loads a full database export archive into the current package. The dialog opens in the
    /// folder of the previously loaded archive with its file name preselected; when there is no
    /// such folder it falls back to the user's Downloads folder if that exists, otherwise the
    /// dialog default is used.
    /// </summary>
    private void BtnLoadFullDatabaseExport_Click(object sender, RoutedEventArgs e)
    {
        var currentState = ImportApplicationService.Current.LoadCurrentState();
        var dialog = new OpenFileDialog
        {
            Multiselect = false,
            CheckFileExists = true,
            Filter = "NaturaSoft teljes JSON-kivonat (*.zip)|*.zip|Minden fájl (*.*)|*.*",
            Title = "Teljes NaturaSoft adatbázis-kivonat kiválasztása"
        };

        var previousPath = currentState?.NaturaSoftFullExportPath;
        var previousDirectory = string.IsNullOrWhiteSpace(previousPath)
            ? null
            : Path.GetDirectoryName(previousPath);
        if (!string.IsNullOrWhiteSpace(previousDirectory) && Directory.Exists(previousDirectory))
        {
            dialog.InitialDirectory = previousDirectory;
            dialog.FileName = Path.GetFileName(previousPath);
        }
        else
        {
            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");
            if (Directory.Exists(downloads))
            {
                dialog.InitialDirectory = downloads;
            }
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Source and build buttons are disabled so no other action can start while the archive is
        // being processed.
        BtnLoadFullDatabaseExport.IsEnabled = false;
        BtnLoadNewExportSources.IsEnabled = false;
        BtnLoadPreviousSources.IsEnabled = false;
        BtnBuildDatabase.IsEnabled = false;
        BtnTransactionDiagnostics.IsEnabled = false;
        TxtPackageStatus.Text = "A teljes NaturaSoft adatbázis-kivonat beolvasása folyamatban...";
        try
        {
            // The returned package index is shown with two digits, e.g. index 3 displays as
            // import_03.xml.
            var packageIndex = ImportApplicationService.Current.SaveNaturaSoftFullExport(dialog.FileName);
            RefreshStatus();
            MessageBox.Show(
                this,
                "A teljes NaturaSoft adatbázis-kivonat betöltődött.\r\n\r\n"
                + $"Importcsomag: import_{packageIndex:D2}.xml",
                "Teljes adatbázis-kivonat betöltve",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            // Status is refreshed on failure too, so the rows and buttons match whatever state the
            // service now reports.
            RefreshStatus();
            MessageBox.Show(
                this,
                "A teljes NaturaSoft adatbázis-kivonat nem tölthető be.\r\n\r\n" + exception.Message,
                "Teljes importforrás hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Build and diagnostics buttons are not re-enabled here; the RefreshStatus call in try
            // or catch has already set them from the loaded tables.
            BtnLoadFullDatabaseExport.IsEnabled = true;
            BtnLoadNewExportSources.IsEnabled = true;
            BtnLoadPreviousSources.IsEnabled = HasCompleteReusableProfile();
        }
    }

    /// <summary>
    /// Opens the file dialog for one source type, starting from the last saved source path of that
    /// type. The file name is preselected even when its folder no longer exists. After ImportWindow
    /// closes, the status is refreshed whatever its dialog result was.
    /// </summary>
    private void StartImport(ImportContentType importType)
    {
        var savedProfile = ImportApplicationService.Current.LoadImportProfile(importType);
        var dialog = new OpenFileDialog
        {
            Multiselect = false,
            Filter = "Támogatott fájlok|*.txt;*.csv;*.xls;*.xlsx|Szövegfájlok (*.txt;*.csv)|*.txt;*.csv|Excel fájlok (*.xls;*.xlsx)|*.xls;*.xlsx|Minden fájl (*.*)|*.*",
            Title = GetDialogTitle(importType)
        };

        if (!string.IsNullOrWhiteSpace(savedProfile?.SourceFilePath))
        {
            var directory = Path.GetDirectoryName(savedProfile.SourceFilePath);
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            {
                dialog.InitialDirectory = directory;
            }
            dialog.FileName = Path.GetFileName(savedProfile.SourceFilePath);
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var window = new ImportWindow(dialog.FileName, importType, savedProfile)
        {
            Owner = this
        };

        window.ShowDialog();
        RefreshStatus();
    }

    /// <summary>
    /// Reloads all three sources from the paths stored in their saved profiles. A type whose
    /// profile is missing or whose file no longer exists is simply left out of the dictionary, so
    /// TryValidateAutomaticSources reports it as missing.
    /// </summary>
    private async void BtnLoadPreviousSources_Click(object sender, RoutedEventArgs e)
    {
        var orderedTypes = new[]
        {
            ImportContentType.Termek,
            ImportContentType.Partner,
            ImportContentType.Keszletmozgas
        };

        var sourcePaths = new Dictionary<ImportContentType, string>();
        foreach (var importType in orderedTypes)
        {
            var profile = ImportApplicationService.Current.LoadImportProfile(importType);
            if (profile != null &&
                !string.IsNullOrWhiteSpace(profile.SourceFilePath) &&
                File.Exists(profile.SourceFilePath))
            {
                sourcePaths[importType] = profile.SourceFilePath;
            }
        }

        if (!TryValidateAutomaticSources(sourcePaths, out var errorMessage))
        {
            MessageBox.Show(this, errorMessage, "Hiányzó importforrás", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A new import package is started only after validation passes, so the three sources go
        // into a fresh package and a failed check leaves the current one untouched.
        ImportApplicationService.Current.StartNewImportPackage();
        await LoadSourcesAutomaticallyAsync(sourcePaths, "Az előző három importforrás betöltése folyamatban...", "A három előző importforrás betöltődött.");
    }

    /// <summary>
    /// The user picks any file in the new export folder; only its directory is used, combined with
    /// three fixed file names. For example, picking D:\exp\a.txt expects D:\exp\01_termektorzs.txt,
    /// D:\exp\02_partnertorzs.txt and D:\exp\03_keszletmozgasok.txt. Saved column-mapping profiles
    /// are still required, because validation checks them as well.
    /// </summary>
    private async void BtnLoadNewExportSources_Click(object sender, RoutedEventArgs e)
    {
        var previousProductPath = ImportApplicationService.Current.LoadImportProfile(ImportContentType.Termek)?.SourceFilePath;
        var dialog = new OpenFileDialog
        {
            Multiselect = false,
            CheckFileExists = true,
            Filter = "NaturaSoft exportfájlok (*.txt)|*.txt|Minden fájl (*.*)|*.*",
            Title = "Válassz ki egy fájlt az új NaturaSoft-export mappájából"
        };

        // The dialog starts in the folder of the last product source when that folder still
        // exists.
        var previousDirectory = string.IsNullOrWhiteSpace(previousProductPath)
            ? null
            : Path.GetDirectoryName(previousProductPath);
        if (!string.IsNullOrWhiteSpace(previousDirectory) && Directory.Exists(previousDirectory))
        {
            dialog.InitialDirectory = previousDirectory;
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var selectedDirectory = Path.GetDirectoryName(dialog.FileName)!;
        var sourcePaths = new Dictionary<ImportContentType, string>
        {
            [ImportContentType.Termek] = Path.Combine(selectedDirectory, "01_termektorzs.txt"),
            [ImportContentType.Partner] = Path.Combine(selectedDirectory, "02_partnertorzs.txt"),
            [ImportContentType.Keszletmozgas] = Path.Combine(selectedDirectory, "03_keszletmozgasok.txt")
        };

        if (!TryValidateAutomaticSources(sourcePaths, out var errorMessage))
        {
            MessageBox.Show(this, errorMessage, "Hiányzó importforrás", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ImportApplicationService.Current.StartNewImportPackage();
        await LoadSourcesAutomaticallyAsync(sourcePaths, "Az új export három forrásának betöltése folyamatban...", "Az új export mindhárom forrása betöltődött.");
    }

    /// <summary>
    /// Imports the sources one after another in a fixed order, each through a new ImportWindow with
    /// that type's saved profile, and collects the row counts for the summary. The sourcePaths
    /// indexer relies on the earlier validation having ensured that all three keys are present. An
    /// exception stops the loop, so the remaining types are not attempted, and the error is shown.
    /// </summary>
    private async Task LoadSourcesAutomaticallyAsync(
        IReadOnlyDictionary<ImportContentType, string> sourcePaths,
        string progressText,
        string completedText)
    {
        var orderedTypes = new[]
        {
            ImportContentType.Termek,
            ImportContentType.Partner,
            ImportContentType.Keszletmozgas
        };

        // The flag and the disabled controls together keep the user from closing the window or
        // starting another import while the awaits yield back to the UI thread.
        _automaticLoading = true;
        SourceSelectionPanel.IsEnabled = false;
        BtnClose.IsEnabled = false;
        BtnLoadFullDatabaseExport.IsEnabled = false;
        BtnLoadNewExportSources.IsEnabled = false;
        BtnLoadPreviousSources.IsEnabled = false;
        BtnBuildDatabase.IsEnabled = false;
        BtnTransactionDiagnostics.IsEnabled = false;
        TxtPackageStatus.Text = progressText;

        try
        {
            var results = new List<string>();
            foreach (var importType in orderedTypes)
            {
                var profile = ImportApplicationService.Current.LoadImportProfile(importType);
                var window = new ImportWindow(sourcePaths[importType], importType, profile)
                {
                    Owner = this
                };

                var rowCount = await window.ImportAutomaticallyAsync();
                results.Add($"{GetSourceDisplayName(importType)}: {rowCount} sor");
            }

            RefreshStatus();
            MessageBox.Show(
                this,
                completedText + "\r\n\r\n" + string.Join("\r\n", results),
                "Importforrások betöltve",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            RefreshStatus();
            MessageBox.Show(
                this,
                "Az automatikus betöltés nem fejezhető be.\r\n\r\n" + exception.Message,
                "Importprofil hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Clears the lock so the window can close again; the build and diagnostics buttons are
            // left as RefreshStatus set them in try or catch.
            _automaticLoading = false;
            SourceSelectionPanel.IsEnabled = true;
            BtnClose.IsEnabled = true;
            BtnLoadFullDatabaseExport.IsEnabled = true;
            BtnLoadNewExportSources.IsEnabled = true;
            BtnLoadPreviousSources.IsEnabled = HasCompleteReusableProfile();
        }
    }

    /// <summary>
    /// Checks each of the three types for an existing source file and for a saved profile,
    /// gathering display names into two separate lists. Each non-empty list becomes one section,
    /// and the sections are separated by a blank line. For example, a missing partner file plus a
    /// missing stock movement profile produce two sections with one name each. Returns true only
    /// when both lists are empty, and errorMessage is then an empty string.
    /// </summary>
    private static bool TryValidateAutomaticSources(
        Dictionary<ImportContentType, string> sourcePaths,
        out string errorMessage)
    {
        var orderedTypes = new[]
        {
            ImportContentType.Termek,
            ImportContentType.Partner,
            ImportContentType.Keszletmozgas
        };

        var missingFiles = new List<string>();
        var missingProfiles = new List<string>();
        foreach (var importType in orderedTypes)
        {
            if (!sourcePaths.TryGetValue(importType, out var path) ||
                string.IsNullOrWhiteSpace(path) ||
                !File.Exists(path))
            {
                missingFiles.Add(GetSourceDisplayName(importType));
            }

            if (ImportApplicationService.Current.LoadImportProfile(importType) == null)
            {
                missingProfiles.Add(GetSourceDisplayName(importType));
            }
        }

        var messages = new List<string>();
        if (missingFiles.Count > 0)
        {
            messages.Add("Hiányzó vagy nem található fájl:\r\n- " + string.Join("\r\n- ", missingFiles));
        }
        if (missingProfiles.Count > 0)
        {
            messages.Add("Még nincs elmentett oszlop-hozzárendelés:\r\n- " + string.Join("\r\n- ", missingProfiles));
        }

        errorMessage = string.Join("\r\n\r\n", messages);
        return messages.Count == 0;
    }

    /// <summary>
    /// Central refresh that re-reads the persisted state and re-derives the whole view. Building
    /// needs all three tables; the diagnostics button only needs products and transactions.
    /// </summary>
    private void RefreshStatus()
    {
        var currentState = ImportApplicationService.Current.LoadCurrentState();
        RefreshBarcodeConflicts(currentState);
        UpdateSourceRow(currentState?.ProductTable, currentState?.ProductFileName, currentState?.ProductDirectoryPath, TxtProductStatus, TxtProductFileName, TxtProductDirectoryPath);
        UpdateSourceRow(currentState?.PartnerTable, currentState?.PartnerFileName, currentState?.PartnerDirectoryPath, TxtPartnerStatus, TxtPartnerFileName, TxtPartnerDirectoryPath);
        UpdateSourceRow(currentState?.TransactionTable, currentState?.TransactionFileName, currentState?.TransactionDirectoryPath, TxtTransactionStatus, TxtTransactionFileName, TxtTransactionDirectoryPath);

        var loadedSourceCount = 0;
        loadedSourceCount += currentState?.ProductTable != null ? 1 : 0;
        loadedSourceCount += currentState?.PartnerTable != null ? 1 : 0;
        loadedSourceCount += currentState?.TransactionTable != null ? 1 : 0;

        BtnBuildDatabase.IsEnabled = loadedSourceCount == 3;
        // The unguarded currentState.TransactionTable access is reached only when the first
        // operand proved currentState non-null.
        BtnTransactionDiagnostics.IsEnabled = currentState?.ProductTable != null
            && currentState.TransactionTable != null;
        BtnLoadPreviousSources.IsEnabled = HasCompleteReusableProfile();

        // With no state the source rows already show as not loaded and building stays disabled;
        // only the package text is set before returning.
        if (currentState == null)
        {
            TxtPackageStatus.Text = "Nincs folyamatban lévő import.";
            return;
        }

        // The full-export line is appended only when an archive path is stored.
        var fullExportText = string.IsNullOrWhiteSpace(currentState.NaturaSoftFullExportPath)
            ? string.Empty
            : "\r\nTeljes NaturaSoft adatbázis-kivonat: " + Path.GetFileName(currentState.NaturaSoftFullExportPath);
        TxtPackageStatus.Text =
            $"Aktuális importcsomag: import_{currentState.PackageIndex:D2}.xml" +
            "\r\n" +
            $"Betöltött források: {loadedSourceCount}/3." +
            fullExportText;
    }

    /// <summary>
    /// Fills one source row. The file name and folder are shown only when the table is loaded,
    /// otherwise an em dash is shown. Tooltips carry the full text so long paths can be read on
    /// hover, and are cleared for the placeholder.
    /// </summary>
    private static void UpdateSourceRow(
        DataTable? table,
        string? fileName,
        string? directoryPath,
        System.Windows.Controls.TextBlock statusText,
        System.Windows.Controls.TextBlock fileNameText,
        System.Windows.Controls.TextBlock directoryPathText)
    {
        var isLoaded = table != null;
        statusText.Text = isLoaded
            ? $"Betöltve ({table!.Rows.Count} sor)"
            : "Nincs betöltve";
        fileNameText.Text = isLoaded && !string.IsNullOrWhiteSpace(fileName) ? fileName! : "—";
        directoryPathText.Text = isLoaded && !string.IsNullOrWhiteSpace(directoryPath) ? directoryPath! : "—";
        fileNameText.ToolTip = fileNameText.Text == "—" ? null : fileNameText.Text;
        directoryPathText.ToolTip = directoryPathText.Text == "—" ? null : directoryPathText.Text;
    }

    /// <summary>
    /// True only when all three profiles exist and each points to a file that still exists; the
    /// first failing type returns false. It decides whether the reload-previous-sources button is
    /// enabled.
    /// </summary>
    private static bool HasCompleteReusableProfile()
    {
        foreach (var importType in new[]
        {
            ImportContentType.Termek,
            ImportContentType.Partner,
            ImportContentType.Keszletmozgas
        })
        {
            var profile = ImportApplicationService.Current.LoadImportProfile(importType);
            if (profile == null ||
                string.IsNullOrWhiteSpace(profile.SourceFilePath) ||
                !File.Exists(profile.SourceFilePath))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The default arm covers enum values outside the three known source types.
    /// </summary>
    private static string GetSourceDisplayName(ImportContentType importType)
    {
        return importType switch
        {
            ImportContentType.Termek => "Terméktörzs",
            ImportContentType.Partner => "Partnertörzs",
            ImportContentType.Keszletmozgas => "Készletmozgások",
            _ => "Ismeretlen forrás"
        };
    }

    /// <summary>
    /// Title of the single-source file dialog; the default arm covers other enum values.
    /// </summary>
    private static string GetDialogTitle(ImportContentType importType)
    {
        return importType switch
        {
            ImportContentType.Termek => "Termék import fájl kiválasztása",
            ImportContentType.Partner => "Partner import fájl kiválasztása",
            ImportContentType.Keszletmozgas => "Készletmozgás import fájl kiválasztása",
            _ => "Import fájl kiválasztása"
        };
    }

    /// <summary>
    /// Runs the build gates in order: price rounding, service categories, problem products, barcode
    /// conflicts, transaction diagnostics. Each Ask method returns false on cancel, on a save error
    /// or when no product table is loaded, and any false stops the build silently.
    /// </summary>
    private void BtnBuildDatabase_Click(object sender, RoutedEventArgs e)
    {
        if (!AskSalesPriceRoundingDecisions())
        {
            return;
        }

        if (!AskServiceCategoryDecisions())
        {
            return;
        }

        if (!AskProblemProductDecisions())
        {
            return;
        }

        // Conflicts are checked against freshly loaded state after the decisions above were saved;
        // when any remain, the panel is expanded and scrolled into view instead of building.
        if (RefreshBarcodeConflicts(ImportApplicationService.Current.LoadCurrentState()))
        {
            BarcodeConflictsPanel.IsExpanded = true;
            BarcodeConflictsPanel.BringIntoView();
            return;
        }

        var diagnostics = ImportTranzakcioDiagnosztikaKezelo.Elemezz(
            ImportApplicationService.Current.LoadCurrentState());
        // The diagnostics dialog appears only when there are problems; closing it without
        // confirming stops the build.
        if (diagnostics.HasProblems &&
            !ShowTransactionDiagnostics(diagnostics, true))
        {
            return;
        }

        // The build receives AskTwoWaySupplierPartnerDecisions as a callback for its partner
        // questions. A cancelled result returns with no message at all.
        var result = ImportApplicationService.Current.BuildCurrentDatabase(AskTwoWaySupplierPartnerDecisions);
        if (result.Cancelled)
        {
            return;
        }

        if (!result.Success)
        {
            MessageBox.Show(
                this,
                result.ErrorMessage,
                "Adatbázis építési hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // Data warnings are shown in their own message box before the summary.
        if (result.BuildResult?.Warnings?.Count > 0)
        {
            MessageBox.Show(
                this,
                "FIGYELMEZTETÉS AZ IMPORTÁLT ADATOKKAL KAPCSOLATBAN\r\n\r\n"
                + string.Join("\r\n\r\n", result.BuildResult.Warnings.Select(w => "- " + w)),
                "Import figyelmeztetés",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // After a successful build the summary lists the counters from BuildResult, plus the
        // stock-value warning when it is non-empty.
        MessageBox.Show(
            this,
            "Az adatbázis felépült.\r\n\r\n"
            + "Fájl: " + result.DatabasePath
            + "\r\n\r\nÁtvett termékek: " + result.BuildResult!.ImportedProductCount
            + "\r\nEbből inaktív, nulla készletű: " + result.BuildResult.InactiveImportedProductCount
            + "\r\nAktívan átvett fűrészlánctekercsek: " + result.BuildResult.ActiveChainReelCount
            + "\r\n\r\nÁtvett bevételezések: " + result.BuildResult.ImportedReceiptCount
            + "\r\nÁtvett bevételezési tételek: " + result.BuildResult.ImportedReceiptLineCount
            + "\r\nÁtvett nyitott szállítólevelek: " + result.BuildResult.ImportedOpenDeliveryNoteCount
            + "\r\nEbből forrásban partner nélküli: " + result.BuildResult.ImportedPartnerlessDeliveryNoteCount
            + "\r\nÁtvett lezárt szállítólevelek: " + result.BuildResult.ImportedClosedDeliveryNoteCount
            + "\r\nÁtvett nyugták: " + result.BuildResult.ImportedCashReceiptCount
            + "\r\nÁtvett számlák: " + result.BuildResult.ImportedInvoiceCount
            + "\r\nKihagyott számlatervezetek: " + result.BuildResult.SkippedDraftInvoiceCount
            + "\r\nÁtvett készletkorrekciók: " + result.BuildResult.ImportedStockCorrectionCount
            + "\r\nÜzemi tranzakciósorok: " + result.BuildResult.ImportedOperationalTransactionCount
            + "\r\nNem készletkezelt sorok nullázott készlethatással: " + result.BuildResult.NormalizedNonStockTransactionCount
            + "\r\n\r\nTermékazonosító-sor terméktalálat nélkül: " + result.BuildResult.TransactionRowsWithoutProductMatchCount
            + "\r\nTöbb terméktalálatú termékazonosító-sor: " + result.BuildResult.TransactionRowsWithMultipleProductMatchesCount
            + "\r\nÚj jelenlegi vonalkódjelöltek: " + result.BuildResult.NewTransactionBarcodeCount
            + "\r\nTermékhez kötve: " + result.BuildResult.LinkedTransactionBarcodeCount
            + "\r\nTöbbértelmű új vonalkód: " + result.BuildResult.UnresolvedTransactionBarcodeCount
            + "\r\nMár más termékhez tartozó vonalkód: " + result.BuildResult.ConflictingTransactionBarcodeCount
            + "\r\nEltérő nevű történeti termék: " + result.BuildResult.HistoricalProductNameMismatchCount
            + "\r\nKihagyott gyanús történeti beszállítókapcsolat: " + result.BuildResult.SkippedHistoricalSupplierLinkCount
            + (string.IsNullOrEmpty(result.BuildResult.KeszletertekFigyelmeztetes) ? "" : "\r\n\r\n" + result.BuildResult.KeszletertekFigyelmeztetes),
            "Adatbázis felépítve",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // The path is stored before DialogResult is set, because setting DialogResult closes the
        // window and the caller reads the property afterwards.
        AtveendoAdatbazisUt = result.DatabasePath;
        DialogResult = true;
    }

    /// <summary>
    /// Constructing the window performs the price analysis. When no prices were analysed, the
    /// dialog is skipped and the build continues. After OK, the same DataTable instance that was
    /// given to the window is saved, so anything the window changed in it is persisted.
    /// </summary>
    private bool AskSalesPriceRoundingDecisions()
    {
        var currentState = ImportApplicationService.Current.LoadCurrentState();
        if (currentState?.ProductTable == null)
        {
            return false;
        }

        var window = new ImportEladasiArElemzesWindow(currentState.ProductTable)
        {
            Owner = this
        };
        if (window.ElemzettArakSzama == 0)
        {
            return true;
        }

        if (window.ShowDialog() != true)
        {
            return false;
        }

        try
        {
            ImportApplicationService.Current.SaveAnalyzedProductTable(currentState.ProductTable);
            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "Az eladásiár-elemzés eredménye nem menthető.\r\n\r\n" + exception.Message,
                "Eladásiár-elemzés mentési hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// View-only use: the diagnostics are shown with continuation disabled, and the result is
    /// ignored.
    /// </summary>
    private void BtnTransactionDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        var diagnostics = ImportTranzakcioDiagnosztikaKezelo.Elemezz(
            ImportApplicationService.Current.LoadCurrentState());
        ShowTransactionDiagnostics(diagnostics, false);
    }

    private bool ShowTransactionDiagnostics(
        ImportTranzakcioDiagnosztikaEredmeny diagnostics,
        bool allowContinue)
    {
        var window = new ImportTranzakcioDiagnosztikaWindow(diagnostics, allowContinue)
        {
            Owner = this
        };
        var result = window.ShowDialog();

        // Elemzési nézetben csak megtekintettek. Előállításnál a „Mégse” nem
        // engedélyezi az adatbázis mentését, ezért a folyamat itt megáll.
        return !allowContinue || result == true;
    }

    /// <summary>
    /// Decides which products count as non-stock. When every product already carries an explicit
    /// stock-management flag, no dialog opens and any saved category keys are replaced by an empty
    /// list.
    /// </summary>
    private bool AskServiceCategoryDecisions()
    {
        var currentState = ImportApplicationService.Current.LoadCurrentState();
        if (currentState?.ProductTable == null)
        {
            return false;
        }

        // Ha a NaturaSoft már minden termékre explicit módon kitöltötte a
        // készletkezelési jelzőt, azt veszi figyelembe. A kategóriaválasztás
        // csak ennek hiányában marad tartalékként az ablakban.
        if (ImportProblemasTetelKezeles.HasCompleteExplicitStockManagement(currentState.ProductTable))
        {
            try
            {
                // Explicit NaturaSoft-készletkezelési jelzőnél nincs külön
                // kézi minősítés: a korábban elmentett logikai minősítések törlődnek.
                ImportApplicationService.Current.SaveServiceCategoryDecisions(Array.Empty<string>());
                return true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    this,
                    "A NaturaSoft készletkezelési jelölések nem menthetők.\r\n\r\n" + exception.Message,
                    "Készletkezelési jelölés mentési hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        // Otherwise the category window opens pre-filled with the saved keys; cancelling stops the
        // build without saving anything.
        var window = new KategoriaMinositoWindow(
            currentState.ProductTable,
            currentState.ServiceCategoryKeys)
        {
            Owner = this
        };

        if (window.ShowDialog() != true)
        {
            return false;
        }

        try
        {
            ImportApplicationService.Current.SaveServiceCategoryDecisions(
                window.GetSelectedServiceCategoryKeys());
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "A kategóriaminősítés nem menthető.\r\n\r\n" + exception.Message,
                "Kategóriaminősítés mentési hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reloads the state so the problem rows are computed with the category keys
    /// AskServiceCategoryDecisions has just saved; this method must therefore run after it. With no
    /// problem rows, an empty decision set is saved; otherwise the window's decisions are saved
    /// only on OK. Exceptions from the window or from saving are shown, and the build stops.
    /// </summary>
    private bool AskProblemProductDecisions()
    {
        var currentState = ImportApplicationService.Current.LoadCurrentState();
        if (currentState?.ProductTable == null)
        {
            return false;
        }

        var problemRows = ImportProblemasTetelKezeles.GetProblemRows(
            currentState.ProductTable,
            currentState.ServiceCategoryKeys,
            currentState.ProductProblemDecisions);

        try
        {
            if (problemRows.Count == 0)
            {
                // Ha nincs feloldatlan probléma, egy korábbi döntés sem maradhat érvényben.
                ImportApplicationService.Current.SaveProductProblemDecisions(new Dictionary<int, ImportProblemasTetelDontes>());
                return true;
            }

            var window = new ProblemasTetelDontoWindow(
                currentState.ProductTable,
                currentState.ServiceCategoryKeys,
                currentState.ProductProblemDecisions)
            {
                Owner = this
            };

            if (window.ShowDialog() != true)
            {
                return false;
            }

            ImportApplicationService.Current.SaveProductProblemDecisions(window.GetDecisions());
            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "A problémás tételek döntései nem menthetők.\r\n\r\n" + exception.Message,
                "Tételdöntések mentési hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Callback invoked by BuildCurrentDatabase with the transaction table. When there are no
    /// candidates, an empty case-insensitive dictionary lets the build continue without asking the
    /// user. When the dialog is cancelled, null is returned.
    /// </summary>
    private Dictionary<string, bool>? AskTwoWaySupplierPartnerDecisions(DataTable transactionTable)
    {
        var statistics = ImportAdatbazisEpito.GetTwoWaySupplierCandidatePartners(transactionTable);
        if (statistics.Count == 0)
        {
            // Ha nincs csak kétirányú kapcsolat, nem kell a felhasználót megszólítani.
            return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        var window = new BeszerzesiForrasDontoWindow(statistics)
        {
            Owner = this
        };

        if (window.ShowDialog() != true)
        {
            return null;
        }

        return window.GetDecisions();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Goes through OnClosing, so this is blocked as well while automatic loading is running.
        Close();
    }
}
