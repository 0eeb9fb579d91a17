/*
 * Builds list entries for goods-receipt documents from a DataSet, reading headers from
 * "bevetelezesek", item rows from "bevetelezes_tetelek" and supplier names from "beszallitok".
 * Every entry point goes through the private KeszitListat overload. It first collects the
 * surviving header rows and splits their ids into closed and set-aside groups. Set-aside documents
 * are then totalled from the editable item rows. Closed documents are totalled from frozen
 * snapshots, falling back to merged transaction rows when no snapshot exists. KeszitTermekListat
 * reuses that list and keeps only documents that contain a given product, checking the same two
 * groups in the same way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR_WPF;

/// <summary>
/// A bevételezés fejléc- és tételadatainak olvasási és aggregálási műveletei.
/// </summary>
internal static class BevetelezesListaKezelo
{
    /// <summary>
    /// Returns both closed and set-aside documents with counts and gross totals only; Tetelek stays
    /// empty because details are not requested.
    /// </summary>
    internal static List<BevetelezesListaElem> KeszitListat(DataSet adatbazis)
        => KeszitListat(adatbazis, false, null);

    /// <summary>
    /// A set-aside document matches through its current item rows. A closed one matches through the
    /// snapshot product lookup or, when it has no snapshot, through its transaction rows. Filtering
    /// with Where keeps the ordering of KeszitListat.
    /// </summary>
    internal static List<BevetelezesListaElem> KeszitTermekListat(DataSet adatbazis, int termekId)
    {
        List<BevetelezesListaElem> adatok = KeszitListat(adatbazis);
        // With no documents there is nothing to match, so the snapshot and transaction lookups are
        // skipped.
        if (adatok.Count == 0) return adatok;
        HashSet<int> lezartAzonositok = adatok.Where(e => e.Lezart).Select(e => e.BevetelezesId).ToHashSet();
        HashSet<int> felretettAzonositok = adatok.Where(e => !e.Lezart).Select(e => e.BevetelezesId).ToHashSet();
        // The snapshot totals are used only to find which closed ids lack a snapshot (nincsSnap
        // below); the totals themselves are ignored here.
        Dictionary<int, (int Tetelszam, decimal BruttoOsszeg)> snap =
            LELTAR.Shared.BizonylatPillanatkepIro.BefagyasztottOsszegzesek(
                adatbazis, "bevetelezes", lezartAzonositok);
        HashSet<int> egyezo = LELTAR.Shared.BizonylatPillanatkepIro.BefagyasztottTermekBizonylatok(
            adatbazis, "bevetelezes", lezartAzonositok, termekId);
        // Only set-aside ids are accepted in this loop, so an item row still attached to a closed
        // document does not make it match.
        if (adatbazis.Tables["bevetelezes_tetelek"] is { } tts)
        {
            foreach (DataRow t in tts.Rows)
            {
                // Deleted rows must be skipped because reading their fields throws, and null ids
                // are checked before Convert.ToInt32, which would fail on DBNull.
                if (t.RowState != DataRowState.Deleted
                    && !t.IsNull("termek_id") && !t.IsNull("bevetelezes_id")
                    && Convert.ToInt32(t["termek_id"]) == termekId
                    && felretettAzonositok.Contains(Convert.ToInt32(t["bevetelezes_id"])))
                {
                    egyezo.Add(Convert.ToInt32(t["bevetelezes_id"]));
                }
            }
        }
        // Closed documents without a frozen snapshot fall back to their transaction rows,
        // mirroring KeszitLezartOsszegzesIndexet.
        HashSet<int> nincsSnap = lezartAzonositok.Where(id => !snap.ContainsKey(id)).ToHashSet();
        Dictionary<int, List<DataRow>> index =
            LELTAR.Shared.BizonylatPillanatkepIro.BizonylatTranzakcioIndex(
                adatbazis, "bevetelezes", nincsSnap);
        foreach (KeyValuePair<int, List<DataRow>> jelentkezo in index)
        {
            // One transaction row carrying the product id is enough for the whole document to
            // match.
            if (jelentkezo.Value.Any(r => !r.IsNull("termek_id") && Convert.ToInt32(r["termek_id"]) == termekId))
                egyezo.Add(jelentkezo.Key);
        }
        return adatok.Where(e => egyezo.Contains(e.BevetelezesId)).ToList();
    }

    /// <summary>
    /// Closed headers are dropped during the header pass, so their summaries are never computed.
    /// </summary>
    internal static List<BevetelezesListaElem> KeszitFelretettListat(DataSet adatbazis)
        => KeszitListat(adatbazis, true, null);

    /// <summary>
    /// Egy bevételezés fejléc-szintű metaadatait adja vissza, tételek nélkül.
    /// <see langword="null"/>, ha az azonosító nem szerepel a táblában.
    /// </summary>
    internal static BevetelezesListaElem KeszitMetaadatot(DataSet adatbazis, int id)
    {
        // With an id filter the list holds one entry per header row with that id; SingleOrDefault
        // returns null for none and throws if two header rows share the id.
        return KeszitListat(adatbazis, false, id).SingleOrDefault();
    }

    /// <summary>
    /// A <see cref="KeszitMetaadatot"/> tételekkel kiegészített változata; kérésre a
    /// tételekhez a termékek eredeti cikkszámait is csatolja.
    /// </summary>
    internal static BevetelezesListaElem KeszitReszletet(DataSet adatbazis, int id, bool cikkszamokkal = true)
    {
        // Requesting details makes both summary builders fill Tetelek and adds the additional-cost
        // lines for a set-aside document.
        BevetelezesListaElem elem = KeszitListat(adatbazis, false, id, reszletekkel: true).SingleOrDefault();
        if (elem is not null && cikkszamokkal)
        {
            // Lines with TermekId 0, such as the additional-cost lines, which never set it, get no
            // article numbers.
            foreach (BevetelezesTetelElem tetel in elem.Tetelek.Where(t => t.TermekId > 0))
            {
                tetel.MegjelenitettCikkszamok
                    = LELTAR.Shared.TermekCikkszamKezelo.EredetiCikkszamok(adatbazis, tetel.TermekId);
            }
        }
        return elem;
    }

    /// <summary>
    /// The filters combine: csakFelretett drops closed headers, and bevetelezesId keeps a single
    /// header. Details are requested only by KeszitReszletet.
    /// </summary>
    private static List<BevetelezesListaElem> KeszitListat(DataSet? adatbazis, bool csakFelretett,
                                                           int? bevetelezesId = null, bool reszletekkel = false)
    {
        List<BevetelezesListaElem> adatok = new ();
        // Tranzakciók aggregálásához szükséges táblák; nélküle nincs mit összegyűjteni.
        DataTable? fejTabla = adatbazis?.Tables["bevetelezesek"];
        DataTable? tetelTabla = adatbazis?.Tables["bevetelezes_tetelek"];
        DataTable? beszallitokTabla = adatbazis?.Tables["beszallitok"];
        // Both header and item tables are required; a missing supplier table only leaves the names
        // empty.
        if (fejTabla is null || tetelTabla is null)
        {
            return adatok;
        }

        // A megmaradó fejléceket először összegyűjtjük, az összegzés utána készül.
        List<BevetelezesFejlecAdatok> fejlecek = new ();
        // Splitting ids by status lets each summary builder handle just its own group in one pass
        // over its source.
        HashSet<int> felretettAzonositok = new ();
        HashSet<int> lezartAzonositok = new ();

        foreach (DataRow sor in fejTabla.Rows)
        {
            // Deleted rows stay in a DataTable until changes are accepted, and reading their
            // values throws.
            if (sor.RowState == DataRowState.Deleted) continue;
            if (sor.IsNull("bevetelezes_id")) continue;

            // A null "lezart" counts as set-aside.
            bool lezart = !sor.IsNull("lezart") && Convert.ToBoolean(sor["lezart"]);
            if (csakFelretett && lezart) continue;

            int azonosito = Convert.ToInt32(sor["bevetelezes_id"]);
            // With an id filter, every other header is skipped before it reaches either id set.
            if (bevetelezesId.HasValue && bevetelezesId != azonosito) continue;

            // The row is kept so the second pass can read header fields after all summaries are
            // ready.
            fejlecek.Add(new BevetelezesFejlecAdatok { Sor = sor, BevetelezesId = azonosito, Lezart = lezart });
            if (lezart) lezartAzonositok.Add(azonosito);
            else felretettAzonositok.Add(azonosito);
        }

        // Felretett bizonylatok összegzése a memóriában lévő tételekből.
        Dictionary<int, BevetelezesListaOsszegzes> felretettOsszegzesek
            = KeszitFelretettOsszegzesIndexet(tetelTabla, felretettAzonositok, reszletekkel, adatbazis!.Tables["leltar"]);
        // Lezárt bizonylatok: befagyasztott pillanatkép előnyben, DataRow-iterációs legacy/fallback.
        Dictionary<int, BevetelezesListaOsszegzes> lezartOsszegzesek
            = KeszitLezartOsszegzesIndexet(adatbazis!, lezartAzonositok, reszletekkel);
        // The supplier lookup is built once per call instead of scanning the supplier table for
        // each header.
        Dictionary<int, (string teljes, string rovid)> beszallitoNevek
            = KeszitBeszallitoNevIndexet(beszallitokTabla);

        foreach (BevetelezesFejlecAdatok fejlec in fejlecek)
        {
            DataRow sor = fejlec.Sor;
            // A missing supplier id, or one absent from the index, yields (null, null). The full
            // name is then coalesced to "" below, but the short name stays null.
            int? beszallitoId = sor.IsNull("beszallito_id") ? null : Convert.ToInt32(sor["beszallito_id"]);
            (string beszallitoNev, string beszallitoRovidNev) = beszallitoId.HasValue
                ? beszallitoNevek.GetValueOrDefault(beszallitoId.Value)
                : default;

            // A document with no item rows has no summary entry, so it falls through to an empty
            // summary with count 0 and total 0.
            BevetelezesListaOsszegzes osszegzes = fejlec.Lezart
                ? (lezartOsszegzesek.TryGetValue(fejlec.BevetelezesId, out BevetelezesListaOsszegzes? doboz) ? doboz : null)!
                : (felretettOsszegzesek.TryGetValue(fejlec.BevetelezesId, out BevetelezesListaOsszegzes? doboz2) ? doboz2 : null)!;
            osszegzes ??= new BevetelezesListaOsszegzes();

            // Lezárt esetben a brutto végösszeg a befagyasztott tételekből jön. Felretett
            // esetben viszont a fejléc alatt szerepelhet a járulékos költség gyűjtősor, amit
            // a bruttó végösszegbe bele kell számítani.
            if (!fejlec.Lezart)
            {
                // Additional costs are read from the header row itself, not from the item table.
                var jk = LELTAR.Shared.BevetelezesJarulekosKoltsegKezelo.Olvas(sor, false);
                (_, _, decimal jkBrutto) = LELTAR.Shared.BevetelezesJarulekosKoltsegKezelo.Osszesit(jk);
                // Example: items totalling 1000 plus additional costs of 50 gross give a
                // BruttoOsszeg of 1050, while Tetelszam still counts only the item rows.
                osszegzes.BruttoOsszeg += jkBrutto;
            }

            // CsakMetaadat tells consumers that Tetelek was not filled, because an empty list
            // alone cannot distinguish that from a document without items.
            BevetelezesListaElem elem = new()
            {
                CsakMetaadat = !reszletekkel,
                BevetelezesId = fejlec.BevetelezesId,
                Bizonylatszam = Szoveg(sor, "bizonylatszam"),
                Lezart = fejlec.Lezart,
                Ervenytelenitve = sor.Table.Columns.Contains("ervenytelenitve")
                                   && !sor.IsNull("ervenytelenitve")
                                   && Convert.ToBoolean(sor["ervenytelenitve"]),
                BeszallitoId = beszallitoId,
                BeszallitoNev = beszallitoNev ?? "",
                BeszallitoRovidNev = beszallitoRovidNev,
                Szamlaszam = Szoveg(sor, "szamla_szam"),
                SzamlaVegosszegek = LELTAR.Shared.BevetelezesSzamlaVegosszegek.Olvas(sor),
                AruBeerkezese = Datum(sor, "aru_beerkezese"),
                SzamlaKelte = Datum(sor, "szamla_kelte"),
                Letrehozva = Datum(sor, "letrehozva"),
                Modositva = Datum(sor, "modositva"),
                Lezarva = Datum(sor, "lezarva"),
                Tetelszam = osszegzes.Tetelszam,
                BruttoOsszeg = osszegzes.BruttoOsszeg,
            };
            // Summary items come first, so any additional-cost lines added next appear after them.
            elem.Tetelek.AddRange(osszegzes.Tetelek);

            // Felretett bizonylat: a fejléc alatt tárolt járulékos költség gyűjtősorok
            // megjelenítése a tételek után.
            if (!fejlec.Lezart && reszletekkel)
            {
                // These cost lines carry no TermekId and do not raise Tetelszam; their gross is
                // already included in the total above.
                var jk = LELTAR.Shared.BevetelezesJarulekosKoltsegKezelo.Olvas(sor, false);
                foreach (LELTAR.Shared.BizonylatSorOsszevono.OsszevontSor jks
                         in LELTAR.Shared.BevetelezesJarulekosKoltsegKezelo.BizonylatiSorok(jk, 2))
                {
                    elem.Tetelek.Add(new BevetelezesTetelElem
                    {
                        TermekNev = jks.TermekNev,
                        Mennyiseg = jks.Mennyiseg,
                        Me = jks.Me,
                        Afa = jks.Afa,
                        AfaJelleg = jks.AfaJelleg,
                        NettoEgysegar = jks.NettoEgysegar,
                        BefagyasztottNettoErtek = jks.NettoSorosszeg,
                        BefagyasztottBruttoErtek = jks.BruttoSorosszeg,
                        BefagyasztottBruttoEgysegar = jks.BruttoEgysegar,
                    });
                }
            }

            adatok.Add(elem);
        }

        // Missing modification dates become DateTime.MinValue in Datum, so such documents sort
        // last; equal dates fall back to the higher id first.
        return adatok
            .OrderByDescending(elem => elem.Modositva)
            .ThenByDescending(elem => elem.BevetelezesId)
            .ToList();
    }

    // A felretett bizonylatok tétel- és bruttóösszegzése egyetlen lineáris bejárással.
    // A felretettek értéke még változhat, ezért a memóriában lévő tételekből számoljuk.
    private static Dictionary<int, BevetelezesListaOsszegzes> KeszitFelretettOsszegzesIndexet(
        DataTable tetelTabla,
        HashSet<int> felretettAzonositok,
        bool reszletekkel,
        DataTable? termekek)
    {
        // Only documents that own at least one item row get an entry; callers substitute an empty
        // summary for the rest.
        Dictionary<int, BevetelezesListaOsszegzes> indexek = new ();
        // With no set-aside ids the item table is not scanned at all.
        if (felretettAzonositok.Count == 0) return indexek;

        foreach (DataRow sor in tetelTabla.Rows)
        {
            if (sor.RowState == DataRowState.Deleted) continue;
            if (sor.IsNull("bevetelezes_id")) continue;

            int azonosito = Convert.ToInt32(sor["bevetelezes_id"]);
            // Rows of closed documents are skipped here because closed totals come from snapshots
            // or transactions.
            if (!felretettAzonositok.Contains(azonosito)) continue;

            BevetelezesListaOsszegzes osszegzes;
            // Each summary is created the first time one of its document's rows appears, so a
            // single pass is enough.
            if (!indexek.TryGetValue(azonosito, out osszegzes!))
            {
                osszegzes = new BevetelezesListaOsszegzes();
                indexek[azonosito] = osszegzes;
            }

            // Each item row counts as one line; rows are not merged by product or price.
            osszegzes.Tetelszam++;

            decimal sorMennyiseg = Decimalis(sor, "mennyiseg");
            decimal sorNetto = Decimalis(sor, "netto_beszerzesi_egysegar");
            decimal sorAfa = Decimalis(sor, "afa");
            // The VAT type is normalized before the "FAD" comparison, which itself is an exact
            // ordinal match.
            string sorAfaJelleg = LELTAR.Shared.AfaJellegKezelo.Normalizal(Szoveg(sor, "afa_jelleg"));
            int sorTermekId = Egesz(sor, "termek_id");
            // The unit comes from the "leltar" row found by primary key on termek_id. When that
            // table or row is absent, Szoveg yields "".
            string sorMe = Szoveg(termekek?.Rows.Find(sorTermekId), "me");
            (decimal netto, decimal afaOsszeg, decimal brutto) = LELTAR.Shared.BizonylatSorOsszevono.BeszerzesiSorErtekek(
                sorMennyiseg, sorNetto, sorAfa, sorAfaJelleg == "FAD", 2);
            // Stored NAV source data replaces the computed amounts only when it still matches the
            // current product, unit, quantity, price, VAT and package data; otherwise the
            // recomputed values stand.
            LELTAR.Shared.BevetelezesNavForras? navForras = LELTAR.Shared.BevetelezesNavForras.Olvas(sor, DataRowVersion.Default);
            bool navForrasEgyezik = navForras?.Egyezik(sorTermekId, sorMe, sorMennyiseg, sorNetto, sorAfa, sorAfaJelleg == "FAD") == true
                && navForras.Csomag == LELTAR.Shared.BevetelezesCsomagAdatok.Olvas(sor);
            // Using the stored amounts on a match keeps the totals identical to the source values
            // instead of re-rounding them.
            if (navForrasEgyezik)
                (netto, afaOsszeg, brutto) = (navForras!.Netto, navForras.AfaOsszeg, navForras.Brutto);
            osszegzes.BruttoOsszeg += brutto;

            // Without details only the count and gross total are accumulated.
            if (!reszletekkel) continue;
            osszegzes.Tetelek.Add(new BevetelezesTetelElem
            {
                TermekId = sorTermekId,
                TermekNev = Szoveg(sor, "termek_nev"),
                NavForrasKulcs = navForrasEgyezik ? navForras!.Kulcs : "",
                NavSorhozLetrehozottTermek = navForrasEgyezik && navForras!.EhhezASorhozLetrehozottTermek,
                Mennyiseg = sorMennyiseg,
                Me = sorMe,
                Afa = sorAfa,
                AfaJelleg = sorAfaJelleg,
                NettoEgysegar = sorNetto,
                ElozoNettoBeszerzesiAr = sor.Table.Columns.Contains("korabbi_netto_beszerzesi_egysegar") ? sor.Field<decimal?>("korabbi_netto_beszerzesi_egysegar") : null,
                KorabbiBruttoEladasiAr = sor.Table.Columns.Contains("regi_brutto_eladasi_egysegar") ? sor.Field<decimal?>("regi_brutto_eladasi_egysegar") : null,
                UjBruttoEladasiAr = sor.Table.Columns.Contains("uj_brutto_eladasi_egysegar") ? sor.Field<decimal?>("uj_brutto_eladasi_egysegar") : null,
                BefagyasztottNettoErtek = netto,
                BefagyasztottAfaErtek = afaOsszeg,
                BefagyasztottBruttoErtek = brutto,
            });
        }

        return indexek;
    }

    // A lezárt bizonylatoknál a befagyasztott összegzés élvez elsőbbséget;
    // a maradékot az eredeti DataRow-iterációval számoljuk.
    private static Dictionary<int, BevetelezesListaOsszegzes> KeszitLezartOsszegzesIndexet(
        DataSet adatbazis, HashSet<int> lezartAzonositok, bool reszletekkel)
    {
        // Closed documents are summarized from snapshots where possible, and the rest from
        // transaction rows.
        Dictionary<int, BevetelezesListaOsszegzes> indexek = new ();
        // With no closed ids, no snapshot or transaction lookups are made.
        if (lezartAzonositok.Count == 0) return indexek;
        Dictionary<int, (int Tetelszam, decimal BruttoOsszeg)> snap =
            LELTAR.Shared.BizonylatPillanatkepIro.BefagyasztottOsszegzesek(
                adatbazis, "bevetelezes", lezartAzonositok);
        // Only ids without a snapshot are passed to the transaction index, keeping that lookup
        // limited to the fallback cases.
        HashSet<int> maradek = lezartAzonositok.Where(id => !snap.ContainsKey(id)).ToHashSet();
        Dictionary<int, List<DataRow>> index =
            LELTAR.Shared.BizonylatPillanatkepIro.BizonylatTranzakcioIndex(
                adatbazis, "bevetelezes", maradek);
        foreach (int azon in lezartAzonositok)
        {
            // A snapshot always wins, and its stored count and gross total are taken as they are,
            // without recomputation.
            if (snap.TryGetValue(azon, out var doboz))
            {
                BevetelezesListaOsszegzes o = new() { Tetelszam = doboz.Tetelszam, BruttoOsszeg = doboz.BruttoOsszeg };
                indexek[azon] = o;
                // Frozen item rows are read only when details are requested.
                if (!reszletekkel) continue;
                foreach (DataRow st in LELTAR.Shared.BizonylatPillanatkepIro.BefagyasztottTetelek(
                             adatbazis, "bevetelezes", azon))
                {
                    // The NAV key comes from the parsed "nav_tetel_forras" metadata first, and
                    // from the "nav_forras_kulcs" column when that yields nothing.
                    BevetelezesTetelElem te = new()
                    {
                        TermekId = Egesz(st, "termek_id"),
                        TermekNev = Szoveg(st, "termek_nev"),
                        NavForrasKulcs = LELTAR.Shared.BevetelezesNavForras
                            .OlvasMetaadat(Szoveg(st, "nav_tetel_forras"))?.Kulcs
                        ?? Szoveg(st, "nav_forras_kulcs"),
                        Mennyiseg = Decimalis(st, "mennyiseg"),
                        Me = Szoveg(st, "me"),
                        Afa = Decimalis(st, "afa"),
                        AfaJelleg = LELTAR.Shared.AfaJellegKezelo.Normalizal(Szoveg(st, "afa_jelleg")),
                        NettoEgysegar = Decimalis(st, "netto_egysegar"),
                        BefagyasztottBruttoEgysegar = Decimalis(st, "brutto_egysegar"),
                        BefagyasztottNettoErtek = Decimalis(st, "netto_sorosszeg"),
                        BefagyasztottAfaErtek = Decimalis(st, "afa_osszeg"),
                        BefagyasztottBruttoErtek = Decimalis(st, "brutto_sorosszeg"),
                    };
                    o.Tetelek.Add(te);
                }
            }
            else
            {
                // A closed document with no snapshot and no transactions is summarized from an
                // empty sequence, giving count 0.
                var o = KeszitLegacyOsszegzest(index.TryGetValue(azon, out var lista) ? lista : Enumerable.Empty<DataRow>(), reszletekkel);
                // Empty fallback summaries are not stored, so the caller's empty default applies
                // and no empty entry is kept in the index.
                if (o.Tetelszam > 0) indexek[azon] = o;
            }
        }
        return indexek;
    }

    /// <summary>
    /// Merged lines, not raw transaction rows, are counted. Example: merged lines worth 120 and 80
    /// gross give Tetelszam 2 and BruttoOsszeg 200.
    /// </summary>
    private static BevetelezesListaOsszegzes KeszitLegacyOsszegzest(IEnumerable<DataRow> tranzakciok, bool reszletekkel)
    {
        BevetelezesListaOsszegzes o = new();
        foreach (LELTAR.Shared.BizonylatSorOsszevono.OsszevontSor s
                 in LELTAR.Shared.BizonylatSorOsszevono.BevetelezesiSorok(tranzakciok, 1, null))
        {
            o.Tetelszam++;
            o.BruttoOsszeg += s.BruttoSorosszeg;
            if (!reszletekkel) continue;
            BevetelezesTetelElem t = new()
            {
                TermekId = s.TermekId,
                TermekNev = s.TermekNev,
                Mennyiseg = s.Mennyiseg,
                Me = s.Me,
                Afa = s.Afa,
                AfaJelleg = s.AfaJelleg,
                NettoEgysegar = s.NettoEgysegar,
                BefagyasztottBruttoEgysegar = s.BruttoEgysegar,
                BefagyasztottNettoErtek = s.NettoSorosszeg,
                BefagyasztottBruttoErtek = s.BruttoSorosszeg,
            };
            o.Tetelek.Add(t);
        }
        return o;
    }

    /// <summary>
    /// Computes a line's gross through the shared purchase-line calculation, matching "FAD"
    /// case-insensitively after normalization.
    /// </summary>
    private static decimal BruttoSorOsszeg(decimal mennyiseg, decimal nettoEgysegar, decimal afa, string afaJelleg)
    {
        bool afaFad = string.Equals(LELTAR.Shared.AfaJellegKezelo.Normalizal(afaJelleg),
                                     "FAD", StringComparison.OrdinalIgnoreCase);
        (_, _, decimal brutto) =
            LELTAR.Shared.BizonylatSorOsszevono.BeszerzesiSorErtekek(mennyiseg, nettoEgysegar, afa, afaFad, 2);
        return brutto;
    }

    /// <summary>
    /// Maps supplier ids to full and short names; if two rows share an id, the later row overwrites
    /// the earlier one.
    /// </summary>
    internal static Dictionary<int, (string Teljes, string Rovid)> KeszitBeszallitoNevIndexet(DataTable? beszallitokTabla)
    {
        Dictionary<int, (string Teljes, string Rovid)> indexek = new ();
        if (beszallitokTabla is null) return indexek;

        foreach (DataRow sor in beszallitokTabla.Rows)
        {
            if (sor.RowState == DataRowState.Deleted) continue;
            if (sor.IsNull("beszallito_id")) continue;

            int azonosito = Convert.ToInt32(sor["beszallito_id"]);
            indexek[azonosito] = (
                LELTAR.Shared.BeszallitoNevKezelo.ForrasTeljesNeve(sor),
                LELTAR.Shared.BeszallitoNevKezelo.ForrasRovidNeve(sor));
        }

        return indexek;
    }

    /// <summary>
    /// Returns 0 when the row is null, the column is missing or the value is DBNull, so snapshot
    /// and item rows with differing schemas can share it.
    /// </summary>
    private static int Egesz(DataRow? sor, string oszlopNev)
    {
        return sor is not null && sor.Table?.Columns.Contains(oszlopNev)==true && !sor.IsNull(oszlopNev)
            ? Convert.ToInt32(sor[oszlopNev])
            : default;
    }

    /// <summary>
    /// Same fallbacks as Egesz, yielding 0m.
    /// </summary>
    private static decimal Decimalis(DataRow? sor, string oszlopNev)
    {
        return sor is not null && sor.Table?.Columns.Contains(oszlopNev)==true && !sor.IsNull(oszlopNev)
            ? Convert.ToDecimal(sor[oszlopNev])
            : default;
    }

    /// <summary>
    /// Unlike the other readers, this one expects a non-null row and returns DateTime.MinValue for
    /// a missing column or null value.
    /// </summary>
    private static DateTime Datum(DataRow sor, string oszlopNev)
    {
        if (!sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
            return DateTime.MinValue;

        return Convert.ToDateTime(sor[oszlopNev]);
    }

    /// <summary>
    /// Returns "" rather than null for a null row, a missing column or DBNull, so callers can
    /// compare and concatenate without checks.
    /// </summary>
    private static string Szoveg(DataRow? sor, string oszlopNev)
    {
        return sor is not null && sor.Table?.Columns.Contains(oszlopNev)==true && !sor.IsNull(oszlopNev)
            ? sor[oszlopNev].ToString() ?? ""
            : "";
    }

    /// <summary>
    /// Value-equality key over six line fields. Null strings become "" so equality and hashing
    /// never dereference null, and the VAT type is normalized so that spellings the normalizer maps
    /// to one form compare equal.
    /// </summary>
    private sealed class BevetelezesTetelKulcs : IEquatable<BevetelezesTetelKulcs>
    {
        private readonly int termekId;
        private readonly string termekNev;
        private readonly string me;
        private readonly decimal afa;
        private readonly string afaJelleg;
        private readonly decimal nettoBeszerzesiEgysegar;

        internal BevetelezesTetelKulcs(int termekId, string termekNev, string me, decimal afa,
                                       string afaJelleg, decimal nettoBeszerzesiEgysegar)
        {
            this.termekId = termekId;
            this.termekNev = termekNev ?? "";
            this.me = me ?? "";
            this.afa = afa;
            this.afaJelleg = LELTAR.Shared.AfaJellegKezelo.Normalizal(afaJelleg);
            this.nettoBeszerzesiEgysegar = nettoBeszerzesiEgysegar;
        }
        internal decimal Afa => afa;
        internal string AfaJelleg => afaJelleg;
        internal int TermekId => termekId;
        internal string TermekNev => termekNev;
        internal string Me => me;
        internal decimal NettoBeszerzesiEgysegar => nettoBeszerzesiEgysegar;

        public bool Equals(BevetelezesTetelKulcs? masik)
        {
            return masik is not null
                && termekId == masik.termekId
                && string.Equals(termekNev, masik.termekNev, StringComparison.Ordinal)
                && string.Equals(me, masik.me, StringComparison.Ordinal)
                && afa == masik.afa
                && string.Equals(afaJelleg, masik.afaJelleg, StringComparison.Ordinal)
                && nettoBeszerzesiEgysegar == masik.nettoBeszerzesiEgysegar;
        }

        public override bool Equals(object? objektum)
        {
            return Equals(objektum as BevetelezesTetelKulcs);
        }

        public override int GetHashCode()
        {
            // Combines the fields by repeatedly multiplying by 397 and xoring in the next field's
            // hash; equal keys produce equal hashes because every field compared in Equals is
            // included.
            return ((((termekId * 397 ^ termekNev.GetHashCode()) * 397 ^ me.GetHashCode())
                * 397 ^ afa.GetHashCode()) * 397 ^ afaJelleg.GetHashCode())
                * 397 ^ nettoBeszerzesiEgysegar.GetHashCode();
        }
    }

    private sealed class BevetelezesTetelEgyenleg
    {
        internal int ElsoTranzakcioId { get; set; }
        internal decimal Mennyiseg { get; set; }
    }

    /// <summary>
    /// Carries a header row from the first pass to the second, together with its already converted
    /// id and closed flag.
    /// </summary>
    private sealed class BevetelezesFejlecAdatok
    {
        internal DataRow Sor { get; set; } = null!;
        internal int BevetelezesId { get; set; }
        internal bool Lezart { get; set; }
    }

    /// <summary>
    /// Summary shared by both builders; Tetelek is filled only when details are requested, while
    /// count and total are always set.
    /// </summary>
    private sealed class BevetelezesListaOsszegzes
    {
        internal int Tetelszam { get; set; }
        internal decimal BruttoOsszeg { get; set; }
        internal List<BevetelezesTetelElem> Tetelek { get; } = new ();
    }

}
