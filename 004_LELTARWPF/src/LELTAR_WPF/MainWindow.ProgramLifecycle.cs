/*
 * Coordinates the main window's NAV features: resuming saved NAV receipt worksheets, background
 * refreshes of the local incoming and outgoing NAV invoice stores, the eÁFA window and its profile
 * timer, a network watcher that resumes pending NAV transactions, the historical-query status
 * card, and the printer settings window. The navBejovo*, navKimeno* and navEafa* fields hold each
 * feature's state. That state is compared by reference with the current _adatbazis, so a database
 * swap is detected. Background work starts with Task.Run under a fresh CancellationTokenSource and
 * reports back through Dispatcher.BeginInvoke. A report is dropped when its token source, database
 * or settings have been replaced. After closeAnimationPlayed is set, no new background work
 * starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LELTAR;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using LELTAR.Import;
using LELTAR.NAV;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows.Documents;
using System.Windows.Threading;

namespace LELTAR_WPF
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns false when switching views is not allowed, or when the receipt's metadata is
        /// missing or invalidated. The title falls back to the id when Bizonylatszam is blank: id
        /// 42 gives "NAV · Bevételezés #42".
        /// </summary>
        private bool MegnyitNavBevetelezesiMunkalapot(int id, string navKulcs)
        {
            if (!FonezetValtasIndithato()) return false;
            var meta = BevetelezesListaKezelo.KeszitMetaadatot(_adatbazis, id);
            if (meta == null || meta.Ervenytelenitve) return false;
            // Read before BezarKulsoNezeteket hides the external views, so the incoming-invoice
            // host can be shown again if the worksheet fails to open.
            bool tarlistaLathato = navBejovoSzamlakHost.Visibility == Visibility.Visible;
            BezarKulsoNezeteket();
            bool megnyitva = munkalapKezelo.MegnyitNavBevetelezesMunkalapot(id, navKulcs,
                "NAV · " + (string.IsNullOrWhiteSpace(meta.Bizonylatszam) ? "Bevételezés #" + id : meta.Bizonylatszam),
                navBejovoSzamlakNezet.MegnyitBevetelezesiMunkalapNezetet,
                navBejovoSzamlakNezet.MentBevetelezesiMunkalapSzerkesztest);
            // Restores the host and tells the worksheet manager that an external view is visible
            // again, so a failed open does not leave an empty area.
            if (!megnyitva && tarlistaLathato)
            {
                navBejovoSzamlakHost.Visibility = Visibility.Visible;
                munkalapKezelo.KulsoNezetLathatosagaValtozott(true);
            }
            FrissitFejlecKijelolestAktivNezetAlapjan();
            return megnyitva;
        }

        /// <summary>
        /// Has three outcomes. Null means no NAV path applies: the receipt is missing, closed or
        /// invalidated, the store is not loaded, or no NAV key exists. False means the user was
        /// shown why it is blocked, or opening failed. True means the worksheet opened.
        /// </summary>
        private bool? MegnyitTaroltNavBevetelezesiMunkalapot(int id)
        {
            var meta = BevetelezesListaKezelo.KeszitMetaadatot(_adatbazis, id);
            if (meta == null || meta.Lezart || meta.Ervenytelenitve) return null;

            // Passing whether the store is loaded makes this check block only while the store is
            // still unloaded and a saved NAV draft exists for the receipt.
            var akadaly = NavBevetelezesFolytatasiAkadaly(_adatbazis, id, navBejovoTarolo != null);
            if (akadaly != null)
            {
                FelhasznaloiUzenetMegjelenitese(akadaly, "NAV-bevételezés folytatása", MessageBoxImage.Information);
                return false;
            }
            // Without a loaded store and with no saved draft there is nothing to resume here, so
            // the caller handles the receipt by other means.
            if (navBejovoTarolo == null) return null;

            // The view must exist, notice any database swap, and hold the current store data
            // before its scope and open keys are queried.
            BiztositNavBejovoSzamlakNezetet();
            navBejovoSzamlakNezet.EllenorizAdatbazisCseret(true);
            navBejovoSzamlakNezet.FrissitTaroltAdatokat(
                navBejovoTarolo, navBejovoAllapot, navBejovoUzenet, navBejovoFolyamatban);
            // Blocks resuming when the view still holds the store of another company or NAV
            // environment than the current store.
            if (!navBejovoSzamlakNezet.AzonosNavHatokor(navBejovoTarolo))
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A nyitott NAV-munkalap még a korábbi cég vagy NAV-környezet számlatárához tartozik. " +
                    "Nyisd meg a NAV bejövő számlák áttekintőjét az új számlatár átvételéhez.",
                    "NAV-bevételezés folytatása", MessageBoxImage.Information);
                return false;
            }
            // A null key means the view has no open NAV invoice for this receipt.
            var navKulcs = navBejovoSzamlakNezet.NyitottBevetelezesNavKulcsa(id);
            if (navKulcs == null)
            {
                // Gives a message only when a saved draft still exists, meaning the
                // invoice–receipt link is broken rather than absent.
                var kapcsolatiAkadaly = NavBevetelezesKapcsolatiAkadaly(_adatbazis, id);
                if (kapcsolatiAkadaly != null)
                {
                    FelhasznaloiUzenetMegjelenitese(
                        kapcsolatiAkadaly,
                        "NAV-bevételezés folytatása", MessageBoxImage.Information);
                    return false;
                }
            }
            return navKulcs != null ? MegnyitNavBevetelezesiMunkalapot(id, navKulcs) : null;
        }

        /// <summary>
        /// Reuses the draft check with the store-loaded flag forced to false. It therefore returns
        /// its own message whenever the receipt is open and has at least one draft key for source
        /// "NavBevetelezesJavitas".
        /// </summary>
        internal static string? NavBevetelezesKapcsolatiAkadaly(
            System.Data.DataSet? adatbazis, int id) =>
            NavBevetelezesFolytatasiAkadaly(adatbazis, id, navTarBetoltve: false) != null
                ? "A mentett NAV-szerkesztéshez tartozó számla–bevételezés kapcsolat hiányzik vagy " +
                  "már nem érvényes. A kapcsolatot a NAV bejövő számlák áttekintőjében rendezheted."
                : null;

        /// <summary>
        /// Returns null when the store is loaded, when the receipt is missing, closed or
        /// invalidated, or when it has no draft keys. Example: store not loaded, open receipt 7
        /// with one saved draft key, so the waiting message is returned.
        /// </summary>
        internal static string? NavBevetelezesFolytatasiAkadaly(
            System.Data.DataSet? adatbazis, int id, bool navTarBetoltve)
        {
            if (navTarBetoltve) return null;
            var meta = BevetelezesListaKezelo.KeszitMetaadatot(adatbazis, id);
            if (meta == null || meta.Lezart || meta.Ervenytelenitve) return null;
            return MunkalapPiszkozatKapcsolatKezelo.KulcsokForrashoz(
                    adatbazis, "NavBevetelezesJavitas", id, null!).Length == 0
                ? null
                : "Ehhez a bevételezéshez mentett NAV-szerkesztés tartozik. A helyi NAV-számlatár még " +
                  "betöltésre vár; utána a saját munkalapján folytatható.";
        }

        /// <summary>
        /// Does nothing for a null database or after closing has started. A settings failure
        /// cancels any run, clears the incoming state and shows the shortened error. The same
        /// database reference, tax base and environment skip a restart unless ujra is set.
        /// </summary>
        private void InditNavBejovoHatterfrissitest(System.Data.DataSet? db, bool ujra = false)
        {
            if (db == null || closeAnimationPlayed) return;
            string adotorzs;
            NavKornyezet kornyezet;
            try
            {
                adotorzs = AktivKibocsatoAdotorzse();
                // An empty tax base is thrown so the catch below handles it like a settings-load
                // failure.
                if (adotorzs.Length == 0) throw new InvalidOperationException(
                    "A bejövő NAV-számlákhoz előbb add meg a saját cég adószámát a Cégadatok között.");
                kornyezet = NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet();
            }
            catch (Exception ex)
            {
                navBejovoMegszakitas?.Cancel();
                navBejovoMegszakitas = null;
                navBejovoAdatbazis = null;
                UritBejovoNavAllapotot();
                navBejovoFolyamatban = false;
                navBejovoUzenet = RovidHibaUzenet(ex);
                FrissitBejovoNavNezeteket();
                return;
            }
            bool azonos = ReferenceEquals(navBejovoAdatbazis, db)
                && navBejovoAdotorzs == adotorzs
                && navBejovoKornyezet == kornyezet;
            if (azonos && !ujra) return;

            // The previous run is cancelled before its token source is replaced, so its late
            // results can be told apart from the new run's.
            navBejovoMegszakitas?.Cancel();
            navBejovoAdatbazis = db;
            navBejovoAdotorzs = adotorzs;
            navBejovoKornyezet = kornyezet;
            var keres = new CancellationTokenSource();
            var token = keres.Token;
            navBejovoMegszakitas = keres;
            // On a forced rerun with the same scope the old list stays visible while loading; only
            // a scope change clears it.
            if (!azonos) UritBejovoNavAllapotot();
            navBejovoFolyamatban = true;
            navBejovoUzenet = "Helyi NAV-számlatár betöltése…";
            FrissitBejovoNavNezeteket();

            // Fire-and-forget; the token source is passed along so the background run can
            // recognise whether it is still the current one.
            _ = Task.Run(() => FrissitNavBejovotHatterben(db, keres, adotorzs, kornyezet, token));
        }

        private void FrissitBejovoNavNezeteket()
        {
            // The detailed list is refreshed unless the simple pairing view exists and is
            // currently hosted; the simple view is refreshed in every case.
            if (!ReferenceEquals(navBejovoSzamlakHost.Child, navEgyszeruParositasNezet)
                || navEgyszeruParositasNezet == null)
            {
                navBejovoSzamlakNezet?.FrissitTaroltAdatokat(
                    navBejovoTarolo, navBejovoAllapot, navBejovoUzenet, navBejovoFolyamatban);
            }
            FrissitEgyszeruNavNezetet();
        }

        /// <summary>
        /// Clears only the store and its state; callers set the message and the progress flag
        /// themselves.
        /// </summary>
        private void UritBejovoNavAllapotot()
        {
            navBejovoTarolo = null;
            navBejovoAllapot = null;
        }

        private void NavEafaMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // AktualisNavEafa runs first because it may close an open window bound to an
                // outdated profile; the window field is read only afterwards.
                var (hatokor, hatter, profil) = AktualisNavEafa();
                var ablak = navEafaAblak;
                if (ablak != null)
                {
                    ablak.Activate();
                    return;
                }
                // Only one eÁFA window is kept; the Closed handler clears the field so the next
                // click builds a new window.
                ablak = new NavEafaWindow(hatokor.Ceg, hatokor.Adoszam, hatokor.Kornyezet, profil, hatter)
                {
                    Owner = this
                };
                ablak.Closed += (_, _) => navEafaAblak = null;
                navEafaAblak = ablak;
                ablak.Show();
            }
            catch (Exception ex) when (NavEafaProfilHiba(ex))
            {
                HangtalanMessageBox.Show(this, ex.Message,
                    "eÁFA bizonylategyeztetés", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void FolytatNavEafaHatterfeltoltest()
        {
            // The 5-second timer is created and started only while the field is null; later calls
            // just run an immediate check.
            if (navEafaProfilEllenorzo == null)
            {
                navEafaProfilEllenorzo = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
                navEafaProfilEllenorzo.Tick += (_, _) => FrissitNavEafaProfilt();
                navEafaProfilEllenorzo.Start();
            }
            FrissitNavEafaProfilt();
        }

        /// <summary>
        /// Called by the timer and at startup. It lets the existing background object check its
        /// profile, then gets or rebuilds the current one and asks it to start automatically.
        /// </summary>
        private void FrissitNavEafaProfilt()
        {
            if (closeAnimationPlayed) return;
            navEafaHatter?.EllenorizAktivProfilt();
            try
            {
                AktualisNavEafa().Hatter.AutomatikusanIndit();
            }
            catch (Exception ex) when (NavEafaProfilHiba(ex))
            {
                // Logs only when the message differs from the tooltip already shown, so an error
                // repeating every 5 seconds is traced once.
                if (!Equals(navEafaMenu.ToolTip, ex.Message))
                    Trace.TraceWarning("Az eÁFA háttérletöltés nem indult el: " + ex.Message);
                navEafaMenu.ToolTip = ex.Message;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for a missing tax number or a shared-connection error.
        /// The period covers the full months that NavEafaHatterfeltoltes.TeljesHonapok derives from
        /// the current UTC time.
        /// </summary>
        private (NavEafaHatokor Hatokor, NavEafaHatterfeltoltes Hatter, Func<bool> AktualisProfil)
            AktualisNavEafa()
        {
            var db = _adatbazis;
            var ceg = SzamlakibocsatoBeallitasTarolo.Betolt();
            var adoszam = LeltarKibocsatoAdatbazis.Adotorzs(ceg.Adoszam);
            if (adoszam.Length == 0)
                throw new InvalidOperationException(
                    "Az eÁFA használatához add meg a saját cég adószámát a Cégadatok között.");
            if (!string.IsNullOrWhiteSpace(SzamlakibocsatoBeallitasTarolo.KozosKapcsolat?.AllapotHiba))
                throw new InvalidOperationException(SzamlakibocsatoBeallitasTarolo.KozosKapcsolat!.AllapotHiba!);
            var kornyezet = NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet();
            var (kezdo, veg) = NavEafaHatterfeltoltes.TeljesHonapok(DateTimeOffset.UtcNow);
            var hatokor = new NavEafaHatokor(
                ceg.CegAzonosito ?? Guid.Empty, adoszam, kornyezet, kezdo, veg);
            var hatter = navEafaHatter;
            Func<bool>? profil = navEafaAktivProfil;
            // Reuse depends only on the stored profile predicate still returning true, not on
            // comparing the new scope with the one the existing object was built with.
            if (hatter != null && profil != null && profil())
                return (hatokor, hatter, profil);

            // On a profile change the window is closed, and the old object is detached and
            // suspended, so only one object updates the menu.
            navEafaAblak?.Close();
            if (hatter != null)
            {
                hatter.AllapotValtozott -= FrissitNavEafaHatterAllapotot;
                hatter.Felfuggeszt();
            }
            // The local data directory is captured now. The predicate stays true while that path
            // is unchanged, and also once closing has started.
            var profilMappa = LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt;
            navEafaAktivProfil = () =>
                profilMappa == LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt || closeAnimationPlayed;
            navEafaHatter = new NavEafaHatterfeltoltes(LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt,
                hatokor, navEafaAktivProfil);
            navEafaHatter.AllapotValtozott += FrissitNavEafaHatterAllapotot;
            FrissitNavEafaHatterAllapotot();
            return (hatokor, navEafaHatter, navEafaAktivProfil);
        }

        private void FrissitNavEafaHatterAllapotot()
        {
            var hatter = navEafaHatter;
            if (hatter == null) return;
            // The header gains a suffix while the background download runs; an empty status clears
            // the tooltip instead of showing an empty one.
            navEafaMenu.Header = hatter.Fut
                ? "eÁFA bizonylategyeztetés · háttérletöltés"
                : "eÁFA bizonylategyeztetés";
            navEafaMenu.ToolTip = string.IsNullOrEmpty(hatter.Allapot) ? null : hatter.Allapot;
        }

        private void FelfuggesztNavEafaHatterfeltoltest()
        {
            // Stops the timer and suspends the download; FolytatNavEafaHatterfeltoltest does not
            // restart a timer that already exists.
            navEafaProfilEllenorzo?.Stop();
            navEafaHatter?.Felfuggeszt();
        }

        /// <summary>
        /// Lists the failures treated as expected settings or profile problems; other types
        /// propagate out of the click handler and the timer tick.
        /// </summary>
        private static bool NavEafaProfilHiba(Exception ex) =>
            ex is InvalidOperationException or IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException or System.Text.Json.JsonException;

        private void InditNavHalozatFigyelest()
        {
            // Runs only once per window because the trigger field guards it.
            if (_navHalozatiTrigger != null) return;
            _navHalozatiTrigger = new NavHalozatiTrigger(
                () => { if (!closeAnimationPlayed) bizonylatMegjelenito?.FolytatFuggobenLevoNavTranzakciokat(_adatbazis); });
            // NetworkChange is a static event, so it is removed again on Closed; otherwise it
            // would keep the window referenced.
            NetworkChange.NetworkAvailabilityChanged += NavHalozatElerhetosegValtozott;
            Closed += NavHalozatFigyelesLeallitasa;
            // Seeds the trigger with the current availability; the second argument is false here
            // and true for later change events.
            _navHalozatiTrigger.Frissit(NetworkInterface.GetIsNetworkAvailable(), false);
        }

        private void NavHalozatElerhetosegValtozott(object? sender, NetworkAvailabilityEventArgs e)
        {
            // The event arrives off the UI thread, so the update is queued at Background priority,
            // and skipped once the dispatcher is shutting down.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            Dispatcher.BeginInvoke(new Action(() =>
                _navHalozatiTrigger?.Frissit(e.IsAvailable, true)),
                DispatcherPriority.Background);
        }

        private void NavHalozatFigyelesLeallitasa(object? sender, EventArgs e)
        {
            NetworkChange.NetworkAvailabilityChanged -= NavHalozatElerhetosegValtozott;
            Closed -= NavHalozatFigyelesLeallitasa;
            _navHalozatiTrigger?.Leallit();
        }

        private void InditAutomatikusElesNavTortenetiLekerdezest(
            System.Data.DataSet? adatbazis, bool bejovoUjra = false)
        {
            InditNavBejovoHatterfrissitest(adatbazis, bejovoUjra);
            InditNavKimenoHatterfrissitest(adatbazis, bejovoUjra);
            // The first callback is the run's validity check: false once closing begins or the
            // database is replaced. The later callbacks check the same thing before they touch the
            // UI.
            _navTortenetiEgyeztetesHattermunka.Indit(
                adatbazis,
                () => !closeAnimationPlayed && ReferenceEquals(_adatbazis, adatbazis),
                () =>
                {
                    // Refreshes the document list only while the viewer is visible, keeping the
                    // current selection.
                    if (!closeAnimationPlayed && ReferenceEquals(_adatbazis, adatbazis)
                        && bizonylatMegjelenito?.IsVisible == true)
                        bizonylatMegjelenito.FrissitAktualisListatKivalasztasMegorzesevel();
                },
                uzenet => MutatNavTortenetiAllapotot(
                    adatbazis, uzenet, NavTortenetiUiAllapot.Folyamatban),
                futasiHiba => MutatNavTortenetiAllapotot(
                    adatbazis,
                    $"{NavAdatszolgaltatasiBeallitasTarolo.Kod(futasiHiba.Kornyezet)} NAV-történeti lekérdezési hiba: {RovidHibaUzenet(futasiHiba.Kivetel)}",
                    NavTortenetiUiAllapot.Hiba),
                eredmeny => MutatNavTortenetiAllapotot(
                    adatbazis,
                    NavTortenetiBefejezesUzenete(adatbazis, eredmeny),
                    NavTortenetiBefejezesAllapota(adatbazis, eredmeny)));
        }

        /// <summary>
        /// Safe to call from any thread. On the UI thread it updates the card directly; otherwise
        /// it queues the update, unless the dispatcher is shutting down.
        /// </summary>
        private void MutatNavTortenetiAllapotot(
            System.Data.DataSet? adatbazis,
            string uzenet,
            NavTortenetiUiAllapot allapot)
        {
            void MutatUiSzalon()
            {
                // A status from a run on a database that has since been replaced is ignored.
                if (closeAnimationPlayed || !ReferenceEquals(_adatbazis, adatbazis)) return;
                bool kritikus = allapot == NavTortenetiUiAllapot.Hiba;
                var ui = navTortenetiAllapotKartya.DataContext as NavTortenetiAllapotKartyaUi;
                // Clearing DataContext and assigning it again makes the card's bindings read the
                // changed properties anew.
                navTortenetiAllapotKartya.DataContext = null;
                if (ui != null)
                {
                    ui.Uzenet = uzenet;
                    ui.Kritikus = kritikus;
                    navTortenetiAllapotKartya.DataContext = ui;
                }
                navTortenetiAllapotKartya.Visibility = Visibility.Visible;
            }
            try
            {
                if (Dispatcher.CheckAccess()) MutatUiSzalon();
                else if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    Dispatcher.BeginInvoke((Action)MutatUiSzalon, DispatcherPriority.Background);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void NavTortenetiAllapotBezar_Click(object sender, RoutedEventArgs e)
            => navTortenetiAllapotKartya.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Example: two environment errors with one successful environment give the "részben
        /// sikerült" text, with the errors joined by " · ". The found and still-to-reconcile counts
        /// are appended only when non-zero.
        /// </summary>
        private static string NavTortenetiBefejezesUzenete(
            System.Data.DataSet? adatbazis, NavTortenetiHattermunkaEredmeny eredmeny)
        {
            string uzenet;
            if (eredmeny.Hibak.Count == 0)
                uzenet = "A NAV-történeti lekérdezés befejeződött.";
            else
            {
                var hibak = string.Join(" · ", eredmeny.Hibak.Select(futasiHiba =>
                    $"{NavAdatszolgaltatasiBeallitasTarolo.Kod(futasiHiba.Kornyezet)}: {RovidHibaUzenet(futasiHiba.Kivetel)}"));
                uzenet = eredmeny.SikeresKornyezetekSzama > 0
                    ? $"A NAV-történeti lekérdezés részben sikerült. {hibak}"
                    : $"A NAV-történeti lekérdezés nem sikerült. {hibak}";
            }
            if (eredmeny.Megtalalt > 0)
                uzenet += $" Biztonságosan egyeztetett számlák: {eredmeny.Megtalalt}.";
            if (eredmeny.Ellenorizendo > 0)
                uzenet += $" EGYEZTETENDŐ maradt: {eredmeny.Ellenorizendo}.";
            // The imported-invoice count is computed only in the Felhasznaloi program variant;
            // otherwise it is zero.
            var importLocked = LELTAR.Shared.LeltarProgramValtozatKezelo.Felhasznaloi ? ImportaltEgyeztetendoSzamlakSzama(adatbazis) : 0;
            if (importLocked > 0)
                uzenet += $" Az ÉLES NAV-ellenőrzés {importLocked} importált számlát nem tudott " +
                          "DONE állapotban igazolni. A Számlák nézetben ezek EGYEZTETENDŐ " +
                          "állapotúak; a kiválasztott számlánál a program felajánlja az ÉLES " +
                          "NAV-beküldést.";
            return uzenet;
        }

        /// <summary>
        /// Precedence: any error gives Hiba. Otherwise remaining items to reconcile give
        /// Figyelmeztetes. Imported invoices awaiting reconciliation in the Felhasznaloi variant
        /// give Figyelmeztetes as well. Anything else is Siker.
        /// </summary>
        private static NavTortenetiUiAllapot NavTortenetiBefejezesAllapota(
            System.Data.DataSet? adatbazis, NavTortenetiHattermunkaEredmeny eredmeny)
        {
            if (eredmeny.Hibak.Count > 0) return NavTortenetiUiAllapot.Hiba;
            if (eredmeny.Ellenorizendo > 0) return NavTortenetiUiAllapot.Figyelmeztetes;
            if (!LELTAR.Shared.LeltarProgramValtozatKezelo.Felhasznaloi || ImportaltEgyeztetendoSzamlakSzama(adatbazis) <= 0)
                return NavTortenetiUiAllapot.Siker;
            return NavTortenetiUiAllapot.Figyelmeztetes;
        }

        /// <summary>
        /// Keeps only the first line of the message and limits it to 360 characters. A
        /// 500-character line becomes its first 359 characters plus "…". A null exception gives the
        /// fallback text.
        /// </summary>
        private static string RovidHibaUzenet(Exception kivetel)
        {
            string uzenet = kivetel?.Message ?? "Ismeretlen hiba.";
            int sortores = uzenet.IndexOfAny(['\r', '\n']);
            if (sortores >= 0) uzenet = uzenet[..sortores];
            return uzenet.Length <= 360 ? uzenet : string.Concat(uzenet.AsSpan(0, 359), "…");
        }

        /// <summary>
        /// Returns 0 for a null database or a missing "szamlak" table. It counts non-deleted,
        /// imported rows whose normalized nav_allapot equals "egyeztetendo". A missing column or
        /// DBNull is normalized from "".
        /// </summary>
        private static int ImportaltEgyeztetendoSzamlakSzama(System.Data.DataSet? adatbazis)
        {
            var szamlak = adatbazis?.Tables["szamlak"];
            if (szamlak == null) return 0;
            return szamlak.Rows.Cast<System.Data.DataRow>().Count(sor =>
                sor.RowState != System.Data.DataRowState.Deleted
                && LELTAR.Shared.BizonylatForrasKezelo.ImportbolSzarmazik(sor)
                && string.Equals(
                    LELTAR.Shared.BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(
                        sor.Table.Columns.Contains("nav_allapot") && !sor.IsNull("nav_allapot")
                            ? Convert.ToString(sor["nav_allapot"]) ?? ""
                            : ""),
                    "egyeztetendo", StringComparison.Ordinal));
        }

        private void NavKapcsolatBeallitasokMenu_Click(object sender, RoutedEventArgs e)
        {
            var ablak = new NavKapcsolatBeallitasWindow
            {
                Owner = this
            };
            TulajdonosonBeluliAblakKezelo.Beallit(ablak);
            // The incoming run is cancelled before the modal dialog, because its settings may
            // change there.
            navBejovoMegszakitas?.Cancel();
            navBejovoMegszakitas = null;
            ablak.ShowDialog();
            // The database reference is kept, but the forced rerun below restarts the refresh
            // regardless of the scope comparison.
            UritBejovoNavAllapotot();
            bizonylatMegjelenito?.FolytatFuggobenLevoNavTranzakciokat(_adatbazis);
            InditAutomatikusElesNavTortenetiLekerdezest(_adatbazis, bejovoUjra: true);
        }

        /// <summary>
        /// Pushes the outgoing fields to the document viewer; the environment is passed as its Kod
        /// text.
        /// </summary>
        private void MutatNavKimenoAdatokat()
        {
            bizonylatMegjelenito.NavKimenoCegAdoszam = navKimenoAdoszam;
            bizonylatMegjelenito.NavKimenoKornyezet =
                NavAdatszolgaltatasiBeallitasTarolo.Kod(navKimenoKornyezet);
            bizonylatMegjelenito.FrissitNavKimenoAdatokat(
                navKimenoAdatok, navKimenoUzenet, navKimenoFut);
        }

        /// <summary>
        /// Clearing the database reference means the next start never counts as the same scope, so
        /// it always reloads.
        /// </summary>
        private void TorolNavKimenoAdatokat()
        {
            navKimenoMegszakitas?.Cancel();
            navKimenoMegszakitas = null;
            navKimenoAdatbazis = null;
            navKimenoAdoszam = "";
            navKimenoAdatok = Array.Empty<NavKimenoListaAdat>();
            navKimenoUzenet = "";
            navKimenoFut = false;
            MutatNavKimenoAdatokat();
        }

        /// <summary>
        /// Also passed to Ment as a callback, so a database swap during saving resets the outgoing
        /// state.
        /// </summary>
        private void EllenorizNavKimenoAdatbazisCseret()
        {
            if (!ReferenceEquals(navKimenoAdatbazis, _adatbazis))
                TorolNavKimenoAdatokat();
        }

        /// <summary>
        /// Throws when the shared connection reports an error. Otherwise returns the tax base of
        /// the configured company, which may be empty; callers check for that.
        /// </summary>
        private static string AktivKibocsatoAdotorzse()
        {
            var hiba = SzamlakibocsatoBeallitasTarolo.KozosKapcsolat?.AllapotHiba;
            if (!string.IsNullOrEmpty(hiba)) throw new InvalidOperationException(hiba);
            return LeltarKibocsatoAdatbazis.Adotorzs(SzamlakibocsatoBeallitasTarolo.Betolt().Adoszam);
        }

        /// <summary>
        /// Non-throwing counterpart: false on a connection error, a failed load, or a different tax
        /// base.
        /// </summary>
        private static bool AzonosAktivKibocsato(string adotorzs) =>
            string.IsNullOrWhiteSpace(SzamlakibocsatoBeallitasTarolo.KozosKapcsolat?.AllapotHiba)
            && SzamlakibocsatoBeallitasTarolo.TryBetolt(out var ceg, out _)
            && LeltarKibocsatoAdatbazis.Adotorzs(ceg.Adoszam) == adotorzs;

        private int MentNavKimenoTermekKoteseket(
            NavKimenoListaAdat adat, IReadOnlyList<NavKimenoTermekValasztas> valasztasok)
        {
            // UI thread only, because it reads and may reset fields that only the dispatcher
            // writes.
            Dispatcher.VerifyAccess();
            // The database is captured before the swap check, which may clear navKimenoAdatbazis.
            var db = navKimenoAdatbazis;
            EllenorizNavKimenoAdatbazisCseret();
            var kornyezetKod = NavAdatszolgaltatasiBeallitasTarolo.Kod(navKimenoKornyezet);
            var forras = NavKimenoTermekKotesSzolgaltatas.Forras(
                adat, navKimenoAdoszam, kornyezetKod);
            // After a swap the list is empty, so no match is found and saving is refused. A
            // matching id with a different source hash also means the invoice changed since it was
            // opened.
            var egyezoAdat = navKimenoAdatok.SingleOrDefault(
                aktualis => aktualis.Azonosito == adat.Azonosito);
            if (egyezoAdat == null || NavKimenoTermekKotesSzolgaltatas.Forras(
                egyezoAdat, navKimenoAdoszam, kornyezetKod).ForrasSha256 != forras.ForrasSha256)
                throw new InvalidOperationException(
                    "A NAV-számla forrása közben megváltozott. Nyisd meg újra a számlát.");
            NavKimenoTermekKotesSzolgaltatas.EllenorizNincsKorrekcio(adat, navKimenoAdatok);

            var mentve = NavKimenoTermekKotesSzolgaltatas.Ment(
                db, adat, navKimenoAdoszam, kornyezetKod, valasztasok, EllenorizNavKimenoAdatbazisCseret);
            // The bindings are already saved, so a view-refresh failure is only traced and the
            // count is still returned.
            if (mentve > 0)
            {
                try { FrissitAdatbazisFuggoNezeteket(); }
                catch (Exception ex)
                {
                    Trace.TraceError("A NAV-készletkötés mentve, nézetfrissítés: " + ex);
                }
            }

            return mentve;
        }

        /// <summary>
        /// Follows the incoming refresh, with two differences. An unchanged scope without ujra only
        /// re-displays the current data. A forced rerun with the same scope cancels the old run but
        /// keeps its list on screen.
        /// </summary>
        private void InditNavKimenoHatterfrissitest(System.Data.DataSet? db, bool ujra = false)
        {
            if (db == null || closeAnimationPlayed) return;
            string tax;
            NavKornyezet kornyezet;
            SzamlakibocsatoBeallitasok ceg;
            try
            {
                tax = AktivKibocsatoAdotorzse();
                ceg = SzamlakibocsatoBeallitasTarolo.Betolt();
                if (tax.Length == 0) throw new InvalidOperationException(
                    "A kimenő NAV-számlákhoz előbb add meg a saját cég adószámát a Cégadatok között.");
                kornyezet = NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet();
            }
            catch (Exception ex)
            {
                // Clears the list first, then shows the settings error as the status.
                TorolNavKimenoAdatokat();
                navKimenoUzenet = ex.Message;
                MutatNavKimenoAdatokat();
                return;
            }
            bool azonos = ReferenceEquals(navKimenoAdatbazis, db)
                && navKimenoAdoszam == tax
                && navKimenoKornyezet == kornyezet;
            if (azonos && !ujra)
            {
                MutatNavKimenoAdatokat();
                return;
            }
            if (!azonos) TorolNavKimenoAdatokat();
            else navKimenoMegszakitas?.Cancel();
            navKimenoAdatbazis = db;
            navKimenoAdoszam = tax;
            navKimenoKornyezet = kornyezet;
            var keres = new CancellationTokenSource();
            navKimenoMegszakitas = keres;
            var token = keres.Token;
            navKimenoFut = true;
            navKimenoUzenet = "Kimenő NAV-számlák helyi példányának betöltése…";
            MutatNavKimenoAdatokat();

            _ = Task.Run(async () =>
            {
                // Every report is marshalled to the UI thread. It is dropped when a newer run
                // replaced this token source, the database changed, or
                // NavKimenoHatterfrissitesErvenyes rejects the captured company, tax base and
                // environment.
                void Kozvetit(IReadOnlyList<NavKimenoListaAdat>? adatok, string uzenet, bool fut)
                    => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!ReferenceEquals(navKimenoMegszakitas, keres)
                            || !ReferenceEquals(navKimenoAdatbazis, db)
                            || !NavKimenoHatterfrissitesErvenyes(db, ceg, tax, kornyezet)) return;
                        if (adatok != null) navKimenoAdatok = adatok;
                        navKimenoUzenet = uzenet;
                        navKimenoFut = fut;
                        MutatNavKimenoAdatokat();
                    }), DispatcherPriority.Background);
                try
                {
                    // The outgoing store lives under the root directory's "NAV-kimeno" folder and
                    // is scoped by tax base and environment.
                    var tarolo = new NavBejovoTarolo(
                        Path.Combine(LeltarKozosUtvonalak.GyokerKonyvtarUt, "NAV-kimeno"), tax, kornyezet);
                    var kezdoAdatok = NavKimenoHattermunka.Betolt(tarolo, tax);
                    // The local invoices are shown before any NAV query, so the list is filled
                    // even if the query fails.
                    Kozvetit(kezdoAdatok, "A helyi számlák betöltve. NAV-frissítés…", true);
                    token.ThrowIfCancellationRequested();
                    using NavBejovoLekerdezo lekerdezo = NavTesztBekuldo.LetrehozKimenoLekerdezot(kornyezet, tax);
                    string utolsoUzenet = "";
                    await new NavKimenoHattermunka(tarolo, tax, lekerdezo.ListaAsync, lekerdezo.ReszletAsync, kezdoAdatok)
                        .FuttatAsync(DateTime.UtcNow, (adatok, uzenet) =>
                        {
                            utolsoUzenet = uzenet;
                            Kozvetit(adatok, uzenet, true);
                        }, token).ConfigureAwait(false);
                    // The final status repeats the last progress message; null data keeps the list
                    // already shown.
                    Kozvetit(null, utolsoUzenet, false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    Kozvetit(null, "A mentett számlák megmaradtak.", false);
                }
                catch (Exception ex)
                {
                    Kozvetit(null, ex.Message, false);
                }
            });
        }

        private void MegnyitNavSzamlaOsszehasonlitot()
        {
            // The comparer is never opened in the Felhasznaloi variant, and opening it again while
            // visible does nothing.
            if (LELTAR.Shared.LeltarProgramValtozatKezelo.Felhasznaloi) return;
            if (navSzamlaOsszehasonlito.Visibility == Visibility.Visible) return;
            BezarKulsoNezeteket();
            navSzamlaOsszehasonlito.Betolt(_adatbazis);
            navSzamlaOsszehasonlito.Visibility = Visibility.Visible;
            munkalapKezelo.KulsoNezetLathatosagaValtozott(true);
            FrissitBeallitasokGombLathatosagat();
            FrissitFejlecKijelolestAktivNezetAlapjan();
        }

        private void NavSzamlaOsszehasonlito_BezarasKerve(object? sender, EventArgs e)
        {
            BezarNavSzamlaOsszehasonlitot();
        }

        private void BezarNavSzamlaOsszehasonlitot()
        {
            if (navSzamlaOsszehasonlito == null ||
                navSzamlaOsszehasonlito.Visibility != Visibility.Visible) return;
            // Any running NAV query is stopped before the view is hidden.
            navSzamlaOsszehasonlito.MegszakitNavLekerdezest();
            navSzamlaOsszehasonlito.Visibility = Visibility.Collapsed;
            // External views still count as visible while the document viewer or the table panel
            // is shown.
            munkalapKezelo.KulsoNezetLathatosagaValtozott(
                bizonylatMegjelenito.Visibility == Visibility.Visible
                || tablaMegjelenitoPanel.Visibility == Visibility.Visible);
            FrissitBeallitasokGombLathatosagat();
            FrissitFejlecKijelolestAktivNezetAlapjan();
        }

        private void NyomtatoBeallitasokMenu_Click(object sender, RoutedEventArgs e)
        {
            // Only one printer settings window is kept: an existing one is restored from minimized
            // and activated.
            if (nyomtatoBeallitasAblak != null)
            {
                if (nyomtatoBeallitasAblak.WindowState == WindowState.Minimized)
                    nyomtatoBeallitasAblak.WindowState = WindowState.Normal;
                nyomtatoBeallitasAblak.Activate();
                return;
            }

            var ablak = new NyomtatoBeallitasWindow
            {
                Owner = this,
                ShowInTaskbar = false
            };
            nyomtatoBeallitasAblak = ablak;
            ablak.Closed += (kuldo, esemeny) =>
            {
                // The field is cleared only if it still refers to this window, so a newer window's
                // reference is not lost.
                if (ReferenceEquals(nyomtatoBeallitasAblak, ablak))
                    nyomtatoBeallitasAblak = null;
            };
            TulajdonosonBeluliAblakKezelo.Beallit(ablak);
            TulajdonosonBeluliAblakKezelo.VisszaadFokusztBezaraskor(ablak);
            // While this window is open, style panels are not hidden when the main window loses
            // focus; the Closed handler turns this back off.
            munkalapKezelo.StilusPanelekDeaktivaltRejtesenekFelfuggesztese = true;
            ablak.Closed += (a, args) =>
                    munkalapKezelo.StilusPanelekDeaktivaltRejtesenekFelfuggesztese = false;
            ablak.Show();
        }
    }
}
