/*
 * Keeps the list of one company's outgoing invoices in step with a local store while a NAV
 * synchronisation runs. Olvas turns the store's saved digest XML strings into list entries. It
 * attaches locally saved details and checks each digest and detail against the company's tax
 * number, and a cache keyed by raw XML lets repeated reads reuse finished entries. FuttatAsync
 * seeds that cache from entries already shown, wraps the list and detail fetchers with
 * cancellation and tax-number checks, and runs NavBejovoSzinkron. It then publishes the list on
 * the first report, again at most about every 500 ms, and once more at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LELTAR.NAV;

namespace LELTAR_WPF;

internal sealed class NavKimenoHattermunka
{
    private readonly NavBejovoTarolo _tarolo;
    private readonly string _adoszam;
    private readonly Func<DateTime, DateTime, CancellationToken, Task<IReadOnlyList<NavSzamlaKivonat>>> _lista;
    private readonly Func<NavSzamlaKivonat, CancellationToken, Task<NavBejovoSzamla>> _reszlet;
    /// <summary>
    /// Entries already on screen; they seed the cache so unchanged invoices are not reread.
    /// </summary>
    private readonly IReadOnlyList<NavKimenoListaAdat>? _kezdoAdatok;

    public NavKimenoHattermunka(NavBejovoTarolo tarolo, string adoszam,
        Func<DateTime, DateTime, CancellationToken, Task<IReadOnlyList<NavSzamlaKivonat>>> lista,
        Func<NavSzamlaKivonat, CancellationToken, Task<NavBejovoSzamla>> reszlet,
        IReadOnlyList<NavKimenoListaAdat>? kezdoAdatok = null)
    {
        _tarolo = tarolo; _adoszam = adoszam; _lista = lista; _reszlet = reszlet; _kezdoAdatok = kezdoAdatok;
    }

    /// <summary>
    /// Reads the saved list without syncing, loading the stored state when none is given; the empty
    /// cache means every entry is rebuilt.
    /// </summary>
    internal static IReadOnlyList<NavKimenoListaAdat> Betolt(NavBejovoTarolo tarolo, string adoszam,
        NavBejovoTaroltAllapot? allapot = null)
    {
        return Olvas(tarolo, adoszam, allapot ?? tarolo.Betolt(), new Dictionary<string, NavKimenoListaAdat>());
    }

    private static IReadOnlyList<NavKimenoListaAdat> Olvas(NavBejovoTarolo tarolo, string adoszam, NavBejovoTaroltAllapot state,
        Dictionary<string, NavKimenoListaAdat> ismert)
    {
        // The tax number must be exactly eight ASCII digits and the store identity must start with
        // it plus a hyphen, e.g. "12345678" needs an identity beginning "12345678-"; a null tax
        // number fails the length test.
        if (adoszam?.Length != 8 || !adoszam.All(char.IsAsciiDigit) || !tarolo.Azonossag.StartsWith(adoszam + "-", StringComparison.Ordinal))
        {
            throw new InvalidDataException("A kimenő számlatár másik céghez tartozik.");
        }

        var lista = new List<NavKimenoListaAdat>(state.Kivonatok.Count);
        foreach (var xml in state.Kivonatok)
        {
            // A cached entry is reused when it already has details or the store still has none for
            // it, so an entry without details is rebuilt once the store gains them.
            if (ismert.TryGetValue(xml, out var elozo) && (elozo.Reszlet is not null || !tarolo.VanReszlet(elozo.Kivonat)))
            {
                lista.Add(elozo);
                continue;
            }

            // A stale cached entry's parsed digest is reused instead of parsing the XML again; the
            // identity check stays outside the try, so a digest of another company aborts the
            // whole read.
            var kivonat = elozo?.Kivonat ?? NavBejovoTarolo.Kivonat(xml);
            NavKimenoSzamlaAzonossag.Ellenoriz(kivonat, adoszam);
            try
            {
                var reszlet = tarolo.VanReszlet(kivonat) ? tarolo.Reszlet(kivonat) : null;
                if (reszlet is not null)
                {
                    NavKimenoSzamlaAzonossag.Ellenoriz(reszlet, adoszam);
                }

                elozo = new NavKimenoListaAdat(kivonat, reszlet, reszlet is null
                    ? "A számla tételei még nincsenek letöltve." : "");
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException)
            {
                // Unreadable local details do not drop the invoice: it is listed without details,
                // with the exception text appended.
                elozo = new NavKimenoListaAdat(kivonat, null,
                    "A helyi részlet nem olvasható; a NAV-frissítés újrapróbálja. " + ex.Message);
            }

            // Storing the rebuilt entry lets later reads during the same sync skip it.
            ismert[xml] = elozo;
            lista.Add(elozo);
        }
        return lista;
    }

    internal async Task FuttatAsync(DateTime mostUtc, Action<IReadOnlyList<NavKimenoListaAdat>, string> frissites,
        CancellationToken token, Action<NavSzamlaSzinkronAllapot>? allapotValtozott = null)
    {
        var ismert = new Dictionary<string, NavKimenoListaAdat>(StringComparer.Ordinal);
        foreach (var elozo in _kezdoAdatok ?? Array.Empty<NavKimenoListaAdat>())
        {
            NavKimenoSzamlaAzonossag.Ellenoriz(elozo.Kivonat, _adoszam);
            if (elozo.Reszlet is not null)
            {
                NavKimenoSzamlaAzonossag.Ellenoriz(elozo.Reszlet, _adoszam);
            }

            // Keyed by raw digest XML, the same key Olvas looks up, so on-screen entries are
            // reused.
            ismert[elozo.Kivonat.NyersXml] = elozo;
        }
        var timer = Stopwatch.StartNew();
        NavBejovoTaroltAllapot? utolso = null;
        var uzenet = "";
        // The list and detail fetchers are wrapped so a result arriving after cancellation is
        // discarded and any digest or detail of another company throws before the sync stores it.
        var szinkron = new NavBejovoSzinkron(_tarolo, async (tol, ig, ct) =>
        {
            var elemek = await _lista(tol, ig, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            foreach (var elem in elemek)
            {
                NavKimenoSzamlaAzonossag.Ellenoriz(elem, _adoszam);
            }
            return elemek;
        }, async (item, ct) =>
        {
            var detail = await _reszlet(item, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            NavKimenoSzamlaAzonossag.Ellenoriz(detail, _adoszam);
            return detail;
        }, "Kimenő", detail => NavKimenoSzamlaAzonossag.Ellenoriz(detail, _adoszam));
        await szinkron.FuttatAsync(mostUtc, (state, text) =>
        {
            // The first progress report is always published; later ones within 500 ms of the last
            // publish are only remembered in utolso and uzenet.
            var elso = utolso is null;
            utolso = state;
            uzenet = text;
            if (!elso && timer.ElapsedMilliseconds < 500)
            {
                return;
            }
            // Throwing here stops the sync from inside the progress callback once the caller
            // cancels.
            token.ThrowIfCancellationRequested();
            frissites(Olvas(_tarolo, _adoszam, state, ismert), text);
            timer.Restart();
        }, token, allapotValtozott).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // Republishes the last remembered state so a report skipped by the throttle is still
        // shown; nothing is published when the sync never reported.
        if (utolso is not null)
        {
            frissites(Olvas(_tarolo, _adoszam, utolso, ismert), uzenet);
        }
    }
}

/// <summary>
/// One list row: the NAV digest, its details once downloaded, and a pending or error text used when
/// details are missing.
/// </summary>
internal sealed record NavKimenoListaAdat(NavSzamlaKivonat Kivonat, NavBejovoSzamla? Reszlet, string Hiba = "")
{
    internal string IgazoltNavAllapot { get; init; } = "";
    internal string Azonosito => NavBejovoTarolo.SzamlaKulcs(Kivonat);
}
