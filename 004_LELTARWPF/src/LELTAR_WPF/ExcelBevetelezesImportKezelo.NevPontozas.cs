/*
 * Scores how well product names agree word by word and copies sizes from one name into another.
 * NevSzoValoszinuEgyezes is the shared tolerant word test: it accepts equal words, or a shared
 * prefix of at least five characters followed by one or two entries from NevRagozasiToldalekok.
 * KeszitNevSzoGyakorisagot counts word occurrences across product rows, and
 * KeresBejovoFontosSzavakat picks the incoming words that point to the narrowest products.
 * NevPontszam then turns word coverage, category overlap and those picked words into one score per
 * stored product. AtveszExcelNevMereteket and KeszitJavasoltUjTermekNevet rewrite a template name,
 * one by taking over sizes and the other by swapping the brand.
 */
using ExcelDataReader;
using System.Data;
using System.Text.RegularExpressions;
namespace LELTAR_WPF
{
    internal static partial class ExcelBevetelezesImportKezelo
    {
        /// <summary>
        /// Symmetric test, so argument order does not matter. Example: "ABCDE" against "ABCDEXY"
        /// leaves the remainder "XY", which matches if "XY" is listed, or if "X" and "Y" are both
        /// listed. "ABCD" against "ABCDX" fails because the shorter word has only four characters.
        /// </summary>
        private static bool NevSzoValoszinuEgyezes(string bal, string jobb)
        {
            // Equality is checked before the blank test, so two nulls or two identical blank
            // strings still count as a match.
            if (string.Equals(bal, jobb, StringComparison.Ordinal))
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(bal) || string.IsNullOrWhiteSpace(jobb))
            {
                return false;
            }
            var rovidebb = bal.Length <= jobb.Length ? bal : jobb;
            var hosszabb = bal.Length <= jobb.Length ? jobb : bal;
            // The five-character floor stops short words from matching any longer word that
            // happens to start with them.
            if (rovidebb.Length < 5 || !hosszabb.StartsWith(rovidebb, StringComparison.Ordinal))
            {
                return false;
            }

            // The remainder is never empty here, because an equal-length prefix would be the same
            // string and would already have returned true.
            var toldalek = hosszabb[rovidebb.Length..];
            if (NevRagozasiToldalekok.Contains(toldalek))
            {
                return true;
            }

            // Tries every listed suffix as the first part. That suffix must be strictly shorter
            // than the remainder, so the second part is non-empty and is then looked up as a
            // whole.
            return NevRagozasiToldalekok.Any(elsoToldalek =>
                toldalek.Length > elsoToldalek.Length &&
                toldalek.StartsWith(elsoToldalek, StringComparison.Ordinal) &&
                NevRagozasiToldalekok.Contains(toldalek[elsoToldalek.Length..]));
        }
        /// <summary>
        /// Returns an ordinal word-to-count map over every row's "nev". A word that
        /// NevLexikaiSzavak yields twice for one name is counted twice. A null row sequence gives
        /// an empty map.
        /// </summary>
        private static Dictionary<string, int> KeszitNevSzoGyakorisagot(IEnumerable<DataRow> termekek,
            bool femFuroJelolesek = false)
        {
            var eredmeny = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var termek in termekek ?? Enumerable.Empty<DataRow>())
            {
                var nev = Szoveg(termek, "nev");
                if (femFuroJelolesek)
                {
                    // With femFuroJelolesek the counted name is RangsorolasiNev's result, so the
                    // counts match the words NevPontszam will see when the same flag is used
                    // elsewhere.
                    nev = RangsorolasiNev(nev, Szoveg(termek, "kat_str"));
                }
                foreach (var szo in NevLexikaiSzavak(nev))
                {
                    // For a new word TryGetValue leaves db at 0, so the first occurrence stores 1.
                    eredmeny.TryGetValue(szo, out var db);
                    eredmeny[szo] = db + 1;
                }
            }
            return eredmeny;
        }
        /// <summary>
        /// Returns the incoming words that are most selective against the given products, ties
        /// included, sorted ordinally. Returns an empty list when no incoming word matches any
        /// product name or category.
        /// </summary>
        private static List<string> KeresBejovoFontosSzavakat(IReadOnlyList<string> bejovoSzavak,
            IEnumerable<DataRow> termekek, bool femFuroJelolesek = false,
            bool tekercsMasodlagos = false)
        {
            // Each product's name and category words are tokenised once here instead of once per
            // incoming word in the loop below.
            var termekSzavak = (termekek ?? Enumerable.Empty<DataRow>()).Select(termek =>
                (Nev: NevLexikaiSzavak(femFuroJelolesek
                        ? RangsorolasiNev(Szoveg(termek, "nev"), Szoveg(termek, "kat_str"))
                        : Szoveg(termek, "nev")),
                 Kategoria: NevKategoriaSzavak(Szoveg(termek, "kat_str"))))
                .ToList();
            // Gyakorisag is the number of matching products. Hordozo is the smallest word count of
            // any name or category list containing a match. Nev is the smallest name word count
            // among name matches.
            var jeloltek = new List<(string Szo, int Gyakorisag, int Hordozo, int Nev)>();

            foreach (var bejovoSzo in bejovoSzavak ?? Array.Empty<string>())
            {
                int gyakorisag = 0;
                int legkisebbHordozo = int.MaxValue;
                // Stays int.MaxValue when the word matched only categories, which ranks it last in
                // the Nev filter.
                int legjobbNev = int.MaxValue;
                foreach (var (torzsNev, torzsKategoria) in termekSzavak)
                {
                    bool nevbenEgyezik = torzsNev.Any(torzsSzo => NevSzoValoszinuEgyezes(torzsSzo, bejovoSzo));
                    bool kategoriaban = torzsKategoria.Any(torzsSzo => NevSzoValoszinuEgyezes(torzsSzo, bejovoSzo));
                    if (!nevbenEgyezik && !kategoriaban)
                    {
                        continue;
                    }

                    // A product counts once even when both its name and its category match.
                    gyakorisag++;
                    if (nevbenEgyezik)
                    {
                        legjobbNev = Math.Min(legjobbNev, torzsNev.Count);
                        legkisebbHordozo = Math.Min(legkisebbHordozo, torzsNev.Count);
                    }
                    if (kategoriaban)
                    {
                        legkisebbHordozo = Math.Min(legkisebbHordozo, torzsKategoria.Count);
                    }
                }

                if (gyakorisag > 0)
                {
                    jeloltek.Add((bejovoSzo, gyakorisag, legkisebbHordozo, legjobbNev));
                }
            }

            // TEKERCS-like words are dropped only if some other candidate remains, so a list made
            // up only of them is kept.
            if (tekercsMasodlagos && jeloltek.Any(jelolt => !TekercsNevSzo(jelolt.Szo)))
            {
                jeloltek = jeloltek.Where(jelolt => !TekercsNevSzo(jelolt.Szo)).ToList();
            }
            var legjobbek = jeloltek;
            if (jeloltek.Count == 0)
            {
                return [];
            }

            // The filters narrow in order: smallest carrier list, then smallest matching name,
            // then fewest matching products. Example: A(3,2,2), B(1,2,4), C(1,3,3) as (Gyakorisag,
            // Hordozo, Nev). Hordozo 2 keeps A and B, Nev 2 keeps A, so the result is [A].
            int legjobbHordozo = legjobbek.Min(jelolt => jelolt.Hordozo);
            legjobbek = legjobbek.Where(jelolt => jelolt.Hordozo == legjobbHordozo).ToList();
            int legjobbNevHordozo = legjobbek.Min(jelolt => jelolt.Nev);
            legjobbek = legjobbek.Where(jelolt => jelolt.Nev == legjobbNevHordozo).ToList();
            int legjobbGyakorisag = legjobbek.Min(jelolt => jelolt.Gyakorisag);
            // Distinct is needed because bejovoSzavak may repeat a word.
            return legjobbek.Where(jelolt => jelolt.Gyakorisag == legjobbGyakorisag)
                .Select(jelolt => jelolt.Szo).Distinct(StringComparer.Ordinal)
                .OrderBy(szo => szo, StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Returns 0 when either normalised name is empty, and 999 for identical normalised names.
        /// Otherwise the score is built from weighted name coverage, category overlap and a flat
        /// bonus for important-word hits. fontosSzoEgyezik reports whether that bonus or the exact
        /// match applied.
        /// </summary>
        private static int NevPontszam(string torzsNev, string torzsKategoria, string bejovoNev,
            IReadOnlyCollection<string> bejovoNevSzavak, IReadOnlyCollection<string> bejovoFontosSzavak,
            IReadOnlyDictionary<string, int> nevSzoGyakorisag, int termekDb,
            out bool fontosSzoEgyezik, bool tekercsMasodlagos = false)
        {
            fontosSzoEgyezik = false;
            var torzs = NormalizalNev(torzsNev);
            var bejovo = NormalizalNev(bejovoNev);
            if (torzs.Length == 0 || bejovo.Length == 0)
            {
                return 0;
            }
            if (string.Equals(torzs, bejovo, StringComparison.Ordinal))
            {
                fontosSzoEgyezik = true;
                return 999;
            }

            var torzsSzavak = NevLexikaiSzavak(torzsNev);
            // The copy keeps the stored words unsplit, so the incoming words are split against the
            // original stored words rather than the already-split ones.
            var korabbiNevSzavak = torzsSzavak.ToList();
            torzsSzavak = FelbontBizonyitottNevOsszeteteleket(torzsSzavak, bejovoNevSzavak);
            bejovoNevSzavak = FelbontBizonyitottNevOsszeteteleket(bejovoNevSzavak, korabbiNevSzavak);
            var kategoriaSzavak = NevKategoriaSzavak(torzsKategoria);
            // TEKERCS is demoted only when the flag is set, the incoming name contains it, and at
            // least one important word is something else.
            bool tekercsNevElsodleges = tekercsMasodlagos &&
                bejovoNevSzavak.Any(TekercsNevSzo) &&
                (bejovoFontosSzavak ?? Array.Empty<string>()).Any(szo => !TekercsNevSzo(szo));
            bool tekercsTerhelve = false;
            if (tekercsNevElsodleges)
            {
                // Records, before filtering, whether the stored product carried TEKERCS, so the
                // final line can tell it apart from a product with no match at all.
                tekercsTerhelve = torzsSzavak.Any(TekercsNevSzo) || kategoriaSzavak.Any(TekercsNevSzo);
                torzsSzavak = torzsSzavak.Where(szo => !TekercsNevSzo(szo)).ToList();
                kategoriaSzavak = kategoriaSzavak.Where(szo => !TekercsNevSzo(szo)).ToList();
                bejovoNevSzavak = bejovoNevSzavak.Where(szo => !TekercsNevSzo(szo)).ToList();
            }
            int eredmeny = 0, osszSuly = 0, egyezoSuly = 0, legjobbSuly = 0, egyezoSzavak = 0;

            foreach (var torzsSzo in torzsSzavak)
            {
                // The total weight covers every stored word, matched or not, so unmatched words
                // lower the coverage share.
                int suly = NevSzoSuly(torzsSzo, nevSzoGyakorisag, termekDb);
                osszSuly += suly;
                if (bejovoNevSzavak.Any(bejovoSzo => NevSzoValoszinuEgyezes(torzsSzo, bejovoSzo)))
                {
                    egyezoSuly += suly;
                    legjobbSuly = Math.Max(legjobbSuly, suly);
                    egyezoSzavak++;
                }
            }

            if (egyezoSuly > 0 && osszSuly > 0)
            {
                // Share of matched weight times NevLefedettsegMaximumPont, with halves rounded up.
                // Example: matched weight 3 of total 8 gives 3/8 of the maximum. The best single
                // matched weight is added on top of the base 100.
                int lefedettsegPont = (int)Math.Round((decimal)NevLefedettsegMaximumPont * egyezoSuly / osszSuly, MidpointRounding.AwayFromZero);
                eredmeny = 100 + lefedettsegPont + legjobbSuly;
                // Counts compare after splitting and TEKERCS filtering, so the bonus needs every
                // remaining stored word to match.
                if (egyezoSzavak == torzsSzavak.Count)
                {
                    eredmeny += NevTeljesLefedettsegBonusz;
                }
            }

            if (kategoriaSzavak.Count > 0)
            {
                int egyezoKategoria = kategoriaSzavak.Count(
                    torzsSzo => bejovoNevSzavak.Any(bejovoSzo => NevSzoValoszinuEgyezes(torzsSzo, bejovoSzo)));
                if (egyezoKategoria > 0)
                {
                    // A category-only hit still gets the base 100 before its category points.
                    if (eredmeny == 0) eredmeny = 100;
                    eredmeny += (int)Math.Round((decimal)KategoriaMaximumPont * egyezoKategoria / kategoriaSzavak.Count, MidpointRounding.AwayFromZero);
                }
            }

            bool fontosTorzsSzo = (bejovoFontosSzavak ?? Array.Empty<string>()).Any(fontosSzo =>
                torzsSzavak.Any(torzsSzo => NevSzoValoszinuEgyezes(torzsSzo, fontosSzo)));
            bool fontosKategoria = (bejovoFontosSzavak ?? Array.Empty<string>()).Any(fontosSzo =>
                kategoriaSzavak.Any(torzsSzo => NevSzoValoszinuEgyezes(torzsSzo, fontosSzo)));
            // Two matched stored words earn the same bonus as an important-word hit even when no
            // important word matched.
            bool tobbBejovoSzoEgyezett = egyezoSzavak >= 2;
            if (fontosTorzsSzo || fontosKategoria || tobbBejovoSzoEgyezett)
            {
                if (eredmeny == 0) eredmeny = 100;
                // The flat 220 sits on top of any coverage and category points, and sets the out
                // flag.
                eredmeny += 220;
                fontosSzoEgyezik = true;
            }

            // A zero score becomes 1 when the stored product had a demoted TEKERCS word, which
            // distinguishes it from products scoring 0.
            return eredmeny <= 0 ? (tekercsTerhelve ? 1 : 0) : eredmeny;
        }
        /// <summary>
        /// Uses the tolerant test, so TEKERCS followed by listed suffixes also counts.
        /// </summary>
        private static bool TekercsNevSzo(string szo) => NevSzoValoszinuEgyezes(szo, "TEKERCS");
        /// <summary>
        /// Splits a word of at least six letters that is absent from the other list. The split is
        /// made at the first point where both halves, each at least three characters, appear in the
        /// other list. Example: "ABCDEF" against a list holding "ABC" and "DEF" yields ABC, DEF.
        /// Lookups are exact, not tolerant. Duplicates are removed keeping first-occurrence order.
        /// </summary>
        private static List<string> FelbontBizonyitottNevOsszeteteleket(
            IReadOnlyCollection<string> szavak, IReadOnlyCollection<string> masikNevSzavai)
        {
            var eredmeny = new List<string>();
            foreach (var szo in szavak)
            {
                bool felbontva = false;
                if (szo.Length >= 6 &&
                    szo.All(char.IsLetter) &&
                    !masikNevSzavai.Contains(szo))
                {
                    for (int hatarhely = 3; hatarhely <= szo.Length - 3; hatarhely++)
                    {
                        string elso = szo[..hatarhely];
                        string masodik = szo[hatarhely..];
                        // Distinct halves are required, so a word made of one part written twice
                        // is never split.
                        if (elso != masodik &&
                            masikNevSzavai.Contains(elso) &&
                            masikNevSzavai.Contains(masodik))
                        {
                            eredmeny.Add(elso);
                            eredmeny.Add(masodik);
                            felbontva = true;
                            break;
                        }
                    }
                }
                if (!felbontva)
                {
                    eredmeny.Add(szo);
                }
            }
            return eredmeny.Distinct(StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Returns nyersNev unchanged unless a template name, both brands and
        /// ErosUjTermekNevSablon's approval are all present, and the template's brand is found. The
        /// new name keeps the template text before the possibly extended brand start and after the
        /// found brand. It puts the formatted source brand in between and passes the result through
        /// KanonizalFafuroMeretpart.
        /// </summary>
        private static string KeszitJavasoltUjTermekNevet(string nyersNev, string mintaNev,
            DataRow mintaTermek, IReadOnlyList<DataRow> termekek,
            MarkaJellemzo forrasMarka, MarkaJellemzo mintaMarka)
        {
            if (string.IsNullOrWhiteSpace(mintaNev) || forrasMarka == null ||
                mintaMarka == null || !ErosUjTermekNevSablon(nyersNev, mintaTermek, termekek))
            {
                return nyersNev;
            }

            var markaElofordulas = KeresMarkaElofordulast(mintaNev, mintaMarka);
            if (markaElofordulas == null)
            {
                return nyersNev;
            }

            int markaKezdet = KiterjesztMarkaKezdetet(mintaNev, markaElofordulas, nyersNev);
            string forrasMarkanev = FormazMarkanevet(forrasMarka.MegjelenitesiNev);
            string ujNev = mintaNev[..markaKezdet] + forrasMarkanev +
                mintaNev[(markaElofordulas.Kezdet + markaElofordulas.Hossz)..];
            return KanonizalFafuroMeretpart(ujNev.Trim(), nyersNev);
        }
        /// <summary>
        /// Rewrites size numbers in mintaNev with the incoming name's values, converted to the
        /// template's own units. The passes run in order: standalone mass, standalone size, the
        /// UVEGFURO pair, a single size group, then sizes matched by role.
        /// </summary>
        internal static string AtveszExcelNevMereteket(string mintaNev, string bejovoNev)
        {
            if (string.IsNullOrWhiteSpace(mintaNev) || string.IsNullOrWhiteSpace(bejovoNev))
            {
                return mintaNev;
            }
            // Every position refers to the unchanged mintaNev. Edits are applied together at the
            // end.
            var cserek = new List<(int Hely, int Hossz, string Szoveg)>();
            // Acts only when each name has exactly one match and neither match follows a '-' or
            // '/'.
            void AtveszOnalloMeretet(Regex minta, bool tomeg)
            {
                var torzsMeretek = minta.Matches(mintaNev).Cast<Match>().ToList();
                var bejovoMeretek = minta.Matches(bejovoNev).Cast<Match>().ToList();
                if (torzsMeretek.Count != 1 || bejovoMeretek.Count != 1 ||
                    !OnalloNevMeret(mintaNev, torzsMeretek[0]) || !OnalloNevMeret(bejovoNev, bejovoMeretek[0]))
                {
                    return;
                }

                // Az önálló hosszúság/szélesség/magasság méret más jelentésű, mint a "135G" vagy a
                // szélesebb excelnévből megmaradó "135G SZALAG" tömegpart, ezért tiltjuk az egyesítését.
                var torzsMeret = torzsMeretek[0];
                var bejovoMeret = bejovoMeretek[0];
                // For non-mass sizes, any size with a role is left to the role-based pass further
                // down.
                if (!tomeg &&
                    (NevMeretSzerepe(mintaNev, torzsMeret) != null ||
                     NevMeretSzerepe(bejovoNev, bejovoMeret) != null))
                {
                    return;
                }
                if (!TryOlvasMeretSzamot(bejovoMeret.Groups["szam"].Value, out var bejovoSzam) ||
                    !TryOlvasMeretSzamot(torzsMeret.Groups["szam"].Value, out var torzsSzam) ||
                    !ErvenyesMeret(bejovoSzam) || !ErvenyesMeret(torzsSzam))
                {
                    return;
                }

                string torzsEgyseg = torzsMeret.Groups["egyseg"].Value.ToUpperInvariant();
                string bejovoEgyseg = bejovoMeret.Groups["egyseg"].Value.ToUpperInvariant();
                decimal mertekeg;
                if (tomeg)
                {
                    // Grammot kilós kötött méretre kggé alakítjuk; a tömegnél nem mm az alapegység.
                    bejovoSzam /= bejovoEgyseg == "G" ? 1000m : 1m;
                    mertekeg = torzsEgyseg == "G" ? 0.001m : 1m;
                }
                else if (!TryMillimeterben(bejovoSzam, bejovoEgyseg, out bejovoSzam) ||
                         !TryMillimeterben(1m, torzsEgyseg, out mertekeg))
                {
                    return;
                }

                // Only the number group is replaced, so the template's unit text stays as written.
                cserek.Add((torzsMeret.Groups["szam"].Index, torzsMeret.Groups["szam"].Length,
                    FormazMillimeterMeretet(bejovoSzam / mertekeg)));
            }
            var torzsMeretcsoportok = NevMeretcsoportMinta.Matches(mintaNev).Cast<Match>().ToList();
            var bejovoMeretcsoportok = NevMeretcsoportMinta.Matches(bejovoNev).Cast<Match>().ToList();
            // Mass is always tried. A plain standalone size is tried only when neither name has a
            // size group.
            AtveszOnalloMeretet(NevTomegMinta, true);
            if (torzsMeretcsoportok.Count == 0 && bejovoMeretcsoportok.Count == 0)
            {
                AtveszOnalloMeretet(NevOnalloMeretMinta, false);
            }

            // UVEGFURO case: the template has no size group and one standalone size with no role
            // or a diameter role. The incoming name has one two-part size whose width exceeds its
            // length, and every standalone size in it falls inside that pair. The template number
            // then takes the pair's Hossz in template units.
            if (torzsMeretcsoportok.Count == 0 && bejovoMeretcsoportok.Count == 1 &&
                NevLexikaiSzavak(mintaNev).Contains("UVEGFURO") &&
                NevLexikaiSzavak(bejovoNev).Contains("UVEGFURO") &&
                EgyetlenKetTaguNevMeret(bejovoNev) is var bejovoMeret && bejovoMeret.HasValue &&
                bejovoMeret.Value.Szelesseg > bejovoMeret.Value.Hossz &&
                OnalloNevMeret(bejovoNev, bejovoMeret.Value.Meret) &&
                NevOnalloMeretMinta.Matches(bejovoNev).Cast<Match>()
                    .All(talalat => talalat.Index >= bejovoMeret.Value.Meret.Index &&
                        talalat.Index + talalat.Length <= bejovoMeret.Value.Meret.Index + bejovoMeret.Value.Meret.Length) &&
                NevOnalloMeretMinta.Matches(mintaNev) is { Count: 1 } torzsOnalloMeretek &&
                OnalloNevMeret(mintaNev, torzsOnalloMeretek[0]) &&
                NevMeretSzerepe(mintaNev, torzsOnalloMeretek[0]) is null or "atmero" &&
                TryMillimeterben(1m, torzsOnalloMeretek[0].Groups["egyseg"].Value.ToUpperInvariant(), out var torzsMillimeterEgyseg))
            {
                var bejovoMillimeter = torzsOnalloMeretek[0].Groups["szam"];
                cserek.Add((bejovoMillimeter.Index, bejovoMillimeter.Length,
                    FormazMillimeterMeretet(bejovoMeret.Value.Hossz / torzsMillimeterEgyseg)));
            }

            // Egyetlen megegyező méretcsoport esetén ugyanabba a részbe másolunk.
            if (torzsMeretcsoportok.Count == 1 && bejovoMeretcsoportok.Count == 1 &&
                OnalloNevMeret(mintaNev, torzsMeretcsoportok[0]) && OnalloNevMeret(bejovoNev, bejovoMeretcsoportok[0]))
            {
                // Per-element copying happens only when both profiles have one group and the
                // template's element count equals the incoming group's length.
                var torzsMeretcsoport = torzsMeretcsoportok[0];
                var torzsMeretprofil = NevMeretProfilja(torzsMeretcsoport.Value);
                // For a FafuroNev template the incoming size part is canonicalised first, so its
                // profile lines up with the template's form.
                var bejovoMeretprofil = NevMeretProfilja(FafuroNev(mintaNev)
                    ? KanonizalFafuroMeretpart(bejovoNev, bejovoNev)
                    : bejovoNev);
                var torzsMeretelemek = NevMeretcsoportElemMinta.Matches(torzsMeretcsoport.Value)
                    .Cast<Match>().ToList();
                var torzsMeretprofilCsoport = torzsMeretprofil.Csoportok;

                if (torzsMeretprofilCsoport.Count == 1 &&
                    bejovoMeretprofil.Csoportok.Count == 1 &&
                    torzsMeretelemek.Count == bejovoMeretprofil.Csoportok[0].Length)
                {
                    var torzsEgysegek = torzsMeretelemek
                        .Select(elem => elem.Groups["egyseg"].Value.ToUpperInvariant())
                        .Where(egyseg => egyseg.Length > 0).Distinct().ToArray();
                    for (int i = 0; i < torzsMeretelemek.Count; i++)
                    {
                        var elem = torzsMeretelemek[i];
                        string torzsEgyseg = elem.Groups["egyseg"].Value.ToUpperInvariant();
                        if (torzsEgyseg.Length == 0)
                        {
                            // An element without a unit borrows the group's only unit, otherwise
                            // MM. Example: in "10X20MM" the 10 is treated as MM.
                            torzsEgyseg = torzsEgysegek.Length == 1 ? torzsEgysegek[0] : "MM";
                        }
                        // The return value is ignored. An unknown unit leaves mertekeg at its
                        // default.
                        TryMillimeterben(1m, torzsEgyseg, out var mertekeg);
                        var torzsSzam = elem.Groups["szam"];
                        // Element indices are relative to the group text, so the group's Index is
                        // added to get a position in mintaNev.
                        cserek.Add((torzsMeretcsoport.Index + torzsSzam.Index, torzsSzam.Length,
                            FormazMillimeterMeretet(bejovoMeretprofil.Csoportok[0][i] / mertekeg)));
                    }
                }
            }

            var bejovoMeretek = MegjeloltNevMeretek(bejovoNev, bejovoMeretcsoportok).ToLookup(m => m.Szerep);
            var torzsMeretek = MegjeloltNevMeretek(mintaNev, torzsMeretcsoportok).ToLookup(m => m.Szerep);
            // Copies each role that occurs exactly once in both names. A position already claimed
            // by an earlier pass is skipped, so earlier passes win.
            foreach (var torzsSzerep in torzsMeretek)
            {
                if (torzsSzerep.Count() == 1 && bejovoMeretek[torzsSzerep.Key].Count() == 1)
                {
                    var torzsMeret = torzsSzerep.Single();
                    if (!cserek.Any(csere => csere.Hely == torzsMeret.Kezdet))
                    {
                        cserek.Add((torzsMeret.Kezdet, torzsMeret.Hossz,
                            FormazMillimeterMeretet(bejovoMeretek[torzsSzerep.Key].Single().Mm / torzsMeret.EgysegMm)));
                    }
                }
            }

            string eredmeny = mintaNev;
            // Applying from the highest position down keeps the earlier positions valid when a
            // replacement changes length.
            foreach (var csere in cserek.OrderByDescending(csere => csere.Hely))
            {
                eredmeny = eredmeny.Remove(csere.Hely, csere.Hossz).Insert(csere.Hely, csere.Szoveg);
            }
            return eredmeny;
        }
        private static bool OnalloNevMeret(string nev, Match talalat)
        {
            // A match at the start counts as standalone. Otherwise the preceding character must
            // not be '-' or '/'.
            return talalat.Index == 0 || (nev[talalat.Index - 1] != '-' && nev[talalat.Index - 1] != '/');
        }
        /// <summary>
        /// Returns "atmero" when the size starts with a diameter sign. Otherwise it runs
        /// NevMeretSzerepMinta on the diacritic-free text before the size and returns the
        /// lower-cased "szerep" group, mapping "hosszusag" to "hossz". Returns null when there is
        /// no match.
        /// </summary>
        private static string NevMeretSzerepe(string nev, Match meret)
        {
            if (meret.Value[0] is 'Ø' or 'ø' or '⌀')
            {
                return "atmero";
            }
            // Only text before the size is searched, so role words after it never set a role.
            var szerep = NevMeretSzerepMinta.Match(DiakritikaNelkul(nev[..meret.Index]));
            return szerep.Success ? szerep.Groups["szerep"].Value.ToLowerInvariant() switch
            {
                "hosszusag" => "hossz",
                var eredmeny => eredmeny
            } : null;
        }
    }
}
