/*
 * Derives size and brand information from product names so that rows imported from Excel can be
 * matched against existing products, or can borrow an existing product's name as a template. Size
 * candidates come from regex matches on the name. A separate path handles names recognised as
 * FAFURO names, whose single thickness-by-width pair is compared and rewritten smaller value
 * first. Brands are indexed from the trailing words of existing product names, extended to two
 * words when the pair recurs consistently, and kept only when at least two distinct products share
 * them. ErosUjTermekNevSablon combines the name score, the important-word match and the size
 * comparison to decide whether an existing product is a strong template.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDataReader;
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF
{
    /// <summary>
    /// Excel-alapú bevételezéshez használt terméknév-sablonok: méretek és márkanevek felismerése.
    /// </summary>
    internal static partial class ExcelBevetelezesImportKezelo
    {
        /// <summary>
        /// Yields labelled sizes in two passes. The first pass takes standalone sizes, then
        /// diameter matches that do not start where a standalone size starts, skipping any match
        /// that lies inside one of the given size groups. The second pass takes whole size groups,
        /// but only those whose role is "atmero". A match is dropped whenever OnalloNevMeret fails,
        /// NevMeretSzerepe returns null, or MegjeloltMeretKeszitese produces no value.
        /// </summary>
        private static IEnumerable<MegjeloltNevMeret> MegjeloltNevMeretek(string nev, IReadOnlyList<Match> csoportok)
        {
            Match[] egysegesMeretek = NevOnalloMeretMinta.Matches(nev).Cast<Match>().ToArray();

            // Diameter matches are compared by start index with the standalone matches, so the
            // same text position is not labelled twice.
            IEnumerable<Match> atmeroMeretek = NevOnalloAtmeroMinta.Matches(nev)
                .Cast<Match>()
                .Where(atmero => egysegesMeretek.All(meret => meret.Index != atmero.Index));

            foreach (Match meret in egysegesMeretek.Concat(atmeroMeretek))
            {
                if (!OnalloNevMeret(nev, meret))
                    continue;

                // A size whose start index falls in the half-open span [group index, group index +
                // length) belongs to that group, and the second loop handles it.
                if (csoportok.Any(c => meret.Index >= c.Index && meret.Index < c.Index + c.Length))
                    continue;

                string szerep = NevMeretSzerepe(nev, meret);
                if (szerep == null)
                    continue;

                var jelolt = MegjeloltMeretKeszitese(szerep, meret.Groups["szam"], meret.Groups["egyseg"].Value, 0);
                if (jelolt.HasValue)
                    yield return jelolt.Value;
            }

            foreach (Match csoport in csoportok)
            {
                // Only groups that are standalone and whose role is exactly "atmero" are labelled
                // here; groups with other roles yield nothing from this loop.
                if (!OnalloNevMeret(nev, csoport) || NevMeretSzerepe(nev, csoport) != "atmero")
                    continue;

                Match[] elemek = NevMeretcsoportElemMinta.Matches(csoport.Value).Cast<Match>().ToArray();
                if (elemek.Length == 0)
                    continue;

                // The group's number comes from its first element. When that element has no unit,
                // a unit found on the other elements is used instead.
                string egyseg = elemek[0].Groups["egyseg"].Value;
                if (egyseg.Length == 0)
                {
                    // Gathers the distinct non-empty units of all elements, ignoring case. For
                    // elements with units "", "mm" and "MM" this gives one unit, "mm". For
                    // elements with units "", "cm" and "mm" it gives two, and the group is skipped
                    // because the unit is ambiguous.
                    string[] egysegek = elemek.Select(t => t.Groups["egyseg"].Value)
                        .Where(e => e.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();

                    if (egysegek.Length > 1)
                        continue;

                    // With no unit on any element, millimetres are assumed.
                    egyseg = egysegek.SingleOrDefault() ?? "MM";
                }

                var jelolt = MegjeloltMeretKeszitese("atmero", elemek[0].Groups["szam"], egyseg, csoport.Index);
                if (jelolt.HasValue)
                    yield return jelolt.Value;
            }
        }
        /// <summary>
        /// Returns a value only when the whole name contains exactly one size-group match, and the
        /// profile of that match's text holds exactly one group of exactly two numbers. The two
        /// numbers are returned in their written order; a null name is treated as empty.
        /// </summary>
        internal static (Match Meret, decimal Szelesseg, decimal Hossz)? EgyetlenKetTaguNevMeret(string nev)
        {
            MatchCollection csoportok = NevMeretcsoportMinta.Matches(nev ?? "");
            if (csoportok.Count != 1)
                return null;

            NevMeretProfil profil = NevMeretProfilja(csoportok[0].Value);
            if (profil.Csoportok.Count != 1 || profil.Csoportok[0] is not { Length: 2 } meretek)
                return null;

            return (csoportok[0], meretek[0], meretek[1]);
        }

        /// <summary>
        /// When both names are FAFURO names and the incoming name's sizes are exactly one
        /// two-number group, the first size group in the template name is replaced with the
        /// incoming pair, written thickness first. For an incoming "120x6" the pair becomes 6 and
        /// 120; since 120 &gt;= 12 the template's group is replaced by "6x120". For "10x15" the
        /// check 15 &lt; 20 fails, and the template is returned unchanged.
        /// </summary>
        private static string KanonizalFafuroMeretpart(string mintaNev, string bejovoNev)
        {
            if (!FafuroNev(mintaNev) || !FafuroNev(bejovoNev))
                return mintaNev;

            NevMeretProfil profil = NevMeretProfilja(bejovoNev);
            if (!KizarolagosKetMeretesCsoport(profil))
                return mintaNev;

            decimal[] meretek = profil.Csoportok[0];
            decimal vastagsag = Math.Min(meretek[0], meretek[1]);
            decimal szelesseg = Math.Max(meretek[0], meretek[1]);
            if (szelesseg < vastagsag * 2m)
                return mintaNev;

            // Only the first group in the template is replaced; with no group in the template, the
            // template name is returned unchanged.
            Match csoport = NevMeretcsoportMinta.Match(mintaNev ?? "");
            if (!csoport.Success)
                return mintaNev;

            string kanonizalt = FormazMillimeterMeretet(vastagsag) + "x" + FormazMillimeterMeretet(szelesseg);
            return mintaNev.Substring(0, csoport.Index) + kanonizalt + mintaNev.Substring(csoport.Index + csoport.Length);
        }

        private static string FormazMillimeterMeretet(decimal ertek)
        {
            // Uses Hungarian formatting, so 6.5 becomes "6,5" and 12.00 becomes "12": the optional
            // digits drop trailing zeros and the decimal point.
            return ertek.ToString("0.############################", CultureInfo.GetCultureInfo("hu-HU"));
        }

        /// <summary>
        /// Extends a brand's start leftwards over the template's preceding letter words, nearest
        /// first, and returns the earliest start that was absorbed.
        /// </summary>
        private static int KiterjesztMarkaKezdetet(string mintaNev, NevSzoElofordulas marka, string bejovoNev)
        {
            int kezdet = marka.Kezdet;
            int zartKezdet = marka.Kezdet;
            List<string> bejovoSzavak = NevLexikaiSzavak(bejovoNev);

            foreach (NevSzoElofordulas elozo in NevBetusSzavak(mintaNev).Where(e => e.Kezdet + e.Hossz <= marka.Kezdet).OrderByDescending(e => e.Kezdet))
            {
                // Stops at the first preceding word that matches any of four conditions: a letter
                // or digit lies between it and the current left edge (a number, for example), it
                // is the unit word MM, CM or M, or it probably matches a word of the incoming
                // name. Such words describe the product rather than the brand.
                if (mintaNev.Substring(elozo.Kezdet + elozo.Hossz, zartKezdet - elozo.Kezdet - elozo.Hossz).Any(char.IsLetterOrDigit) ||
                    string.Equals(elozo.Normalizalt, "MM", StringComparison.Ordinal) ||
                    string.Equals(elozo.Normalizalt, "CM", StringComparison.Ordinal) ||
                    string.Equals(elozo.Normalizalt, "M", StringComparison.Ordinal))
                    break;

                if (bejovoSzavak.Any(szo => NevSzoValoszinuEgyezes(elozo.Normalizalt, szo)))
                    break;

                // zartKezdet moves along with kezdet, so the next gap is measured to the newly
                // absorbed word and not to the original brand start.
                kezdet = elozo.Kezdet;
                zartKezdet = elozo.Kezdet;
            }

            return kezdet;
        }

        /// <summary>
        /// A template is strong only when all three hold: the name score is positive, an important
        /// incoming word matched, and the sizes either match fully or form a pair that
        /// BiztonsagosFafuroMeretparSablon accepts. A null template or an empty product list
        /// returns false before any scoring.
        /// </summary>
        private static bool ErosUjTermekNevSablon(string bejovoNev, DataRow mintaTermek, IReadOnlyList<DataRow> termekek)
        {
            if (mintaTermek == null || termekek == null || termekek.Count == 0)
                return false;

            List<string> bejovoSzavak = NevLexikaiSzavak(bejovoNev);
            List<string> bejovoFontosSzavak = KeresBejovoFontosSzavakat(bejovoSzavak, termekek, false, false);
            Dictionary<string, int> szoGyakorisag = KeszitNevSzoGyakorisagot(termekek, false);
            int osszesTermek = termekek.Count;
            bool fontosEgyezes;
            int pontszam = NevPontszam(Szoveg(mintaTermek, "nev"), Szoveg(mintaTermek, "kat_str"), bejovoNev, bejovoSzavak, bejovoFontosSzavak, szoGyakorisag, osszesTermek, out fontosEgyezes);

            NevMeretProfil mintaMeretek = NevMeretProfilja(Szoveg(mintaTermek, "nev"));
            NevMeretProfil bejovoMeretek = NevMeretProfilja(bejovoNev);

            // The template counts as a FAFURO product when either its name or its category text is
            // recognised as one; the incoming name must be recognised on its own.
            bool mindketFafuro = (FafuroNev(Szoveg(mintaTermek, "nev")) || FafuroNev(Szoveg(mintaTermek, "kat_str"))) && FafuroNev(bejovoNev);
            var meretekEgyeznek = OsszevetNevMereteket(mintaMeretek, bejovoMeretek, mindketFafuro);
            bool biztonsagosFafuroMeretpar = BiztonsagosFafuroMeretparSablon(
                Szoveg(mintaTermek, "nev"),
                bejovoNev,
                mintaMeretek,
                bejovoMeretek);

            return pontszam > 0 && fontosEgyezes &&
                   (meretekEgyeznek == NevMeretEgyezes.Teljes || biztonsagosFafuroMeretpar);
        }

        /// <summary>
        /// Accepts differing FAFURO size pairs when both names hold only one two-number group and
        /// the larger dimensions are equal. Each larger dimension must also be at least twice its
        /// own smaller one. For example, 6x120 against 8x120 passes because the widths match and
        /// 120 &gt;= 16. The pair 10x15 against 12x15 fails because 15 &lt; 20.
        /// </summary>
        private static bool BiztonsagosFafuroMeretparSablon(string mintaNev, string bejovoNev, NevMeretProfil mintaMeretek, NevMeretProfil bejovoMeretek)
        {
            if (!FafuroNev(mintaNev) || !FafuroNev(bejovoNev) || !KizarolagosKetMeretesCsoport(mintaMeretek) || !KizarolagosKetMeretesCsoport(bejovoMeretek))
                return false;

            decimal[] mintaMeretpar = mintaMeretek.Csoportok[0];
            decimal[] bejovoMeretpar = bejovoMeretek.Csoportok[0];
            decimal mintaVastagsag = Math.Min(mintaMeretpar[0], mintaMeretpar[1]);
            decimal mintaSzelesseg = Math.Max(mintaMeretpar[0], mintaMeretpar[1]);
            decimal bejovoVastagsag = Math.Min(bejovoMeretpar[0], bejovoMeretpar[1]);
            decimal bejovoSzelesseg = Math.Max(bejovoMeretpar[0], bejovoMeretpar[1]);

            return mintaSzelesseg == bejovoSzelesseg &&
                   mintaSzelesseg >= mintaVastagsag * 2m &&
                   bejovoSzelesseg >= bejovoVastagsag * 2m;
        }

        /// <summary>
        /// True only for a non-null profile with exactly one group of exactly two numbers and no
        /// standalone, bare or uncertain bare sizes. Comparing and rewriting the pair is therefore
        /// only done when nothing else in the name states a size.
        /// </summary>
        private static bool KizarolagosKetMeretesCsoport(NevMeretProfil profil)
        {
            return profil != null &&
                   profil.Csoportok.Count == 1 &&
                   profil.Csoportok[0].Length == 2 &&
                   profil.OnalloMeretek.Count == 0 &&
                   profil.CsupaszMeretek.Count == 0 &&
                   profil.BizonytalanCsupaszMeretek.Count == 0;
        }

        private static bool FafuroNev(string nev)
        {
            // A tolerant word comparison is used, so any one word that probably matches "FAFURO"
            // is enough.
            return NevLexikaiSzavak(nev).Any(szo => NevSzoValoszinuEgyezes("FAFURO", szo));
        }

        /// <summary>
        /// Builds the brand index from existing products: each candidate name contributes its last
        /// letter word, or a two-word brand when that pair is consistent across products.
        /// </summary>
        private static Dictionary<string, MarkaJellemzo> KeszitMarkaIndexet(IEnumerable<DataRow> termekek)
        {
            var jeloltek = new List<MarkaJeloltSor>();

            foreach (DataRow termek in termekek ?? Enumerable.Empty<DataRow>())
            {
                string nev = Szoveg(termek, "nev");
                List<NevSzoElofordulas> szavak = NevBetusSzavak(nev);
                NevSzoElofordulas vegszo = szavak.LastOrDefault();
                // A final word qualifies only if it is at least three letters long, is not a known
                // non-brand word, and is followed by no letters or digits. In a name ending in a
                // size such as "12mm", the last letter word is followed by a digit, so the name is
                // skipped.
                if (vegszo == null || vegszo.Normalizalt.Length < 3 || NemMarkaJelleguSzo(vegszo.Normalizalt))
                    continue;

                if (nev.Substring(vegszo.Kezdet + vegszo.Hossz).Any(char.IsLetterOrDigit))
                    continue;

                jeloltek.Add(new MarkaJeloltSor { Termek = termek, Nev = nev, Szavak = szavak });
            }

            string ParKulcs(MarkaJeloltSor jelolt)
            {
                // The U+001F unit separator joins the two words so that a pair key cannot collide
                // with a single brand containing a space.
                return jelolt.ElozoSzo.Normalizalt + "\u001F" + jelolt.Vegszo.Normalizalt;
            }

            // For each qualifying ElozoSzo + Vegszo pair, counts how many distinct product IDs
            // carry it; repeated rows of the same product count once.
            Dictionary<string, int> elofordulasSzama = jeloltek
                .Where(jelolt => jelolt.ElozoSzo != null &&
                                 jelolt.ElozoSzo.Normalizalt.Length >= 3 &&
                                 !NemMarkaJelleguSzo(jelolt.ElozoSzo.Normalizalt) &&
                                 NevSzavakKozottCsakElvalaszto(jelolt.Nev, jelolt.ElozoSzo, jelolt.Vegszo))
                .GroupBy(ParKulcs, StringComparer.Ordinal)
                .ToDictionary(
                    csoport => csoport.Key,
                    csoport => csoport.Select(jelolt => TermekId(jelolt.Termek)).Distinct().Count(),
                    StringComparer.Ordinal);

            // Maps every non-final word of every candidate to the set of distinct final words it
            // appears before anywhere in that name. A word seen ahead of several different final
            // words is not bound to one brand.
            var ikerSzotEloTartoSzavak = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (MarkaJeloltSor jelolt in jeloltek)
            {
                foreach (NevSzoElofordulas eloSzo in jelolt.Szavak.Take(jelolt.Szavak.Count - 1))
                {
                    if (!ikerSzotEloTartoSzavak.TryGetValue(eloSzo.Normalizalt, out HashSet<string> vegszavak))
                    {
                        vegszavak = new HashSet<string>(StringComparer.Ordinal);
                        ikerSzotEloTartoSzavak.Add(eloSzo.Normalizalt, vegszavak);
                    }

                    vegszavak.Add(jelolt.Vegszo.Normalizalt);
                }
            }

            var index = new Dictionary<string, MarkaJellemzo>(StringComparer.Ordinal);

            foreach (MarkaJeloltSor jelolt in jeloltek)
            {
                NevSzoElofordulas elozoSzo = jelolt.ElozoSzo;
                // Two-word brands need at least three words in the name. ElozoSzo must itself
                // qualify as a brand-like word, with only separators between it and Vegszo. The
                // pair must occur in at least two products, and ElozoSzo must precede only one
                // distinct final word across all candidates. If the earlier word also appears
                // ahead of a different final word elsewhere, the single final word is used.
                bool kettosMarkaJellegu = elozoSzo != null &&
                                          jelolt.Szavak.Count >= 3 &&
                                          elozoSzo.Normalizalt.Length >= 3 &&
                                          !NemMarkaJelleguSzo(elozoSzo.Normalizalt) &&
                                          NevSzavakKozottCsakElvalaszto(jelolt.Nev, elozoSzo, jelolt.Vegszo) &&
                                          elofordulasSzama.TryGetValue(ParKulcs(jelolt), out int elofordulas) &&
                                          elofordulas >= 2 &&
                                          ikerSzotEloTartoSzavak.TryGetValue(elozoSzo.Normalizalt, out HashSet<string> elozoVegszavak) &&
                                          elozoVegszavak.Count == 1;

                string normalizalt = kettosMarkaJellegu
                    ? elozoSzo.Normalizalt + " " + jelolt.Vegszo.Normalizalt
                    : jelolt.Vegszo.Normalizalt;
                // The display name is cut from the original text, keeping the original letters and
                // the separator between the two words.
                string megjelenitesiNev = kettosMarkaJellegu
                    ? jelolt.Nev.Substring(elozoSzo.Kezdet, jelolt.Vegszo.Kezdet + jelolt.Vegszo.Hossz - elozoSzo.Kezdet)
                    : jelolt.Vegszo.Ertek;
                if (!index.TryGetValue(normalizalt, out MarkaJellemzo marka))
                {
                    marka = new MarkaJellemzo
                    {
                        Normalizalt = normalizalt,
                        NormalizaltSzavak = normalizalt.Split(' '),
                        MegjelenitesiNev = megjelenitesiNev
                    };
                    index.Add(marka.Normalizalt, marka);
                }

                int aktualisTermekId = TermekId(jelolt.Termek);
                // TermekIds is a set, so a product appearing in several rows is listed once under
                // a brand.
                if (marka.TermekIds.Add(aktualisTermekId))
                    marka.Termekek.Add(jelolt.Termek);
            }

            // Brands carried by fewer than two distinct products are dropped, because a single
            // product does not show that its last word is a brand.
            return index
                .Where(par => par.Value.Termekek.Count >= 2)
                .ToDictionary(par => par.Key, par => par.Value, StringComparer.Ordinal);
        }

        /// <summary>
        /// Picks the brand whose last occurrence in the name ends furthest to the right; on a tie,
        /// the brand with more words wins. An empty or null index returns null.
        /// </summary>
        private static MarkaJellemzo KeresMarkat(string nev, IReadOnlyDictionary<string, MarkaJellemzo> markaIndex)
        {
            if (markaIndex == null || markaIndex.Count == 0)
                return null;

            var talalatok = markaIndex.Values
                .Select(marka => new { Marka = marka, Elofordulas = KeresMarkaElofordulast(nev, marka) })
                .Where(talalat => talalat.Elofordulas != null)
                .OrderByDescending(talalat => talalat.Elofordulas.Kezdet + talalat.Elofordulas.Hossz)
                .ThenByDescending(talalat => talalat.Marka.NormalizaltSzavak.Length)
                .Select(talalat => talalat.Marka);

            return talalatok.FirstOrDefault();
        }

        /// <summary>
        /// Makes a one-word brand from the name alone using the same tests as the index candidates,
        /// for use when no indexed brand applies; returns null when the last letter word fails any
        /// test.
        /// </summary>
        private static MarkaJellemzo KeszitEgyediNevMintaMarkat(string nev)
        {
            NevSzoElofordulas marka = NevBetusSzavak(nev).LastOrDefault();
            if (marka == null || marka.Normalizalt.Length < 3 || NemMarkaJelleguSzo(marka.Normalizalt) ||
                (nev ?? "").Substring(marka.Kezdet + marka.Hossz).Any(char.IsLetterOrDigit))
                return null;

            return new MarkaJellemzo
            {
                Normalizalt = marka.Normalizalt,
                NormalizaltSzavak = new[] { marka.Normalizalt },
                MegjelenitesiNev = marka.Ertek
            };
        }

        /// <summary>
        /// Slides a window of the brand's word count over the name's letter words. A window matches
        /// when every word equals the brand word ordinally and adjacent words are separated only by
        /// non-alphanumeric characters. The last matching window wins. The result carries the
        /// original-text span but the brand's normalised form.
        /// </summary>
        private static NevSzoElofordulas KeresMarkaElofordulast(string nev, MarkaJellemzo marka)
        {
            if (marka?.NormalizaltSzavak == null || marka.NormalizaltSzavak.Length == 0)
                return null;

            List<NevSzoElofordulas> mintaSzavak = NevBetusSzavak(nev);
            NevSzoElofordulas utolso = null;

            for (int kezdet = 0; kezdet + marka.NormalizaltSzavak.Length <= mintaSzavak.Count; kezdet++)
            {
                bool teljesEgyezes = true;
                for (int i = 0; i < marka.NormalizaltSzavak.Length; i++)
                {
                    if (!string.Equals(mintaSzavak[kezdet + i].Normalizalt, marka.NormalizaltSzavak[i], StringComparison.Ordinal) ||
                        (i > 0 && !NevSzavakKozottCsakElvalaszto(nev, mintaSzavak[kezdet + i - 1], mintaSzavak[kezdet + i])))
                    {
                        teljesEgyezes = false;
                        break;
                    }
                }

                if (teljesEgyezes)
                {
                    NevSzoElofordulas elso = mintaSzavak[kezdet];
                    NevSzoElofordulas vege = mintaSzavak[kezdet + marka.NormalizaltSzavak.Length - 1];
                    utolso = new NevSzoElofordulas
                    {
                        Ertek = nev.Substring(elso.Kezdet, vege.Kezdet + vege.Hossz - elso.Kezdet),
                        Normalizalt = marka.Normalizalt,
                        Kezdet = elso.Kezdet,
                        Hossz = vege.Kezdet + vege.Hossz - elso.Kezdet
                    };
                }
            }

            return utolso;
        }

        /// <summary>
        /// An empty gap counts as separator-only; a negative gap, where the right word does not
        /// start after the left one ends, returns false.
        /// </summary>
        private static bool NevSzavakKozottCsakElvalaszto(string nev, NevSzoElofordulas bal, NevSzoElofordulas jobb)
        {
            int start = bal.Kezdet + bal.Hossz;
            int hossz = jobb.Kezdet - start;
            return hossz >= 0 && !nev.Substring(start, hossz).Any(char.IsLetterOrDigit);
        }

        private static bool NemMarkaJelleguSzo(string normalizaltSzo)
        {
            // Each listed non-brand word is compared tolerantly, so near spellings are excluded
            // too.
            return NemMarkaVegszavak.Any(alapSzo => NevSzoValoszinuEgyezes(alapSzo, normalizaltSzo));
        }

        /// <summary>
        /// Positions refer to the original string, while Normalizalt is stripped of diacritics and
        /// upper-cased invariantly. A null name yields an empty list.
        /// </summary>
        private static List<NevSzoElofordulas> NevBetusSzavak(string nev)
        {
            return NevBetusSzoMinta.Matches(nev ?? "")
                .Cast<Match>()
                .Select(talalat => new NevSzoElofordulas
                {
                    Ertek = talalat.Value,
                    Normalizalt = DiakritikaNelkul(talalat.Value).ToUpperInvariant(),
                    Kezdet = talalat.Index,
                    Hossz = talalat.Length
                })
                .ToList();
        }

        /// <summary>
        /// Names of four characters or fewer, and names in mixed case, are returned trimmed but
        /// otherwise unchanged. An all-caps or all-lowercase longer name becomes title case under
        /// Hungarian rules, so "ABCDEF" becomes "Abcdef".
        /// </summary>
        private static string FormazMarkanevet(string marka)
        {
            string ertek = (marka ?? "").Trim();
            if (ertek.Length <= 4)
                return ertek;

            CultureInfo hu = CultureInfo.GetCultureInfo("hu-HU");
            string csupaNagy = ertek.ToUpper(hu);
            string csupaKis = ertek.ToLower(hu);
            if (!string.Equals(ertek, csupaNagy, StringComparison.Ordinal) &&
                !string.Equals(ertek, csupaKis, StringComparison.Ordinal))
            {
                return ertek;
            }

            return hu.TextInfo.ToTitleCase(csupaKis);
        }
    }
}
