/*
 * Replays stored stock movements in order, per product, to find how low each product's running
 * stock fell and the opening quantity that would have kept it from going negative. Szamol first
 * flags movements with missing data or dates after the source state, and days whose ordering is
 * doubtful. It then replays the sorted events to track the running sum, its minimum and the first
 * negative time. Every product in the input gets a row, sorted by TermekId, and any flag marks the
 * row uncertain without dropping it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace LELTAR.Shared;

public sealed record KeszlettortenetTermekSor(
    int TermekId,
    string Nev,
    string Me,
    decimal? MaiMennyiseg,
    decimal TortenetiMinimum,
    DateTime? ElsoNegativIdopont,
    decimal MinimalisNyitoMennyiseg,
    bool Bizonytalan,
    string Megjegyzes);

public sealed record KeszlettortenetEredmeny(
    DateTime ForrasallapotEkkor,
    DateTime SzamitvaEkkor,
    IReadOnlyList<KeszlettortenetTermekSor> Termekek,
    IReadOnlyList<string> ForrasHibak);

/// <summary>
/// A tárolt készletmozgásokat időrendben végigszámolva termékenként meghatározza a futó készlet minimumát,
/// az első negatív időpontot és az ebből adódó minimális nyitómennyiséget. A hiányos dátumú vagy készlethatású,
/// a jövőbeli, a napon belül nem rendezhető mozgás és a forrásellenőrzési hiba a sort bizonytalannak jelöli,
/// de nem zárja ki.
/// </summary>
public static class KeszlettortenetEllenorzo
{
    /// <summary>
    /// Builds the historical input from the DataSet's quantity source as of pillanat, then runs the
    /// input-based overload.
    /// </summary>
    public static KeszlettortenetEredmeny Szamol(DataSet adatbazis, DateTime pillanat, CancellationToken cancellationToken = default)
    {
        var bemenet = NapiKeszletertekBemenetKeszito.KeszitMennyisegiNyersAdatokbol(
            NapiKeszletertekBemenetKeszito.RogzitMennyisegiForrast(adatbazis), pillanat);
        return Szamol(bemenet, cancellationToken);
    }

    public static KeszlettortenetEredmeny Szamol(TortenetiKeszletBemenet bemenet, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bemenet);
        cancellationToken.ThrowIfCancellationRequested();

        // ToDictionary throws on a duplicate TermekId, and movements of products not listed here
        // are ignored in every pass.
        var allapotok = bemenet.Termekek.ToDictionary(t => t.TermekId, _ => new Allapot());
        foreach (var esemeny in bemenet.Esemenyek)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null effect is not 0m, so it falls through to the missing-data check, while a zero
            // effect cannot move stock and is skipped.
            if (esemeny.Keszlethatas is 0m || !allapotok.TryGetValue(esemeny.TermekId, out var allapot))
                continue;
            // Hibak is a set, so repeated faults on one product yield a single message.
            if (!esemeny.Idopont.HasValue || !esemeny.TaroltIdopont.HasValue || !esemeny.Keszlethatas.HasValue)
                allapot.Hibak.Add("Hiányzó dátum vagy készlethatás; a minimum csak a feldolgozható mozgásokra vonatkozik.");
            if (esemeny.Idopont is { } idopont && idopont > bemenet.ForrasallapotEkkor)
                allapot.Hibak.Add("Jövőbeli mozgás nem szerepel a pillanatnyi történetben.");
        }

        var rendezettEsemenyek = TortenetiKeszletEsemenyRendezo.Rendez(bemenet, null, bemenet.ForrasallapotEkkor);
        foreach (var csoport in rendezettEsemenyek
                     .Where(e => e.Keszlethatas is not 0m)
                     .GroupBy(e => (e.TermekId, Nap: e.Idopont!.Value.Date)))
        {
            // A lone movement on a day has no ordering to doubt.
            if (csoport.Count() <= 1)
                continue;
            // Only days holding several movements, one of them stamped exactly at midnight, are
            // flagged.
            if (csoport.Any(e => e.Idopont!.Value.TimeOfDay == TimeSpan.Zero)
                && allapotok.TryGetValue(csoport.Key.TermekId, out var allapot))
                allapot.Hibak.Add("A napon belüli sorrend nem igazolt; az azonos időpontoknál a tárolt sorok stabil sorrendje számít.");
        }

        foreach (var esemeny in rendezettEsemenyek)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!esemeny.Keszlethatas.HasValue || !allapotok.TryGetValue(esemeny.TermekId, out var allapot))
                continue;
            // The running sum starts at zero, so effects +5, -8, +2 give 5, -3, -1. Minimum
            // becomes -3 and ElsoNegativ takes the second movement's time.
            allapot.Mennyiseg += esemeny.Keszlethatas.Value;
            if (allapot.Mennyiseg < 0m)
                allapot.ElsoNegativ ??= esemeny.Idopont;
            // Minimum starts at 0, so it is never positive and the opening quantity below equals
            // -Minimum.
            if (allapot.Mennyiseg < allapot.Minimum)
                allapot.Minimum = allapot.Mennyiseg;
        }

        // Any source-coverage error marks every product row uncertain.
        var globalisBizonytalan = bemenet.ForraslefedettsegiHibak.Count > 0;
        var sorok = new List<KeszlettortenetTermekSor>();
        foreach (var termek in bemenet.Termekek)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var allapot = allapotok[termek.TermekId];
            if (globalisBizonytalan)
                allapot.Hibak.Add("A forrásellenőrzés hiányosságot vagy ellentmondást talált; lásd a forráshibákat.");
            sorok.Add(new KeszlettortenetTermekSor(
                termek.TermekId,
                termek.Nev,
                termek.Me,
                termek.MaiMennyiseg,
                allapot.Minimum,
                allapot.ElsoNegativ,
                Math.Max(0m, -allapot.Minimum),
                allapot.Hibak.Count > 0,
                string.Join(" ", allapot.Hibak)));
        }

        // Rows are ordered by TermekId whatever order the input products came in.
        return new KeszlettortenetEredmeny(
            bemenet.ForrasallapotEkkor,
            default,
            Array.AsReadOnly(sorok.OrderBy(t => t.TermekId).ToArray()),
            Array.AsReadOnly(bemenet.ForraslefedettsegiHibak.ToArray()));
    }

    /// <summary>
    /// Per-product replay state: the running quantity, the lowest value seen, the first negative
    /// time and the distinct warning texts.
    /// </summary>
    private sealed class Allapot
    {
        public decimal Mennyiseg;
        public decimal Minimum;
        public DateTime? ElsoNegativ;
        public readonly HashSet<string> Hibak = new(StringComparer.Ordinal);
    }
}
