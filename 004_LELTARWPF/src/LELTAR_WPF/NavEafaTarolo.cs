/*
 * Keeps eÁFA document lists on disk as one JSON file per month-long segment, in a folder derived
 * from the environment, tax number and company. `SzinkronAsync` downloads each missing closed
 * month from NAV by starting a query, polling until it is ready, and paging customs declarations.
 * It then saves the segment and fetches tax codes for the saved invoices, a limited number per
 * call. `BetoltHelyiRiport` reads the saved segments back, works out the uncovered day ranges and
 * passes everything to `NavEafaEgyeztetes`. Every write goes through `Ir`, and a month counts as
 * done once its segment file exists.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Xml.Linq;
using LELTAR.NAV;

namespace LELTAR_WPF;

/// <summary>Az eÁFA dokumentumlisták havi szakaszainak lemezi tára és a NAV-ról történő szinkronja.
/// Mappa: gyökér/NAV-eAFA/környezet/adószám/cég/ (a részletek a „reszletek” almappában, NavEafaReszletTarolo).</summary>
internal sealed class NavEafaTarolo
{
    /// <summary>
    /// Maximum number of tax-code queries in one `SzinkronAsync` call; invoices beyond it are left
    /// for a later call.
    /// </summary>
    private const int AdokodKorLimit = 50;
    /// <summary>
    /// Delay between polls of a started list query that is not ready yet.
    /// </summary>
    private static readonly TimeSpan EredmenyVarakozas = TimeSpan.FromSeconds(2);

    private readonly string gyoker;
    private readonly NavEafaHatokor hatokor;
    private readonly string mappa;

    internal NavEafaTarolo(string gyoker, NavEafaHatokor hatokor)
    {
        // The tax number must be exactly 8 ASCII digits and the environment a defined enum value,
        // because both become folder names in `Mappa`.
        if (hatokor.Adoszam.Length != 8 || !hatokor.Adoszam.All(char.IsAsciiDigit) || !Enum.IsDefined(hatokor.Kornyezet))
            throw new ArgumentException("Érvénytelen eÁFA adózói hatókör.", nameof(hatokor));
        this.gyoker = gyoker;
        this.hatokor = hatokor;
        mappa = Mappa(gyoker, hatokor);
    }

    /// <summary>
    /// The folder depends only on environment, tax number and company, not on `Tol`/`Ig`, so every
    /// period of one company shares it. The "N" format writes the company Guid as 32 hex digits
    /// without hyphens.
    /// </summary>
    private static string Mappa(string gyoker, NavEafaHatokor hatokor)
        => Path.Combine([gyoker, "NAV-eAFA", hatokor.Kornyezet.ToString(), hatokor.Adoszam, hatokor.Ceg.ToString("N")]);

    private string SzakaszMappa => Path.Combine(mappa, "szakaszok");

    /// <summary>
    /// Segment files are located by their exact bounds, so a saved segment is found only when asked
    /// for with the same `tol` and `ig`.
    /// </summary>
    private string SzakaszUt(DateOnly tol, DateOnly ig)
        => Path.Combine(SzakaszMappa, NavEafaReszletHivatkozas.Nap(tol) + "_" + NavEafaReszletHivatkozas.Nap(ig) + ".json");

    /// <summary>Az utolsó lezárt nap (tegnap, budapesti idő szerint).</summary>
    internal static DateOnly LegutobbiLezartNap()
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(
            DateTimeOffset.UtcNow, "Central Europe Standard Time").DateTime).AddDays(-1);

    /// <summary>A hatókör időszakának naptári hónapokra bontott szakaszai (mindegyik legfeljebb 31 nap).</summary>
    internal static IEnumerable<(DateOnly Tol, DateOnly Ig)> Honapok(DateOnly tol, DateOnly ig)
    {
        // Empty when `tol` is after `ig`. Example: a range from day 15 of a 31-day month to day 10
        // two months later gives three segments: days 15–31, the whole middle month, and days 1–10
        // of the last month.
        for (var e = tol; e <= ig;)
        {
            // Taking the first of the month, adding one month and subtracting one day gives the
            // month's real last day, including leap-year February.
            var honapVege = new DateOnly(e.Year, e.Month, 1).AddMonths(1).AddDays(-1);
            var veg = honapVege < ig ? honapVege : ig;
            yield return (e, veg);
            e = veg.AddDays(1);
        }
    }

    // ---- kijelölt időszak és háttérmunka ----

    private sealed record KijeloltIdoszak(DateOnly Tol, DateOnly Ig);

    /// <summary>
    /// Reads the saved range from the company folder of `alap` and returns `alap` with only
    /// `Tol`/`Ig` replaced. When no file exists, it returns `alap` unchanged with `Talalt` false. A
    /// null body or a reversed range throws `InvalidDataException`; malformed JSON throws from the
    /// deserializer.
    /// </summary>
    internal static (NavEafaHatokor Hatokor, bool Talalt) UtolsoHasznaltIdoszak(string gyoker, NavEafaHatokor alap)
    {
        var ut = Path.Combine(Mappa(gyoker, alap), "kijelolt.json");
        if (!File.Exists(ut)) return (alap, false);
        var ido = JsonSerializer.Deserialize<KijeloltIdoszak>(File.ReadAllText(ut))
                  ?? throw new InvalidDataException("A kijelölt eÁFA-időszak sérült.");
        if (ido.Ig < ido.Tol) throw new InvalidDataException("A kijelölt eÁFA-időszak sérült.");
        return (alap with { Tol = ido.Tol, Ig = ido.Ig }, true);
    }

    internal NavEafaHatokor KijeloltIdoszakotOlvas()
    {
        // Only corrupt-content errors fall back to the constructor's scope with a warning; other
        // exceptions propagate.
        try
        {
            return UtolsoHasznaltIdoszak(gyoker, hatokor).Hatokor;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        {
            Trace.TraceWarning("A kijelölt eÁFA-időszak nem olvasható: " + ex.Message);
            return hatokor;
        }
    }

    /// <summary>
    /// Stores the current scope's range, which `UtolsoHasznaltIdoszak` reads back for any period of
    /// the same company.
    /// </summary>
    internal void KijeloltIdoszakotMent()
        => Ir(Path.Combine(mappa, "kijelolt.json"), JsonSerializer.SerializeToUtf8Bytes(new KijeloltIdoszak(hatokor.Tol, hatokor.Ig)));

    internal NavEafaHatterMunka? HatterMunkatOlvas()
    {
        var ut = Path.Combine(mappa, "hattermunka.json");
        // Null when no file exists; a file holding a JSON null throws instead.
        return File.Exists(ut)
            ? JsonSerializer.Deserialize<NavEafaHatterMunka>(File.ReadAllText(ut))
              ?? throw new InvalidDataException("Az eÁFA háttérmunka adatai sérültek.")
            : null;
    }

    internal DateTimeOffset UtolsoSikeresSzinkron()
    {
        var ut = Path.Combine(mappa, "utolso-siker.txt");
        // Returns `default` when the file is missing or unparsable. It reads the round-trip "O"
        // text written at the end of `SzinkronAsync`; text without an offset is taken as UTC.
        return File.Exists(ut) && DateTimeOffset.TryParse(File.ReadAllText(ut).Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var ido)
            ? ido
            : default;
    }

    // ---- mentett szakaszok ----

    internal NavEafaSzakasz? SzakaszOlvas(DateOnly tol, DateOnly ig)
    {
        // Null both when the file is missing and when it holds a segment whose `Letoltve` is null;
        // a null deserialization result throws.
        var ut = SzakaszUt(tol, ig);
        if (!File.Exists(ut)) return null;
        var szakasz = JsonSerializer.Deserialize<NavEafaSzakasz>(File.ReadAllText(ut))
                      ?? throw new InvalidDataException("A mentett eÁFA-szakasz sérült: " + Path.GetFileName(ut));
        return szakasz.Letoltve is null ? null : szakasz;
    }

    /// <summary>
    /// Lazy and unbuffered: each enumeration rereads the folder. Files are visited in ordinal name
    /// order, which follows the start date when `Nap` is fixed-width.
    /// </summary>
    private IEnumerable<NavEafaSzakasz> MentettSzakaszok()
    {
        if (!Directory.Exists(SzakaszMappa)) yield break;
        foreach (var ut in Directory.EnumerateFiles(SzakaszMappa, "*.json").Order(StringComparer.Ordinal))
        {
            NavEafaSzakasz? szakasz;
            try
            {
                // Corrupt files are skipped with a warning rather than failing the whole listing;
                // other read errors still propagate.
                szakasz = JsonSerializer.Deserialize<NavEafaSzakasz>(File.ReadAllText(ut));
            }
            catch (JsonException ex)
            {
                Trace.TraceWarning("Sérült eÁFA-szakasz kihagyva: " + Path.GetFileName(ut) + " " + ex.Message);
                continue;
            }
            if (szakasz?.Letoltve is not null) yield return szakasz;
        }
    }

    internal IEnumerable<NavEafaHaviAllapot> HaviAllapotok(CancellationToken token)
    {
        // Newest month first. `Teljes` is always false here, and "downloaded" means only that the
        // file exists, without the `Letoltve` check `SzakaszOlvas` makes.
        foreach (var (tol, ig) in Honapok(hatokor.Tol, hatokor.Ig).Reverse())
        {
            token.ThrowIfCancellationRequested();
            yield return new NavEafaHaviAllapot(tol, ig, false, File.Exists(SzakaszUt(tol, ig)));
        }
    }

    /// <summary>A hatókör időszakának riportja a mentett szakaszokból; null, ha egy szakasz sincs mentve.</summary>
    internal NavEafaRiport? BetoltHelyiRiport(
        Func<(NavBejovoTaroltAllapot Bejovo, NavBejovoTaroltAllapot Kimeno)> szamlatar, CancellationToken token)
    {
        // `mentett` holds every segment overlapping the scope. `belso` holds those lying fully
        // inside it, and `tovabbi` the overlapping ones that reach past a boundary.
        var mentett = MentettSzakaszok().Where(s => s.Tol <= hatokor.Ig && s.Ig >= hatokor.Tol).ToArray();
        token.ThrowIfCancellationRequested();
        var belso = mentett.Where(s => s.Tol >= hatokor.Tol && s.Ig <= hatokor.Ig).ToArray();
        var tovabbi = mentett.Except(belso).ToArray();
        if (belso.Length == 0 && tovabbi.Length == 0) return null;

        var hianyok = new List<(DateOnly, DateOnly)>();
        DateOnly? hianyTol = null;
        // Only `belso` segments count as coverage, so days covered solely by a boundary-crossing
        // segment still show as gaps. Example: for a three-month scope with the middle month
        // unsaved, `hianyTol` opens on that month's first day and closes when the next month's
        // first day is covered, giving the middle month as one gap.
        for (var nap = hatokor.Tol; nap <= hatokor.Ig; nap = nap.AddDays(1))
        {
            var fedett = belso.Any(s => s.Tol <= nap && nap <= s.Ig);
            if (!fedett && hianyTol is null) hianyTol = nap;
            if (fedett && hianyTol is { } h)
            {
                hianyok.Add((h, nap.AddDays(-1)));
                hianyTol = null;
            }
        }
        // Closes a gap that runs to the scope's end, since no covered day follows to close it in
        // the loop.
        if (hianyTol is { } utolso) hianyok.Add((utolso, hatokor.Ig));

        // The invoice-store state is requested only after confirming there is at least one saved
        // segment.
        var (bejovo, kimeno) = szamlatar();
        token.ThrowIfCancellationRequested();
        var sorok = NavEafaEgyeztetes.Egyeztet(hatokor.Adoszam, hatokor.Tol, hatokor.Ig, belso, bejovo, kimeno,
            hianyok, null, tovabbi);
        // `Szakaszok` falls back to the boundary-crossing segments when none lies inside. The flag
        // is false only when exactly one inner segment exists and no day is uncovered.
        return new NavEafaRiport(sorok, belso.Length > 0 ? belso : tovabbi, [.. hianyok],
            belso.Length != 1 || hianyok.Count > 0,
            NavEafaEgyeztetes.Lefedettseg(bejovo), NavEafaEgyeztetes.Lefedettseg(kimeno));
    }

    internal XElement? HelyiVamhatarozatok()
    {
        // It first looks for a customs detail stored under the whole scope's key. Otherwise it
        // merges the children of each month's detail, using the same keys `SzinkronAsync` saves
        // under, into one `declarations` element. It returns null when neither exists.
        var tarolo = new NavEafaReszletTarolo(gyoker, hatokor);
        var pontos = tarolo.Betolt("vam", NavEafaReszletHivatkozas.Vam(hatokor.Tol, hatokor.Ig).Kulcs);
        if (pontos is not null) return pontos;
        var honapok = Honapok(hatokor.Tol, hatokor.Ig)
            .Select(h => tarolo.Betolt("vam", NavEafaReszletHivatkozas.Vam(h.Tol, h.Ig).Kulcs))
            .OfType<XElement>().ToArray();
        return honapok.Length == 0 ? null : new XElement(NavEafaKliens.Api + "declarations", honapok.SelectMany(h => h.Elements()));
    }

    // ---- szinkron ----

    /// <summary>Letölti a hatókör (és egy korábban kijelölt időszak) még hiányzó havi dokumentumlistáit és vámhatározatait,
    /// majd pótolja a mentett számlák hiányzó adókódjait (körönként legfeljebb 50-et).
    /// Eredmény: maradt-e pótlandó adókód, és hány adókód maradt ki NAV-hiba miatt.</summary>
    internal async Task<(bool AdokodPotlasFolytatodik, int Kihagyott)> SzinkronAsync(NavEafaLekerdezo nav,
        IProgress<NavEafaLetoltesHaladas> haladas, CancellationToken token, NavEafaHatokor? korabbiIdoszak = null)
    {
        // Months of the earlier period come first in date order, then the current scope newest
        // first. Only months ending by yesterday (Budapest time) and starting no earlier than
        // `LegkorabbiNap` are kept. `Distinct` removes months shared by both periods by tuple
        // value, and months with an existing file are skipped.
        var lezart = LegutobbiLezartNap();
        var feladatok = (korabbiIdoszak is { } k ? Honapok(k.Tol, k.Ig) : [])
            .Concat(Honapok(hatokor.Tol, hatokor.Ig).Reverse())
            .Where(h => h.Ig <= lezart && h.Tol >= NavEafaKliens.LegkorabbiNap)
            .Distinct()
            .Where(h => !File.Exists(SzakaszUt(h.Tol, h.Ig)))
            .ToArray();
        var tarolo = new NavEafaReszletTarolo(gyoker, hatokor);
        int mentve = 0;
        foreach (var (tol, ig) in feladatok)
        {
            token.ThrowIfCancellationRequested();
            haladas.Report(new($"eÁFA háttérszinkron · {tol:yyyy.MM.dd.} – {ig:yyyy.MM.dd.} letöltése…",
                mentve, feladatok.Length, tol, ig, false));
            // Recorded before the query starts, so the saved segment reflects when the request
            // began.
            var inditva = DateTimeOffset.UtcNow;
            var azonosito = await nav.ReszletetLekerdezAsync(t => nav.Kliens.InditAsync(tol, ig, t),
                nav.ForgalmiSzunetVisszaallit, token).ConfigureAwait(false);
            NavEafaListaValasz lista;
            // Polls every `EredmenyVarakozas` until NAV reports the list ready; cancellation also
            // ends the wait during the delay.
            while (true)
            {
                lista = await nav.ReszletetLekerdezAsync(t => nav.Kliens.EredmenyAsync(azonosito, t),
                    nav.ForgalmiSzunetVisszaallit, token).ConfigureAwait(false);
                if (lista.Kesz) break;
                await Task.Delay(EredmenyVarakozas, token).ConfigureAwait(false);
            }

            var vamok = new List<XElement>();
            // Pages are 1-based and read until the page number reaches `Osszes`; with `Osszes` of
            // 0 or 1, only the first page is fetched.
            for (int oldal = 1; ; oldal++)
            {
                var vamOldal = await nav.ReszletetLekerdezAsync(t => nav.Kliens.VamKivonatAsync(tol, ig, oldal, false, t),
                    nav.ForgalmiSzunetVisszaallit, token).ConfigureAwait(false);
                vamok.AddRange(vamOldal.Bizonylatok);
                if (oldal >= vamOldal.Osszes) break;
            }
            // The customs data is saved before the segment file, so a month interrupted in between
            // has no segment file and is downloaded again next time.
            tarolo.Ment("vam", NavEafaReszletHivatkozas.Vam(tol, ig).Kulcs,
                new XElement(NavEafaKliens.Api + "declarations", vamok));

            var letoltve = DateTimeOffset.UtcNow;
            // Without an `ElerhetoEddig` from NAV, the download time is used. Each document is
            // stored as unformatted XML text.
            var szakasz = new NavEafaSzakasz(tol, ig, azonosito, inditva, lista.ElerhetoEddig ?? letoltve, letoltve,
                [.. lista.Bizonylatok.Select(b => b.ToString(SaveOptions.DisableFormatting))]);
            Ir(SzakaszUt(tol, ig), JsonSerializer.SerializeToUtf8Bytes(szakasz));
            mentve++;
            haladas.Report(new($"eÁFA háttérszinkron · {mentve}/{feladatok.Length} szakasz mentve.",
                mentve, feladatok.Length, tol, ig, true));
        }

        // The tax-code pass walks every saved segment, not only those saved now, so invoices left
        // over from earlier calls are picked up. `lekerdezett` counts attempted queries, failed
        // ones included.
        int kihagyott = 0, lekerdezett = 0;
        bool maradt = false;
        foreach (var szakasz in MentettSzakaszok())
            foreach (var xml in szakasz.Kivonatok)
            {
                NavEafaBizonylat bizonylat;
                try
                {
                    bizonylat = NavEafaEgyeztetes.Olvas(xml, hatokor.Adoszam);
                }
                catch (InvalidDataException)
                {
                    // Unreadable extracts are skipped silently; only invoice-source documents
                    // whose tax code can be queried go on.
                    continue;
                }
                if (bizonylat.Forras != NavEafaForras.Szamla
                    || !NavEafaReszletHivatkozas.AdokodLekerdezheto(bizonylat, hatokor.Adoszam))
                    continue;
                var hivatkozas = NavEafaReszletHivatkozas.Adokod(bizonylat);
                // A detail already saved for this reference is not fetched again; `Mentve` returns
                // `default` when nothing is stored.
                if (tarolo.Mentve(hivatkozas) != default) continue;
                // Past the limit, the remaining invoices are only counted as pending through
                // `maradt` and are not queried.
                if (lekerdezett >= AdokodKorLimit)
                {
                    maradt = true;
                    continue;
                }
                token.ThrowIfCancellationRequested();
                lekerdezett++;
                try
                {
                    var adokod = await nav.ReszletetLekerdezAsync(t => nav.Kliens.SzamlaAdokodAsync(bizonylat.Azonosito,
                        bizonylat.Irany == NavEafaIrany.Bejovo, bizonylat.Koteg, bizonylat.Kibocsato, t),
                        nav.ForgalmiSzunetVisszaallit, token).ConfigureAwait(false);
                    tarolo.Ment(hivatkozas.Tipus, hivatkozas.Kulcs, adokod);
                }
                catch (NavEafaKivetel ex) when (!ex.Atmeneti)
                {
                    Trace.TraceWarning("eÁFA adókód kihagyva (" + bizonylat.Azonosito + "): " + ex.Message);
                    kihagyott++;
                }
            }

        // Reached only when both passes finish. The round-trip "O" format is what
        // `UtolsoSikeresSzinkron` parses back.
        var most = DateTimeOffset.UtcNow;
        Ir(Path.Combine(mappa, "utolso-siker.txt"),
            System.Text.Encoding.UTF8.GetBytes(most.ToString("O", CultureInfo.InvariantCulture)));
        // `AdatokValtoztak` is true when a segment was saved or any tax-code query was attempted.
        haladas.Report(new("eÁFA háttérszinkron · A mentett szakaszok naprakészek.", mentve, feladatok.Length, null, null,
            mentve > 0 || lekerdezett > 0));
        return (maradt, kihagyott);
    }

    private static void Ir(string ut, byte[] tartalom)
    {
        // Creates the target folder first, so a first write into a new company or segment folder
        // succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(ut)!);
        AtomiFajlIro.Ir(ut, tartalom, true);
    }
}
