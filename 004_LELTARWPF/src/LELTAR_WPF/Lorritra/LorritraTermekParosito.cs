/*
 * Matches LORRITRA items to local products over a snapshot that is read once from the DataSet into
 * a dictionary keyed by product id. A product is bindable when it is active and, if a supplier is
 * set, it has an item number from that supplier. Talalatok scores every bindable product: 3 for a
 * matching item number from the chosen supplier, 2 for a matching item number from any other
 * source, otherwise the name-word overlap ratio if it is at least 0.5. It returns the ids of the
 * best-scoring products. Dispose drops the snapshot, after which both public methods throw
 * ObjectDisposedException.
 */
using System.Data;
using System.Globalization;
using System.Text;

namespace LELTAR_WPF.Lorritra;

/// <summary>
/// A LORRITRA-tételek és a helyi termékek párosítója egy adatbázis-pillanatképen: mely helyi termék
/// köthető (aktív, és kiválasztott beszállítónál annak cikkszámával rendelkezik), és egy LORRITRA-tételhez
/// mely helyi termékek a legvalószínűbb találatok (azonos cikkszám, majd névegyezés).
/// </summary>
internal sealed class LorritraTermekParosito : IDisposable
{
    private Dictionary<int, LorritraLeltarTermek>? termekek;
    private readonly int? beszallitoId;

    internal LorritraTermekParosito(DataSet adatbazis, int? beszallitoId)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        this.beszallitoId = beszallitoId;
        // If the source contains duplicate product ids, ToDictionary throws ArgumentException.
        termekek = LorritraLeltarForrasOlvaso.Olvas(adatbazis).ToDictionary(t => t.Id);
    }

    internal bool Kotheto(int termekId)
    {
        ObjectDisposedException.ThrowIf(termekek is null, this);
        return termekek.TryGetValue(termekId, out var termek) && Kotheto(termek);
    }

    internal IReadOnlyList<int> Talalatok(LorritraTermek lorritra, int legfeljebb)
    {
        ObjectDisposedException.ThrowIf(termekek is null, this);
        ArgumentNullException.ThrowIfNull(lorritra);
        if (legfeljebb <= 0) return Array.Empty<int>();
        var kod = Kod(lorritra.Cikkszam);
        var nevSzavak = Szavak(lorritra.Nev);
        return termekek.Values
            .Where(Kotheto)
            .Select(t => (t.Id, t.Nev, Pont: Pontszam(t, kod, nevSzavak)))
            .Where(x => x.Pont > 0)
            .OrderByDescending(x => x.Pont)
            .ThenBy(x => x.Nev, StringComparer.CurrentCultureIgnoreCase)
            .Take(legfeljebb)
            .Select(x => x.Id)
            .ToArray();
    }

    private bool Kotheto(LorritraLeltarTermek termek) =>
        termek.Aktiv && (beszallitoId is null || termek.Cikkszamok.Any(c => c.BeszallitoId == beszallitoId));

    private double Pontszam(LorritraLeltarTermek termek, string kod, HashSet<string> nevSzavak)
    {
        // Example: with supplier 5 and a LORRITRA code normalised to "AB12", a local number "ab
        // 12" from supplier 5 scores 3, and the same number from supplier 7 only scores 2. With no
        // supplier set, a code match always scores 2.
        if (kod.Length > 0 && termek.Cikkszamok.Any(c => Kod(c.Kod) == kod))
            return termek.Cikkszamok.Any(c => Kod(c.Kod) == kod && c.BeszallitoId == beszallitoId && beszallitoId != null) ? 3 : 2;
        var helyi = Szavak(termek.Nev);
        if (nevSzavak.Count == 0 || helyi.Count == 0) return 0;
        var kozos = nevSzavak.Count(helyi.Contains);
        // This is the ratio of shared words to all distinct words. Example: {CSAVAR, M6, HOSSZU}
        // against {CSAVAR, M6} shares 2 of 3 words and scores 0.67. Sharing 1 of 4 gives 0.25,
        // which is below 0.5 and so scores 0.
        var arany = (double)kozos / nevSzavak.Union(helyi).Count();
        return arany >= 0.5 ? arany : 0;
    }

    private static string Kod(string? kod) =>
        new string((kod ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static HashSet<string> Szavak(string? nev)
    {
        var normalizalt = new StringBuilder();
        foreach (var c in (nev ?? "").Normalize(NormalizationForm.FormD))
        {
            // FormD splits accented letters into a base letter plus combining marks, and dropping
            // the marks turns "Fúró" into "FURO". Every other non-alphanumeric character becomes a
            // word separator.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            normalizalt.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ');
        }
        return normalizalt.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
    }

    public void Dispose() => termekek = null;
}
