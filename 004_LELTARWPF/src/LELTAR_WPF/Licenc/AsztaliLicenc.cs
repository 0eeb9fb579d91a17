/*
 * Keeps the desktop licence in a protected local store and checks it with the verifier, the
 * licence server and the local frame log. Olvas checks the stored last valid token against the
 * machine fingerprint and a clock floor that never moves back. Only when the check time must be
 * saved or a frame marker must be prepared does it take the write lock, read the store again and
 * write. AktivalAsync and FrissitAsync run the whole exchange under that same lock through
 * MuveletAsync. They check the reply's token, server clock and activation id before they persist
 * anything.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using LELTAR.Shared;

namespace LELTAR_WPF.Licenc;

internal sealed partial class AsztaliLicenc
{
    /// <summary>
    /// Lazy with the default constructor is thread-safe, so Letrehoz runs once, on the first access
    /// to Kozos.
    /// </summary>
    private static readonly Lazy<AsztaliLicenc> Alapertelmezett = new(Letrehoz);
    private readonly VedettLicencTar tar;
    private readonly LicencHttpKliens http;
    private readonly LicencEllenorzo ellenorzo;
    private readonly Func<string> gepLenyomat;
    private readonly TimeProvider ora;
    private readonly LicencKeretNaplo naplo;
    /// <summary>
    /// Seconds (five minutes) that must pass before a granted licence's check time is saved again;
    /// see IdoRogzitendo.
    /// </summary>
    private const int OraEllenorzesiIdokoz = 300;
    /// <summary>
    /// Highest Unix second seen as a valid time in this process. RogzitFutasiIdot only raises it,
    /// and it is read with Volatile, so RogzitettIdo cannot go below it even when the stored time
    /// lags behind.
    /// </summary>
    private long futasiIdoAlsoHatar;

    public AsztaliLicenc(VedettLicencTar tar, LicencHttpKliens http, LicencEllenorzo ellenorzo,
        Func<string> gepLenyomat, TimeProvider ora, LicencKeretNaplo naplo)
    {
        this.tar = tar;
        this.http = http;
        this.ellenorzo = ellenorzo;
        this.gepLenyomat = gepLenyomat;
        this.ora = ora;
        this.naplo = naplo;
    }

    internal static AsztaliLicenc Kozos => Alapertelmezett.Value;
    internal LicencKeretNaplo KeretNaplo => naplo;

    /// <summary>
    /// Returns BeallitasiHiba without a verifier or a usable fingerprint, and TarolasiHiba when the
    /// first read fails. The first check runs without the lock, so the common case where nothing
    /// needs saving returns without locking.
    /// </summary>
    internal LicencAllapot Olvas()
    {
        if (ellenorzo is null)
            return new LicencAllapot(LicencEllenorzes.BeallitasiHiba, null);
        if (!GepAzonositas(out var gep))
            return new LicencAllapot(LicencEllenorzes.BeallitasiHiba, null);

        LicencTarAllapot tarolt;
        try { tarolt = tar.Olvas(); }
        catch (Exception ex) when (TarolasiHiba(ex))
        { return new LicencAllapot(LicencEllenorzes.TarolasiHiba, null); }

        // Clamps the current time to the stored and in-process floor, so a clock set back still
        // sees the later time.
        var most = RogzitettIdo(tarolt, ora.GetUtcNow());
        var allapot = Ellenoriz(tarolt, gep, most);
        // Any state that carries a grant, expired or not, advances the in-process floor.
        if (allapot.Jogosultsag is not null)
            RogzitFutasiIdot(most);
        if (!IdoRogzitendo(tarolt, allapot, most) &&
            !KorabbiErvenyesLicencKereteElokeszitendo(tarolt, allapot))
            return allapot;

        try
        {
            // Another writer may have changed the store between the unlocked read and the lock, so
            // the decision is made again on a fresh read.
            using (tar.ZarIrashoz())
            {
                tarolt = tar.Olvas();
                // Passing the earlier clamped time, not a new clock reading, keeps the time from
                // falling below what was already used.
                most = RogzitettIdo(tarolt, most);
                allapot = Ellenoriz(tarolt, gep, most);
                if (IdoRogzitendo(tarolt, allapot, most) ||
                    KorabbiErvenyesLicencKereteElokeszitendo(tarolt, allapot))
                {
                    var frissitett = tarolt with { UtolsoEllenorzottUtc = most.ToUnixTimeSeconds() };
                    if (KorabbiErvenyesLicencKereteElokeszitendo(tarolt, allapot))
                        frissitett = BeallitKeretet(frissitett, allapot.Jogosultsag!);
                    tar.Ir(frissitett);
                    // Checks again so the returned state includes the frame marker that was just
                    // written.
                    allapot = Ellenoriz(frissitett, gep, most);
                }
            }
        }
        catch (Exception ex) when (TarolasiHiba(ex))
        {
        }
        // If the locked write failed, the state computed from the unlocked read is returned.
        return allapot;
    }

    internal Task<LicencMuveletEredmeny> AktivalAsync(
        string? aktivalokod,
        CancellationToken ct = default) => MuveletAsync(
            (tarolt, gep, token) => AktivalAsync(tarolt, gep, aktivalokod, token),
            ct);

    internal Task<LicencMuveletEredmeny> FrissitAsync(CancellationToken ct = default) =>
        MuveletAsync(FrissitAsync, ct);

    /// <summary>
    /// Rejects the call when an authenticator already exists. An existing pending activation is
    /// reused only on the same machine with an empty or identical code. Otherwise a new one with a
    /// random 32-byte request key is written before the request, so a later attempt sends the same
    /// key and code.
    /// </summary>
    private async Task<LicencMuveletEredmeny> AktivalAsync(
        LicencTarAllapot tarolt, string gep, string? kod, CancellationToken ct)
    {
        if (tarolt.Hitelesito is not null)
            return Eredmeny(LicencMuveletKod.MarAktivalt, tarolt, gep);
        var fuggo = tarolt.FuggoAktivalas;
        if (fuggo is not null)
        {
            if (fuggo.GepLenyomat != gep ||
                (!string.IsNullOrEmpty(kod) && kod != fuggo.Aktivalokod))
                return Eredmeny(LicencMuveletKod.FuggoAktivalas, tarolt, gep);
        }
        else
        {
            // This check runs only when nothing is pending, because a pending activation already
            // holds its code.
            if (!LicencFormatum.Titok(kod!))
                return Eredmeny(LicencMuveletKod.HibasAktivalokod, tarolt, gep);
            fuggo = new FuggoLicencAktivalas(kod!, gep,
                Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)));
            tarolt = tarolt with { FuggoAktivalas = fuggo };
            tar.Ir(tarolt);
        }

        var elkuldve = ora.GetUtcNow();
        var valasz = await HalozatiMuveletAsync(() => http.Aktival(fuggo, ct), ct).ConfigureAwait(false);
        var beerkezett = ora.GetUtcNow();
        // Only the server rejecting this activation drops the pending record; network errors and
        // other statuses keep it for a retry.
        if (valasz?.Statusz == HttpStatusCode.Unauthorized && valasz.SzerverKod == "INVALID_ACTIVATION")
        {
            tarolt = tarolt with { FuggoAktivalas = null };
            tar.Ir(tarolt);
        }
        if (valasz?.Statusz != HttpStatusCode.OK)
            return Hibavalasz(valasz, tarolt, gep);
        var allapot = EllenorizValaszt(valasz, gep, beerkezett);
        // The clock check uses the send and receive times, while the token is checked at the
        // receive time.
        if (OraElteres(allapot, valasz, elkuldve, beerkezett))
            return Eredmeny(LicencMuveletKod.OraElteres, tarolt, gep);
        if (allapot.Jogosultsag is null || valasz.GepToken is null)
            return Eredmeny(LicencMuveletKod.HibasValasz, tarolt, gep);

        // A valid token gives Siker, and any other state that still carries a grant gives
        // RegiGepKliens.
        var kod2 = allapot.Ellenorzes == LicencEllenorzes.Ervenyes
            ? LicencMuveletKod.Siker
            : LicencMuveletKod.RegiGepKliens;
        var hitelesito = new LicencGepHitelesito(
            allapot.Jogosultsag.AktivalasId,
            valasz.GepToken,
            fuggo.KeresKulcs,
            gep);
        // A token that is not valid is not stored, and the check time is reset to 0, so the store
        // adds no clock floor of its own.
        tarolt = tarolt with
        {
            FuggoAktivalas = null,
            Hitelesito = hitelesito,
            UtolsoErvenyesToken = allapot.Ellenorzes == LicencEllenorzes.Ervenyes ? valasz.Token : null,
            UtolsoEllenorzottUtc = allapot.Ellenorzes == LicencEllenorzes.Ervenyes
                ? beerkezett.ToUnixTimeSeconds()
                : 0,
        };
        if (allapot.Ellenorzes == LicencEllenorzes.Ervenyes)
            tarolt = BeallitKeretet(tarolt, allapot.Jogosultsag);
        tar.Ir(tarolt);
        if (allapot.Ellenorzes == LicencEllenorzes.Ervenyes)
            RogzitFutasiIdot(beerkezett);
        return Eredmeny(kod2, tarolt, gep);
    }

    /// <summary>
    /// Needs a stored authenticator and refuses when the stored state belongs to another machine.
    /// The reply's activation id must match the authenticator's.
    /// </summary>
    private async Task<LicencMuveletEredmeny> FrissitAsync(
        LicencTarAllapot tarolt, string gep, CancellationToken ct)
    {
        if (tarolt.Hitelesito is null)
            return Eredmeny(LicencMuveletKod.NincsHitelesito, tarolt, gep);
        if (Ellenoriz(tarolt, gep, ora.GetUtcNow()).Ellenorzes == LicencEllenorzes.MasikGep)
            return Eredmeny(LicencMuveletKod.HitelesitesiHiba, tarolt, gep);

        var elkuldve = ora.GetUtcNow();
        var valasz = await HalozatiMuveletAsync(() => http.Frissit(tarolt.Hitelesito, ct), ct).ConfigureAwait(false);
        var beerkezett = ora.GetUtcNow();
        if (valasz?.Statusz != HttpStatusCode.OK)
            return Hibavalasz(valasz, tarolt, gep);
        if (valasz.AktivalasId != tarolt.Hitelesito.AktivalasId)
            return Eredmeny(LicencMuveletKod.HibasValasz, tarolt, gep);

        // Clamping the receive time to the floor stops a clock set back from making an expired
        // token look valid.
        var most = RogzitettIdo(tarolt, beerkezett);
        var allapot = EllenorizValaszt(valasz, gep, most);
        if (OraElteres(allapot, valasz, elkuldve, beerkezett))
            return Eredmeny(LicencMuveletKod.OraElteres, tarolt, gep);
        // An expired or otherwise unusable reply leaves the store unchanged.
        if (allapot.Ellenorzes == LicencEllenorzes.Lejart)
            return Eredmeny(LicencMuveletKod.LejartValasz, tarolt, gep);
        if (allapot.Ellenorzes != LicencEllenorzes.Ervenyes)
            return Eredmeny(LicencMuveletKod.HibasValasz, tarolt, gep);

        var kod = LicencMuveletKod.Siker;
        tarolt = tarolt with
        {
            UtolsoErvenyesToken = valasz.Token,
            UtolsoEllenorzottUtc = most.ToUnixTimeSeconds(),
        };
        tarolt = BeallitKeretet(tarolt, allapot.Jogosultsag!);
        tar.Ir(tarolt);
        RogzitFutasiIdot(most);
        return Eredmeny(kod, tarolt, gep);
    }

    /// <summary>
    /// Checks cancellation first. The read, the network call and the write all run inside one write
    /// lock, so activations and refreshes never overlap. The catch lies outside the using, so the
    /// lock is released before Olvas takes it again for the fallback state.
    /// </summary>
    private async Task<LicencMuveletEredmeny> MuveletAsync(
        Func<LicencTarAllapot, string, CancellationToken, Task<LicencMuveletEredmeny>> muvelet,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (ellenorzo is null || !GepAzonositas(out var gep))
            return new LicencMuveletEredmeny(LicencMuveletKod.BeallitasiHiba,
                new LicencAllapot(LicencEllenorzes.BeallitasiHiba, null));
        try
        {
            using (tar.ZarIrashoz())
                return await muvelet(tar.Olvas(), gep, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (TarolasiHiba(ex))
        {
            return new LicencMuveletEredmeny(LicencMuveletKod.TarolasiHiba, Olvas());
        }
    }

    /// <summary>
    /// HTTP and IO failures, and cancellations not caused by the caller's token (such as timeouts),
    /// become null, which callers map to HalozatiHiba. A cancellation from the caller propagates.
    /// </summary>
    private static async Task<LicencValasz?> HalozatiMuveletAsync(
        Func<Task<LicencValasz>> muvelet, CancellationToken ct)
    {
        try { return await muvelet().ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        { return null; }
    }

    private LicencMuveletEredmeny Hibavalasz(
        LicencValasz? valasz, LicencTarAllapot tarolt, string gep)
    {
        // Example: 401 gives HitelesitesiHiba, 503 gives SzerverNemElerheto, 400 gives
        // HibasValasz, and no reply gives HalozatiHiba.
        var kod = valasz?.Statusz switch
        {
            HttpStatusCode.Unauthorized => LicencMuveletKod.HitelesitesiHiba,
            HttpStatusCode.Forbidden => LicencMuveletKod.JogosultsagiElutasitas,
            HttpStatusCode.Conflict => LicencMuveletKod.Utkozes,
            HttpStatusCode.TooManyRequests => LicencMuveletKod.TulSokKeres,
            HttpStatusCode statusz when (int)statusz >= 500
                => LicencMuveletKod.SzerverNemElerheto,
            null => LicencMuveletKod.HalozatiHiba,
            _ => LicencMuveletKod.HibasValasz,
        };
        return new LicencMuveletEredmeny(kod,
            Ellenoriz(tarolt, gep, ora.GetUtcNow()),
            valasz?.SzerverKod,
            valasz?.KeresAzonosito,
            valasz?.UjraprobalhatoUtc);
    }

    private LicencMuveletEredmeny Eredmeny(
        LicencMuveletKod kod, LicencTarAllapot tarolt, string gep) =>
        new(kod, Ellenoriz(tarolt, gep, ora.GetUtcNow()));

    /// <summary>
    /// A reply without a token, or whose token names a different activation than the reply, counts
    /// as HibasValasz.
    /// </summary>
    private LicencAllapot EllenorizValaszt(
        LicencValasz valasz, string gep, DateTimeOffset most)
    {
        if (valasz.Token is null)
            return new LicencAllapot(LicencEllenorzes.HibasValasz, null);
        var ellenorzott = ellenorzo.Ellenoriz(valasz.Token, gep, most);
        if (ellenorzott.Jogosultsag is not null &&
            ellenorzott.Jogosultsag.AktivalasId != valasz.AktivalasId)
        {
            return new LicencAllapot(LicencEllenorzes.HibasValasz, null);
        }
        return ellenorzott;
    }

    /// <summary>
    /// The server time may be at most 60 s outside the request window. Example: sent at 1000,
    /// received at 1002; a server time of 1070 gives 1070 - 1002 = 68 &gt; 60, so the clocks
    /// disagree. A server time of 930 gives 1000 - 930 = 70 &gt; 60, which also fails.
    /// </summary>
    private static bool OraElteres(
        LicencAllapot ellenorzott, LicencValasz valasz,
        DateTimeOffset elkuldve, DateTimeOffset beerkezett)
    {
        if (ellenorzott.Ellenorzes == LicencEllenorzes.OraElteres)
            return true;
        if (ellenorzott.Jogosultsag is null || valasz.SzerverUtc is not { } utc)
            return false;
        var ido = utc.ToUnixTimeSeconds();
        return ido - beerkezett.ToUnixTimeSeconds() > 60 ||
               elkuldve.ToUnixTimeSeconds() - ido > 60;
    }

    /// <summary>
    /// A pending activation hides any token: it gives NincsLicenc on this machine and MasikGep
    /// elsewhere. A token whose activation id differs from the authenticator's is HibasValasz; with
    /// no authenticator the id is null, so any grant fails that test. The frame marker is exposed
    /// only when its Lejarat equals the token's expiry in Unix seconds.
    /// </summary>
    private LicencAllapot Ellenoriz(LicencTarAllapot tarolt, string gep, DateTimeOffset most)
    {
        if (tarolt.FuggoAktivalas is not null)
        {
            return new LicencAllapot(
                tarolt.FuggoAktivalas.GepLenyomat == gep
                    ? LicencEllenorzes.NincsLicenc
                    : LicencEllenorzes.MasikGep,
                null,
                VanFuggoAktivalas: true);
        }

        if (tarolt.Hitelesito is not null && tarolt.Hitelesito.GepLenyomat != gep)
            return new LicencAllapot(LicencEllenorzes.MasikGep, null);

        most = RogzitettIdo(tarolt, most);
        var allapot = tarolt.UtolsoErvenyesToken is null
            ? new LicencAllapot(LicencEllenorzes.NincsLicenc, null)
            : ellenorzo.Ellenoriz(tarolt.UtolsoErvenyesToken, gep, most);
        var aktivalasId = tarolt.Hitelesito?.AktivalasId;
        if (allapot.Jogosultsag is not null &&
            allapot.Jogosultsag.AktivalasId != aktivalasId)
            return new LicencAllapot(LicencEllenorzes.HibasValasz, null);
        var jog = allapot.Jogosultsag;
        LicencKeretJel? keretJel = jog is null ||
            jog.LejaratUtc.ToUnixTimeSeconds() != tarolt.KeretJel?.Lejarat
                ? null
                : tarolt.KeretJel;
        return allapot with
        {
            AktivalasId = aktivalasId,
            KeretJel = keretJel,
            EllenorzesUtc = most,
        };
    }

    /// <summary>
    /// True only for a valid paid grant when no frame marker has been stored yet.
    /// </summary>
    private static bool KorabbiErvenyesLicencKereteElokeszitendo(
        LicencTarAllapot tarolt, LicencAllapot allapot) =>
        tarolt.KeretJel is null && allapot.Ellenorzes == LicencEllenorzes.Ervenyes &&
        allapot.Jogosultsag is { Probalicenc: false };

    /// <summary>
    /// Trial grants carry no marker. A stored marker whose expiry is at or after the new one is
    /// kept; otherwise the frame log prepares a period for the new expiry.
    /// </summary>
    private LicencTarAllapot BeallitKeretet(
        LicencTarAllapot tarolt, LicencJogosultsag jogosultsag)
    {
        if (jogosultsag.Probalicenc)
            return tarolt with { KeretJel = null };
        var lejarat = jogosultsag.LejaratUtc.ToUnixTimeSeconds();
        if (tarolt.KeretJel is { Lejarat: var meglevo } && meglevo >= lejarat)
            return tarolt;
        return tarolt with
        {
            KeretJel = naplo.ElokeszitIdoszakot(jogosultsag.AktivalasId, lejarat),
        };
    }

    /// <summary>
    /// Example: stored check time 1000, floor 1200, now 1100, so 1200 is returned. With now at
    /// 1300, now is returned unchanged.
    /// </summary>
    private DateTimeOffset RogzitettIdo(LicencTarAllapot tarolt, DateTimeOffset most)
    {
        var elozo = Math.Max(tarolt.UtolsoEllenorzottUtc,
            Volatile.Read(ref futasiIdoAlsoHatar));
        return elozo <= most.ToUnixTimeSeconds()
            ? most
            : DateTimeOffset.FromUnixTimeSeconds(elozo);
    }

    /// <summary>
    /// Lock-free maximum: if another thread changes the value between the read and the
    /// compare-exchange, it loops and compares again.
    /// </summary>
    private void RogzitFutasiIdot(DateTimeOffset most)
    {
        var masodperc = most.ToUnixTimeSeconds();
        while (true)
        {
            var meglevo = Volatile.Read(ref futasiIdoAlsoHatar);
            if (meglevo >= masodperc)
                return;
            if (Interlocked.CompareExchange(
                    ref futasiIdoAlsoHatar, masodperc, meglevo) == meglevo)
                return;
        }
    }

    /// <summary>
    /// Only a state with a grant is saved. It is saved after 300 s or more since the stored check.
    /// An expired grant is also saved if the stored check came before expiry, which records the
    /// crossing. For a paid grant, it is also saved when the grace boundary was crossed since the
    /// stored check. Example: stored time before the boundary and now after it gives true.
    /// </summary>
    private static bool IdoRogzitendo(LicencTarAllapot tarolt, LicencAllapot allapot,
        DateTimeOffset most)
    {
        var jog = allapot.Jogosultsag;
        if (jog is null)
            return false;
        var utolso = DateTimeOffset.FromUnixTimeSeconds(tarolt.UtolsoEllenorzottUtc);
        if ((most - utolso).TotalSeconds >= OraEllenorzesiIdokoz)
            return true;
        if (allapot.Ellenorzes != LicencEllenorzes.Lejart)
            return false;
        if (utolso < jog.LejaratUtc)
            return true;
        if (jog.Probalicenc)
            return false;
        var hatar = LicencTurelmiIdo.Hatar(jog.LejaratUtc);
        return utolso < hatar && most >= hatar;
    }

    /// <summary>
    /// The fingerprint must pass KisbetusHex with length 64. The listed exceptions give false, and
    /// any other exception propagates.
    /// </summary>
    private bool GepAzonositas(out string gep)
    {
        gep = "";
        try
        {
            gep = gepLenyomat();
            return LicencFormatum.KisbetusHex(gep, 64);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or IOException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only these exception types count as storage failures; any other type escapes the catch
    /// filters.
    /// </summary>
    private static bool TarolasiHiba(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or CryptographicException
            or System.Text.Json.JsonException or InvalidDataException
            or System.Security.SecurityException or SqliteException;

    /// <summary>
    /// The store file and the frame database share one Licenc folder under the local data
    /// directory. The HttpClient follows no redirects, keeps no cookies and has no time limit of
    /// its own.
    /// </summary>
    private static AsztaliLicenc Letrehoz()
    {
        var konyvtar = Path.Combine(
            LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt, "Licenc");
        var tar = new VedettLicencTar(Path.Combine(konyvtar, "licenc.dat"));
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        return new AsztaliLicenc(
            tar,
            new LicencHttpKliens(http, LicencSzerverCim(new Uri("https://license-server.example/api/v1/licenses/"))),
            OlvasBeagyazottKulcsokat(),
            LicencGep.Lenyomat,
            TimeProvider.System,
            new LicencKeretNaplo(Path.Combine(konyvtar, "keret.db")));
    }
}
