/*
 * Takes the data of the selected NAV invoice over into a copy of the current receipt correction.
 * It fills in the header, adds recognised header fees as incidental costs, updates rows already
 * paired to products and adds rows for unpaired NAV lines that match exactly one product. Per-line
 * failures are collected as skip messages and do not stop the run. A copy is changed only when
 * something really differs, and only then does it replace the current correction, become a draft
 * and refresh the item list. The other helpers find those unpaired lines and look up earlier NAV
 * names for the name-pattern search.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    public partial class NavBejovoSzamlakNezet : UserControl
    {
        /// <summary>Közvetlenül felviszi a NAV tételeit és számlafejét, termékazonosítókra épülő párosítással.</summary>
        internal void AtveszNavAdatokat(out string kimaradt)
        {
            EllenorizAdatbazisCseret(false);
            // An obstacle message from the correction check is thrown as is, so nothing is taken
            // over while a correction cannot be edited.
            if (BevetelezesJavitasiAkadaly() is { } akadaly) throw new InvalidOperationException(akadaly);
            kimaradt = "";
            var (bal, jobb) = Tetelsorok();
            var elsoSzint = AktivElsoSzint();
            var keziDijak = elsoSzint?.KeziDijTetelek;
            var hianyzoFelvitel = FelismertHianyzoTermekek(bal, jobb);
            // Returns early with an empty skip text when there is nothing to take over: no active
            // pair, no pair pointing at an existing receipt row, no recognised missing product and
            // no NAV line that counts as a header fee.
            if (!JavitasAktivParhozTartozik() && !tetelParok.Any(p => p.Jobb < jobb.Length) &&
                hianyzoFelvitel.Length == 0 &&
                !bal.Any(r => NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(r.Tetel, keziDijak) is not null))
                return;
            // The selected list item must exist here; the timestamp check below rejects a receipt
            // changed since it was listed.
            var kivalasztottSor = (NavBevetelezesListaSor)bevetelezesLista.SelectedItem!;
            var kivalasztottMetaadat = BevetelezesListaKezelo.KeszitMetaadatot(adatbazis, kivalasztottSor.BevetelezesId);
            if (kivalasztottMetaadat?.Modositva != kivalasztottSor.Bizonylat.Modositva)
                throw new InvalidOperationException("A bevételezés időközben megváltozott. Válaszd ki újra.");
            // All edits go to a copy, so the loaded correction stays intact for the change checks
            // at the end.
            var forras = BetoltJavitast(kivalasztottMetaadat, false, true)!;
            var javitas = MasolJavitast(forras);
            var mk = javitas.Adatok;
            // The header gets the selected supplier, the NAV invoice number and issue date when
            // present, and totals recomputed from the NAV invoice.
            mk.BeszallitoId = bevetelezesTetelForras;
            if (!string.IsNullOrWhiteSpace(szamla.Bizonylatszam)) mk.Szamlaszam = szamla.Bizonylatszam;
            if (szamla.KiallitasDatuma is { } kelt) mk.SzamlaKelte = kelt.Date;
            mk.SzamlaVegosszegek = this.NavSzamlaVegosszegek(mk);
            // If the header check says items cannot be recorded yet, its message is thrown before
            // any row is touched.
            var fejErtekeles = BevetelezesFejlecEllenorzesKezelo.Ellenoriz(adatbazis, mk);
            if (!fejErtekeles.TetelFelviheto)
                throw new InvalidOperationException(fejErtekeles.Uzenet);
            var sikeres = 0;
            var kimaradtak = new List<string>();
            // Only pairs whose receipt row exists and has a product (TermekId > 0) are treated as
            // product pairs; the other pairs go through the header-fee path.
            var termekkentParok = tetelParok
                .Where(p => p.Jobb < jobb.Length && jobb[p.Jobb].TermekId > 0)
                .ToArray();
            var termekkentParositottSorok = termekkentParok.Select(p => p.Jobb).ToHashSet();
            // Source keys already used for advance deductions, saved or pending, are excluded from
            // the uncertain sources below.
            var fejlecElolegKulcsok = mk.MentettJarulekosKoltsegek.ElolegLevonasok
                .Concat(mk.JarulekosKoltsegek.ElolegLevonasok).Select(e => e.Kulcs)
                .ToHashSet(StringComparer.Ordinal);
            // Receipt rows without a product but with a NAV source key, grouped by that key, are
            // fees recorded earlier; a NAV fee line whose key is among them is compared, not added
            // again.
            var bizonytalanForrasok = jobb
                .Where(r => r.TermekId <= 0 && !string.IsNullOrWhiteSpace(r.NavForrasKulcs) &&
                            !fejlecElolegKulcsok.Contains(r.NavForrasKulcs))
                .ToLookup(r => r.NavForrasKulcs!, StringComparer.Ordinal);
            var fejlecDijJelolt = new List<NavBejovoTetel>();
            var kotegIndex = KivalasztottKotegIndex;
            // Lines skipped at the first level are left out of fee detection too.
            var kihagyottSorszamok = elsoSzint?.KihagyottTetelek.Select(t => t.Sorszam).ToHashSet() ?? [];
            // A NAV line is a fee candidate only if it is not skipped and not paired to a product
            // row.
            foreach (var tetel in bal.Where((r, i) =>
                             !kihagyottSorszamok.Contains(r.Tetel.Sorszam) &&
                             !tetelParok.Any(p => p.Bal == i && termekkentParositottSorok.Contains(p.Jobb)))
                         .Select(r => r.Tetel))
            {
                if (NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(tetel, keziDijak) is null) continue;
                var forraskulcs = NavBevetelezesKoltsegPotlasKezelo.ForrasKulcs(szamla, tetel.Sorszam, kotegIndex);
                // A new key makes the line a candidate. A known key with no matching fee is
                // reported as differing. A matching fee needs no action.
                if (!bizonytalanForrasok.Contains(forraskulcs))
                    fejlecDijJelolt.Add(tetel);
                else if (!bizonytalanForrasok[forraskulcs].Any(r => NavBevetelezesKoltsegPotlasKezelo.AzonosDij(tetel, r, keziDijak)))
                    kimaradtak.Add($"{tetel.Sorszam}. {tetel.Nev}: eltér a korábban rögzített díjtól.");
            }
            // Candidate fees are merged into the incidental costs, and any problem is appended to
            // the same skip list.
            mk.JarulekosKoltsegek = NavBevetelezesKoltsegPotlasKezelo.AtveszFejlecDijakat(
                szamla, fejlecDijJelolt, mk.JarulekosKoltsegek, kimaradtak, kotegIndex, keziDijak);

            foreach (var par in termekkentParok.Where(p => p.Bal >= 0 && p.Jobb >= 0))
            {
                var napi = bal[par.Bal];
                try
                {
                    // Finds the correction row for the receipt item and, where one exists, the id
                    // of the earlier row it replaces.
                    var (sor, elozoId) = KeresBevetelezesiJavitasiSort(javitas, jobb[par.Jobb], false);
                    var mentetlen = jobb[par.Jobb].NavMentetlen;
                    var ervenyesForras = BevetelezesNavForras.Ervenyes(sor);
                    // For an unsaved NAV row that already has a valid source or a manual
                    // correction, only the stored NAV name is refreshed, and only when the bound
                    // source still matches this invoice line.
                    if (mentetlen && (ervenyesForras is not null || javitas.KezzelJavitottPotlasok.Contains(napi.Tetel.Sorszam)))
                    {
                        var navNev = NavBevetelezesTermekPotlasKezelo.MentendoNavNev(napi.Tetel);
                        if (ervenyesForras is not null && ervenyesForras.NavNev != navNev &&
                            NavMentettForrasParosito.KotottForrasEgyezik(ervenyesForras.Kulcs, szamla, napi.Tetel.Sorszam,
                                kotegIndex, ervenyesForras.TermekId))
                        {
                            BevetelezesNavForras.Ir(sor, ervenyesForras with { NavNev = navNev });
                            sikeres++;
                        }
                        continue;
                    }
                    // The product is read again from the stock table, so a product deleted since
                    // pairing is skipped with a message.
                    var termek = adatbazis.Tables["leltar"]!.Rows.Find(jobb[par.Jobb].TermekId)
                        ?? throw new InvalidOperationException("A termék már nem található a terméktörzsben.");
                    var kedvezmeny = NavTetelKedvezmenye(napi.Tetel.Sorszam);
                    var szabaly = AtveteliCsomagvaltas(napi, sor, termek, kedvezmeny);
                    // The new row is built in a clone of the item table, so the real worksheet is
                    // untouched until the values are copied over below.
                    using var ideiglenesTabla = mk.TetelTabla.Clone();
                    var ideiglenes = new BevetelezesiMunkalapAdatok(ideiglenesTabla)
                    {
                        Lezart = mk.Lezart,
                        BevetelezesId = mk.BevetelezesId
                    };
                    var tetel = napi.Tetel;
                    var egysegOszlop = "Mértékegység";
                    // With no package rule and the same package unit, missing NAV quantity or
                    // price is filled from the existing row. Example: NAV gives quantity 5 but no
                    // unit price, so the row's net price is kept and the discount is dropped.
                    if (szabaly is null && CsomagEgyseg(tetel.Mertekegyseg) == CsomagEgyseg(sor.Field<string>(egysegOszlop)))
                    {
                        if (!tetel.Egysegar.HasValue) kedvezmeny = null;
                        tetel = tetel with
                        {
                            Mennyiseg = tetel.Mennyiseg ?? sor.Field<decimal?>(BevetelezesiMennyisegOszlop),
                            Egysegar = tetel.Egysegar ?? sor.Field<decimal?>(BevetelezesiNettoArOszlop)
                        };
                    }
                    // VAT and the FAD flag come from the existing row, and the source key is the
                    // one preserved for this invoice line and product.
                    var uj = NavBevetelezesTermekPotlasKezelo.Elokeszit(ideiglenes, termek, tetel, szabaly, kedvezmeny, true,
                        (sor.Field<decimal>("Áfa"), sor.Field<bool>("FAD")),
                        NavMentettForrasParosito.MegorzottForrasKulcs(szamla, napi.Tetel.Sorszam, kotegIndex,
                            jobb[par.Jobb].TermekId, ervenyesForras?.Kulcs));
                    // A unit change in the product data since recording is refused rather than
                    // rewriting the quantities in another unit.
                    if (CsomagEgyseg(sor.Field<string>(egysegOszlop)) != CsomagEgyseg(uj.Field<string>(egysegOszlop)))
                        throw new InvalidOperationException("A bevételezett és a jelenlegi törzsbeli mértékegység eltér.");
                    var ujCsomag = BevetelezesCsomagAdatok.Olvas(uj);
                    var regiCsomag = BevetelezesCsomagAdatok.Olvas(sor);
                    // The old package identifier is carried over, so only real package changes
                    // count as a difference.
                    if (ujCsomag is not null && regiCsomag is not null)
                        ujCsomag = ujCsomag with { Azonosito = regiCsomag.Azonosito };
                    var mezok = new[] { BevetelezesiMennyisegOszlop, BevetelezesiNettoArOszlop, "Áfa", "FAD" };
                    var ertekValtozott = mezok.Any(mezo => !Equals(sor[mezo], uj[mezo]));
                    // Unsaved rows are not overwritten when the values or the package would
                    // change.
                    if (mentetlen && (ertekValtozott || ujCsomag != regiCsomag))
                        continue;
                    // The new source keeps the binding origin of the valid source and carries the
                    // new package.
                    var ujForras = BevetelezesNavForras.Olvas(uj, DataRowVersion.Default)?.MegorziKotesEredetet(ervenyesForras);
                    if (ujForras is not null)
                        ujForras = ujForras with { Csomag = ujCsomag };
                    // A row whose values, package and source all equal the current ones is left as
                    // it is and is not counted.
                    if (!ertekValtozott && (ujCsomag is null || ujCsomag == regiCsomag) &&
                        ujForras == (ervenyesForras ?? BevetelezesNavForras.Olvas(sor, DataRowVersion.Default)))
                        continue;
                    // The copy, the package, the source and the derived values are written in one
                    // edit. On error the edit is cancelled and the exception rethrown, so no
                    // half-updated row remains and the line lands in the skip list.
                    sor.BeginEdit();
                    try
                    {
                        foreach (var mezo in mezok)
                            sor[mezo] = uj[mezo];
                        BevetelezesCsomagAdatok.Ir(sor, ujCsomag);
                        BevetelezesNavForras.Ir(sor, ujForras);
                        MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(sor);
                        sor.EndEdit();
                    }
                    catch
                    {
                        sor.CancelEdit();
                        throw;
                    }
                    // A replacing row is registered under the id it replaces; otherwise the line
                    // no longer counts as manually corrected.
                    if (elozoId >= 0)
                        javitas.AtvaltottSorok[elozoId] = sor;
                    else
                        javitas.KezzelJavitottPotlasok.Remove(napi.Tetel.Sorszam);
                    sikeres++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
                {
                    // Only these exception types become skip messages; any other exception leaves
                    // the method.
                    kimaradtak.Add($"{napi.Tetel.Sorszam}. {napi.Tetel.Nev}: {ex.Message}");
                }
            }

            // The flag is true when the product was found by NAV-name pattern rather than by
            // product code.
            foreach (var (napi, uresHely, terraszTemplom) in hianyzoFelvitel)
            {
                try
                {
                    var szabaly = KeresCsomagSzabalyt(this.CsomagSzabalyKulcs(napi, uresHely));
                    // Pattern-found rows get a key that includes the product's azonosito;
                    // code-found rows get the plain NAV source key.
                    var forraskulcs = terraszTemplom
                        ? NavMentettForrasParosito.MintaForrasKulcs(
                            szamla, napi.Tetel.Sorszam, kotegIndex, uresHely.Field<int>("azonosito"))
                        : NavBevetelezesKoltsegPotlasKezelo.ForrasKulcs(szamla, napi.Tetel.Sorszam, kotegIndex);
                    // Unlike the update path, the row is prepared directly on the worksheet data
                    // with the product row found for the NAV line.
                    var sor = NavBevetelezesTermekPotlasKezelo.Elokeszit(
                        mk, uresHely, napi.Tetel, szabaly, NavTetelKedvezmenye(napi.Tetel.Sorszam), true, null, forraskulcs);
                    // A pattern-found row without a valid source is dropped instead of being added
                    // unbound.
                    if (terraszTemplom && BevetelezesNavForras.Ervenyes(sor) is null)
                        continue;
                    mk.TetelTabla.Rows.Add(sor);
                    // Registering the supplement by NAV line number keeps later passes from
                    // offering the same line again.
                    javitas.Potlasok.Add(napi.Tetel.Sorszam, sor);
                    sikeres++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
                {
                    kimaradtak.Add($"{napi.Tetel.Sorszam}. {napi.Tetel.Nev}: {ex.Message}");
                }
            }

            // At most 8 messages are shown. Example: 11 skipped lines give 8 lines plus "… és
            // további 3 tétel."
            kimaradt = string.Join("\n", kimaradtak.Take(8)) + (kimaradtak.Count > 8 ? $"\n… és további {kimaradtak.Count - 8} tétel." : "");
            // Header changes are measured against the loaded correction, not against the copy.
            var fejChanged = !string.Equals(mk.Szamlaszam, forras.Adatok.Szamlaszam, StringComparison.Ordinal)
                            || mk.SzamlaKelte != forras.Adatok.SzamlaKelte
                            || mk.BeszallitoId != forras.Adatok.BeszallitoId
                            || mk.SzamlaVegosszegek != forras.Adatok.SzamlaVegosszegek;
            // With no successful row and unchanged costs, the copy is discarded when the header
            // did not change either, or when there is no active pair and not every NAV line is
            // paired.
            if (sikeres == 0 && mk.JarulekosKoltsegek == forras.Adatok.JarulekosKoltsegek &&
                (!fejChanged || (!JavitasAktivParhozTartozik() && tetelParok.Count != bal.Length))) return;
            // Computed against the loaded correction before the copy becomes the current one, so a
            // pending automatic draft save is rescheduled.
            bool voltAutomatikusPiszkozat = automatikusMentesVisszatoltesbol && ReferenceEquals(automatikusanMentendoJavitas, forras)
                && ReferenceEquals(automatikusMentesAdatbazis, adatbazis);
            termekJavitas = javitas;
            ValtozottJavitasiPiszkozat(false);
            if (voltAutomatikusPiszkozat) UtemezAutomatikusJavitasMentest(true);
            FrissitBevetelezesTeteleket();
            allapotSzoveg.Text = $"NAV-adatok átvéve: számlafejléc, felismert járulékos költségek és {sikeres} frissített vagy pótolt terméktétel. A módosítások piszkozatként megmaradnak.";
        }

        /// <summary>A párosítatlan NAV-sorok közül azok, amelyekhez a törzsben egyértelműen található termék.</summary>
        private ValueTuple<NavBejovoTetelSor, DataRow, bool>[] FelismertHianyzoTermekek(NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb)
        {
            // Without a supplier selected as item source there is nothing to match against, so the
            // result is empty.
            if (bevetelezesTetelForras is not { } forrasId) return [];
            var parositottBal = MegjelenitesiTetelParok(bal, jobb).Select(p => p.Bal).ToHashSet();
            var parositottJobb = tetelParok.Select(p => p.Jobb).ToHashSet();
            // Products already on the receipt as unpaired rows that are not NAV supplements; a
            // match to one of them is dropped to avoid a second row.
            var marTermek = jobb.Where((r, i) => !r.NavPotoltSorszam.HasValue
                                                 && !parositottJobb.Contains(i))
                .Select(r => r.TermekId).ToHashSet();
            // NAV line numbers already supplemented are not offered again.
            var marPotolt = jobb.Where(r => r.NavPotoltSorszam.HasValue)
                .Select(r => r.NavPotoltSorszam!.Value).ToHashSet();
            var elsoSzint = AktivElsoSzint();
            var kihagyott = elsoSzint?.KihagyottTetelek.Select(t => t.Sorszam).ToHashSet() ?? [];
            // Automatic-takeover exclusions by line number; duplicate line numbers would make
            // ToDictionary throw.
            var automatikusKizaras = (elsoSzint?.AutomatikusAtvetelKizarasok ?? Array.Empty<NavKihagyottTetel>())
                .ToDictionary(t => t.Sorszam);
            var talalatok = new List<ValueTuple<NavBejovoTetelSor, DataRow, bool>>();
            Func<NavBejovoTetelSor, IReadOnlyList<DataRow>>? keresNavNevMinta = null;

            // Candidates are unpaired, not supplemented, not skipped at first level or in the
            // correction, not a SERVICE line and not a header fee.
            foreach (var r in bal.Where((r, i) => !parositottBal.Contains(i) && !marPotolt.Contains(r.Tetel.Sorszam)
                                                 && !kihagyott.Contains(r.Tetel.Sorszam)
                                                 && termekJavitas?.KihagyottNavSorok.Contains(r.Tetel.Sorszam) is not true
                                                 && r.Tetel.Jelleg != "SERVICE"
                                                 && AktivFejlecDijTipusa(r.Tetel) is null))
            {
                // An exclusion holds only while the line's skip record still equals the stored
                // one; a changed line is considered again.
                if (automatikusKizaras.TryGetValue(r.Tetel.Sorszam, out var elozoKizaras)
                    && elozoKizaras == NavMasodikSzintKezelo.Kihagyas(r.Tetel)) continue;
                // A product is taken by code only if exactly one product owns the code; two or
                // more owners leave the line unmatched.
                var talaltak = NavBejovoTermekFelvitel.KodTulajdonosok(adatbazis, r, forrasId);
                var tulajdonos = talaltak.Length == 1 ? talaltak[0] : null;
                // The name-pattern search is used only when no code matched, in single-list mode
                // with an open receipt selected, and it is built at most once per call.
                if (talaltak.Length == 0 && EgylistasNavBevetelezes && NyitottBevetelezesKijelolve)
                {
                    keresNavNevMinta ??= NavNevMintaKereses(bal, jobb, forrasId, true);
                    var talalt = keresNavNevMinta(r);
                    if (talalt.Count == 1) tulajdonos = talalt[0];
                }
                // The third tuple value marks a match found by name pattern.
                if (tulajdonos is not null && !marTermek.Contains(tulajdonos.Field<int>("azonosito")))
                    talalatok.Add(new(r, tulajdonos, talaltak.Length == 0));
            }
            return talalatok.ToArray();
        }

        private Func<NavBejovoTetelSor, IReadOnlyList<DataRow>> NavNevMintaKereses(
            NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb, int forrasId, bool csakPontosMeret)
        {
            // Current examples are the pairs of this invoice whose receipt row is bound by hand,
            // as NAV name and product name.
            var aktualis = NavMentettForrasParosito.Kiegeszit(
                szamla, KivalasztottKotegIndex, bal, jobb, [], false)
                .Where(p => NavMentettForrasParosito.KezzelKotottForras(jobb[p.Jobb].NavForrasKulcs, jobb[p.Jobb].TermekId))
                .Select(p => (bal[p.Bal].Tetel.Nev, jobb[p.Jobb].TermekNev)).ToArray();
            // Saved patterns are loaded only if a search asks for them, at most once for the
            // returned function.
            var elozo = new Lazy<(string Nav, string Termek)[]>(() =>
                NavTermekNevMintak.MentettMintak(
                    adatbazis, forrasId, MentettNavNevekKeresese()).ToArray());
            // Each call searches the stock table by the line's NAV name, using current examples
            // first and saved ones on demand.
            return nav => NavTermekNevMintak.Keres(nav.Tetel.Nev,
                adatbazis.Tables["leltar"]!, aktualis, () => elozo.Value, csakPontosMeret);
        }

        /// <summary>Csak az egy NAV-számlát képviselő bizonylatok között közvetít elődöket, a hosszú visszamenőleges lekérdezés minden új számlánál olcsó maradjon.</summary>
        private Func<int, int, string, string>? MentettNavNevekKeresese()
        {
            // Returns null when the storage or the links are unavailable, which leaves the
            // saved-pattern lookup without a name source.
            if (tarolo is null || kapcsolatok is null) return null;
            // A receipt can be linked to several NAV invoice keys; each is tried in turn.
            var kapcsoltSzamlak = kapcsolatok.Kapcsolatok
                .ToLookup(k => k.BevetelezesId, k => k.NavSzamlaKulcs);
            // Extracts are loaded lazily through MegorzesLofogo.Kezel, with an empty lookup as the
            // alternative value.
            var kivonatok = new Lazy<ILookup<string, NavSzamlaKivonat>>(() => MegorzesLofogo.Kezel(() =>
                tarolo.Betolt().Kivonatok.Select(NavBejovoTarolo.Kivonat).ToLookup(NavBejovoTarolo.SzamlaKulcs),
                Array.Empty<NavSzamlaKivonat>().ToLookup(_ => "")));
            // Invoice details are cached per extract, including a null result, so each invoice is
            // fetched at most once per returned function.
            var szamlak = new Dictionary<NavSzamlaKivonat, NavBejovoSzamla?>();
            // A mentett tételforrás kulcsa: kézi kötésnél a termék előtagja + a NAV-tétel forráskulcsa.
            return (bevetelezesId, termekId, azonosito) =>
            {
                // An empty string means no earlier NAV name was found.
                if (!kapcsoltSzamlak.Contains(bevetelezesId)) return "";
                foreach (var kulcs in kapcsoltSzamlak[bevetelezesId])
                {
                    if (!kivonatok.Value.Contains(kulcs)) continue;
                    // Only the first extract under a key is used.
                    var kivonat = kivonatok.Value[kulcs].First();
                    if (!szamlak.TryGetValue(kivonat, out var szamlaAdat))
                    {
                        szamlaAdat = MegorzesLofogo.Kezel(
                            () => tarolo.VanReszlet(kivonat) ? tarolo.Reszlet(kivonat) : null, (NavBejovoSzamla?)null);
                        szamlak[kivonat] = szamlaAdat;
                    }
                    // The item is found by rebuilding its manual source key for the given product
                    // and comparing it to the stored key.
                    var tetel = szamlaAdat?.Tetelek.FirstOrDefault(t => azonosito == NavMentettForrasParosito.KeziForrasKulcs(
                        szamlaAdat, t.Sorszam, kivonat.KotegIndex, termekId));
                    if (tetel is not null) return tetel.Nev;
                }
                return "";
            };
        }

        private void ArazasKapcsolo_Click(object sender, RoutedEventArgs e)
        {
            // The pricing focus is scheduled rather than moved at once.
            UtemezArazasiFokuszt();
        }

        private static bool ArazhatoSor(BevetelezesTetelElem? sor)
        {
            // A row can be priced only if it has a product and is neither a missing-product row
            // nor an empty slot.
            return sor is not null && sor.TermekId > 0 && !sor.NavHianyzoTermek && !sor.NavUresHely;
        }
    }
}
