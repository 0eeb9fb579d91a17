/*
 * Keeps a local store of NAV invoice summaries in step with a remote listing by querying it in
 * slices of at most 30 days, then makes sure each invoice has a usable stored detail. FuttatAsync
 * holds the store's lock for the whole run and loads the saved state. It merges each slice into a
 * dictionary keyed by invoice key and marks stored invoices that a slice no longer returns as
 * unavailable. It saves the state after every slice and then fetches or rechecks details for that
 * slice. Three phases run in order: a recent refresh, a one-time history walk from KezdetUtc, and
 * a full recheck that can be resumed.
 */
using LELTAR.NAV;

namespace LELTAR_WPF;

/// <summary>
/// reszletEllenorzes checks a cached detail. An InvalidDataException from it makes the detail
/// download again, while any other exception is recorded as that invoice's error.
/// </summary>
internal sealed class NavBejovoSzinkron(NavBejovoTarolo tarolo, Func<DateTime, DateTime, CancellationToken, Task<IReadOnlyList<NavSzamlaKivonat>>> lista, Func<NavSzamlaKivonat, CancellationToken, Task<NavBejovoSzamla>> reszlet, string iranyFelirat = "Bejövő", Action<NavBejovoSzamla>? reszletEllenorzes = null)
{
    private readonly NavBejovoTarolo tarolo = tarolo;
    private readonly Func<DateTime, DateTime, CancellationToken, Task<IReadOnlyList<NavSzamlaKivonat>>> lista = lista;
    private readonly Func<NavSzamlaKivonat, CancellationToken, Task<NavBejovoSzamla>> reszlet = reszlet;
    private readonly string iranyFelirat = iranyFelirat;
    private readonly Action<NavBejovoSzamla>? reszletEllenorzes = reszletEllenorzes;

    internal async Task FuttatAsync(DateTime mostUtc, Action<NavBejovoTaroltAllapot, string> frissites, CancellationToken token, Action<NavSzamlaSzinkronAllapot>? allapotValtozott = null)
    {
        // Every window bound is derived from mostUtc and compared with stored UTC times, so a
        // local or unspecified Kind, or a time before the start of history, is rejected.
        if (mostUtc.Kind != DateTimeKind.Utc || mostUtc < NavBejovoTaroltAllapot.KezdetUtc)
            throw new ArgumentException("UTC futási határ szükséges.");
        // The lock is held until the method returns, so every Ment call below happens under it.
        using var foglalas = await tarolo.LefoglalAsync(token).ConfigureAwait(false);
        var state = tarolo.Betolt();
        // Duplicate keys in the stored list make ToDictionary throw and stop the run.
        var rows = state.Kivonatok.Select(NavBejovoTarolo.Kivonat).ToDictionary(NavBejovoTarolo.SzamlaKulcs, StringComparer.Ordinal);
        var nemElerhetok = new HashSet<string>(state.NemElerhetoSzamlak ?? [], StringComparer.Ordinal);
        // This map is keyed by raw XML. A null value means the detail is usable, a string is its
        // error text, and a missing key means the invoice has not been checked in this run.
        var reszletHibak = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Counts only the stored summaries. For example, with 10 summaries, 6 usable and 1 failed,
        // 3 are reported as unknown.
        void Jelez(NavSzamlaSzinkronEredmeny eredmeny)
        {
            if (allapotValtozott is null) return;
            var hasznalhato = 0;
            var hianyos = 0;
            foreach (var kulcs in state.Kivonatok)
            {
                if (!reszletHibak.TryGetValue(kulcs, out var hiba)) continue;
                if (hiba is null) hasznalhato++;
                else hianyos++;
            }

            allapotValtozott(NavSzamlaSzinkronAllapot.Betoltott(iranyFelirat, state) with
            {
                HasznalhatoReszletek = hasznalhato,
                HianyosReszletek = hianyos,
                IsmeretlenReszletek = state.Kivonatok.Count - hasznalhato - hianyos,
                Eredmeny = eredmeny
            });
        }

        async Task KapcsolodoTetelekAsync(IEnumerable<NavSzamlaKivonat> items)
        {
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                // Overlapping windows can return the same invoice, and the final pass revisits
                // every row, so each detail is handled at most once per run.
                if (reszletHibak.ContainsKey(item.NyersXml)) continue;
                try
                {
                    if (tarolo.VanReszlet(item))
                    {
                        try
                        {
                            // If the cached detail cannot be read, or fails the check, with
                            // InvalidDataException, the code falls through to a fresh download.
                            var mentett = tarolo.Reszlet(item, true);
                            reszletEllenorzes?.Invoke(mentett);
                            reszletHibak[item.NyersXml] = null;
                            continue;
                        }
                        catch (InvalidDataException)
                        {
                        }
                    }

                    frissites(state, "Számlatételek letöltése: " + item.Bizonylatszam);
                    var reszletNyiltAdatok = await reszlet(item, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    tarolo.MentReszlet(item, reszletNyiltAdatok);
                    reszletHibak[item.NyersXml] = null;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed detail is recorded but does not stop the loop. Because the map
                    // starts empty on each run, the item is retried next time.
                    reszletHibak[item.NyersXml] = item.Bizonylatszam + ": " + ex.Message;
                }
            }
        }
        async Task AblakotBetoltAsync(DateTime tol, DateTime ig, Func<NavBejovoTaroltAllapot, NavBejovoTaroltAllapot> lepes)
        {
            token.ThrowIfCancellationRequested();
            frissites(state, $"{iranyFelirat} számlák keresése: {tol:yyyy.MM.dd} – {ig:yyyy.MM.dd} (NAV-feldolgozás szerint).");
            var items = await lista(tol, ig, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // A stored invoice whose time lies inside this window but is missing from the reply is
            // marked unavailable. It becomes available again if a later window returns it.
            var visszaadottak = new HashSet<string>(items.Select(NavBejovoTarolo.SzamlaKulcs), StringComparer.Ordinal);
            foreach (var korabbi in rows)
            {
                var kiallitas = NavBejovoTarolo.IktatasUtc(korabbi.Value);
                if (kiallitas >= tol && kiallitas <= ig && !visszaadottak.Contains(korabbi.Key))
                    nemElerhetok.Add(korabbi.Key);
            }
            foreach (var item in items)
            {
                var kivonat = NavBejovoTarolo.Kivonat(item.NyersXml);
                var kiallitas = NavBejovoTarolo.IktatasUtc(kivonat);
                // A 1 ms tolerance is allowed on each side. An item outside the window aborts the
                // whole run through the outer catch, which reports Sikertelen.
                if (kiallitas < tol.AddMilliseconds(-1) || kiallitas > ig.AddMilliseconds(1))
                    throw new InvalidOperationException("A NAV másik iktatási időszakot adott vissza.");
                var kulcs = NavBejovoTarolo.SzamlaKulcs(item);
                // The version with the later timestamp wins. On equal times, the newly listed one
                // replaces the stored one.
                if (!rows.TryGetValue(kulcs, out NavSzamlaKivonat? korabbi)
                    || NavBejovoTarolo.IktatasUtc(korabbi) <= kiallitas)
                {
                    rows[kulcs] = kivonat;
                    nemElerhetok.Remove(kulcs);
                }
            }
            // lepes moves the phase's own cursor. The state is saved before details are fetched,
            // so an interrupted run resumes after this window.
            var j = lepes(state) with { Kivonatok = rows.Values.Select(r => r.NyersXml).ToArray(), NemElerhetoSzamlak = nemElerhetok.ToArray() };
            tarolo.Ment(j);
            state = j;
            Jelez(NavSzamlaSzinkronEredmeny.Folyamatban);
            frissites(state, $"{rows.Count} számla helyben tárolva. A tételek letöltése folyamatban…");
            // Each listed item is mapped to its merged row, so details are taken from the version
            // that was kept.
            await KapcsolodoTetelekAsync(items.Select(r => rows[NavBejovoTarolo.SzamlaKulcs(r)]).DistinctBy(r => r.NyersXml)).ConfigureAwait(false);
        }
        try
        {
            Jelez(NavSzamlaSzinkronEredmeny.Folyamatban);
            frissites(state, "A helyben tárolt számlák betöltve. Új számlák keresése…");
            var visszaForras = NavBejovoTaroltAllapot.KezdetUtc;
            // The refresh overlaps the previous one by 2 days, so an end at day 100 restarts at
            // day 98. A first run looks back 30 days instead.
            var visszaTol = state.FrissitesIgUtc?.AddDays(-2) ?? mostUtc.AddDays(-30);
            if (visszaTol < visszaForras)
                visszaTol = visszaForras;
            while (visszaTol < mostUtc)
            {
                var ig = Min(visszaTol.AddDays(30), mostUtc);
                await AblakotBetoltAsync(visszaTol, ig, s => s with { FrissitesIgUtc = ig }).ConfigureAwait(false);
                visszaTol = ig;
            }
            // The history walk stops once UtolsoTeljesEllenorzesUtc is set, which happens only in
            // the window whose end reaches mostUtc.
            while (state.UtolsoTeljesEllenorzesUtc is null && state.TortenetKovetkezoUtc < mostUtc)
            {
                var tol = state.TortenetKovetkezoUtc;
                var ig = Min(tol.AddDays(30), mostUtc);
                await AblakotBetoltAsync(tol, ig, s => s with { TortenetKovetkezoUtc = ig, UtolsoTeljesEllenorzesUtc = ig == mostUtc ? mostUtc : s.UtolsoTeljesEllenorzesUtc }).ConfigureAwait(false);
            }
            // A recheck runs if one is already in progress, or if 30 days or more have passed
            // since the last complete one.
            if (state.EllenorzesKovetkezoUtc is not null || (state.UtolsoTeljesEllenorzesUtc is DateTime utolsoEllenorzes && mostUtc - utolsoEllenorzes >= TimeSpan.FromDays(30)))
            {
                var elsoTol = NavBejovoTaroltAllapot.KezdetUtc;
                if (state.EllenorzesKovetkezoUtc is null)
                {
                    // The start and end are saved before any query, so an interrupted recheck
                    // later resumes toward the same end and not toward a newer mostUtc.
                    var elso = state with { EllenorzesKovetkezoUtc = elsoTol, EllenorzesIgUtc = mostUtc };
                    tarolo.Ment(elso);
                    state = elso;
                }
                while (state.EllenorzesKovetkezoUtc is DateTime t && state.EllenorzesIgUtc is DateTime v && t < v)
                {
                    var ig = Min(t.AddDays(30), v);
                    await AblakotBetoltAsync(t, ig, s => s with { EllenorzesKovetkezoUtc = ig }).ConfigureAwait(false);
                }
                // The completion time is the recheck's fixed end, not mostUtc.
                var teljes = state with { UtolsoTeljesEllenorzesUtc = state.EllenorzesIgUtc, EllenorzesKovetkezoUtc = null, EllenorzesIgUtc = null };
                tarolo.Ment(teljes);
                state = teljes;
            }
            // Final pass over every available row, newest first. Rows already handled in this run
            // are skipped.
            await KapcsolodoTetelekAsync(
                rows.Where(p => !nemElerhetok.Contains(p.Key)).Select(p => p.Value)
                    .OrderByDescending(r => r.KiallitasDatuma)).ConfigureAwait(false);
            // Only errors belonging to saved summaries are reported.
            string[] hibak = state.Kivonatok.Select(k => reszletHibak.GetValueOrDefault(k)).OfType<string>().ToArray();
            // The result is Teljes only when no detail failed and no invoice is marked
            // unavailable.
            Jelez(hibak.Length == 0 && nemElerhetok.Count == 0
                ? NavSzamlaSzinkronEredmeny.Teljes : NavSzamlaSzinkronEredmeny.Reszleges);
            frissites(state, hibak.Length == 0
                ? rows.Count + " számlakivonat helyben."
                : hibak.Length + " tételes részlet újrapróbálható a következő frissítéskor. " + hibak[0]);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Reported only for this run's own cancellation. It is rethrown after the status is
            // sent.
            Jelez(NavSzamlaSzinkronEredmeny.Megszakadt);
            throw;
        }
        catch
        {
            // Any other failure is reported as Sikertelen and rethrown. The windows saved so far
            // are kept.
            Jelez(NavSzamlaSzinkronEredmeny.Sikertelen);
            throw;
        }
    }
    /// <summary>
    /// Used to clip each 30-day window to the run's end bound.
    /// </summary>
    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
