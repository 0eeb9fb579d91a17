/*
 * Keeps an optional logged-in session, made of a cookie container and a user agent, behind a lock
 * and a version counter. A login verifies the cookies by fetching the account page, then commits
 * them only if the version has not moved in the meantime. A download always fetches the public
 * catalog first. It then fetches the private catalog with the session and copies the private net
 * prices onto the matching public products. Logout, session expiry and disposal each increment the
 * version, so any download or login started earlier drops its private part. Change events are
 * raised outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

// A LORRITRA-katalógus letöltése bejelentkezett munkamenettel vagy anélkül. A munkamenet
// állapotát verziószám védi: közbeni változásnál a privát eredmény elvész.
namespace LELTAR_WPF.Lorritra;

internal sealed class LorritraKatalogusKapcsolat : IDisposable
{
    private readonly object sync = new();
    /// <summary>
    /// Factory for a downloader. `null` cookies give the public, cookie-less downloader; otherwise
    /// the downloader sends the given session.
    /// </summary>
    private readonly Func<CookieContainer?, LorritraHttpLetolto> letolto;
    private readonly LorritraHivatkozas[]? kezdoOldalak;
    private CookieContainer? sutik;
    private string? munkamenetUgynok;
    private long verzio;
    private bool disposed;

    internal event EventHandler? MunkamenetValtozott;
    /// <summary>
    /// True only while session cookies are held and the object is not disposed.
    /// </summary>
    internal bool Bejelentkezett { get { lock (sync) return sutik is not null && !disposed; } }
    internal long MunkamenetVerzio { get { lock (sync) return verzio; } }
    internal LorritraKatalogusKapcsolat(Func<CookieContainer?, LorritraHttpLetolto>? letolto = null, IEnumerable<LorritraHivatkozas>? kezdoOldalak = null)
    {
        this.letolto = letolto ?? (cookies => new LorritraHttpLetolto(munkamenet: cookies));
        this.kezdoOldalak = kezdoOldalak?.ToArray();
    }

    /// <summary>
    /// Throws `LorritraMunkamenetLejartKivetel` if the verification page does not show a logged-in
    /// state. Throws `OperationCanceledException` if a login or logout completed meanwhile; in that
    /// case the stored session is left unchanged.
    /// </summary>
    internal async Task BeleptetAsync(IEnumerable<Cookie> cookies, CancellationToken token, string? felhasznaloiUgynok = null)
    {
        long indulasiVerzio;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            indulasiVerzio = verzio;
        }
        // Csak a kanokft.hu sütijei kerülnek át, saját másolatként.
        var container = new CookieContainer();
        foreach (System.Net.Cookie cookie in cookies)
        {
            // A leading dot is ignored, but the match is exact, so cookies for other subdomains
            // are dropped.
            if (!string.Equals(cookie.Domain.TrimStart('.'), "kanokft.hu", StringComparison.OrdinalIgnoreCase)) continue;
            // An empty path is stored as `/`.
            container.Add(new System.Net.Cookie(cookie.Name, cookie.Value, cookie.Path.Length > 0 ? cookie.Path : "/", cookie.Domain)
                { Secure = cookie.Secure, HttpOnly = cookie.HttpOnly, Expires = cookie.Expires });
        }

        using var http = letolto(container);
        if (!string.IsNullOrWhiteSpace(felhasznaloiUgynok)) http.FelhasznaloiUgynok = felhasznaloiUgynok;
        // The verification fetch uses the same user agent that later private downloads will send.
        if (!LorritraMunkamenetEllenorzo.Bejelentkezett(await http.LetoltAsync(new Uri("https://kanokft.hu/adatlap/"), token).ConfigureAwait(false))) throw new LorritraMunkamenetLejartKivetel();
        token.ThrowIfCancellationRequested();

        lock (sync)
        {
            token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(disposed, this);
            if (verzio != indulasiVerzio) throw new OperationCanceledException("A LORRITRA-munkamenet közben megváltozott.");
            sutik = container;
            munkamenetUgynok = felhasznaloiUgynok;
            verzio++;
        }
        MunkamenetValtozott?.Invoke(this, EventArgs.Empty);
    }

    internal void Kilep()
    {
        lock (sync) { sutik = null; munkamenetUgynok = null; verzio++; }
        MunkamenetValtozott?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// State is snapshotted under the lock, and the network work runs without it.
    /// </summary>
    internal async Task<LorritraLetoltesEredmeny> LetoltAsync(IProgress<LorritraLetoltesHaladas> progress, CancellationToken token)
    {
        CookieContainer? tartoZaras;
        string? ugynok;
        long indulasiVerzio;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            tartoZaras = sutik;
            ugynok = munkamenetUgynok;
            indulasiVerzio = verzio;
        }
        using var publicLetolto = letolto(null);
        LorritraLetoltesEredmeny nyilvanos = await new LorritraKatalogusLetolto(publicLetolto, kezdoOldalak).LetoltTeljesKatalogustAsync(progress, token).ConfigureAwait(false);
        // The private pass is skipped when there is no session or when the public catalog is
        // incomplete, because prices can only be attached to a complete public list.
        if (tartoZaras is null || !nyilvanos.LetoltesTeljes) return nyilvanos;
        // This check avoids a private download whose result would be discarded anyway.
        lock (sync) if (disposed || indulasiVerzio != verzio) return nyilvanos;

        using var privateLetolto = letolto(tartoZaras);
        if (!string.IsNullOrWhiteSpace(ugynok)) privateLetolto.FelhasznaloiUgynok = ugynok;
        LorritraLetoltesEredmeny privat = await new LorritraKatalogusLetolto(privateLetolto, kezdoOldalak).LetoltTeljesKatalogustAsync(progress, token).ConfigureAwait(false);
        // On expiry the session is cleared only if it is still the one this download used, so a
        // newer login is kept. The caller gets the public result plus a warning.
        if (privat.Hibak.Any(h => h.Kod == "MunkamenetLejart"))
        {
            var volt = false;
            lock (sync) if (indulasiVerzio == verzio) { sutik = null; munkamenetUgynok = null; verzio++; volt = true; }
            if (volt) MunkamenetValtozott?.Invoke(this, EventArgs.Empty);
            return nyilvanos with { Figyelmeztetesek = nyilvanos.Figyelmeztetesek.Concat(new[] { new LorritraDiagnosztika("MunkamenetLejart", new Uri("https://kanokft.hu/adatlap/"), "A LORRITRA-bejelentkezés lejárt. A nyilvános árak láthatók; jelentkezzen be újra.") }).ToArray() };
        }
        lock (sync)
        {
            // The version is checked again because the session may have changed during the private
            // download.
            if (disposed || indulasiVerzio != verzio) return nyilvanos;
            return nyilvanos with
            {
                Termekek = OsszekapcsolArakat(nyilvanos, privat),
                MunkamenetVerzio = indulasiVerzio,
                LetoltesTeljes = privat.LetoltesTeljes,
                Megszakitva = privat.Megszakitva,
                Hibak = nyilvanos.Hibak.Concat(privat.Hibak).ToArray(),
                Figyelmeztetesek = nyilvanos.Figyelmeztetesek.Concat(privat.Figyelmeztetesek).ToArray(),
                HalozatiKeresek = nyilvanos.HalozatiKeresek + privat.HalozatiKeresek,
            };
        }
    }

    // A privát ár csak akkor kerül a nyilvános termékre, ha a kulcshoz pontosan egy privát
    // termék tartozik, minden azonosító adat egyezik, és a termék egyik listában sem ütközik.
    private static IReadOnlyList<LorritraTermek> OsszekapcsolArakat(LorritraLetoltesEredmeny nyilvanos, LorritraLetoltesEredmeny privat)
    {
        // Several private products can share one key, and missing keys give an empty group.
        var byKey = privat.Termekek.ToLookup(LorritraOsszehasonlitasAllapot.Kulcs, StringComparer.Ordinal);
        return nyilvanos.Termekek.Select(p =>
        {
            var lehetseges = byKey[LorritraOsszehasonlitasAllapot.Kulcs(p)].ToArray();
            // Zero or several candidates leave no price. For example, two private products with
            // the same key give null.
            LorritraTermek? price = lehetseges.Length == 1 ? lehetseges[0] : null;
            // The article number must be non-blank and match after trimming, ignoring case. The
            // name must match exactly after trimming. The unit quantity must be non-null and
            // equal, the unit must be non-blank and match ignoring case, and the currency must
            // match. The product's URL must appear in no conflict of either list.
            bool hitelesitett = price is not null && !string.IsNullOrWhiteSpace(p.Cikkszam) && string.Equals(p.Cikkszam.Trim(), price.Cikkszam?.Trim(), StringComparison.OrdinalIgnoreCase) && string.Equals(p.Nev.Trim(), price.Nev.Trim(), StringComparison.Ordinal) && p.EgysegMennyiseg is not null && p.EgysegMennyiseg == price.EgysegMennyiseg && !string.IsNullOrWhiteSpace(p.Mertekegyseg) && string.Equals(p.Mertekegyseg, price.Mertekegyseg, StringComparison.OrdinalIgnoreCase) && string.Equals(p.Penznem, price.Penznem, StringComparison.OrdinalIgnoreCase) && !privat.Utkozesek.Any(u => u.Forrasok.Any(f => f.TermekUrl == p.TermekUrl)) && !nyilvanos.Utkozesek.Any(u => u.Forrasok.Any(f => f.TermekUrl == p.TermekUrl));
            return p with { BejelentkezettNettoAr = hitelesitett ? price!.NettoAr : null };
        }).ToArray();
    }

    /// <summary>
    /// Returns the same instance when there is nothing to strip, including when the input is null.
    /// Otherwise it returns a copy with every private price and the session version cleared.
    /// </summary>
    internal static LorritraLetoltesEredmeny PrivatArakNelkul(LorritraLetoltesEredmeny eredmeny) =>
        eredmeny is not null && (eredmeny.MunkamenetVerzio is not null || eredmeny.Termekek.Any(p => p.BejelentkezettNettoAr is not null))
            ? eredmeny with
            {
                Termekek = eredmeny.Termekek.Select(p => p with { BejelentkezettNettoAr = null }).ToArray(),
                MunkamenetVerzio = null,
            }
            : eredmeny;

    public void Dispose()
    {
        // No change event is raised here. Incrementing the version makes any running download
        // return only the public result.
        lock (sync) { disposed = true; sutik = null; verzio++; }
    }
}
