/*
 * Matches an incoming Excel receiving row to product rows by barcode, by article number or by
 * product name. The name search first tries an exact normalized-name match, then falls back to a
 * stricter check: same brand, the same set of identifying words and a matching size profile. The
 * article-number search merges per-product entries from the `termek_cikkszamok` table with entries
 * taken from manually bound rows of the current session. It then sorts each hit by how its entries
 * relate to the given supplier. Helpers at the end keep only live (not Deleted or Detached)
 * product rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal static partial class ExcelBevetelezesImportKezelo
    {
        /// <summary>
        /// Returns an empty list for null or empty input. Exact normalized-name hits win outright;
        /// otherwise every fallback step must succeed or the result is empty. Both paths keep only
        /// the first row for each product id.
        /// </summary>
        private static List<DataRow> KeresKiemeltNevTalalatokat(
            IReadOnlyList<DataRow> termekek,
            string bejovoNev)
        {
            if (termekek == null || termekek.Count == 0 || string.IsNullOrWhiteSpace(bejovoNev))
            {
                return new List<DataRow>();
            }

            var normalizaltBejovoNev = NormalizalNev(bejovoNev);
            // Compares ordinally after both sides pass through NormalizalNev, so the equality
            // depends only on that normalization.
            var pontosTalalatok = termekek
                .Where(termek => string.Equals(
                    NormalizalNev(Szoveg(termek, "nev")),
                    normalizaltBejovoNev,
                    StringComparison.Ordinal))
                .GroupBy(TermekId)
                .Select(csoport => csoport.First())
                .ToList();

            // Exact hits skip all brand, word and size checks below.
            if (pontosTalalatok.Count > 0)
            {
                return pontosTalalatok;
            }

            // The fallback is anchored on a brand found in the incoming name; with no recognisable
            // brand nothing is matched.
            var markaIndex = KeszitMarkaIndexet(termekek);
            var bejovoMarka = KeresMarkat(bejovoNev, markaIndex);
            if (bejovoMarka == null)
            {
                return new List<DataRow>();
            }

            // The brand's own words are excluded here, so the comparison below rests only on the
            // remaining identifying words of the two names.
            var bejovoJelzoSzavak = KiemeltNevAzonositasSzavai(bejovoNev, bejovoMarka);
            if (bejovoJelzoSzavak.Count == 0)
            {
                return new List<DataRow>();
            }

            // The incoming name must yield at least one important word; each one must later appear
            // among a candidate's identifying words.
            var bejovoFontosSzavak = KeresBejovoFontosSzavakat(
                bejovoJelzoSzavak.ToList(),
                termekek,
                false,
                false);
            if (bejovoFontosSzavak.Count == 0)
            {
                return new List<DataRow>();
            }

            // Without a certain size in the incoming name the fallback is refused, because words
            // alone are not treated as enough to identify a product.
            var bejovoMeretek = NevMeretProfilja(bejovoNev);
            if (!bejovoMeretek.VanBiztosMeret)
            {
                return new List<DataRow>();
            }

            // A candidate must contain the same brand, have exactly the same identifying-word set
            // (not just a superset) and contain every important word, and then pass the size
            // check.
            return termekek
                .Where(termek => KeresMarkaElofordulast(Szoveg(termek, "nev"), bejovoMarka) != null)
                .Where(termek =>
                {
                    var termekNev = Szoveg(termek, "nev");
                    var termekJelzoSzavak = KiemeltNevAzonositasSzavai(termekNev, bejovoMarka);
                    if (!bejovoJelzoSzavak.SetEquals(termekJelzoSzavak) ||
                        !bejovoFontosSzavak.All(termekJelzoSzavak.Contains))
                    {
                        return false;
                    }

                    // The FafuroNev size semantics apply only when the incoming name is flagged
                    // and either the product name or its `kat_str` text is flagged too.
                    var fafuroSzemantika =
                        (FafuroNev(termekNev) || FafuroNev(Szoveg(termek, "kat_str"))) &&
                        FafuroNev(bejovoNev);
                    return BiztosKiemeltNevMeretEgyezes(
                        NevMeretProfilja(termekNev),
                        bejovoMeretek,
                        fafuroSzemantika);
                })
                .GroupBy(TermekId)
                .Select(csoport => csoport.First())
                .ToList();
        }


        /// <summary>
        /// Builds the identifying words of a name: its lexical words minus brand words and noise
        /// words, and minus `GERENDA` when FafuroNev flags the name. Article-number-like tokens are
        /// then added in normalized form. A null brand removes no words.
        /// </summary>
        private static HashSet<string> KiemeltNevAzonositasSzavai(string nev, MarkaJellemzo marka)
        {
            var fafuro = FafuroNev(nev);
            var markaSzavak = new HashSet<string>(
                marka?.NormalizaltSzavak ?? Array.Empty<string>(),
                StringComparer.Ordinal);
            var eredmeny = NevLexikaiSzavak(nev)
                .Where(szo => !markaSzavak.Contains(szo))
                .Where(szo => !KiemeltNevAzonositasZajszavak.Contains(szo) &&
                              (!fafuro || !string.Equals(szo, "GERENDA", StringComparison.Ordinal)))
                .ToHashSet(StringComparer.Ordinal);
            // A token counts if it mixes letters and digits and is not a size token, or if it is
            // all digits and the adjacent letter word is in TipusszamJeloloSzavak. Example: a
            // token `AB12` counts unless NevMeretTokenMinta matches it.
            foreach (Match cikkszamToken in BejovoCikkszamTokenMinta.Matches(nev ?? ""))
            {
                var valodiCikkszamToken =
                    cikkszamToken.Value.Any(char.IsLetter) &&
                    cikkszamToken.Value.Any(char.IsDigit) &&
                    !NevMeretTokenMinta.IsMatch(cikkszamToken.Value);
                var tipusszamToken =
                    cikkszamToken.Value.All(char.IsDigit) &&
                    TipusszamJeloloSzavak.Contains(SzomszedosBetusSzo(nev, cikkszamToken.Index, true));
                if (valodiCikkszamToken || tipusszamToken)
                {
                    var azon = NormalizalAzonosito(cikkszamToken.Value);
                    // Tokens that normalize to nothing are dropped so an empty string never enters
                    // the set.
                    if (azon.Length > 0) eredmeny.Add(azon);
                }
            }

            return eredmeny;
        }


        /// <summary>
        /// Requires both profiles to exist, both to have a certain size and OsszevetNevMereteket to
        /// report Teljes. Under FafuroNev semantics that is enough. Otherwise the profiles must be
        /// equal group by group, or each side must hold exactly one size with no uncertain bare
        /// sizes.
        /// </summary>
        private static bool BiztosKiemeltNevMeretEgyezes(
            NevMeretProfil termekMeretek,
            NevMeretProfil bejovoMeretek,
            bool fafuroMeretSzemantika)
        {
            if (termekMeretek == null ||
                bejovoMeretek == null ||
                !termekMeretek.VanBiztosMeret ||
                !bejovoMeretek.VanBiztosMeret ||
                OsszevetNevMereteket(termekMeretek, bejovoMeretek, fafuroMeretSzemantika) !=
                    NevMeretEgyezes.Teljes)
            {
                return false;
            }

            if (fafuroMeretSzemantika)
            {
                return true;
            }

            // Group counts are checked before Zip, because Zip stops at the shorter sequence and
            // would otherwise accept a profile with extra groups. Order matters, since
            // SequenceEqual is used throughout.
            var csoportosOsszegEgyezik =
                termekMeretek.Csoportok.Count == bejovoMeretek.Csoportok.Count &&
                termekMeretek.Csoportok
                    .Zip(bejovoMeretek.Csoportok, (bal, jobb) => bal.SequenceEqual(jobb))
                    .All(egyezik => egyezik) &&
                termekMeretek.OnalloMeretek.SequenceEqual(bejovoMeretek.OnalloMeretek) &&
                MindenCsupaszMeret(termekMeretek).SequenceEqual(MindenCsupaszMeret(bejovoMeretek));
            if (csoportosOsszegEgyezik)
            {
                return true;
            }

            // Fallback example: product with one bare size 10, incoming name with one group [10].
            // The group counts 0 and 1 fail above, but here both flattened lists are [10], so the
            // result is true if neither side has uncertain bare sizes.
            var termekMindenMeret = termekMeretek.Csoportok
                .SelectMany(csoport => csoport)
                .Concat(termekMeretek.OnalloMeretek)
                .Concat(termekMeretek.CsupaszMeretek)
                .ToList();
            var bejovoMindenMeret = bejovoMeretek.Csoportok
                .SelectMany(csoport => csoport)
                .Concat(bejovoMeretek.OnalloMeretek)
                .Concat(bejovoMeretek.CsupaszMeretek)
                .ToList();

            return termekMeretek.BizonytalanCsupaszMeretek.Count == 0 &&
                   bejovoMeretek.BizonytalanCsupaszMeretek.Count == 0 &&
                   termekMindenMeret.Count == 1 &&
                   bejovoMindenMeret.Count == 1 &&
                   termekMindenMeret[0] == bejovoMindenMeret[0];
        }


        /// <summary>
        /// Collects product ids for every barcode of the row through VonalkodKezelo.KeresTermekIds,
        /// so a null row or a row without barcodes returns empty.
        /// </summary>
        private static List<DataRow> KeresVonalkodTalalatokat(
            DataSet adatbazis,
            IEnumerable<DataRow> termekek,
            ExcelBevetelezesSorModel sor)
        {
            var termekIds = new HashSet<int>();
            foreach (var vonalkod in sor?.MindenVonalkod ?? Array.Empty<string>())
            {
                foreach (var termekId in VonalkodKezelo.KeresTermekIds(adatbazis, vonalkod))
                {
                    termekIds.Add(termekId);
                }
            }

            if (termekIds.Count == 0)
            {
                return new List<DataRow>();
            }

            // Only products in the passed list are returned even if a barcode points elsewhere;
            // each product appears once.
            return (termekek ?? Enumerable.Empty<DataRow>())
                .Where(termek => termekIds.Contains(TermekId(termek)))
                .GroupBy(TermekId)
                .Select(csoport => csoport.First())
                .ToList();
        }


        /// <summary>
        /// For each product, collects the merged master and session entries that match for the
        /// given tipus. Every matching product goes into OsszesTalalat. Its supplier relation then
        /// decides whether it is also added to the session, context or no-supplier lists.
        /// </summary>
        private static CikkszamTalalatEredmeny KeresCikkszamTalalatokat(
            IReadOnlyDictionary<int, List<CikkszamIndexBejegyzes>> cikkszamokTermekenkent,
            IEnumerable<DataRow> termekek,
            ExcelBevetelezesSorModel sor,
            CikkszamTalalatTipus tipus,
            int? beszallitoId,
            IReadOnlyDictionary<int, List<CikkszamIndexBejegyzes>> munkamenetiCikkszamokTermekenkent)
        {
            var eredmeny = new CikkszamTalalatEredmeny();
            var normalizaltBejovoCikkszamok = NormalizalBejovoCikkszamokat(sor);
            var normalizaltBejovoCikkszamReszek = NormalizalHataroltAzonositoReszeket(
                sor.BejovoCikkszamok);

            foreach (var termek in termekek ?? Enumerable.Empty<DataRow>())
            {
                var termekCikkszamok = CikkszamBejegyzesek(
                    cikkszamokTermekenkent,
                    munkamenetiCikkszamokTermekenkent,
                    termek);
                // The list is created on the first match only; null afterwards means the product
                // had no matching entry.
                List<CikkszamIndexBejegyzes> illeszkedesek = null;
                for (int i = 0; i < termekCikkszamok.Count; i++)
                {
                    var bejegyzes = termekCikkszamok[i];
                    if (CikkszamIlleszkedik(
                        bejegyzes.NormalizaltCikkszam,
                        normalizaltBejovoCikkszamok,
                        normalizaltBejovoCikkszamReszek,
                        tipus))
                    {
                        illeszkedesek ??= new List<CikkszamIndexBejegyzes>();
                        illeszkedesek.Add(bejegyzes);
                    }
                }

                if (illeszkedesek == null)
                {
                    continue;
                }

                eredmeny.OsszesTalalat.Add(termek);
                // A session hit needs a matching session entry, and that entry's supplier must
                // equal beszallitoId when one is given.
                if (illeszkedesek.Any(bejegyzes => bejegyzes.Munkameneti &&
                    (!beszallitoId.HasValue || bejegyzes.BeszallitoId == beszallitoId)))
                {
                    eredmeny.MunkamenetiTalalatok.Add(termek);
                }

                // With no supplier given, every hit is a context hit. With a supplier given, a
                // product whose matching entries all belong to other suppliers lands only in
                // OsszesTalalat.
                if (!beszallitoId.HasValue ||
                    illeszkedesek.Any(bejegyzes => bejegyzes.BeszallitoId == beszallitoId))
                {
                    eredmeny.KontextusTalalatok.Add(termek);
                }
                else if (illeszkedesek.All(bejegyzes => !bejegyzes.BeszallitoId.HasValue))
                {
                    eredmeny.BeszallitoNelkulTalalatok.Add(termek);
                }
            }

            return eredmeny;
        }


        /// <summary>
        /// PontosBejovoCikkszam needs the master number to be one of the incoming numbers.
        /// TorzsCikkszamABejovoCikkszamban needs it to contain a letter, be at least 4 characters
        /// long and equal some joined token run of the incoming numbers. Unknown types never match.
        /// </summary>
        private static bool CikkszamIlleszkedik(
            string torzsCikk,
            IReadOnlySet<string> bejovoCikkek,
            IReadOnlySet<string> bejovoCikkReszek,
            CikkszamTalalatTipus tipus)
        {
            if (string.IsNullOrWhiteSpace(torzsCikk))
            {
                return false;
            }

            return tipus switch
            {
                CikkszamTalalatTipus.PontosBejovoCikkszam =>
                    bejovoCikkek.Contains(torzsCikk),
                CikkszamTalalatTipus.TorzsCikkszamABejovoCikkszamban =>
                    torzsCikk.Any(char.IsLetter) &&
                    MegbizhatoReszlegesCikkszam(torzsCikk) &&
                    bejovoCikkReszek.Contains(torzsCikk),
                _ => false
            };
        }


        private static HashSet<string> NormalizalBejovoCikkszamokat(ExcelBevetelezesSorModel sor)
        {
            return (sor?.BejovoCikkszamok ?? Array.Empty<string>())
                .Select(NormalizalAzonosito)
                .Where(cikkszam => cikkszam.Length > 0)
                .ToHashSet(StringComparer.Ordinal);
        }


        /// <summary>
        /// Applies NFKC normalization, splits each value into letter/digit runs, uppercases them
        /// and adds every contiguous concatenation of at least 4 characters. Example: `AB-12 x7`
        /// gives tokens AB, 12, X7 and adds AB12, AB12X7 and 12X7. The work grows quadratically
        /// with the token count.
        /// </summary>
        private static HashSet<string> NormalizalHataroltAzonositoReszeket(
            IEnumerable<string> ertekek)
        {
            var eredmeny = new HashSet<string>(StringComparer.Ordinal);
            foreach (var ertek in ertekek ?? Enumerable.Empty<string>())
            {
                var tokenek = Regex.Matches((ertek ?? "").Normalize(NormalizationForm.FormKC), @"[\p{L}\p{N}]+")
                    .Cast<Match>()
                    .Select(m => m.Value.ToUpperInvariant())
                    .ToList();
                for (int kezdet = 0; kezdet < tokenek.Count; kezdet++)
                {
                    var rendezett = new StringBuilder();
                    for (int veg = kezdet; veg < tokenek.Count; veg++)
                    {
                        rendezett.Append(tokenek[veg]);
                        if (rendezett.Length >= 4)
                        {
                            eredmeny.Add(rendezett.ToString());
                        }
                    }
                }
            }

            return eredmeny;
        }


        /// <summary>
        /// Returns the session entries when there are no master entries, the master entries when
        /// there are no session entries, and an empty array when neither exists. When both exist,
        /// the lists are concatenated and deduplicated.
        /// </summary>
        private static IReadOnlyList<CikkszamIndexBejegyzes> CikkszamBejegyzesek(
            IReadOnlyDictionary<int, List<CikkszamIndexBejegyzes>> cikkszamokTermekenkent,
            IReadOnlyDictionary<int, List<CikkszamIndexBejegyzes>> munkamenetiCikkszamokTermekenkent,
            DataRow termek)
        {
            var termekId = TermekId(termek);
            List<CikkszamIndexBejegyzes> torzsBejegyzesek = null;
            List<CikkszamIndexBejegyzes> munkamenetiBejegyzesek = null;
            if (cikkszamokTermekenkent != null)
            {
                cikkszamokTermekenkent.TryGetValue(termekId, out torzsBejegyzesek);
            }

            if (munkamenetiCikkszamokTermekenkent != null)
            {
                munkamenetiCikkszamokTermekenkent.TryGetValue(termekId, out munkamenetiBejegyzesek);
            }

            if (torzsBejegyzesek == null || torzsBejegyzesek.Count == 0)
            {
                // The cast gives both operands of `??` a common type.
                return (IReadOnlyList<CikkszamIndexBejegyzes>)munkamenetiBejegyzesek ??
                       Array.Empty<CikkszamIndexBejegyzes>();
            }

            if (munkamenetiBejegyzesek == null || munkamenetiBejegyzesek.Count == 0)
            {
                return torzsBejegyzesek;
            }

            var eredmeny = new List<CikkszamIndexBejegyzes>(torzsBejegyzesek);
            eredmeny.AddRange(munkamenetiBejegyzesek);
            // The key joins the number, the supplier id and the session flag with a unit
            // separator, so a master entry and a session entry for the same number both survive.
            // Master entries come first, so their copy is kept among equal keys.
            return eredmeny
                .GroupBy(bejegyzes => bejegyzes.NormalizaltCikkszam + "\u001f" +
                                      bejegyzes.BeszallitoId?.ToString(CultureInfo.InvariantCulture) +
                                      "\u001f" + (bejegyzes.Munkameneti ? "1" : "0"),
                         StringComparer.Ordinal)
                .Select(csoport => csoport.First())
                .ToList();
        }


        /// <summary>
        /// Only manually bound rows with a product id, marked CikkszamTorzsbeAtveheto, and not the
        /// row being matched contribute entries. All entries get the given supplier id and are
        /// flagged Munkameneti.
        /// </summary>
        private static Dictionary<int, List<CikkszamIndexBejegyzes>>
            KeszitMunkamenetiCikkszamIndexet(
                IEnumerable<ExcelBevetelezesSorModel> munkamenetiSorok,
                int? beszallitoId,
                ExcelBevetelezesSorModel aktualisSor)
        {
            var eredmeny = new Dictionary<int, List<CikkszamIndexBejegyzes>>();
            foreach (var munkamenetiSor in munkamenetiSorok ?? Enumerable.Empty<ExcelBevetelezesSorModel>())
            {
                if (ReferenceEquals(munkamenetiSor, aktualisSor) ||
                    !munkamenetiSor.TermekId.HasValue ||
                    !munkamenetiSor.KezzelKotott ||
                    !munkamenetiSor.CikkszamTorzsbeAtveheto)
                {
                    continue;
                }

                var termekId = munkamenetiSor.TermekId.Value;
                if (!eredmeny.TryGetValue(termekId, out var termekCikkszamai))
                {
                    termekCikkszamai = new List<CikkszamIndexBejegyzes>();
                    eredmeny.Add(termekId, termekCikkszamai);
                }

                // Duplicates are checked by number only, which is enough here because every entry
                // carries the same supplier id.
                foreach (var cikkszam in NormalizalBejovoCikkszamokat(munkamenetiSor))
                {
                    if (!termekCikkszamai.Any(bejegyzes =>
                        string.Equals(bejegyzes.NormalizaltCikkszam, cikkszam, StringComparison.Ordinal)))
                    {
                        termekCikkszamai.Add(new CikkszamIndexBejegyzes
                        {
                            TermekId = termekId,
                            NormalizaltCikkszam = cikkszam,
                            BeszallitoId = beszallitoId,
                            Munkameneti = true
                        });
                    }
                }
            }

            return eredmeny;
        }


        /// <summary>
        /// Returns an empty index when the dataset or the `termek_cikkszamok` table is missing.
        /// Each product's entries are unique by normalized number plus supplier id.
        /// </summary>
        private static Dictionary<int, List<CikkszamIndexBejegyzes>>
            KeszitNormalizaltCikkszamIndexet(DataSet adatbazis)
        {
            var eredmeny = new Dictionary<int, List<CikkszamIndexBejegyzes>>();
            var termekCikkszamok = adatbazis?.Tables["termek_cikkszamok"];
            if (termekCikkszamok == null)
            {
                return eredmeny;
            }

            foreach (DataRow sor in termekCikkszamok.Rows)
            {
                // Deleted rows must be skipped before any field is read, since ADO.NET throws when
                // the current values of a Deleted row are accessed.
                if (sor.RowState == DataRowState.Deleted ||
                    sor.RowState == DataRowState.Detached ||
                    sor.IsNull("termek_id") ||
                    sor.IsNull("eredeti_cikkszam"))
                {
                    continue;
                }

                var cikkszam = NormalizalAzonosito(Convert.ToString(sor["eredeti_cikkszam"]));
                if (cikkszam.Length == 0)
                {
                    continue;
                }

                var termekId = Convert.ToInt32(sor["termek_id"]);
                if (!eredmeny.TryGetValue(termekId, out var termekCikkszamai))
                {
                    termekCikkszamai = new List<CikkszamIndexBejegyzes>();
                    eredmeny.Add(termekId, termekCikkszamai);
                }

                // The supplier column is optional; when it is absent or null the entry has no
                // supplier and counts as a no-supplier entry during matching.
                int? sorBeszallitoId =
                    termekCikkszamok.Columns.Contains("beszallito_id") && !sor.IsNull("beszallito_id")
                    ? Convert.ToInt32(sor["beszallito_id"])
                    : null;
                if (!termekCikkszamai.Any(bejegyzes =>
                    string.Equals(bejegyzes.NormalizaltCikkszam, cikkszam, StringComparison.Ordinal) &&
                    bejegyzes.BeszallitoId == sorBeszallitoId))
                {
                    termekCikkszamai.Add(new CikkszamIndexBejegyzes
                    {
                        TermekId = termekId,
                        NormalizaltCikkszam = cikkszam,
                        BeszallitoId = sorBeszallitoId
                    });
                }
            }

            return eredmeny;
        }


        /// <summary>
        /// The 4-character minimum matches the threshold used when building incoming token runs, so
        /// shorter master numbers can never match partially.
        /// </summary>
        internal static bool MegbizhatoReszlegesCikkszam(string normalizaltCikkszam)
        {
            return !string.IsNullOrWhiteSpace(normalizaltCikkszam) && normalizaltCikkszam.Length >= 4;
        }


        /// <summary>
        /// Narrows the live rows further with ElerhetoTermek.
        /// </summary>
        private static List<DataRow> ElerhetoTermekek(DataTable leltar)
        {
            return MeglevoTermekek(leltar)
                .Where(ElerhetoTermek)
                .ToList();
        }


        /// <summary>
        /// A null table gives an empty list; Deleted and Detached rows are dropped.
        /// </summary>
        private static List<DataRow> MeglevoTermekek(DataTable leltar)
        {
            if (leltar == null)
            {
                return new List<DataRow>();
            }

            return leltar.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted &&
                              sor.RowState != DataRowState.Detached)
                .ToList();
        }


        /// <summary>
        /// True only for a non-null, live row that belongs to this exact table instance, so an
        /// equal-looking row from another table does not count.
        /// </summary>
        private static bool MeglevoTermekSor(DataRow sor, DataTable leltar)
        {
            return sor != null &&
                   ReferenceEquals(sor.Table, leltar) &&
                   sor.RowState != DataRowState.Deleted &&
                   sor.RowState != DataRowState.Detached;
        }

    }
}
