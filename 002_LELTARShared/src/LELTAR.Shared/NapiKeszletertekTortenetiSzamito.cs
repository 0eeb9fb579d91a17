/*
 * Rebuilds the FIFO-valued net stock value for each day of a range from historical products and
 * stock events. Events are sorted once, then a single loop walks the days, applies each day's
 * events to per-product quantities and receipt groups, and re-values only the products touched
 * that day. The net total and the count of incompletely valued products are kept as running sums.
 * Receipt groups cache their built result, and products cache their sorted layers until a new
 * receipt event clears them.
 */
using System.Collections.ObjectModel;

namespace LELTAR.Shared;

/// <summary>
/// A történeti készletből és a készletesemények sorából napról napra számolja a
/// FIFO szerint értékelt nettó készletértéket.
/// </summary>
public static class NapiKeszletertekTortenetiSzamito
{
    /// <summary>
    /// No events before this date are read, and a range starting earlier is flagged as having
    /// unknown source coverage.
    /// </summary>
    private static readonly DateTime KimutatasKezdone = new(2023, 1, 1);

    public static IReadOnlyList<NapiKeszletertekSor> Szamol(TortenetiKeszletBemenet bemenet, DateTime elsoNap,
        DateTime utolsoNap, CancellationToken cancellationToken = default)
        => SzamolBelso(bemenet, elsoNap, utolsoNap, null, cancellationToken);

    /// <summary>
    /// Works like Szamol, but events are cut at the given moment and the last row is that moment's
    /// calendar day.
    /// </summary>
    public static IReadOnlyList<NapiKeszletertekSor> SzamolPillanatig(TortenetiKeszletBemenet bemenet, DateTime elsoNap,
        DateTime pillanatig, CancellationToken cancellationToken = default)
        => SzamolBelso(bemenet, elsoNap, pillanatig.Date, pillanatig, cancellationToken);

    /// <summary>
    /// A row list that also reports how many single-product valuations the run performed.
    /// </summary>
    internal sealed class Eredmeny : ReadOnlyCollection<NapiKeszletertekSor>
    {
        internal int TermekErtekelesekSzama { get; }

        internal Eredmeny(List<NapiKeszletertekSor> sorok, int szam)
            : base(sorok)
        {
            TermekErtekelesekSzama = szam;
        }
    }

    private sealed class TermekAllapot
    {
        internal TortenetiKeszletTermek Termek = null!;
        internal FifoKeszletTermekErtek? Eredmeny;
        internal FifoKeszletMozgas[]? RendezettRetegek;
        internal string[] Forrashibak = null!;
        /// <summary>
        /// Null means the quantity is uncertain. Nullable addition keeps null, so an uncertain
        /// product never becomes certain again within a run.
        /// </summary>
        internal decimal? Mennyiseg = 0m;
        internal readonly Dictionary<int, BevetelAllapot> Bevetelek = [];
    }

    private sealed class BevetelAllapot
    {
        internal readonly FifoBevetelezesCsoportAllapot Kozos;
        private readonly TortenetiBevetelezesFejlec? fejlec;
        /// <summary>
        /// The cached build result is cleared on each added event, so Keszit rebuilds only after a
        /// change.
        /// </summary>
        internal FifoBevetelezesiEredmeny? EloKeszitett;
        private readonly TortenetiBevetelDatumBizonyitas datumok = new();

        internal BevetelAllapot(int id, int termek, TortenetiBevetelezesFejlec? fejlec)
        {
            Kozos = new FifoBevetelezesCsoportAllapot(id, termek);
            this.fejlec = fejlec;
        }

        internal void Hozzaad(KeszletEsemeny esemeny)
        {
            Kozos.Hozzaad(new FifoBevetelezesiSor(esemeny.TranzakcioId, esemeny.KapcsoltId, esemeny.TermekId,
                esemeny.Idopont!.Value, esemeny.Keszlethatas!.Value, esemeny.NettoBeszerzesiEgysegar));
            datumok.Hozzaad(esemeny);
            EloKeszitett = null;
        }

        internal FifoBevetelezesiEredmeny Keszit()
        {
            if (EloKeszitett is not null)
            {
                return EloKeszitett;
            }
            // Without a single proven stored date, the header state gets DateTime.MinValue. A
            // receipt without a header passes no header state at all.
            DateTime igazoltIdopont = datumok.IgazoltIdopont() ?? DateTime.MinValue;
            FifoBevetelezesiFejlecAllapot? fejlecAllapot = fejlec is null
                ? null
                : new FifoBevetelezesiFejlecAllapot(igazoltIdopont, DateTime.MinValue, fejlec.Lezart.GetValueOrDefault(), false);
            return EloKeszitett = Kozos.Keszit(fejlecAllapot, true);
        }
    }

    private static IReadOnlyList<NapiKeszletertekSor> SzamolBelso(TortenetiKeszletBemenet bemenet, DateTime elsoNap, DateTime utolsoNap,
        DateTime? pillanatig, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bemenet);
        cancellationToken.ThrowIfCancellationRequested();

        elsoNap = elsoNap.Date;
        utolsoNap = utolsoNap.Date;
        if (elsoNap > utolsoNap)
        {
            throw new ArgumentException("A kezdőnap későbbi a zárónapnál.");
        }

        // Gets the events in processing order from the report start date, cut at the moment when
        // one is given. The day loop reads their Idopont as non-null.
        KeszletEsemeny[] esemenyek = TortenetiKeszletEsemenyRendezo.Rendez(bemenet, KimutatasKezdone, pillanatig);
        Dictionary<int, TermekAllapot> termekek = bemenet.Termekek.ToDictionary(
            t => t.TermekId,
            t => new TermekAllapot { Termek = t });
        HashSet<int> valtozott = [];
        bool mindenMennyisegIsmeretlen = false;
        // A non-positive product id makes every product uncertain, and the flag ensures this
        // happens only once. A known positive id affects just that product, and unknown ids are
        // ignored. Marked products join the changed set so that they are re-valued.
        void BizonytalanMennyiseg(int termekId)
        {
            if (termekId <= 0)
            {
                if (mindenMennyisegIsmeretlen) return;
                mindenMennyisegIsmeretlen = true;
                foreach (TermekAllapot allapot in termekek.Values)
                {
                    allapot.Mennyiseg = null;
                    valtozott.Add(allapot.Termek.TermekId);
                }
            }
            else if (termekek.TryGetValue(termekId, out TermekAllapot? allapot))
            {
                allapot.Mennyiseg = null;
                valtozott.Add(termekId);
            }
        }
        // Időpont nélküli, készletet érintő esemény után a termék mennyisége bizonytalan.
        foreach (KeszletEsemeny esemeny in bemenet.Esemenyek)
        {
            // An event missing either timestamp marks its product uncertain unless its effect is
            // exactly zero. A null effect counts as nonzero because the lifted comparison null !=
            // 0m is true.
            if (esemeny.Idopont is not null && esemeny.TaroltIdopont is not null) continue;
            if (esemeny.Keszlethatas != 0m) BizonytalanMennyiseg(esemeny.TermekId);
        }

        List<NapiKeszletertekSor> sorok = [];
        int index = 0;
        int termekErtekelesekSzama = 0;
        int mennyisegBizonytalanTermekek = 0;
        decimal nettoErtek = 0m;
        // Coverage is unknown when the input carries coverage errors or the range starts before
        // the report start date. The joined error text then becomes the row remark.
        bool forraslefedettsegIsmeretlen = bemenet.ForraslefedettsegiHibak.Count > 0
            || elsoNap < KimutatasKezdone;
        string? forraslefedettsegHiba = string.Join(" ", bemenet.ForraslefedettsegiHibak);
        if (elsoNap < KimutatasKezdone)
        {
            forraslefedettsegHiba += " A kért nap megelőzi a kimutatás kezdőnapját.";
        }
        Dictionary<int, string> bonyolulTermekek = [];
        string? ertekelhetetlenTermekekPeldak = null;

        // The loop has no condition and breaks after adding the row for utolsoNap, so it emits one
        // row per day inclusive: 03-01 to 03-03 gives three rows.
        for (DateTime nap = elsoNap; ; nap = nap.AddDays(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // On the first day this also consumes every earlier event, so the first row holds the
            // cumulative stock.
            while (index < esemenyek.Length && esemenyek[index].Idopont!.Value.Date <= nap)
            {
                cancellationToken.ThrowIfCancellationRequested();
                KeszletEsemeny esemeny = esemenyek[index];
                index += 1;

                if (esemeny.Keszlethatas == 0m) continue;
                if (esemeny.TermekId <= 0)
                {
                    BizonytalanMennyiseg(esemeny.TermekId);
                    continue;
                }
                if (!termekek.TryGetValue(esemeny.TermekId, out TermekAllapot? allapot))
                {
                    continue;
                }
                allapot.Mennyiseg = allapot.Mennyiseg + esemeny.Keszlethatas;
                valtozott.Add(esemeny.TermekId);

                if (esemeny.Keszlethatas is null)
                {
                    continue;
                }
                // Only receipt-linked events with a known effect feed the FIFO layers, while other
                // moves change just the quantity.
                if (esemeny.KapcsoltTipus != "bevetelezes")
                {
                    continue;
                }
                // Groups are created lazily, and the header is null when the input has none for
                // that receipt id.
                if (!allapot.Bevetelek.TryGetValue(esemeny.KapcsoltId, out BevetelAllapot? bevetel))
                {
                    bemenet.Bevetelezesek.TryGetValue(esemeny.KapcsoltId, out TortenetiBevetelezesFejlec? fejlec);
                    allapot.Bevetelek.Add(esemeny.KapcsoltId,
                        bevetel = new BevetelAllapot(esemeny.KapcsoltId, esemeny.TermekId, fejlec));
                }
                bevetel.Hozzaad(esemeny);
                // Clearing the sorted layers forces a rebuild from the receipt groups at this
                // day's valuation.
                allapot.RendezettRetegek = null;
            }

            foreach (int termekId in valtozott)
            {
                TermekAllapot ertekelendo = termekek[termekId];
                // The product's previous contribution is removed before re-valuing, which keeps
                // the totals incremental. A product worth 100 yesterday and 80 today moves
                // nettoErtek from 100 to 80.
                if (ertekelendo.Eredmeny is not null)
                {
                    nettoErtek -= ertekelendo.Eredmeny.IsmertNettoErtek;
                    if (!ertekelendo.Eredmeny.Teljes)
                    {
                        mennyisegBizonytalanTermekek -= 1;
                    }
                }
                if (ertekelendo.RendezettRetegek is null)
                {
                    FifoBevetelezesiEredmeny[] bevetelezesek = ertekelendo.Bevetelek.Values
                        .Select(bevetel => bevetel.Keszit()).ToArray();
                    ertekelendo.Forrashibak = bevetelezesek.SelectMany(c => c.Adathianyok).ToArray();
                    // Layers are only the positive stock changes, ordered newest first by time,
                    // then by Sorrend with 0 replaced by Azonosito, then by Azonosito.
                    ertekelendo.RendezettRetegek = bevetelezesek.SelectMany(c => c.Mozgasok)
                        .Where(m => m.Keszletvaltozas > 0m)
                        .OrderByDescending(m => m.Idopont)
                        .ThenByDescending(m => m.Sorrend == 0L ? m.Azonosito : m.Sorrend)
                        .ThenByDescending(m => m.Azonosito)
                        .ToArray();
                }

                FifoKeszletTermekAdat termekAdat = new(termekId, ertekelendo.Termek.Nev, "",
                    ertekelendo.Termek.Me, ertekelendo.Mennyiseg, [], ertekelendo.Forrashibak);
                // Every changed product is re-valued, even when only its quantity moved and the
                // cached layers are reused.
                ertekelendo.Eredmeny = ArvisszakeresesesFifoKeszletJelentesKezelo.SzamolTermeket(
                    termekAdat, ertekelendo.RendezettRetegek, false, cancellationToken);
                termekErtekelesekSzama += 1;
                nettoErtek += ertekelendo.Eredmeny.IsmertNettoErtek;
                if (!ertekelendo.Eredmeny.Teljes)
                {
                    mennyisegBizonytalanTermekek += 1;
                    // An incomplete product keeps a data-gap message for the remark, and becoming
                    // complete again removes it.
                    bonyolulTermekek[termekId] = "#" + termekId + ": " + string.Join(" ", ertekelendo.Eredmeny.Adathianyok);
                }
                else
                {
                    bonyolulTermekek.Remove(termekId);
                }
            }

            // The example text holds at most three messages. It is rebuilt only on days when some
            // product changed; otherwise the previous text carries over.
            if (valtozott.Count > 0)
            {
                ertekelhetetlenTermekekPeldak = string.Join(" ",
                    bonyolulTermekek.Values.Take(3));
            }
            valtozott.Clear();

            NapiKeszletertekAdatallapot adatallapot = forraslefedettsegIsmeretlen
                ? NapiKeszletertekAdatallapot.ForraslefedettsegIsmeretlen
                : mennyisegBizonytalanTermekek > 0
                    ? NapiKeszletertekAdatallapot.Reszleges
                    : NapiKeszletertekAdatallapot.Teljes;
            // The full net value is given only for a full status, and the known value is always
            // given. The unvaluable count is given unless coverage is unknown. The source day
            // equals the day, as the reader requires of rows that are not carried forward.
            sorok.Add(new NapiKeszletertekSor(
                nap,
                adatallapot == NapiKeszletertekAdatallapot.Teljes ? nettoErtek : null,
                nettoErtek,
                adatallapot != NapiKeszletertekAdatallapot.ForraslefedettsegIsmeretlen
                    ? mennyisegBizonytalanTermekek
                    : null,
                adatallapot,
                forraslefedettsegIsmeretlen
                    ? forraslefedettsegHiba
                    : mennyisegBizonytalanTermekek > 0
                        ? ertekelhetetlenTermekekPeldak
                        : null,
                NapiKeszletertekEredet.Torteneti,
                nap,
                bemenet.ForrasallapotEkkor,
                default));
            if (nap == utolsoNap) break;
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new Eredmeny(sorok, termekErtekelesekSzama);
    }
}

/// <summary>A bevételezés tárolt időpontjai közül az egyértelműen igazolt időpontot adja.</summary>
internal sealed class TortenetiBevetelDatumBizonyitas
{
    private readonly record struct Kulcs(decimal? Ar, DateTime Idopont);

    /// <summary>
    /// Net stock effect summed for each pair of unit price and stored timestamp.
    /// </summary>
    private readonly Dictionary<Kulcs, decimal> datumok = [];

    internal void Hozzaad(KeszletEsemeny esemeny)
    {
        Kulcs kulcs = new(esemeny.NettoBeszerzesiEgysegar, esemeny.TaroltIdopont!.Value);
        datumok[kulcs] = datumok.GetValueOrDefault(kulcs) + esemeny.Keszlethatas!.Value;
    }

    /// <summary>
    /// Groups by price and skips prices whose net effect is not positive. Each remaining price must
    /// have exactly one positive timestamp, and all prices must agree on one timestamp. Price 10 at
    /// T1 +5 and at T2 +3 gives null, while price 10 at T1 +5 and price 12 at T1 +2 gives T1.
    /// </summary>
    internal DateTime? IgazoltIdopont()
    {
        HashSet<DateTime> idopontok = [];
        foreach (var ar in datumok.GroupBy(p => p.Key.Ar))
        {
            if (ar.Sum(p => p.Value) <= 0m) continue;
            var elfogadhato = ar.Where(p => p.Value > 0m).ToArray();
            if (elfogadhato.Length != 1) return null;
            idopontok.Add(elfogadhato[0].Key.Idopont);
        }
        return idopontok.Count == 1 ? idopontok.Single() : null;
    }
}
