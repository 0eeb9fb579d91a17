/*
 * Builds per-product FIFO stock input from a snapshot of the database tables: it checks the
 * required tables and columns, loads products with their article codes, and indexes document
 * headers by type and ID. It then resolves each document's "family" key by following
 * original-document references, and groups receipt transactions by receipt and product, handing
 * each group to FifoBevetelezesCsoportAllapot. In full mode it adds every other movement with
 * issue and return source keys, drops fully reversed positive stock corrections, and checks each
 * product's recorded quantity against its movements. In price-lookup mode (arvisszakereses) only
 * receipt transactions are read, and the result is returned right after the receipt groups are
 * processed. Data problems are collected per product as messages rather than thrown, except for
 * structural errors such as a missing table or column or a duplicate product ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR.Shared {
    public static class FifoKeszletAdatKeszito {
        /// <summary>
        /// Full-report entry point: snapshots the DataSet and runs the complete build with
        /// price-lookup mode off.
        /// </summary>
        public static FifoKeszletAdatok Keszit(DataSet adatbazis) {
            return Keszit(RogzitNyersAdatokat(adatbazis), false);
        }

        /// <summary>
        /// Price-lookup entry point: only receipt transactions are read, and the result has no
        /// sales, correction or external movements.
        /// </summary>
        public static FifoKeszletAdatok KeszitArvisszakereseshez(DataSet adatbazis) {
            return Keszit(RogzitNyersAdatokat(adatbazis), true);
        }

        /// <summary>
        /// Lets a caller capture the raw snapshot once and pass it later to
        /// ElokeszitArvisszakereseshez, instead of reading the DataSet again.
        /// </summary>
        public static FifoKeszletNyersAdatok RogzitNyersAdatokat(DataSet adatbazis) {
            return FifoKeszletNyersAdatok.Rogzit(adatbazis, false);
        }

        public static FifoKeszletAdatok ElokeszitArvisszakereseshez(FifoKeszletNyersAdatok adatok) {
            return Keszit(adatok, true);
        }

        /// <summary>
        /// Core builder shared by all entry points; arvisszakereses switches off every non-receipt
        /// source and the final quantity check.
        /// </summary>
        private static FifoKeszletAdatok Keszit(FifoKeszletNyersAdatok adatbazis, bool arvisszakereses) {
            if (adatbazis is null) {
                throw new ArgumentNullException(nameof(adatbazis));
            }
            // Only these two tables are mandatory; every other table goes through AktivSorok or
            // FejlecIndex, so a missing one acts like an empty one.
            FifoNyersTabla termekek = KovetelTablat(adatbazis, "leltar");
            FifoNyersTabla tranzakciok = KovetelTablat(adatbazis, "tranzakciok");
            // A column whose type differs from the stated CLR type counts as missing, so for
            // example an azonosito column stored as long throws here.
            KovetelOszlopot(termekek, "azonosito", typeof(int));
            KovetelOszlopot(termekek, "mennyi", typeof(decimal));
            KovetelOszlopot(tranzakciok, "termek_id", typeof(int));
            KovetelOszlopot(tranzakciok, "tranzakcio_id", typeof(int));
            KovetelOszlopot(tranzakciok, "keszletvaltozas", typeof(decimal));
            Dictionary<int, TermekGyujto> termekAdatok = new Dictionary<int, TermekGyujto>();
            foreach (FifoNyersSor termekSor in AktivSorok(termekek)) {
                // A missing ID becomes 0 and is reported as a gap, but the product is still kept
                // under key 0.
                int id = Egesz(termekSor, "azonosito") ?? 0;
                TermekGyujto termek = new TermekGyujto {
                    Id = id,
                    Nev = Szoveg(termekSor, "nev"),
                    Me = Szoveg(termekSor, "me"),
                    Mennyiseg = Decimalis(termekSor, "mennyi")
                };
                if (id <= 0) {
                    termek.Hianyok.Add("Hiányzó vagy hibás termékazonosító.");
                }
                if (termek.Mennyiseg is null) {
                    termek.Hianyok.Add("A nyilvántartott készletmennyiség hiányzik.");
                }
                // Duplicate IDs throw rather than merge; two product rows that both lack an ID
                // collide on key 0 and throw too.
                if (!termekAdatok.TryAdd(id, termek)) {
                    throw new InvalidOperationException($"A FIFO-kimutatásban ismétlődő termékazonosító található: #{id}.");
                }
            }

            // Codes are sorted by descending termek_cikkszam_id, so the joined string lists the
            // highest code ID first; rows without termek_id fall under key 0.
            ILookup<int, FifoNyersSor> cikkszamAdatok = AktivSorok(adatbazis.Tabla("termek_cikkszamok"))
                .OrderByDescending(sor => Egesz(sor, "termek_cikkszam_id") ?? 0)
                .ToLookup(sor => Egesz(sor, "termek_id") ?? 0);
            foreach (TermekGyujto termek in termekAdatok.Values) {
                // A product with no code rows gets an empty lookup group and so "". Blank display
                // codes are dropped, and case-insensitive duplicates keep their first, highest-ID
                // spelling.
                termek.Cikkszam = string.Join("; ", cikkszamAdatok[termek.Id]
                    .Select(sor => TermekCikkszamKezelo.MegjelenitettCikkszam(Convert.ToString(sor["eredeti_cikkszam"]) ?? ""))
                    .Where(kod => !string.IsNullOrWhiteSpace(kod))
                    .Distinct(StringComparer.OrdinalIgnoreCase));
            }

            // In price-lookup mode every header type except bevetelezes is indexed from a null
            // table, so it becomes an empty dictionary. Rows without an ID are skipped, and a
            // repeated header ID makes ToDictionary throw.
            Dictionary<string, Dictionary<int, FifoNyersSor>> fejlecek = new Dictionary<string, Dictionary<int, FifoNyersSor>>(StringComparer.Ordinal) {
                ["bevetelezes"] = FejlecIndex(adatbazis.Tabla("bevetelezesek"), "bevetelezes_id"),
                ["szamla"] = FejlecIndex(arvisszakereses ? null : adatbazis.Tabla("szamlak"), "szamla_id"),
                ["nyugta"] = FejlecIndex(arvisszakereses ? null : adatbazis.Tabla("nyugtak"), "nyugta_id"),
                ["szallitolevel"] = FejlecIndex(arvisszakereses ? null : adatbazis.Tabla("szallitolevelek"), "szallitolevel_id"),
                ["keszletkorrekcio"] = FejlecIndex(arvisszakereses ? null : adatbazis.Tabla("keszletkorrekciok"), "keszletkorrekcio_id"),
                ["nav_kimeno_keszlet"] = FejlecIndex(arvisszakereses ? null : adatbazis.Tabla("nav_kimeno_keszletek"), "nav_kimeno_keszlet_id")
            };
            // Memoizes resolved families per (type, id). External headers are pre-filled below, so
            // correction headers among them are never passed to FeloldCsaladot.
            Dictionary<(string Tipus, int Id), CsaladAdat> csaladCache = new Dictionary<(string Tipus, int Id), CsaladAdat>();
            Dictionary<int, FifoNyersSor> kulsoFejlecek = fejlecek["nav_kimeno_keszlet"];
            HashSet<int> sorhozKotottFejlecek = new HashSet<int>();
            // Indexes external headers by environment, issuer tax number, document number and
            // batch index, so a correction can find its original by these four values.
            ILookup<(string Kornyezet, string Adoszam, string Sorszam, int? Index), KeyValuePair<int, FifoNyersSor>> kulsoKorrekciok = kulsoFejlecek.ToLookup(f => (
                Kornyezet: Szoveg(f.Value, "kornyezet"),
                Adoszam: Szoveg(f.Value, "kibocsato_adoszam"),
                Sorszam: Szoveg(f.Value, "szamlaszam"),
                Index: Egesz(f.Value, "koteg_index")));
            // Headers whose environment KorrekcioTipus does not treat as a correction are skipped
            // here and are later resolved by FeloldCsaladot through eredeti_bizonylat_id.
            foreach ((int fejlecId, FifoNyersSor fejlec) in kulsoFejlecek) {
                if (NavKimenoKeszletForras.KorrekcioTipus(Szoveg(fejlec, "kornyezet"), out string bizonylatokTipusa) is not OfflineBizonylatTipus korrekcioTipus) {
                    continue;
                }
                // For a receipt correction, the original is looked up under the returned document
                // type with a NYUGTA_ prefix; otherwise the type is used unchanged.
                string fejlecTipusa = NavKimenoKeszletForras.Nyugtakorrekcio(korrekcioTipus) ? $"NYUGTA_{bizonylatokTipusa}" : bizonylatokTipusa;
                string kibocsatoAdoszam = Szoveg(fejlec, "kibocsato_adoszam");
                string sorszam = Szoveg(fejlec, "szamlaszam");
                // The original must have batch index 0 and the same issuer and number.
                KeyValuePair<int, FifoNyersSor>[] eredmeny = kulsoKorrekciok[(fejlecTipusa, kibocsatoAdoszam, sorszam, 0)].ToArray();
                int? kotegIndex = Egesz(fejlec, "koteg_index");
                // A missing batch index fails the comparison, so the header is not identifiable.
                // Exactly one match with a positive ID is also required; zero or several matches
                // count as ambiguous.
                bool azonosithato = kotegIndex >= 0 && kibocsatoAdoszam.Length > 0 && sorszam.Length > 0 && eredmeny.Length == 1 && eredmeny[0].Key > 0;
                // A positive batch index marks both the correction and its original as line-bound,
                // so their transactions must later resolve to a single NAV line number.
                if (azonosithato && kotegIndex > 0) {
                    sorhozKotottFejlecek.Add(eredmeny[0].Key);
                    sorhozKotottFejlecek.Add(fejlecId);
                }
                // An identified correction gets the family key of its original and Visszavetel
                // true; otherwise the error is reported for every transaction that uses this
                // header.
                csaladCache[("nav_kimeno_keszlet", fejlecId)] = azonosithato
                    ? new CsaladAdat($"nav_kimeno_keszlet:{eredmeny[0].Key}", true, "")
                    : new CsaladAdat("", false, "A korrekció eredeti külső bizonylata nem azonosítható.");
            }
            // Keeps only line bindings of line-bound headers, keyed by (header, transaction) and
            // returning the NAV line number or numbers.
            ILookup<(int? KulsoFejlec, int? Tranzakcio), int?> kulsoTetelek = AktivSorok(adatbazis.Tabla("nav_kimeno_tetelkotesek"))
                .Where(s => sorhozKotottFejlecek.Contains(Egesz(s, "nav_kimeno_keszlet_id") ?? 0)).ToLookup(
                s => (Egesz(s, "nav_kimeno_keszlet_id"), Egesz(s, "tranzakcio_id")),
                s => Egesz(s, "nav_sorszam"));
            // Maps each delivery note ID to the families of the invoices and receipts linked to it
            // in either direction.
            Dictionary<int, List<CsaladAdat>> szallitolevelCsaladok = new Dictionary<int, List<CsaladAdat>>();

            // Resolves through the cache, so each (type, id) chain is walked at most once.
            CsaladAdat CsaladotKeres(string tipus, int id) {
                if (!csaladCache.TryGetValue((tipus, id), out CsaladAdat? csalad)) {
                    csalad = FeloldCsaladot(fejlecek, tipus, id);
                    csaladCache[(tipus, id)] = csalad;
                }
                return csalad;
            }

            void SzallitolevelhezKapcsol(int id, CsaladAdat csalad) {
                if (!szallitolevelCsaladok.TryGetValue(id, out List<CsaladAdat>? lista)) {
                    szallitolevelCsaladok[id] = lista = new List<CsaladAdat>();
                }
                lista.Add(csalad);
            }

            // Invoices and receipts that name a delivery note add their own family to that note;
            // null or non-positive references are ignored.
            foreach (string tipus in new[] { "szamla", "nyugta" }) {
                foreach (KeyValuePair<int, FifoNyersSor> fejlec in fejlecek[tipus]) {
                    int? szarmazasId = Egesz(fejlec.Value, "szallitolevel_id");
                    if (szarmazasId is null) {
                        continue;
                    }
                    int id = szarmazasId.Value;
                    if (id > 0) {
                        SzallitolevelhezKapcsol(id, CsaladotKeres(tipus, fejlec.Key));
                    }
                }
            }
            // Delivery notes that name an invoice or receipt add the named document's family to
            // themselves. A note linked from both sides gets both entries, which are later
            // required to agree.
            foreach (KeyValuePair<int, FifoNyersSor> fejlec in fejlecek["szallitolevel"]) {
                int? szamlaSzarmazas = Egesz(fejlec.Value, "szamla_id");
                if (szamlaSzarmazas is not null) {
                    int szamla = szamlaSzarmazas.Value;
                    if (szamla > 0) {
                        SzallitolevelhezKapcsol(fejlec.Key, CsaladotKeres("szamla", szamla));
                    }
                }
                int? nyugtaSzarmazas = Egesz(fejlec.Value, "nyugta_id");
                if (nyugtaSzarmazas is not null) {
                    int nyugta = nyugtaSzarmazas.Value;
                    if (nyugta > 0) {
                        SzallitolevelhezKapcsol(fejlec.Key, CsaladotKeres("nyugta", nyugta));
                    }
                }
            }

            List<TranzakcioAdat> tranzakciokAdatok = new List<TranzakcioAdat>();
            foreach (FifoNyersSor tranzakcioSor in AktivSorok(tranzakciok)) {
                // In price-lookup mode only transactions whose trimmed type matches bevetelezes
                // case-insensitively are kept.
                if (arvisszakereses && !string.Equals(Szoveg(tranzakcioSor, "kapcsolt_tipus").Trim(), "bevetelezes", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                decimal? keszletHatas = Decimalis(tranzakcioSor, "keszletvaltozas");
                // A zero change is dropped without any message. A null change passes this check so
                // that it can be reported against its product below.
                if (keszletHatas == 0) {
                    continue;
                }
                int termekId = Egesz(tranzakcioSor, "termek_id") ?? 0;
                // A transaction for an unknown product creates a placeholder with a null recorded
                // quantity, so the final quantity check skips it. Adding it here also keeps the
                // later termekAdatok indexers from failing.
                if (!termekAdatok.TryGetValue(termekId, out TermekGyujto? termek)) {
                    string nev = Szoveg(tranzakcioSor, "termek_nev");
                    termek = new TermekGyujto {
                        Id = termekId,
                        Nev = string.IsNullOrWhiteSpace(nev) ? $"Hiányzó termék #{termekId}" : nev,
                        Me = Szoveg(tranzakcioSor, "me")
                    };
                    termek.Hianyok.Add("A tranzakció terméke nem található a terméktörzsben.");
                    termekAdatok[termekId] = termek;
                }
                int tranzakcioId = Egesz(tranzakcioSor, "tranzakcio_id") ?? 0;
                // A missing transaction ID is reported only in full mode; the movement is kept
                // either way.
                if (tranzakcioId <= 0 && !arvisszakereses) {
                    termek.Hianyok.Add("Hiányzó vagy hibás tranzakcióazonosító.");
                }
                if (keszletHatas is null) {
                    termek.Hianyok.Add($"Hiányzó készletváltozás a tranzakcióban: #{tranzakcioId}.");
                    continue;
                }
                // The type is stored trimmed and lower-cased, so every later comparison can use
                // exact lowercase literals.
                tranzakciokAdatok.Add(new TranzakcioAdat(
                    tranzakcioId,
                    termekId,
                    Szoveg(tranzakcioSor, "termek_nev"),
                    Szoveg(tranzakcioSor, "kapcsolt_tipus").Trim().ToLowerInvariant(),
                    Egesz(tranzakcioSor, "kapcsolt_id") ?? 0,
                    Datum(tranzakcioSor, "idopont"),
                    keszletHatas.Value,
                    Decimalis(tranzakcioSor, "netto_beszerzesi_egysegar")));
            }

            // Receipt transactions are grouped by (receipt ID, product ID), and rows are added to
            // each group in transaction order.
            Dictionary<(int BevetelezesId, int TermekId), FifoBevetelezesCsoportAllapot> bevetelezesCsoportok = new Dictionary<(int BevetelezesId, int TermekId), FifoBevetelezesCsoportAllapot>();
            foreach (TranzakcioAdat tranzakcio in tranzakciokAdatok.Where(sor => sor.Tipus == "bevetelezes")) {
                (int kapcsoltId, int termekId) = (tranzakcio.KapcsoltId, tranzakcio.TermekId);
                if (!bevetelezesCsoportok.TryGetValue((kapcsoltId, termekId), out FifoBevetelezesCsoportAllapot? csoport)) {
                    bevetelezesCsoportok.Add((kapcsoltId, termekId), csoport = new FifoBevetelezesCsoportAllapot(kapcsoltId, termekId));
                }
                csoport.Hozzaad(new FifoBevetelezesiSor(tranzakcio.Id, tranzakcio.KapcsoltId, tranzakcio.TermekId, tranzakcio.Idopont, tranzakcio.Mennyiseg, tranzakcio.Ar));
            }
            // The header state is built only for a positive receipt ID whose header exists and
            // whose group has net movement; in every other case the group gets null.
            foreach (KeyValuePair<(int BevetelezesId, int TermekId), FifoBevetelezesCsoportAllapot> csoportAllapot in bevetelezesCsoportok) {
                FifoNyersSor? bevetelezes = null;
                if (csoportAllapot.Key.BevetelezesId > 0) {
                    fejlecek["bevetelezes"].TryGetValue(csoportAllapot.Key.BevetelezesId, out bevetelezes);
                }
                FifoBevetelezesiFejlecAllapot? felado = null;
                if (bevetelezes is not null && csoportAllapot.Value.VanNettoMozgas) {
                    bool lezart = Igaz(bevetelezes, "lezart");
                    bool ervenytelenitve = Igaz(bevetelezes, "ervenytelenitve");
                    DateTime ervenyessegKezdet = Datum(bevetelezes, "aru_beerkezese");
                    // The creation timestamp is read only when the group asks for it for this
                    // arrival date; otherwise DateTime.MinValue is passed.
                    DateTime letrehozas = csoportAllapot.Value.SzuksegesLetrehozasiDatum(ervenyessegKezdet)
                        ? Datum(bevetelezes, "letrehozva")
                        : DateTime.MinValue;
                    felado = new FifoBevetelezesiFejlecAllapot(ervenyessegKezdet, letrehozas, lezart, ervenytelenitve);
                }
                FifoBevetelezesiEredmeny eredmeny = csoportAllapot.Value.Keszit(felado, arvisszakereses);
                // The indexer cannot miss, because every transaction's product was added to
                // termekAdatok above.
                TermekGyujto termekGyujto = termekAdatok[csoportAllapot.Key.TermekId];
                termekGyujto.Mozgasok.AddRange(eredmeny.Mozgasok);
                foreach (string hianyzo in eredmeny.Adathianyok) {
                    termekGyujto.Hianyok.Add(hianyzo);
                }
            }


            // Price-lookup mode returns here with only receipt movements and without the
            // recorded-quantity check.
            if (arvisszakereses) {
                return KeszitBemenetet(termekAdatok.Values);
            }
            // Matched pairs of a positive correction and its full reversal are left out of the
            // movement list entirely.
            HashSet<TranzakcioAdat> kioltottKorrekcioSorok = KioltPozitivKorrekcioVisszavonasokat(tranzakciokAdatok, fejlecek["keszletkorrekcio"], termekAdatok);
            foreach (TranzakcioAdat tranzakcio in tranzakciokAdatok.Where(sor => sor.Tipus != "bevetelezes" && !kioltottKorrekcioSorok.Contains(sor))) {
                TermekGyujto termekGyujto = termekAdatok[tranzakcio.TermekId];
                string forrasMegnevezes = ForrasMegnevezes(tranzakcio.Tipus, tranzakcio.KapcsoltId, fejlecek["nav_kimeno_keszlet"]);
                // A missing time is reported, but the movement is still added with
                // DateTime.MinValue.
                if (tranzakcio.Idopont == DateTime.MinValue) {
                    termekGyujto.Hianyok.Add($"{forrasMegnevezes}: a készlethatási időpont hiányzik.");
                }
                CsaladAdat csalad = CsaladotKeres(tranzakcio.Tipus, tranzakcio.KapcsoltId);
                if (tranzakcio.Tipus == "nav_kimeno_keszlet" && sorhozKotottFejlecek.Contains(tranzakcio.KapcsoltId)) {
                    int?[] sorszamok = kulsoTetelek[(tranzakcio.KapcsoltId, tranzakcio.Id)].ToArray();
                    csalad = sorszamok.Length == 1 && sorszamok[0] > 0
                        ? csalad with { Kulcs = $"{csalad.Kulcs}:{sorszamok[0]}" }
                        : new CsaladAdat("", false, "A korrekció eredeti bizonylatsora nem azonosítható.");
                }
                if (csalad.Hiba.Length > 0) {
                    termekGyujto.Hianyok.Add($"{forrasMegnevezes}: {csalad.Hiba}");
                }
                // A delivery note takes its family from its linked invoices and receipts. They
                // must share exactly one key and have no errors, and Visszavetel is set when any
                // linked family came through a correction.
                if (tranzakcio.Tipus == "szallitolevel" && szallitolevelCsaladok.TryGetValue(tranzakcio.KapcsoltId, out List<CsaladAdat>? kapcsoltak)) {
                    string[] kulcsok = kapcsoltak.Select(elem => elem.Kulcs).Distinct(StringComparer.Ordinal).ToArray();
                    csalad = kulcsok.Length != 1 || kapcsoltak.Any(elem => elem.Hiba.Length > 0)
                        ? new CsaladAdat("", false, "A szállítólevél számla-/nyugtacsaládja nem állapítható meg egyértelműen.")
                        : new CsaladAdat(kulcsok[0], kapcsoltak.Any(elem => elem.Visszavetel), "");
                }
                // Hianyok is an ordinal HashSet, so a message already added above is not stored
                // twice.
                if (csalad.Hiba.Length > 0) {
                    termekGyujto.Hianyok.Add($"{forrasMegnevezes}: {csalad.Hiba}");
                }
                // A positive movement whose family was reached through a correction chain is
                // treated as a return, and its family key becomes the return source key.
                bool szallitoiMegjelolesSzerintiVisszavetel = tranzakcio.Mennyiseg > 0 && csalad.Visszavetel && csalad.Hiba.Length == 0;
                // Positive movements of invoices, receipts, delivery notes and external documents
                // are incoming returns. For these and for the case above the price is left null;
                // every other movement keeps the transaction price.
                bool bejovobizonylatSzerintiVisszavetel = tranzakcio.Mennyiseg > 0 && (tranzakcio.Tipus == "szamla" || tranzakcio.Tipus == "nyugta"
                    || tranzakcio.Tipus == "szallitolevel" || tranzakcio.Tipus == "nav_kimeno_keszlet");
                decimal? visszavetelAr = szallitoiMegjelolesSzerintiVisszavetel || bejovobizonylatSzerintiVisszavetel ? null : tranzakcio.Ar;
                // A null price fails this comparison, so only a real negative price is reported
                // and cleared.
                if (visszavetelAr < 0) {
                    termekGyujto.Hianyok.Add($"{forrasMegnevezes}: negatív beszerzési egységár.");
                    visszavetelAr = null;
                }
                // Sorrend reuses the transaction ID; issue movements (negative change) carry the
                // family key as their issue source.
                termekGyujto.Mozgasok.Add(new FifoKeszletMozgas {
                    Azonosito = tranzakcio.Id,
                    Sorrend = tranzakcio.Id,
                    Idopont = tranzakcio.Idopont,
                    Keszletvaltozas = tranzakcio.Mennyiseg,
                    NettoBeszerzesiEgysegar = visszavetelAr,
                    ForrasMegnevezes = forrasMegnevezes,
                    KiadasForrasKulcs = tranzakcio.Mennyiseg < 0 ? csalad.Kulcs : "",
                    VisszavetelForrasKulcs = szallitoiMegjelolesSzerintiVisszavetel ? csalad.Kulcs : ""
                });
            }

            // The sum includes receipt movements. Cancelled correction pairs net to zero per
            // product, so leaving them out does not change the total; placeholder products with a
            // null quantity are skipped.
            foreach (TermekGyujto termek in termekAdatok.Values) {
                if (termek.Mennyiseg is decimal elvartMennyiseg && elvartMennyiseg != termek.Mozgasok.Sum(sor => sor.Keszletvaltozas)) {
                    termek.Hianyok.Add("A nyilvántartott mennyiség eltér a tranzakciók nettó készlethatásától.");
                }
            }
            return KeszitBemenetet(termekAdatok.Values);
        }

        /// <summary>
        /// Converts each collector to its output record; the messages are taken in the HashSet's
        /// enumeration order.
        /// </summary>
        private static FifoKeszletAdatok KeszitBemenetet(IEnumerable<TermekGyujto> termekek) => new FifoKeszletAdatok(termekek.Select(termek => new FifoKeszletTermekAdat(termek.Id, termek.Nev, termek.Cikkszam, termek.Me, termek.Mennyiseg, termek.Mozgasok, termek.Hianyok.ToArray())).ToArray());

        /// <summary>
        /// Finds positive stock corrections that are fully and directly reversed by a single
        /// reversing correction, and returns both sides' rows so the caller can omit them.
        /// Ambiguous cases are reported per product and keep their rows.
        /// </summary>
        private static HashSet<TranzakcioAdat> KioltPozitivKorrekcioVisszavonasokat(IReadOnlyCollection<TranzakcioAdat> sorok, IReadOnlyDictionary<int, FifoNyersSor> fejlecek, IDictionary<int, TermekGyujto> termekek) {
            HashSet<TranzakcioAdat> kioltottak = new HashSet<TranzakcioAdat>();
            ILookup<int, TranzakcioAdat> korrekciosSorok = sorok.Where(sor => sor.Tipus == "keszletkorrekcio").ToLookup(sor => sor.KapcsoltId);
            // Groups reversal headers by the correction they reverse; headers without a positive
            // reference are left out.
            ILookup<int, KeyValuePair<int, FifoNyersSor>> visszavonasok = fejlecek
                .Where(fejlec => Egesz(fejlec.Value, "visszavonja_keszletkorrekcio_id") is int eredeti && eredeti > 0)
                .ToLookup(fejlec => Egesz(fejlec.Value, "visszavonja_keszletkorrekcio_id") ?? 0);
            foreach (IGrouping<int, KeyValuePair<int, FifoNyersSor>> csoport in visszavonasok) {
                int eredetiId = csoport.Key;
                // The reversed header must exist and must not itself be a reversal.
                if (!fejlecek.TryGetValue(eredetiId, out FifoNyersSor? eredeti) || Egesz(eredeti, "visszavonja_keszletkorrekcio_id") is not null) {
                    continue;
                }
                KeyValuePair<int, FifoNyersSor>[] aktivVisszavonasok = csoport.ToArray();
                // Exactly one reversal is required, and that reversal must not itself be reversed
                // by another header.
                int visszavonasId = aktivVisszavonasok.Length == 1 ? aktivVisszavonasok[0].Key : 0;
                bool visszavonasEgyedi = visszavonasId > 0 && !visszavonasok[visszavonasId].Any();
                // The null placeholder is only reached when visszavonasEgyedi is false, and in
                // that case the lookup is never read.
                ILookup<int, TranzakcioAdat> visszavonasSorai = visszavonasEgyedi
                    ? korrekciosSorok[visszavonasId].ToLookup(sor => sor.TermekId)
                    : null!;
                // Products whose original correction has no positive row are left untouched and
                // get no message.
                foreach (IGrouping<int, TranzakcioAdat> termekCsoport in korrekciosSorok[eredetiId].GroupBy(sor => sor.TermekId)) {
                    if (!termekCsoport.Any(sor => sor.Mennyiseg > 0)) {
                        continue;
                    }
                    TranzakcioAdat[] poziciok = termekCsoport.ToArray();
                    TranzakcioAdat[] ellenpoziciok = visszavonasEgyedi ? visszavonasSorai[termekCsoport.Key].ToArray() : Array.Empty<TranzakcioAdat>();
                    // Every condition must hold for the pair to be cancelled. For example, +5 at
                    // t1 reversed by −5 at t2 with t2 ≥ t1 cancels both, while −4 against +5, or a
                    // reversal dated before the original, does not.
                    bool egyertelmu = visszavonasEgyedi && poziciok.All(sor => sor.Mennyiseg > 0 && sor.Idopont != DateTime.MinValue)
                        && ellenpoziciok.Length > 0
                        && ellenpoziciok.All(sor => sor.Mennyiseg < 0 && sor.Idopont != DateTime.MinValue)
                        && ellenpoziciok.Min(sor => sor.Idopont) >= poziciok.Max(sor => sor.Idopont)
                        && poziciok.Sum(sor => sor.Mennyiseg) + ellenpoziciok.Sum(sor => sor.Mennyiseg) == 0;
                    if (!egyertelmu) {
                        termekek[termekCsoport.Key].Hianyok.Add($"Készletkorrekció #{eredetiId}: a pozitív korrekció teljes, közvetlen visszavonása nem állapítható meg egyértelműen.");
                        continue;
                    }
                    foreach (TranzakcioAdat sor in poziciok.Concat(ellenpoziciok)) {
                        kioltottak.Add(sor);
                    }
                }
            }
            return kioltottak;
        }

        /// <summary>
        /// Follows a document's original-document chain inside its own type table up to the root,
        /// and returns the key "type:rootId" with Visszavetel true if at least one step was taken.
        /// Example: invoice 7 refers to 3, which has no reference and no korrekcio_tipus, so the
        /// result is "szamla:3" with Visszavetel true.
        /// </summary>
        private static CsaladAdat FeloldCsaladot(IReadOnlyDictionary<string, Dictionary<int, FifoNyersSor>> fejlecek, string tipus, int id) {
            if (!fejlecek.TryGetValue(tipus, out Dictionary<int, FifoNyersSor>? tablaFejlecek)) {
                return new CsaladAdat("", false, "Hiányzó vagy ismeretlen kapcsolt bizonylattípus.");
            }
            if (id <= 0) {
                return new CsaladAdat("", false, "Hiányzó vagy hibás kapcsolt bizonylatazonosító.");
            }
            HashSet<int> bejart = new HashSet<int>();
            int aktualis = id;
            bool volt = false;
            while (true) {
                // The visited set stops cycles, such as 3 → 5 → 3, with an error instead of
                // looping.
                if (!bejart.Add(aktualis)) {
                    return new CsaladAdat("", false, "Körkörös eredeti bizonylati hivatkozás.");
                }
                if (!tablaFejlecek.TryGetValue(aktualis, out FifoNyersSor? fejlec)) {
                    return new CsaladAdat("", false, "Hiányzó kapcsolt vagy eredeti bizonylati fejléc.");
                }
                // Stock corrections chain through the reversal reference; all other types chain
                // through eredeti_bizonylat_id.
                int? eredeti = Egesz(fejlec, tipus == "keszletkorrekcio" ? "visszavonja_keszletkorrekcio_id" : "eredeti_bizonylat_id");
                if (eredeti is null) {
                    // A root that is itself marked as a correction but has no reference is an
                    // error, not a family root.
                    return !string.IsNullOrWhiteSpace(Szoveg(fejlec, "korrekcio_tipus"))
                        ? new CsaladAdat("", false, "A korrekció eredeti bizonylati hivatkozása hiányzik.")
                        : new CsaladAdat($"{tipus}:{aktualis}", volt, "");
                }
                if (eredeti <= 0) {
                    return new CsaladAdat("", false, "Hibás eredeti bizonylati hivatkozás.");
                }
                volt = true;
                aktualis = eredeti.Value;
            }
        }

        /// <summary>
        /// One normalized transaction row; as a record it compares by all of its fields, and this
        /// is what the HashSet in KioltPozitivKorrekcioVisszavonasokat uses.
        /// </summary>
        private sealed record TranzakcioAdat(
            int Id,
            int TermekId,
            string TermekNev,
            string Tipus,
            int KapcsoltId,
            DateTime Idopont,
            decimal Mennyiseg,
            decimal? Ar
        );


        /// <summary>
        /// Family resolution result: Kulcs is "type:id" (optionally with a line number),
        /// Visszavetel marks a family reached through a correction, and a non-empty Hiba means
        /// unresolved, with an empty Kulcs.
        /// </summary>
        private sealed record CsaladAdat(string Kulcs, bool Visszavetel, string Hiba);

        /// <summary>
        /// Builds "Type #id" labels for messages and movements. An external header that is not
        /// found gives an empty environment, which is labelled as an external invoice.
        /// </summary>
        private static string ForrasMegnevezes(string tipus, int id, IReadOnlyDictionary<int, FifoNyersSor> kulsoFejlecek) {
            string bizonylatTipus = tipus switch {
                "bevetelezes" => "Bevételezés",
                "szamla" => "Számla",
                "nyugta" => "Nyugta",
                "szallitolevel" => "Szállítólevél",
                "keszletkorrekcio" => "Készletkorrekció",
                "nav_kimeno_keszlet" => KulsoForrasMegnevezes(Szoveg(kulsoFejlecek.GetValueOrDefault(id), "kornyezet")),
                _ => string.IsNullOrWhiteSpace(tipus) ? "Ismeretlen mozgás" : tipus
            };
            return $"{bizonylatTipus} #{id}";
        }
        /// <summary>
        /// The specific return and reversal prefixes are tested first, because they also start with
        /// NYUGTA_ or SZAMLA_.
        /// </summary>
        private static string KulsoForrasMegnevezes(string kornyezet) {
            if (kornyezet.StartsWith("NYUGTA_VISSZARU_", StringComparison.Ordinal)) {
                return "Külső nyugta visszáru";
            }
            if (kornyezet.StartsWith("SZAMLA_VISSZARU_", StringComparison.Ordinal)) {
                return "Külső számla visszáru";
            }
            if (kornyezet.StartsWith("NYUGTA_SZTORNO_", StringComparison.Ordinal)) {
                return "Külső nyugta sztornó";
            }
            if (kornyezet.StartsWith("SZAMLA_SZTORNO_", StringComparison.Ordinal)) {
                return "Külső számla sztornó";
            }
            return kornyezet.StartsWith("NYUGTA_", StringComparison.Ordinal) ? "Külső nyugta" : "Külső számla";
        }

        private static FifoNyersTabla KovetelTablat(FifoKeszletNyersAdatok db, string nev) {
            return db.Tabla(nev) ?? throw new InvalidOperationException($"A FIFO-kimutatáshoz hiányzik a(z) {nev} tábla.");
        }

        /// <summary>
        /// Tipus gives null for a missing column, so an absent column fails the same check as a
        /// wrongly typed one.
        /// </summary>
        private static void KovetelOszlopot(FifoNyersTabla tabla, string nev, Type tipus) {
            if (tabla.Tipus(nev) != tipus) {
                throw new InvalidOperationException($"A FIFO-kimutatáshoz hiányzik vagy hibás a(z) {tabla.TableName}.{nev} oszlop.");
            }
        }

        /// <summary>
        /// A null table yields no rows, which is how the optional tables and price-lookup mode
        /// become empty.
        /// </summary>
        private static IEnumerable<FifoNyersSor> AktivSorok(FifoNyersTabla tabla) => tabla?.Sorok ?? Enumerable.Empty<FifoNyersSor>();

        private static Dictionary<int, FifoNyersSor> FejlecIndex(FifoNyersTabla tabla, string idOszlop) => AktivSorok(tabla)
            .Where(sor => Egesz(sor, idOszlop) is not null)
            .ToDictionary(sor => Egesz(sor, idOszlop)!.Value);

        /// <summary>
        /// False for a null row, a missing column or a null value, so the readers below fall back
        /// to their defaults instead of throwing.
        /// </summary>
        private static bool VanErtek(FifoNyersSor sor, string oszlop) => sor?.Tabla.Tipus(oszlop) is not null && !sor.IsNull(oszlop);

        private static string Szoveg(FifoNyersSor sor, string oszlop) => VanErtek(sor, oszlop) ? Convert.ToString(sor[oszlop]) ?? "" : "";

        private static int? Egesz(FifoNyersSor sor, string oszlop) => VanErtek(sor, oszlop) ? Convert.ToInt32(sor[oszlop]) : null;

        private static decimal? Decimalis(FifoNyersSor sor, string oszlop) => VanErtek(sor, oszlop) ? Convert.ToDecimal(sor[oszlop]) : null;

        /// <summary>
        /// DateTime.MinValue marks a missing date, and the caller tests for it at the movement and
        /// correction checks.
        /// </summary>
        private static DateTime Datum(FifoNyersSor sor, string oszlop) => VanErtek(sor, oszlop) ? Convert.ToDateTime(sor[oszlop]) : DateTime.MinValue;

        private static bool Igaz(FifoNyersSor sor, string oszlop) => VanErtek(sor, oszlop) && Convert.ToBoolean(sor[oszlop]);

        /// <summary>
        /// Mutable per-product accumulator. Hianyok uses ordinal comparison, so the same message
        /// text is kept only once per product.
        /// </summary>
        private sealed class TermekGyujto {
            internal int Id;
            internal string Nev;
            internal string Cikkszam = "";
            internal string Me;
            internal decimal? Mennyiseg;
            internal readonly List<FifoKeszletMozgas> Mozgasok = new List<FifoKeszletMozgas>();
            internal readonly HashSet<string> Hianyok = new HashSet<string>(StringComparer.Ordinal);
        }
    }
}
