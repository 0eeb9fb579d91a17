/*
 * Shows a company's locally stored eÁFA reconciliation report in a window and keeps it current
 * while a background download runs. Every local read goes through MuveletAsync, which allows one
 * operation at a time, builds the scope from the two date pickers and turns expected I/O and data
 * errors into the message line. A one-second timer closes the window once the profile is inactive,
 * watches the invoice stores for changes and reloads the selected tax-code detail. A 500 ms timer
 * debounces report reloads. Selecting a row loads its tax-code detail in a separate, cancellable
 * read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class NavEafaWindow : Window
    {
        private readonly Guid ceg;
        private readonly string adoszam;
        private readonly NavKornyezet kornyezet;
        /// <summary>
        /// Polled before every operation and on each timer tick; once it returns false the window
        /// stops updating and closes.
        /// </summary>
        private readonly Func<bool> aktivProfil;
        private readonly NavEafaHatterfeltoltes hatter;
        /// <summary>
        /// Incoming and outgoing invoice stores, read to feed the report and polled for
        /// modification times.
        /// </summary>
        private readonly NavBejovoTarolo bejovoSzamlatar;
        private readonly NavBejovoTarolo kimenoSzamlatar;
        /// <summary>
        /// Scoped with default dates; it serves the per-row tax-code details, which are looked up
        /// by type and key rather than by period.
        /// </summary>
        private readonly NavEafaReszletTarolo reszletTarolo;
        /// <summary>
        /// Ticks every second to check the profile, the invoice stores and the selected tax-code
        /// detail.
        /// </summary>
        private readonly DispatcherTimer profilEllenorzo = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Debounce timer: each request restarts it, so a burst of change signals within 500 ms
        /// produces a single report reload.
        /// </summary>
        private readonly DispatcherTimer helyiFrissites = new() { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Detail reference of the selected row; null when the row has no eÁFA record or its source
        /// type cannot be queried.
        /// </summary>
        private NavEafaReszletHivatkozas? kijeloltAdokod;
        private NavEafaForrasadatSor[] kijeloltForrasok = [];
        /// <summary>
        /// Cancels the tax-code read of the previous selection; kept apart from aktivKeres so row
        /// selection never waits for a report operation.
        /// </summary>
        private CancellationTokenSource? aktivAdokodOlvasas;
        /// <summary>
        /// Saved timestamp of the tax-code detail last shown, so the one-second poll reloads only
        /// when the stored file changes.
        /// </summary>
        private DateTimeOffset adokodMentve;
        /// <summary>
        /// Last seen modification times of both stores' lists and detail folders; null until the
        /// first read, which only sets the baseline.
        /// </summary>
        private (DateTime BejovoLista, DateTime KimenoLista, DateTime BejovoReszletek, DateTime KimenoReszletek)? szamlatariRevizio;
        /// <summary>
        /// Non-null while a local operation runs; it is the lock that MuveletAsync, the selection
        /// handlers and the debounce timer check.
        /// </summary>
        private CancellationTokenSource? aktivKeres;
        /// <summary>
        /// Set when a reload was requested; if an operation was running at the time, MuveletAsync
        /// restarts the debounce timer when it ends.
        /// </summary>
        private bool helyiFrissitesKell;
        /// <summary>
        /// Starts true so the first report load also fills the month list; later set only when
        /// background data changed.
        /// </summary>
        private bool haviListaFrissitendo = true;
        /// <summary>
        /// True while HonapValtozott sets both dates, so the two SelectedDate changes do not each
        /// trigger a save and reload.
        /// </summary>
        private bool datumokatBeallit;
        /// <summary>
        /// Set on close; every asynchronous continuation checks it before touching controls.
        /// </summary>
        private bool bezart;
        internal NavEafaWindow(Guid ceg, string adoszam, NavKornyezet kornyezet, Func<bool> aktivProfil,
            NavEafaHatterfeltoltes hatter)
        {
            this.ceg = ceg;
            this.adoszam = adoszam;
            this.kornyezet = kornyezet;
            this.aktivProfil = aktivProfil;
            this.hatter = hatter;
            string gyoker = LeltarKozosUtvonalak.GyokerKonyvtarUt;
            // Both invoice stores live under the shared root, in fixed subfolders, scoped to this
            // taxpayer and environment.
            bejovoSzamlatar = new(Path.Combine(gyoker, "NAV-bejovo"), adoszam, kornyezet);
            kimenoSzamlatar = new(Path.Combine(gyoker, "NAV-kimeno"), adoszam, kornyezet);
            reszletTarolo = new NavEafaReszletTarolo(
                LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt,
                new NavEafaHatokor(ceg, adoszam, kornyezet, default, default));
            InitializeComponent();
            TulajdonosonBeluliAblakKezelo.VisszaadFokusztBezaraskor(this);
            profil.Text = $"Adózó {adoszam} · {NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet)} NAV";
            // The pickers allow only the span from the earliest downloadable day to the last
            // closed day; Hatokor enforces the same bounds.
            datumTol.DisplayDateStart = datumIg.DisplayDateStart = NavEafaKliens.LegkorabbiNap.ToDateTime(TimeOnly.MinValue);
            datumTol.DisplayDateEnd = datumIg.DisplayDateEnd = NavEafaTarolo.LegutobbiLezartNap().ToDateTime(TimeOnly.MinValue);
            // The whole allowed span is preselected; AblakBetoltve then replaces it with the
            // period saved earlier.
            datumTol.SelectedDate = datumTol.DisplayDateStart;
            datumIg.SelectedDate = datumIg.DisplayDateEnd;
            profilEllenorzo.Tick += (_, _) =>
            {
                // A profile switch closes the window instead of showing another taxpayer's data.
                if (!aktivProfil())
                {
                    Close();
                    return;
                }
                SzamlatariValtozastFigyel();
                _ = AdokodFrissiteseAsync();
            };
            helyiFrissites.Tick += (_, _) =>
            {
                // One-shot timer: it is restarted only by a new request or by MuveletAsync's
                // finally.
                helyiFrissites.Stop();
                // An operation is running, so the flag stays set and MuveletAsync restarts this
                // timer when it finishes.
                if (aktivKeres is not null) return;
                helyiFrissitesKell = false;
                _ = MuveletAsync(RiportBetolteseAsync);
            };
            hatter.AllapotValtozott += HatterAllapotValtozott;
            // Called once directly so the status text and progress bar are filled before the first
            // background event.
            HatterAllapotValtozott();
        }

        private async void AblakBetoltve(object sender, RoutedEventArgs e)
        {
            // Records the baseline store times before polling starts, so the first tick has
            // something to compare against.
            SzamlatariValtozastFigyel();
            profilEllenorzo.Start();
            await MuveletAsync(async (alap, token) =>
            {
                NavEafaHatokor ido = await Task.Run(() => Tarolo(alap).KijeloltIdoszakotOlvas(), token);
                if (!Elo(token)) return;
                // These date changes happen while aktivKeres is set, so IdoszakValtozott ignores
                // them and no second save is triggered.
                datumTol.SelectedDate = ido.Tol.ToDateTime(TimeOnly.MinValue);
                datumIg.SelectedDate = ido.Ig.ToDateTime(TimeOnly.MinValue);
                await RiportBetolteseAsync(ido, token);
            });
        }

        private void AblakBezarva(object? sender, EventArgs e)
        {
            // Set before anything else so a continuation that is already pending sees the window
            // as closed.
            bezart = true;
            profilEllenorzo.Stop();
            helyiFrissites.Stop();
            // Unsubscribing stops the background uploader from calling back into this closed
            // window.
            hatter.AllapotValtozott -= HatterAllapotValtozott;
            aktivKeres?.Cancel();
            aktivAdokodOlvasas?.Cancel();
        }
        private void HatterAllapotValtozott()
        {
            // The background uploader may raise the event from another thread; the handler reposts
            // itself to the UI thread and runs there.
            if (!Dispatcher.CheckAccess()) { _ = Dispatcher.InvokeAsync(HatterAllapotValtozott); return; }
            if (bezart) return;
            hatterAllapot.Text = hatter.Allapot;
            // A default timestamp means no successful sync round yet, so the line stays empty.
            utolsoSiker.Text = hatter.UtolsoSiker == default
                ? "" : $"Utolsó sikeres szinkronkör · {hatter.UtolsoSiker.ToLocalTime():yyyy.MM.dd. HH:mm}";
            Gombok();
            NavEafaLetoltesHaladas haladas = hatter.Haladas;
            // New downloaded data can add months, so the month list is rebuilt along with the
            // report; before load, AblakBetoltve does the first load.
            if (IsLoaded && haladas.AdatokValtoztak) { haviListaFrissitendo = true; HelyiFrissitestKer(); }
        }
        private void SzamlatariValtozastFigyel()
        {
            try
            {
                (DateTime BejovoLista, DateTime KimenoLista, DateTime BejovoReszletek, DateTime KimenoReszletek) revizio =
                    (bejovoSzamlatar.ListaModositvaUtc(), kimenoSzamlatar.ListaModositvaUtc(),
                    bejovoSzamlatar.ReszletMappaModositvaUtc(), kimenoSzamlatar.ReszletMappaModositvaUtc());
                // A reload is requested only when one of the four times differs from the previous
                // poll; the first poll just records them.
                if (szamlatariRevizio is { } korabbi && (korabbi.BejovoLista, korabbi.KimenoLista,
                    korabbi.BejovoReszletek, korabbi.KimenoReszletek) != (revizio.BejovoLista,
                    revizio.KimenoLista, revizio.BejovoReszletek, revizio.KimenoReszletek))
                    HelyiFrissitestKer();
                szamlatariRevizio = revizio;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable store only skips this poll; the previous baseline is kept and the
                // next tick tries again.
                Trace.TraceWarning("A helyi számlatár frissessége nem olvasható: " + ex.Message);
            }
        }
        private void HelyiFrissitestKer()
        {
            helyiFrissitesKell = true;
            helyiFrissites.Start();
        }
        private NavEafaHatokor Hatokor()
        {
            // Requires both dates, a start not before the first allowed day, an end not after the
            // last closed day and an end not before the start. Together these also keep the start
            // within the closed range.
            if (datumTol.SelectedDate is not { } tol || datumIg.SelectedDate is not { } ig ||
                tol < datumTol.DisplayDateStart || ig > datumIg.DisplayDateEnd || ig < tol)
                throw new InvalidOperationException("Válassz érvényes, lezárt időszakot.");
            return new(ceg, adoszam, kornyezet, DateOnly.FromDateTime(tol), DateOnly.FromDateTime(ig));
        }
        private async void IdoszakValtozott(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic date changes, changes during another operation and changes after close
            // or a profile switch are ignored.
            if (datumokatBeallit || !IsLoaded || bezart || aktivKeres is not null || !aktivProfil()) return;
            await KivalasztottIdoszakFrissiteseAsync();
        }

        private async void HonapValtozott(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || bezart || aktivKeres is not null || !aktivProfil()
                || idoszakSzakaszok.SelectedItem is not NavEafaHaviAllapot allapot || !allapot.Letoltve) return;
            datumokatBeallit = true;
            try
            {
                DateTime ig = allapot.Ig.ToDateTime(TimeOnly.MinValue);
                // If the chosen month ends after the pickers' last allowed day, both pickers'
                // range is widened so the date can be selected and Hatokor accepts it.
                if (datumIg.DisplayDateEnd is { } vege && vege < ig)
                    datumTol.DisplayDateEnd = datumIg.DisplayDateEnd = ig;
                datumTol.SelectedDate = allapot.Tol.ToDateTime(TimeOnly.MinValue);
                datumIg.SelectedDate = ig;
            }
            finally { datumokatBeallit = false; }
            // A single save and reload after both dates are set, instead of one per date change.
            await KivalasztottIdoszakFrissiteseAsync();
        }

        private async Task KivalasztottIdoszakFrissiteseAsync()
        {
            // The old report is cleared at once so it is not shown under the new dates while
            // loading.
            bizonylatok.ItemsSource = null;
            riportIdeje.Text = "";
            lefedettseg.Text = "";
            uzenet.Text = "";
            await MuveletAsync(async (hatokor, token) =>
            {
                // Saves the period first, so AblakBetoltve restores it the next time the window
                // opens.
                await Task.Run(() => Tarolo(hatokor).KijeloltIdoszakotMent(), token);
                await RiportBetolteseAsync(hatokor, token);
            });
        }

        private async Task RiportBetolteseAsync(NavEafaHatokor hatokor, CancellationToken token)
        {
            // The flag is read and cleared before the work starts, so a background change during
            // the load sets it again for the next load.
            bool haviListaKell = haviListaFrissitendo;
            haviListaFrissitendo = false;
            (NavEafaRiport? riport, NavEafaHaviAllapot[]? ervenyesLetoltes) = await Task.Run<(NavEafaRiport?, NavEafaHaviAllapot[]?)>(() =>
            {
                // The month list always covers the whole allowed span, whatever period is
                // selected.
                NavEafaHatokor teljesCel = hatokor with
                {
                    Tol = NavEafaKliens.LegkorabbiNap,
                    Ig = NavEafaTarolo.LegutobbiLezartNap()
                };
                return (Tarolo(hatokor).BetoltHelyiRiport(SzamlatariAllapot, token),
                    haviListaKell ? [new NavEafaHaviAllapot(
                        teljesCel.Tol, teljesCel.Ig, true, true), .. Tarolo(teljesCel).HaviAllapotok(token)] : null);
            }, token);
            if (!Elo(token)) return;
            if (ervenyesLetoltes is not null)
                idoszakSzakaszok.ItemsSource = ervenyesLetoltes;
            // Selects the entry whose bounds match the current period exactly; none matches for
            // custom periods. This runs during an operation, so HonapValtozott ignores the change.
            idoszakSzakaszok.SelectedItem = idoszakSzakaszok.Items.OfType<NavEafaHaviAllapot>()
                .FirstOrDefault(h => h.Letoltve && h.Tol == hatokor.Tol && h.Ig == hatokor.Ig);
            if (ervenyesLetoltes is not null && idoszakSzakaszok.SelectedItem is { } kijeloltHaviAllapot)
                idoszakSzakaszok.ScrollIntoView(kijeloltHaviAllapot);
            if (riport is null)
            {
                bizonylatok.ItemsSource = null;
                riportIdeje.Text = lefedettseg.Text = "";
                uzenet.Text = "A kijelölt időszakban még nincs megjeleníthető eÁFA-szakasz.";
                return;
            }
            Mutat(riport);
        }

        /// <summary>
        /// Handed to the report loader as a callback, so both stores are read on the worker thread
        /// inside BetoltHelyiRiport.
        /// </summary>
        private (NavBejovoTaroltAllapot Bejovo, NavBejovoTaroltAllapot Kimeno) SzamlatariAllapot()
            => (bejovoSzamlatar.Betolt(), kimenoSzamlatar.Betolt());
        private async void Katalogus_Click(object sender, RoutedEventArgs e)
            => await HelyiReszletAsync("eÁFA adókódkatalógus", (hatokor, tarolo) => tarolo.KatalogustBetolt(hatokor.Ig));

        private async void Vamkivonatok_Click(object sender, RoutedEventArgs e)
            => await HelyiReszletAsync("eÁFA vámhatározatok", (hatokor, _) => Tarolo(hatokor).HelyiVamhatarozatok());

        private Task HelyiReszletAsync(string cim, Func<NavEafaHatokor, NavEafaReszletTarolo, System.Xml.Linq.XElement?> olvas)
            => MuveletAsync(async (hatokor, token) =>
            {
                // A new detail store scoped to the current period, unlike the field reszletTarolo,
                // which has default dates.
                NavEafaReszletTarolo tarolo = new(LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt, hatokor);
                var xml = await Task.Run(() => olvas(hatokor, tarolo), token);
                if (!Elo(token)) return;
                if (xml is null)
                {
                    uzenet.Text = $"„{cim}” még nincs helyben mentve a kiválasztott bizonylathoz vagy időszakhoz.";
                    return;
                }
                uzenet.Text = "";
                Window ablak = new() { Title = cim, Owner = this, Width = 850, Height = 560,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
                ablak.Content = new TextBox { Text = xml.ToString(), IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new(12) };
                // Shown modally inside the operation, so aktivKeres stays set and the other
                // controls stay disabled until the dialog closes.
                ablak.ShowDialog();
            });

        private async Task MuveletAsync(Func<NavEafaHatokor, CancellationToken, Task> muvelet)
        {
            // Gate shared by every local read: nothing starts after close, during another
            // operation or without an active profile.
            if (bezart || aktivKeres is not null || !aktivProfil()) return;
            using CancellationTokenSource keres = new();
            // Stored before any await so a second click arriving before the first await is
            // rejected.
            aktivKeres = keres;
            Gombok();
            // Hatokor runs inside the try, so an invalid date range appears as a message instead
            // of escaping.
            try { await muvelet(Hatokor(), keres.Token); }
            catch (OperationCanceledException) when (keres.IsCancellationRequested)
            {
                if (!bezart) uzenet.Text = "A helyi művelet megszakadt.";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
                or ArgumentException or FormatException or JsonException or System.Xml.XmlException or UnauthorizedAccessException)
            {
                // Errors from a run that was cancelled or whose profile became inactive are not
                // shown.
                if (Elo(keres.Token)) uzenet.Text = ex.Message;
            }
            finally
            {
                // Cleared before the debounce restart, so the pending reload can start when the
                // timer ticks.
                aktivKeres = null;
                if (!bezart)
                {
                    Gombok();
                    if (helyiFrissitesKell) helyiFrissites.Start();
                }
            }
        }
        /// <summary>
        /// True while the result may still be shown: the window is open, the token is live and the
        /// profile is unchanged.
        /// </summary>
        private bool Elo(CancellationToken token) => !bezart && !token.IsCancellationRequested && aktivProfil();
        /// <summary>
        /// A new report store for each scope; it is cheap to build and holds no state between calls
        /// here.
        /// </summary>
        private static NavEafaTarolo Tarolo(NavEafaHatokor hatokor)
            => new(LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt, hatokor);
        private void Mutat(NavEafaRiport riport)
        {
            // The selected row is remembered by its raw XML, because the new report brings new row
            // objects.
            string? kijelolt = (bizonylatok.SelectedItem as MegjelenitettSor)?.NyersKivonat;
            bool reszletek = kijeloltReszletei.IsExpanded;
            bool forrasLapAktiv = reszletLapok.SelectedItem == forrasadatLap;
            MegjelenitettSor[] sorok = [.. riport.Sorok.Select(x => new MegjelenitettSor(x))];
            bizonylatok.ItemsSource = sorok;
            if (kijelolt is not null)
            {
                bizonylatok.SelectedItem = sorok.FirstOrDefault(s => s.NyersKivonat == kijelolt);
                // The previous selection, source tab and expanded state are restored so a
                // background refresh does not reset what the user was viewing.
                if (forrasLapAktiv) reszletLapok.SelectedItem = forrasadatLap;
                kijeloltReszletei.IsExpanded = reszletek;
            }
            // Lists every period without exact local coverage, for example "Részleges eÁFA-riport.
            // Pontos helyi lefedés nélkül 2024.01.01. – 2024.01.31.".
            uzenet.Text = riport.HianyzoIdoszakok.Length == 0 ? "" : "Részleges eÁFA-riport. Pontos helyi lefedés nélkül " +
                string.Join(", ", riport.HianyzoIdoszakok.Select(h => $"{h.Item1:yyyy.MM.dd.} – {h.Item2:yyyy.MM.dd.}"));
            DateTimeOffset elso = riport.Szakaszok.Min(s => s.Letoltve)!.Value.ToLocalTime();
            DateTimeOffset utolso = riport.Szakaszok.Max(s => s.Letoltve)!.Value.ToLocalTime();
            // One timestamp when every section was downloaded in the same minute, otherwise the
            // earliest to latest range.
            string szakaszIdo = elso == utolso
                ? $"{elso:yyyy.MM.dd. HH:mm}" : $"{elso:yyyy.MM.dd. HH:mm} – {utolso:yyyy.MM.dd. HH:mm}";
            string eredet = riport.HelyiOsszeallitas ? "Riport mentett szakaszokból" : "Teljes riport";
            riportIdeje.Text = $"{eredet} · {riport.Sorok.Length} sor · NAV-letöltés {szakaszIdo}";
            lefedettseg.Text = "Számlatári iktatási lefedettség (UTC) · Bejövő: " + Lefedett(riport.Bejovo) +
                " · Kimenő: " + Lefedett(riport.Kimeno);
        }
        /// <summary>
        /// An end not after the start means no continuous range has been filed yet.
        /// </summary>
        private static string Lefedett(NavEafaLefedettseg x) => x.FolytonosIgUtc <= x.KezdetUtc
            ? "még nincs teljes tartomány"
            : $"{x.KezdetUtc:yyyy.MM.dd.} – {x.FolytonosIgUtc:yyyy.MM.dd. HH:mm} · teljes ellenőrzés: " +
              $"{x.UtolsoTeljesEllenorzesUtc?.ToString("yyyy.MM.dd. HH:mm") ?? "még nincs"}";

        private void KijelolesValtozott(object sender, SelectionChangedEventArgs e)
        {
            // The previous row's read is cancelled and the field released, so the new read starts
            // at once instead of being blocked by the old one.
            aktivAdokodOlvasas?.Cancel();
            aktivAdokodOlvasas = null;
            NavEafaSor? sor = (bizonylatok.SelectedItem as MegjelenitettSor)?.Adat;
            // A detail reference exists only for rows with an eÁFA record whose source type the
            // reference class accepts for this taxpayer.
            kijeloltAdokod = sor?.Eafa is { } bizonylat
                && NavEafaReszletHivatkozas.AdokodLekerdezheto(bizonylat, adoszam)
                    ? NavEafaReszletHivatkozas.Adokod(bizonylat)
                    : null;
            kijeloltForrasok = [.. NavEafaForrasadatNezet.Forrasok(sor)];
            forrasadatTabla.ItemsSource = kijeloltForrasok;
            adokodTabla.ItemsSource = null;
            // The status names which of the three cases applies; empty text hides the status line.
            AdokodAllapototMutat(sor is null
                ? "Válasszon bizonylatot."
                : sor.Eafa is null
                    ? "Ehhez a sorhoz csak Online Számla-kivonat van helyben."
                    : kijeloltAdokod is null
                        ? "Ehhez az eÁFA-forrástípushoz nem érhető el egyedi adókódrészlet."
                        : "");
            // Opens the tax-code tab only when a detail can exist; otherwise the source-data tab.
            reszletLapok.SelectedItem = kijeloltAdokod is null ? forrasadatLap : adokodLap;
            if (sor is not null) kijeloltReszletei.IsExpanded = true;
            // True forces the load even when the saved timestamp equals that of the previous row.
            _ = AdokodFrissiteseAsync(true);
        }

        private async Task AdokodFrissiteseAsync(bool kijelolesValtozott = false)
        {
            // Also runs every second from the timer; it returns at once while a read is running or
            // when nothing is selected.
            if (bezart || aktivAdokodOlvasas is not null || kijeloltAdokod is not { } adokod) return;
            using CancellationTokenSource keres = new();
            aktivAdokodOlvasas = keres;
            try
            {
                var mentve = reszletTarolo.Mentve(adokod);
                // Polling reloads only when the stored file's time changed; for example, an
                // unchanged timestamp skips the file read completely.
                if (!kijelolesValtozott && mentve == adokodMentve) return;
                adokodMentve = mentve;
                // A default timestamp means nothing is saved yet, so the file is not read and the
                // missing status is shown.
                var xml = mentve == default ? null : await Task.Run(
                    () => reszletTarolo.Betolt(adokod.Tipus, adokod.Kulcs), keres.Token);
                if (!Elo(keres.Token)) return;
                AdokodSor[] sorok = AdokodSorok(xml);
                adokodTabla.ItemsSource = sorok;
                AdokodAllapototMutat(xml is null ? "A helyi adókódrészlet még hiányzik."
                    : sorok.Length == 0 ? "A mentett NAV-válaszban nincs adókódos tétel." : "");
                // The source table always shows the row's own sources, followed by any rows taken
                // from the tax-code XML.
                forrasadatTabla.ItemsSource = kijeloltForrasok
                    .Concat(NavEafaForrasadatNezet.AdokodKiegeszites(xml)).ToArray();
            }
            catch (OperationCanceledException) when (keres.IsCancellationRequested) { }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                if (Elo(keres.Token))
                {
                    adokodTabla.ItemsSource = null;
                    forrasadatTabla.ItemsSource = kijeloltForrasok;
                    AdokodAllapototMutat("Az adókódok nem olvashatók. " + ex.Message);
                }
            }
            finally { if (ReferenceEquals(aktivAdokodOlvasas, keres)) aktivAdokodOlvasas = null; }
        }

        private void AdokodAllapototMutat(string szoveg)
        {
            adokodAllapot.Text = szoveg;
            // The status line takes no space when there is nothing to say.
            adokodAllapot.Visibility = szoveg.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        internal static AdokodSor[] AdokodSorok(System.Xml.Linq.XElement? xml)
        {
            var api = NavEafaKliens.Api;
            // Each taxPosition below a taxCodeInformation item becomes one row, for example an
            // item with two positions yields two rows sharing its line number. Item fields come
            // from the API namespace and position fields from the data namespace; missing text
            // becomes "—".
            return xml is null ? [] : [.. xml.Elements(api + "taxCodeInformation")
                .SelectMany(tetel => tetel.Elements(api + "taxPosition").Select(pozicio => new AdokodSor(
                    (string?)tetel.Element(api + "lineNumber") ?? "—",
                    (string?)tetel.Element(api + "standardTaxCode") ?? "—",
                    NavEafaForrasadatNezet.PozicioNeve((string?)pozicio.Element(EafaAdat + "positionType") ?? "—"),
                    DecimalisErtek(pozicio, "taxBase"), DecimalisErtek(pozicio, "taxAmount"))))];
        }

        private static readonly System.Xml.Linq.XNamespace EafaAdat =
            "http://schemas.nav.gov.hu/EAR/2.0/data";
        /// <summary>
        /// Invariant culture with a decimal point, a sign and surrounding spaces only: " -1234.50 "
        /// gives -1234.50, while "1,234.50" or a missing element gives null.
        /// </summary>
        internal static decimal? DecimalisErtek(System.Xml.Linq.XElement pozicio, string nev)
            => decimal.TryParse((string?)pozicio.Element(EafaAdat + nev),
                System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite,
                System.Globalization.CultureInfo.InvariantCulture, out decimal ertek) ? ertek : null;

        internal sealed record AdokodSor(string Tetelszam, string Adokod, string Pozicio,
            decimal? Adoalap, decimal? Afaosszeg);

        /// <summary>
        /// Wraps a report row with the display strings bound by the grid.
        /// </summary>
        private sealed class MegjelenitettSor(NavEafaSor adat)
        {
            internal NavEafaSor Adat { get; } = adat;
            /// <summary>
            /// The eÁFA record is preferred; rows with only an invoice record fall back to that.
            /// </summary>
            private NavEafaBizonylat Bizonylat => Adat.Eafa ?? Adat.Szamla;
            internal string NyersKivonat => Bizonylat.NyersXml;
            /// <summary>
            /// Any state not listed here is shown as source data.
            /// </summary>
            public string Allapot => Adat.Allapot switch
            {
                NavEafaAllapot.Egyezik => "Egyezik",
                NavEafaAllapot.Elter => "Eltér",
                NavEafaAllapot.CsakEafa => "Csak az eÁFA-ban",
                NavEafaAllapot.SzamlatariJelolt => "Csak a számlatárban talált",
                NavEafaAllapot.TortenetiSzamla => "Nincs eÁFA-számlaadat",
                NavEafaAllapot.TobbJelolt => "Több jelölt",
                NavEafaAllapot.NemErtekelheto => "Nem értékelhető",
                _ => "Forrásadat"
            };
            /// <summary>
            /// Cash-register entries add their operation; other non-import entries are labelled by
            /// direction.
            /// </summary>
            public string Forras => Bizonylat.Forras switch
            {
                NavEafaForras.Penztargep => "Pénztárgép / " + Bizonylat.Muvelet,
                NavEafaForras.Importvam => "Importvám",
                _ => Bizonylat.Irany switch
                {
                    NavEafaIrany.Bejovo => "Bejövő számla",
                    NavEafaIrany.Kimeno => "Kimenő számla",
                    _ => "Számla"
                }
            };
            /// <summary>
            /// Import-duty entries show the transaction and the identifier together.
            /// </summary>
            public string Azonosito => Bizonylat.Forras == NavEafaForras.Importvam
                ? Bizonylat.Tranzakcio + " / " + Bizonylat.Azonosito : Bizonylat.Azonosito;
            public string Datum => Bizonylat.Teljesites?.ToString("yyyy.MM.dd.") ?? "";
            public string Eafa => Osszegek(Adat.Eafa);
            public string Szamla => Osszegek(Adat.Szamla);
            public string Megjegyzes => Adat.Megjegyzes;
            /// <summary>
            /// Joins every amount as name, formatted value and currency, for example "Nettó 1 000
            /// Ft"; HUF becomes Ft, TrimEnd drops the space left by an empty currency, and a
            /// missing value shows "—".
            /// </summary>
            private static string Osszegek(NavEafaBizonylat? adat) => adat is null ? "" : string.Join(" · ",
                adat.Osszegek.Select(x => x.Nev + " " + (x.Ertek is { } ertek
                    ? (LELTAR.Szamlazas.PenzugyiSzabalyok.FormazMegjelenitesre(ertek) + " " +
                        (x.Penznem == "HUF" ? "Ft" : x.Penznem)).TrimEnd() : "—")));
        }

        private void Gombok()
        {
            bool muveletFut = aktivKeres is not null;
            // Period, month list and detail buttons stay disabled while a local operation runs,
            // matching the MuveletAsync gate.
            idoszakValaszto.IsEnabled = idoszakSzakaszok.IsEnabled =
                katalogus.IsEnabled = vamkivonatok.IsEnabled = !muveletFut;
            NavEafaLetoltesHaladas haladas = hatter.Haladas;
            // The bar runs without a value while the total is not yet known.
            letoltesJelzo.IsIndeterminate = hatter.Fut && haladas.Osszes <= 0;
            // The maximum is at least 1, so a zero total never leaves the bar with a zero range.
            letoltesJelzo.Maximum = Math.Max(1, haladas.Osszes);
            letoltesJelzo.Value = haladas.Mentve;
            letoltesUres.Visibility = string.IsNullOrEmpty(hatter.Allapot)
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
