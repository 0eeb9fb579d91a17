/*
 * Runs the NAV-history reconciliation in the background for each environment in Kornyezetek, with
 * at most one run in progress per DataSet. Indit reserves the DataSet in a lock-guarded set and
 * starts FuttatAsync without awaiting it. The run calls the injected EgyeztetesFuttato once per
 * environment, adds up the counts and collects each environment's failure, and its finally block
 * releases the reservation. Caller callbacks are wrapped so that a throwing callback is only
 * traced and never stops the run. The two small classes carry one environment's failure and the
 * final totals handed to the completion callback.
 */
using LELTAR.NAV;
using LELTAR.Shared;
using System.Data;
using System.Diagnostics;

namespace LELTAR_WPF
{
    #region Automatikus NAV-történeti háttérmunka állapota

    internal sealed class NavTortenetiHattermunkaHiba
    {
        internal NavTortenetiHattermunkaHiba(NavKornyezet kornyezet, Exception kivetel)
        {
            Kornyezet = kornyezet;
            // The exception is required, while the environment value is stored exactly as given.
            Kivetel = kivetel ?? throw new ArgumentNullException(nameof(kivetel));
        }

        internal NavKornyezet Kornyezet { get; }
        internal Exception Kivetel { get; }
    }

    internal sealed class NavTortenetiHattermunkaEredmeny
    {
        internal NavTortenetiHattermunkaEredmeny(int sikeresKornyezetekSzama, int megtalalt,
            int ellenorizendo, IReadOnlyList<NavTortenetiHattermunkaHiba> hibak)
        {
            SikeresKornyezetekSzama = sikeresKornyezetekSzama;
            Megtalalt = megtalalt;
            Ellenorizendo = ellenorizendo;
            // A null list becomes an empty array, so readers of Hibak need no null check.
            Hibak = hibak ?? Array.Empty<NavTortenetiHattermunkaHiba>();
        }

        internal int SikeresKornyezetekSzama { get; }
        internal int Megtalalt { get; }
        internal int Ellenorizendo { get; }
        internal IReadOnlyList<NavTortenetiHattermunkaHiba> Hibak { get; }
    }

    #endregion

    /// <summary>
    /// Háttérben futtatja az automatikus NAV-történeti egyeztetést a lekérdezendő környezetekre,
    /// adatbázisonként egyszerre legfeljebb egy futással.
    /// </summary>
    internal sealed class NavTortenetiEgyeztetesHattermunka
    {
        #region Függőségek és állapot

        /// <summary>
        /// Felhasználói változatban az éles, egyébként a teszt környezetet kérdezi le.
        /// </summary>
        internal static IReadOnlyList<NavKornyezet> Kornyezetek { get; } = LeltarProgramValtozatKezelo.Felhasznaloi
            ? [NavKornyezet.Eles]
            : [NavKornyezet.Teszt];

        /// <summary>
        /// Reconciles one environment. Alkalmazhato is passed through so the runner can tell
        /// whether the work is still wanted, and haladas receives its progress text.
        /// </summary>
        internal delegate Task<NavTortenetiEgyeztetesEredmeny> EgyeztetesFuttato(DataSet adatbazis,
            NavKornyezet kornyezet,
            Func<bool>? alkalmazhato,
            Action<string>? haladas);

        private readonly EgyeztetesFuttato _egyeztetesFuttato;
        private readonly object _zar = new();
        /// <summary>
        /// Holds the DataSets whose run is in progress; it is read and changed only under _zar.
        /// </summary>
        private readonly HashSet<DataSet> _folyamatbanLevoAdatbazisok = [];

        #endregion

        #region Konstruktor és publikus művelet

        /// <summary>
        /// The test environment goes to the test-history reconciliation, which takes no environment
        /// argument. Every other environment goes to EgyeztetAsync along with the environment.
        /// </summary>
        internal NavTortenetiEgyeztetesHattermunka()
            : this((adatbazis, kornyezet, alkalmazhato, haladas) => kornyezet != NavKornyezet.Teszt
                ? NavTortenetiEgyezteto.EgyeztetAsync(adatbazis, kornyezet, alkalmazhato, haladas)
                : NavTortenetiEgyezteto.EgyeztetLeltarTesztElozmenyeketAsync(adatbazis, alkalmazhato, haladas)) { }

        internal NavTortenetiEgyeztetesHattermunka(EgyeztetesFuttato egyeztetesFuttato)
        {
            _egyeztetesFuttato = egyeztetesFuttato ?? throw new ArgumentNullException(nameof(egyeztetesFuttato));
        }

        /// <summary>
        /// Returns false for a null DataSet or when the same DataSet already has a run in progress.
        /// It returns true once the background run has started, and only then will any callback
        /// fire.
        /// </summary>
        internal bool Indit(DataSet adatbazis, Func<bool>? alkalmazhato,
            Action? sikeresBefejezes = null, Action<string>? haladas = null, Action<NavTortenetiHattermunkaHiba>? hiba = null,
            Action<NavTortenetiHattermunkaEredmeny>? befejezes = null)
        {
            if (adatbazis is null) return false;
            lock (_zar)
            {
                // HashSet.Add returns false for a duplicate, so the check and the reservation
                // happen as one step under the lock.
                if (!_folyamatbanLevoAdatbazisok.Add(adatbazis)) return false;
            }
            // The task is not awaited, so Indit returns at once. FuttatAsync's own handlers and
            // finally block deal with errors and with releasing the reservation.
            _ = FuttatAsync(adatbazis, alkalmazhato, sikeresBefejezes, haladas, hiba, befejezes);
            return true;
        }

        private async Task FuttatAsync(DataSet adatbazis, Func<bool>? alkalmazhato,
            Action? sikeresBefejezes, Action<string>? haladas,
            Action<NavTortenetiHattermunkaHiba>? hiba, Action<NavTortenetiHattermunkaEredmeny>? befejezes)
        {
            try
            {
                int sikeresKornyezetekSzama = 0;
                int megtalalt = 0;
                int ellenorizendo = 0;
                var hibak = new List<NavTortenetiHattermunkaHiba>();
                foreach (NavKornyezet kornyezet in Kornyezetek)
                {
                    try
                    {
                        JelezHaladast(haladas, NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet) + " NAV-történeti lekérdezés indul…");
                        var egyeztetesEredmeny = await _egyeztetesFuttato(adatbazis, kornyezet, alkalmazhato,
                                (string uzenet) => JelezHaladast(haladas, uzenet));
                        sikeresKornyezetekSzama++;
                        // A null result still counts the environment as successful but adds zero
                        // to both totals.
                        megtalalt += egyeztetesEredmeny?.Megtalalt ?? 0;
                        ellenorizendo += egyeztetesEredmeny?.Ellenorizendo ?? 0;
                        JelezHaladast(haladas, NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet) + " NAV-történeti lekérdezés kész.");
                    }
                    catch (OperationCanceledException) when (alkalmazhato is not null && !alkalmazhato())
                    {
                        // Cancellation is rethrown only when alkalmazhato now reports false. The
                        // outer catch then swallows it, so neither the success nor the completion
                        // callback runs. A cancellation while alkalmazhato is null or still true
                        // falls through to the general catch and is recorded as that environment's
                        // failure.
                        throw;
                    }
                    catch (Exception kivetel)
                    {
                        // The error is traced, recorded and reported, and the loop goes on to the
                        // next environment.
                        Trace.TraceError("Az automatikus {0} NAV-történeti lekérdezés hibája: {1}", kornyezet, kivetel);
                        var futasiHiba = new NavTortenetiHattermunkaHiba(kornyezet, kivetel);
                        hibak.Add(futasiHiba);
                        JelezHibat(hiba, futasiHiba);
                    }
                }
                // With one environment that throws, sikeresKornyezetekSzama stays 0, so this is
                // skipped and only the completion callback runs, carrying one error.
                if (sikeresKornyezetekSzama > 0)
                    JelezSikeresBefejezest(sikeresBefejezes);
                // Runs after the success callback on every run that was not cancelled, even when
                // every environment failed.
                JelezBefejezest(befejezes, new NavTortenetiHattermunkaEredmeny(
                    sikeresKornyezetekSzama, megtalalt, ellenorizendo, hibak.AsReadOnly()));
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (_zar)
                {
                    // Because this is in finally, the DataSet is freed for a later Indit even
                    // after cancellation or an unexpected exception.
                    _folyamatbanLevoAdatbazisok.Remove(adatbazis);
                }
            }
        }

        private static void JelezHaladast(Action<string>? haladas, string uzenet)
        {
            // A null message is passed on as an empty string.
            try { haladas?.Invoke(uzenet ?? ""); }
            catch (Exception kivetel) { Trace.TraceError("A NAV-történeti haladásjelzés hibája: {0}", kivetel); }
        }

        private static void JelezHibat(Action<NavTortenetiHattermunkaHiba>? hiba, NavTortenetiHattermunkaHiba futasiHiba)
        {
            try { hiba?.Invoke(futasiHiba); }
            catch (Exception kivetel) { Trace.TraceError("A NAV-történeti hibajelzés hibája: {0}", kivetel); }
        }

        private static void JelezBefejezest(Action<NavTortenetiHattermunkaEredmeny>? befejezes,
            NavTortenetiHattermunkaEredmeny eredmeny)
        {
            try { befejezes?.Invoke(eredmeny); }
            catch (Exception kivetel) { Trace.TraceError("A NAV-történeti befejezésjelzés hibája: {0}", kivetel); }
        }

        private static void JelezSikeresBefejezest(Action? sikeresBefejezes)
        {
            try { sikeresBefejezes?.Invoke(); }
            catch (Exception kivetel) { Trace.TraceError("A NAV-történeti sikeres befejezés jelzésének hibája: {0}", kivetel); }
        }

        #endregion
    }
}
