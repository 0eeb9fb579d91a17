/*
 * Values each product's recorded stock by FIFO, assuming the remaining quantity came from the most
 * recent incoming movements. Szamol orders each product's positive movements newest first and
 * passes them to SzamolTermeket with layer details enabled. SzamolTermeket consumes layers until
 * the recorded quantity is covered, adding up the known value and tracking quantity with unknown
 * price or no source. Data-gap messages from the product, its layers and the shortfall checks are
 * merged per product, and cancellation is checked per product and per layer.
 */
namespace LELTAR.Shared;

/// <summary>
/// Lezárt mozgások számszerű FIFO-vizsgálata; nem snapshot és nem könyvviteli rekonstrukció.
/// </summary>
public static class ArvisszakeresesesFifoKeszletJelentesKezelo
{
    /// <summary>Szinkron, GUI-t tartalmazó hívó által főszálon kerülendő számítás.</summary>
    public static FifoKeszletJelentes Szamol(FifoKeszletAdatok adatok, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(adatok);
        var termekek = new List<FifoKeszletTermekErtek>(adatok.Termekek.Count);

        foreach (var termek in adatok.Termekek)
        {
            // Only stock increases form layers. Ties on timestamp are broken by Sorrend (or
            // Azonosito when Sorrend is 0), then by Azonosito, all descending.
            var rendezettRetegek = termek.Mozgasok
                .Where(m => m.Keszletvaltozas > 0m)
                .OrderByDescending(m => m.Idopont)
                .ThenByDescending(m => m.Sorrend == 0 ? m.Azonosito : m.Sorrend)
                .ThenByDescending(m => m.Azonosito);
            termekek.Add(SzamolTermeket(termek, rendezettRetegek, true, cancellationToken));
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new FifoKeszletJelentes(termekek);
    }

    internal static FifoKeszletTermekErtek SzamolTermeket(
        FifoKeszletTermekAdat termek,
        IEnumerable<FifoKeszletMozgas> rendezettPozitivRetegek,
        bool reszletekkel,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null or negative recorded quantity is clamped to 0, so no layers are consumed. A null
        // quantity also gets a message below.
        var maradek = Math.Max(0m, termek.NyilvantartottMennyiseg ?? 0m);
        var eredeti = maradek;
        var ismertErtek = 0m;
        var ismeretlenErtekuMennyiseg = 0m;
        var szurtek = new List<string>(termek.Adathianyok);
        var retegek = new List<FifoKeszletReteg>();

        if (termek.NyilvantartottMennyiseg == null) szurtek.Add("Hiányzik a nyilvántartott készletmennyiség.");
        if (maradek > 0m)
        {
            foreach (var retegAdat in rendezettPozitivRetegek)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Example: recorded 10, with layers of 6 at a known price then 8 with no price.
                // The first layer uses 6 and is valued through BeszerzesiSorErtekek (Item1). The
                // second uses 4, which is added to the unknown-priced quantity, and the loop stops
                // at 0.
                var felhasznalt = Math.Min(maradek, retegAdat.Keszletvaltozas);
                decimal? reszertek = null;
                if (retegAdat.NettoBeszerzesiEgysegar.HasValue)
                {
                    reszertek = BizonylatSorOsszevono.BeszerzesiSorErtekek(
                        felhasznalt, retegAdat.NettoBeszerzesiEgysegar.Value, 0m, false, 2).Item1;
                    ismertErtek += reszertek.Value;
                }
                else ismeretlenErtekuMennyiseg += felhasznalt;

                szurtek.AddRange(retegAdat.Adathianyok);
                if (reszletekkel)
                    retegek.Add(new FifoKeszletReteg(
                        retegAdat.Azonosito, retegAdat.Idopont, retegAdat.ForrasMegnevezes,
                        felhasznalt, retegAdat.NettoBeszerzesiEgysegar, reszertek));

                maradek -= felhasznalt;
                if (maradek == 0m) break;
            }
        }

        // Any quantity left here had no incoming movement to cover it.
        if (maradek > 0m) szurtek.Add("A nyilvántartott készlet egy részéhez nincs elegendő bevételezési mennyiség.");
        if (ismeretlenErtekuMennyiseg > 0m) szurtek.Add("A kiválasztott beszerzési rétegek egy részének ára ismeretlen.");
        // Covered quantity is the clamped original minus the uncovered remainder.
        var eredmeny = new FifoKeszletEredmeny(eredeti - maradek, ismertErtek, ismeretlenErtekuMennyiseg, maradek, retegek);
        cancellationToken.ThrowIfCancellationRequested();
        // Repeated messages from several layers are reduced to one each by ordinal comparison.
        return new FifoKeszletTermekErtek(termek, eredmeny, szurtek.Distinct(StringComparer.Ordinal).ToArray(), true);
    }
}
