/*
 * Splits a date range into consecutive inclusive windows of at most 35 days and queries outgoing
 * NAV invoice summaries window by window. LekerdezAsync reports progress before each window and
 * passes the yield delegate down for use between pages. It also awaits that delegate after each
 * window, then merges all results into one list sorted newest first.
 */
namespace LELTAR_WPF;

using LELTAR.NAV;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A NAV kimenő lekérdezés legfeljebb 35 napos, inkluzív időszaka.
/// </summary>
internal sealed class NavKiolvasasiIdoszak
{
    internal NavKiolvasasiIdoszak(DateTime datumTol, DateTime datumIg)
    {
        // Time of day is dropped, so windows compare by calendar day.
        DatumTol = datumTol.Date;
        DatumIg = datumIg.Date;
    }

    internal DateTime DatumTol { get; }
    internal DateTime DatumIg { get; }
}

internal static class NavKiolvasasKezelo
{
    internal static IReadOnlyList<NavKiolvasasiIdoszak> KeszitIdoszakokat(DateTime datumTol, DateTime datumIg)
    {
        var kezdet = datumTol.Date;
        var zaras = datumIg.Date;
        if (zaras < kezdet)
        {
            throw new ArgumentOutOfRangeException(nameof(datumIg), "A NAV-kiolvasás záródátuma nem lehet korábbi a kezdődátumnál.");
        }

        var eredmeny = new List<NavKiolvasasiIdoszak>();
        var aktualisKezdet = kezdet;
        while (aktualisKezdet <= zaras)
        {
            // Adding 34 days gives a 35-day inclusive window. A 41-day range yields a 35-day
            // window and a 6-day one, and equal start and end yield a single one-day window.
            var aktualisZaras = aktualisKezdet.AddDays(34);
            if (aktualisZaras > zaras)
                aktualisZaras = zaras;
            eredmeny.Add(new NavKiolvasasiIdoszak(aktualisKezdet, aktualisZaras));
            // The next window starts the following day, so windows neither overlap nor leave gaps.
            aktualisKezdet = aktualisZaras.AddDays(1);
        }
        return eredmeny.AsReadOnly();
    }

    internal static async Task<IReadOnlyList<NavSzamlaKivonat>> LekerdezAsync(
        DateTime datumTol,
        DateTime datumIg,
        NavKornyezet kornyezet,
        Action<int, int, NavKiolvasasiIdoszak>? idoszakIndul,
        Func<Task> lapozasKoztiAtengedes,
        CancellationToken cancellationToken)
    {
        // This check runs before the range check, so a null delegate throws even when the range is
        // invalid.
        if (lapozasKoztiAtengedes is null) throw new ArgumentNullException(nameof(lapozasKoztiAtengedes));
        var idoszakok = KeszitIdoszakokat(datumTol, datumIg);
        var eredmeny = new List<NavSzamlaKivonat>();
        for (var i = 0; i < idoszakok.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var idoszak = idoszakok[i];
            // Progress reports a 1-based index and the total window count.
            idoszakIndul?.Invoke(i + 1, idoszakok.Count, idoszak);
            var reszleges = await NavTesztBekuldo.LekerdezKimenoSzamlaKivonatokatAsync(
                idoszak.DatumTol,
                idoszak.DatumIg,
                kornyezet,
                lapozasKoztiAtengedes,
                cancellationToken);
            eredmeny.AddRange(reszleges);
            await lapozasKoztiAtengedes();
        }
        // Ties on issue date are broken by document number and then by index, all descending.
        return eredmeny
            .OrderByDescending(kivonat => kivonat.KiallitasDatuma)
            .ThenByDescending(kivonat => kivonat.Bizonylatszam)
            .ThenByDescending(kivonat => kivonat.Index)
            .ToList()
            .AsReadOnly();
    }
}
