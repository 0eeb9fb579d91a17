/*
 * Collects the receipt lines of one receipt and product, sums their quantities per unit price, and
 * turns each price group with a nonzero net quantity into one stock movement. Callers pass every
 * line through Hozzaad, may check SzuksegesLetrehozasiDatum, then call Keszit with the receipt
 * header. Keszit returns the movements and the data-gap messages, and the price-lookup flag
 * decides which messages also go into the result.
 */
namespace LELTAR.Shared;

/// <summary>
/// Mozgasok holds one movement per nonzero price group, and Adathianyok holds messages gathered for
/// the whole group without duplicates.
/// </summary>
internal sealed record FifoBevetelezesiEredmeny(
    IReadOnlyList<FifoKeszletMozgas> Mozgasok,
    IReadOnlyList<string> Adathianyok);

internal sealed class FifoBevetelezesCsoportAllapot
{
    private readonly int bevetelezesId;
    private readonly int termekId;
    /// <summary>
    /// Set as soon as any added line has an Id of zero or less, and never cleared.
    /// </summary>
    private bool hibasId;
    /// <summary>
    /// Smallest line Id across all price groups, which becomes the Sorrend of every movement.
    /// </summary>
    private int minId = int.MaxValue;
    /// <summary>
    /// Latest line timestamp, used as a fallback impact date when the header has no arrival date.
    /// </summary>
    private DateTime maxIdopont = DateTime.MinValue;
    /// <summary>
    /// Keyed by unit price, null included; decimal equality compares value, so 1.0 and 1.00 fall
    /// into the same group.
    /// </summary>
    private readonly Dictionary<ArKulcs, ArAllapot> arak = new();

    internal FifoBevetelezesCsoportAllapot(int bevetelezesId, int termekId)
    {
        this.bevetelezesId = bevetelezesId;
        this.termekId = termekId;
    }

    internal void Hozzaad(FifoBevetelezesiSor sor)
    {
        // Rejects lines from another receipt or product, so one instance only ever sums a single
        // group.
        if (sor.BevetelezesId != bevetelezesId || sor.TermekId != termekId)
            throw new ArgumentException("A bevételezési sor másik csoporthoz tartozik.", nameof(sor));

        ArKulcs kulcs = new(sor.Ar);
        if (!arak.TryGetValue(kulcs, out ArAllapot? allapot))
            arak.Add(kulcs, allapot = new ArAllapot());

        // Quantities are summed with their sign, so +5 and -5 at the same price net to 0 and
        // produce no movement.
        allapot.Mennyiseg += sor.Mennyiseg;
        allapot.MinId = Math.Min(allapot.MinId, sor.Id);
        minId = Math.Min(minId, sor.Id);
        if (sor.Idopont > maxIdopont)
            maxIdopont = sor.Idopont;
        hibasId = hibasId || sor.Id <= 0;
    }

    internal bool VanNettoMozgas => arak.Values.Any(ar => ar.Mennyiseg != 0);

    /// <summary>
    /// True only when the given arrival date is MinValue and no line timestamp is later than
    /// MinValue, so only the header creation date could still supply the impact date.
    /// </summary>
    internal bool SzuksegesLetrehozasiDatum(DateTime beerkezes) =>
        beerkezes == DateTime.MinValue && maxIdopont == DateTime.MinValue;

    internal FifoBevetelezesiEredmeny Keszit(FifoBevetelezesiFejlecAllapot? fejlec,
                                             bool arvisszakereses)
    {
        List<FifoKeszletMozgas> mozgasok = new();
        HashSet<string> hibak = new(StringComparer.Ordinal);
        // A group whose prices all net to zero yields no movements and no messages, even if its
        // header or ids are faulty.
        if (!VanNettoMozgas)
            return new FifoBevetelezesiEredmeny(mozgasok.AsReadOnly(), Array.Empty<string>());

        List<string> kozosAdathianyok = new();
        string finomForras = "Bevételezés #" + bevetelezesId.ToString();
        if (arvisszakereses && hibasId)
            kozosAdathianyok.Add(finomForras + ": hiányzó vagy hibás tranzakcióazonosító.");
        if (bevetelezesId <= 0)
            kozosAdathianyok.Add(finomForras + ": hiányzó vagy hibás kapcsolt bizonylatazonosító.");
        if (fejlec == null)
        {
            kozosAdathianyok.Add(finomForras + ": hiányzó bevételezési fejléc.");
        }
        else
        {
            if (!fejlec.Lezart)
                kozosAdathianyok.Add(finomForras + ": nem lezárt bevételezéshez tartozó készletmozgás.");
            if (fejlec.Ervenytelenitve)
                kozosAdathianyok.Add(finomForras + ": az érvénytelenítés után nettó készletmozgás maradt.");
        }

        // Fallback order is header arrival date, then latest line timestamp, then header creation
        // date; with no arrival date and lines on two dates, the later date is used.
        DateTime keszlethatas = fejlec?.AruBeerkezese ?? DateTime.MinValue;
        if (keszlethatas == DateTime.MinValue)
        {
            kozosAdathianyok.Add(finomForras + ": az áru beérkezési dátuma hiányzik, történeti tartalékadatot használunk.");
            keszlethatas = maxIdopont;
            if (keszlethatas == DateTime.MinValue)
                keszlethatas = fejlec?.Letrehozva ?? DateTime.MinValue;
        }
        if (keszlethatas == DateTime.MinValue)
            kozosAdathianyok.Add(finomForras + ": a készlethatási időpont nem állapítható meg.");

        foreach (KeyValuePair<ArKulcs, ArAllapot> par in arak)
        {
            if (par.Value.Mennyiseg == 0)
                continue;

            // Each movement gets its own copy of the shared messages, so a price-specific message
            // stays with that movement only.
            List<string> diagnosztika = new(kozosAdathianyok);
            // Without a header the price stays null, and the lifted comparison below is then
            // false, so no negative-price message is added.
            decimal? netto = fejlec != null ? par.Key.Ar : null;
            if (netto < 0)
            {
                diagnosztika.Add(finomForras + ": negatív beszerzési egységár.");
                netto = null;
            }

            // Without price lookup, every movement's messages go into the result set, which drops
            // duplicates; with lookup, only a negative net quantity is reported there.
            if (!arvisszakereses)
            {
                foreach (string hiany in diagnosztika)
                    hibak.Add(hiany);
            }
            else if (par.Value.Mennyiseg < 0)
            {
                hibak.Add(finomForras + ": negatív nettó bevételezési mennyiség.");
            }

            // Azonosito is the smallest line Id within this price, while every movement of the
            // receipt shares the same Sorrend.
            mozgasok.Add(new FifoKeszletMozgas
            {
                Azonosito = par.Value.MinId,
                Sorrend = minId,
                Idopont = keszlethatas,
                Keszletvaltozas = par.Value.Mennyiseg,
                NettoBeszerzesiEgysegar = netto,
                ForrasMegnevezes = finomForras,
                Adathianyok = Array.AsReadOnly(diagnosztika.ToArray())
            });
        }

        return new FifoBevetelezesiEredmeny(
            mozgasok.AsReadOnly(),
            Array.AsReadOnly(hibak.ToArray()));
    }

    private sealed class ArAllapot
    {
        internal decimal Mennyiseg;
        internal int MinId = int.MaxValue;
    }

    /// <summary>
    /// Wraps the nullable price, so lines without a price still form their own dictionary key.
    /// </summary>
    private readonly record struct ArKulcs(decimal? Ar);
}
