/*
 * Builds document totals in two ways. Nullable source triples are completed, checked for
 * consistency and summed. Line values are grouped by reverse-charge flag and VAT rate, and the
 * group totals are then added into document totals. Groups always come out with non-reverse-charge
 * groups first, then by rate ascending, so AfaCsoportok and EgyszerusitettCsoportok order their
 * results the same way. Vegosszegek expects the output of AfaCsoportok.
 */
namespace LELTAR.Szamlazas;

/// <summary>
/// Any component may be null when the source does not state it.
/// </summary>
public readonly record struct ReszlegesBizonylatOsszegek(decimal? Netto, decimal? Afa, decimal? Brutto);

public readonly struct OsszesitendoSor
{
    public OsszesitendoSor(decimal afaSzazalek, bool forditottAfa, SorErtekek ertekek)
    {
        AfaSzazalek = afaSzazalek;
        ForditottAfa = forditottAfa;
        Ertekek = ertekek;
    }

    public decimal AfaSzazalek { get; }
    public bool ForditottAfa { get; }
    public SorErtekek Ertekek { get; }
}

public readonly struct AfaCsoportOsszesites
{
    public AfaCsoportOsszesites(
        decimal afaSzazalek,
        bool forditottAfa,
        decimal netto,
        decimal afa,
        decimal brutto)
    {
        AfaSzazalek = afaSzazalek;
        ForditottAfa = forditottAfa;
        Netto = netto;
        Afa = afa;
        Brutto = brutto;
    }

    public decimal AfaSzazalek { get; }
    public bool ForditottAfa { get; }
    public decimal Netto { get; }
    public decimal Afa { get; }
    public decimal Brutto { get; }
}

public readonly struct BizonylatVegosszegek
{
    public BizonylatVegosszegek(decimal netto, decimal afa, decimal brutto)
    {
        Netto = netto;
        Afa = afa;
        Brutto = brutto;
    }

    public decimal Netto { get; }
    public decimal Afa { get; }
    public decimal Brutto { get; }
}

public static class BizonylatOsszesito
{
    public static ReszlegesBizonylatOsszegek KiegeszitForrasOsszegeket(
        decimal? netto,
        decimal? afa,
        decimal? brutto,
        bool forditottAfa = false)
    {
        // "Fordított adózásnál Áfa: 0": sorok nélkül, hiányzó cellánál is nullaként számítható le.
        if (forditottAfa && afa is null) afa = 0m;
        // Each rule fills one missing value from the other two, so at most one value can be
        // derived. Example: netto 100, afa null, brutto 127 gives afa 27. With forditottAfa set,
        // afa becomes 0 first, so netto 100 alone yields brutto 100.
        if (brutto is null && netto is not null && afa is not null) brutto = netto + afa;
        if (netto is null && brutto is not null && afa is not null) netto = brutto - afa;
        if (afa is null && brutto is not null && netto is not null) afa = brutto - netto;
        return new ReszlegesBizonylatOsszegek(netto, afa, brutto);
    }

    public static bool EllentmondasmentesForrasOsszegek(ReszlegesBizonylatOsszegek ertek)
    {
        // An incomplete triple cannot contradict itself, so it counts as consistent.
        if (ertek.Netto is not { } netto || ertek.Afa is not { } afa || ertek.Brutto is not { } brutto) return true;
        // Decimal addition can overflow near its limits; such a triple is reported as
        // inconsistent.
        try
        {
            return netto + afa == brutto;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    public static ReszlegesBizonylatOsszegek OsszesitForrasOsszegeket(IEnumerable<ReszlegesBizonylatOsszegek> forras)
    {
        ArgumentNullException.ThrowIfNull(forras);
        var tartomanyok = forras.ToList();
        // An empty input or any inconsistent item makes every total unknown.
        if (tartomanyok.Count == 0 || tartomanyok.Any(x => !EllentmondasmentesForrasOsszegek(x)))
            return new ReszlegesBizonylatOsszegek(null, null, null);

        // Each component is summed only when every item has it; a gap in one item makes only that
        // component null.
        decimal? netto = tartomanyok.All(x => x.Netto is not null) ? tartomanyok.Sum(x => x.Netto!.Value) : null;
        decimal? afa = tartomanyok.All(x => x.Afa is not null) ? tartomanyok.Sum(x => x.Afa!.Value) : null;
        decimal? brutto = tartomanyok.All(x => x.Brutto is not null) ? tartomanyok.Sum(x => x.Brutto!.Value) : null;
        return new ReszlegesBizonylatOsszegek(netto, afa, brutto);
    }

    public static IReadOnlyList<AfaCsoportOsszesites> AfaCsoportok(IEnumerable<OsszesitendoSor> sorok)
    {
        if (sorok is null) throw new ArgumentNullException(nameof(sorok));
        return sorok
            .GroupBy(sor => (sor.ForditottAfa, sor.AfaSzazalek))
            .OrderBy(csoport => csoport.Key.ForditottAfa ? 1 : 0)
            .ThenBy(csoport => csoport.Key.AfaSzazalek)
            .Select(csoport => new AfaCsoportOsszesites(
                csoport.Key.AfaSzazalek,
                csoport.Key.ForditottAfa,
                csoport.Sum(sor => sor.Ertekek.Netto),
                csoport.Key.ForditottAfa ? 0m : csoport.Sum(sor => sor.Ertekek.Afa),
                csoport.Sum(sor => sor.Ertekek.Brutto)))
            .ToList();
    }

    public static BizonylatVegosszegek Vegosszegek(IEnumerable<AfaCsoportOsszesites> csoportok)
    {
        if (csoportok is null) throw new ArgumentNullException(nameof(csoportok));
        // The groups are materialised once because they are enumerated three times.
        var kesz = csoportok.ToList();
        return new BizonylatVegosszegek(
            kesz.Sum(csoport => csoport.Netto),
            kesz.Sum(csoport => csoport.Afa),
            kesz.Sum(csoport => csoport.Brutto));
    }

    public static IReadOnlyList<(decimal EffektivAfasKulcs, decimal SorNettoOsszeg)> EgyszerusitettCsoportok(
        IEnumerable<(decimal AfaSzazalek, bool ForditottAfa, decimal SorNetto)> sorok)
    {
        if (sorok is null) throw new ArgumentNullException(nameof(sorok));
        return sorok
            .GroupBy(sor => (sor.ForditottAfa, sor.AfaSzazalek))
            // Fordított adóban az effektív áfakulcs 0.
            .OrderBy(csoport => csoport.Key.ForditottAfa ? 1 : 0)
            .ThenBy(csoport => csoport.Key.AfaSzazalek)
            .Select(csoport => (
                csoport.Key.ForditottAfa ? 0m : SzamitasiLanc.Afatartalom(csoport.Key.AfaSzazalek),
                csoport.Sum(sor => sor.SorNetto)))
            .ToList();
    }
}
