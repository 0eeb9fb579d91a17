/*
 * Checks whether totals printed on a purchase document can be explained by rounding amounts that
 * were computed exactly. IgazoltFejlecKerekites tests a fixed sequence of rounding combinations
 * against a header. IgazoltKerekitesElottiSor recovers the unrounded values of a single line.
 * Valtozatok lists rounding procedures, each with the net and gross totals it yields, and
 * KeresMagyarazat returns the description of the first procedure that matches a given pair. All
 * rounding goes through Kerekit, so the two rounding helpers it calls decide every comparison.
 */
namespace LELTAR.Szamlazas;

public static class BeszerzesiKerekitesEllenorzo
{
    public static bool IgazoltFejlecKerekites(
        decimal netto,
        decimal afa,
        decimal brutto,
        ReszlegesBizonylatOsszegek fejlec,
        bool keszpenzes)
    {
        // The exact amounts must be consistent, with gross equal to net plus VAT, and the header
        // must carry both net and VAT. Otherwise no rounding can be proven.
        if (netto <= 0m || afa < 0m || brutto != netto + afa || fejlec.Netto is null || fejlec.Afa is null) return false;

        var szamlaNetto = fejlec.Netto.Value;
        var szamlaAfa = fejlec.Afa.Value;
        // First case: every amount is rounded with Kerekit at precision 0. A header gross, when
        // present, must equal header net plus header VAT.
        if (szamlaNetto == Kerekit(netto, 0) && szamlaAfa == Kerekit(afa, 0) && szamlaNetto + szamlaAfa == Kerekit(brutto, 0) &&
            (fejlec.Brutto is null || fejlec.Brutto == szamlaNetto + szamlaAfa)) return true;
        // Every remaining case needs the header gross to compare against.
        if (fejlec.Brutto is not { } szamlaBrutto) return false;
        if (szamlaNetto == Kerekit(netto, 2) && szamlaAfa == Kerekit(afa, 2) && szamlaBrutto == Kerekit(brutto, 2)) return true;
        // From here on, the header net must be the exact, unrounded net.
        if (szamlaNetto != netto) return false;
        if (szamlaAfa == Kerekit(afa, 2) && szamlaBrutto == Kerekit(brutto, 0)) return true;
        // Only cash documents get this last case: the gross must match the payable amount that
        // FizetesiSzabalyok computes for "keszpenz".
        return keszpenzes && szamlaAfa == Kerekit(afa, 0) && szamlaBrutto == FizetesiSzabalyok.KiszamitFizetendoOsszeget(brutto, "keszpenz");
    }

    public static string? KeresMagyarazat(
        IReadOnlyList<BeszerzesiEllenorzoSor> sorok,
        decimal szamlaNetto,
        decimal szamlaBrutto) =>
        Valtozatok(sorok)
            .FirstOrDefault(v => v.Netto == szamlaNetto && v.Brutto == szamlaBrutto)?.Eljaras;

    /// <summary>
    /// Az összeg alapján bizonyított sorérték és adó. Nulla ÁFAÚ soroknál az adó nulla, így csak a sorérték ellenőrizhető.
    /// </summary>
    public static (decimal Netto, decimal Afa)? IgazoltKerekitesElottiSor(
        decimal mennyiseg,
        decimal egysegar,
        decimal afaSzazalek,
        ReszlegesBizonylatOsszegek sor)
    {
        // Exact line values: quantity times unit price, then VAT as that net times the rate
        // divided by 100.
        var sorNetto = mennyiseg * egysegar;
        var sorAfa = sorNetto * afaSzazalek / 100m;
        var kerekitettNetto = Kerekit(sorNetto, 2);
        var kerekitettAfa = Kerekit(sorAfa, 2);
        // A null Netto or Afa in sor makes the lifted != true, so the line is rejected. The gross
        // may equal either the sum of the rounded parts or the rounded exact sum, because the two
        // can differ by one unit at the second decimal.
        if (sor.Netto != kerekitettNetto || sor.Afa != kerekitettAfa ||
            (sor.Brutto != kerekitettNetto + kerekitettAfa && sor.Brutto != Kerekit(sorNetto + sorAfa, 2)))
            return null;
        // The unrounded values are returned so that callers can sum them before rounding.
        return (sorNetto, sorAfa);
    }

    public static IReadOnlyList<BeszerzesiKerekitesiValtozat> Valtozatok(IReadOnlyList<BeszerzesiEllenorzoSor> sorok)
    {
        ArgumentNullException.ThrowIfNull(sorok);
        // Null items and negative rates are rejected before any arithmetic is done.
        if (sorok.Any(s => s == null || s.AfaSzazalek < 0m)) throw new ArgumentException("Hiányos ellenőrzési tétel.", nameof(sorok));

        var valaszok = new List<BeszerzesiKerekitesiValtozat>();
        // The loop order sets priority: for each (Netto, Brutto) pair only the first procedure is
        // kept. KeresMagyarazat takes the first match, so procedures at precision 2 win over
        // precision 0.
        foreach (var nettoPontossag in new[] { 2, 0 })
        foreach (var afaPontossag in new[] { 2, 0 })
        foreach (var kulcsonkent in new[] { false, true })
        {
            var soronkentiSorok = sorok.Select(s => (Sor: s, Netto: Kerekit(s.Mennyiseg * s.NettoEgysegar, nettoPontossag))).ToArray();
            var vegNetto = soronkentiSorok.Sum(s => s.Netto);
            // Per rate, the VAT is computed once on each rate group's summed net and rounded once.
            // Per line, each line's VAT is rounded and then summed, which can differ by a few
            // units at the last kept decimal. Reverse-charge lines add to the net but never to the
            // VAT.
            var vegAfa = kulcsonkent
                ? soronkentiSorok.Where(s => !s.Sor.Forditott).GroupBy(s => s.Sor.AfaSzazalek)
                    .Sum(g => Kerekit(g.Sum(s => s.Netto) * g.Key / 100m, afaPontossag))
                : soronkentiSorok.Where(s => !s.Sor.Forditott).Sum(s => Kerekit(s.Netto * s.Sor.AfaSzazalek / 100m, afaPontossag));
            foreach (var vegPontossag in new[] { 2, 0 })
            {
                var vegNettoValtozat = Kerekit(vegNetto, vegPontossag);
                var vegBrutto = Kerekit(vegNetto + vegAfa, vegPontossag);
                // Duplicate outcomes are skipped, so the list holds at most 16 entries.
                if (valaszok.Any(v => v.Netto == vegNettoValtozat && v.Brutto == vegBrutto)) continue;
                var eljaras = $"Nettó sorérték: {nettoPontossag} tizedes; ÁFA: {(kulcsonkent ? "áfakulcsonként" : "soronként")}, {afaPontossag} tizedes; " +
                              $"végösszegek: {vegPontossag} tizedes (felezéskor nullától el).";
                valaszok.Add(new BeszerzesiKerekitesiValtozat(vegNettoValtozat, vegBrutto, eljaras));
            }
        }
        return valaszok.AsReadOnly();
    }

    /// <summary>
    /// Any precision other than 2 falls through to the precision-0 helper.
    /// </summary>
    private static decimal Kerekit(decimal ertek, int pontossag) => pontossag == 2
        ? SzamitasiPontossag.Penzosszeg(ertek)
        : SzamitasiPontossag.SzamlaEllenorzesiEgeszForint(ertek);
}
