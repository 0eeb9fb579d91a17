/*
 * Turns an Excel goods-receipt sheet into receipt rows and links each row to a product in the
 * "leltar" table. Column headers are first mapped to target fields by keyword rules. KeszitSorokat
 * then reads each data row through that mapping, works out a net purchase price and runs product
 * identification. Identification tries barcode, then exact article number, then a master article
 * number contained in the incoming one, preferring pending session rows and the chosen supplier.
 * KeresValoszinuTermekeket ranks candidates for manual choice, and KeszitUjTermekJavaslat proposes
 * a name and article number for a new product. The normalized article-number index is built once
 * per batch and handed to the private identification overload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ExcelDataReader;

namespace LELTAR_WPF
{
    internal static partial class ExcelBevetelezesImportKezelo
    {
        private const int MinimalisReszlegesCikkszamHossz = 4;
        /// <summary>
        /// Name-score caps: an exact normalized name match may reach 999, while any other name
        /// score is capped at 998. An exact name therefore outranks every partial name, and both
        /// can beat partial article scores (at most 899), but never an exact article hit (1000).
        /// </summary>
        private const int TeljesNevEgyezesPont = 999;
        private const int NevAlapPont = 100;
        private const int NevLefedettsegMaximumPont = 250;
        private const int NevTeljesLefedettsegBonusz = 50;
        private const int KategoriaMaximumPont = 150;
        private const int FontosSzoEgyezesPont = 220;
        private const int NevSzoAlapSuly = 35;
        private const int NevSzoRitkasagiMaximumSuly = 100;
        /// <summary>
        /// Size-profile adjustments applied to the name score in KeresValoszinuTermekeket: +340 for
        /// a full size match, +180 for a primary-size match, and −220 for differing sizes, floored
        /// at 1.
        /// </summary>
        private const int TeljesMeretEgyezesPont = 340;
        private const int ElsodlegesMeretEgyezesPont = 180;
        private const int ElteroMeretLevonas = 220;
        private const int NevAlapuMaximumPont = 999;
        private const int ReszlegesNevAlapuMaximumPont = 998;

        /// <summary>
        /// Each target field is claimed by the first column whose header maps to it, and later
        /// columns mapping to the same field fall back to Nincs. For example, with headers keyed
        /// "cikkszam" and then "termekcikkszam", only the first becomes Cikkszam. A null source
        /// returns an empty list.
        /// </summary>
        internal static IReadOnlyList<ExcelBevetelezesOszlopMapping> KeszitAutomatikusMappinget(ExcelBevetelezesForras forras)
        {
            List<ExcelBevetelezesOszlopMapping> mappingek = new List<ExcelBevetelezesOszlopMapping>();
            HashSet<ExcelBevetelezesMezo> foglaltMezok = new HashSet<ExcelBevetelezesMezo>();

            if (forras == null)
            {
                return mappingek;
            }

            for (int index = 0; index < forras.OszlopNevek.Count; index++)
            {
                string fejlec = forras.OszlopNevek[index] ?? "";
                // Sale-price columns are marked NemKell rather than Nincs, so they stay in the
                // list but are flagged as not needed and never reserve a field.
                ExcelBevetelezesMezo celMezo = EloNezetbenKihagyandoForrasOszlop(fejlec)
                    ? ExcelBevetelezesMezo.NemKell
                    : FelismerCelMezot(fejlec);

                // Only real fields are reserved, so any number of columns can stay Nincs or
                // NemKell.
                if (celMezo != ExcelBevetelezesMezo.Nincs &&
                    celMezo != ExcelBevetelezesMezo.NemKell &&
                    foglaltMezok.Contains(celMezo))
                {
                    celMezo = ExcelBevetelezesMezo.Nincs;
                }

                if (celMezo != ExcelBevetelezesMezo.Nincs && celMezo != ExcelBevetelezesMezo.NemKell)
                {
                    foglaltMezok.Add(celMezo);
                }

                // One mapping is produced per source column, in column order, so ForrasIndex
                // always equals the position in the returned list.
                mappingek.Add(new ExcelBevetelezesOszlopMapping
                {
                    ForrasIndex = index,
                    ForrasNev = fejlec,
                    Minta = KeresMintaErteket(forras, index),
                    CelMezo = celMezo
                });
            }

            return mappingek;
        }

        /// <summary>
        /// A column is skipped when its normalized key names a sale or consumer context together
        /// with a price. For example, "eladasiar" contains "eladas" and "ar". Because "ar" is a
        /// plain substring test, any sale or consumer header that contains those letters anywhere
        /// qualifies.
        /// </summary>
        internal static bool EloNezetbenKihagyandoForrasOszlop(string fejlec)
        {
            string kulcs = NormalizalKulcs(fejlec);

            return kulcs.Length > 0 &&
                (kulcs.Contains("eladas") || kulcs.Contains("fogyasztoi")) &&
                (kulcs.Contains("ar") || kulcs.Contains("price"));
        }

        /// <summary>
        /// The first matching rule wins, so the order of the checks decides ambiguous headers. A
        /// key containing both a barcode word and "cikk" becomes Vonalkod, and quantity words are
        /// tested before unit words. An empty key yields Nincs.
        /// </summary>
        internal static ExcelBevetelezesMezo FelismerCelMezot(string fejlec)
        {
            string kulcs = NormalizalKulcs(fejlec);

            if (kulcs.Length == 0)
            {
                return ExcelBevetelezesMezo.Nincs;
            }

            if (TartalmazBarmelyiket(kulcs, new[] { "vonalkod", "barcode", "ean", "gtin" }))
            {
                return ExcelBevetelezesMezo.Vonalkod;
            }

            if (TartalmazBarmelyiket(kulcs, new[] { "cikkszam", "cikk", "sku", "article", "itemcode", "termekkod" }))
            {
                return ExcelBevetelezesMezo.Cikkszam;
            }

            if (TartalmazBarmelyiket(kulcs, new[] { "mennyiseg", "quantity", "qty", "darabszam" }))
            {
                return ExcelBevetelezesMezo.Mennyiseg;
            }

            if (TartalmazBarmelyiket(kulcs, new[] { "afa", "vat", "adokulcs", "fad", "forditott" }))
            {
                return ExcelBevetelezesMezo.Afa;
            }

            // A unit keyword counts only if "price" is absent, so "unitprice" falls through to the
            // price rules. The bare key "me" also maps to the unit.
            if ((TartalmazBarmelyiket(kulcs, new[] { "mertekegyseg", "unit", "mennyisegiegyseg" }) && !kulcs.Contains("price")) ||
                string.Equals(kulcs, "me", StringComparison.Ordinal))
            {
                return ExcelBevetelezesMezo.Mertekegyseg;
            }

            // Sale and consumer headers are rejected here, before the price rules, so a sale price
            // can never be taken as a purchase price.
            if (kulcs.Contains("eladas") || kulcs.Contains("fogyasztoi"))
            {
                return ExcelBevetelezesMezo.Nincs;
            }

            // A net line total needs "netto" plus a value word and no "egysegar". For example,
            // "nettoosszeg" becomes NettoSorErtek, while "nettoegysegar" goes on to the unit-price
            // rules.
            if (kulcs.Contains("netto") && (kulcs.Contains("sorertek") || kulcs.Contains("nettoertek") || kulcs.Contains("osszeg")) && !kulcs.Contains("egysegar"))
            {
                return ExcelBevetelezesMezo.NettoSorErtek;
            }

            // arLikeFejlec accepts unit-price headers or keys ending in "ar". arValue marks value
            // columns so the price rules below skip them.
            bool arLikeFejlec = kulcs.Contains("egysegar") || kulcs.EndsWith("ar");
            bool arValue = kulcs.Contains("ertek") && !kulcs.Contains("egysegar");

            // The price rules cascade. Trace "bruttoegysegar": it has no "netto" and no
            // "beszerzesi", and the next rule excludes "brutto", so it ends as BruttoBeszerzesiAr.
            if (!arValue && arLikeFejlec && kulcs.Contains("netto"))
            {
                return ExcelBevetelezesMezo.NettoBeszerzesiAr;
            }

            if (!arValue && arLikeFejlec && kulcs.Contains("beszerzesi") && !kulcs.Contains("brutto"))
            {
                return ExcelBevetelezesMezo.NettoBeszerzesiAr;
            }

            if (!arValue && (kulcs.Contains("egysegar") || kulcs.Contains("unitprice")) && !kulcs.Contains("brutto") && !kulcs.Contains("gross"))
            {
                return ExcelBevetelezesMezo.NettoBeszerzesiAr;
            }

            if (!arValue && arLikeFejlec && kulcs.Contains("brutto"))
            {
                return ExcelBevetelezesMezo.BruttoBeszerzesiAr;
            }

            // Name keywords are matched as substrings, but "termek" and "nev" only match as the
            // whole key, so that longer headers containing them are not captured.
            if (TartalmazBarmelyiket(kulcs, new[] { "megnevezes", "termeknev", "description" }) ||
                string.Equals(kulcs, "termek", StringComparison.Ordinal) ||
                string.Equals(kulcs, "nev", StringComparison.Ordinal))
            {
                return ExcelBevetelezesMezo.TermekNev;
            }

            return ExcelBevetelezesMezo.Nincs;
        }

        /// <summary>
        /// Only the first mapping per target field is used, and rows without essential data are
        /// dropped. ForrasSor is 1-based, so the first data row is 1. Each kept row is identified
        /// immediately without overriding manual bindings.
        /// </summary>
        internal static List<ExcelBevetelezesSorModel> KeszitSorokat(
            ExcelBevetelezesForras forras,
            IEnumerable<ExcelBevetelezesOszlopMapping> mappingek,
            DataSet adatbazis,
            int? beszallitoId = null)
        {
            List<ExcelBevetelezesSorModel> sorok = new List<ExcelBevetelezesSorModel>();

            if (forras == null)
            {
                return sorok;
            }

            Dictionary<ExcelBevetelezesMezo, int> mezoIndexek = (mappingek ?? Enumerable.Empty<ExcelBevetelezesOszlopMapping>())
                .Where(elem => elem.CelMezo != ExcelBevetelezesMezo.Nincs && elem.CelMezo != ExcelBevetelezesMezo.NemKell)
                .GroupBy(elem => elem.CelMezo)
                .ToDictionary(csoport => csoport.Key, csoport => csoport.First().ForrasIndex);
            // The index is built once here and reused for every row instead of being rebuilt per
            // row.
            var normalizaltCikkszamIndex = KeszitNormalizaltCikkszamIndexet(adatbazis);

            for (int index = 0; index < forras.Sorok.Count; index++)
            {
                IList<string> sor = forras.Sorok[index];
                string mennyiseg = Ertek(sor, mezoIndexek, ExcelBevetelezesMezo.Mennyiseg);
                string afa = Ertek(sor, mezoIndexek, ExcelBevetelezesMezo.Afa);
                ExcelBevetelezesSorModel bevetelezesSor = new ExcelBevetelezesSorModel
                {
                    ForrasSor = index + 1,
                    TermekNev = Ertek(sor, mezoIndexek, ExcelBevetelezesMezo.TermekNev),
                    Cikkszam = Ertek(sor, mezoIndexek, ExcelBevetelezesMezo.Cikkszam),
                    Vonalkod = Ertek(sor, mezoIndexek, ExcelBevetelezesMezo.Vonalkod),
                    Mennyiseg = mennyiseg,
                    Afa = afa,
                    UjBruttoEladasiAr = "",
                    Mertekegyseg = Ertek(sor, mezoIndexek, ExcelBevetelezesMezo.Mertekegyseg)
                };

                string nettoSorErtek = Ertek(sor, mezoIndexek, ExcelBevetelezesMezo.NettoSorErtek);
                string nettoEgysegAr = Ertek(sor, mezoIndexek, ExcelBevetelezesMezo.NettoBeszerzesiAr);
                string bruttoEgysegAr = Ertek(sor, mezoIndexek, ExcelBevetelezesMezo.BruttoBeszerzesiAr);

                // Net price priority is net line total ÷ quantity, then the net unit price as
                // written, then gross converted with VAT. When a line total is present but the
                // quantity is not a number above zero, the price stays unset and the other columns
                // are not consulted.
                if (!string.IsNullOrWhiteSpace(nettoSorErtek))
                {
                    if (TryDecimal(nettoSorErtek, out decimal nettoErtek) &&
                        TryDecimal(mennyiseg, out decimal darab) &&
                        darab > 0m)
                    {
                        // For example, a total of 1000 and a quantity of 3 give 333.3333. The
                        // "0.####" format keeps at most four decimals in the current culture.
                        bevetelezesSor.NettoBeszerzesiAr = (nettoErtek / darab).ToString("0.####", CultureInfo.CurrentCulture);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(nettoEgysegAr))
                {
                    bevetelezesSor.NettoBeszerzesiAr = nettoEgysegAr;
                }
                else if (TryDecimal(bruttoEgysegAr, out decimal bruttoAr) &&
                         TryAfa(afa, out decimal afaSzazalek, out bool fordítottAfa))
                {
                    // With reverse-charge VAT, the gross price is taken as net. Otherwise net =
                    // gross ÷ (1 + VAT/100), so a gross price of 1270 at 27% gives 1000.
                    decimal nettoAr = fordítottAfa ? bruttoAr : bruttoAr / (1m + (afaSzazalek / 100m));
                    bevetelezesSor.NettoBeszerzesiAr = nettoAr.ToString("0.####", CultureInfo.CurrentCulture);
                }

                if (SorTartalmazLenyegiAdatot(bevetelezesSor))
                {
                    AzonositTermeket(adatbazis, bevetelezesSor, false, normalizaltCikkszamIndex, beszallitoId, null);
                    sorok.Add(bevetelezesSor);
                }
            }

            return sorok;
        }

        /// <summary>
        /// This overload builds the article-number index on every call, so batches should go
        /// through AzonositTermekeket, which builds it once.
        /// </summary>
        internal static void AzonositTermeket(
            DataSet adatbazis,
            ExcelBevetelezesSorModel sor,
            bool keziAzonositasFelulirhato,
            int? beszallitoId = null,
            IEnumerable<ExcelBevetelezesSorModel> munkamenetiSorok = null)
        {
            AzonositTermeket(
                adatbazis,
                sor,
                keziAzonositasFelulirhato,
                KeszitNormalizaltCikkszamIndexet(adatbazis),
                beszallitoId,
                munkamenetiSorok);
        }

        /// <summary>
        /// An empty input returns before any index is built. The index and the available-product
        /// list are computed once and shared by every row in the batch.
        /// </summary>
        internal static void AzonositTermekeket(
            DataSet adatbazis,
            IEnumerable<ExcelBevetelezesSorModel> sorok,
            int? beszallitoId,
            IEnumerable<ExcelBevetelezesSorModel> munkamenetiSorok)
        {
            List<ExcelBevetelezesSorModel> feldolgozandoSorok = sorok.ToList();

            if (feldolgozandoSorok.Count == 0)
            {
                return;
            }

            Dictionary<int, List<CikkszamIndexBejegyzes>> normalizaltCikkszamIndex = KeszitNormalizaltCikkszamIndexet(adatbazis);
            // When the data set or the "leltar" table is missing, the list is empty, and each row
            // then reports the missing table itself.
            List<DataRow> elerhetoTermekek = adatbazis?.Tables["leltar"] is DataTable termekTabla
                ? ElerhetoTermekek(termekTabla)
                : new List<DataRow>();

            foreach (ExcelBevetelezesSorModel sor in feldolgozandoSorok)
            {
                AzonositTermeket(
                    adatbazis,
                    sor,
                    false,
                    normalizaltCikkszamIndex,
                    beszallitoId,
                    munkamenetiSorok,
                    elerhetoTermekek);
            }
        }

        /// <summary>
        /// Runs a fixed ladder: barcode first, then exact article number, then partial article
        /// number. At each level, session matches beat supplier-context matches. A single hit binds
        /// the row, several hits set an ambiguity message and stop, and no hit moves on to the next
        /// level.
        /// </summary>
        private static void AzonositTermeket(
            DataSet adatbazis,
            ExcelBevetelezesSorModel sor,
            bool keziAzonositasFelulirhato,
            IReadOnlyDictionary<int, List<CikkszamIndexBejegyzes>> cikkszamokTermekenkent,
            int? beszallitoId,
            IEnumerable<ExcelBevetelezesSorModel> munkamenetiSorok,
            List<DataRow> elerhetoTermekek = null)
        {
            // Rows bound or unbound by hand are kept as they are unless the caller allows
            // overriding them.
            if (sor == null || ((sor.KezzelKotott || sor.TermekKotesKezzelBontva) && !keziAzonositasFelulirhato))
            {
                return;
            }

            // The row is reset first, so the default "no sure match" status only remains when no
            // later step binds it or writes a more specific message.
            sor.KezzelKotott = false;
            BeallitNemAzonitott(sor, "Nincs biztos terméktörzs-találat.");
            DataTable termekek = adatbazis?.Tables["leltar"];

            if (termekek == null)
            {
                sor.Allapot = "A terméktörzs nem érhető el.";
                return;
            }

            // A list precomputed by the batch caller is reused. Otherwise it is derived from the
            // table for this single call.
            List<DataRow> aktivTermekek = elerhetoTermekek ?? ElerhetoTermekek(termekek);
            List<DataRow> vonalkodTalalatok = KeresVonalkodTalalatokat(adatbazis, aktivTermekek, sor);

            if (vonalkodTalalatok.Count == 1)
            {
                KapcsolTermekhez(adatbazis, sor, vonalkodTalalatok[0], false);
                return;
            }

            if (vonalkodTalalatok.Count > 1)
            {
                sor.Allapot = "A bejövő vonalkódok több különböző termékhez tartoznak.";
                return;
            }

            Dictionary<int, List<CikkszamIndexBejegyzes>> munkamenetiCikkszamIndex = KeszitMunkamenetiCikkszamIndexet(
                munkamenetiSorok,
                beszallitoId,
                sor);

            CikkszamTalalatEredmeny pontosTalalatok = KeresCikkszamTalalatokat(
                cikkszamokTermekenkent,
                aktivTermekek,
                sor,
                CikkszamTalalatTipus.PontosBejovoCikkszam,
                beszallitoId,
                munkamenetiCikkszamIndex);

            // Matches against pending session rows are checked before the database and win even
            // when database matches also exist.
            if (pontosTalalatok.MunkamenetiTalalatok.Count == 1)
            {
                KapcsolTermekhez(adatbazis, sor, pontosTalalatok.MunkamenetiTalalatok[0], false);
                return;
            }

            if (pontosTalalatok.MunkamenetiTalalatok.Count > 1)
            {
                sor.Allapot = "A cikkszám több függő Excel-hozzárendelésre illik. Válasszon terméket.";
                return;
            }

            if (pontosTalalatok.KontextusTalalatok.Count == 1)
            {
                KapcsolTermekhez(adatbazis, sor, pontosTalalatok.KontextusTalalatok[0], false);
                return;
            }

            if (pontosTalalatok.KontextusTalalatok.Count > 1)
            {
                sor.Allapot = beszallitoId.HasValue
                    ? "A cikkszám és a beszállító több termékre pontosan illik. Válasszon terméket."
                    : "A cikkszám több termékre pontosan illik. Töltse ki a beszállítót vagy válasszon terméket.";
                return;
            }

            // With a supplier set, a match whose entry has no supplier is accepted only if it is
            // the only match of any kind.
            if (beszallitoId.HasValue &&
                pontosTalalatok.KontextusTalalatok.Count == 0 &&
                pontosTalalatok.BeszallitoNelkulTalalatok.Count == 1 &&
                pontosTalalatok.OsszesTalalat.Count == 1)
            {
                KapcsolTermekhez(adatbazis, sor, pontosTalalatok.BeszallitoNelkulTalalatok[0], false);
                return;
            }

            // With a supplier set, any other exact hit stops here and asks for a choice, so the
            // partial search runs only when no exact hit exists. Without a supplier, the search
            // falls through to partial matching.
            if (beszallitoId.HasValue && pontosTalalatok.OsszesTalalat.Count > 0)
            {
                sor.Allapot = "A cikkszám más vagy ismeretlen beszállítói kontextusban szerepel. Válasszon terméket.";
                return;
            }

            // This second pass looks for master article numbers contained within the incoming one,
            // and applies the same precedence ladder as the exact pass.
            CikkszamTalalatEredmeny reszlegesTalalatok = KeresCikkszamTalalatokat(
                cikkszamokTermekenkent,
                aktivTermekek,
                sor,
                CikkszamTalalatTipus.TorzsCikkszamABejovoCikkszamban,
                beszallitoId,
                munkamenetiCikkszamIndex);

            if (reszlegesTalalatok.MunkamenetiTalalatok.Count == 1)
            {
                KapcsolTermekhez(adatbazis, sor, reszlegesTalalatok.MunkamenetiTalalatok[0], false);
                return;
            }

            if (reszlegesTalalatok.MunkamenetiTalalatok.Count > 1)
            {
                sor.Allapot = "A bejövő cikkszám több függő Excel-hozzárendelésre illik. Válasszon terméket.";
                return;
            }

            if (reszlegesTalalatok.KontextusTalalatok.Count == 1)
            {
                KapcsolTermekhez(adatbazis, sor, reszlegesTalalatok.KontextusTalalatok[0], false);
                return;
            }

            if (reszlegesTalalatok.KontextusTalalatok.Count > 1)
            {
                sor.Allapot = beszallitoId.HasValue
                    ? "A bejövő cikkszám több, a beszállítói kontextushoz tartozó törzscikkszámot is tartalmaz. Válasszon terméket."
                    : "A bejövő cikkszám több törzstermékre illik. Töltse ki a beszállítót vagy válasszon terméket.";
                return;
            }

            if (beszallitoId.HasValue &&
                reszlegesTalalatok.KontextusTalalatok.Count == 0 &&
                reszlegesTalalatok.BeszallitoNelkulTalalatok.Count == 1 &&
                reszlegesTalalatok.OsszesTalalat.Count == 1)
            {
                KapcsolTermekhez(adatbazis, sor, reszlegesTalalatok.BeszallitoNelkulTalalatok[0], false);
                return;
            }

            if (beszallitoId.HasValue && reszlegesTalalatok.OsszesTalalat.Count > 0)
            {
                sor.Allapot = "A bejövő cikkszám csak más vagy ismeretlen beszállítói kontextusban tartalmaz törzscikkszámot. Válasszon terméket.";
                return;
            }

            sor.Allapot = "Nincs biztos találat.";
        }

        /// <summary>
        /// Without a row, the table, or a template that is an existing product row, the trimmed
        /// incoming name and article number are returned as the suggestion.
        /// </summary>
        internal static ExcelUjTermekJavaslat KeszitUjTermekJavaslat(
            DataSet adatbazis,
            ExcelBevetelezesSorModel sor,
            DataRow mintaTermek)
        {
            string bejovoNev = (sor?.TermekNev ?? "").Trim();
            string bejovoCikkszam = (sor?.Cikkszam ?? "").Trim();
            DataTable termekek = adatbazis?.Tables["leltar"];

            if (sor == null || termekek == null || !MeglevoTermekSor(mintaTermek, termekek))
            {
                return new ExcelUjTermekJavaslat(bejovoNev, bejovoCikkszam);
            }

            List<DataRow> referenciaTermekek = MeglevoTermekek(termekek);
            Dictionary<string, MarkaJellemzo> markaIndex = KeszitMarkaIndexet(referenciaTermekek);
            MarkaJellemzo bejovoMarka = KeresMarkat(bejovoNev, markaIndex);
            string kivalasztottNev = Szoveg(mintaTermek, "nev").Trim();
            MarkaJellemzo kivalasztottMarka = KeresMarkat(kivalasztottNev, markaIndex);
            // For the name pattern, the template's brand falls back to one derived from the
            // template's own name. The article-number suggestion receives the looked-up brand
            // only, which may be null.
            MarkaJellemzo gyartoMintaMarkaja = kivalasztottMarka ?? KeszitEgyediNevMintaMarkat(kivalasztottNev);
            string ujNev = KeszitJavasoltUjTermekNevet(
                bejovoNev,
                kivalasztottNev,
                mintaTermek,
                referenciaTermekek,
                bejovoMarka,
                gyartoMintaMarkaja);
            string ujCikkszam = KeszitJavasoltUjTermekCikkszamot(
                adatbazis,
                bejovoCikkszam,
                bejovoNev,
                kivalasztottNev,
                referenciaTermekek,
                bejovoMarka,
                kivalasztottMarka);

            return new ExcelUjTermekJavaslat(ujNev, ujCikkszam);
        }

        /// <summary>
        /// Returns up to maximum candidates ranked by score. A non-positive maximum, a null row or
        /// a missing table gives an empty result.
        /// </summary>
        internal static IReadOnlyList<DataRow> KeresValoszinuTermekeket(
            DataSet adatbazis,
            ExcelBevetelezesSorModel sor,
            int maximum = 8,
            int? beszallitoId = null,
            IEnumerable<ExcelBevetelezesSorModel> munkamenetiSorok = null)
        {
            DataTable termekek = adatbazis?.Tables["leltar"];

            if (termekek == null || sor == null || maximum <= 0)
            {
                return Array.Empty<DataRow>();
            }

            List<DataRow> aktivEsInaktivTermekek = ElerhetoTermekek(termekek);
            List<DataRow> kiemeltNevTalalatok = KeresKiemeltNevTalalatokat(MeglevoTermekek(termekek), sor.TermekNev);
            // Highlighted name matches are merged into the candidate set and deduplicated by
            // product id, keeping the first occurrence.
            List<DataRow> eszrevetlenInaktivTalalatok = aktivEsInaktivTermekek
                .Concat(kiemeltNevTalalatok)
                .GroupBy(TermekId)
                .Select(csoport => csoport.First())
                .ToList();
            // Products in this set are later forced to the exact-name score of 999.
            HashSet<int> kiemeltTermekId = kiemeltNevTalalatok.Select(TermekId).ToHashSet();
            HashSet<string> bejovoCikkszamok = NormalizalBejovoCikkszamokat(sor);
            HashSet<string> bejovoCikkszamReszek = NormalizalHataroltAzonositoReszeket(sor.BejovoCikkszamok);
            HashSet<string> bejovoNevReszek = NormalizalHataroltAzonositoReszeket(new[] { sor.TermekNev });
            string bejovoRangsorolasiNev = RangsorolasiNev(sor.TermekNev, "");
            bool femcsigaFuroVan = bejovoRangsorolasiNev.StartsWith("FEMCSIGAFURO ", StringComparison.Ordinal);
            bool betonfuroVan = BetonfuroNev(sor.TermekNev);
            // The brand index is built only for concrete-drill names, because the brand bonus
            // below is applied only to those.
            MarkaJellemzo bejovoMarka = betonfuroVan ? KeresMarkat(sor.TermekNev, KeszitMarkaIndexet(eszrevetlenInaktivTalalatok)) : null;
            List<string> bejovoLexikaiSzavak = NevLexikaiSzavak(bejovoRangsorolasiNev);
            NevMeretProfil bejovoMeretProfil = NevMeretProfilja(bejovoRangsorolasiNev);
            Dictionary<string, int> nevSzoGyakorisag = KeszitNevSzoGyakorisagot(eszrevetlenInaktivTalalatok, true);
            List<string> fontosReferenciaSzavak = KeresBejovoFontosSzavakat(bejovoLexikaiSzavak, eszrevetlenInaktivTalalatok, true, true);
            Dictionary<int, List<CikkszamIndexBejegyzes>> normalizaltCikkszamIndex = KeszitNormalizaltCikkszamIndexet(adatbazis);
            Dictionary<int, List<CikkszamIndexBejegyzes>> munkamenetiCikkszamIndex = KeszitMunkamenetiCikkszamIndexet(
                munkamenetiSorok,
                beszallitoId,
                sor);

            List<(DataRow termek, int besorolasPontszam, int cikkszamPontszam, int nevPontszam, int nyersNevPontszam)> pontozottak =
                new List<(DataRow termek, int besorolasPontszam, int cikkszamPontszam, int nevPontszam, int nyersNevPontszam)>();

            foreach (DataRow termek in eszrevetlenInaktivTalalatok)
            {
                int cikkszamPontszam = 0;

                // A product's article score is the best score over its index and session entries.
                // Exact = 1000, partial in the incoming article = 800 + length, and part of the
                // incoming name = 650 + length, with length capped at 99. A matching supplier adds
                // 2000 and a session entry adds 4000. For example, a 6-character partial match
                // scores 806, or 2806 with the same supplier.
                foreach (CikkszamIndexBejegyzes bejegyzes in CikkszamBejegyzesek(normalizaltCikkszamIndex, munkamenetiCikkszamIndex, termek))
                {
                    string adatbazisCikkszam = bejegyzes.NormalizaltCikkszam;
                    int bejegyzesPontszam = 0;

                    if (bejovoCikkszamok.Contains(adatbazisCikkszam))
                    {
                        bejegyzesPontszam = 1000;
                    }
                    else if (MegbizhatoReszlegesCikkszam(adatbazisCikkszam) && bejovoCikkszamReszek.Contains(adatbazisCikkszam))
                    {
                        bejegyzesPontszam = 800 + Math.Min(adatbazisCikkszam.Length, 99);
                    }

                    if (MegbizhatoReszlegesCikkszam(adatbazisCikkszam) && bejovoNevReszek.Contains(adatbazisCikkszam))
                    {
                        bejegyzesPontszam = Math.Max(
                            bejegyzesPontszam,
                            650 + Math.Min(adatbazisCikkszam.Length, 99));
                    }

                    if (bejegyzesPontszam > 0 && beszallitoId.HasValue)
                    {
                        int? termekBeszallitoId = bejegyzes.BeszallitoId;

                        if (termekBeszallitoId == beszallitoId)
                        {
                            bejegyzesPontszam += 2000;
                        }
                    }

                    if (bejegyzesPontszam > 0 && bejegyzes.Munkameneti)
                    {
                        bejegyzesPontszam += 4000;
                    }

                    cikkszamPontszam = Math.Max(cikkszamPontszam, bejegyzesPontszam);
                }

                // Drill-type filters apply only when no article number matched. A metal twist
                // drill excludes other drill or HSS tool types, and a concrete drill keeps only
                // concrete-drill products.
                if (femcsigaFuroVan && cikkszamPontszam == 0 &&
                    MasFajtaFuroVagyHssSzerszam(Szoveg(termek, "nev") + " " + Szoveg(termek, "kat_str")))
                {
                    continue;
                }

                if (betonfuroVan && cikkszamPontszam == 0 &&
                    !BetonfuroNev(Szoveg(termek, "nev") + " " + Szoveg(termek, "kat_str")))
                {
                    continue;
                }

                string termekRangsorolasiNev = RangsorolasiNev(Szoveg(termek, "nev"), Szoveg(termek, "kat_str"));
                bool teljesNevEgyezes = string.Equals(
                    NormalizalNev(Szoveg(termek, "nev")),
                    NormalizalNev(sor.TermekNev),
                    StringComparison.Ordinal);
                int elsoNevPontszam = NevPontszam(
                    termekRangsorolasiNev,
                    Szoveg(termek, "kat_str"),
                    bejovoRangsorolasiNev,
                    bejovoLexikaiSzavak,
                    fontosReferenciaSzavak,
                    nevSzoGyakorisag,
                    eszrevetlenInaktivTalalatok.Count,
                    out bool csakJellemzokEllenoriztekSzerint,
                    true);

                // Sizes are compared only for a positive name score that NevPontszam flagged
                // through its out value. Wood-drill size rules are used when both sides are wood
                // drills.
                if (elsoNevPontszam > 0 && csakJellemzokEllenoriztekSzerint)
                {
                    NevMeretEgyezes meretEgyezes = OsszevetNevMereteket(
                        NevMeretProfilja(termekRangsorolasiNev),
                        bejovoMeretProfil,
                        (FafuroNev(termekRangsorolasiNev) || FafuroNev(Szoveg(termek, "kat_str"))) && FafuroNev(sor.TermekNev));

                    switch (meretEgyezes)
                    {
                        case NevMeretEgyezes.Teljes:
                            elsoNevPontszam += TeljesMeretEgyezesPont;
                            break;
                        case NevMeretEgyezes.Elsodleges:
                            elsoNevPontszam += ElsodlegesMeretEgyezesPont;
                            break;
                        case NevMeretEgyezes.Eltero:
                            elsoNevPontszam = Math.Max(1, elsoNevPontszam - ElteroMeretLevonas);
                            break;
                    }

                    // A concrete drill whose brand appears in the product name gets a further +180
                    // on top of a full or primary size match.
                    if (betonfuroVan && bejovoMarka != null &&
                        (meretEgyezes == NevMeretEgyezes.Teljes || meretEgyezes == NevMeretEgyezes.Elsodleges) &&
                        KeresMarkaElofordulast(Szoveg(termek, "nev"), bejovoMarka) != null)
                    {
                        elsoNevPontszam += ElsodlegesMeretEgyezesPont;
                    }
                }

                // The uncapped score is kept as a tie-breaker between products that hit the same
                // cap.
                int nyersNevPontszam = elsoNevPontszam;
                elsoNevPontszam = Math.Min(
                    elsoNevPontszam,
                    teljesNevEgyezes ? TeljesNevEgyezesPont : ReszlegesNevAlapuMaximumPont);

                if (kiemeltTermekId.Contains(TermekId(termek)))
                {
                    elsoNevPontszam = TeljesNevEgyezesPont;
                }

                // The classification score is the larger of the article and name scores. So an
                // exact article (1000) beats any name score, while a name score of 999 beats a
                // partial article score of 806. Products scoring zero are left out.
                int besorolasPontszam = Math.Max(cikkszamPontszam, elsoNevPontszam);

                if (besorolasPontszam > 0)
                {
                    pontozottak.Add((termek, besorolasPontszam, cikkszamPontszam, elsoNevPontszam, nyersNevPontszam));
                }
            }

            // Ties are broken by article score, capped name score and raw name score. After that,
            // available products come first, then name in culture-aware case-insensitive order,
            // then product id, so the order is deterministic.
            return pontozottak
                .OrderByDescending(elem => elem.besorolasPontszam)
                .ThenByDescending(elem => elem.cikkszamPontszam)
                .ThenByDescending(elem => elem.nevPontszam)
                .ThenByDescending(elem => elem.nyersNevPontszam)
                .ThenByDescending(elem => ElerhetoTermek(elem.termek))
                .ThenBy(elem => Szoveg(elem.termek, "nev"), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(elem => TermekId(elem.termek))
                .Select(elem => elem.termek)
                .Take(maximum)
                .ToList();
        }

    }
}
