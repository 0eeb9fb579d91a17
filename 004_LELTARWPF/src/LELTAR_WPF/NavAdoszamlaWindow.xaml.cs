/*
 * Runs a WPF window that lets the user activate, scope and clear a NAV M2M connection held by
 * NavAdozoApiLekerdezo, then view saved or freshly queried account statements. A one-second timer
 * re-reads the stored profile through ProfilBetoltese and closes the window as soon as aktivCeg
 * reports false; if the profile changes, running work is cancelled and the list is emptied.
 * Activation, scope saving, deletion and statement loading all go through FuttatAsync, which
 * allows one operation at a time, keeps its token source in folyamat and re-reads the profile when
 * done. Background work runs on Task.Run with control values captured first, and UI updates after
 * each await are gated by Elo.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class NavAdoszamlaWindow : Window
    {
        /// <summary>
        /// Bound to the statement list; only touched on the UI thread, and rebuilt or replaced item
        /// by item by KivonatokatBetoltAsync.
        /// </summary>
        private readonly ObservableCollection<NavAdoszamlaNezetAdat> adatok = new();
        private readonly NavAdozoApiLekerdezo szolgaltatas;
        /// <summary>
        /// Polled by the timer, by FuttatAsync and by Elo; once it returns false the window closes
        /// and pending results are discarded.
        /// </summary>
        private readonly Func<bool> aktivCeg;
        private readonly NavKornyezet kornyezet;
        /// <summary>
        /// Profile last read from the service; null means no activated connection, which disables
        /// searching and scope saving.
        /// </summary>
        private NavAdozoProfil? profil;
        /// <summary>
        /// Set only while a statement load runs, so the timer keeps re-reading the profile during
        /// loads but not during other operations.
        /// </summary>
        private NavAdozoProfil? lekerdezettProfil;
        /// <summary>
        /// Non-null exactly while FuttatAsync is running an operation; it doubles as the busy flag
        /// for Cimek and the timer.
        /// </summary>
        private CancellationTokenSource? folyamat;
        /// <summary>
        /// Set on close so cancelled or late continuations do not write to the closed window's
        /// controls.
        /// </summary>
        private bool bezart;
        private readonly System.Windows.Threading.DispatcherTimer ellenorzo = new()
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        /// <summary>
        /// Fills the role list with value/label pairs and preselects the first, so the Szerep
        /// property always has a value to unbox; both year boxes start at the current year in the
        /// Central European zone.
        /// </summary>
        internal NavAdoszamlaWindow(
            NavAdozoApiLekerdezo szolgaltatas,
            NavKornyezet kornyezet,
            Func<bool> aktivCeg)
        {
            this.szolgaltatas = szolgaltatas;
            this.kornyezet = kornyezet;
            this.aktivCeg = aktivCeg;
            InitializeComponent();
            szerep.ItemsSource = new[]
            {
                new SzerepValasztas(NavAdozoSzerep.SajatSzervezet, "Saját szervezet"),
                new SzerepValasztas(NavAdozoSzerep.EgyeniVallalkozo, "Saját egyéni vállalkozás"),
                new SzerepValasztas(NavAdozoSzerep.KepviseltSzervezet, "Képviselt szervezet"),
                new SzerepValasztas(NavAdozoSzerep.KepviseltMaganszemely, "Képviselt magánszemély"),
                new SzerepValasztas(NavAdozoSzerep.KepviseltEgyeniVallalkozo, "Képviselt egyéni vállalkozás")
            };
            szerep.DisplayMemberPath = nameof(SzerepValasztas.Nev);
            szerep.SelectedValuePath = nameof(SzerepValasztas.Ertek);
            szerep.SelectedIndex = 0;
            evIg.Text = evTol.Text = MaiNap().Year.ToString(CultureInfo.InvariantCulture);
            kivonatok.ItemsSource = adatok;
            // The timer is only started in AblakBetoltve, so no profile polling happens before the
            // window has loaded.
            ellenorzo.Tick += ProfilEllenorzes;
        }

        private void AblakBetoltve(object sender, RoutedEventArgs e)
        {
            ellenorzo.Start();
            ProfilBetoltese();
            if (profil is not null)
            {
                // Saved results are shown without querying the remote side; the returned task is
                // discarded because FuttatAsync handles its own errors.
                _ = KivonatokatBetoltAsync(false);
            }
        }

        private void AblakBezarva(object? sender, EventArgs e)
        {
            bezart = true;
            ellenorzo.Stop();
            // Cancelling lets an awaiting operation unwind; its finally block sees bezart and
            // skips reloading the profile.
            folyamat?.Cancel();
            // Password boxes are cleared so entered secrets do not stay in the controls after
            // closing.
            kliensTitok.Clear();
            apiKey.Clear();
        }

        private void ProfilEllenorzes(object? sender, EventArgs e)
        {
            if (!aktivCeg())
            {
                Close();
                return;
            }
            // Activation, scope and deletion change the stored profile themselves and FuttatAsync
            // reloads it afterwards, so polling is skipped while they run; during a statement load
            // it continues so a switch of profile can cancel the load.
            if (folyamat is not null && lekerdezettProfil is null)
            {
                return;
            }
            ProfilBetoltese();
        }

        private void ProfilBetoltese()
        {
            try
            {
                NavAdozoProfil? ujProfil = szolgaltatas.BetoltProfil();
                // When the profile differs, the running work is cancelled and the list emptied,
                // because those statements belong to the old profile.
                if (profil != ujProfil)
                {
                    folyamat?.Cancel();
                    adatok.Clear();
                    profil = ujProfil;
                    if (profil is not null)
                    {
                        szerep.SelectedValue = profil.Szerep;
                        // For the own-organisation role the subject box is left empty, matching
                        // SzerepValtozott disabling it for that role.
                        alany.Text = profil.Szerep == NavAdozoSzerep.SajatSzervezet
                            ? "" : profil.Adoalany;
                        kliensId.Text = profil.KliensAzonosito;
                    }
                }
                Cimek();
            }
            catch (Exception ex) when (NavAdoszamlaAdatok.Hibakezelheto(ex))
            {
                folyamat?.Cancel();
                adatok.Clear();
                profil = null;
                Cimek();
                uzenet.Text = NavAdoszamlaAdatok.Hiba(ex);
            }
        }

        /// <summary>
        /// Rebuilds the header and the enabled state of every action from profil, folyamat and the
        /// service's pending-activation flag; for example, while a pending activation exists, only
        /// continuing and deletion are offered, and saving the scope is off.
        /// </summary>
        private void Cimek()
        {
            string kornyezetKod = NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);
            profilFelirat.Text = profil is null
                ? kornyezetKod + " NAV M2M · aktiválás szükséges"
                : kornyezetKod + " NAV M2M · adózó " + profil.Adoalany
                                + " · fiók " + profil.Adofelhasznalo
                                + " · kliens " + profil.KliensAzonosito
                                + " · LELTÁR " + LeltarProgramValtozatKezelo.MegjelenitettVerzio;
            bool elfoglalt = folyamat is not null;
            bool fuggoProfil = szolgaltatas.VanFuggoAktivacio;
            kereses.IsEnabled = !elfoglalt && profil is not null;
            profilPanel.IsEnabled = !elfoglalt;
            aktivalas.IsEnabled = !fuggoProfil;
            aktivalasFolytatasa.IsEnabled = fuggoProfil;
            hatokorMentes.IsEnabled = profil is not null && !fuggoProfil;
            torles.IsEnabled = profil is not null || fuggoProfil;
            megszakitas.IsEnabled = elfoglalt;
        }

        private void SzerepValtozott(object sender, SelectionChangedEventArgs e)
        {
            alany.IsEnabled = szerep.SelectedValue is NavAdozoSzerep v
                && v != NavAdozoSzerep.SajatSzervezet;
        }

        /// <summary>
        /// Unboxes the selected enum; relies on the constructor having selected an item, since an
        /// empty selection would throw.
        /// </summary>
        private NavAdozoSzerep Szerep
            => (NavAdozoSzerep)szerep.SelectedValue!;

        private void Megszakitas_Click(object sender, RoutedEventArgs e)
        {
            folyamat?.Cancel();
        }

        private async void Aktivalas_Click(object sender, RoutedEventArgs e)
        {
            // Control values are read on the UI thread before the work moves to Task.Run, where
            // WPF controls cannot be accessed.
            string id = kliensId.Text;
            string titok = kliensTitok.Password;
            string kulcs = apiKey.Password;
            string azonosito = alany.Text;
            NavAdozoSzerep szerepValasztas = Szerep;
            // The password boxes are emptied before FuttatAsync runs, so secrets are cleared even
            // when it returns at once because another operation is busy.
            kliensTitok.Clear();
            apiKey.Clear();
            await FuttatAsync(async ct =>
            {
                await Task.Run(() => szolgaltatas.RegisztralAsync(
                    id, titok, kulcs, szerepValasztas, azonosito, ct), ct);
                if (Elo(ct))
                {
                    uzenet.Text = "A NAV M2M-kapcsolat aktív.";
                }
            });
        }

        private async void Folytatas_Click(object sender, RoutedEventArgs e)
        {
            await FuttatAsync(async ct =>
            {
                await Task.Run(() => szolgaltatas.FolytatAktivaciotAsync(ct), ct);
                if (Elo(ct))
                {
                    uzenet.Text = "A NAV M2M-kapcsolat aktív.";
                }
            });
        }

        private async void Hatokor_Click(object sender, RoutedEventArgs e)
        {
            string azonosito = alany.Text;
            NavAdozoSzerep szerepValasztas = Szerep;
            await FuttatAsync(async ct =>
            {
                await Task.Run(()
                    => szolgaltatas.HatokortMent(szerepValasztas, azonosito), ct);
                if (Elo(ct))
                {
                    uzenet.Text = "Az adóalany beállítása elmentve.";
                }
            });
        }

        /// <summary>
        /// Asks for a Yes answer first; any other result, including closing the dialog, leaves the
        /// stored data alone.
        /// </summary>
        private async void Torles_Click(object sender, RoutedEventArgs e)
        {
            if (HangtalanMessageBox.Show(this,
                    "Törlöd a gépen tárolt M2M-azonosítási adatokat?",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.None) != MessageBoxResult.Yes)
            {
                return;
            }

            await FuttatAsync(async ct =>
            {
                await Task.Run(szolgaltatas.KapcsolatTorlese, ct);
                if (Elo(ct))
                {
                    uzenet.Text = "A helyi NAV M2M-hitelesítés törölve.";
                }
            });
        }

        private async void Mentett_Click(object sender, RoutedEventArgs e)
        {
            await KivonatokatBetoltAsync(false);
        }

        private async void Frissites_Click(object sender, RoutedEventArgs e)
        {
            await KivonatokatBetoltAsync(true);
        }

        /// <summary>
        /// With nav false only saved results are loaded; with true each statement is then refreshed
        /// from the remote side over one shared connection.
        /// </summary>
        private Task KivonatokatBetoltAsync(bool nav)
        {
            return FuttatAsync(async ct =>
            {
                NavAdozoProfil sajat = profil
                    ?? throw new InvalidOperationException(
                        "Aktivált NAV M2M-profil szükséges.");
                // Marks this profile as being queried, so the timer keeps re-reading the profile
                // and can cancel the load if it changes.
                lekerdezettProfil = sajat;
                // NumberStyles.None accepts digits only, so a year with spaces or a sign, such as
                // " 2024", fails and gives the "two years" error.
                if (!int.TryParse(evTol.Text, NumberStyles.None,
                        CultureInfo.InvariantCulture, out int tol)
                    || !int.TryParse(evIg.Text, NumberStyles.None,
                        CultureInfo.InvariantCulture, out int ig))
                {
                    throw new ArgumentException("Adj meg két évszámot.");
                }
                // An empty tax-type box becomes null, which Keresek receives as no tax-type
                // filter.
                string adonem = this.adonem.Text.Trim();
                NavAdoszamlaKeres[] keresek =
                    NavAdoszamlaAdatok.Keresek(
                            tol, ig, MaiNap(),
                            adonem.Length == 0 ? null : adonem)
                        .ToArray();
                NavAdoszamlaNezetAdat[] megjelenitett = await Task.Run(()
                    => keresek.Select(x => NavAdoszamlaAdatok.Betolt(szolgaltatas, sajat, x))
                        .ToArray(), ct);
                // Results are dropped if the window closed, the token was cancelled, or the stored
                // profile changed while loading in the background.
                if (!Elo(ct) || szolgaltatas.BetoltProfil() != sajat)
                {
                    return;
                }
                adatok.Clear();
                foreach (NavAdoszamlaNezetAdat elem in megjelenitett)
                {
                    adatok.Add(elem);
                }
                // Selecting the first item triggers KivonatValtozott, which fills the rows pane
                // and status text.
                kivonatok.SelectedIndex = 0;
                if (!nav)
                {
                    return;
                }
                using NavAdozoApiLekerdezo.Kapcsolat kapcsolat =
                    szolgaltatas.Megnyit(sajat);
                for (int i = 0; i < adatok.Count; i++)
                {
                    NavAdoszamlaNezetAdat elozo = adatok[i];
                    // Progress shows the 1-based position, so with 5 items the third step reads
                    // "NAV lekérdezés 3/5 · " followed by the item's name.
                    uzenet.Text = "NAV lekérdezés " + (i + 1) + "/" + adatok.Count + " · "
                        + elozo.Nev;
                    NavAdoszamlaNezetAdat friss = await Task.Run(()
                        => NavAdoszamlaAdatok.FrissitAsync(
                            szolgaltatas, sajat, kapcsolat, elozo, () => Dispatcher.Invoke(()
                                => Elo(ct)), ct), ct);
                    if (!Elo(ct) || szolgaltatas.BetoltProfil() != sajat)
                    {
                        return;
                    }
                    // Replacing an item in the bound collection can drop its selection, so the
                    // index is restored afterwards and KivonatValtozott shows the fresh rows.
                    bool kijelolt = kivonatok.SelectedIndex == i;
                    adatok[i] = friss;
                    if (kijelolt)
                    {
                        kivonatok.SelectedIndex = i;
                    }
                }
                // Items that kept an error after refreshing are counted, and the summary includes
                // how many did not refresh.
                int sikertelen = adatok.Count(x => x.Hiba is not null);
                uzenet.Text = sikertelen == 0 ? "A NAV lekérdezések befejeződtek."
                    : "A NAV lekérdezések befejeződtek. " + sikertelen
                      + " kivonat vagy lista nem frissült.";
            });
        }

        private void KivonatValtozott(object sender, SelectionChangedEventArgs e)
        {
            // Binds the selected item's rows and builds its status line; with no selection both
            // are cleared.
            NavAdoszamlaNezetAdat? kivonat = kivonatok.SelectedItem as NavAdoszamlaNezetAdat;
            sorok.ItemsSource = kivonat?.Sorok;
            if (kivonat is null)
            {
                kivonatAllapot.Text = "";
                return;
            }
            NavAdozoValasz? valasz = kivonat.Valasz;
            // The download time is shown in local time as yyyy.MM.dd. HH:mm, followed by the
            // requested closing day when present and the row count.
            string allapot = valasz is null
                ? "Ehhez a lekérdezéshez még nincs mentett eredmény."
                : "Forrás NAV · lekérdezve "
                  + valasz.Letoltve.ToLocalTime().ToString("yyyy.MM.dd. HH:mm")
                  + (valasz.Zaronap is null ? ""
                       : " · kért zárónap " + valasz.Zaronap.Value.ToString("yyyy.MM.dd."))
                  + " · " + kivonat.Sorok.Count + " sor";
            if (kivonat.Keres.Muvelet == NavAdozoMuvelet.HianyzoBevallasLista)
            {
                // A stored response with zero rows is reported as a successful empty list rather
                // than as missing data.
                if (valasz is not null && kivonat.Sorok.Count == 0)
                {
                    allapot += " · Sikeres, üres hiánylista";
                }
                // For sole-trader roles an extra line explains that the returned list belongs to
                // the tax identifier.
                if (profil?.Szerep is NavAdozoSzerep.EgyeniVallalkozo
                                   or NavAdozoSzerep.KepviseltEgyeniVallalkozo)
                {
                    allapot += Environment.NewLine
                        + "Az API az adóazonosító jelhez tartozó hiányokat adja vissza. "
                        + "Az egyéni vállalkozás hiánylistáját az Ügyfélportálon ellenőrizd.";
                }
            }
            if (kivonat.Keres.Muvelet == NavAdozoMuvelet.Nyito)
            {
                allapot += Environment.NewLine
                    + "A nyitó tétel akkor látható, ha a NAV a kivonaton tételként közli.";
            }
            string? hiba = kivonat.Hiba;
            if (hiba is not null)
            {
                allapot += Environment.NewLine + hiba;
            }
            kivonatAllapot.Text = allapot;
        }

        /// <summary>
        /// Runs one operation at a time: it returns silently if one is running or aktivCeg is
        /// false, otherwise it publishes its token source in folyamat and disables the controls
        /// through Cimek before awaiting.
        /// </summary>
        private async Task FuttatAsync(
            Func<CancellationToken, Task> muvelet)
        {
            if (folyamat is not null || !aktivCeg())
            {
                return;
            }

            using var ct = new CancellationTokenSource();
            folyamat = ct;
            uzenet.Text = "";
            Cimek();
            try
            {
                await muvelet(ct.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                if (!bezart)
                {
                    uzenet.Text = "A művelet megszakadt.";
                }
            }
            catch (Exception ex) when (NavAdoszamlaAdatok.Hibakezelheto(ex)
                                       || ex is OperationCanceledException)
            {
                if (Elo(ct.Token))
                {
                    uzenet.Text = NavAdoszamlaAdatok.Hiba(ex);
                }
            }
            finally
            {
                // Clearing folyamat before ProfilBetoltese lets Cimek re-enable the controls, and
                // the profile is re-read because the operation may have changed it.
                folyamat = null;
                lekerdezettProfil = null;
                if (!bezart)
                {
                    ProfilBetoltese();
                }
            }
        }

        private void Upo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute opens the address in the system's default browser; a
                // Win32Exception from a failed start only shows a message.
                _ = Process.Start(new ProcessStartInfo(
                    "https://ugyfelportal.nav.gov.hu/") { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                uzenet.Text = "Az Ügyfélportál nem nyitható meg.";
            }
        }

        private void Naplo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The log text is read synchronously on the UI thread and shown in a modal
                // read-only box, with a placeholder when it is empty.
                string szoveg = szolgaltatas.NaploOlvasasa();
                var ablak = new Window
                {
                    Owner = this,
                    Title = "NAV M2M hívásnapló",
                    Width = 900,
                    Height = 485,
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new TextBox
                    {
                        Text = szoveg.Length == 0
                            ? "Még nincs naplózott NAV M2M-hívás." : szoveg,
                        IsReadOnly = true,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                    }
                };
                _ = ablak.ShowDialog();
            }
            catch (Exception ex) when (NavAdoszamlaAdatok.Hibakezelheto(ex))
            {
                uzenet.Text = NavAdoszamlaAdatok.Hiba(ex);
            }
        }

        /// <summary>
        /// True only while the window is open, the token is not cancelled and aktivCeg still holds;
        /// used after each await to decide whether results may touch the UI.
        /// </summary>
        private bool Elo(CancellationToken ct)
        {
            return !bezart && !ct.IsCancellationRequested && aktivCeg();
        }

        /// <summary>
        /// Takes the current date in the Windows Central Europe zone, so the default year and the
        /// requests do not depend on the machine's own time zone.
        /// </summary>
        private static DateOnly MaiNap()
        {
            TimeZoneInfo zona = TimeZoneInfo.FindSystemTimeZoneById(
                "Central Europe Standard Time");
            return DateOnly.FromDateTime(
                TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zona));
        }

        /// <summary>
        /// Pairs each role value with its label; the combo box binds to these two properties by
        /// name.
        /// </summary>
        private sealed record SzerepValasztas(
            NavAdozoSzerep Ertek, string Nev);
    }
}
