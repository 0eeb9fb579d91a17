/*
 * Hosts the interactive column-mapping import dialog and the profile-driven automatic import. On
 * load it reads the source with ImportForrasTablaKeszito.Olvas and gives the headers, rows and
 * suggested column choices to OszlopEgyeztetoNezet. The Import button turns the view's current
 * mapping into a table, saves it together with a new profile, and closes the dialog with
 * DialogResult true. ImportAutomaticallyAsync skips the UI and runs BetoltProfillal on a worker
 * thread using the profile passed to the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using LELTAR.Import.Models;
using LELTAR.Import.UI;

namespace LELTAR.Import;

/// <summary>
/// Egy importforrás (termék-, partner- vagy mozgáslista) betöltése oszlop-hozzárendeléssel.
/// A hozzárendelést az OszlopEgyeztetoNezet mutatja; a választás importprofilként elmentődik,
/// így a következő betöltés (ImportAutomaticallyAsync) kérdés nélkül futhat.
/// </summary>
public sealed class ImportWindow : Window
{
    private readonly string _sourceFilePath;
    private readonly ImportContentType _importType;
    private readonly ImportSourceProfile? _savedProfile;
    private readonly OszlopEgyeztetoNezet _oszlopEgyezteto = new();
    /// <summary>
    /// Set only by a successful Window_Loaded; it stays null when reading fails and the window
    /// closes, so the Import button then does nothing.
    /// </summary>
    private ImportForrasTablaKeszito.ForrasAdatok? _adatok;

    internal ImportWindow(string sourceFilePath, ImportContentType importType, ImportSourceProfile? savedProfile)
    {
        _sourceFilePath = sourceFilePath;
        _importType = importType;
        _savedProfile = savedProfile;

        Title = "Import: " + Path.GetFileName(sourceFilePath);
        Width = 1100;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var gombok = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // IsDefault and IsCancel make Enter trigger the import and Esc close the dialog without a
        // result; Mégse has no handler of its own.
        var btnImport = new Button { Content = "Importálás", MinWidth = 110, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var btnMegse = new Button { Content = "Mégse", MinWidth = 110, IsCancel = true };
        btnImport.Click += BtnImport_Click;
        gombok.Children.Add(btnImport);
        gombok.Children.Add(btnMegse);

        var keret = new DockPanel { Margin = new Thickness(10) };
        // The buttons must be docked and added before the matching view, because the last
        // DockPanel child fills the remaining space.
        DockPanel.SetDock(gombok, Dock.Bottom);
        keret.Children.Add(gombok);
        keret.Children.Add(_oszlopEgyezteto);
        Content = keret;

        Loaded += Window_Loaded;
    }

    internal Task<int> ImportAutomaticallyAsync()
    {
        // The service is read on the calling thread and captured, so the worker thread does not
        // touch ImportApplicationService.Current itself.
        var service = ImportApplicationService.Current;
        return Task.Run(() => ImportForrasTablaKeszito.BetoltProfillal(service, _sourceFilePath, _importType, _savedProfile));
    }

    /// <summary>
    /// Without a saved profile the source is assumed to have a header row.
    /// </summary>
    private bool HasHeader => _savedProfile?.HasHeader ?? true;

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _adatok = ImportForrasTablaKeszito.Olvas(_sourceFilePath, HasHeader, _savedProfile?.Delimiter);
        }
        catch (Exception exception)
        {
            ImportMessageBox.Show(this, "A forrásfájl nem olvasható.\r\n\r\n" + exception.Message, "Importhiba", MessageBoxImage.Error);
            Close();
            return;
        }

        var fejlecek = _adatok.Fejlecek;
        _oszlopEgyezteto.BeallitForrast(fejlecek, _adatok.Sorok);
        _oszlopEgyezteto.BeallitOszlopokat(
            ImportForrasTablaKeszito.CelMezok(_importType),
            fejlecek,
            celMezo =>
            {
                // Gives the initial choice per target field: 0 when nothing is saved, otherwise
                // the 1-based position of the saved header. A saved header missing from the file
                // gives -1 + 1 = 0, the same as nothing saved; e.g. a saved header found at index
                // 2 selects item 3. Unlike HozzarendelesProfilbol, no trimming is done here.
                var mentett = _savedProfile?.GetSourceHeader(celMezo);
                return mentett == null
                    ? 0
                    : Array.FindIndex(fejlecek, fejlec => string.Equals(fejlec, mentett, StringComparison.OrdinalIgnoreCase)) + 1;
            },
            (celMezo, fejlec) => ImportForrasTablaKeszito.AutomatikusEgyezes(_importType, celMezo, fejlec, fejlecek));
    }

    private void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        if (_adatok == null)
        {
            return;
        }

        var hozzarendeles = _oszlopEgyezteto.Hozzarendelesek();
        // An empty mapping, or one where every field is null, is rejected before anything is
        // saved.
        if (hozzarendeles.Values.All(index => !index.HasValue))
        {
            ImportMessageBox.Show(this, "Legalább egy oszlopot hozzá kell rendelni.", "Oszlop-hozzárendelés", MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The table is saved before the profile; if the profile save fails, the table is
            // already stored and the window stays open.
            var tabla = ImportForrasTablaKeszito.KeszitTablat(_importType, _adatok.Sorok, hozzarendeles);
            ImportApplicationService.Current.SaveImportedTable(_importType, tabla, _sourceFilePath);
            ImportApplicationService.Current.SaveImportProfile(ImportForrasTablaKeszito.KeszitProfilt(
                _importType,
                _sourceFilePath,
                HasHeader,
                _adatok.Elvalaszto,
                _adatok.Fejlecek,
                hozzarendeles));
        }
        catch (Exception exception)
        {
            ImportMessageBox.Show(this, "Az import nem menthető.\r\n\r\n" + exception.Message, "Importhiba", MessageBoxImage.Error);
            return;
        }

        // Setting DialogResult closes the modal dialog and reports success to the caller.
        DialogResult = true;
    }
}
