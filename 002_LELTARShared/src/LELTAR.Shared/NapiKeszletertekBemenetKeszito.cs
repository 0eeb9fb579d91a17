/*
 * Builds daily and historical stock inputs; the historical ones are made from captured raw table
 * rows. The historical path checks the raw tables and collects every problem as a message instead
 * of throwing: column types, product and receipt-header ids, linked-document ids per type and each
 * transaction's fields. It then checks that each product's current quantity equals the sum of all
 * its movements. The quantity-only path (RogzitMennyisegiForrast, then
 * KeszitMennyisegiNyersAdatokbol) drops zero-change transactions and skips the price and start-day
 * checks. The value path also has to prove invalidated receipts through the storno-time helpers.
 */
namespace LELTAR.Shared;

public static class NapiKeszletertekBemenetKeszito
{
    public static FifoKeszletAdatok KeszitNapi(
        System.Data.DataSet adatbazis) =>
        FifoKeszletAdatKeszito.KeszitArvisszakereseshez(adatbazis);

    /// <summary>
    /// Captures the raw rows first, then builds them in value mode (csakMennyiseg false).
    /// </summary>
    public static TortenetiKeszletBemenet KeszitTorteneti(
        System.Data.DataSet adatbazis,
        DateTime rogzitveEkkor) =>
        KeszitTortenetiNyersAdatokbol(
            FifoKeszletAdatKeszito.RogzitNyersAdatokat(adatbazis),
            rogzitveEkkor);

    public static TortenetiKeszletBemenet KeszitTortenetiNyersAdatokbol(
        FifoKeszletNyersAdatok adatok,
        DateTime rogzitveEkkor) =>
        KeszitBelso(adatok, rogzitveEkkor, false);

    /// <summary>
    /// Captures with the flag set; its result is meant for KeszitMennyisegiNyersAdatokbol.
    /// </summary>
    public static FifoKeszletNyersAdatok RogzitMennyisegiForrast(
        System.Data.DataSet adatbazis) =>
        FifoKeszletNyersAdatok.Rogzit(adatbazis, true);

    public static TortenetiKeszletBemenet KeszitMennyisegiNyersAdatokbol(
        FifoKeszletNyersAdatok adatok,
        DateTime rogzitveEkkor) =>
        KeszitBelso(adatok, rogzitveEkkor, true);

    private static TortenetiKeszletBemenet KeszitBelso(
        FifoKeszletNyersAdatok adatok,
        DateTime rogzitveEkkor,
        bool csakMennyiseg)
    {
        ArgumentNullException.ThrowIfNull(adatok);
        var hibak = new List<string>();
        // Kovetel checks only tables that exist; a missing table is reported once, by Sorok, when
        // its rows are read.
        Kovetel("leltar", new[] { ("azonosito", typeof(int)), ("mennyi", typeof(decimal)) });
        Kovetel("bevetelezesek", new[] { ("bevetelezes_id", typeof(int)) });
        Kovetel("tranzakciok", new[] {
            ("tranzakcio_id", typeof(int)), ("termek_id", typeof(int)),
            ("kapcsolt_tipus", typeof(string)), ("kapcsolt_id", typeof(int)),
            ("idopont", typeof(DateTime)), ("keszletvaltozas", typeof(decimal))
        });
        // The unit-price column is required only in value mode, the only mode that reads it.
        if (!csakMennyiseg)
            Kovetel("tranzakciok", new[] { ("netto_beszerzesi_egysegar", typeof(decimal)) });

        var termekek = new Dictionary<int, TortenetiKeszletTermek>();
        var fejlecek = new Dictionary<int, TortenetiBevetelezesFejlec>();
        var esemenyek = new List<KeszletEsemeny>();
        foreach (var r in Sorok("leltar"))
        {
            // Ertek yields null when the column type differs, so a wrongly typed id becomes 0 and
            // is reported. On a duplicate, the first row is kept.
            var id = Ertek<int>(r, "azonosito") ?? 0;
            if (id <= 0 || !termekek.TryAdd(id, new(
                id, Szoveg(r, "nev"), Szoveg(r, "me"), Ertek<decimal>(r, "mennyi"))))
                hibak.Add("Hiányzó vagy ismételt termékazonosító.");
        }
        foreach (var r in Sorok("bevetelezesek"))
        {
            var id = Ertek<int>(r, "bevetelezes_id") ?? 0;
            if (id <= 0 || !fejlecek.TryAdd(id, new(
                id, Datum(r, "aru_beerkezese"), Datum(r, "letrehozva"), Ertek<bool>(r, "lezart"),
                Ertek<bool>(r, "ervenytelenitve"), Datum(r, "ervenytelenitve_ideje"))))
                hibak.Add("Hiányzó vagy ismételt bevételezésazonosító.");
        }
        // Ordinal comparison means kapcsolt_tipus must match these type names exactly, including
        // case.
        var kapcsoltak = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        foreach (var (tipus, tabla, oszlop) in new[]
        {
            ("bevetelezes", "bevetelezesek", "bevetelezes_id"),
            ("nyugta", "nyugtak", "nyugta_id"),
            ("szamla", "szamlak", "szamla_id"),
            ("szallitolevel", "szallitolevelek", "szallitolevel_id"),
            ("keszletkorrekcio", "keszletkorrekciok", "keszletkorrekcio_id"),
            ("nav_kimeno_keszlet", "nav_kimeno_keszletek", "nav_kimeno_keszlet_id")
        })
        {
            var ids = new HashSet<int>();
            // A missing linked-document table counts as empty here, so any transaction pointing to
            // it fails the check further down.
            foreach (var r in adatok.Tabla(tabla)?.Sorok ?? (IReadOnlyList<FifoNyersSor>)[])
            {
                var id = Ertek<int>(r, oszlop) ?? 0;
                if (id <= 0 || !ids.Add(id)) hibak.Add("Hibás bizonylatazonosító: " + tabla + ".");
            }
            kapcsoltak[tipus] = ids;
        }
        var tranzakciok = new HashSet<int>();
        var mennyisegEgyenleg = new Dictionary<int, decimal>();
        foreach (var r in Sorok("tranzakciok"))
        {
            var tranzakcioAzonosito = Ertek<int>(r, "tranzakcio_id") ?? 0;
            var termekAzonosito = Ertek<int>(r, "termek_id") ?? 0;
            var kapcsoltAzonosito = Ertek<int>(r, "kapcsolt_id") ?? 0;
            var kapcsoltTipus = Szoveg(r, "kapcsolt_tipus");
            var idopont = Datum(r, "idopont");
            var keszletvaltozas = Ertek<decimal>(r, "keszletvaltozas");
            // Zero-change rows are skipped before any check in quantity mode. A null change is
            // kept, because null never equals 0m, and it is reported as missing below.
            if (csakMennyiseg && keszletvaltozas == 0m) continue;
            if (tranzakcioAzonosito <= 0 || !tranzakciok.Add(tranzakcioAzonosito))
                hibak.Add("Hiányzó vagy ismételt tranzakcióazonosító.");
            if (!termekek.ContainsKey(termekAzonosito))
                hibak.Add("Hiányzó termék: #" + termekAzonosito + ".");
            if (!idopont.HasValue) hibak.Add("Hiányzó készlethatási időpont: #" + tranzakcioAzonosito + ".");
            else if (!csakMennyiseg && idopont.Value < new DateTime(2023,1,1) && keszletvaltozas != 0m)
                hibak.Add("A kimutatás kezdőnapja előtti készletmozgás: #" + tranzakcioAzonosito + ".");
            if (!keszletvaltozas.HasValue) hibak.Add("Hiányzó készlethatás: #" + tranzakcioAzonosito + ".");
            if (!kapcsoltak.TryGetValue(kapcsoltTipus, out var lehetseges) || !lehetseges.Contains(kapcsoltAzonosito))
                hibak.Add("Hiányzó vagy ismeretlen kapcsolt bizonylat: #" + tranzakcioAzonosito + ".");
            // The event is added even when its row produced errors, so the returned list mirrors
            // the source rows.
            esemenyek.Add(new KeszletEsemeny(
                tranzakcioAzonosito,
                termekAzonosito,
                kapcsoltTipus,
                kapcsoltAzonosito,
                idopont,
                keszletvaltozas,
                csakMennyiseg ? null : Ertek<decimal>(r, "netto_beszerzesi_egysegar"),
                r.Sorszam,
                idopont));
            // Running net per product, e.g. movements +10 and -3 give 7, which must equal that
            // product's MaiMennyiseg below.
            if (keszletvaltozas.HasValue)
                mennyisegEgyenleg[termekAzonosito] = mennyisegEgyenleg.GetValueOrDefault(termekAzonosito) + keszletvaltozas.Value;
        }
        // A product with no movements has a balance of 0, so any nonzero current quantity is
        // reported. A null current quantity is always reported.
        foreach (var t in termekek.Values)
            if (!t.MaiMennyiseg.HasValue ||
                t.MaiMennyiseg.Value != mennyisegEgyenleg.GetValueOrDefault(t.TermekId))
                hibak.Add("A teljes mozgástörténet és a mai mennyiség eltér: #" + t.TermekId + ".");
        if (csakMennyiseg)
        {
            var minden = esemenyek.Where(e => e.KapcsoltTipus == "bevetelezes")
                .ToLookup(e => e.KapcsoltId);
            foreach (var f in fejlecek.Values)
                foreach (var csoport in minden[f.BevetelezesId].GroupBy(e => e.TermekId))
                    if (!csoport.Any(e => e.TaroltIdopont is null || e.Keszlethatas is null))
                    {
                        var bizony = new TortenetiBevetelDatumBizonyitas();
                        foreach (var esemeny in csoport) bizony.Hozzaad(esemeny);
                        var idő = bizony.IgazoltIdopont();
                        if (idő.HasValue && f.AruBeerkezese != idő.Value) hibak.Add(
                            "A fejléc és a megmaradt mozgás időpontja ellentmond: #" + f.BevetelezesId + ".");
                        // An invalidated receipt must net to zero per product, e.g. +5 and -5 pass
                        // while +5 and -3 do not.
                        if (f.Ervenytelenitve == true &&
                            csoport.Sum(e => e.Keszlethatas!.Value) != 0m)
                            hibak.Add("Nem igazolt vagy ellentmondásos érvénytelenítés: #" +
                                f.BevetelezesId + ".");
                    }
            return new(termekek.Values, esemenyek, fejlecek, rogzitveEkkor, hibak);
        }
        var bevetelEsemenyek = esemenyek.Where(e => e.KapcsoltTipus == "bevetelezes")
            .ToLookup(e => e.KapcsoltId);
        foreach (var f in fejlecek.Values)
        {
            var sorok = bevetelEsemenyek[f.BevetelezesId].ToArray();
            // Headers without linked events are skipped, invalidated ones included.
            if (sorok.Length == 0) continue;
            var ismertAltalanosDatumok = sorok.All(e =>
                e.TaroltIdopont.HasValue && e.Keszlethatas.HasValue);
            var visszavonasAzonosTermeken = false;
            foreach (var csoport in sorok.GroupBy(e => e.TermekId))
            {
                var csoportAllapot = new FifoBevetelezesCsoportAllapot(
                    f.BevetelezesId, csoport.Key);
                var csoportBizonyitas = new TortenetiBevetelDatumBizonyitas();
                // Rows lacking a time or change stay out of the group state and the date proof;
                // ismertAltalanosDatumok records that they existed.
                foreach (var e in csoport.Where(e => e.TaroltIdopont.HasValue && e.Keszlethatas.HasValue))
                {
                    csoportAllapot.Hozzaad(new FifoBevetelezesiSor(
                        e.TranzakcioId, e.KapcsoltId, e.TermekId, e.TaroltIdopont!.Value,
                        e.Keszlethatas!.Value, e.NettoBeszerzesiEgysegar));
                    csoportBizonyitas.Hozzaad(e);
                }
                // Set if any product group of this receipt reports VanNettoMozgas.
                visszavonasAzonosTermeken |= csoportAllapot.VanNettoMozgas;
                var csoportIdőpont = csoportBizonyitas.IgazoltIdopont();
                if (csoportIdőpont.HasValue && f.AruBeerkezese != csoportIdőpont.Value) hibak.Add(
                    "A fejléc és a megmaradt mozgás időpontja ellentmond: #" + f.BevetelezesId + ".");
            }
            // The short-circuit order matters: IgazoltSztornoIdopont dereferences TaroltIdopont,
            // so it runs only after every row is known to have a time and change.
            if (f.Ervenytelenitve == true && (!ismertAltalanosDatumok ||
                visszavonasAzonosTermeken ||
                !IgazoltSztornoIdopont(sorok, f.ErvenytelenitveEkkor)))
                hibak.Add("Nem igazolt vagy ellentmondásos érvénytelenítés: #" + f.BevetelezesId + ".");
        }
        return new(termekek.Values, esemenyek, fejlecek, rogzitveEkkor, hibak);

        // Types must match exactly; a column of a wider or different type is reported as wrong.
        void Kovetel(string tabla,
            (string Nev, Type Tipus)[] oszlopok)
        {
            var vizsgalt = adatok.Tabla(tabla);
            if (vizsgalt is null) return;
            foreach (var (nev, tipus) in oszlopok)
                if (vizsgalt.Tipus(nev) != tipus)
                    hibak.Add("Hiányzó vagy hibás típusú forrásoszlop: " + tabla + "." + nev + ".");
        }

        // Returns an empty list for a missing table, so the loops run zero times and only the
        // error is recorded.
        IReadOnlyList<FifoNyersSor> Sorok(string tabla)
        {
            var vizsgalt = adatok.Tabla(tabla);
            if (vizsgalt is null) hibak.Add("Hiányzó forrástábla: " + tabla + ".");
            return vizsgalt?.Sorok ?? Array.Empty<FifoNyersSor>();
        }
    }

    /// <summary>
    /// Decides whether the receipt's negative rows prove one storno moment. At least one negative
    /// and one positive row are needed.
    /// </summary>
    private static bool IgazoltSztornoIdopont(
        KeszletEsemeny[] sorok,
        DateTime? rogzitettIdopont)
    {
        var negativIdok = sorok
            .Where(e => e.Keszlethatas < 0m)
            .Select(e => e.TaroltIdopont!.Value)
            .ToHashSet();
        if (negativIdok.Count == 0 || !sorok.Any(e => e.Keszlethatas > 0m))
            return false;

        // Times holding a negative row whose same-time reversals fail the per-group check count as
        // unexplained.
        var ervenytelenMeresiIdok = sorok
            .GroupBy(e => e.TaroltIdopont!.Value)
            .Where(g => negativIdok.Contains(g.Key) &&
                !IgazoltAzonosIdopontuVisszavonasok(g))
            .Select(g => g.Key)
            .ToArray();
        // With a recorded time T, T must carry a negative row, and every unexplained time must be
        // T. For example, negatives at T and U with only T unexplained pass.
        if (rogzitettIdopont.HasValue)
            return negativIdok.Contains(rogzitettIdopont.Value) &&
                ervenytelenMeresiIdok.All(t => t == rogzitettIdopont.Value);

        // Without a recorded time, exactly one unexplained time is accepted, or none when there is
        // exactly one negative time.
        return ervenytelenMeresiIdok.Length == 1 ||
            (ervenytelenMeresiIdok.Length == 0 && negativIdok.Count == 1);
    }

    /// <summary>
    /// Checks reversals at one moment, grouped by document, product and unit price. A negative with
    /// no earlier positive in its group fails.
    /// </summary>
    private static bool IgazoltAzonosIdopontuVisszavonasok(IEnumerable<KeszletEsemeny> sorok)
    {
        foreach (var csoport in sorok.GroupBy(e => new
        {
            e.KapcsoltId,
            e.TermekId,
            e.NettoBeszerzesiEgysegar
        }))
        {
            var allapot = new FifoBevetelezesCsoportAllapot(
                csoport.Key.KapcsoltId, csoport.Key.TermekId);
            var maradt = false;
            var volt = false;
            // Transaction id, then source row order, fixes the sequence in which positives and
            // negatives are paired.
            foreach (var e in csoport.OrderBy(e => e.TranzakcioId).ThenBy(e => e.ForrasSorrend))
            {
                if (e.Keszlethatas == 0m) continue;
                if (e.Keszlethatas > 0m)
                {
                    // A new positive arriving while the previous negative left VanNettoMozgas set
                    // fails the group.
                    if (maradt && allapot.VanNettoMozgas) return false;
                    maradt = false;
                    volt = true;
                }
                else
                {
                    if (!volt) return false;
                    maradt = true;
                }
                allapot.Hozzaad(new FifoBevetelezesiSor(
                    e.TranzakcioId, e.KapcsoltId, e.TermekId, e.TaroltIdopont!.Value,
                    e.Keszlethatas!.Value, e.NettoBeszerzesiEgysegar));
            }
            if (maradt && allapot.VanNettoMozgas) return false;
        }
        return true;
    }
    /// <summary>
    /// Returns the typed value only when the column's recorded type is exactly T; otherwise it
    /// returns null.
    /// </summary>
    private static T? Ertek<T>(FifoNyersSor r, string nev) where T : struct =>
        r.Tabla.Tipus(nev) == typeof(T) ? r.Field<T?>(nev) : null;
    private static string Szoveg(FifoNyersSor r, string nev) =>
        r.Tabla.Tipus(nev) == typeof(string) ? r.Field<string>(nev) ?? "" : "";
    /// <summary>
    /// DateTime.MinValue is treated like a missing date, and a null value stays null.
    /// </summary>
    private static DateTime? Datum(FifoNyersSor r, string nev) =>
        Ertek<DateTime>(r, nev) is var d && d == DateTime.MinValue ? null : d;
}
