/*
 * Reads a ZIP export of ten JSON tables into a NaturaSoftTeljesCsomag and turns it into three
 * DataTables: products, partners and stock movements. Beolvas drives the flow.
 * BeolvasTeljesCsomagot opens the archive and deserializes every table through OlvasLista. Each
 * Keszit method then builds its table from that same in-memory package, joining lines to headers,
 * products, groups and VAT codes through dictionaries keyed by source ID. Missing values are
 * written as DBNull through the Db overloads. Records deleted in the source are kept only when a
 * document line or header still references them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace LELTAR.Import
{
    internal static class NaturaSoftTeljesCsomagOlvaso
    {
        /// <summary>
        /// Property matching ignores case, so JSON keys need not match the upper-case property
        /// names letter for letter.
        /// </summary>
        private static readonly JsonSerializerOptions JsonBeallitasok = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        
        /// <summary>
        /// Reads the archive once and builds all three tables from that single package, which is
        /// also returned beside them. A missing file or unreadable JSON throws from the read step
        /// before any table is built.
        /// </summary>
        internal static NaturaSoftImportForrasok Beolvas(string zipPath)
        {
            var teljesCsomag = BeolvasTeljesCsomagot(zipPath);
            
            return new NaturaSoftImportForrasok
            {
                TeljesCsomag = teljesCsomag,
                ProductTable = KeszitTermekForrast(teljesCsomag),
                PartnerTable = KeszitPartnerForrast(teljesCsomag),
                TransactionTable = KeszitTranzakcioForrast(teljesCsomag)
            };
        }
        
        internal static NaturaSoftTeljesCsomag BeolvasTeljesCsomagot(string zipPath)
        {
            // Blank paths and paths to no existing file fail here with FileNotFoundException
            // instead of inside ZipFile.OpenRead.
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            {
                throw new FileNotFoundException("Nem található a teljes NaturaSoft-kivonat ZIP-fájlja.", zipPath);
            }
            
            var csomag = new NaturaSoftTeljesCsomag();
            
            // The archive stays open only while the tables are deserialized. Each OlvasLista call
            // reads its entry fully into a list, so nothing needs the archive after it is
            // disposed.
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Every listed file is required: one missing entry aborts the whole read with
                // InvalidDataException, and no partial package is returned.
                csomag.AfaKulcsok = OlvasLista<NaturaSoftAfaKulcs>(archive, "tabla_AFAKULCS.json");
                csomag.Csoportok = OlvasLista<NaturaSoftCsoport>(archive, "tabla_CSOPORTOK.json");
                csomag.Termekek = OlvasLista<NaturaSoftTermek>(archive, "tabla_TERMEK.json");
                csomag.TermekAzonositok = OlvasLista<NaturaSoftTermekAzonosito>(archive, "tabla_TERMEK_AZONOSITOK.json");
                csomag.Ugyfelek = OlvasLista<NaturaSoftUgyfel>(archive, "tabla_UGYFEL.json");
                csomag.Bevetelezesek = OlvasLista<NaturaSoftBevetBizonylat>(archive, "tabla_BEVETBIZONYLAT.json");
                csomag.SzallitoLevelek = OlvasLista<NaturaSoftSzallitoLevel>(archive, "tabla_SZALLITOLEVEL.json");
                csomag.Szamlak = OlvasLista<NaturaSoftSzamla>(archive, "tabla_SZAMLA.json");
                csomag.BizonylatTetelek = OlvasLista<NaturaSoftBizTetel>(archive, "tabla_BIZTETEL.json");
                csomag.Leltarak = OlvasLista<NaturaSoftLeltar>(archive, "tabla_LELTAR.json");
            }
            
            return csomag;
        }
        
        /// <summary>
        /// Finds the entry by file name alone, ignoring its folder inside the archive and letter
        /// case, so "export/TABLA_TERMEK.json" matches "tabla_TERMEK.json". If several entries
        /// share that name, the first in archive order wins.
        /// </summary>
        private static List<T> OlvasLista<T>(ZipArchive archive, string fajlNev)
        {
            var bejegyzes = archive.Entries.FirstOrDefault(elem => string.Equals(
                Path.GetFileName(elem.FullName),
                fajlNev,
                StringComparison.OrdinalIgnoreCase));
            
            if (bejegyzes == null)
            {
                throw new InvalidDataException("A teljes NaturaSoft-kivonatból hiányzik: " + fajlNev);
            }

            using (var stream = bejegyzes.Open())
            {
                // A JSON document that is the literal null yields an empty list rather than null,
                // so callers can enumerate without checks. Malformed JSON throws from the
                // serializer.
                return JsonSerializer.Deserialize<List<T>>(stream, JsonBeallitasok) ?? new List<T>();
            }
        }
        
        /// <summary>
        /// Builds one row per product ID from the product table. Stock, purchase price and the FAD
        /// flag are derived from the document lines, not read from the product record.
        /// </summary>
        private static DataTable KeszitTermekForrast(NaturaSoftTeljesCsomag csomag)
        {
            var table = new DataTable("products");
            table.Columns.Add("Régi_ID", typeof(string));
            table.Columns.Add("Megnevezés", typeof(string));
            table.Columns.Add("Vonalkód (Termékkód)", typeof(string));
            table.Columns.Add("Cikkszám", typeof(string));
            table.Columns.Add("Eladási ár NETTO", typeof(decimal));
            table.Columns.Add("Eladási ár BRUTTO", typeof(decimal));
            table.Columns.Add("ÁFA", typeof(decimal));
            table.Columns.Add("FAD", typeof(bool));
            table.Columns.Add("Készlet", typeof(decimal));
            table.Columns.Add("Készletkezelt", typeof(string));
            table.Columns.Add("Mennyiségi egység", typeof(string));
            table.Columns.Add("Kategória", typeof(string));
            table.Columns.Add("Beszerzési ár NETTO", typeof(decimal));
            table.Columns.Add("Beszerzési ár BRUTTO", typeof(decimal));
            table.Columns.Add("forrasban_torolt", typeof(bool));
            
            // Stock is the sum of every stock change on a product's lines, with null changes
            // counted as zero: changes +10, -3 and null give 7. Lines of every header type count,
            // whether or not their header exists.
            var keszlet = csomag.BizonylatTetelek
                .Where(tetel => tetel.TERMEKID.HasValue)
                .GroupBy(tetel => tetel.TERMEKID.Value)
                .ToDictionary(
                    csoport => csoport.Key,
                    csoport => csoport.Sum(tetel => tetel.KESZLETVALTOZAS.GetValueOrDefault()));
            
            // Product IDs referenced by any line; a deleted product stays in the output when its
            // ID is in this set.
            var hivatkozottTermekek = new HashSet<int>(
                csomag.BizonylatTetelek.Where(tetel => tetel.TERMEKID.HasValue).Select(tetel => tetel.TERMEKID.Value));
            
            // Only groups whose type is T1, compared ignoring case, supply category names. When an
            // ID repeats, the first record's name is used.
            var csoportMegnevezesek = csomag.Csoportok
                .Where(csoport => csoport.ID.HasValue && string.Equals(csoport.TIPUS, "T1", StringComparison.OrdinalIgnoreCase))
                .GroupBy(csoport => csoport.ID.Value)
                .ToDictionary(csoport => (int)csoport.Key, csoport => csoport.First().MEGNEVEZES);
            
            // Maps VAT code IDs to their rate and skips codes without a rate; a repeated ID keeps
            // its first record.
            var afaKulcsok = csomag.AfaKulcsok
                .Where(afa => afa.ID.HasValue && afa.KULCS.HasValue)
                .GroupBy(afa => afa.ID.Value)
                .ToDictionary(csoport => (int)csoport.Key, csoport => csoport.First().KULCS.Value);
            
            var fadAfaKodok = new HashSet<int>(
                csomag.AfaKulcsok.Where(ForditottAfaKulcs).Where(afa => afa.ID.HasValue).Select(afa => afa.ID.Value));
            
            var bevetelezesFejlecek = new HashSet<int>(
                csomag.Bevetelezesek.Where(fejlec => fejlec.ID.HasValue).Select(fejlec => fejlec.ID.Value));
            
            // A product is flagged FAD when at least one of its "+" lines belongs to an existing
            // receipt header and carries a VAT code that ForditottAfaKulcs accepts.
            var fadTermekek = new HashSet<int>(
                csomag.BizonylatTetelek
                    .Where(tetel => string.Equals(tetel.FEJTIPUS, "+", StringComparison.Ordinal)
                        && tetel.FEJID.HasValue && bevetelezesFejlecek.Contains(tetel.FEJID.Value)
                        && tetel.TERMEKID.HasValue && tetel.AFAKOD.HasValue && fadAfaKodok.Contains(tetel.AFAKOD.Value))
                    .Select(tetel => tetel.TERMEKID.Value));
            
            // Purchase price comes from the newest "+" line with a positive net unit price. Lines
            // are ordered by date, with undated lines treated as oldest, then by line ID, so of
            // two lines on the same date the higher ID wins. Unlike the FAD check, the header is
            // not looked up here.
            var utolsoBeszerzes = csomag.BizonylatTetelek
                .Where(tetel => string.Equals(tetel.FEJTIPUS, "+", StringComparison.Ordinal)
                    && tetel.TERMEKID.HasValue && tetel.EGYSEGARNETTO.HasValue && tetel.EGYSEGARNETTO.Value > 0)
                .GroupBy(tetel => tetel.TERMEKID.Value)
                .ToDictionary(csoport => csoport.Key, csoport => csoport
                    .OrderByDescending(tetel => tetel.DATUM ?? DateTime.MinValue)
                    .ThenByDescending(tetel => tetel.ID.GetValueOrDefault())
                    .First());
            
            // Products without an ID are dropped, and deleted products are kept only if
            // referenced. Rows come out in ascending ID order.
            foreach (var termek in csomag.Termekek.Where(termek => termek.ID.HasValue)
                .Where(termek => string.IsNullOrWhiteSpace(termek.TOROLT) || hivatkozottTermekek.Contains(termek.ID.Value))
                .OrderBy(termek => termek.ID.Value))
            {
                var termekId = termek.ID.Value;
                
                // A product with no lines gets the decimal default 0 as stock, not DBNull.
                keszlet.TryGetValue(termekId, out var mennyiseg);
                // A null group or VAT code is looked up as int.MinValue, which finds nothing
                // unless such an ID exists. A failed lookup leaves the out value at its default.
                csoportMegnevezesek.TryGetValue(termek.CSOPORT1.GetValueOrDefault(int.MinValue), out var kategoria);
                afaKulcsok.TryGetValue(termek.AFAKOD.GetValueOrDefault(int.MinValue), out var afaSzazalek);
                utolsoBeszerzes.TryGetValue(termekId, out var utolsoBeszerzesTetel);

                var sor = table.NewRow();
                sor["Régi_ID"] = termekId.ToString(CultureInfo.InvariantCulture);
                sor["Megnevezés"] = Db(termek.MEGNEVEZES);
                // The barcode is kept untrimmed, unlike the other text columns; only a blank value
                // becomes DBNull.
                sor["Vonalkód (Termékkód)"] = Db(termek.TERMEKKOD, false);
                sor["Cikkszám"] = Db(termek.CIKKSZAM);
                sor["Eladási ár NETTO"] = Db(termek.NETTOAR);
                sor["Eladási ár BRUTTO"] = Db(termek.BRUTTOAR);
                // ContainsKey is checked because a failed lookup leaves afaSzazalek at 0, which
                // could not be told apart from a real 0% rate. Unknown codes become DBNull
                // instead.
                sor["ÁFA"] = afaKulcsok.ContainsKey(termek.AFAKOD.GetValueOrDefault(int.MinValue)) ? (object)afaSzazalek : DBNull.Value;
                sor["FAD"] = fadTermekek.Contains(termekId);
                sor["Készlet"] = mennyiseg;
                // Only the value T, in any case, marks stock management; anything else, null
                // included, gives "nem".
                sor["Készletkezelt"] = string.Equals(termek.KESZLETKEZELES, "T", StringComparison.OrdinalIgnoreCase) ? "igen" : "nem";
                sor["Mennyiségi egység"] = Db(termek.MEE);
                sor["Kategória"] = Db(kategoria);
                // Both purchase prices are DBNull when the product has no qualifying "+" line.
                sor["Beszerzési ár NETTO"] = Db(utolsoBeszerzesTetel?.EGYSEGARNETTO);
                sor["Beszerzési ár BRUTTO"] = Db(utolsoBeszerzesTetel?.EGYSEGARBRUTTO);
                // Any non-blank TOROLT value counts as deleted.
                sor["forrasban_torolt"] = !string.IsNullOrWhiteSpace(termek.TOROLT);
                table.Rows.Add(sor);
            }
            
            return table;
        }
        
        /// <summary>
        /// Builds the partner table from the customer records. After filtering, rows are numbered
        /// 1, 2, 3 and so on in ascending source ID order.
        /// </summary>
        private static DataTable KeszitPartnerForrast(NaturaSoftTeljesCsomag csomag)
        {
            var table = new DataTable("partners");
            table.Columns.Add("sorszam", typeof(int));
            table.Columns.Add("nev", typeof(string));
            table.Columns.Add("maganszemely", typeof(bool));
            table.Columns.Add("adoszam", typeof(string));
            table.Columns.Add("eu_adoszam", typeof(string));
            table.Columns.Add("orszag", typeof(string));
            table.Columns.Add("irsz", typeof(string));
            table.Columns.Add("varos", typeof(string));
            table.Columns.Add("cim", typeof(string));
            table.Columns.Add("telefon", typeof(string));
            table.Columns.Add("kapcsolattarto", typeof(string));
            table.Columns.Add("email", typeof(string));
            table.Columns.Add("weboldal", typeof(string));
            table.Columns.Add("bankszamla", typeof(string));
            table.Columns.Add("forras_partner_id", typeof(int));
            table.Columns.Add("forrasban_torolt", typeof(bool));
            
            // Partners referenced by any receipt, delivery note or invoice header; deleted
            // partners outside this set are skipped.
            var hivatkozottPartnerek = new HashSet<int>(
                csomag.Bevetelezesek.Where(fejlec => fejlec.UGYFELID.HasValue).Select(fejlec => fejlec.UGYFELID.Value)
                .Concat(csomag.SzallitoLevelek.Where(fejlec => fejlec.UGYFELID.HasValue).Select(fejlec => fejlec.UGYFELID.Value))
                .Concat(csomag.Szamlak.Where(fejlec => fejlec.UGYFELID.HasValue).Select(fejlec => fejlec.UGYFELID.Value)));
            
            var sorszam = 1;
            foreach (var ugyfel in csomag.Ugyfelek.Where(ugyfel => ugyfel.ID.HasValue)
                .Where(ugyfel => string.IsNullOrWhiteSpace(ugyfel.TOROLT) || hivatkozottPartnerek.Contains(ugyfel.ID.Value))
                .OrderBy(ugyfel => ugyfel.ID.Value))
            {
                // The tax number is trimmed once so that the "-" marker is recognised even with
                // surrounding spaces.
                var adoszam = (ugyfel.ADOSZAM ?? string.Empty).Trim();
                
                var sor = table.NewRow();
                sor["sorszam"] = sorszam++;
                sor["nev"] = Db(ugyfel.SZLANEV);
                // A tax number of exactly "-" marks a private person and leaves the tax number
                // column empty. For example, " - " gives maganszemely true and adoszam DBNull,
                // while a blank value gives false and DBNull.
                sor["maganszemely"] = string.Equals(adoszam, "-", StringComparison.Ordinal);
                sor["adoszam"] = string.Equals(adoszam, "-", StringComparison.Ordinal) ? DBNull.Value : Db(ugyfel.ADOSZAM);
                sor["eu_adoszam"] = Db(ugyfel.EUADOSZAM);
                sor["orszag"] = Db(ugyfel.SZLAORSZAG);
                sor["irsz"] = Db(ugyfel.SZLAIRSZ);
                sor["varos"] = Db(ugyfel.SZLAVAROS);
                sor["cim"] = Db(ugyfel.SZLACIM);
                sor["telefon"] = Db(ugyfel.TELEFON);
                sor["kapcsolattarto"] = Db(ugyfel.KAPCSOLATTARTO);
                sor["email"] = Db(ugyfel.EMAIL);
                sor["weboldal"] = Db(ugyfel.WEB);
                sor["bankszamla"] = Db(ugyfel.BANKSZAMLASZAM);
                // The source ID is kept next to sorszam, which shifts whenever the filter admits
                // or drops a customer.
                sor["forras_partner_id"] = ugyfel.ID.Value;
                sor["forrasban_torolt"] = !string.IsNullOrWhiteSpace(ugyfel.TOROLT);
                table.Rows.Add(sor);
            }
            
            return table;
        }
        
        /// <summary>
        /// Builds a flat movement table with one row for each document line that belongs to an
        /// accepted header, followed by one row for each product identifier.
        /// </summary>
        private static DataTable KeszitTranzakcioForrast(NaturaSoftTeljesCsomag csomag)
        {
            var tabla = new DataTable("transactions");
            tabla.Columns.Add("Régi_ID", typeof(string));
            tabla.Columns.Add("Dátum", typeof(DateTime));
            tabla.Columns.Add("Bizonylat típusa", typeof(string));
            tabla.Columns.Add("Bizonylatszám", typeof(string));
            tabla.Columns.Add("Partner neve", typeof(string));
            tabla.Columns.Add("Termék neve", typeof(string));
            tabla.Columns.Add("Termékkód", typeof(string));
            tabla.Columns.Add("Cikkszám", typeof(string));
            tabla.Columns.Add("VTSZ / SZJ / TESZOR", typeof(string));
            tabla.Columns.Add("Mennyiség", typeof(decimal));
            tabla.Columns.Add("Készletváltozás", typeof(decimal));
            tabla.Columns.Add("Mennyiségi egység", typeof(string));
            tabla.Columns.Add("Kedvezmény", typeof(decimal));
            tabla.Columns.Add("Nettó egységár", typeof(decimal));
            tabla.Columns.Add("Bruttó egységár", typeof(decimal));
            tabla.Columns.Add("Pénznem", typeof(string));
            tabla.Columns.Add("ÁFA (%)", typeof(decimal));
            tabla.Columns.Add("Nettó (össz)", typeof(decimal));
            tabla.Columns.Add("Áfa (össz)", typeof(decimal));
            tabla.Columns.Add("Bruttó (össz)", typeof(decimal));
            tabla.Columns.Add("Megjegyzés", typeof(string));
            
            // Headers and products are indexed by ID; a repeated ID keeps its first record, and
            // records without an ID can never be joined.
            var bevetelezesek = csomag.Bevetelezesek.Where(fejlec => fejlec.ID.HasValue)
                .GroupBy(fejlec => fejlec.ID.Value).ToDictionary(csoport => csoport.Key, csoport => csoport.First());
            
            var szallitolevelek = csomag.SzallitoLevelek.Where(fejlec => fejlec.ID.HasValue)
                .GroupBy(fejlec => fejlec.ID.Value).ToDictionary(csoport => csoport.Key, csoport => csoport.First());
            
            var szamlak = csomag.Szamlak.Where(fejlec => fejlec.ID.HasValue)
                .GroupBy(fejlec => fejlec.ID.Value).ToDictionary(csoport => csoport.Key, csoport => csoport.First());
            
            var termekek = csomag.Termekek.Where(termek => termek.ID.HasValue)
                .GroupBy(termek => termek.ID.Value).ToDictionary(csoport => csoport.Key, csoport => csoport.First());
            
            var afaKulcsok = csomag.AfaKulcsok.Where(afa => afa.ID.HasValue && afa.KULCS.HasValue)
                .GroupBy(afa => afa.ID.Value).ToDictionary(csoport => (int)csoport.Key, csoport => csoport.First().KULCS.Value);

            // Writes one row for a line, with the header data passed in by the caller; lines
            // without a product ID are skipped silently. Text fields prefer the line's own value
            // and fall back to the product table, so the name printed on the document wins over
            // the current product name.
            void HozzaadMozgasSort(
                NaturaSoftBizTetel tetel,
                string bizonylatTipus,
                string bizonylatSzam,
                string partnerNev)
            {
                if (!tetel.TERMEKID.HasValue)
                {
                    return;
                }

                termekek.TryGetValue(tetel.TERMEKID.Value, out var termek);
                afaKulcsok.TryGetValue(tetel.AFAKOD.GetValueOrDefault(int.MinValue), out var afaSzazalek);

                var sor = tabla.NewRow();
                sor["Régi_ID"] = tetel.TERMEKID.Value.ToString(CultureInfo.InvariantCulture);
                sor["Dátum"] = Db(tetel.DATUM);
                sor["Bizonylat típusa"] = bizonylatTipus;
                sor["Bizonylatszám"] = Db(bizonylatSzam);
                sor["Partner neve"] = Db(partnerNev);
                sor["Termék neve"] = Db(ElsodlegesSzoveg(tetel.TERMEKNEV, termek?.MEGNEVEZES));
                sor["Termékkód"] = Db(tetel.TERMEKKOD, false);
                sor["Cikkszám"] = Db(ElsodlegesSzoveg(tetel.CIKKSZAM, termek?.CIKKSZAM));
                sor["VTSZ / SZJ / TESZOR"] = Db(ElsodlegesSzoveg(tetel.VTSZ, termek?.VTSZ));
                sor["Mennyiség"] = Db(tetel.MENNYISEG);
                sor["Készletváltozás"] = Db(tetel.KESZLETVALTOZAS);
                sor["Mennyiségi egység"] = Db(tetel.MEE);
                sor["Kedvezmény"] = Db(tetel.KEDVEZMENY);
                sor["Nettó egységár"] = Db(tetel.EGYSEGARNETTO);
                sor["Bruttó egységár"] = Db(tetel.EGYSEGARBRUTTO);
                // Currency is always written as HUF; no currency is read from the source.
                sor["Pénznem"] = "HUF";
                // Same ContainsKey guard as in the product table, so an unknown VAT code gives
                // DBNull rather than 0.
                sor["ÁFA (%)"] = afaKulcsok.ContainsKey(tetel.AFAKOD.GetValueOrDefault(int.MinValue)) ? (object)afaSzazalek : DBNull.Value;
                sor["Nettó (össz)"] = Db(tetel.NETTO);
                sor["Áfa (össz)"] = Db(tetel.AFA);
                sor["Bruttó (össz)"] = Db(tetel.BRUTTO);
                sor["Megjegyzés"] = "LELTAR:TÖRTÉNETI_TERMÉKNÉV";
                tabla.Rows.Add(sor);
            }

            // Lines are processed in line ID order, with lines lacking an ID placed last, so rows
            // follow the source line order.
            foreach (var tetel in csomag.BizonylatTetelek.OrderBy(tetel => tetel.ID.GetValueOrDefault(int.MaxValue)))
            {
                // The header type is trimmed but compared case-sensitively, and a null header ID
                // becomes int.MinValue. A line whose type is unknown or whose header is not found
                // produces no row.
                var tipus = (tetel.FEJTIPUS ?? string.Empty).Trim();
                var id = tetel.FEJID.GetValueOrDefault(int.MinValue);

                // Receipt lines use the header's reference number as document number and fall back
                // to the header ID as text: ID 42 gives "42".
                if (string.Equals(tipus, "+", StringComparison.Ordinal) && bevetelezesek.TryGetValue(id, out var bevetelezes))
                {
                    HozzaadMozgasSort(tetel,
                        "Bevételezés",
                        ElsodlegesSzoveg(bevetelezes.HIVATKOZASISZAM,
                            bevetelezes.ID.HasValue ? bevetelezes.ID.Value.ToString(CultureInfo.InvariantCulture) : null),
                        bevetelezes.UGYFELNEV);
                }
                else if (string.Equals(tipus, "Z", StringComparison.Ordinal) && szallitolevelek.TryGetValue(id, out var szallito))
                {
                    // Delivery note lines produce rows only while SZAMLAKESZULT is blank; when it
                    // holds any text, the note's lines are left out.
                    if (string.IsNullOrWhiteSpace(szallito.SZAMLAKESZULT))
                    {
                        HozzaadMozgasSort(tetel,
                            "Szállítólevél",
                            ElsodlegesSzoveg(szallito.BIZONYLATSZAM,
                                szallito.ID.HasValue ? szallito.ID.Value.ToString(CultureInfo.InvariantCulture) : null),
                            szallito.UGYFELNEV);
                    }
                }
                else if (string.Equals(tipus, "S", StringComparison.Ordinal) && szamlak.TryGetValue(id, out var szamla))
                {
                    // The invoice type is trimmed and upper-cased, so " n " counts as N. Only N, E
                    // and G produce rows: N is labelled Nyugta, E and G are labelled Számla.
                    var szamlaTipus = (szamla.TIPUSINFO ?? string.Empty).Trim().ToUpperInvariant();
                    if (szamlaTipus == "N" || szamlaTipus == "E" || szamlaTipus == "G")
                    {
                        HozzaadMozgasSort(tetel,
                            szamlaTipus == "N" ? "Nyugta" : "Számla",
                            ElsodlegesSzoveg(szamla.SZAMLASZAM,
                                szamla.ID.HasValue ? szamla.ID.Value.ToString(CultureInfo.InvariantCulture) : null),
                            szamla.UGYFELNEV);
                    }
                }
            }

            // Identifier rows come after all line rows, ordered by identifier ID. Identifiers
            // without an ID, a product ID or data are skipped.
            foreach (var azonosito in csomag.TermekAzonositok
                .Where(azonosito => azonosito.ID.HasValue && azonosito.TERMEKID.HasValue && !string.IsNullOrWhiteSpace(azonosito.ADAT))
                .OrderBy(azonosito => azonosito.ID.Value))
            {
                // The product may not be found; its name, article number, VTSZ and unit then
                // become DBNull.
                termekek.TryGetValue(azonosito.TERMEKID.Value, out var termek);

                var sor = tabla.NewRow();
                sor["Régi_ID"] = azonosito.TERMEKID.Value.ToString(CultureInfo.InvariantCulture);
                sor["Dátum"] = DBNull.Value;
                sor["Bizonylat típusa"] = "Termékazonosító";
                // The document number is built from the identifier ID: ID 15 gives "TA-15".
                sor["Bizonylatszám"] = "TA-" + azonosito.ID.Value.ToString(CultureInfo.InvariantCulture);
                sor["Partner neve"] = DBNull.Value;
                sor["Termék neve"] = Db(termek?.MEGNEVEZES);
                // The identifier's data goes into the product code column, untrimmed like barcodes
                // elsewhere.
                sor["Termékkód"] = Db(azonosito.ADAT, false);
                sor["Cikkszám"] = Db(termek?.CIKKSZAM);
                sor["VTSZ / SZJ / TESZOR"] = Db(termek?.VTSZ);
                // Quantity and stock change are zero rather than DBNull, so these rows add nothing
                // when stock changes are summed.
                sor["Mennyiség"] = decimal.Zero;
                sor["Készletváltozás"] = decimal.Zero;
                sor["Mennyiségi egység"] = Db(termek?.MEE);
                sor["Kedvezmény"] = DBNull.Value;
                sor["Nettó egységár"] = DBNull.Value;
                sor["Bruttó egységár"] = DBNull.Value;
                sor["Pénznem"] = "HUF";
                sor["ÁFA (%)"] = DBNull.Value;
                sor["Nettó (össz)"] = DBNull.Value;
                sor["Áfa (össz)"] = DBNull.Value;
                sor["Bruttó (össz)"] = DBNull.Value;
                sor["Megjegyzés"] = "LELTAR:TERMÉKAZONOSÍTÓ";
                tabla.Rows.Add(sor);
            }

            return tabla;
        }

        /// <summary>
        /// Blank or whitespace strings become DBNull, and other values are trimmed unless trim is
        /// false. For example, " 599 " becomes "599" by default but stays " 599 " with trim false.
        /// </summary>
        private static object Db(string ertek, bool trim = true)
        {
            if (string.IsNullOrWhiteSpace(ertek))
            {
                return DBNull.Value;
            }

            return trim ? ertek.Trim() : ertek;
        }

        /// <summary>
        /// A VAT code counts as reverse charge when its trimmed short name equals FAD, ignoring
        /// case, or when its trimmed long name starts with "Fordított". That prefix check uses the
        /// current culture's case rules.
        /// </summary>
        private static bool ForditottAfaKulcs(NaturaSoftAfaKulcs afa)
        {
            if (afa == null)
            {
                return false;
            }

            if (string.Equals((afa.ROVIDNEV ?? string.Empty).Trim(), "FAD", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return (afa.HOSSZUNEV ?? string.Empty).Trim().StartsWith("Fordított", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Null maps to DBNull because a typed DataRow column cannot hold a C# null.
        /// </summary>
        private static object Db(decimal? ertek)
        {
            return ertek.HasValue ? (object)ertek.Value : DBNull.Value;
        }

        private static object Db(DateTime? ertek)
        {
            return ertek.HasValue ? (object)ertek.Value : DBNull.Value;
        }

        /// <summary>
        /// Returns the first text as it is unless it is null or whitespace, and otherwise the
        /// second, which may itself be null; trimming is left to Db.
        /// </summary>
        private static string ElsodlegesSzoveg(string elso, string masodik)
        {
            return string.IsNullOrWhiteSpace(elso) ? masodik : elso;
        }
    }
}
