/*
 * Lets the user choose Windows print queues for delivery notes, invoices and receipts, plus any
 * number of label printer rows. Each label printer also has a profile showing raster class,
 * measured DPI, insets and measured whitespace. Every user change is written straight away through
 * NyomtatoBeallitasTarolo.Ment, using the shared beallitasok object that AktualisBeallitasok fills
 * from the controls. Three fields tie the code together: cimkeNyomtatoCombo marks the current
 * label row, kepessegLekerdezes invalidates background capability queries, and
 * betoltesBefejezodott mutes change handlers while the code sets selections itself. Loaded must
 * run first, because it fills the lists, builds the rows and only then sets the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Printing;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    public partial class NyomtatoBeallitasWindow : Window
    {
        /// <summary>
        /// Always the first entry of each printer list. MentendoNev saves it as an empty string,
        /// and CimkeNyomtatoAzonossag maps it to the real default queue name for label rows.
        /// </summary>
        private const string AlapertelmezettNyomtato = "Alapértelmezett Windows-nyomtató";
        /// <summary>
        /// Set in Loaded from the print server's default queue. It stays empty when there is no
        /// default queue, and the placeholder then resolves to an empty name.
        /// </summary>
        private string windowsAlapertelmezettNyomtatoNev = "";
        /// <summary>
        /// Windows name returned by the last capability query. KivalasztottProfil falls back to it
        /// when the current row's name is blank. It is cleared whenever the current label row
        /// changes.
        /// </summary>
        private string feloldottCimkeNyomtatoNev = "";
        /// <summary>
        /// Request counter. Each increment makes any FrissitCimkeKepessegeket call still awaiting
        /// its query drop its result.
        /// </summary>
        private int kepessegLekerdezes;
        /// <summary>
        /// One combo per label row, in display order. Each combo's Tag holds that row's properties
        /// button, and the button's Tag points back to the combo.
        /// </summary>
        private readonly List<ComboBox> cimkeValasztok = new();
        /// <summary>
        /// AktualisBeallitasok writes this list back into beallitasok.CimkeKalibraciok, so entries
        /// changed here reach the store on the next save.
        /// </summary>
        private List<CimkeKalibracio> kalibraciok = new();
        /// <summary>
        /// Non-null while a calibration window is open.
        /// </summary>
        private CimkeKalibracioWindow? kalibracioAblak;
        private NyomtatoBeallitasok beallitasok = new();
        /// <summary>
        /// False during Loaded and while refresh methods set selections in code, so the selection
        /// and checked handlers return without saving.
        /// </summary>
        private bool betoltesBefejezodott;
        /// <summary>
        /// The label row whose profile is shown and queried. It can become null when no row has a
        /// selection.
        /// </summary>
        private ComboBox? cimkeNyomtatoCombo;
        private Button? cimkeTulajdonsagokGomb;
        /// <summary>
        /// Full item list shared by label combos. FrissitCimkeListaKijelzest later gives each combo
        /// its own filtered copy.
        /// </summary>
        private List<CimkeNyomtatoListaElem> cimkeNyomtatoLista = new();

        internal NyomtatoBeallitasWindow()
        {
            InitializeComponent();
            // Fixed raster class choices. FrissitProfilMezoket selects nothing when a profile's
            // value is not one of these.
            cimkeRaszterOsztalyCombo.ItemsSource = new[] { 200, 300, 600 };
            Loaded += NyomtatoBeallitasWindow_Loaded;
            // Bumping the counter on close stops a query that finishes later from writing to this
            // window.
            Closed += (_, _) => kepessegLekerdezes++;
        }

        /// <summary>
        /// Opens a calibration window seeded with a 30 × 15 record that carries the current
        /// profile's insets and measurements. When that window closes with a result, the result is
        /// stored both on disk and in memory.
        /// </summary>
        private void Probaloves_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only one calibration window at a time; a second click brings the open one to the
                // front.
                if (kalibracioAblak != null)
                {
                    kalibracioAblak.Activate();
                    return;
                }

                var nev = KivalasztottCimkeNyomtatoNev();
                if (string.IsNullOrWhiteSpace(nev))
                {
                    // The name is blank when no row is selected or the placeholder resolved to an
                    // empty default name, so the default queue is asked for directly here.
                    using var alapertelmezett = LocalPrintServer.GetDefaultPrintQueue();
                    nev = alapertelmezett.FullName;
                }

                // With no profile, the insets start at 0 and the whitespace measurements stay
                // null.
                var profil = KivalasztottProfil();
                var ablak = new CimkeKalibracioWindow(nev, null, new[]
                {
                    new CimkeKalibracio
                    {
                        Nyomtato = nev,
                        Szelesseg = 30M,
                        Magassag = 15M,
                        BalBehuzas = profil?.BalBehuzas ?? 0,
                        FelsoBehuzas = profil?.FelsoBehuzas ?? 0,
                        JobbBehuzas = profil?.JobbBehuzas ?? 0,
                        AlsoBehuzas = profil?.AlsoBehuzas ?? 0,
                        BalUresHelyMm = profil?.BalUresHelyMm,
                        JobbUresHelyMm = profil?.JobbUresHelyMm,
                        FelsoUresHelyMm = profil?.FelsoUresHelyMm,
                        AlsoUresHelyMm = profil?.AlsoUresHelyMm
                    }
                })
                {
                    // The calibration window takes this window's owner when there is one,
                    // otherwise this window.
                    Owner = Owner ?? this
                };
                TulajdonosonBeluliAblakKezelo.Beallit(ablak, true);
                kalibracioAblak = ablak;
                // The reference is cleared first, so a new calibration window can be opened even
                // if the save below throws.
                ablak.Closed += (_, _) =>
                {
                    kalibracioAblak = null;
                    try
                    {
                        if (ablak.Eredmeny == null) return;

                        var beallitasok = NyomtatoBeallitasTarolo.Betolt();
                        // The stored list may be null, so an empty one is created before it is
                        // updated.
                        beallitasok.CimkeKalibraciok ??= new List<CimkeKalibracio>();
                        FrissitKalibraciot(beallitasok.CimkeKalibraciok, ablak.Eredmeny);
                        FrissitProfilTeruletet(beallitasok, ablak.Eredmeny);
                        NyomtatoBeallitasTarolo.Ment(beallitasok);

                        FrissitKalibraciot(kalibraciok, ablak.Eredmeny);
                        this.beallitasok = beallitasok;
                        // The window may already be closed when the calibration window closes; in
                        // that case only the data is updated, not the fields.
                        if (IsLoaded)
                            FrissitProfilMezoket();
                    }
                    catch (Exception ex)
                    {
                        // No owner is passed here, because this window may already be closed.
                        HangtalanMessageBox.Show(ex.Message, "Címkekalibrálás", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };
                ablak.Show();
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(this, ex.Message, "Címkekalibrálás", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Keeps one calibration per printer. Every entry whose Nyomtato matches ignoring case is
        /// removed, and the new one is appended at the end. For example, [A, b, C] updated with "B"
        /// becomes [A, C, B]. Null entries are left in place.
        /// </summary>
        internal static void FrissitKalibraciot(List<CimkeKalibracio> lista, CimkeKalibracio uj)
        {
            if (lista == null) throw new ArgumentNullException(nameof(lista));
            if (uj == null) throw new ArgumentNullException(nameof(uj));
            lista.RemoveAll(p => p != null && string.Equals(p.Nyomtato, uj.Nyomtato, StringComparison.OrdinalIgnoreCase));
            lista.Add(uj);
        }

        /// <summary>
        /// Copies the four insets and four whitespace measurements onto the first profile whose
        /// Windows name matches the calibration's printer, ignoring case. Width and height are not
        /// copied. Returns false and changes nothing when there is no such profile or the profile
        /// list is null.
        /// </summary>
        internal static bool FrissitProfilTeruletet(NyomtatoBeallitasok beallitasok, CimkeKalibracio kalibracio)
        {
            var profil = beallitasok.CimkeNyomtatoProfilok?.FirstOrDefault(p => string.Equals(p.WindowsNyomtatoNev, kalibracio.Nyomtato, StringComparison.OrdinalIgnoreCase));
            if (profil == null) return false;
            profil.BalBehuzas = kalibracio.BalBehuzas;
            profil.FelsoBehuzas = kalibracio.FelsoBehuzas;
            profil.JobbBehuzas = kalibracio.JobbBehuzas;
            profil.AlsoBehuzas = kalibracio.AlsoBehuzas;
            profil.BalUresHelyMm = kalibracio.BalUresHelyMm;
            profil.JobbUresHelyMm = kalibracio.JobbUresHelyMm;
            profil.FelsoUresHelyMm = kalibracio.FelsoUresHelyMm;
            profil.AlsoUresHelyMm = kalibracio.AlsoUresHelyMm;
            return true;
        }

        /// <summary>
        /// The request number, name and target combo are captured before the await. The query runs
        /// on the thread pool, and the rest resumes on the UI thread.
        /// </summary>
        private async void FrissitCimkeKepessegeket()
        {
            var keres = ++kepessegLekerdezes;
            var nev = KivalasztottCimkeNyomtatoNev();
            var celValaszto = cimkeNyomtatoCombo;

            cimkeKepessegekSzoveg.Text = "";
            try
            {
                var adatok = await Task.Run(() => CimkeNyomtatoKepessegek.LekerdezAdatok(nev));
                // The result is dropped if another request has started or the current row has
                // changed meanwhile.
                if (keres != kepessegLekerdezes || !ReferenceEquals(celValaszto, cimkeNyomtatoCombo)) return;

                cimkeKepessegekSzoveg.Text = adatok.Szoveg;
                feloldottCimkeNyomtatoNev = adatok.WindowsNyomtatoNev;
                // May add or update a profile and save; exceptions thrown there land in the catch
                // below.
                ProfilJavaslatotFelveszHaSzukseges(adatok.WindowsNyomtatoNev, adatok.DpiX, adatok.DpiY);
                FrissitProfilMezoket();
            }
            catch (Exception exception)
            {
                // The error is shown only if no newer request has started.
                if (keres == kepessegLekerdezes)
                    cimkeKepessegekSzoveg.Text = "A címkenyomtató adatai nem kérdezhetők le: " + exception.Message;
            }
        }

        /// <summary>
        /// Builds the printer lists, loads the settings, creates one label row per saved label
        /// printer, restores every selection, and then enables saving.
        /// </summary>
        private void NyomtatoBeallitasWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The placeholder stays first; installed queues follow, sorted by current culture
                // ignoring case.
                var nevek = new List<string> { AlapertelmezettNyomtato };
                using (var nyomtatokiszolgalo = new LocalPrintServer())
                {
                    windowsAlapertelmezettNyomtatoNev = nyomtatokiszolgalo.DefaultPrintQueue?.FullName ?? "";
                    nevek.AddRange(nyomtatokiszolgalo.GetPrintQueues()
                        .Select(nyomtato => nyomtato.FullName)
                        .OrderBy(nev => nev, StringComparer.CurrentCultureIgnoreCase));
                }

                szallitolevelNyomtatoCombo.ItemsSource = nevek;
                szamlaNyomtatoCombo.ItemsSource = nevek;
                blokkNyomtatoCombo.ItemsSource = nevek;
                beallitasok = NyomtatoBeallitasTarolo.Betolt();
                kalibraciok = beallitasok.CimkeKalibraciok ?? new List<CimkeKalibracio>();
                // When no assignment list was saved, one is built from CimkeNyomtato followed by
                // each profile's Windows name. Blank entries are filtered out next.
                var cimkeHozzarendelesek = beallitasok.CimkeNyomtatoHozzarendelesek
                    ?? beallitasok.CimkeNyomtatoProfilok.Select(x => x.WindowsNyomtatoNev).Prepend(beallitasok.CimkeNyomtato).ToList();
                // The placeholder is resolved to the real default name, then duplicates are
                // removed ignoring case.
                var mentettCimkeNyomtatok = cimkeHozzarendelesek
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(CimkeNyomtatoAzonossag)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Saved label printers that are no longer installed are still added to the list,
                // so their rows keep showing them.
                FrissitCimkeNyomtatoListat(nevek.Concat(mentettCimkeNyomtatok).Distinct(StringComparer.OrdinalIgnoreCase));
                // Each named row becomes the current row as it is added, so the last saved printer
                // ends up current.
                foreach (var cimkeNyomtato in mentettCimkeNyomtatok)
                    HozzaadCimkeNyomtatoSort(cimkeNyomtato);
                // At least one row is kept, even if it is empty.
                if (cimkeValasztok.Count == 0)
                    HozzaadCimkeNyomtatoSort(null);

                // A saved name that is empty, or not found in the list by exact case-sensitive
                // comparison, falls back to the placeholder.
                BeallitKivalasztast(szallitolevelNyomtatoCombo, beallitasok.SzallitolevelNyomtato, nevek);
                BeallitKivalasztast(szamlaNyomtatoCombo, beallitasok.SzamlaNyomtato, nevek);
                BeallitKivalasztast(blokkNyomtatoCombo, beallitasok.BlokkNyomtato, nevek);
                // The row showing the saved active label printer is preferred as current; if no
                // row shows it, the current row is kept.
                if (!string.IsNullOrWhiteSpace(beallitasok.CimkeNyomtato))
                {
                    cimkeNyomtatoCombo = cimkeValasztok.FirstOrDefault(x => string.Equals(x.SelectedValue as string, beallitasok.CimkeNyomtato, StringComparison.OrdinalIgnoreCase)) ?? cimkeNyomtatoCombo;
                    cimkeTulajdonsagokGomb = (Button?)cimkeNyomtatoCombo.Tag;
                }
                // Restricts each combo so a printer chosen in one row is not offered in another.
                FrissitCimkeListaKijelzest();
                // Set only after every selection is in place, so none of them triggered a save.
                betoltesBefejezodott = true;
                FrissitProfilMezoket();
                // A capability query starts only when the current row has a printer.
                if (cimkeNyomtatoCombo.SelectedValue != null)
                    FrissitCimkeKepessegeket();
            }
            catch (Exception exception)
            {
                HangtalanMessageBox.Show(this,
                    "A telepített nyomtatók nem olvashatók be:\r\n\r\n" + exception.Message,
                    "Nyomtatók beállítása",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Any load failure closes the window after the message.
                Close();
            }
        }

        private static void BeallitKivalasztast(ComboBox combo, string? mentettNev, IList<string> nyomtatok)
        {
            combo.SelectedItem = !string.IsNullOrWhiteSpace(mentettNev) && nyomtatok.Contains(mentettNev) ? mentettNev : AlapertelmezettNyomtato;
        }

        /// <summary>
        /// Shared by the three document combos, and also called by the label handler. Each change
        /// saves the whole settings object.
        /// </summary>
        private void NyomtatoValasztas_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!betoltesBefejezodott) return;
            try
            {
                NyomtatoBeallitasTarolo.Ment(AktualisBeallitasok());
            }
            catch (Exception exception)
            {
                HangtalanMessageBox.Show(this,
                    "A nyomtatóbeállítások nem menthetők:\r\n\r\n" + exception.Message,
                    "Nyomtatók beállítása",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the shared beallitasok object from the controls and returns that same instance,
        /// not a copy.
        /// </summary>
        private NyomtatoBeallitasok AktualisBeallitasok()
        {
            beallitasok.SzallitolevelNyomtato = MentendoNev(szallitolevelNyomtatoCombo.SelectedItem);
            beallitasok.SzamlaNyomtato = MentendoNev(szamlaNyomtatoCombo.SelectedItem);
            beallitasok.BlokkNyomtato = MentendoNev(blokkNyomtatoCombo.SelectedItem);
            beallitasok.CimkeKalibraciok = kalibraciok;
            // Assignments follow row order with names resolved and duplicates removed. For
            // example, rows [placeholder, "P1"] with default "P1" give ["P1"].
            beallitasok.CimkeNyomtatoHozzarendelesek = cimkeValasztok
                .Select(x => x.SelectedValue as string)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(CimkeNyomtatoAzonossag)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // If the active label printer is no longer assigned, the first assignment takes its
            // place, or "" when there are none. All profiles are then deactivated, and the profile
            // matching the new printer, if one exists, is activated.
            if (!beallitasok.CimkeNyomtatoHozzarendelesek.Contains(beallitasok.CimkeNyomtato, StringComparer.OrdinalIgnoreCase))
            {
                beallitasok.CimkeNyomtato = beallitasok.CimkeNyomtatoHozzarendelesek.FirstOrDefault() ?? "";
                beallitasok.AktivCimkeNyomtatoProfilAzonosito = null;
                foreach (var profil in beallitasok.CimkeNyomtatoProfilok)
                    profil.Aktiv = false;
                var aktiv = beallitasok.CimkeNyomtatoProfilok.FirstOrDefault(p => string.Equals(p.WindowsNyomtatoNev, beallitasok.CimkeNyomtato, StringComparison.OrdinalIgnoreCase));
                if (aktiv != null)
                    CimkeNyomtatoProfilKezelo.Aktival(beallitasok, aktiv.Azonosito);
            }
            return beallitasok;
        }

        /// <summary>
        /// Finds the profile by the current row's resolved name, or by the last queried name when
        /// that is blank. Returns null when there is no match or no profile list.
        /// </summary>
        private CimkeNyomtatoProfil? KivalasztottProfil()
        {
            var nev = KivalasztottCimkeNyomtatoNev();
            if (string.IsNullOrWhiteSpace(nev)) nev = feloldottCimkeNyomtatoNev;
            return beallitasok.CimkeNyomtatoProfilok?.FirstOrDefault(p => string.Equals(p.WindowsNyomtatoNev, nev, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns "" when there is no current row or it has no selection.
        /// </summary>
        private string KivalasztottCimkeNyomtatoNev()
        {
            var nev = cimkeNyomtatoCombo?.SelectedValue as string ?? "";
            return CimkeNyomtatoAzonossag(nev);
        }

        /// <summary>
        /// The entry whose name matches the active profile's Windows name gets the " -
        /// Alapértelmezett" display suffix. For example, with active profile "P1", the entry shows
        /// "P1 - Alapértelmezett".
        /// </summary>
        private void FrissitCimkeNyomtatoListat(IEnumerable<string> nyomtatok)
        {
            var aktiv = CimkeNyomtatoProfilKezelo.AktivProfil(beallitasok);
            cimkeNyomtatoLista = nyomtatok
                .Select(nev => new CimkeNyomtatoListaElem
                {
                    NyomtatoNev = nev,
                    MegjelenitettNev = aktiv != null && string.Equals(aktiv.WindowsNyomtatoNev, nev, StringComparison.OrdinalIgnoreCase)
                        ? nev + " - Alapértelmezett"
                        : nev
                })
                .ToList();
        }

        /// <summary>
        /// Selections are captured into a dictionary first, because replacing ItemsSource can reset
        /// a combo's SelectedValue. The flag is cleared so those resets trigger no saves, then
        /// restored to its earlier value.
        /// </summary>
        private void FrissitCimkeListaKijelzest()
        {
            var regiBetoltesAllapot = betoltesBefejezodott;
            betoltesBefejezodott = false;
            FrissitCimkeNyomtatoListat(cimkeNyomtatoLista.Select(x => x.NyomtatoNev));
            var kivalasztasok = cimkeValasztok.ToDictionary(x => x, x => x.SelectedValue as string);
            foreach (var combo in cimkeValasztok)
            {
                var nev = kivalasztasok[combo];
                var foglaltNevek = cimkeValasztok.Where(x => !ReferenceEquals(x, combo))
                    .Select(x => kivalasztasok[x])
                    .Where(x => x != null)
                    .Select(CimkeNyomtatoAzonossag)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Names chosen in other rows are compared after resolution, so the placeholder and
                // the real default name count as the same printer. The row's own selection is
                // always kept in its list.
                var lista = cimkeNyomtatoLista.Where(x => string.Equals(x.NyomtatoNev, nev, StringComparison.OrdinalIgnoreCase) || !foglaltNevek.Contains(CimkeNyomtatoAzonossag(x.NyomtatoNev))).ToList();
                combo.ItemsSource = lista;
                // If the earlier selection is not in the new list, the selection becomes null.
                combo.SelectedItem = lista.FirstOrDefault(x => string.Equals(x.NyomtatoNev, nev, StringComparison.OrdinalIgnoreCase));
                var tulajdonsagok = (Button?)combo.Tag;
                // Empty rows hide their properties button.
                if (tulajdonsagok != null) tulajdonsagok.Visibility = combo.SelectedValue == null ? Visibility.Collapsed : Visibility.Visible;
            }
            betoltesBefejezodott = regiBetoltesAllapot;
        }

        /// <summary>
        /// Only an exact ordinal match of the placeholder is replaced; every other name is returned
        /// unchanged.
        /// </summary>
        private string CimkeNyomtatoAzonossag(string nev)
        {
            return string.Equals(nev, AlapertelmezettNyomtato, StringComparison.Ordinal)
                ? windowsAlapertelmezettNyomtatoNev
                : nev;
        }

        /// <summary>
        /// The row whose combo changed becomes the current row.
        /// </summary>
        private void CimkeNyomtatoValasztas_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!betoltesBefejezodott) return;
            cimkeNyomtatoCombo = (ComboBox)sender;
            cimkeTulajdonsagokGomb = (Button?)cimkeNyomtatoCombo.Tag;
            if (cimkeTulajdonsagokGomb != null)
                cimkeTulajdonsagokGomb.Visibility = cimkeNyomtatoCombo.SelectedValue == null ? Visibility.Collapsed : Visibility.Visible;
            FrissitCimkeListaKijelzest();
            // If the refresh cleared this row, the first row that still has a selection becomes
            // current; this may be none.
            if (cimkeNyomtatoCombo.SelectedValue == null)
            {
                cimkeNyomtatoCombo = cimkeValasztok.FirstOrDefault(x => x.SelectedValue != null);
                cimkeTulajdonsagokGomb = (Button?)cimkeNyomtatoCombo?.Tag;
            }
            // Pending queries are invalidated and the old results cleared before the fields are
            // redrawn.
            kepessegLekerdezes++;
            feloldottCimkeNyomtatoNev = "";
            cimkeKepessegekSzoveg.Text = "";
            FrissitProfilMezoket();
            // The flag is true again here, so the shared handler saves.
            NyomtatoValasztas_SelectionChanged(sender, e);
            if (cimkeNyomtatoCombo?.SelectedValue != null)
                FrissitCimkeKepessegeket();
        }

        /// <summary>
        /// The clicked button's combo becomes the current row. FrissitProfilMezoket then resets
        /// every highlight, so this button stays highlighted only if the row has a profile.
        /// </summary>
        private void CimkeTulajdonsagok_Click(object sender, RoutedEventArgs e)
        {
            kepessegLekerdezes++;
            cimkeTulajdonsagokGomb = (Button)sender;
            cimkeNyomtatoCombo = (ComboBox)cimkeTulajdonsagokGomb.Tag;
            UiMegjelenesiAllapot.SetKijelolt(cimkeTulajdonsagokGomb, true);
            FrissitProfilMezoket();
            if (!string.IsNullOrWhiteSpace(KivalasztottCimkeNyomtatoNev()))
                FrissitCimkeKepessegeket();
        }

        /// <summary>
        /// A new empty row is added only when every existing row has a selection, so there is never
        /// more than one blank row.
        /// </summary>
        private void UjCimkeNyomtatoHozzaadas_Click(object sender, RoutedEventArgs e)
        {
            if (cimkeValasztok.Any(x => x.SelectedValue == null)) return;
            HozzaadCimkeNyomtatoSort(null);
            FrissitCimkeListaKijelzest();
        }

        /// <summary>
        /// Builds a three-column row: combo, properties button, and delete button. The initial
        /// selection is set before SelectionChanged is attached, so building the row does not fire
        /// the handler. The row becomes current when there is no current row yet or when it is
        /// named.
        /// </summary>
        private void HozzaadCimkeNyomtatoSort(string? nev)
        {
            var sor = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            sor.ColumnDefinitions.Add(new ColumnDefinition());
            sor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Starts on the shared full list; a null or unknown name selects nothing.
            var combo = new ComboBox { MinHeight = 32, ItemsSource = cimkeNyomtatoLista, DisplayMemberPath = "MegjelenitettNev", SelectedValuePath = "NyomtatoNev", SelectedItem = cimkeNyomtatoLista.FirstOrDefault(x => string.Equals(x.NyomtatoNev, nev, StringComparison.OrdinalIgnoreCase)) };
            var tulajdonsagok = new Button { Content = "Tulajdonságok", MinWidth = 116, MinHeight = 32, Margin = new Thickness(8, 0, 0, 0), Tag = combo, Visibility = string.IsNullOrWhiteSpace(nev) ? Visibility.Collapsed : Visibility.Visible };
            tulajdonsagok.SetResourceReference(StyleProperty, "UiValasztoGombSzinStilus");
            combo.Tag = tulajdonsagok;
            combo.SelectionChanged += CimkeNyomtatoValasztas_SelectionChanged;
            tulajdonsagok.Click += CimkeTulajdonsagok_Click;
            Grid.SetColumn(tulajdonsagok, 1);
            var torles = new Button { Content = "×", ToolTip = "Címkenyomtató eltávolítása", MinWidth = 32, MinHeight = 32, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Tag = combo };
            torles.Click += CimkeNyomtatoEltavolitas_Click;
            Grid.SetColumn(torles, 2);
            sor.Children.Add(combo);
            sor.Children.Add(tulajdonsagok);
            sor.Children.Add(torles);
            cimkeNyomtatoSorok.Children.Add(sor);
            cimkeValasztok.Add(combo);
            if (cimkeNyomtatoCombo == null || !string.IsNullOrWhiteSpace(nev))
            {
                cimkeNyomtatoCombo = combo;
                cimkeTulajdonsagokGomb = tulajdonsagok;
            }
        }

        private void CimkeNyomtatoEltavolitas_Click(object sender, RoutedEventArgs e)
        {
            // The delete button's Tag is its row's combo, and the combo's Parent is the row grid
            // that gets removed.
            var combo = (ComboBox)((Button)sender).Tag;
            try
            {
                var aktualisTorlodik = ReferenceEquals(combo, cimkeNyomtatoCombo);
                cimkeNyomtatoSorok.Children.Remove(((FrameworkElement)combo.Parent));
                cimkeValasztok.Remove(combo);
                // When the current row is removed, the first row that still has a selection takes
                // over, and the old query state is cleared.
                if (aktualisTorlodik)
                {
                    kepessegLekerdezes++;
                    cimkeNyomtatoCombo = cimkeValasztok.FirstOrDefault(x => x.SelectedValue != null);
                    cimkeTulajdonsagokGomb = (Button?)cimkeNyomtatoCombo?.Tag;
                    feloldottCimkeNyomtatoNev = "";
                    cimkeKepessegekSzoveg.Text = "";
                }
                // Keeps one row on screen even after the last one is deleted.
                if (cimkeValasztok.Count == 0)
                    HozzaadCimkeNyomtatoSort(null);
                // Saves before refreshing the display; AktualisBeallitasok may move the active
                // printer to another row.
                NyomtatoBeallitasTarolo.Ment(AktualisBeallitasok());
                FrissitCimkeListaKijelzest();
                FrissitProfilMezoket();
                if (aktualisTorlodik && cimkeNyomtatoCombo?.SelectedValue != null)
                    FrissitCimkeKepessegeket();
            }
            catch (Exception exception)
            {
                HangtalanMessageBox.Show(this, exception.Message, "Címkenyomtató eltávolítása", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Makes the current row's profile the active one and its printer the active label printer.
        /// The save and list refresh then add the " - Alapértelmezett" suffix to it.
        /// </summary>
        private void CimkeProfilAktiv_Checked(object sender, RoutedEventArgs e)
        {
            if (!betoltesBefejezodott) return;
            var profil = KivalasztottProfil();
            if (profil == null) return;
            CimkeNyomtatoProfilKezelo.Aktival(beallitasok, profil.Azonosito);
            beallitasok.CimkeNyomtato = profil.WindowsNyomtatoNev;
            try
            {
                NyomtatoBeallitasTarolo.Ment(AktualisBeallitasok());
                FrissitCimkeListaKijelzest();
            }
            catch (Exception exception)
            {
                HangtalanMessageBox.Show(this, exception.Message, "Címkenyomtató-profil", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs after a capability query. If Javasol returns null, nothing changes. With no
        /// existing profile, the suggestion becomes the profile, gets any older calibration
        /// applied, and is added. An existing profile gets the measured DPI, takes the suggested
        /// raster class only when its own is 0 or less, and gets the older calibration applied.
        /// Exceptions are not caught here.
        /// </summary>
        private void ProfilJavaslatotFelveszHaSzukseges(string nev, int dpiX, int dpiY)
        {
            var javaslat = CimkeNyomtatoProfilKezelo.Javasol(nev, dpiX, dpiY);
            if (javaslat == null) return;
            var meglevo = KivalasztottProfil();
            if (meglevo == null)
            {
                meglevo = javaslat;
                NyomtatoBeallitasMigracioKezelo.AlkalmazRegiKalibraciot(meglevo, kalibraciok);
                CimkeNyomtatoProfilKezelo.Hozzaad(beallitasok, meglevo);
            }
            else
            {
                meglevo.TenylegesDpiX = dpiX;
                meglevo.TenylegesDpiY = dpiY;
                if (meglevo.RaszterOsztalyDpi <= 0) meglevo.RaszterOsztalyDpi = javaslat.RaszterOsztalyDpi;
                NyomtatoBeallitasMigracioKezelo.AlkalmazRegiKalibraciot(meglevo, kalibraciok);
            }
            // The first profile seen becomes active only when no profile is active yet.
            if (beallitasok.AktivCimkeNyomtatoProfilAzonosito == null)
                CimkeNyomtatoProfilKezelo.Aktival(beallitasok, meglevo.Azonosito);
            NyomtatoBeallitasTarolo.Ment(AktualisBeallitasok());
            FrissitCimkeListaKijelzest();
        }

        /// <summary>
        /// The flag is cleared so that setting the combo and radio button does not trigger the save
        /// handlers.
        /// </summary>
        private void FrissitProfilMezoket()
        {
            var regiBetoltesAllapot = betoltesBefejezodott;
            betoltesBefejezodott = false;
            var profil = KivalasztottProfil();
            // The combo's items are boxed ints, so a matching value selects its entry, while null
            // or an unlisted value clears the selection.
            cimkeRaszterOsztalyCombo.SelectedItem = profil?.RaszterOsztalyDpi;
            cimkeTenylegesDpiText.Text = profil == null ? "–" : $"{profil.TenylegesDpiX} × {profil.TenylegesDpiY}";
            FrissitTeruletKijelzest(profil);
            cimkeProfilAktivRadio.IsChecked = profil?.Aktiv ?? false;
            foreach (var combo in cimkeValasztok)
                UiMegjelenesiAllapot.SetKijelolt((Button)combo.Tag, ReferenceEquals(combo, cimkeNyomtatoCombo) && profil != null);
            var profilMegvan = profil != null;
            cimkeTulajdonsagPanel.Visibility = profilMegvan ? Visibility.Visible : Visibility.Collapsed;
            // Calibration is allowed whenever the current row has a printer, even without a
            // profile.
            cimkeKalibralasGomb.IsEnabled = cimkeNyomtatoCombo?.SelectedValue != null;
            cimkeRaszterOsztalyCombo.IsEnabled = profilMegvan;
            cimkeProfilAktivRadio.IsEnabled = profilMegvan;
            betoltesBefejezodott = regiBetoltesAllapot;
        }

        /// <summary>
        /// Copies the chosen raster class into the current profile and saves. Changes made in code
        /// are skipped by the flag check.
        /// </summary>
        private void CimkeProfilMezo_Valtozott(object sender, RoutedEventArgs e)
        {
            if (!betoltesBefejezodott) return;
            var profil = KivalasztottProfil();
            if (profil == null) return;
            if (cimkeRaszterOsztalyCombo.SelectedItem is int dpi) profil.RaszterOsztalyDpi = dpi;
            FrissitTeruletKijelzest(profil);
            try
            {
                NyomtatoBeallitasTarolo.Ment(AktualisBeallitasok());
            }
            catch (Exception exception)
            {
                HangtalanMessageBox.Show(this, exception.Message, "Címkenyomtató-profil", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows "–" for every field without a profile, and "nincs mérés" for each missing
        /// measurement.
        /// </summary>
        private void FrissitTeruletKijelzest(CimkeNyomtatoProfil? profil)
        {
            cimkeOffsetXText.Text = profil == null ? "–" : $"{profil.BalBehuzas} / {profil.JobbBehuzas} pont";
            cimkeOffsetYText.Text = profil == null ? "–" : $"{profil.FelsoBehuzas} / {profil.AlsoBehuzas} pont (+2 körben)";
            cimkeUresHelyText.Text = profil == null
                ? "–"
                : $"Mért üres hely (bal / jobb): {profil.BalUresHelyMm?.ToString() ?? "nincs mérés"} / {profil.JobbUresHelyMm?.ToString() ?? "nincs mérés"} mm\nMért üres hely (felső / alsó): {profil.FelsoUresHelyMm?.ToString() ?? "nincs mérés"} / {profil.AlsoUresHelyMm?.ToString() ?? "nincs mérés"} mm";
        }

        /// <summary>
        /// Both null and the placeholder become "", so the store never holds the placeholder text.
        /// </summary>
        private static string MentendoNev(object? kivalasztott)
        {
            var nev = kivalasztott?.ToString() ?? "";
            return string.Equals(nev, AlapertelmezettNyomtato, StringComparison.Ordinal) ? "" : nev;
        }

        private void Bezaras_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// NyomtatoNev is what label combos select through SelectedValuePath; MegjelenitettNev is
        /// what they display.
        /// </summary>
        private sealed class CimkeNyomtatoListaElem
        {
            public string NyomtatoNev { get; set; } = "";
            public string MegjelenitettNev { get; set; } = "";
        }
    }
}
