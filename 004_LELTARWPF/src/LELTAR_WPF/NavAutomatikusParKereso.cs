/*
 * Proposes pairings between incoming NAV invoices and local receipts, using the data in one
 * DataSet, and keeps only the proposals that no rival of equal or higher priority contests. Keres
 * runs Jeloltek for each invoice and passes every proposal to Egyertelmu. Jeloltek first finds the
 * single purchasing source that matches the supplier tax number. It then tries three paths: the
 * sourceless historical match in TortenetiForrasNelkul, the header, number or link match that
 * builds a line-level plan in KeszitMasodikSzintet, and the split-invoice check in
 * MegosztottBevetelezesek. The constructor builds the barcode and article-number indexes once,
 * while receipt details, NAV row sets and per-source name codes are cached lazily as candidates
 * are evaluated, so an instance carries state across calls.
 */
using System.Data;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

internal sealed partial class NavAutomatikusParKereso
{
    private readonly DataSet db;
    /// <summary>
    /// Receipt details keyed by BevetelezesId and filled by Reszlet. A null result is stored too,
    /// so a receipt whose detail cannot be built is not retried.
    /// </summary>
    private readonly Dictionary<int, BevetelezesListaElem> reszletek = [];
    private readonly NavHianyzoTermekFelismero hianyzoTermekek;
    /// <summary>
    /// Barcodes per product id, deduplicated case-insensitively. They become the receipt line's
    /// NavVonalkodok and serve as match keys in the split-invoice check.
    /// </summary>
    private readonly Dictionary<int, string[]> vonalkodok;
    /// <summary>
    /// All known barcodes in one case-insensitive set, handed to FrissitVonalkodokat on each NAV
    /// row.
    /// </summary>
    private readonly HashSet<string> ismertVonalkodok;
    /// <summary>
    /// Per-source cache of the candidate codes used by NevbeliKod, stored longest first.
    /// </summary>
    private readonly Dictionary<int, string[]> forrasKodok = [];
    /// <summary>
    /// Maps a normalized barcode to product ids. One code may map to several products, and an empty
    /// result means the code is unknown.
    /// </summary>
    private readonly ILookup<string, int> tortenetiVonalkodok;
    /// <summary>
    /// Article numbers keyed by product and supplier id. A null supplier id marks a number that is
    /// not tied to one supplier, so callers look up both keys and concatenate the results.
    /// </summary>
    private readonly ILookup<(int TermekId, int? BeszallitoId), string> cikkszamok;
    /// <summary>
    /// NAV row sets with their discount data, built once per invoice, batch index and source. The
    /// source is part of the key because the name-derived code passed to FrissitVonalkodokat
    /// depends on it.
    /// </summary>
    private readonly Dictionary<(NavBejovoSzamla, int?, int), (NavBejovoTetelSor[], IReadOnlyDictionary<int, (decimal? Osszeg, decimal? Arany)>)> navSorok = new();
    internal NavAutomatikusParKereso(DataSet db)
    {
        this.db = db;
        hianyzoTermekek = new(db);
        vonalkodok = NavBejovoVonalkodFelismero.OlvasVonalkodokat(db).ToLookup(k => k.TermekId, k => k.Kod).ToDictionary(g => g.Key, g => g.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        ismertVonalkodok = vonalkodok.Values.SelectMany(k => k).ToHashSet(StringComparer.OrdinalIgnoreCase);
        tortenetiVonalkodok = vonalkodok.SelectMany(p => p.Value.Select(k => (Kod: VonalkodKezelo.Normalizal(k), p.Key))).ToLookup(p => p.Kod, p => p.Key, StringComparer.OrdinalIgnoreCase);
        // Detached and deleted rows are skipped. A null article number becomes an empty string,
        // which KeszitMasodikSzintet later drops by length.
        cikkszamok = db.Tables["termek_cikkszamok"].AsEnumerable().Where(r => r.RowState is not (DataRowState.Detached or DataRowState.Deleted)).ToLookup(r => (TermekId: r.Field<int>("termek_id"), BeszallitoId: r.Field<int?>("beszallito_id")), r => r.Field<string>("eredeti_cikkszam")?.Trim() ?? "");
    }
    /// <summary>
    /// Egyertelmu materialises the lazy Jeloltek sequences, so the caches are filled during this
    /// call.
    /// </summary>
    internal IReadOnlyList<NavAutomatikusParJavaslat> Keres(IEnumerable<NavAutomatikusSzamla> szamlak, IReadOnlyList<BevetelezesListaElem> bevetelezesek, NavBevetelezesKapcsolatok kapcsolatok) => Egyertelmu(szamlak.SelectMany(s => Jeloltek(s, bevetelezesek, kapcsolatok)));

    /// <summary>
    /// A proposal survives only if, at its own priority or above, it is the sole candidate for its
    /// NAV invoice key and also the sole candidate for each receipt it names. Example: if one
    /// invoice has a priority 2 and a priority 1 proposal, the 2 sees only itself and stays, while
    /// the 1 sees both and is dropped. Two priority-2 proposals remove each other.
    /// </summary>
    internal static IReadOnlyList<NavAutomatikusParJavaslat> Egyertelmu(IEnumerable<NavAutomatikusParJavaslat> jeloltek)
    {
        var elok = jeloltek.ToArray();
        var bal = elok.ToLookup(p => NavBejovoTarolo.SzamlaKulcs(p.Nav.Kivonat));
        // Maps each receipt id to every proposal naming it, so a split proposal is indexed under
        // each of its receipts.
        var jobb = elok.SelectMany(p => p.Bizonylatok.Select(r => (r.BevetelezesId, p))).ToLookup(r => r.BevetelezesId, r => r.p);
        return elok.Where(p => EgyetlenJelolt(bal[NavBejovoTarolo.SzamlaKulcs(p.Nav.Kivonat)], p.BizonyitekPrioritas) && p.Bizonylatok.All(r => EgyetlenJelolt(jobb[r.BevetelezesId], p.BizonyitekPrioritas))).ToArray();
    }

    /// <summary>
    /// Matches a receipt that has no supplier id and an NS-BEV- number against a historical HUF
    /// invoice by comparing lines position by position. A returned proposal has priority -1, so in
    /// Egyertelmu any other candidate for the same invoice or receipt removes it.
    /// </summary>
    private NavAutomatikusParJavaslat? TortenetiForrasNelkul(NavAutomatikusSzamla nav, BevetelezesListaElem receipt, int forras)
    {
        var szamla = nav.Szamla;
        // Requires at least two lines and the same line count on both sides before the detail is
        // loaded.
        if (receipt.BeszallitoId is not null || receipt.Szamlaszam?.StartsWith("NS-BEV-", StringComparison.OrdinalIgnoreCase) != true
            || !NavMasodikSzintKezelo.TortenetiHuf(szamla) || receipt.Tetelszam < 2 || receipt.Tetelszam != szamla.Tetelek.Count) return null;
        var reszlet = Reszlet(receipt);
        if (reszlet == null || reszlet.Tetelek.Count != szamla.Tetelek.Count) return null;
        // Lines are paired by position, not by content: line i of the invoice goes with line i of
        // the receipt.
        var parok = szamla.Tetelek.Zip(reszlet.Tetelek).ToArray();
        // Each pair must be a non-service line with a product, a frozen net value, the same
        // positive quantity and the same non-blank name, ignoring case and surrounding spaces. A
        // single failing pair rejects the receipt.
        if (parok.Any(p => !(p.First.Jelleg != "SERVICE" && p.Second.TermekId > 0
            && p.Second.BefagyasztottNettoErtek != null && p.First.Mennyiseg is > 0 && p.First.Mennyiseg == p.Second.Mennyiseg
            && !string.IsNullOrWhiteSpace(p.First.Nev)) || !string.Equals(p.First.Nev.Trim(), p.Second.TermekNev?.Trim(), StringComparison.OrdinalIgnoreCase))) return null;
        // The receipt's net total comes from the frozen net values and is reported in
        // TortenetiJelolt next to the invoice net.
        var bizonylatOsszegek = BizonylatOsszesito.OsszesitForrasOsszegeket(reszlet.Tetelek.Select(t => new ReszlegesBizonylatOsszegek(t.BefagyasztottNettoErtek, null, null)));
        // Counts pairs with identical unit prices. A plan is tried only when every pair matches;
        // otherwise the proposal carries just the counts.
        var egyezoArak = parok.Count(p => p.First.Egysegar == p.Second.NettoEgysegar);
        NavMasodikSzintTerv? terv = null;
        if (egyezoArak == parok.Length)
        {
            var kedvezmenyek = NavBejovoSzamlaOlvaso.OlvasTetelekKedvezmenyeit(szamla, nav.Kivonat.KotegIndex);
            var kozos = NavBejovoTetelSor.KozosKodok(szamla.Tetelek);
            var bal = szamla.Tetelek.Select(t =>
            {
                var kedv = kedvezmenyek.GetValueOrDefault(t.Sorszam);
                var sor = new NavBejovoTetelSor(t, szamla.Penznem, _ => { }, kozos) { KedvezmenyOsszeg = kedv.Osszeg, KedvezmenyArany = kedv.Szazalek };
                sor.FrissitVonalkodokat(ismertVonalkodok, null);
                return sor;
            }).ToArray();
            var jobbTetelek = reszlet.Tetelek.ToArray();
            // Blocks the plan if any barcode on a NAV line is known in the history index but only
            // for products other than the paired receipt product. Unknown codes do not block.
            if (!bal.Zip(jobbTetelek).Any(p => p.First.Vonalkodok.Any(kod =>
            {
                var termekIdk = tortenetiVonalkodok[VonalkodKezelo.Normalizal(kod)];
                return termekIdk.Any() && !termekIdk.Contains(p.Second.TermekId);
            })))
            {
                // A null result from the pairer leaves terv null, but the proposal is still
                // returned.
                var igazoltParok = NavTetelParosito.IgazoltTortenetiBizonylatParok(szamla, bal, jobbTetelek);
                if (igazoltParok != null)
                    terv = new(NavMasodikSzintKezelo.PillanatKulcs(bal, jobbTetelek), forras, receipt.Modositva, igazoltParok, []);
            }
        }
        return new(nav, receipt, forras, terv, null, false, null)
        {
            TortenetiJelolt = new(egyezoArak, szamla.NettoOsszeg, bizonylatOsszegek.Netto),
            BizonyitekPrioritas = -1
        };
    }

    /// <summary>
    /// Detects one invoice split across several receipts. Each receipt's product lines must map
    /// one-to-one onto distinct invoice rows by quantity, net amount and a shared code. Together,
    /// the receipts must cover every non-fee invoice row exactly once.
    /// </summary>
    private BevetelezesListaElem[] MegosztottBevetelezesek(NavAutomatikusSzamla nav, int forras, BevetelezesListaElem[] receipts)
    {
        if (receipts.Length < 2 || nav.Szamla.Tetelek.Count < 2 || nav.Szamla.Kategoria != "NORMAL" || !string.IsNullOrEmpty(nav.Szamla.EredetiSzamlaszam)) return [];
        var kozosKodok = NavBejovoTetelSor.KozosKodok(nav.Szamla.Tetelek);
        // Header fee lines are left out. Codes shared by all invoice lines are removed so they
        // cannot tie a receipt line to any particular row.
        var sorok = nav.Szamla.Tetelek.Where(t => NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(t) == null)
            .Select(t => (Tetel: t, Kodok: NavBejovoTetelSor.NyersAzonositok(t).Where(k => !kozosKodok.Contains(k)).ToHashSet(StringComparer.OrdinalIgnoreCase))).ToArray();
        // Every remaining row needs its own code, a positive quantity and a net amount; otherwise
        // no split is attempted.
        if (sorok.Length < 2 || sorok.Any(s => s.Kodok.Count == 0 || s.Tetel.Mennyiseg is not > 0 || s.Tetel.NettoOsszeg == null)) return [];
        var lefedesek = new List<(BevetelezesListaElem Bevetelezes, int[] Sorok)>();
        foreach (var receipt in receipts)
        {
            var reszlet = Reszlet(receipt);
            // A receipt is skipped if its detail is stale or empty, or if it has at least as many
            // lines as there are invoice rows, since it then cannot be only a part.
            if (reszlet == null || reszlet.Modositva != receipt.Modositva || reszlet.Tetelek.Count == 0 || reszlet.Tetelek.Count >= sorok.Length) continue;
            var talalatok = new List<int>();
            foreach (var sor in reszlet.Tetelek)
            {
                // A line without a product ends the scan. This leaves talalatok short, so the
                // receipt is not counted.
                if (sor.TermekId <= 0) break;
                // Candidate codes are the source-specific article numbers, the generic ones and
                // the product's barcodes.
                var kodok = cikkszamok[(sor.TermekId, forras)].Concat(cikkszamok[(sor.TermekId, null)]).Concat(vonalkodok.GetValueOrDefault(sor.TermekId) ?? []);
                var egyezok = Enumerable.Range(0, sorok.Length).Where(i => sorok[i].Tetel.Mennyiseg == sor.Mennyiseg && sorok[i].Tetel.NettoOsszeg == sor.NettoErtek && sorok[i].Kodok.Overlaps(kodok)).ToArray();
                // The scan also stops if zero or several rows match, or if the matching row was
                // already used by this receipt.
                if (egyezok.Length != 1 || talalatok.Contains(egyezok[0])) break;
                talalatok.Add(egyezok[0]);
            }
            // Only fully matched receipts count; the others are ignored rather than failing the
            // whole check.
            if (talalatok.Count == reszlet.Tetelek.Count) lefedesek.Add((receipt, talalatok.ToArray()));
        }
        var lefedett = lefedesek.SelectMany(t => t.Sorok).ToArray();
        // Example with four rows: if receipt A covers rows 0 and 2 and B covers 1 and 3, all four
        // rows are distinct and both receipts are returned. If B covered 1 and 2 instead, the
        // distinct count is 3 and the result is empty.
        if (lefedesek.Count <= 1 || lefedett.Length != sorok.Length || lefedett.Distinct().Count() != sorok.Length) return [];
        return lefedesek.Select(t => t.Bevetelezes).ToArray();
    }

    /// <summary>
    /// Both the date-and-source test and the amount test must hold.
    /// </summary>
    private bool AzonosFejlec(NavBejovoSzamla szamla, BevetelezesListaElem receipt, int forras)
        => AzonosNapEsForras(szamla, receipt, forras) && AzonosOsszegek(szamla, receipt, forras);

    /// <summary>
    /// Requires a normal invoice with no original invoice number, from this source, with a real
    /// issue date that falls on the receipt's invoice date. Time of day is ignored.
    /// </summary>
    private static bool AzonosNapEsForras(NavBejovoSzamla szamla, BevetelezesListaElem receipt, int forras)
        => szamla.Kategoria == "NORMAL" && string.IsNullOrEmpty(szamla.EredetiSzamlaszam) && receipt.BeszallitoId == forras
            && szamla.KiallitasDatuma is { } kiallitas && kiallitas.Date != DateTime.MinValue.Date && receipt.SzamlaKelte.Date == kiallitas.Date;

    private bool AzonosOsszegek(NavBejovoSzamla szamla, BevetelezesListaElem receipt, int forras)
    {
        if (szamla.Kategoria != "NORMAL" || !string.IsNullOrEmpty(szamla.EredetiSzamlaszam) || receipt.BeszallitoId != forras) return false;
        // Missing net, VAT or gross amounts are filled in from the others. Net and gross must both
        // end up positive and consistent.
        var osszegek = BizonylatOsszesito.KiegeszitForrasOsszegeket(szamla.NettoOsszeg, szamla.AfaOsszeg, szamla.BruttoOsszeg, false);
        if (osszegek.Netto is not > 0 || osszegek.Brutto is not > 0 || !BizonylatOsszesito.EllentmondasmentesForrasOsszegek(osszegek)) return false;
        var reszlet = Reszlet(receipt);
        // A cached detail older than the receipt row counts as a mismatch; it is not rebuilt.
        if (reszlet == null || reszlet.Modositva != receipt.Modositva) return false;
        // Exact equality of the line sums is enough. Otherwise, the rounding checker must explain
        // the difference from unit prices, quantities and VAT.
        if (reszlet.Tetelek.Sum(s => s.NettoErtek) == osszegek.Netto && reszlet.Tetelek.Sum(s => s.BruttoErtek) == osszegek.Brutto) return true;
        var ellenorzoSorok = reszlet.Tetelek.Select(s => new BeszerzesiEllenorzoSor(s.Mennyiseg, s.NettoEgysegar, s.Afa, AfaJellegKezelo.Normalizal(s.AfaJelleg) == "FAD", "", true)).ToArray();
        return BeszerzesiKerekitesEllenorzo.KeresMagyarazat(ellenorzoSorok, osszegek.Netto.Value, osszegek.Brutto.Value) != null;
    }

    /// <summary>
    /// Builds the line-level plan that pairs NAV rows with the receipt's lines. teljesEgyezes
    /// becomes true only once the totals agree, and tetelek keeps the pair data and any obstacle
    /// text even when null is returned. A null plan with teljesEgyezes true means the totals
    /// matched but a product price was missing or Terv threw.
    /// </summary>
    internal NavMasodikSzintTerv? KeszitMasodikSzintet(NavAutomatikusSzamla nav, BevetelezesListaElem receipt, int forras, out bool teljesEgyezes, out NavAutomatikusTetelParok? tetelek, NavKihagyottTetel[]? kihagyott = null, NavBevetelezesKapcsolat? kapcsolat = null, bool azonosSzam = false)
    {
        // The outputs are reset first, so every early return leaves them false and null.
        teljesEgyezes = false;
        tetelek = null;
        var reszlet = Reszlet(receipt);
        if (reszlet == null || reszlet.Modositva != receipt.Modositva) return null;
        var sorKulcs = (nav.Szamla, nav.Kivonat.KotegIndex, forras);
        if (!navSorok.TryGetValue(sorKulcs, out var kesz))
        {
            var kedvezmenyek = NavBejovoSzamlaOlvaso.OlvasTetelekKedvezmenyeit(nav.Szamla, nav.Kivonat.KotegIndex);
            var kozosKodok = NavBejovoTetelSor.KozosKodok(nav.Szamla.Tetelek);
            kesz = (nav.Szamla.Tetelek.Select(t =>
            {
                var kedv = kedvezmenyek.GetValueOrDefault(t.Sorszam);
                var sor = new NavBejovoTetelSor(t, nav.Szamla.Penznem, _ => { }, kozosKodok) { KedvezmenyOsszeg = kedv.Osszeg, KedvezmenyArany = kedv.Szazalek };
                // The name-derived code for this source is added to the row's barcodes.
                sor.FrissitVonalkodokat(ismertVonalkodok, NevbeliKod(t, forras));
                return sor;
            }).ToArray(), kedvezmenyek);
            navSorok.Add(sorKulcs, kesz);
        }
        var (bal, kedvAdatok) = kesz;
        var jobbSorok = reszlet.Tetelek.ToArray();
        // Receipt lines are passed only for a linked, closed receipt against a historical HUF
        // invoice. A null result means the skip list cannot be applied, so no plan is made.
        var kihagyottIndexek = NavMasodikSzintKezelo.KihagyottIndexek(bal, kihagyott ?? [], kapcsolat != null && receipt.Lezart && NavMasodikSzintKezelo.TortenetiHuf(nav.Szamla) ? jobbSorok : null);
        if (kihagyottIndexek is null) return null;
        // Attaches barcodes and non-empty article numbers to the receipt's product lines. These
        // lines belong to the cached detail, so the values persist for later calls.
        foreach (var sor in jobbSorok.Where(s => s.TermekId > 0))
        {
            sor.NavVonalkodok = vonalkodok.GetValueOrDefault(sor.TermekId) ?? [];
            sor.NavCikkszamok = cikkszamok[(sor.TermekId, forras)].Concat(cikkszamok[(sor.TermekId, null)]).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        // True for a historical HUF invoice whose issue date lies within seven days of the
        // receipt's invoice date. For example, an invoice issued on the 3rd and a receipt dated
        // the 9th are 6 days apart and qualify.
        var azonosElsoSzint = NavMasodikSzintKezelo.TortenetiHuf(nav.Szamla)
            && nav.Szamla.KiallitasDatuma is { } kiallitas && kiallitas != DateTime.MinValue && receipt.SzamlaKelte != DateTime.MinValue
            && Math.Abs((receipt.SzamlaKelte.Date - kiallitas.Date).TotalDays) <= 7;
        // Requires a closed receipt from this source with no skipped rows and equal line counts.
        // It must also be tied to the invoice by a link, the same number, a blank number or an
        // NS-BEV- number.
        var kesobbiTortenetiJavitas = receipt.Lezart && receipt.BeszallitoId == forras && kihagyottIndexek.Length == 0
            && NavMasodikSzintKezelo.TortenetiHuf(nav.Szamla) && bal.Length == jobbSorok.Length
            && (kapcsolat is not null || azonosSzam || string.IsNullOrWhiteSpace(receipt.Szamlaszam) || receipt.Szamlaszam.StartsWith("NS-BEV-", StringComparison.OrdinalIgnoreCase));
        // Considered only when neither the date window nor the number match applies.
        // AzonosBefagyasztottTetelek then compares the frozen lines as multisets.
        var tortenetiTetelazonosak = kesobbiTortenetiJavitas && !azonosElsoSzint && !azonosSzam && AzonosBefagyasztottTetelek(bal, jobbSorok);
        // Allows generic historical codes when every skipped row is a zero header fee and one of
        // the ties holds. With no skipped rows, the All test is true.
        var atalanosTortenetiKodok = receipt.Lezart && receipt.BeszallitoId == forras && kihagyottIndexek.All(i => NavMasodikSzintKezelo.NullaFejlecDij(bal[i].Tetel))
            && (kapcsolat is not null || azonosSzam || azonosElsoSzint || tortenetiTetelazonosak);
        // Skipped indexes reach the pairer only for closed receipts with one of the ties, and the
        // history barcode index reaches it only in the later-correction case.
        var termekek = NavTetelParosito.Egyeztet(nav.Szamla, nav.Kivonat.KotegIndex, bal, jobbSorok, true, true, kapcsolat, (kapcsolat is not null || azonosSzam || atalanosTortenetiKodok) && receipt.Lezart ? kihagyottIndexek : null,
            false, atalanosTortenetiKodok, kesobbiTortenetiJavitas ? tortenetiVonalkodok : null);
        // Without a link or number match, amount-based pairs are dropped unless full or partial
        // historical coverage, or the historical unit-price totals, back them up.
        if (kapcsolat is null && !azonosSzam)
        {
            if (termekek.Any(p => NavMentettKodEgyezes.OsszegAlapuPar(p.Egyezes))
                && !TortenetiTermekLefedes(bal, jobbSorok, termekek, true)
                && !TortenetiTermekLefedes(bal, jobbSorok, termekek, false)
                && !NavMasodikSzintKezelo.TortenetiEgysegarakkalEgyeznekAVegosszegek(nav.Szamla, bal, jobbSorok, kihagyottIndexek, termekek))
                termekek = [.. termekek.Where(p => !NavMentettKodEgyezes.OsszegAlapuPar(p.Egyezes))];
        }
        bool TermekSorEgyezik(NavTetelPar par) => TermekAzonossag(bal[par.Bal], jobbSorok[par.Jobb], par.Egyezes);
        bool MindenTermekLefedve(NavTetelPar[] parok)
        {
            // Coverage needs every receipt product line paired once and every NAV row paired,
            // skipped or recognised as a header fee.
            if (parok.Length == 0 || parok.Select(p => p.Jobb).Distinct().Count() != jobbSorok.Count(r => r.TermekId > 0)) return false;
            var balIndexek = parok.Select(p => p.Bal).ToHashSet();
            return bal.Select((sor, i) => (sor, i)).All(r => balIndexek.Contains(r.i) || kihagyottIndexek.Contains(r.i) || NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(r.sor.Tetel) != null);
        }
        var termerkezetiPotlasok = termekek.Where(p => jobbSorok[p.Jobb].TermekId > 0).ToArray();
        // This flag counts only product and barcode-product pairs. The flag passed next accepts
        // every kind of pair but requires each to pass TermekAzonossag.
        var termerkezetiEgyezes = MindenTermekLefedve(termerkezetiPotlasok.Where(p => p.Egyezes is NavTetelEgyezes.Termek or NavTetelEgyezes.VonalkodTermek).ToArray());
        tetelek = new(bal, jobbSorok, termekek, termerkezetiEgyezes, null, MindenTermekLefedve(termerkezetiPotlasok) && termerkezetiPotlasok.All(TermekSorEgyezik), false, false);
        var teljesPillanatkep = tortenetiTetelazonosak && TeljesTortenetiPillanatkep(tetelek);
        // Identical frozen lines without a full snapshot cannot rely on amount-based pairs. The
        // obstacle text is kept only when a link exists; otherwise tetelek is cleared.
        if (tortenetiTetelazonosak && !teljesPillanatkep && termerkezetiPotlasok.Any(p => NavMentettKodEgyezes.OsszegAlapuPar(p.Egyezes)))
        {
            tetelek = kapcsolat is null
                ? null
                : tetelek with { MasodikSzintAkadaly = "A történeti tételazonosság vagy a termékkódok ellenőrzése nem adott egyértelmű eredményt." };
            return null;
        }
        if (termerkezetiPotlasok.Length > 0)
        {
            // When every product line is paired and verified and the missing-product finder
            // returns entries, the pairs are flagged for product completion.
            if (termerkezetiPotlasok.Length == jobbSorok.Count(r => r.TermekId > 0) && termerkezetiPotlasok.All(TermekSorEgyezik)
                && hianyzoTermekek.Potlandok(tetelek, forras) is { Count: > 0 })
            {
                tetelek = tetelek with { HianyzoTermekPotlas = true };
            }
        }
        var egyeztetesAkadaly = NavMasodikSzintKezelo.Akadaly(nav.Szamla, bal, jobbSorok, termekek, kedvAdatok, true, kihagyottIndexek);
        // With a link and a closed receipt, the total check gets the extra flag.
        if (egyeztetesAkadaly is not null || !NavMasodikSzintKezelo.EgyeznekAVegosszegek(nav.Szamla, bal, jobbSorok, kihagyottIndexek, termekek, kapcsolat is not null && receipt.Lezart))
        {
            // A closed receipt may still pass through the historical tolerance check. Otherwise,
            // the obstacle, or a default totals-mismatch message, is recorded.
            if (!receipt.Lezart || !NavMasodikSzintKezelo.TortenetiToleranciavalEgyezik(nav.Szamla, bal, jobbSorok, termekek, kihagyottIndexek))
            {
                tetelek = tetelek with { MasodikSzintAkadaly = egyeztetesAkadaly ?? "A NAV-végösszeg nem egyezik a bevételezéssel." };
                return null;
            }
        }
        teljesEgyezes = true;
        tetelek = tetelek with { TeljesPenzugyiEgyezes = true };
        // Outside a full snapshot, every product line must exist in the leltar table with a
        // non-null price. If not, null is returned while teljesEgyezes stays true.
        if (!teljesPillanatkep && jobbSorok.Where(s => s.TermekId > 0).Any(s => db.Tables["leltar"].Rows.Find(s.TermekId) is not DataRow termek || termek.Field<decimal?>("ar") is null)) return null;
        // An InvalidOperationException from Terv becomes the obstacle text instead of propagating.
        try
        {
            return NavMasodikSzintKezelo.Terv(forras, receipt.Modositva, bal, jobbSorok, termekek, kihagyottIndexek);
        }
        catch (InvalidOperationException ex)
        {
            tetelek = tetelek with { MasodikSzintAkadaly = ex.Message };
            return null;
        }
    }

    /// <summary>
    /// Compares frozen lines as multisets keyed by upper-cased trimmed name, quantity and unit
    /// price. For example, NAV lines A, A, B against local A, B, B fail on group A (2 versus 1).
    /// Only NAV groups are checked, which is enough because the caller already requires equal line
    /// counts. A NAV line without a quantity or unit price fails the test.
    /// </summary>
    private static bool AzonosBefagyasztottTetelek(NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb)
    {
        var helyi = jobb.GroupBy(s => (Nev: s.TermekNev?.Trim().ToUpperInvariant(), s.Mennyiseg, s.NettoEgysegar)).ToDictionary(g => g.Key, g => g.Count());
        if (bal.All(s => s.Tetel.Mennyiseg is { } && s.Tetel.Egysegar is { }))
            return bal.GroupBy(s => (Nev: s.Tetel.Nev?.Trim().ToUpperInvariant(), s.Tetel.Mennyiseg!.Value, s.Tetel.Egysegar!.Value)).All(g => helyi.GetValueOrDefault(g.Key) == g.Count());
        return false;
    }

    /// <summary>
    /// A full snapshot needs complete product coverage, exactly one pair per line on both sides,
    /// matching frozen data and no barcode or article-number conflict in the history.
    /// </summary>
    private bool TeljesTortenetiPillanatkep(NavAutomatikusTetelParok? tetelek)
    {
        if (!TortenetiTermekLefedes(tetelek, true) || tetelek!.Parok.Count != tetelek.Bal.Length || tetelek.Parok.Count != tetelek.Jobb.Length) return false;
        var cikkszamok = NavTetelParosito.TortenetiCikkszamIndex(tetelek.Jobb);
        return tetelek.Parok.All(p => NavTetelParosito.BefagyasztottTermekAdatokEgyeznek(tetelek.Bal[p.Bal].Tetel, tetelek.Jobb[p.Jobb], false) && NavTetelParosito.TortenetiKodokNemUtkoznek(tetelek.Bal[p.Bal], tetelek.Jobb[p.Jobb], tortenetiVonalkodok, cikkszamok));
    }

    private static bool TortenetiTermekLefedes(NavAutomatikusTetelParok? tetelek, bool teljes)
        => tetelek is not null && TortenetiTermekLefedes(tetelek.Bal, tetelek.Jobb, tetelek.Parok, teljes);

    /// <summary>
    /// Measures product coverage between non-service, non-fee NAV rows and receipt product lines.
    /// Only pairs with an equal positive quantity or a matching named package that also pass
    /// TermekAzonossag count, and at least two of them must be product or barcode-product pairs.
    /// </summary>
    private static bool TortenetiTermekLefedes(NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb, IReadOnlyList<NavTetelPar> parok, bool teljes)
    {
        var navTermekek = bal.Where(s => s.Tetel.Jelleg != "SERVICE" && NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(s.Tetel) == null).ToHashSet();
        var helyiTermekek = jobb.Where(s => s.TermekId > 0).ToArray();
        var termerkezetiParok = parok.Where(p => jobb[p.Jobb].TermekId > 0 && navTermekek.Contains(bal[p.Bal])
            && (bal[p.Bal].Tetel.Mennyiseg is > 0 && bal[p.Bal].Tetel.Mennyiseg == jobb[p.Jobb].Mennyiseg
                || NavMasodikSzintKezelo.MegnevezettCsomagEgyezik(bal[p.Bal].Tetel, jobb[p.Jobb], (bal[p.Bal].KedvezmenyOsszeg, bal[p.Bal].KedvezmenyArany), false))
            && TermekAzonossag(bal[p.Bal], jobb[p.Jobb], p.Egyezes)).ToArray();
        if (termerkezetiParok.Count(p => p.Egyezes is NavTetelEgyezes.Termek or NavTetelEgyezes.VonalkodTermek) < 2)
            return false;
        // marad counts the lines left unpaired on both sides, taking each qualifying pair to use
        // one line from each side. Full coverage needs zero.
        var marad = navTermekek.Count + helyiTermekek.Length - 2 * termerkezetiParok.Length;
        if (teljes) return marad == 0;
        // Partial coverage allows exactly one leftover line, provided the pairs reach 80% of the
        // larger side, the paired nets reach 95% of each side's total, and no amount is negative
        // or missing. Example: 5 NAV rows, 4 product lines and 4 pairs give marad 1, and 4 meets
        // the 4.0 threshold; with a NAV total of 1000, the paired rows need at least 950.
        return marad is 1 && termerkezetiParok.Length >= 0.8m * Math.Max(navTermekek.Count, helyiTermekek.Length)
            && !navTermekek.Any(s => s.Tetel.NettoOsszeg is not decimal osszeg || osszeg < 0)
            && !helyiTermekek.Any(s => s.NettoErtek < 0)
            && termerkezetiParok.Sum(p => bal[p.Bal].Tetel.NettoOsszeg!.Value) is var termekOsszeg
            && navTermekek.Sum(s => s.Tetel.NettoOsszeg!.Value) is var navOsszeg && termekOsszeg >= 0.95m * navOsszeg
            && termerkezetiParok.Sum(p => jobb[p.Jobb].NettoErtek) >= 0.95m * helyiTermekek.Sum(s => s.NettoErtek);
    }

    /// <summary>
    /// Accepts a pair in any of four cases: its match kind is already verified; a price-quantity or
    /// packaging match fits a named package; the unit key and quantity agree and so does the unit
    /// price or net amount; or, as a last resort, the line-level obstacle check finds nothing.
    /// </summary>
    private static bool TermekAzonossag(NavBejovoTetelSor navSor, BevetelezesTetelElem helyiSor, NavTetelEgyezes egyezes)
    {
        if (NavMentettKodEgyezes.EllenorzottTermekPar(egyezes)) return true;
        bool atalanosAdat() => egyezes is NavTetelEgyezes.ArMennyiseg or NavTetelEgyezes.Kiszereles;
        if (atalanosAdat() && NavMasodikSzintKezelo.MegnevezettCsomagEgyezik(navSor.Tetel, helyiSor, (navSor.KedvezmenyOsszeg, navSor.KedvezmenyArany), false)) return true;
        // An empty unit key never counts as agreement.
        var egyseg = NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(navSor.Mertekegyseg);
        if (egyseg.Length > 0 && egyseg == NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(helyiSor.Me) && navSor.Tetel.Mennyiseg == helyiSor.Mennyiseg &&
            (navSor.Tetel.Egysegar == helyiSor.NettoEgysegar || navSor.Tetel.NettoOsszeg == helyiSor.NettoErtek))
            return true;
        return NavMasodikSzintKezelo.TetelAkadaly(navSor, helyiSor, egyezes, new(navSor.KedvezmenyOsszeg, navSor.KedvezmenyArany), false, null, null, false, null) is null;
    }

    private BevetelezesListaElem? Reszlet(BevetelezesListaElem receipt)
    {
        // Staleness is the caller's check: the cached detail is not rebuilt when Modositva
        // changes.
        if (!reszletek.TryGetValue(receipt.BevetelezesId, out var elem))
            reszletek[receipt.BevetelezesId] = elem = BevetelezesListaKezelo.KeszitReszletet(db, receipt.BevetelezesId, false);
        return elem;
    }

    /// <summary>
    /// Looks for an article number written at the start of a NAV line's displayed name. This
    /// applies only to lines that carry no identifier code of their own.
    /// </summary>
    private string? NevbeliKod(NavBejovoTetel tetel, int forras)
    {
        if (tetel.SajatKodok.Any(NavBejovoTetelSor.AzonositoKod)) return null;
        // Takes numbers that are generic or belong to this source and pass AzonositoKod, sorts
        // them longest first and caches the list per source.
        var kodok = forrasKodok.TryGetValue(forras, out var kesz) ? kesz : forrasKodok[forras] =
            cikkszamok.Where(g => !g.Key.BeszallitoId.HasValue || g.Key.BeszallitoId == forras)
                .SelectMany(g => g).Where(NavBejovoTetelSor.AzonositoKod).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(k => k.Length).ToArray();
        var nev = NavBejovoTetelSor.NevetMegjelenit(tetel.Nev).TrimStart();
        // The code must be followed by the end of the name, whitespace or a colon. With the codes
        // AB12 and AB1, the name "AB12: x" returns AB12, while "AB123 x" returns null because both
        // codes are followed by a digit.
        return kodok.FirstOrDefault(k => nev.StartsWith(k, StringComparison.OrdinalIgnoreCase)
            && (nev.Length == k.Length || char.IsWhiteSpace(nev[k.Length]) || nev[k.Length] == ':'));
    }

    /// <summary>Egy NAV-számla bevételezési párjelöltjei: a NAV-beszállítóhoz egyértelműen kötött beszerzési forrás
    /// azonos keltű és végösszegű (vagy azonos számlaszámú, vagy már kapcsolt) bevételezései a második szintű
    /// (tételes) tervvel, ha az elkészíthető; a forrás nélküli történeti bevételezések; és a több bevételezésre
    /// megosztott számla.</summary>
    internal IEnumerable<NavAutomatikusParJavaslat> Jeloltek(NavAutomatikusSzamla nav, IEnumerable<BevetelezesListaElem> bevetelezesek,
        NavBevetelezesKapcsolatok? kapcsolatok)
    {
        // Cost invoices get no candidates.
        if (nav.Koltseg) yield break;
        var navKulcs = NavBejovoTarolo.SzamlaKulcs(nav.Kivonat);
        var link = kapcsolatok?.Kapcsolatok.FirstOrDefault(k => k.NavSzamlaKulcs == navKulcs);
        // Receipts linked to other invoices and invalidated receipts are excluded.
        var foglalt = kapcsolatok?.Kapcsolatok.Where(k => k.NavSzamlaKulcs != navKulcs).Select(k => k.BevetelezesId).ToHashSet() ?? [];
        var receipts = bevetelezesek.Where(b => b is { Ervenytelenitve: false } && !foglalt.Contains(b.BevetelezesId)).ToArray();
        var forrasok = BeszerzesiForrasAdoszamKezelo.Keres(db, nav.Szamla.BeszallitoAzonositoAdoszam ?? "");
        // If the supplier tax number gives zero or several sources, nothing is yielded.
        if (forrasok.Count != 1) yield break;
        var forras = forrasok[0];
        foreach (var receipt in receipts)
        {
            // Receipts without a supplier take only the historical path.
            if (receipt.BeszallitoId is null)
            {
                if (TortenetiForrasNelkul(nav, receipt, forras) is { } torteneti) yield return torteneti;
                continue;
            }
            if (receipt.BeszallitoId != forras) continue;
            var azonosSzam = !string.IsNullOrWhiteSpace(receipt.Szamlaszam) && string.Equals(receipt.Szamlaszam.Trim(),
                nav.Szamla.Bizonylatszam.Trim(), StringComparison.OrdinalIgnoreCase);
            var kapcsolat = link?.BevetelezesId == receipt.BevetelezesId ? link : null;
            var fejlec = AzonosFejlec(nav.Szamla, receipt, forras);
            // A receipt is proposed only if it has matching header data, the same invoice number
            // or an existing link.
            if (!fejlec && !azonosSzam && kapcsolat is null) continue;
            var terv = KeszitMasodikSzintet(nav, receipt, forras, out _, out var tetelek, kapcsolat?.KihagyottTetelek, kapcsolat, azonosSzam);
            // The proposal is returned even when the plan is null. Number or link evidence
            // outranks a header-only match in Egyertelmu.
            yield return new NavAutomatikusParJavaslat(nav, receipt, forras, terv!, tetelek, fejlec)
            {
                BizonyitekPrioritas = azonosSzam || kapcsolat is not null ? 2 : 1
            };
        }
        // Only receipts from this source dated on the issue day are offered to the split check.
        // The split proposal names the first receipt and carries the whole list.
        var megosztott = MegosztottBevetelezesek(nav, forras,
            [.. receipts.Where(r => AzonosNapEsForras(nav.Szamla, r, forras))]);
        if (megosztott.Length > 0)
            yield return new NavAutomatikusParJavaslat(nav, megosztott[0], forras, null!, null, false, megosztott);
    }

    /// <summary>
    /// Take(2) stops counting after two. The candidate itself is in the sequence, so true means it
    /// has no rival at equal or higher priority.
    /// </summary>
    internal static bool EgyetlenJelolt(IEnumerable<NavAutomatikusParJavaslat> jeloltek, int prioritas)
        => jeloltek.Where(j => j.BizonyitekPrioritas >= prioritas).Take(2).Count() == 1;
}
