/*
 * Crawls a catalogue site from seed links, fetching listing pages before product pages, and turns
 * the pages into merged product data with diagnostics. Bejar keeps all of one run's state in
 * locals: Fel puts canonical links into the discovered map, each fetched page is parsed into
 * product observations and further links, and the merger rebuilds the aggregate on every loop
 * pass. Product pages are fetched only while the aggregate still lacks data for them. The final
 * result reports success only when nothing was cancelled and no diagnostic was recorded.
 */
using System.Collections.Concurrent;

namespace LELTAR_WPF.Lorritra;

internal sealed class LorritraKatalogusLetolto(
    LorritraHttpLetolto http,
    IEnumerable<LorritraHivatkozas>? kezdoOldalak = null)
{
    private readonly LorritraHttpLetolto http = http;
    /// <summary>
    /// Used when the caller passes null; an empty caller sequence is kept as is and gives a crawl
    /// with no pages.
    /// </summary>
    private readonly LorritraHivatkozas[] seeds = (kezdoOldalak ?? new[]
    {
        new LorritraHivatkozas(new Uri("https://kanokft.hu/gyorsrendelo/"), LorritraOldalTipus.Gyorsrendelo),
        new LorritraHivatkozas(new Uri("https://kanokft.hu/termekek-es-szolgaltatasok/"), LorritraOldalTipus.Katalogus)
    }).ToArray();
    /// <summary>
    /// Lets one crawl per instance run at a time, so a second caller waits until the first
    /// finishes.
    /// </summary>
    private readonly SemaphoreSlim runGate = new(1, 1);

    internal async Task<LorritraLetoltesEredmeny> LetoltTeljesKatalogustAsync(
        IProgress<LorritraLetoltesHaladas>? haladas = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The wait sits outside the try/finally, so a cancelled wait never releases a gate it
            // did not take.
            await runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new LorritraLetoltesEredmeny([], false, true, Array.Empty<LorritraDiagnosztika>(), Array.Empty<LorritraDiagnosztika>(), Array.Empty<LorritraUtkozes>(), Array.Empty<LorritraOldal>(), 0, 0, 0);
        }
        try
        {
            return await Bejar(haladas, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            runGate.Release();
        }
    }

    private async Task<LorritraLetoltesEredmeny> Bejar(IProgress<LorritraLetoltesHaladas>? progress, CancellationToken ct)
    {
        // Snapshot of the shared request counter: with 40 at start and 55 at the end, the result
        // reports 15 requests.
        long initialRequests = http.KeresekSzama;
        var parser = new LorritraHtmlFeldolgozo();
        var merger = new LorritraTermekEgyesito();
        var discovered = new Dictionary<string, LorritraHivatkozas>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var observations = new List<LorritraTermekMegfigyeles>();
        var pages = new List<LorritraOldal>();
        var errors = new List<LorritraDiagnosztika>();
        bool cancelled = false;
        foreach (var seed in seeds) Fel(seed);
        while (true)
        {
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            // Rebuilt on every pass so KellTermeklap judges product pages against every
            // observation gathered so far.
            var aggregate = merger.Egyesit(observations);
            // Any unvisited non-product link is taken first. A product link is taken only while
            // its merged data is incomplete or involved in a conflict.
            var next = discovered.Values.FirstOrDefault(l => l.Tipus != LorritraOldalTipus.Termek && !visited.Contains(l.Url.AbsoluteUri))
                       ?? discovered.Values.FirstOrDefault(l => l.Tipus == LorritraOldalTipus.Termek && !visited.Contains(l.Url.AbsoluteUri) && KellTermeklap(l, aggregate));
            if (next is null) break;
            // Checked before the page is added, so at most 2000 pages are attempted; the link that
            // hit the limit is named in the diagnostic.
            if (visited.Count >= 2000) { errors.Add(new LorritraDiagnosztika("BejarasiKorlat", next.Url, "A bejárás elérte a 2000 oldalas védelmi korlátot.")); break; }
            // Marked before downloading, so a page that fails or is rejected is never tried again.
            visited.Add(next.Url.AbsoluteUri);
            try
            {
                var page = await http.LetoltAsync(next.Url, ct).ConfigureAwait(false);
                pages.Add(page);
                // Non-2xx pages are still kept in the page list but are not parsed.
                if (page.HttpStatusz is < 200 or >= 300) { errors.Add(new("HttpStatusz", next.Url, $"HTTP {page.HttpStatusz}")); continue; }
                var result = parser.Feldolgoz(page, next.Tipus);
                errors.AddRange(result.Hibak);
                // A product page showing a different or unprovable product adds neither its
                // products nor its links.
                if (next.Tipus == LorritraOldalTipus.Termek && result.Termekek.Count > 0 && !Azonos(next, result.Termekek))
                {
                    errors.Add(new("TermekAzonossag", next.Url, "A HTTP 200 válaszban másik vagy nem igazolható azonosságú termék szerepel.")); continue;
                }
                observations.AddRange(result.Termekek);
                foreach (var link in result.Hivatkozasok) Fel(link);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { cancelled = true; break; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Session expiry stops the whole crawl. A cancellation not caused by our token
                // counts as a timeout, and any other error only skips this page.
                errors.Add(new(ex is LorritraMunkamenetLejartKivetel ? "MunkamenetLejart" : ex is OperationCanceledException ? "Idotullepes" : "Letoltes", next.Url, ex.Message));
                if (ex is LorritraMunkamenetLejartKivetel) break;
            }
            progress?.Report(new(visited.Count, discovered.Count, merger.Egyesit(observations).Termekek.Count, errors.Count));
        }
        var final = merger.Egyesit(observations);
        foreach (var link in discovered.Values.Where(l => l.Tipus == LorritraOldalTipus.Termek))
        {
            if (!final.Termekek.Any(p => p.TermekUrl == link.Url && (link.TermekId is null || p.BelsoId == link.TermekId)))
                errors.Add(new("HianyzoTermek", link.Url, "A felderített termékhivatkozáshoz nem gyűlt érvényes termékadat."));
        }
        // Adds one diagnostic at the first seed's URL, or a fixed fallback when there are no
        // seeds, so unresolved identity or article-code conflicts make the run fail.
        if (final.Utkozesek.Any(x => x.Tipus is "TermekAzonossag" or "Cikkszam"))
            errors.Add(new("AzonossagiUtkozes", seeds.FirstOrDefault()?.Url ?? new Uri("https://kanokft.hu/"), "Feloldatlan termékazonossági ütközés."));
        return new(final.Termekek, !cancelled && errors.Count == 0, cancelled, errors.ToArray(), final.Figyelmeztetesek, final.Utkozesek, pages.ToArray(), discovered.Count, discovered.Values.Count(l => l.Tipus == LorritraOldalTipus.Termek), http.KeresekSzama - initialRequests);

        // Drops links that Link rejects and keys the rest by canonical URL. A link carrying a
        // product id replaces an earlier one without an id. Two different ids for one URL keep the
        // first and record an error.
        void Fel(LorritraHivatkozas link)
        {
            if (!LorritraHtmlFeldolgozo.Link(link.Url, link.Url.AbsoluteUri, out var canonical)) return;
            link = link with { Url = canonical };
            if (!discovered.TryGetValue(canonical.AbsoluteUri, out var old)) discovered.Add(canonical.AbsoluteUri, link);
            else if (old.TermekId is null && link.TermekId is not null) discovered[canonical.AbsoluteUri] = link;
            else if (old.TermekId is not null && link.TermekId is not null && old.TermekId != link.TermekId)
                errors.Add(new("TermekAzonossag", link.Url, $"Ugyanazon URL eltérő azonosítói: {old.TermekId}, {link.TermekId}."));
        }
    }

    /// <summary>
    /// True when no merged product has this URL, when any listed field is still null, or when the
    /// URL is a source of a conflict.
    /// </summary>
    private static bool KellTermeklap(LorritraHivatkozas link, LorritraOsszesites result)
    {
        var product = result.Termekek.FirstOrDefault(p => p.TermekUrl == link.Url);
        return product is null || product.BelsoId is null || product.Cikkszam is null ||
               product.NettoAr is null || product.NyilvanosBruttoAr is null || product.Mertekegyseg is null ||
               product.EgysegMennyiseg is null || result.Utkozesek.Any(c => c.Forrasok.Any(f => f.TermekUrl == link.Url));
    }

    /// <summary>
    /// Needs exactly one parsed product and compares the ids when the link has one. Otherwise it
    /// compares names ignoring case: "Csavar M6" matches "Csavar M6 horganyzott" but not "Csavar
    /// M60".
    /// </summary>
    private static bool Azonos(LorritraHivatkozas expected, IReadOnlyList<LorritraTermekMegfigyeles> actual)
    {
        if (actual.Count != 1) return false;
        if (expected.TermekId is not null) return actual[0].BelsoId == expected.TermekId;
        if (string.IsNullOrWhiteSpace(expected.Nev)) return false;
        var actualName = actual[0].Nev;
        return actualName.Equals(expected.Nev, StringComparison.OrdinalIgnoreCase) ||
               actualName.StartsWith(expected.Nev + " ", StringComparison.OrdinalIgnoreCase);
    }
}
