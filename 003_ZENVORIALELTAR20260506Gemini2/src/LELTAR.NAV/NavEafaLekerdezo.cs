/*
 * Opens an eÁFA query client for the company's own technical user and splits a date range into
 * chunks of at most 36 days. It also throttles detail requests after HTTP 429 responses. A shared
 * restart deadline, guarded by a lock, is only ever moved later, either by a 429 or by
 * ForgalmiSzunetVisszaallit. Each call to ReszletetLekerdezAsync waits for that deadline before
 * trying, then repeats until it succeeds, hits another error or is cancelled.
 */
using System.Net;
using System.Net.Http.Headers;
using LELTAR.Shared;

namespace LELTAR.NAV;

public sealed record NavEafaSzakasz(
    DateOnly Tol,
    DateOnly Ig,
    string Azonosito,
    DateTimeOffset Inditva,
    DateTimeOffset ElerhetoEddig,
    DateTimeOffset? Letoltve,
    string[] Kivonatok);

public sealed class NavEafaLekerdezo(NavEafaKliens kliens, TimeProvider ora, Func<TimeSpan, CancellationToken, Task> varakozas) : IDisposable
{
    public const string LeltarFejlesztoAdoszama = "12345678";
    private readonly HttpClient? sajatHttp;
    private readonly TimeProvider ora = ora;
    private readonly Func<TimeSpan, CancellationToken, Task> varakozas = varakozas;
    /// <summary>
    /// Used by Megnyit to record the HttpClient it created, so that Dispose frees it. The public
    /// constructor leaves sajatHttp null, and the caller keeps ownership of its own client.
    /// </summary>
    private NavEafaLekerdezo(HttpClient http, NavEafaKliens kliens) : this(kliens,TimeProvider.System, Task.Delay)
    => sajatHttp = http;

    public NavEafaKliens Kliens { get; } = kliens;

    public static NavEafaLekerdezo Megnyit(NavKornyezet kornyezet, string adoszam, string fejlesztoAdoszam)
    {
        NavHitelesitesiAdatok hitelesites = NavHitelesitesiAdatTarolo.Betolt(kornyezet);
        // The tax number in the stored credentials must equal adoszam exactly.
        if (adoszam != hitelesites.TaxNumber) throw new InvalidOperationException("A Beállítások / NAV kapcsolat alatt a kiválasztott saját cég eÁFA-hozzáférésű technikai felhasználója szükséges.");
        HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(45) };
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
        NavSzoftverAdatok szoftver = new("HULELTAREAFAM2M001", "LELTÁR", "LOCAL_SOFTWARE", typeof(NavEafaLekerdezo).Assembly.GetName().Version?.ToString(2) ?? "1.0", "Minta Fejleszto", "fejleszto@mail.example", "HU", fejlesztoAdoszam);
        // If building the client throws, the freshly created HttpClient is disposed before the
        // exception is rethrown.
        try { return new NavEafaLekerdezo(http, new NavEafaKliens(http, kornyezet, hitelesites, szoftver)); } catch { http.Dispose(); throw; }
    }

    public static IEnumerable<(DateOnly Tol, DateOnly Ig)> Szakaszok(DateOnly tol, DateOnly ig)
    {
        // This is an iterator, so the exception is raised on first enumeration, not when the
        // method is called.
        if (tol < NavEafaKliens.LegkorabbiNap || ig < tol) throw new ArgumentOutOfRangeException(nameof(tol), "Érvénytelen eÁFA-időszak.");
        DateOnly e = tol;
        while (true)
        {
            // Each chunk spans at most 36 days inclusive. In a non-leap year, 1 Jan to 20 Mar
            // yields (1 Jan, 5 Feb), (6 Feb, 13 Mar) and (14 Mar, 20 Mar).
            DateOnly veg = e.AddDays(Math.Min(ig.DayNumber - e.DayNumber,35));
            yield return (e, veg);
            if (veg == ig) break;
            e = veg.AddDays(1);
        }
    }

    private DateTimeOffset keresesUjraindulhat;
    private readonly object forgalmiZar = new();

    public void ForgalmiSzunetVisszaallit(DateTimeOffset vege)
    { lock (forgalmiZar) if (vege > keresesUjraindulhat) keresesUjraindulhat = vege; }

    public async Task<T> ReszletetLekerdezAsync<T>(Func<CancellationToken, Task<T>> lekeres,Action<DateTimeOffset> forgalmiSzunet,CancellationToken token)
    {
        while (true)
        {
            await ForgalomraVarAsync(token).ConfigureAwait(false);
            // Only 429 is caught. The caller receives the merged deadline, and the loop then waits
            // for it before retrying.
            try { return await lekeres(token).ConfigureAwait(false); }
            catch (NavEafaKivetel ex) when (ex.HttpStatusz == HttpStatusCode.TooManyRequests) { forgalmiSzunet(ForgalomMegallitasa(ex)); }
        }
    }
    private DateTimeOffset ForgalomMegallitasa(NavEafaKivetel ex)
    {
        lock (forgalmiZar)
        {
            DateTimeOffset most = ora.GetUtcNow();
            // Uses Retry-After Delta first, otherwise Date minus now, otherwise 30 s. A Delta of
            // zero is raised to 1 s on the next line.
            TimeSpan varakozas = ex.RetryAfter?.Delta ?? ex.RetryAfter?.Date - most ?? TimeSpan.FromSeconds(30);
            DateTimeOffset vege = most + (varakozas > TimeSpan.FromSeconds(1) ? varakozas : TimeSpan.FromSeconds(1));
            if (vege > keresesUjraindulhat) keresesUjraindulhat = vege;
            // Returns the merged deadline, which may be later than the one this response asked
            // for.
            return keresesUjraindulhat;
        }
    }
    private async Task ForgalomraVarAsync(CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            TimeSpan varakozas;
            lock (forgalmiZar) varakozas = keresesUjraindulhat - ora.GetUtcNow();
            if (varakozas <= TimeSpan.Zero) return;
            // Sleeps at most 5 minutes per step and then re-reads the deadline, so extensions made
            // meanwhile are honoured. A 12-minute wait runs as 5, 5 and 2 minutes.
            await this.varakozas(varakozas > TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5) : varakozas, token)
                .ConfigureAwait(false);
        }
    }

    public void Dispose() => sajatHttp?.Dispose();
}
