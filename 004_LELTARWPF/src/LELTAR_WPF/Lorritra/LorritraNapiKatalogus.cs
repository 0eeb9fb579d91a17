/*
 * Keeps a catalogue that is downloaded at most once a day by default, stores it as JSON at a file
 * path, and exposes the current state as a lock-guarded snapshot. FrissitAsync starts at most one
 * background run. The run reads the saved file under an exclusive lock file and publishes it.
 * Unless the run is forced or the file shows today's date, it records today's attempt, downloads
 * with progress reports, then saves and publishes the merged result. A complete download replaces
 * the stored result, and an incomplete one is kept beside an existing full result as a partial.
 * Every published state has private prices stripped by the session checks, and Valtozott fires
 * after each change, from the background run's thread during a refresh.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace LELTAR_WPF.Lorritra;

internal sealed class LorritraNapiKatalogus : IDisposable
{
    /// <summary>
    /// JSON file path; the ".lock" file and the temporary files used while saving are named from
    /// it.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Clock that decides what "today" is for the once-a-day check.
    /// </summary>
    private readonly Func<DateTime> now;
    private readonly Func<IProgress<LorritraLetoltesHaladas>?, CancellationToken, Task<LorritraLetoltesEredmeny>> download;
    private readonly object sync = new();
    /// <summary>
    /// Placeholder shown until the first load; its stored part matches what Betolt returns when no
    /// file exists.
    /// </summary>
    private LorritraNapiAllapot state = new(new LorritraNapiTaroltAllapot(1, null, null, null, ""), false,
        "A mentett katalógus betöltése…");
    /// <summary>
    /// Task of the run in progress; concurrent FrissitAsync calls get this task instead of starting
    /// a second run.
    /// </summary>
    private Task? running;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// False until a run has read the file, so an automatic refresh never trusts the placeholder's
    /// empty attempt date.
    /// </summary>
    private bool loaded;
    private bool disposed;
    internal LorritraKatalogusKapcsolat Kapcsolat { get; }
    internal event EventHandler? Valtozott;
    /// <summary>Az aktuális állapot egyetlen, atomikusan készített pillanatképe.</summary>
    internal LorritraNapiAllapot Allapot
    {
        get { lock (sync) return state; }
    }

    internal LorritraNapiKatalogus(string path,
        Func<IProgress<LorritraLetoltesHaladas>?, CancellationToken, Task<LorritraLetoltesEredmeny>>? download = null,
        Func<DateTime>? now = null, LorritraKatalogusKapcsolat? kapcsolat = null)
    {
        this.path = path;
        this.now = now ?? (() => DateTime.Now);
        Kapcsolat = kapcsolat ?? new LorritraKatalogusKapcsolat(null, null);
        // Unsubscribed in Dispose; session changes strip private prices from the published state.
        Kapcsolat.MunkamenetValtozott += MunkamenetValtozott;
        this.download = download ?? Kapcsolat.LetoltAsync;
    }

    /// <summary>
    /// With kezi true, the download runs even if it was already tried today, but a run in progress
    /// is still joined rather than restarted.
    /// </summary>
    internal Task FrissitAsync(bool kezi = false)
    {
        DateOnly today;
        lock (sync)
        {
            if (disposed)
            {
                return Task.CompletedTask;
            }
            if (running is not null && !running.IsCompleted)
            {
                return running;
            }
            today = DateOnly.FromDateTime(now());
            // A second automatic call later the same day returns at once, while the first call
            // after midnight starts a new run.
            if (!kezi && loaded && state.Tarolt.ProbaltNap >= today)
            {
                return Task.CompletedTask;
            }
            var source = new CancellationTokenSource();
            cancellation = source;
            // Runs on the thread pool, so the synchronous file work below never blocks the caller.
            var task = Task.Run(() => FeldolgozAsync(today, kezi, source));
            running = task;
            return task;
        }
    }

    private async Task FeldolgozAsync(DateOnly today, bool force, CancellationTokenSource cancel)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // FileShare.None makes a second holder of the lock file fail with an exception, which
            // ends in the catch block below; the lock is held across the whole download.
            using var _ = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
            LorritraNapiTaroltAllapot current;
            try { current = Betolt(); }
            catch when (force) { current = Allapot.Tarolt; }
            lock (sync) loaded = true;
            Publikal(new LorritraNapiAllapot(current, false, current.Uzenet));
            cancel.Token.ThrowIfCancellationRequested();
            // Checked again against the date just read from the file, because the file may have
            // changed since FrissitAsync checked the in-memory state.
            if (!force && current.ProbaltNap >= today) return;

            current = current with
            {
                ProbaltNap = today,
                Uzenet = "A napi LORRITRA-letöltést ma már elindítottuk. Újrapróbálás: kézi frissítés.",
            };
            // The attempt date is saved before downloading, so a failed or interrupted download
            // still counts as today's try.
            Ment(current);
            Publikal(new LorritraNapiAllapot(current, true, "LORRITRA-lista letöltése a háttérben…"));

            // Each progress report republishes the current stored state with the busy flag and a
            // counter message.
            var progress = new KozvetlenHaladas(p => Publikal(new LorritraNapiAllapot(Allapot.Tarolt, true,
                $"LORRITRA-letöltés: {p.FeldolgozottOldalak} oldal; {p.Termekek} termék; {p.Hibak} hiba.")));
            var result = await download(progress, cancel.Token).ConfigureAwait(false);
            // Read from the published state, which Publikal has already filtered of private
            // prices.
            current = Allapot.Tarolt;
            // A nyers HTML egy teljes letöltésnyi ballasztot jelentene minden mentésben.
            result = result with { Oldalak = result.Oldalak.Select(p => p with { Html = "" }).ToArray() };
            // A session-expired warning wins over the completeness message.
            var fail = result.Figyelmeztetesek.FirstOrDefault(f => f.Kod == "MunkamenetLejart")?.Uzenet;
            var statusu = fail ?? (result.LetoltesTeljes
                ? "A napi LORRITRA-katalógus letöltése teljes."
                : result.Megszakitva
                ? "A LORRITRA-letöltés megszakadt; a korábbi lista megmaradt."
                : "A LORRITRA-letöltés részleges; a korábbi lista megmaradt.");
            // Complete download: it becomes Eredmeny and Reszleges is cleared. Incomplete with no
            // stored result: it becomes Eredmeny. Incomplete with a stored result: the old
            // Eredmeny stays and the new one goes to Reszleges.
            current = current with
            {
                Eredmeny = result.LetoltesTeljes || current.Eredmeny is null ? result : current.Eredmeny,
                Reszleges = !result.LetoltesTeljes && current.Eredmeny is not null ? result : null,
                Uzenet = statusu,
            };
            Publikal(new LorritraNapiAllapot(current, true, "A letöltött katalógus mentése…"));
            Ment(current);
            Publikal(new LorritraNapiAllapot(current, false, statusu));
        }
        catch (Exception ex)
        {
            // On failure nothing is written to the file; only the in-memory message changes.
            var msg = ex is OperationCanceledException ? "A LORRITRA-letöltés megszakadt; a korábbi lista megmaradt."
                : "A LORRITRA-katalógus frissítése nem sikerült: " + ex.Message;
            var current = Allapot.Tarolt with { Uzenet = msg };
            Publikal(new LorritraNapiAllapot(current, false, msg));
        }
        finally
        {
            // Cleared only while the field still refers to this run's source.
            lock (sync) if (ReferenceEquals(cancellation, cancel)) cancellation = null;
            cancel.Dispose();
        }
    }

    /// <summary>
    /// Has no effect when no run is active.
    /// </summary>
    internal void Megszakit()
    {
        lock (sync) cancellation?.Cancel();
    }

    /// <summary>
    /// Later FrissitAsync calls return a completed task; a running download is cancelled but not
    /// awaited, and the connection is disposed even when it was passed in.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            disposed = true;
            cancellation?.Cancel();
        }
        Kapcsolat.MunkamenetValtozott -= MunkamenetValtozott;
        Kapcsolat.Dispose();
    }

    /// <summary>
    /// Strips private prices when not logged in, or when the result came from a different session
    /// version than the current one.
    /// </summary>
    private LorritraLetoltesEredmeny? PrivatArakSzurve(LorritraLetoltesEredmeny? result)
    {
        if (result is not null && (!Kapcsolat.Bejelentkezett || result.MunkamenetVerzio != Kapcsolat.MunkamenetVerzio))
            return LorritraKatalogusKapcsolat.PrivatArakNelkul(result);
        return result;
    }

    /// <summary>
    /// A missing file yields a fresh version-1 state, while a wrong version or a result with any
    /// null collection throws InvalidDataException.
    /// </summary>
    private LorritraNapiTaroltAllapot Betolt()
    {
        if (!File.Exists(path)) return new LorritraNapiTaroltAllapot(1, null, null, null, "");
        var a = System.Text.Json.JsonSerializer.Deserialize<LorritraNapiTaroltAllapot>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Ismeretlen vagy sérült mentett katalógus.");
        if (a.Verzio != 1) throw new InvalidDataException("Ismeretlen vagy sérült mentett katalógus.");
        foreach (var r in new[] { a.Eredmeny, a.Reszleges }.Where(r => r is not null))
            if (r!.Termekek is null || r.Oldalak is null || r.Hibak is null || r.Figyelmeztetesek is null || r.Utkozesek is null)
                throw new InvalidDataException("Hiányos mentett katalógus.");
        return a;
    }

    private void Ment(LorritraNapiTaroltAllapot value)
    {
        // The data is written to a uniquely named temp file and moved over the target, so the file
        // is replaced whole; the finally block removes the temp file if the move did not happen.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(value));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private void Publikal(LorritraNapiAllapot value)
    {
        // Prices are filtered before the state is stored, and the event is raised outside the
        // lock.
        lock (sync) state = value with
        {
            Tarolt = value.Tarolt with
            {
                Eredmeny = PrivatArakSzurve(value.Tarolt.Eredmeny),
                Reszleges = PrivatArakSzurve(value.Tarolt.Reszleges),
            },
        };
        Valtozott?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Strips private prices from the in-memory state on both login and logout; the file is left
    /// unchanged, and no refresh is started here.
    /// </summary>
    private void MunkamenetValtozott(object? sender, EventArgs e)
    {
        lock (sync)
        {
            state = state with
            {
                Uzenet = Kapcsolat.Bejelentkezett
                    ? "A LORRITRA-belépés kész. A bejelentkezett árak frissítése következik."
                    : "Kijelentkezett a LORRITRA-fiókból. A bejelentkezett nettó árak törölve; a nyilvános és helyi árak megmaradtak.",
                Tarolt = state.Tarolt with
                {
                    Eredmeny = LorritraKatalogusKapcsolat.PrivatArakNelkul(state.Tarolt.Eredmeny),
                    Reszleges = LorritraKatalogusKapcsolat.PrivatArakNelkul(state.Tarolt.Reszleges),
                },
            };
        }
        Valtozott?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Calls the callback at once on the reporting thread, where Progress&lt;T&gt; would post to a
    /// captured synchronization context.
    /// </summary>
    private sealed class KozvetlenHaladas(Action<LorritraLetoltesHaladas> report) : IProgress<LorritraLetoltesHaladas>
    {
        public void Report(LorritraLetoltesHaladas value) => report(value);
    }
}
