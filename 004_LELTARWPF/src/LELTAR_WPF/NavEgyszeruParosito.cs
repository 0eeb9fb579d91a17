/*
 * Matches invoices to receipts that are not yet paired. The candidate step keeps a pair when the
 * supplier id matches, the dates differ by at most MaximumNapElteres days, and the pair is not
 * excluded. AutomatikusParok then repeatedly accepts the pairs that rank uniquely best for both
 * their invoice and their receipt, and drops the used sides. Ties are never resolved
 * automatically, so those pairs stay unmatched.
 */
namespace LELTAR_WPF;

/// <summary>
/// Egyszerű li-számla és bevételezés közti párosítási modell.
/// </summary>
internal sealed record NavEgyszeruSzamla(
    string Kulcs,
    int? ForrasId,
    DateTime Kelte,
    decimal? Brutto,
    string Szamlaszam,
    string Beszallito,
    string Penznem = "HUF");

/// <inheritdoc cref="NavEgyszeruSzamla"/>
internal sealed record NavEgyszeruJelolt(
    NavEgyszeruPar Par,
    int NapElteres,
    bool OsszegEgyezik)
{
    /// <summary>
    /// Tuples compare element by element, so a matching amount beats any day gap. For example, (0,
    /// 5) ranks ahead of (1, 0).
    /// </summary>
    internal (int OsszegElteres, int Nap) Rangsor => (OsszegEgyezik ? 0 : 1, NapElteres);
}

/// <inheritdoc cref="NavEgyszeruSzamla"/>
internal static class NavEgyszeruParosito
{
    internal const int MaximumNapElteres = 7;

    /// <summary>
    /// Visszaadja az összes megengedett automatikus páros-jelöltet.
    /// </summary>
    internal static NavEgyszeruJelolt[] Jeloltek(
        IEnumerable<NavEgyszeruSzamla> szamlak,
        IEnumerable<BevetelezesListaElem> bevetelezesek,
        IReadOnlyCollection<NavEgyszeruPar> mentett,
        IReadOnlyCollection<NavEgyszeruPar> kizarasok)
    {
        // Invoices and receipts in saved pairs are already taken and are left out entirely.
        HashSet<string> foglaltSzamlak = mentett.Select(p => p.SzamlaKulcs).ToHashSet();
        HashSet<int> foglaltBevetelezesek = mentett.Select(p => p.BevetelezesId).ToHashSet();
        // Exclusions are matched by record value equality, so all three fields must be equal.
        HashSet<NavEgyszeruPar> tiltottParok = kizarasok.ToHashSet();

        // Only valid receipts with a supplier id and a real invoice date are grouped by supplier
        // id.
        ILookup<int?, BevetelezesListaElem> boltAllomany = bevetelezesek
            .Where(b => b is not null && !b.Ervenytelenitve
                && b.BeszallitoId is > 0 && b.SzamlaKelte != DateTime.MinValue)
            .Where(b => !foglaltBevetelezesek.Contains(b.BevetelezesId))
            .ToLookup(b => b.BeszallitoId);

        List<NavEgyszeruJelolt> jeloltek = [];
        foreach (NavEgyszeruSzamla nav in szamlak.Where(s => s.ForrasId is > 0
            && s.Kelte != DateTime.MinValue && !foglaltSzamlak.Contains(s.Kulcs)))
        {
            // An ILookup yields an empty sequence for a missing key, so an invoice with no
            // matching supplier produces no candidates.
            foreach (BevetelezesListaElem bv in boltAllomany[nav.ForrasId])
            {
                // Only calendar dates count. For example, the 3rd against the 10th gives 7 and is
                // kept, while the 11th gives 8 and is skipped.
                int napElteres = Math.Abs((bv.SzamlaKelte.Date - nav.Kelte.Date).Days);
                if (napElteres > MaximumNapElteres)
                {
                    continue;
                }

                NavEgyszeruPar par = new(nav.Kulcs, bv.BevetelezesId,
                    NavBevetelezesParositasTarolo.BevetelezesKulcs(bv));
                if (tiltottParok.Contains(par))
                {
                    continue;
                }

                // The amounts are compared only for HUF invoices with a gross amount. Both sides
                // go through the same Penzosszeg call first.
                bool osszegEgyezik = nav.Penznem == "HUF"
                                     && nav.Brutto is { } brutto
                                     && LELTAR.Szamlazas.SzamitasiPontossag.Penzosszeg(brutto)
                                     == LELTAR.Szamlazas.SzamitasiPontossag.Penzosszeg(bv.BruttoOsszeg);
                jeloltek.Add(new NavEgyszeruJelolt(par, napElteres, osszegEgyezik));
            }
        }

        return jeloltek.ToArray();
    }

    /// <summary>
    /// Kölcsönösen egyedi, teljes páros/összegillesztés keresése.
    /// </summary>
    internal static NavEgyszeruPar[] AutomatikusParok(
        IEnumerable<NavEgyszeruSzamla> szamlak,
        IEnumerable<BevetelezesListaElem> bevetelezesek,
        IReadOnlyCollection<NavEgyszeruPar> mentett,
        IReadOnlyCollection<NavEgyszeruPar> kizarasok)
    {
        NavEgyszeruJelolt[] jeloltek = Jeloltek(szamlak, bevetelezesek, mentett, kizarasok);
        List<NavEgyszeruPar> eredmeny = [];

        // Each round either binds at least one pair and removes its candidates, or breaks, so the
        // loop ends.
        while (jeloltek.Length > 0)
        {
            IEnumerable<NavEgyszeruJelolt> szamlaOldalrol = jeloltek
                .GroupBy(j => j.Par.SzamlaKulcs).SelectMany(EgyertelmuLegjobb);
            IEnumerable<NavEgyszeruJelolt> bevOldalrol = jeloltek
                .GroupBy(j => j.Par.BevetelezesId).SelectMany(EgyertelmuLegjobb);

            // A pair is accepted only if it is the single best choice from the invoice side and
            // from the receipt side.
            NavEgyszeruPar[] kozosParok = szamlaOldalrol.Intersect(bevOldalrol).Select(j => j.Par).ToArray();
            if (kozosParok.Length == 0)
            {
                break;
            }

            eredmeny.AddRange(kozosParok);
            HashSet<string> szamlakKotve = kozosParok.Select(p => p.SzamlaKulcs).ToHashSet();
            HashSet<int> bevetelezesekKotve = kozosParok.Select(p => p.BevetelezesId).ToHashSet();
            // Candidates that touch a bound invoice or receipt are dropped, which can leave a new
            // unique best in the next round.
            jeloltek = jeloltek
                .Where(j => !szamlakKotve.Contains(j.Par.SzamlaKulcs)
                            && !bevetelezesekKotve.Contains(j.Par.BevetelezesId))
                .ToArray();
        }

        return eredmeny.ToArray();
    }

    private static NavEgyszeruJelolt[] EgyertelmuLegjobb(IEnumerable<NavEgyszeruJelolt> jeloltek)
    {
        // Only the top two entries are needed to detect a tie for first place.
        NavEgyszeruJelolt[] legjobbak = jeloltek.OrderBy(j => j.Rangsor).Take(2).ToArray();
        // A tie in rank returns nothing, so the group cannot be matched automatically in this
        // round.
        return legjobbak.Length switch
        {
            1 => [legjobbak[0]],
            _ when legjobbak[0].Rangsor == legjobbak[1].Rangsor => [],
            _ => [legjobbak[0]]
        };
    }
}
