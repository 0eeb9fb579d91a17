/*
 * Computes an inventory-value report on demand for the DataSet most recently passed to
 * AdatbazisValtott, and keeps only results that still belong to it. Public members must run on the
 * dispatcher thread that created the object. FrissitAsync takes a raw snapshot of the source
 * there, then SzamolAsync runs the calculation on the thread pool behind a one-slot semaphore and
 * posts the results back through UiAsync. A request counter, a per-request CancellationTokenSource
 * and a reference check on the DataSet let newer requests, database switches, data changes or
 * Dispose discard work that is already running.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;

namespace LELTAR_WPF;

/// <summary>
/// Készletérték-kimutatás igény szerinti állapota és számítási
/// vezérlése. Csak az aktuális adatbázisra számított eredményt tartja meg.
/// </summary>
public sealed class NapiKeszletertekFeldolgozo : IDisposable
{
    /// <summary>
    /// Clock for the source timestamp and the SzamitvaEkkor stamps; it can be injected and defaults
    /// to DateTime.Now.
    /// </summary>
    private readonly System.Func<System.DateTime> most;
    /// <summary>
    /// Runs on the worker thread after a successful calculation, before the results are posted to
    /// the dispatcher; null skips it.
    /// </summary>
    private readonly System.Action? szamitasUtan;
    /// <summary>
    /// When true, only the quantity history check runs, so Sorok stays empty, NyitokeszletVizsgalat
    /// stays null, and the start-day check is skipped.
    /// </summary>
    private readonly bool csakMennyiseg;
    /// <summary>
    /// Captured at construction; the VerifyAccess calls tie every public mutator to this thread.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Single slot, so a new calculation waits here until a cancelled one that is still running
    /// releases it.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim motorZar = new(1, 1);
    private System.Data.DataSet? adatbazis;
    public System.Collections.Generic.IReadOnlyList<LELTAR.Shared.NapiKeszletertekSor> Sorok { get; private set; } =
        System.Array.Empty<LELTAR.Shared.NapiKeszletertekSor>();
    /// <summary>
    /// Incremented by every MegszakitBelso call; a calculation whose captured value no longer
    /// matches is stale and its result is dropped.
    /// </summary>
    private long keresAzonosito;
    /// <summary>
    /// Belongs to the running request; the finally block compares it by reference so that only the
    /// owning request clears Fut.
    /// </summary>
    private System.Threading.CancellationTokenSource? megszakitas;
    /// <summary>
    /// Volatile because UiAsync reads it from worker threads.
    /// </summary>
    private volatile bool eldobva;

    public NapiKeszletertekFeldolgozo(System.Func<System.DateTime>? most = null)
        : this(most, null) { }

    internal NapiKeszletertekFeldolgozo(System.Func<System.DateTime>? most, System.Action? szamitasUtan)
        : this(most, szamitasUtan, false) { }

    private NapiKeszletertekFeldolgozo(
        System.Func<System.DateTime>? most,
        System.Action? szamitasUtan,
        bool csakMennyiseg)
    {
        this.most = most ?? (() => System.DateTime.Now);
        this.szamitasUtan = szamitasUtan;
        this.csakMennyiseg = csakMennyiseg;
    }

    /// <summary>
    /// Builds an instance in quantity-only mode, which the public constructor cannot select.
    /// </summary>
    internal static NapiKeszletertekFeldolgozo KeszitMennyisegiVizsgalathoz(
        System.Func<System.DateTime>? most = null, System.Action? szamitasUtan = null)
        => new(most, szamitasUtan, true);

    public event System.EventHandler? AllapotValtozott;

    public bool Fut { get; private set; }
    public bool Elavult { get; private set; }
    public string? Hiba { get; private set; }
    public LELTAR.Shared.KeszletertekTortenetVizsgalat? NyitokeszletVizsgalat { get; private set; }
    public LELTAR.Shared.KeszlettortenetEredmeny? MennyisegiVizsgalat { get; private set; }

    public void AdatbazisValtott(System.Data.DataSet? ujAdatbazis)
    {
        // Results are cleared rather than marked stale because they belong to the previous
        // DataSet; with null, later FrissitAsync calls fail until a DataSet is set.
        dispatcher.VerifyAccess();
        if (eldobva) return;
        MegszakitBelso();
        adatbazis = ujAdatbazis;
        Sorok = System.Array.Empty<LELTAR.Shared.NapiKeszletertekSor>();
        NyitokeszletVizsgalat = null;
        MennyisegiVizsgalat = null;
        Elavult = false;
        Hiba = null;
        Jelez();
    }

    public void JelezAdatvaltozast()
    {
        dispatcher.VerifyAccess();
        if (eldobva) return;
        // Existing results are kept but flagged as stale, and any running calculation is
        // cancelled.
        MegszakitBelso();
        Elavult = true;
        Hiba = null;
        Jelez();
    }

    public System.Threading.Tasks.Task FrissitAsync(System.Data.DataSet? forras)
    {
        dispatcher.VerifyAccess();
        if (eldobva) return System.Threading.Tasks.Task.CompletedTask;
        MegszakitBelso();
        Hiba = null;
        try
        {
            // The DataSet is compared by reference, so a copy with identical content is rejected
            // like null.
            if (forras is null || !ReferenceEquals(forras, adatbazis))
                throw new System.InvalidOperationException(
                    "Nincs aktuális adatbázis a kimutatáshoz.");
            var forrasIdo = most();
            // Only the full report has a fixed start day; a clock before it fails here without
            // touching existing results.
            if (!csakMennyiseg && forrasIdo.Date < new System.DateTime(2023, 1, 1))
                throw new System.InvalidOperationException(
                    "A forrásállapot időpontja megelőzi a kimutatás kezdőnapját.");
            // Captured synchronously on the dispatcher thread; the worker receives only this
            // snapshot, and uses forras only for reference checks.
            var nyers = csakMennyiseg
                ? LELTAR.Shared.NapiKeszletertekBemenetKeszito.RogzitMennyisegiForrast(forras)
                : LELTAR.Shared.FifoKeszletAdatKeszito.RogzitNyersAdatokat(forras);
            var vezerles = new System.Threading.CancellationTokenSource();
            megszakitas = vezerles;
            // Read after MegszakitBelso has incremented the counter, so it identifies this
            // request.
            var keres = keresAzonosito;
            Fut = true;
            Jelez();
            // The caller may await the calculation; failures inside it surface as Hiba, not as a
            // faulted task.
            return SzamolAsync(forras, nyers, forrasIdo, keres, vezerles);
        }
        catch (System.Exception ex)
        {
            Hiba = ex.Message;
            // Earlier results stay visible but are flagged: with five rows in Sorok Elavult
            // becomes true, while with no rows and no quantity result it is false.
            Elavult = Sorok.Count > 0 || MennyisegiVizsgalat is not null;
            Naploz(ex);
            Jelez();
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }

    private async System.Threading.Tasks.Task SzamolAsync(
        System.Data.DataSet forras,
        LELTAR.Shared.FifoKeszletNyersAdatok nyers,
        System.DateTime forrasIdo,
        long keres,
        System.Threading.CancellationTokenSource aktualisMegszakitas)
    {
        var token = aktualisMegszakitas.Token;
        var motorban = false;
        try
        {
            // The wait honors the token, so a request cancelled while queued leaves without
            // calculating.
            await motorZar.WaitAsync(token).ConfigureAwait(false);
            motorban = true;
            var szamitas = await System.Threading.Tasks.Task.Run<(
                    System.Collections.Generic.IReadOnlyList<LELTAR.Shared.NapiKeszletertekSor> Sorok,
                    LELTAR.Shared.KeszletertekTortenetVizsgalat? NyitokeszletVizsgalat,
                    LELTAR.Shared.KeszlettortenetEredmeny? MennyisegiVizsgalat)>(() =>
            {
                token.ThrowIfCancellationRequested();
                if (csakMennyiseg)
                {
                    var eredmeny = LELTAR.Shared.KeszlettortenetEllenorzo.Szamol(
                        LELTAR.Shared.NapiKeszletertekBemenetKeszito.KeszitMennyisegiNyersAdatokbol(
                            nyers, forrasIdo),
                        token) with { SzamitvaEkkor = most() };
                    szamitasUtan?.Invoke();
                    return (System.Array.Empty<LELTAR.Shared.NapiKeszletertekSor>(), null, eredmeny);
                }

                var bemenet = LELTAR.Shared.NapiKeszletertekBemenetKeszito
                    .KeszitTortenetiNyersAdatokbol(nyers, forrasIdo);
                token.ThrowIfCancellationRequested();
                var nyitokeszlet = LELTAR.Shared.NapiKeszletertekTortenetiSzamito.SzamolPillanatig(
                    bemenet, new System.DateTime(2023, 1, 1), forrasIdo, token);
                var befejezes = most();
                // Every row gets the same completion time, taken once after the history
                // calculation.
                var sorok = System.Array.AsReadOnly(nyitokeszlet
                    .Select(s => s with { SzamitvaEkkor = befejezes })
                    .ToArray());
                var vizsgalat = LELTAR.Shared.KeszletertekTortenetVizsgalo.Vizsgal(
                    nyers, bemenet, sorok[^1], token, null);
                szamitasUtan?.Invoke();
                return (sorok, vizsgalat, null);
            }, token).ConfigureAwait(false);
            // Results are applied only on the dispatcher thread, where the state is otherwise
            // mutated.
            await UiAsync(() =>
            {
                // Drops the result if disposal, a newer request, a database switch or a
                // cancellation happened while computing.
                if (!AktualisKeres(keres, forras, token)) return;
                Sorok = szamitas.Sorok;
                NyitokeszletVizsgalat = szamitas.NyitokeszletVizsgalat;
                MennyisegiVizsgalat = szamitas.MennyisegiVizsgalat;
                Elavult = false;
                Hiba = null;
            }).ConfigureAwait(false);
        }
        catch (System.OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Újabb kérés, adatbázis-váltás vagy bezárás szándékosan szakította meg a számítást.
        }
        catch (System.Exception ex)
        {
            await UiAsync(() =>
            {
                // A failure from a superseded request is neither shown nor logged.
                if (!AktualisKeres(keres, forras, token)) return;
                Hiba = ex.Message;
                Elavult = Sorok.Count > 0 || MennyisegiVizsgalat is not null;
                Naploz(ex);
            }).ConfigureAwait(false);
        }
        finally
        {
            // Released before the dispatcher hop so a queued calculation can start immediately.
            if (motorban) motorZar.Release();
            await UiAsync(() =>
            {
                // If a newer request has replaced the source, that request now owns Fut and
                // megszakitas and must not be reset here.
                if (ReferenceEquals(megszakitas, aktualisMegszakitas))
                {
                    megszakitas = null;
                    Fut = false;
                    Jelez();
                }
            }).ConfigureAwait(false);
            // Disposed only here, after the work has ended; MegszakitBelso merely cancels and
            // forgets it.
            aktualisMegszakitas.Dispose();
        }
    }

    private async System.Threading.Tasks.Task UiAsync(System.Action muvelet)
    {
        // After disposal or dispatcher shutdown the update is skipped and the result is lost.
        if (eldobva || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
        try
        {
            await dispatcher.InvokeAsync(muvelet, DispatcherPriority.Normal).Task.ConfigureAwait(false);
        }
        catch (System.OperationCanceledException) when
            (eldobva || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            // Már nálunk vagy az alkalmazásnál kezdődött meg a bezárás; nincs mit felülírni.
        }
    }

    public void Megszakit()
    {
        dispatcher.VerifyAccess();
        if (eldobva) return;
        MegszakitBelso();
        Jelez();
    }

    private void MegszakitBelso()
    {
        // Invalidates the captured id of any running calculation even if its token is ignored.
        keresAzonosito++;
        megszakitas?.Cancel();
        megszakitas = null;
        Fut = false;
    }

    private bool AktualisKeres(long keres, System.Data.DataSet? forras, System.Threading.CancellationToken token)
    {
        return !eldobva && keres == keresAzonosito && ReferenceEquals(adatbazis, forras)
            && !token.IsCancellationRequested;
    }

    private static void Naploz(System.Exception ex)
    {
        Trace.TraceError("Készletérték-kimutatás: {0}", ex);
    }

    private void Jelez()
    {
        if (!eldobva) AllapotValtozott?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Cancels without waiting for the worker; the stale result is discarded by the eldobva checks,
    /// and removing handlers stops further events.
    /// </summary>
    public void Dispose()
    {
        dispatcher.VerifyAccess();
        if (eldobva) return;
        MegszakitBelso();
        eldobva = true;
        adatbazis = null;
        Sorok = System.Array.Empty<LELTAR.Shared.NapiKeszletertekSor>();
        NyitokeszletVizsgalat = null;
        MennyisegiVizsgalat = null;
        AllapotValtozott = null;
    }
}
