/*
 * Runs the eÁFA background synchronisation one pass at a time and schedules the next pass.
 * AutomatikusanIndit starts a pass only when none is running, the earliest next start has been
 * reached and the profile is active. It then fires FuttatAsync without awaiting it. The aktiv
 * token source both marks a running pass and lets Felfuggeszt cancel it. Each pass syncs up to the
 * end of the last full month, sets kovetkezo from how it ended and reports progress and its final
 * message through Jelzes and AllapotValtozott.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using LELTAR.NAV;

namespace LELTAR_WPF;

internal sealed class NavEafaHatterfeltoltes
{
    private readonly string gyokerMappa;
    private NavEafaHatokor alapProfil;
    private readonly Func<bool> profilAktiv;
    private readonly Func<NavEafaHatterMunka, IProgress<NavEafaLetoltesHaladas>, CancellationToken, Task>? kulsoLetoltes;
    /// <summary>
    /// This field is non-null only while a pass runs, and it is cleared by that pass itself when it
    /// finishes.
    /// </summary>
    private CancellationTokenSource? aktiv;
    /// <summary>
    /// This is the earliest UTC time for the next automatic start. It defaults to the minimum
    /// value, so the first call can start at once.
    /// </summary>
    private DateTimeOffset kovetkezo;
    /// <summary>
    /// Set only after a successful direct sync, so the previous period is offered to the store once
    /// per instance.
    /// </summary>
    private bool korabbiIdoszakEllenorizve;

    public NavEafaHatterfeltoltes(
        string gyoker,
        NavEafaHatokor profil,
        Func<bool> aktivProfil,
        Func<NavEafaHatterMunka, IProgress<NavEafaLetoltesHaladas>, CancellationToken, Task>? letoltes = null)
    {
        gyokerMappa = gyoker;
        alapProfil = profil;
        profilAktiv = aktivProfil;
        kulsoLetoltes = letoltes;
        Haladas = new("", 0, 0, null, null, false);
    }

    internal bool Fut => aktiv is not null;

    internal DateTimeOffset UtolsoSiker { get; private set; }

    internal NavEafaLetoltesHaladas Haladas { get; private set; }

    internal string Allapot => Haladas.Szoveg;

    internal event Action? AllapotValtozott;

    /// <summary>
    /// The end date is the last day of the month before the current month in the Central Europe
    /// time zone. For any day in month M, Ig is the last day of month M-1, and Tol is always the
    /// earliest supported day.
    /// </summary>
    internal static (DateOnly Tol, DateOnly Ig) TeljesHonapok(DateTimeOffset most)
    {
        var budapest = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(most, "Central Europe Standard Time");
        return (NavEafaKliens.LegkorabbiNap, new DateOnly(budapest.Year, budapest.Month, 1).AddDays(-1));
    }

    internal void AutomatikusanIndit()
    {
        // Nothing is queued. A call that is too early or made while a pass runs is simply ignored.
        if (Fut || DateTimeOffset.UtcNow < kovetkezo || !profilAktiv())
            return;

        var futas = new CancellationTokenSource();
        aktiv = futas;
        Jelzes(new("eÁFA háttérszinkron · Mentett szakaszok ellenőrzése…", 0, 0, null, null, false));
        _ = FuttatAsync(futas);
    }

    /// <summary>
    /// This only requests cancellation. Cleanup and the final message come from the running
    /// FuttatAsync.
    /// </summary>
    internal void Felfuggeszt() => aktiv?.Cancel();

    internal void EllenorizAktivProfilt()
    {
        if (Fut && !profilAktiv())
            Felfuggeszt();
    }

    private async Task FuttatAsync(CancellationTokenSource futas)
    {
        // The Progress object captures the caller's synchronisation context. Reports from a pass
        // that was cancelled or replaced are dropped, so they cannot overwrite the newer status.
        var haladas = new Progress<NavEafaLetoltesHaladas>(allas =>
        {
            if (ReferenceEquals(aktiv, futas) && !futas.IsCancellationRequested)
                Jelzes(allas);
        });
        var (tol, ig) = TeljesHonapok(DateTimeOffset.UtcNow);
        var hatokor = alapProfil with { Tol = tol, Ig = ig };
        var tarolo = new NavEafaTarolo(gyokerMappa, hatokor);
        var kovetkezoKesleltetes = TimeSpan.FromHours(1);
        string uzenet;
        try
        {
            // The last success is loaded before the sync, so it is known even if the pass then
            // fails.
            UtolsoSiker = await Task.Run(tarolo.UtolsoSikeresSzinkron, futas.Token);
            var eredmeny = await Task.Run(async () =>
            {
                var fejlesztoAdoszam = FejlesztoAdoszam(tarolo);
                var munka = new NavEafaHatterMunka(1, hatokor, fejlesztoAdoszam, true, Guid.NewGuid());
                if (kulsoLetoltes is not null)
                {
                    // With an injected downloader the result is reported as not finished, so the
                    // next pass waits an hour.
                    await kulsoLetoltes(munka, haladas, futas.Token);
                    return (MindenBefejezodott: false, Kihagyott: 0, Sikeres: DateTimeOffset.UtcNow);
                }
                using var nav = NavEafaLekerdezo.Megnyit(hatokor.Kornyezet, hatokor.Adoszam, fejlesztoAdoszam);
                var korabbiIdoszak = korabbiIdoszakEllenorizve ? null : FolytatandoKorabbiIdoszak(hatokor);
                var (befejezodott, kihagyott) = await tarolo.SzinkronAsync(
                    nav, haladas, futas.Token, korabbiIdoszak);
                korabbiIdoszakEllenorizve = true;
                return (MindenBefejezodott: befejezodott, Kihagyott: kihagyott, Sikeres: tarolo.UtolsoSikeresSzinkron());
            }, futas.Token);
            // If a cancel arrives while the work is finishing, the pass still goes down the
            // suspended path.
            futas.Token.ThrowIfCancellationRequested();
            UtolsoSiker = eredmeny.Sikeres;
            // A pass that reports completion is rechecked after 2 minutes, because the message
            // says filling in missing tax codes continues. Any other pass waits an hour.
            kovetkezoKesleltetes = eredmeny.MindenBefejezodott
                ? TimeSpan.FromMinutes(2)
                : TimeSpan.FromHours(1);
            uzenet = eredmeny.MindenBefejezodott
                ? "A hiányzó adókódok pótlása folytatódik."
                : "A háttérszinkron vár a következő ellenőrzésre.";
            if (eredmeny.Kihagyott > 0)
                uzenet += $" NAV-hiba miatt {eredmeny.Kihagyott} adókód később újrapróbálandó.";
        }
        catch (Exception ex) when (ex is NavEafaKivetel or IOException or InvalidDataException
            or InvalidOperationException or ArgumentException or FormatException
            or HttpRequestException or JsonException or XmlException
            or OperationCanceledException or UnauthorizedAccessException
            or CryptographicException)
        {
            // After cancellation the delay is zero, so a resumed profile can restart at once.
            // Other listed errors retry after 5 minutes.
            kovetkezoKesleltetes = futas.IsCancellationRequested
                ? TimeSpan.Zero : TimeSpan.FromMinutes(5);
            uzenet = futas.IsCancellationRequested
                ? "Az eÁFA háttérszinkron felfüggesztve. A mentett adatok megmaradtak."
                : "Az eÁFA háttérszinkron újra próbálkozik. " + ex.Message;
            if (!futas.IsCancellationRequested
                && ex is NavEafaKivetel { HttpStatusz: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                uzenet += " Ellenőrizd a technikai felhasználó eÁFA interfészjogosultságát.";
        }

        // The next start is set and aktiv is cleared before the final notification, so listeners
        // already see Fut as false. Haladas keeps the last counts and only its text is replaced.
        kovetkezo = DateTimeOffset.UtcNow + kovetkezoKesleltetes;
        aktiv = null;
        futas.Dispose();
        Jelzes(Haladas with { Szoveg = uzenet, AdatokValtoztak = false });
    }

    private NavEafaHatokor? FolytatandoKorabbiIdoszak(NavEafaHatokor alap)
    {
        NavEafaHatokor hatokor;
        bool talalt;
        try
        {
            (hatokor, talalt) = NavEafaTarolo.UtolsoHasznaltIdoszak(gyokerMappa, alap);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        {
            Trace.TraceWarning($"A korábbi eÁFA-időszak átugorva: {ex.Message}");
            return null;
        }
        if (!talalt) return null;
        // Yesterday in the Central Europe time zone is the latest day a previous period may end
        // on.
        var zaroNap = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(
            DateTimeOffset.UtcNow, "Central Europe Standard Time").DateTime).AddDays(-1);
        // A period is offered only if it lies wholly between the earliest supported day and
        // yesterday.
        return hatokor.Tol >= NavEafaKliens.LegkorabbiNap && hatokor.Ig <= zaroNap
            ? hatokor : null;
    }

    private string FejlesztoAdoszam(NavEafaTarolo tarolo)
    {
        // The file next to the data takes priority, then the saved background job, then the fixed
        // fallback value.
        var eleresut = Path.Combine(gyokerMappa, "NAV-eAFA", "fejleszto-adoszam.txt");
        var fajl = File.Exists(eleresut) ? File.ReadAllText(eleresut).Trim() : null;
        if (Ervenyes(fajl))
            return fajl!;
        try
        {
            var munka = tarolo.HatterMunkatOlvas()?.FejlesztoAdoszam;
            if (munka is not null && Ervenyes(munka))
                return munka;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        {
            Trace.TraceWarning($"A korábbi eÁFA háttérfeladat adatai sérültek: {ex.Message}");
        }
        return "12345678";
    }

    private void Jelzes(NavEafaLetoltesHaladas allas)
    {
        Haladas = allas;
        AllapotValtozott?.Invoke();
    }

    internal static bool Ervenyes(string? ertek)
    {
        // Accepts digits only, either as eight digits or as 8-1-2 dash-separated groups.
        // "12345678" and "12345678-1-23" pass, while "1234-5678" fails.
        return ertek is not null && ertek.All(c => char.IsAsciiDigit(c) || c == '-')
            && ertek.Split('-') is [{ Length: 8 }]
                or [{ Length: 8 }, { Length: 1 }, { Length: 2 }];
    }
}
