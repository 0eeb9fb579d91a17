/*
 * Suggests a narrower article code for a new product and builds and compares size profiles read
 * from product names. For the code suggestion, the incoming name is reduced to family words that
 * also resemble words of the sample name. Those words pick the source brand's products, whose
 * stored original codes are grouped by shape into regex formulas. The raw code is cut down only
 * when exactly one distinct segment of it fits a formula. For sizes, NevMeretProfilja turns a name
 * into multi-dimension groups, standalone sizes with units and at most one bare number, all in
 * millimetres, and OsszevetNevMereteket then applies an ordered chain of rules to two such
 * profiles, where the fafuro flag changes how a size pair is read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LELTAR_WPF;

internal static partial class ExcelBevetelezesImportKezelo
{
    /// <summary>
    /// Every early exit returns the raw code unchanged, so the result is either the raw code or one
    /// substring cut from one of its tokens.
    /// </summary>
    private static string KeszitJavasoltUjTermekCikkszamot(
        DataSet adatbazis,
        string nyersCikkszam,
        string bejovoNev,
        string mintaNev,
        IReadOnlyList<DataRow> termekek,
        MarkaJellemzo forrasMarka,
        MarkaJellemzo mintaMarka)
    {
        // Brand words are needed for the word filters below, so without a source brand nothing can
        // be narrowed.
        if (string.IsNullOrWhiteSpace(nyersCikkszam) || forrasMarka is null)
        {
            return nyersCikkszam;
        }

        // The sample words are used only to require that each family word probably matches some
        // word of the sample name.
        var mintaSzavak = NevLexikaiSzavak(mintaNev);
        // Az importálandó név csak a minta családját és méretét minősíti; a saját márkaazonosítója
        // nem avatkozhat bele a minta marka-részének kinyerésébe.
        var bejovoSzavak = NevLexikaiSzavak(bejovoNev)
            .Where(szo => !NemMarkaJelleguSzo(szo)
                && !forrasMarka.NormalizaltSzavak.Contains(szo, StringComparer.Ordinal)
                && (mintaMarka is null || !mintaMarka.NormalizaltSzavak.Contains(szo, StringComparer.Ordinal)))
            .ToList();
        // The important words found against the product list go through the same brand filters
        // again, and must also resemble a sample word; duplicates are removed by ordinal
        // comparison.
        var csaladSzavak = KeresBejovoFontosSzavakat(bejovoSzavak, termekek, false, false)
            .Where(szo =>
                !NemMarkaJelleguSzo(szo)
                && !forrasMarka.NormalizaltSzavak.Contains(szo, StringComparer.Ordinal)
                && (mintaMarka is null || !mintaMarka.NormalizaltSzavak.Contains(szo, StringComparer.Ordinal))
                && mintaSzavak.Any(mintaSzo => NevSzoValoszinuEgyezes(mintaSzo, szo)))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (csaladSzavak.Count == 0)
        {
            return nyersCikkszam;
        }

        // A source-brand product is a key product when at least one word of its name probably
        // matches at least one family word.
        var kulcsTermekek = forrasMarka.Termekek
            .Where(termek => NevLexikaiSzavak(Szoveg(termek, "nev")).Any(termekSzo =>
                csaladSzavak.Any(csaladSzo => NevSzoValoszinuEgyezes(termekSzo, csaladSzo))))
            .ToList();
        // Formulas exist only where at least two different key products share a code shape, so a
        // family with a single product gives no formula and the raw code is returned.
        var keplet = KeszitCikkszamKepleteket(adatbazis, kulcsTermekek);
        if (keplet.Count == 0)
        {
            return nyersCikkszam;
        }

        var talaltEredeti = new List<string>();
        // Each formula is run on each token case-insensitively and culture-invariantly, and a hit
        // counts only if it passes the boundary check.
        foreach (Match token in BejovoCikkszamTokenMinta.Matches(nyersCikkszam))
        {
            foreach (var minta in keplet)
            {
                foreach (Match talalat in Regex.Matches(token.Value, minta.RegexMinta, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    if (BiztonsagosCikkszamReszHatar(token.Value, talalat))
                    {
                        talaltEredeti.Add(talalat.Value);
                    }
                }
            }
        }
        if (talaltEredeti.Count == 0)
        {
            return nyersCikkszam;
        }

        // Hits differing only in letter case count as one, and the first-seen casing is returned.
        // Two genuinely different hits make the choice ambiguous, so the raw code is kept.
        var egyediTalalat = talaltEredeti.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return egyediTalalat.Count == 1 ? egyediTalalat[0] : nyersCikkszam;
    }

    /// <summary>
    /// Checks the text of the token around a hit. Example: in token "X-1234" the hit "1234" is
    /// rejected because the text before it contains a letter; in "12-1234" the text before it has
    /// no letter and nothing follows, so it is accepted.
    /// </summary>
    private static bool BiztonsagosCikkszamReszHatar(string token, Match? talalat)
    {
        if (talalat is null || !talalat.Success)
        {
            return false;
        }

        // Mindkét oldalon törésszabályt vizsgálunk: az egyező alak ne legyen
        // egy hosszabb kód betűs, illetve számjegyeket hozzá ne fűző végén.
        var elotte = token[..talalat.Index];
        var utana = token[(talalat.Index + talalat.Length)..];
        // The test is asymmetric: digits may come before the hit, but after it neither letters nor
        // digits may follow.
        return elotte.Any(char.IsLetter)
            ? false
            : !utana.Any(char.IsLetterOrDigit);
    }

    /// <summary>
    /// Turns stored codes into regexes. Example: "AB-1200-05" of one product and "AB-1300-05" of
    /// another have the same shape, the first digit group varies and the second does not, so the
    /// formula becomes AB-[0-9]{4}-05.
    /// </summary>
    private static List<CikkszamKeplet> KeszitCikkszamKepleteket(DataSet adatbazis, IEnumerable<DataRow> termekek)
    {
        var szerkezetek = new List<CikkszamSzerkezet>();
        // A null product sequence is treated as empty and yields no formulas.
        foreach (var termek in termekek ?? Enumerable.Empty<DataRow>())
        {
            var termekId = TermekId(termek);
            foreach (var cikkszam in LELTAR.Shared.TermekCikkszamKezelo.EredetiCikkszamok(adatbazis, termekId))
            {
                var szerkezet = BontCikkszamSzerkezetet(termekId, cikkszam);
                if (szerkezet is not null)
                {
                    szerkezetek.Add(szerkezet);
                }
            }
        }

        var kepletek = new List<CikkszamKeplet>();
        // Only codes with the same number and lengths of digit runs and the same separators,
        // ignoring case, are compared with one another.
        foreach (var alakCsoport in szerkezetek.GroupBy(szerkezet => szerkezet.AlakKulcs, StringComparer.Ordinal))
        {
            var mintak = alakCsoport.ToList();
            // Egyetlen termék cikkszámaiból nem állapítható meg, mely számcsoportok változnak.
            if (mintak.Select(minta => minta.TermekId).Distinct().Count() < 2)
            {
                continue;
            }

            // A position is fixed when every code in the group has the identical digit run there;
            // if every position is fixed, nothing varies and the group cannot tell which part is
            // the code's variable part.
            var numerikusFix = Enumerable.Range(0, mintak[0].Szamcsoportok.Length)
                .Select(index => mintak.All(minta =>
                    string.Equals(minta.Szamcsoportok[index], mintak[0].Szamcsoportok[index], StringComparison.Ordinal)))
                .ToArray();
            if (numerikusFix.All(fix => fix))
            {
                continue;
            }

            var regex = new StringBuilder();
            // Separators are taken from the first code of the group. Their casing does not matter
            // because matching is case-insensitive.
            regex.Append(Regex.Escape(mintak[0].KoztesReszek[0]));
            for (var szamIndex = 0; szamIndex < numerikusFix.Length; szamIndex++)
            {
                var szamcsoport = mintak[0].Szamcsoportok[szamIndex];
                if (numerikusFix[szamIndex])
                {
                    regex.Append(Regex.Escape(szamcsoport));
                }
                else
                {
                    // A varying run becomes a digit class of exactly the original width, so a hit
                    // keeps the same number of digits.
                    regex.Append("[0-9]{");
                    regex.Append(szamcsoport.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    regex.Append('}');
                }

                regex.Append(Regex.Escape(mintak[0].KoztesReszek[szamIndex + 1]));
            }

            // The pattern has no anchors and may match inside a longer token;
            // BiztonsagosCikkszamReszHatar decides afterwards whether the hit stands alone.
            kepletek.Add(new CikkszamKeplet { RegexMinta = regex.ToString() });
        }

        return kepletek;
    }

    /// <summary>
    /// Splits a code into digit runs and the text around them, which always gives one more text
    /// part than there are runs, with possibly empty first and last parts. Codes that are empty,
    /// contain whitespace or have no digit give null.
    /// </summary>
    private static CikkszamSzerkezet? BontCikkszamSzerkezetet(int termekId, string cikkszam)
    {
        var eredeti = (cikkszam ?? "").Trim();
        if (eredeti.Length == 0 || eredeti.Any(char.IsWhiteSpace))
        {
            return null;
        }

        var szamok = Regex.Matches(eredeti, "[0-9]+", RegexOptions.CultureInvariant).Cast<Match>().ToList();
        if (szamok.Count == 0)
        {
            return null;
        }

        var szamcsoportok = szamok.Select(talalat => talalat.Value).ToArray();
        var koztesReszek = new string[szamok.Count + 1];
        koztesReszek[0] = eredeti[..szamok[0].Index];
        for (var index = 0; index < szamok.Count - 1; index++)
        {
            var vege = szamok[index].Index + szamok[index].Length;
            koztesReszek[index + 1] = eredeti[vege..szamok[index + 1].Index];
        }

        var utolso = szamok[^1];
        koztesReszek[^1] = eredeti[(utolso.Index + utolso.Length)..];
        // Example: "ab12-3x" gives runs "12" and "3" and parts "AB", "-" and "X", so the key is
        // the run lengths "2,1", then the U+001F separator, then the uppercase parts joined by
        // U+001E.
        var alakKulcs = string.Join(",", szamcsoportok.Select(csoport => csoport.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            + "\u001F"
            + string.Join("\u001E", koztesReszek.Select(resz => resz.ToUpperInvariant()));

        return new CikkszamSzerkezet
        {
            TermekId = termekId,
            Szamcsoportok = szamcsoportok,
            KoztesReszek = koztesReszek,
            AlakKulcs = alakKulcs
        };
    }

    /// <summary>
    /// Gives the base weight, plus a rarity bonus from 0 to 100. The bonus is
    /// ln((N+1)/(g+1))/ln(N+1) scaled by 100. Example: with N=99 products and a word found in g=9
    /// of them, ln(10)/ln(100)=0.5, so the bonus is 50; a word found in none gets 100.
    /// </summary>
    private static int NevSzoSuly(string szo, IReadOnlyDictionary<string, int> nevSzoGyakorisag, int termekDb)
    {
        // When there is at most one product, when the word is unknown or when it appears in every
        // product, no rarity can be measured, so only the base weight is returned.
        if (termekDb <= 1 || !nevSzoGyakorisag.TryGetValue(szo, out var gyakorisag) || gyakorisag >= termekDb)
        {
            return NevSzoAlapSuly;
        }

        var napló = Math.Log(termekDb + 1d);
        var ritkasag = napló <= 0d
            ? 0d
            : Math.Log((termekDb + 1d) / (gyakorisag + 1d)) / napló;
        // Rounding is away from zero, so a raw bonus of 49.5 becomes 50.
        var extraSuly = (int)Math.Round(100d * Math.Max(0d, ritkasag), MidpointRounding.AwayFromZero);
        return NevSzoAlapSuly + extraSuly;
    }

    private static List<string> NevKategoriaSzavak(string kategoria)
    {
        // A category that normalizes to the no-category key contributes no name words.
        return NormalizalKulcs(kategoria) == "nincskategoria"
            ? new List<string>()
            : NevLexikaiSzavak(kategoria);
    }

    /// <summary>
    /// The text is NFKC-normalized and uppercased before any pattern is run. Spans taken by a group
    /// or an accepted standalone size are recorded, so a later pass never reads the same digits a
    /// second time.
    /// </summary>
    private static NevMeretProfil NevMeretProfilja(string szoveg)
    {
        var profil = new NevMeretProfil();
        if (string.IsNullOrWhiteSpace(szoveg))
        {
            return profil;
        }

        var normalizalt = szoveg.Normalize(NormalizationForm.FormKC).ToUpperInvariant();
        profil.Korfureszlap = KorfureszlapNev(normalizalt);
        if (profil.Korfureszlap)
        {
            var fogMatch = KorfureszlapFogszamMinta.Matches(normalizalt);
            // A tooth count is kept only when exactly one tooth pattern matches and its value is
            // positive; otherwise Fogszam stays unset.
            if (fogMatch.Count == 1
                && int.TryParse(fogMatch[0].Groups["fog"].Value, out var fogszam)
                && fogszam > 0)
            {
                profil.Fogszam = fogszam;
            }

            // The tooth text is removed even when no count was kept, so teeth are never read as a
            // size. Diameter and bore are then rewritten in an AxB form.
            normalizalt = KorfureszlapFogszamMinta.Replace(normalizalt, " ");
            normalizalt = KorfureszlapFuratparMinta.Replace(normalizalt, talalat =>
                talalat.Groups["atmero"].Value + "x" + talalat.Groups["furat"].Value);
        }

        // Többdimenziós meret egyetlen csoport: számértéket és mértékegységet együtt nem szabad
        // különálló 25 mm / 80 mm méreteknek tekinteni.
        var foglaltTartomanyok = new List<(int Kezdet, int Hossz)>();
        foreach (Match csoport in NevMeretcsoportMinta.Matches(normalizalt))
        {
            // The span is reserved before the group is validated, so even a rejected group's
            // numbers are not picked up later as separate sizes.
            foglaltTartomanyok.Add((csoport.Index, csoport.Length));
            var csoportMeretek = new List<(decimal Szam, string Egyseg)>();
            foreach (Match elem in NevMeretcsoportElemMinta.Matches(csoport.Value))
            {
                if (!TryOlvasMeretSzamot(elem.Groups["szam"].Value, out var elemSzama))
                {
                    // One unreadable number discards the whole group.
                    csoportMeretek.Clear();
                    break;
                }

                csoportMeretek.Add((elemSzama, elem.Groups["egyseg"].Success
                    ? elem.Groups["egyseg"].Value.ToUpperInvariant()
                    : ""));
            }

            // A single element is not a multi-dimension size; the group is dropped, but its span
            // stays reserved.
            if (csoportMeretek.Count < 2)
            {
                continue;
            }

            var kulonbozoEgysegek = csoportMeretek
                .Select(elem => elem.Egyseg)
                .Where(egyseg => egyseg.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // Mixing explicit units with a unitless element is ambiguous and the group is dropped.
            // When there is one unit, unitless elements inherit it; with no unit at all, MM is
            // assumed.
            if (kulonbozoEgysegek.Count > 1 && csoportMeretek.Any(elem => elem.Egyseg.Length == 0))
            {
                continue;
            }

            var csoportEgysege = kulonbozoEgysegek.Count == 1 ? kulonbozoEgysegek[0] : "MM";
            var millimeterek = new List<decimal>();
            foreach (var elem in csoportMeretek)
            {
                if (!TryMillimeterben(elem.Szam, elem.Egyseg.Length > 0 ? elem.Egyseg : csoportEgysege, out var mm))
                {
                    millimeterek.Clear();
                    break;
                }

                millimeterek.Add(mm);
            }

            var csoport_meretek = millimeterek.ToArray();
            // The group is kept only if every element converted to millimetres and each converted
            // value is a valid size.
            if (csoport_meretek.Length == csoportMeretek.Count
                && csoport_meretek.All(ErvenyesMeret))
            {
                profil.Csoportok.Add(csoport_meretek);
            }
        }

        foreach (Match talalat in NevOnalloMeretMinta.Matches(normalizalt))
        {
            // Only the start of the match is tested against reserved spans.
            if (foglaltTartomanyok.Any(tartomany => talalat.Index >= tartomany.Kezdet && talalat.Index < tartomany.Kezdet + tartomany.Hossz))
            {
                continue;
            }

            if (TryOlvasMeretSzamot(talalat.Groups["szam"].Value, out var onallo)
                && TryMillimeterben(onallo, talalat.Groups["egyseg"].Value.ToUpperInvariant(), out var meterek)
                && ErvenyesMeret(meterek))
            {
                profil.OnalloMeretek.Add(meterek);
                // Only accepted standalone sizes reserve their span; a rejected one leaves its
                // digits free for the bare-number pass.
                foglaltTartomanyok.Add((talalat.Index, talalat.Length));
            }
        }

        // Egy mértéket mértékegység nélkül csak semmi más nem foglalja el így egyértelműen
        // mm-nek értelmezünk.
        var csupaszJeloltek = NevCsupaszMeretMinta.Matches(normalizalt)
            .Cast<Match>()
            .Where(talalat => !foglaltTartomanyok.Any(tartomany => talalat.Index >= tartomany.Kezdet && talalat.Index < tartomany.Kezdet + tartomany.Hossz))
            .Where(talalat => CsupaszSzamLehetMeret(normalizalt, talalat))
            .ToList();
        // A bare number is used only when exactly one candidate remains; with two or more, none is
        // recorded. Its value is taken as millimetres without conversion.
        if (csupaszJeloltek.Count == 1
            && TryOlvasMeretSzamot(csupaszJeloltek[0].Groups["szam"].Value, out var csupasMm)
            && ErvenyesMeret(csupasMm))
        {
            // It counts as certain when it carries a diameter mark or no letter word follows it; a
            // following word such as a unit-like or type word puts it in the uncertain list.
            if (csupaszJeloltek[0].Groups["atmerojel"].Success
                || SzomszedosBetusSzo(normalizalt, csupaszJeloltek[0].Index + csupaszJeloltek[0].Length, false).Length == 0)
            {
                profil.CsupaszMeretek.Add(csupasMm);
            }
            else
            {
                profil.BizonytalanCsupaszMeretek.Add(csupasMm);
            }
        }

        return profil;
    }


    /// <summary>
    /// Tests, in order, for a diameter mark, an integer year from 1900 to 2099, and a preceding
    /// type or number marker word. Example: in "MODELL 2015" the number is rejected as a year.
    /// </summary>
    private static bool CsupaszSzamLehetMeret(string szoveg, Match talalat)
    {
        if (talalat is null || !talalat.Success)
        {
            return false;
        }

        // Átmérőjelölő után álló szám mindig méret.
        if (talalat.Groups["atmerojel"].Success)
        {
            return true;
        }

        // Évszám, illetve típus- vagy számjelölő szó utáni szám nem méret.
        if (TryOlvasMeretSzamot(talalat.Groups["szam"].Value, out var ertek)
            && ertek == decimal.Truncate(ertek)
            && ertek >= 1900
            && ertek <= 2099)
        {
            return false;
        }

        var elotte = SzomszedosBetusSzo(szoveg, talalat.Index, true);
        return !TipusszamJeloloSzavak.Contains(elotte);
    }

    /// <summary>
    /// Skips non-alphanumeric characters from the start in the given direction. If the first
    /// character found is a digit, the result is empty. Otherwise it collects the adjacent letters
    /// and returns them uppercased with diacritics removed. Example: for "TIPUS 300" searched
    /// backwards from the digit 3, the space is skipped and "TIPUS" is returned.
    /// </summary>
    private static string SzomszedosBetusSzo(string szoveg, int kezdet, bool visszafele)
    {
        if (string.IsNullOrEmpty(szoveg))
        {
            return "";
        }

        // A backward search begins one character before the start, clamped to the last character;
        // a forward search begins at the start, clamped to zero.
        var index = visszafele ? Math.Min(kezdet - 1, szoveg.Length - 1) : Math.Max(0, kezdet);
        while (index >= 0 && index < szoveg.Length && !char.IsLetterOrDigit(szoveg[index]))
        {
            index += visszafele ? -1 : 1;
        }

        if (index < 0 || index >= szoveg.Length || !char.IsLetter(szoveg[index]))
        {
            return "";
        }

        var kezdoIndex = index;
        while (visszafele && kezdoIndex > 0 && char.IsLetter(szoveg[kezdoIndex - 1]))
        {
            kezdoIndex--;
        }

        var vegIndex = index;
        while (!visszafele && vegIndex + 1 < szoveg.Length && char.IsLetter(szoveg[vegIndex + 1]))
        {
            vegIndex++;
        }

        return DiakritikaNelkul(visszafele ? szoveg[kezdoIndex..(index + 1)] : szoveg[index..(vegIndex + 1)]).ToUpperInvariant();
    }


    /// <summary>
    /// The rules are tried in order and the first that applies decides. A profile without any size
    /// cannot be compared. Circular saw blades with different tooth counts always differ.
    /// </summary>
    private static NevMeretEgyezes OsszevetNevMereteket(NevMeretProfil torzs, NevMeretProfil bejovo, bool fafuroMeretSzemantika)
    {
        if (torzs is null || bejovo is null || !torzs.VanMeret || !bejovo.VanMeret)
        {
            return NevMeretEgyezes.NemOsszehasonlithato;
        }

        // Eltérő fogszámú körfűrészlapok nem lehetnek ugyanaz a cikk.
        if (torzs.Korfureszlap && bejovo.Korfureszlap && torzs.Fogszam is not null && bejovo.Fogszam is not null && torzs.Fogszam != bejovo.Fogszam)
        {
            return NevMeretEgyezes.Eltero;
        }

        if (TeljesMeretProfilEgyezik(torzs, bejovo, fafuroMeretSzemantika))
        {
            // A full size match is only Elsodleges, not Teljes, when both are saw blades and
            // exactly one of them has a tooth count.
            return torzs.Korfureszlap && bejovo.Korfureszlap && torzs.Fogszam is null != bejovo.Fogszam is null
                ? NevMeretEgyezes.Elsodleges
                : NevMeretEgyezes.Teljes;
        }

        // Saját gyökeres elutasítási szabály: dimenziólistánál csak nagyon erős egyezőség számít.
        if (torzs.Csoportok.Count > 0 && bejovo.Csoportok.Count > 0)
        {
            // Only the first group of each side is compared here; any further groups are ignored.
            return MeretcsoportTeljesenEgyezik(torzs.Csoportok[0], bejovo.Csoportok[0], fafuroMeretSzemantika)
                ? NevMeretEgyezes.Elsodleges
                : NevMeretEgyezes.Eltero;
        }

        // These lists hold the standalone sizes followed by the certain bare sizes; uncertain bare
        // sizes are left out.
        var torzsEgyed = EgyediNevMeretek(torzs);
        var bejovoEgyed = EgyediNevMeretek(bejovo);

        // Egyetlen bejövő méret a törzs méretpárjának első tagjával egyezhet.
        if (torzs.Csoportok.Count > 0
            && torzs.Csoportok[0].Length == 2
            && bejovoEgyed.Count == 1
            && EgymeretesBejovoMeretIllikTorzsParra(bejovoEgyed[0], torzs.Csoportok[0]))
        {
            return NevMeretEgyezes.Elsodleges;
        }

        // Ugyanez tükörkép-irányban is érvényes marad.
        if (torzsEgyed.Count > 0
            && bejovo.Csoportok.Count > 0
            && bejovo.Csoportok[0].Length == 2
            && torzsEgyed.Count == 1
            && EgymeretesTorzsIllikBejovoParra(torzsEgyed[0], bejovo.Csoportok[0], fafuroMeretSzemantika))
        {
            return NevMeretEgyezes.Elsodleges;
        }

        return NevMeretEgyezes.Eltero;
    }

    /// <summary>
    /// Example: for the pair [10, 120], an incoming 10 fits and 120 does not.
    /// </summary>
    private static bool EgymeretesBejovoMeretIllikTorzsParra(decimal bejovoMeret, decimal[] torzsPar)
    {
        if (torzsPar is null || torzsPar.Length != 2)
        {
            return false;
        }

        // Csak a pár első tagja fogadható el.
        return bejovoMeret == torzsPar[0];
    }


    /// <summary>
    /// First requires that groups, standalone sizes and all bare sizes from MindenCsupaszMeret
    /// match category by category. It then accepts two cross-category cases in either direction: a
    /// single unit size against a single certain bare size, or one group against a list of
    /// standalone sizes.
    /// </summary>
    private static bool TeljesMeretProfilEgyezik(NevMeretProfil torzs, NevMeretProfil bejovo, bool fafuroMeretSzemantika)
    {
        if (MeretcsoportListakEgyeznek(torzs.Csoportok, bejovo.Csoportok, fafuroMeretSzemantika)
            && MeretListakEgyeznek(torzs.OnalloMeretek, bejovo.OnalloMeretek, fafuroMeretSzemantika)
            && MeretListakEgyeznek(MindenCsupaszMeret(torzs), MindenCsupaszMeret(bejovo), fafuroMeretSzemantika))
        {
            return true;
        }

        // Egyetlen mértékegységes méret az egyik, egyetlen csupasz méret a másik névben.
        var torzsEgyedi = torzs.Csoportok.Count == 0
            && torzs.OnalloMeretek.Count == 1
            && MindenCsupaszMeret(torzs).Count == 0
            && bejovo.Csoportok.Count == 0
            && bejovo.OnalloMeretek.Count == 0
            && bejovo.CsupaszMeretek.Count == 1
            && bejovo.BizonytalanCsupaszMeretek.Count == 0
            && torzs.OnalloMeretek[0] == bejovo.CsupaszMeretek[0];
        var bejovoEgyedi = bejovo.Csoportok.Count == 0
            && bejovo.OnalloMeretek.Count == 1
            && MindenCsupaszMeret(bejovo).Count == 0
            && torzs.Csoportok.Count == 0
            && torzs.OnalloMeretek.Count == 0
            && torzs.CsupaszMeretek.Count == 1
            && torzs.BizonytalanCsupaszMeretek.Count == 0
            && torzs.CsupaszMeretek[0] == bejovo.OnalloMeretek[0];
        if (torzsEgyedi || bejovoEgyedi)
        {
            return true;
        }

        // The group and the standalone list are compared element by element in order, so the
        // standalone sizes must appear in the same order as the group's dimensions.
        var torzsCsoportBejovoEgyedi = torzs.Csoportok.Count == 1
            && torzs.OnalloMeretek.Count == 0
            && MindenCsupaszMeret(torzs).Count == 0
            && bejovo.Csoportok.Count == 0
            && bejovo.OnalloMeretek.Count > 0
            && MindenCsupaszMeret(bejovo).Count == 0
            && MeretcsoportTeljesenEgyezik(torzs.Csoportok[0], bejovo.OnalloMeretek.ToArray(), fafuroMeretSzemantika);
        var bejovoCsoportTorzsEgyedi = bejovo.Csoportok.Count == 1
            && bejovo.OnalloMeretek.Count == 0
            && MindenCsupaszMeret(bejovo).Count == 0
            && torzs.Csoportok.Count == 0
            && torzs.OnalloMeretek.Count > 0
            && MindenCsupaszMeret(torzs).Count == 0
            && MeretcsoportTeljesenEgyezik(torzs.OnalloMeretek.ToArray(), bejovo.Csoportok[0], fafuroMeretSzemantika);
        return torzsCsoportBejovoEgyedi || bejovoCsoportTorzsEgyedi;
    }

    private static bool MeretcsoportListakEgyeznek(
        IReadOnlyList<decimal[]> bal,
        IReadOnlyList<decimal[]> jobb,
        bool fafuroMeretSzemantika)
    {
        // Groups are paired by position, so the same groups in a different order do not match.
        if (bal.Count != jobb.Count)
        {
            return false;
        }

        for (var index = 0; index < bal.Count; index++)
        {
            if (!MeretcsoportTeljesenEgyezik(bal[index], jobb[index], fafuroMeretSzemantika))
            {
                return false;
            }
        }

        return true;
    }

    private static bool MeretListakEgyeznek(
        IReadOnlyCollection<decimal> bal,
        IReadOnlyCollection<decimal> jobb,
        bool fafuroMeretSzemantika)
    {
        if (bal.Count != jobb.Count)
        {
            return false;
        }

        // Two empty lists match; otherwise the lists are compared in their stored order as one
        // group.
        return bal.Count == 0 || MeretcsoportTeljesenEgyezik(bal.ToArray(), jobb.ToArray(), fafuroMeretSzemantika);
    }

    /// <summary>
    /// Without the fafuro flag, the single size must equal the first member of the pair. With it,
    /// if the larger member is at least twice the smaller one, only the smaller is accepted.
    /// Example: [8, 120] accepts only 8, while [10, 12] accepts either 10 or 12.
    /// </summary>
    private static bool EgymeretesTorzsIllikBejovoParra(decimal torzsAtmero, decimal[] bejovoPar, bool fafuroMeretSzemantika)
    {
        if (bejovoPar is null || bejovoPar.Length != 2)
        {
            return false;
        }

        // Rönkön/lábon az egyetlen névméret az átmérő; a beszerzési tartomány második tagja a távolabbi hossz.
        if (!fafuroMeretSzemantika)
        {
            return torzsAtmero == bejovoPar[0];
        }

        var keskeny = Math.Min(bejovoPar[0], bejovoPar[1]);
        var tavolabb = Math.Max(bejovoPar[0], bejovoPar[1]);
        return keskeny > 0m && tavolabb >= keskeny * 2m
            ? torzsAtmero == keskeny
            : torzsAtmero == bejovoPar[0] || torzsAtmero == bejovoPar[1];
    }

    /// <summary>
    /// A null profile gives an empty list.
    /// </summary>
    private static List<decimal> EgyediNevMeretek(NevMeretProfil profil)
    {
        return profil is null
            ? new List<decimal>()
            : profil.OnalloMeretek.Concat(profil.CsupaszMeretek).ToList();
    }
}
