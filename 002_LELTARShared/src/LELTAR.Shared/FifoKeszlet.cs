/*
 * Computes a per-product FIFO stock value from stock movements and rolls the results into a
 * report. FifoKeszletErtekelo.Szamol sorts one product's movements and feeds them to a private
 * Szamitas. Szamitas keeps layers with stock on hand in a priority queue ordered by sorted
 * position, and records what each keyed issue took so a later return can put it back. It also
 * queues issues that found no stock until later receipts cover them. Befejez turns the remaining
 * layers into a FifoKeszletEredmeny, and FifoKeszletJelentesKezelo repeats this for each product,
 * adds warning texts and decides whether a net value can be stated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LELTAR.Shared;

/// <summary>
/// A készletkezelés szempontjából egyetlen kronologikus bejegyzés.
/// </summary>
public sealed class FifoKeszletMozgas
{
    public int Azonosito { get; init; }

    /// <summary>
    /// Azonos időpontnál rendeli egymáshoz a feldolgozási lépéseket.
    /// </summary>
    public long Sorrend { get; init; }

    /// <summary>
    /// A mozgás időpontja. Ezt használja elsődlegesen a FIFO rendezés.
    /// </summary>
    public DateTime Idopont { get; init; }

    /// <summary>
    /// Pozitív érték bevétel, negatív érték kiadás, nulla pedig csak leltári bejegyzés.
    /// </summary>
    public decimal Keszletvaltozas { get; init; }

    /// <summary>
    /// Unit price of the layer that a plain receipt opens; it is not used for issues or for
    /// receipts with a VisszavetelForrasKulcs, whose leftover layer gets no price.
    /// </summary>
    public decimal? NettoBeszerzesiEgysegar { get; init; }

    /// <summary>
    /// Kiadásnál az a kulcs, amely alatt a kiadott készletrétegek visszavételhez megmaradnak.
    /// </summary>
    public string KiadasForrasKulcs { get; init; } = "";

    /// <summary>
    /// Visszavételnél a korábbi kiadás kulcsa, amelynek rétegeit a bevétel visszaadja.
    /// </summary>
    public string VisszavetelForrasKulcs { get; init; } = "";

    public string ForrasMegnevezes { get; init; } = "";

    public IReadOnlyList<string> Adathianyok { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Egy fennmaradt készletréteg visszakereshető eredete.
/// </summary>
public sealed class FifoKeszletReteg
{
    internal FifoKeszletReteg(
        int forrasAzonosito,
        DateTime idopont,
        string forrasMegnevezes,
        decimal mennyiseg,
        decimal? nettoBeszerzesiEgysegar,
        decimal? nettoErtek)
    {
        ForrasAzonosito = forrasAzonosito;
        Idopont = idopont;
        ForrasMegnevezes = forrasMegnevezes;
        Mennyiseg = mennyiseg;
        NettoBeszerzesiEgysegar = nettoBeszerzesiEgysegar;
        NettoErtek = nettoErtek;
    }

    public int ForrasAzonosito { get; }
    public DateTime Idopont { get; }
    public string ForrasMegnevezes { get; }
    public decimal Mennyiseg { get; }
    public decimal? NettoBeszerzesiEgysegar { get; }
    /// <summary>
    /// Null when the layer's price is unknown; otherwise Befejez derives it from the quantity and
    /// the price.
    /// </summary>
    public decimal? NettoErtek { get; }
}

/// <summary>
/// Egyetlen termék FIFO készletértékelési eredménye.
/// </summary>
public sealed class FifoKeszletEredmeny
{
    internal FifoKeszletEredmeny(
        decimal mennyiseg,
        decimal ismertNettoErtek,
        decimal ismeretlenAruMennyiseg,
        decimal fedezetlenMennyiseg,
        IEnumerable<FifoKeszletReteg> retegek)
    {
        Mennyiseg = mennyiseg;
        IsmertNettoErtek = ismertNettoErtek;
        IsmeretlenAruMennyiseg = ismeretlenAruMennyiseg;
        FedezetlenMennyiseg = fedezetlenMennyiseg;
        // ToArray copies the layers, so later changes to the passed sequence do not reach Retegek.
        Retegek = Array.AsReadOnly(retegek.ToArray());
    }

    public decimal Mennyiseg { get; }

    /// <summary>
    /// A számolható készletrészekre illeszkedő nettó érték. Teljes értékelés esetén megegyezik
    /// a NettoErtek tulajdonsággal.
    /// </summary>
    public decimal IsmertNettoErtek { get; }
    /// <summary>
    /// Quantity left in layers without a purchase price, either because the receipt gave none or
    /// because it was the unmatched remainder of a return.
    /// </summary>
    public decimal IsmeretlenAruMennyiseg { get; }
    public decimal FedezetlenMennyiseg { get; }

    /// <summary>
    /// Null, ha a beszerzési ár ismeretlen vagy fedezetlen kiadás maradt. Negatív készletnél nulla.
    /// </summary>
    public decimal? NettoErtek
    {
        get
        {
            if (Mennyiseg < 0m)
            {
                return 0m;
            }
            // A negative balance is valued at zero whatever is unknown or uncovered. Otherwise, 5
            // units worth 500 with nothing unknown or uncovered give 500, and 1 uncovered unit
            // makes the result null while IsmertNettoErtek stays 500.
            return !(IsmeretlenAruMennyiseg > 0m) && !(FedezetlenMennyiseg > 0m)
                ? IsmertNettoErtek
                : null;
        }
    }

    public IReadOnlyList<FifoKeszletReteg> Retegek { get; }
}

/// <summary>
/// Az aktuális készletmozgásokból számolt FIFO készletérték.
/// </summary>
public static class FifoKeszletErtekelo
{
    /// <summary>
    /// Throws for a null sequence or a null element, and enumerates the sequence once. An empty
    /// sequence gives zero quantity, a zero value and no layers.
    /// </summary>
    public static FifoKeszletEredmeny Szamol(
        IEnumerable<FifoKeszletMozgas> mozgasok,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mozgasok);

        cancellationToken.ThrowIfCancellationRequested();
        var rendezett = new List<RendezettMozgas>();
        foreach (var mozgas in mozgasok)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (mozgas == null)
            {
                throw new ArgumentException("A készletmozgás-lista nem tartalmazhat null elemet.", nameof(mozgasok));
            }

            // The input position is the last tie-break, so the order comes out deterministic even
            // though List.Sort is not stable.
            rendezett.Add(new RendezettMozgas(mozgas, rendezett.Count));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Sorts by time, then by effective order (Sorrend, or Azonosito when Sorrend is zero),
        // then by Azonosito, then by input position. For example, two movements at the same time
        // with Sorrend 0 and Azonosito 7 and 3 sort as 3 before 7.
        rendezett.Sort((a, b) =>
        {
            var sorrend = a.Mozgas.Idopont.CompareTo(b.Mozgas.Idopont);
            if (sorrend != 0)
            {
                return sorrend;
            }

            sorrend = a.Sorrend.CompareTo(b.Sorrend);
            if (sorrend != 0)
            {
                return sorrend;
            }

            sorrend = a.Mozgas.Azonosito.CompareTo(b.Mozgas.Azonosito);
            return sorrend != 0 ? sorrend : a.BemenetiSorrend.CompareTo(b.BemenetiSorrend);
        });

        cancellationToken.ThrowIfCancellationRequested();
        var szamitas = new Szamitas(cancellationToken);
        for (var i = 0; i < rendezett.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The sorted index becomes the layer's rank, so stock that returns to a layer keeps
            // that layer's original place in FIFO order.
            szamitas.Feldolgoz(rendezett[i].Mozgas, i);
        }

        return szamitas.Befejez();
    }

    private sealed class RendezettMozgas
    {
        internal RendezettMozgas(FifoKeszletMozgas mozgas, int bemenetiSorrend)
        {
            Mozgas = mozgas;
            BemenetiSorrend = bemenetiSorrend;
        }

        internal long Sorrend => Mozgas.Sorrend != 0L ? Mozgas.Sorrend : Mozgas.Azonosito;

        internal FifoKeszletMozgas Mozgas { get; }
        internal int BemenetiSorrend { get; }
    }

    /// <summary>
    /// Mutable state of one receipt layer: Mennyiseg is the quantity still on hand, and Sorban
    /// tells whether the layer is currently in the priority queue, which stops it from being
    /// enqueued twice.
    /// </summary>
    private sealed class RetegAllapot
    {
        internal RetegAllapot(FifoKeszletMozgas forras, int rang, decimal? ar)
        {
            Forras = forras;
            Rang = rang;
            Ar = ar;
        }

        internal FifoKeszletMozgas Forras { get; }
        internal int Rang { get; }
        internal decimal? Ar { get; }
        internal bool Sorban { get; set; }

        internal decimal Mennyiseg { get; set; }
    }

    /// <summary>
    /// One part of a keyed issue. With a layer, it records what was taken from that layer. With a
    /// null layer, it is a shortage whose FedezetlenMennyiseg shrinks as later receipts cover it,
    /// and those covers are listed in FedezettReszek. For a shortage, VisszaadhatoMennyiseg always
    /// equals the uncovered amount plus the returnable amounts of its covered parts.
    /// </summary>
    private sealed class KiadasResz
    {
        internal KiadasResz(RetegAllapot? reteg, decimal mennyiseg)
        {
            Reteg = reteg;
            VisszaadhatoMennyiseg = mennyiseg;
            if (reteg == null)
            {
                FedezetlenMennyiseg = mennyiseg;
                FedezettReszek = new List<KiadasResz>();
            }
        }

        internal RetegAllapot? Reteg { get; }
        internal decimal VisszaadhatoMennyiseg { get; set; }
        internal decimal FedezetlenMennyiseg { get; set; }
        internal List<KiadasResz> FedezettReszek { get; }
    }

    private sealed class Szamitas
    {
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Signed running balance of every processed change, including return remainders.
        /// </summary>
        private decimal _mennyiseg;
        /// <summary>
        /// Issued quantity still uncovered, summed over all shortages.
        /// </summary>
        private decimal _fedezetlenMennyiseg;
        private readonly PriorityQueue<RetegAllapot, int> _fifo = new();
        /// <summary>
        /// Shortages in the order they arose; an entry a return has cleared stays here until
        /// Beenged drops it.
        /// </summary>
        private readonly Queue<KiadasResz> _hianyok = new();
        /// <summary>
        /// Every layer ever created, in creation order, for Befejez.
        /// </summary>
        private readonly List<RetegAllapot> _forrasok = new();
        /// <summary>
        /// Per trimmed issue key, the parts taken by all issues with that key, in the order taken;
        /// returns read the list from its end.
        /// </summary>
        private readonly Dictionary<string, List<KiadasResz>> _kiadasok =
            new(StringComparer.Ordinal);

        internal Szamitas(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        internal void Feldolgoz(FifoKeszletMozgas mozgas, int rang)
        {
            _mennyiseg += mozgas.Keszletvaltozas;
            if (mozgas.Keszletvaltozas < 0m)
            {
                // Keys are trimmed, so keys that differ only by surrounding whitespace share one
                // list. An empty key keeps no record, so nothing can be returned against it.
                Kiad(-mozgas.Keszletvaltozas, (mozgas.KiadasForrasKulcs ?? "").Trim());
                return;
            }

            if (mozgas.Keszletvaltozas == 0m)
            {
                return;
            }

            var maradek = mozgas.Keszletvaltozas;
            var visszavetelKulcs = (mozgas.VisszavetelForrasKulcs ?? "").Trim();
            if (visszavetelKulcs.Length > 0)
            {
                // A return first puts stock back into what the keyed issue took; only the
                // unmatched remainder opens a new layer.
                maradek = Visszavesz(maradek, visszavetelKulcs);
            }

            if (maradek > 0m)
            {
                // The remainder of a return gets no price, so it counts as stock with an unknown
                // price even if the movement carries one.
                var ujReteg = new RetegAllapot(
                    mozgas,
                    rang,
                    visszavetelKulcs.Length == 0 ? mozgas.NettoBeszerzesiEgysegar : null);
                _forrasok.Add(ujReteg);
                Beenged(ujReteg, maradek);
            }
        }

        /// <summary>
        /// Takes stock from the lowest-rank layers first. For example, with layers of 4 (rank 0)
        /// and 6 (rank 2), an issue of 7 takes 4 and then 3, leaving 3; an issue of 12 would empty
        /// both layers and record a shortage of 2.
        /// </summary>
        private void Kiad(decimal mennyiseg, string kulcs)
        {
            List<KiadasResz>? lista = null;
            if (kulcs.Length > 0 && !_kiadasok.TryGetValue(kulcs, out lista))
            {
                lista = new List<KiadasResz>();
                _kiadasok.Add(kulcs, lista);
            }

            while (mennyiseg > 0m && _fifo.TryPeek(out var reteg, out _))
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var atvett = Math.Min(mennyiseg, reteg.Mennyiseg);
                reteg.Mennyiseg -= atvett;
                mennyiseg -= atvett;
                lista?.Add(new KiadasResz(reteg, atvett));

                // An emptied layer leaves the queue and is marked, so a later return can enqueue
                // it again.
                if (reteg.Mennyiseg == 0m)
                {
                    _fifo.Dequeue();
                    reteg.Sorban = false;
                }
            }

            if (mennyiseg > 0m)
            {
                var fedezetlen = new KiadasResz(null, mennyiseg);
                lista?.Add(fedezetlen);
                // Queued so that the next receipts cover this shortage before any stock is added
                // to a layer.
                _hianyok.Enqueue(fedezetlen);
                _fedezetlenMennyiseg += mennyiseg;
            }
        }

        /// <summary>
        /// Uses incoming quantity to cover outstanding shortages oldest first, recording each cover
        /// against its shortage so a return can undo it. Only what remains after that goes into the
        /// layer and, if needed, into the queue.
        /// </summary>
        private void Beenged(RetegAllapot reteg, decimal mennyiseg)
        {
            while (mennyiseg > 0m && _hianyok.TryPeek(out var hiany))
            {
                _cancellationToken.ThrowIfCancellationRequested();
                // A return can clear a shortage while it is still queued; such an entry is dropped
                // here.
                if (hiany.FedezetlenMennyiseg == 0m)
                {
                    _hianyok.Dequeue();
                    continue;
                }

                var kezeles = Math.Min(mennyiseg, hiany.FedezetlenMennyiseg);
                hiany.FedezetlenMennyiseg -= kezeles;
                _fedezetlenMennyiseg -= kezeles;
                hiany.FedezettReszek.Add(new KiadasResz(reteg, kezeles));
                mennyiseg -= kezeles;

                if (hiany.FedezetlenMennyiseg == 0m)
                {
                    _hianyok.Dequeue();
                }
            }

            if (mennyiseg > 0m)
            {
                reteg.Mennyiseg += mennyiseg;
                if (!reteg.Sorban)
                {
                    // The priority is the layer's rank, not the time of the return, so returned
                    // stock is issued in its original FIFO position.
                    _fifo.Enqueue(reteg, reteg.Rang);
                    reteg.Sorban = true;
                }
            }
        }

        /// <summary>
        /// Undoes a keyed issue from its latest part backwards and returns the quantity it could
        /// not match. Everything given back goes through Beenged, so it may cover a current
        /// shortage instead of refilling its layer.
        /// </summary>
        private decimal Visszavesz(decimal mennyiseg, string kulcs)
        {
            if (!_kiadasok.TryGetValue(kulcs, out var lista))
            {
                return mennyiseg;
            }

            while (mennyiseg > 0m && lista.Count > 0)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var allapot = lista[lista.Count - 1];
                if (allapot.Reteg != null)
                {
                    var visszavesz = Math.Min(mennyiseg, allapot.VisszaadhatoMennyiseg);
                    allapot.VisszaadhatoMennyiseg -= visszavesz;
                    mennyiseg -= visszavesz;
                    Beenged(allapot.Reteg, visszavesz);
                }
                else
                {
                    // For a shortage, the uncovered amount is cancelled first, then covers from
                    // later receipts go back to their layers, latest first. For example, an issue
                    // of 15 against 10 on hand leaves a shortage of 5, and a receipt of 3 covers 3
                    // of it. Returning 4 then cancels the 2 uncovered and gives 2 back to that
                    // receipt's layer, leaving 1 returnable.
                    var hianytVesz = Math.Min(mennyiseg, allapot.FedezetlenMennyiseg);
                    allapot.FedezetlenMennyiseg -= hianytVesz;
                    _fedezetlenMennyiseg -= hianytVesz;
                    allapot.VisszaadhatoMennyiseg -= hianytVesz;
                    mennyiseg -= hianytVesz;

                    while (mennyiseg > 0m && allapot.FedezettReszek.Count > 0)
                    {
                        _cancellationToken.ThrowIfCancellationRequested();
                        var resz = allapot.FedezettReszek[allapot.FedezettReszek.Count - 1];
                        var visszavesz = Math.Min(mennyiseg, resz.VisszaadhatoMennyiseg);
                        resz.VisszaadhatoMennyiseg -= visszavesz;
                        allapot.VisszaadhatoMennyiseg -= visszavesz;
                        mennyiseg -= visszavesz;
                        if (resz.VisszaadhatoMennyiseg == 0m)
                        {
                            allapot.FedezettReszek.RemoveAt(allapot.FedezettReszek.Count - 1);
                        }

                        Beenged(resz.Reteg!, visszavesz);
                    }
                }

                // A part is removed only when nothing more can be returned from it, so repeated
                // returns against one key continue where the last one stopped.
                if (allapot.VisszaadhatoMennyiseg == 0m)
                {
                    lista.RemoveAt(lista.Count - 1);
                }
            }

            return mennyiseg;
        }

        /// <summary>
        /// Skips empty layers. A priced layer's value is the Netto from
        /// BizonylatSorOsszevono.BeszerzesiSorErtekek for its quantity and price, with 0m and false
        /// as the other two arguments. An unpriced layer adds its quantity to the unknown total
        /// instead.
        /// </summary>
        internal FifoKeszletEredmeny Befejez()
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var retegek = new List<FifoKeszletReteg>();
            var ismert = 0m;
            var ismeretlen = 0m;
            foreach (var reteg in _forrasok)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                if (reteg.Mennyiseg == 0m)
                {
                    continue;
                }

                decimal? ertek = null;
                if (reteg.Ar.HasValue)
                {
                    ertek = BizonylatSorOsszevono.BeszerzesiSorErtekek(
                        reteg.Mennyiseg,
                        reteg.Ar.Value,
                        0m, false).Netto;
                    ismert += ertek.Value;
                }
                else
                {
                    ismeretlen += reteg.Mennyiseg;
                }

                retegek.Add(new FifoKeszletReteg(
                    reteg.Forras.Azonosito,
                    reteg.Forras.Idopont,
                    reteg.Forras.ForrasMegnevezes ?? "",
                    reteg.Mennyiseg,
                    reteg.Ar,
                    ertek));
            }

            return new FifoKeszletEredmeny(
                _mennyiseg,
                ismert,
                ismeretlen,
                _fedezetlenMennyiseg,
                retegek);
        }
    }
}

/// <summary>
/// Egyetlen termék számolt FIFO készletértéke.
/// NettoErtek csak teljesen megbízható számítás esetén kap értéket.
/// </summary>
public sealed class FifoKeszletTermekErtek
{
    public int TermekId { get; }
    public string Nev { get; }
    public string Cikkszam { get; }
    public string Me { get; }
    public decimal? NyilvantartottMennyiseg { get; }
    public decimal SzamitottMennyiseg { get; }
    public decimal? NettoErtek { get; }
    public decimal IsmertNettoErtek { get; }
    public decimal IsmeretlenAruMennyiseg { get; }
    public decimal FedezetlenMennyiseg { get; }
    public IReadOnlyList<FifoKeszletReteg> Retegek { get; }
    public IReadOnlyList<string> Adathianyok { get; }
    /// <summary>
    /// True whenever a net value is stated, including the zero forced by a negative recorded
    /// quantity.
    /// </summary>
    public bool Teljes => NettoErtek.HasValue;

    internal FifoKeszletTermekErtek(
        FifoKeszletTermekAdat termek,
        FifoKeszletEredmeny eredmeny,
        IReadOnlyList<string> adathianyok,
        bool nullaKeszletNullaErteku = false)
    {
        TermekId = termek.TermekId;
        Nev = termek.Nev;
        Cikkszam = termek.Cikkszam;
        Me = termek.Me;
        NyilvantartottMennyiseg = termek.NyilvantartottMennyiseg;
        SzamitottMennyiseg = eredmeny.Mennyiseg;
        // A comparison with a null recorded quantity is false, so a missing quantity never counts
        // as negative. With nullaKeszletNullaErteku set, a recorded zero is treated the same as a
        // negative quantity.
        var negativKeszlet = NyilvantartottMennyiseg < 0m
            || (nullaKeszletNullaErteku && NyilvantartottMennyiseg == 0m);
        IsmertNettoErtek = negativKeszlet ? 0m : eredmeny.IsmertNettoErtek;
        IsmeretlenAruMennyiseg = eredmeny.IsmeretlenAruMennyiseg;
        FedezetlenMennyiseg = eredmeny.FedezetlenMennyiseg;
        Retegek = Array.AsReadOnly(eredmeny.Retegek.ToArray());
        Adathianyok = Array.AsReadOnly(adathianyok.ToArray());
        // The forced zero takes precedence over data gaps; otherwise any data gap makes the value
        // null even when the computation itself was complete.
        NettoErtek = negativKeszlet
            ? 0m
            : Adathianyok.Count == 0 ? eredmeny.NettoErtek : null;
    }
}

/// <summary>
/// A teljes FIFO készletjelentés termékenkénti értékekkel.
/// </summary>
public sealed class FifoKeszletJelentes
{
    public IReadOnlyList<FifoKeszletTermekErtek> Termekek { get; }
    /// <summary>
    /// A termékek ismert értékeinek összege. Teljes kiértékelés esetén megegyezik a NettoErtek
    /// tulajdonsággal.
    /// </summary>
    public decimal IsmertNettoErtek { get; }
    /// <summary>
    /// Csak akkor kap értéket, ha nem maradt nem értékelhető termék; egyébként null.
    /// </summary>
    public decimal? NettoErtek { get; }
    public int NemErtekelhetoTermekekSzama { get; }

    internal FifoKeszletJelentes(IReadOnlyList<FifoKeszletTermekErtek> termekek)
    {
        Termekek = Array.AsReadOnly(termekek.ToArray());
        IsmertNettoErtek = Termekek.Sum(t => t.IsmertNettoErtek);
        NemErtekelhetoTermekekSzama = Termekek.Count(t => !t.Teljes);
        // A single incomplete product makes the total null, while IsmertNettoErtek still holds the
        // partial sum.
        NettoErtek = NemErtekelhetoTermekekSzama == 0 ? IsmertNettoErtek : null;
    }
}

/// <summary>
/// A termékenkénti FIFO értékelést és a hozzá tartozó figyelmeztetéseket jelentéssé összesítő kezelő.
/// </summary>
public static class FifoKeszletJelentesKezelo
{
    /// <summary>
    /// Values each product on its own and adds warning texts. Any text makes that product's
    /// NettoErtek null unless its recorded quantity is negative.
    /// </summary>
    public static FifoKeszletJelentes Szamol(
        FifoKeszletAdatok adatok,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(adatok);

        cancellationToken.ThrowIfCancellationRequested();
        var termekek = new List<FifoKeszletTermekErtek>(adatok.Termekek.Count);
        foreach (var termek in adatok.Termekek)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var eredmeny = FifoKeszletErtekelo.Szamol(termek.Mozgasok, cancellationToken);
            var hianyok = new List<string>(termek.Adathianyok);
            if (!termek.NyilvantartottMennyiseg.HasValue)
            {
                hianyok.Add("Hiányzik a nyilvántartott készletmennyiség.");
            }
            else if (termek.NyilvantartottMennyiseg.Value != eredmeny.Mennyiseg)
            {
                hianyok.Add("A nyilvántartott készlet eltér a készletmozgások egyenlegétől.");
            }

            if (eredmeny.IsmeretlenAruMennyiseg > 0m)
            {
                hianyok.Add("A megmaradt készlet egy részének beszerzési ára ismeretlen.");
            }

            if (eredmeny.FedezetlenMennyiseg > 0m)
            {
                hianyok.Add("A kiadott mennyiség egy részéhez nincs fedező beérkezés.");
            }

            termekek.Add(new FifoKeszletTermekErtek(
                termek,
                eredmeny,
                hianyok.Distinct(StringComparer.Ordinal).ToArray()));
        }

        return new FifoKeszletJelentes(termekek);
    }
}
