/*
 * Decides whether the item rows of a NAV incoming invoice (bal) can be accepted as a second-level
 * match for the rows of a local receipt (jobb), turns an accepted pairing into a saved plan, and
 * re-checks that plan later. Teljes is the structural gate that the other checks share: every NAV
 * row must be paired or skipped exactly once, and every local row must be covered by one pair, by
 * a merged historic group or by two fee pairs. Akadaly and the three total checks build on per-row
 * proofs such as TetelAkadaly and TortenetiSorOsszegek, which in turn call the unit-price, package
 * and filler helpers further down. Terv stores the pairs and product codes together with a SHA-256
 * snapshot key of both sides. MentettKulcsEgyezik, KihagyottIndexek and EllenorizTermekKodokat
 * later confirm that the invoice, the skipped rows and the product table still fit that plan. The
 * shown methods store nothing between calls, and both static fields are read-only.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

/// <summary>
/// A NAV-számla és a történeti/helyi bevételezés második szintű egyezésének
/// döntési, összeállítási és ellenőrzési szabályai.
/// </summary>
internal static partial class NavMasodikSzintKezelo
{
    /// <summary>
    /// Only each row's Tetel goes into the key, so other NavBejovoTetelSor data such as discounts
    /// or the derived code lists does not change it. The order of both arrays does change it,
    /// because the serialized arrays keep their order.
    /// </summary>
    internal static string PillanatKulcs(NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb) =>
        PillanatKulcs(bal.Select(r => r.Tetel), jobb);

    /// <summary>
    /// Serializes the NAV items and seven selected fields of each local row to UTF-8 JSON, then
    /// hashes the bytes with SHA-256 and hex-encodes the digest. The result is always 64 uppercase
    /// hex characters, which is the shape that ErvenyesTerv accepts. Local fields outside the
    /// projection, such as the frozen values or AfaJelleg, do not affect the key.
    /// </summary>
    static string PillanatKulcs(IEnumerable<NavBejovoTetel> tetelek, BevetelezesTetelElem[] jobb) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Nav = tetelek,
            Helyi = jobb.Select(r => new
            {
                r.TermekId, r.TermekNev, r.Mennyiseg, r.Me, r.NettoEgysegar,
                r.NettoErtek, r.BruttoErtek
            })
        })));

    /// <summary>
    /// Accepts a stored key if it matches the current snapshot, or, when at least one NAV item
    /// carries a MANUFACTURER code, if it matches a snapshot built from a copy in which those codes
    /// are stored as OWN codes. In every other case it returns false.
    /// </summary>
    internal static bool MentettKulcsEgyezik(string kulcs, NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb)
    {
        // The comparison is ordinal and case-sensitive, so a stored key written in lowercase hex
        // never matches the uppercase output of PillanatKulcs.
        if (kulcs == PillanatKulcs(bal, jobb))
            return true;

        // Gyártói kódot tartalmazó számlánál az akkori, a gyártói kódokat
        // saját kódként tároló formájú pillanatkulcsot is elfogadjuk.
        if (!bal.Any(r => r.Tetel.TermekKodok.Any(k => k.Fajta == "MANUFACTURER")))
            return false;
        // The rewritten items are projected lazily and are only serialized inside the second
        // PillanatKulcs call. The rows in bal themselves are left unchanged.
        var regi = bal.Select(r =>
        {
            var tetel = r.Tetel;
            // Items without manufacturer codes are returned as they are, so their serialized form
            // is identical to the one in the current key.
            if (!tetel.TermekKodok.Any(k => k.Fajta == "MANUFACTURER"))
                return tetel;
            // Each MANUFACTURER code becomes an OWN code through a record copy, and the other
            // codes keep their kind and their position.
            var kodok = tetel.TermekKodok
                .Select(k => k.Fajta == "MANUFACTURER" ? k with { Fajta = "OWN" } : k).ToArray();
            // SajatKodok is rebuilt from all OWN codes after the relabelling, leaving out blank
            // values and case-insensitive duplicates. For example, an OWN code "ab" and a
            // MANUFACTURER code "AB" produce the single entry "ab", because Distinct keeps the
            // first occurrence.
            return tetel with
            {
                TermekKodok = kodok,
                SajatKodok = kodok.Where(k => k.Fajta == "OWN" && !string.IsNullOrWhiteSpace(k.Ertek))
                    .Select(k => k.Ertek!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            };
        });
        // If this legacy-form key does not match either, the stored plan no longer belongs to the
        // current data.
        return kulcs == PillanatKulcs(regi, jobb);
    }

    /// <summary>Egy mentett terv szerkezeti érvényességének ellenőrzése.</summary>
    internal static bool ErvenyesTerv(NavMasodikSzintTerv terv) =>
        terv.PillanatKulcs?.Length == 64
        && terv.PillanatKulcs.All(Uri.IsHexDigit)
        && terv.ForrasId > 0
        && terv.Parok?.Length > 0
        && terv.KihagyottIndexek is not null
        && Teljes(terv.Parok, terv.Parok.Length + terv.KihagyottIndexek.Length,
            terv.Parok.Select(p => p.Jobb).Distinct().Count(), terv.KihagyottIndexek)
        && terv.Kodok is not null
        && terv.Kodok.All(k => k is not null && k.TermekId > 0 && ErvenyesKod(k.Kod))
        && terv.Kodok
            .GroupBy(k => (k.Vonalkod, Kulcs: k.Kod.ToUpperInvariant()))
            .All(g => g.Count() == 1);

    /// <summary>
    /// Checks that the pairing is complete and unambiguous. Here bal is the NAV row count and jobb
    /// the local row count. The pairs plus the skipped indices must number exactly bal, every index
    /// must be in range, and every NAV index must occur once across both lists. Every local row
    /// must form one valid group: a single pair that is not a merge, several merge pairs, or
    /// exactly two Dij pairs. Example: bal 3, jobb 2, pairs 0→0 Cikkszam, 1→1 and 2→1
    /// TortenetiSorosszevonas, nothing skipped: 3 == 3, three distinct NAV indices, two valid
    /// groups, so the result is true.
    /// </summary>
    static bool Teljes(IReadOnlyList<NavTetelPar> parok, int bal, int jobb, IReadOnlyCollection<int> kihagyott) =>
        jobb > 0 && parok.Count + kihagyott.Count == bal
        && parok.All(p => p.Bal >= 0 && p.Bal < bal && p.Jobb >= 0 && p.Jobb < jobb
            && p.Egyezes is not NavTetelEgyezes.Nincs && Enum.IsDefined(p.Egyezes))
        && kihagyott.All(i => i >= 0 && i < bal)
        && parok.Select(p => p.Bal).Concat(kihagyott).Distinct().Count() == bal
        && parok.GroupBy(p => p.Jobb).Count(g => g.Count() == 1
            ? g.Single().Egyezes != NavTetelEgyezes.TortenetiSorosszevonas
            : g.All(p => p.Egyezes == NavTetelEgyezes.TortenetiSorosszevonas)
                || g.Count() == 2 && g.All(p => p.Egyezes == NavTetelEgyezes.Dij))
            == jobb;

    /// <summary>
    /// Records a skipped row as its Sorszam plus a SHA-256 hex digest of the whole serialized item.
    /// KihagyottIndexek recomputes this value and compares it with the stored one, so any later
    /// change in the item's serialized content invalidates the skip.
    /// </summary>
    internal static NavKihagyottTetel Kihagyas(NavBejovoTetel tetel) =>
        new(tetel.Sorszam, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(tetel))));

    /// <summary>Nullaösszegű NAV-sor, amely fuvar-, OPD- vagy feldolgozási fejlécdíjként azonosítható.</summary>
    internal static bool NullaFejlecDij(NavBejovoTetel tetel) =>
        tetel is
        {
            // All three amounts must be exactly zero. A null amount does not match the 0m constant
            // pattern, so a row with a missing amount never qualifies. Beyond the amounts, only
            // the freight, OPD and processing header fee types count.
            NettoOsszeg: 0m, AfaOsszeg: 0m, BruttoOsszeg: 0m
        } && NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(tetel) is
        NavKoltsegMezo.Fuvardij or NavKoltsegMezo.Opd or NavKoltsegMezo.Feldolgozasi;

    /// <summary>A kihagyáskor viselt forrásadatok visszanézhető sorindexe; csak teljes, egyértelmű egyezésnél.</summary>
    /// <remarks>A harmadik argumentum megadásakor a nullás fejlécdíjsorok is kihagyottnak számíthatnak.</remarks>
    internal static int[]? KihagyottIndexek(
        NavBejovoTetelSor[] bal,
        IReadOnlyCollection<NavKihagyottTetel> kihagyott,
        IReadOnlyList<BevetelezesTetelElem>? jobb = null)
    {
        // The set keeps each index once even when a row is both stored as skipped and later found
        // to be a zero header fee row.
        var indexek = new HashSet<int>();
        // Every stored skip must still resolve, and a single unresolvable entry makes the whole
        // result null instead of dropping only that entry.
        foreach (var jeloles in kihagyott)
        {
            // FindIndex returns the first row with the stored Sorszam. The Count check then
            // rejects duplicated sequence numbers, and the hash comparison rejects a row whose
            // content has changed since it was skipped.
            var index = Array.FindIndex(bal, r => r.Tetel.Sorszam == jeloles.Sorszam);
            if (index < 0 || bal.Count(r => r.Tetel.Sorszam == jeloles.Sorszam) != 1
                || Kihagyas(bal[index].Tetel) != jeloles)
                return null;
            // The index refers to the current position in bal, which may differ from the position
            // the row had when the skip was saved.
            indexek.Add(index);
        }

        // Ha nincs termék nélküli, nulla értékű helyi sor, a nullás
        // NAV-fejlécdíjsorok is kihagyottnak számítanak.
        if (jobb is not null && !jobb.Any(r => r.TermekId == 0 && r.NettoErtek == 0m))
        {
            // Every zero-amount header fee row is added, whether or not it was stored as skipped.
            for (var index = 0; index < bal.Length; index++)
                if (NullaFejlecDij(bal[index].Tetel))
                    indexek.Add(index);
        }
        // The indices are returned in ascending order. For example, a stored skip at index 4 and a
        // zero fee row at index 1 give [1, 4]. With no stored skips and jobb null the result is an
        // empty array, not null.
        return indexek.Order().ToArray();
    }

    /// <summary>
    /// Compares the invoice header totals, reduced by the skipped NAV rows, with the summed local
    /// rows. If the exact comparison fails, it tries several rounding and historic explanations.
    /// Every index in kihagyott must be valid in bal, because the rows are indexed directly.
    /// </summary>
    internal static bool EgyeznekAVegosszegek(LELTAR.NAV.NavBejovoSzamla szamla, NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb, IReadOnlyCollection<int> kihagyott,
        IReadOnlyList<NavTetelPar>? parok = null, bool kapcsoltBizonylat = false)
    {
        // The raw header amounts, nulls included, are kept for the header rounding checks, which
        // receive them unchanged.
        var forras = new ReszlegesBizonylatOsszegek(szamla.NettoOsszeg, szamla.AfaOsszeg, szamla.BruttoOsszeg);
        // Only the completed header net and gross are needed for the comparison. Without either of
        // them the totals cannot be compared and the result is false.
        var sor = BizonylatOsszesito.KiegeszitForrasOsszegeket(forras.Netto, forras.Afa, forras.Brutto);
        if (sor.Netto is not { } szamlaNetto || sor.Brutto is not { } szamlaBrutto)
            return false;

        // The amounts of the skipped rows are collected so that they can be removed from the
        // header, or added back to the local side for the rounding check.
        decimal kihagyottNetto = 0m, kihagyottAfa = 0m, kihagyottBrutto = 0m;
        foreach (var index in kihagyott)
        {
            var jelolt = bal[index].Tetel;
            // If the amounts of any skipped row cannot be determined, the whole comparison fails.
            if (!KihagyasOsszege(szamla, jelolt, out var osszeg))
                return false;
            // After a successful KihagyasOsszege call the three amounts are dereferenced directly.
            kihagyottNetto += osszeg.Netto!.Value;
            kihagyottAfa += osszeg.Afa!.Value;
            kihagyottBrutto += osszeg.Brutto!.Value;
        }

        // Only net and gross are reduced here, because the first comparison uses only these two.
        // The skipped VAT is used later in the header rounding check.
        szamlaNetto -= kihagyottNetto;
        szamlaBrutto -= kihagyottBrutto;
        // Net and gross are summed from the local rows' current values. Example: header net 10 000
        // and gross 12 700 with one zero fee row skipped require local sums of exactly 10 000 and
        // 12 700.
        var helyiNetto = jobb.Sum(s => s.NettoErtek);
        var helyiBrutto = jobb.Sum(s => s.BruttoErtek);
        // Decimal equality is exact here, and VAT is not compared on this path.
        if (helyiNetto == szamlaNetto && helyiBrutto == szamlaBrutto)
            return true;

        // Nem nullás kihagyott sor mellett csak a fejléc-kerekítés igazolhatja az eltérést.
        var helyiAfa = jobb.Sum(s => s.BefagyasztottAfaErtek ?? s.BruttoErtek - s.NettoErtek);
        // If any skipped row is not a zero header fee row, only header rounding may explain the
        // difference. The row-level, historic unit price and linked-document explanations are not
        // tried.
        if (kihagyott.Any(index => !NullaFejlecDij(bal[index].Tetel)))
        {
            // The skipped amounts are added back to the local sums, so the check compares against
            // the full, unreduced header in forras. The last argument marks whether the invoice is
            // paid in cash.
            return BeszerzesiKerekitesEllenorzo.IgazoltFejlecKerekites(
                helyiNetto + kihagyottNetto, helyiAfa + kihagyottAfa, helyiBrutto + kihagyottBrutto, forras,
                szamla.FizetesiMod == "CASH");
        }

        // Egyébként a sorok kerekítési magyarázata, a fejléc-kerekítés, a történeti
        // egységárak vagy kapcsolt bizonylatnál a tételsorok igazolhatják az eltérést.
        return BeszerzesiKerekitesEllenorzo.KeresMagyarazat(jobb.Select(s =>
                new BeszerzesiEllenorzoSor(s.Mennyiseg, s.NettoEgysegar, s.Afa,
                    AfaJellegKezelo.Normalizal(s.AfaJelleg) == "FAD", "", true)).ToArray(),
            szamlaNetto, szamlaBrutto) is not null
               || BeszerzesiKerekitesEllenorzo.IgazoltFejlecKerekites(helyiNetto, helyiAfa, helyiBrutto, forras,
                   szamla.FizetesiMod == "CASH")
               || TortenetiEgysegarakkalEgyeznekAVegosszegek(szamla, bal, jobb, kihagyott, parok)
               || kapcsoltBizonylat
                   && TetelsorokIgazoljakAzElteroFejlecNettojat(
                       szamla, bal, jobb, kihagyott, parok);
    }

    /// <summary>
    /// A NAV-tételsorok összegei a befagyasztott helyi összegekkel egyeznek, áfájuk
    /// és bruttójuk a számla fejlécével is; csak a fejléc nettója tér el legfeljebb
    /// 1 Ft-tal, és a fejléc nettó + áfa összege egész forintra igazolható.
    /// </summary>
    static bool TetelsorokIgazoljakAzElteroFejlecNettojat(
        NavBejovoSzamla szamla, NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb,
        IReadOnlyCollection<int> kihagyott, IReadOnlyList<NavTetelPar>? parok)
    {
        // Applies only to historic HUF invoices with a complete pairing, no skipped rows and
        // exactly one pair per local row. Together with Teljes this means no merged groups and as
        // many NAV rows as local rows. Header net and gross must be positive, and header VAT must
        // be present and not negative.
        if (!TortenetiHuf(szamla) || parok is null || kihagyott.Count != 0
            || !Teljes(parok, bal.Length, jobb.Length, kihagyott) || parok.Count != jobb.Length
            || szamla.NettoOsszeg is not > 0m || szamla.AfaOsszeg is < 0m or null
            || szamla.BruttoOsszeg is not > 0m)
            return false;

        // These sums are built from the NAV row amounts, which are then compared with the header.
        decimal navNetto = 0m, navAfa = 0m, navBrutto = 0m;
        foreach (var par in parok)
        {
            var nav = bal[par.Bal].Tetel;
            var helyi = jobb[par.Jobb];
            // Each NAV row must have all three amounts, must be consistent in itself (net plus VAT
            // equals gross), must equal the local frozen values exactly, and must also pass
            // TortenetiSorOsszegek for its pair type.
            if (nav.NettoOsszeg is not { } navNettoSor
                || nav.AfaOsszeg is not { } navAfaSor
                || nav.BruttoOsszeg is not { } navBruttoSor
                || navNettoSor + navAfaSor != navBruttoSor
                || navNettoSor != helyi.BefagyasztottNettoErtek
                || navAfaSor != helyi.BefagyasztottAfaErtek
                || navBruttoSor != helyi.BefagyasztottBruttoErtek
                || !TortenetiSorOsszegek(bal[par.Bal], helyi, par.Egyezes,
                    out _, out _))
                return false;

            // The sums are only reached when every row has been proved equal to its local
            // counterpart, so they equal the local frozen sums as well.
            navNetto += navNettoSor;
            navAfa += navAfaSor;
            navBrutto += navBruttoSor;
        }

        // Header VAT and gross must equal the row sums exactly; only the header net is allowed to
        // differ.
        if (szamla.AfaOsszeg != navAfa || szamla.BruttoOsszeg != navBrutto)
            return false;

        // Example: header net 10 000.40 against row nets summing to 10 000 gives a difference of
        // 0.40, which lies in the accepted range above zero and at most 1. A difference of zero
        // returns false, so exact agreement is left to the other checks. The header net plus the
        // row VAT must also be left unchanged by SzamlaEllenorzesiEgeszForint.
        var elteres = Math.Abs(szamla.NettoOsszeg.Value - navNetto);
        return elteres > 0m && elteres <= 1m
            && szamla.NettoOsszeg.Value + navAfa
            == SzamitasiPontossag.SzamlaEllenorzesiEgeszForint(szamla.NettoOsszeg.Value + navAfa);
    }

    /// <summary>
    /// Történeti HUF-számlánál a NAV-sorok egységáraiból újraszámolt nettó, áfa
    /// és bruttó végösszeg kerekítve pontosan egyezik a számla összegeivel.
    /// </summary>
    internal static bool TortenetiEgysegarakkalEgyeznekAVegosszegek(
        LELTAR.NAV.NavBejovoSzamla szamla, NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb,
        IReadOnlyCollection<int> kihagyott, IReadOnlyList<NavTetelPar>? parok)
    {
        // Requires a HUF invoice of category NORMAL with an empty EredetiSzamlaszam, no skipped
        // rows, a complete pairing, at least one Cikkszam or Nev pair, and valid merged groups.
        // TortenetiCsoportokEgyeznek is called with its default full-total flag, so merged groups
        // are allowed on this path.
        if (szamla is null || szamla.Penznem != "HUF" || szamla.Kategoria != "NORMAL"
            || !string.IsNullOrEmpty(szamla.EredetiSzamlaszam)
            || kihagyott.Count != 0 || parok is null
            || !Teljes(parok, bal.Length, jobb.Length, kihagyott)
            || !parok.Any(p => p.Egyezes is NavTetelEgyezes.Cikkszam or NavTetelEgyezes.Nev)
            || !TortenetiCsoportokEgyeznek(szamla, bal, jobb, parok))
            return false;

        // Only recomputed net and VAT are summed; the gross total is derived from them at the end.
        decimal navNetto = 0m, navAfa = 0m;
        try
        {
            // Every pair contributes, including each member of a merged group, so a merged group
            // adds the recomputed amounts of all its NAV rows.
            foreach (var par in parok)
            {
                var helyi = jobb[par.Jobb];
                // For merge pairs only the NAV row must be recomputable, because the local side of
                // the group was already verified as a whole. Other pairs also need the same
                // quantity and a recomputable local row.
                var osszeg = par.Egyezes == NavTetelEgyezes.TortenetiSorosszevonas
                    ? TortenetiNavEgysegarEgyezik(bal[par.Bal], helyi)
                    : TortenetiEgysegarEgyezik(bal[par.Bal], helyi);
                // One row that cannot be recomputed rejects the whole invoice.
                if (osszeg is null)
                    return false;

                // An overflow in the running sums is caught below and turns into false.
                checked
                {
                    navNetto += osszeg.Value.Netto;
                    navAfa += osszeg.Value.Afa;
                }
            }
            // Each header amount must equal the Penzosszeg result of the recomputed sum, with
            // gross derived from net plus VAT rather than from the NAV gross values. A null header
            // amount compares unequal, so the result is false.
            return szamla.NettoOsszeg == SzamitasiPontossag.Penzosszeg(navNetto)
                && szamla.AfaOsszeg == SzamitasiPontossag.Penzosszeg(navAfa)
                && szamla.BruttoOsszeg == SzamitasiPontossag.Penzosszeg(navNetto + navAfa);
        }
        catch (OverflowException)
        {
            // Very large amounts that overflow count as an unproven match, not as an error.
            return false;
        }
    }

    /// <summary>
    /// Returns the NAV row's recomputed net and VAT when both sides can be rebuilt from their unit
    /// prices at equal quantities, otherwise null. The checks run in this order: quantity, NAV
    /// side, local side.
    /// </summary>
    internal static (decimal Netto, decimal Afa)? TortenetiEgysegarEgyezik(
        NavBejovoTetelSor sor, BevetelezesTetelElem helyi)
    {
        // Csak azonos mennyiségnél, ha a NAV-sor és a helyi sor is az
        // egységárból újraszámolható.
        if (sor.Tetel.Mennyiseg != helyi.Mennyiseg
            || TortenetiNavEgysegarEgyezik(sor, helyi) is not (var navNetto, var navAfa)
            || !TortenetiHelyiEgysegarEgyezik(helyi))
            return null;
        // The returned amounts are the NAV-side values; the local side is only verified, not
        // returned.
        return (navNetto, navAfa);
    }

    /// <summary>
    /// A befagyasztott összegekkel mentett helyi sor értékei az egységárból
    /// újraszámolva pontosan egyeznek.
    /// </summary>
    static bool TortenetiHelyiEgysegarEgyezik(BevetelezesTetelElem helyi)
    {
        // The local row must belong to a product, must not be marked NavMentetlen, and must have
        // all three frozen values.
        if (helyi.TermekId <= 0 || helyi.NavMentetlen
            || helyi.BefagyasztottNettoErtek is null
            || helyi.BefagyasztottAfaErtek is null || helyi.BefagyasztottBruttoErtek is null)
            return false;
        // Argument-range and overflow failures of the recomputation both count as no match.
        try
        {
            // Recomputes the local row from quantity, unit price and VAT rate under rule version
            // 1, with false as the fourth argument whatever the row's AfaJelleg is.
            var ert = BizonylatSorOsszevono.BeszerzesiSorErtekek(
                helyi.Mennyiseg, helyi.NettoEgysegar, helyi.Afa, false, szabalyVerzio: 1);
            // Net and gross are compared with the current NettoErtek and BruttoErtek, but VAT with
            // the frozen VAT. The frozen net and gross only have to be present.
            return ert.Netto == helyi.NettoErtek
                && ert.Afa == helyi.BefagyasztottAfaErtek.Value
                && ert.Brutto == helyi.BruttoErtek;
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            // A failed recomputation makes the local side unprovable.
            return false;
        }
    }

    /// <summary>
    /// Returns the NAV row's amounts as confirmed by IgazoltKerekitesElottiSor, or null when the
    /// row is not a plain, discount-free product row whose unit price and tax agree with the local
    /// row.
    /// </summary>
    static (decimal Netto, decimal Afa)? TortenetiNavEgysegarEgyezik(
        NavBejovoTetelSor sor, BevetelezesTetelElem helyi)
    {
        var nav = sor.Tetel;
        // Rejects services, header fee rows, a missing or non-positive quantity or unit price, any
        // discount amount or rate, a unit price that equals the local one neither directly nor
        // after Penzosszeg, reverse charge, an unreadable VAT rate, a rate different from the
        // local one, and a tax type that differs from the local row.
        if (nav.Jelleg is "SERVICE"
            || NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(nav) is not null
            || nav.Mennyiseg is not > 0m || nav.Egysegar is not > 0m
            || sor.KedvezmenyOsszeg.GetValueOrDefault() != 0m || sor.KedvezmenyArany.GetValueOrDefault() != 0m
            || (nav.Egysegar != helyi.NettoEgysegar
                && SzamitasiPontossag.Penzosszeg(nav.Egysegar.Value) != helyi.NettoEgysegar)
            || NavBevetelezesTermekPotlasKezelo.ForditottAfa(nav)
            || !NavBevetelezesTermekPotlasKezelo.TryOlvasAfaKulcsot(nav, out var afaKulcs)
            || afaKulcs != helyi.Afa || !AdoJellegEsKulcsEgyezik(nav, helyi))
            return null;
        // Quantity and unit price are non-null here, because the checks above passed.
        try
        {
            // Passes the NAV quantity and unit price, the local VAT rate and the NAV row's three
            // declared amounts, so the declared amounts must be reachable from the unit price.
            var ellenorzeseErtek = BeszerzesiKerekitesEllenorzo.IgazoltKerekitesElottiSor(
                nav.Mennyiseg.Value, nav.Egysegar.Value, helyi.Afa, new(nav.NettoOsszeg, nav.AfaOsszeg, nav.BruttoOsszeg));
            // A null result from the rounding check is passed on unchanged as no match.
            return ellenorzeseErtek;
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            // Range and overflow errors count as no match instead of propagating.
            return null;
        }
    }

    /// <summary>
    /// Turns the number of differing groups into a forint limit between 2 and 10. For example, 0 or
    /// 1 gives 2, 7 gives 7 and 15 gives 10.
    /// </summary>
    static decimal TortenetiElteresHatar(int elteroSorok) =>
        Math.Clamp(elteroSorok, 2, 10);

    /// <summary>Több NAV-sorból ugyanazon helyi bevételezési sorhoz tartozó történeti csoport egyezése.</summary>
    internal static bool TortenetiCsoportEgyezik(NavBejovoTetelSor[] navSorok, BevetelezesTetelElem helyi) =>
        TortenetiCsoportOsszegek(navSorok, helyi, out _, out _);

    /// <summary>
    /// Checks each local row that has merge pairs as one group. When teljesOsszegegyezes is false,
    /// any merge group fails, so Akadaly rejects merged pairs outside full-total mode. With no
    /// merge pairs, All over an empty sequence returns true whatever the flag is.
    /// </summary>
    static bool TortenetiCsoportokEgyeznek(LELTAR.NAV.NavBejovoSzamla szamla,
        NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb, IReadOnlyList<NavTetelPar> parok,
        bool teljesOsszegegyezes = true) =>
            parok.Where(p => p.Egyezes == NavTetelEgyezes.TortenetiSorosszevonas)
            .GroupBy(p => p.Jobb)
            .All(g => teljesOsszegegyezes && TortenetiHuf(szamla)
                && TortenetiCsoportEgyezik(g.Select(p => bal[p.Bal]).ToArray(), jobb[g.Key]));

    /// <summary>
    /// Az összevont NAV-sorok közös cikkszáma, egységára és együttes mennyisége
    /// a helyi sorral egyezik, és összegeik a helyi összegektől legfeljebb 1 Ft-tal
    /// térnek el.
    /// </summary>
    static bool TortenetiCsoportOsszegek(NavBejovoTetelSor[] navSorok,
        BevetelezesTetelElem helyi, out TortenetiOsszegek helyiOsszeg, out TortenetiOsszegek elteres)
    {
        // Both outputs are cleared first, so every false return leaves them at zero.
        helyiOsszeg = elteres = default;
        // A group needs at least two NAV rows, and the local row must be recomputable from its own
        // unit price.
        if (navSorok.Length < 2 || !TortenetiHelyiEgysegarEgyezik(helyi))
            return false;
        // The first NAV row supplies the reference article codes and the reference unit price.
        var elso = navSorok[0];
        // A helyi sor NAV-cikkszámai közül legalább egynek minden összevont
        // NAV-sorban szerepelnie kell.
        if (!elso.Cikkszamok.Intersect(helyi.NavCikkszamok, KodOsszehasonlito).Any(kod =>
                navSorok.All(s => s.Cikkszamok.Contains(kod, KodOsszehasonlito))))
            return false;
        // An overflow while summing is caught below and returns false.
        try
        {
            decimal mennyiseg = 0;
            TortenetiOsszegek visszaolvasottNav = default;
            // Each NAV row must have the same unit price as the first row and must be recomputable
            // against the same local row, which also rules out discounts and mismatched VAT.
            foreach (var sor in navSorok)
            {
                var nav = sor.Tetel;
                if (nav.Egysegar != elso.Tetel.Egysegar
                    || TortenetiNavEgysegarEgyezik(sor, helyi) is null)
                    return false;
                // The quantity is known to be positive here, because TortenetiNavEgysegarEgyezik
                // rejected rows without a positive quantity.
                mennyiseg += nav.Mennyiseg!.Value;
                visszaolvasottNav += new TortenetiOsszegek(
                    nav.NettoOsszeg!.Value, nav.AfaOsszeg!.Value, nav.BruttoOsszeg!.Value);
            }
            // The group's quantities must add up to the local quantity exactly, for example 3 and
            // 2 for a local 5.
            if (mennyiseg != helyi.Mennyiseg)
                return false;

            // The local side uses the current net and gross with the frozen VAT, which
            // TortenetiHelyiEgysegarEgyezik has already required to be present.
            helyiOsszeg = new(
                helyi.NettoErtek, helyi.BefagyasztottAfaErtek!.Value, helyi.BruttoErtek);
            // Example: NAV nets 600.40 and 400.30 sum to 1 000.70 against a local 1 001, a
            // difference of 0.30. This is accepted because no component may differ by more than 1.
            elteres = helyiOsszeg.AbszolutElteres(visszaolvasottNav);
            return elteres.HataronBelul(1m);
        }
        catch (OverflowException)
        {
            // Overflow makes the group unprovable.
            return false;
        }
    }

    /// <summary>
    /// Történeti HUF-számlánál a végösszeg, az összesített soreltérés és az áfakulcsonkénti
    /// eltérés is az eltérő sorok számától függő, 2–10 Ft-os kereten belül marad.
    /// </summary>
    internal static bool TortenetiToleranciavalEgyezik(
        LELTAR.NAV.NavBejovoSzamla szamla, NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb,
        IReadOnlyList<NavTetelPar> parok, IReadOnlyCollection<int>? kihagyott = null)
    {
        // A null skip list is treated as empty.
        kihagyott ??= [];
        // Requires a HUF invoice of category NORMAL with an empty EredetiSzamlaszam and a complete
        // pairing. Any pair type may take part, and each group's own check decides whether it is
        // acceptable.
        if (szamla is null || szamla.Penznem != "HUF" || szamla.Kategoria != "NORMAL"
            || !string.IsNullOrEmpty(szamla.EredetiSzamlaszam)
            || parok is null || !Teljes(parok, bal.Length, jobb.Length, kihagyott))
            return false;
        // Overflow anywhere in the summing is caught below and returns false.
        try
        {
            // All three completed header amounts must be present and not negative, and net plus
            // VAT may differ from gross by at most 0.01.
            var szamlaOsszeg = BizonylatOsszesito.KiegeszitForrasOsszegeket(
                szamla.NettoOsszeg, szamla.AfaOsszeg, szamla.BruttoOsszeg);
            if (szamlaOsszeg.Netto is not { } netto || netto < 0m
                || szamlaOsszeg.Afa is not { } afa || afa < 0m
                || szamlaOsszeg.Brutto is not { } brutto || brutto < 0m
                || Math.Abs(netto + afa - brutto) > 0.01m)
                return false;

            // helyiCsoportonkent collects the local sums of every group plus the skipped NAV
            // amounts, elteresOsszesen collects the per-group absolute differences, and
            // elteroCsoportok counts the groups with any difference.
            TortenetiOsszegek helyiCsoportonkent = default;
            TortenetiOsszegek elteresOsszesen = default;
            int elteroCsoportok = 0;
            // Differences are also grouped by VAT rate and reverse-charge flag, with the number of
            // differing groups and their summed differences for each key.
            var afaCsoportok = new Dictionary<(decimal Kulcs, bool Fad), (int Sorok, TortenetiOsszegek Osszeg)>();
            // Groups by local row. Teljes guarantees that a single pair is never a merge, so the
            // first pair's type decides which check applies to the group.
            foreach (var csoport in parok.GroupBy(p => p.Jobb))
            {
                var par = csoport.First();
                var nav = bal[par.Bal];
                var helyi = jobb[par.Jobb];
                // Merge groups are checked as a whole, and other groups through the first pair
                // only.
                if (!(par.Egyezes == NavTetelEgyezes.TortenetiSorosszevonas
                    ? TortenetiCsoportOsszegek(csoport.Select(p => bal[p.Bal]).ToArray(), helyi,
                        out var helyiOsszeg, out var elteres)
                    : TortenetiSorOsszegek(nav, helyi, par.Egyezes, out helyiOsszeg, out elteres)))
                    return false;

                // The local sums of every group are counted, while differences are counted only
                // for groups that actually differ.
                helyiCsoportonkent += helyiOsszeg;
                if (elteres != default)
                {
                    elteroCsoportok++;
                    elteresOsszesen += elteres;
                    // Reverse-charge rows are keyed with rate 0, whatever the local rate is.
                    var forditottAfa = NavBevetelezesTermekPotlasKezelo.ForditottAfa(nav.Tetel);
                    var kulcs = (forditottAfa ? 0m : helyi.Afa, forditottAfa);
                    var eddig = afaCsoportok.GetValueOrDefault(kulcs);
                    // Example: two 27% groups that differ by (0.40, 0.10, 0.50) and (0.30, 0,
                    // 0.30) leave the entry (2, (0.70, 0.10, 0.80)) under key (27, false).
                    afaCsoportok[kulcs] = (eddig.Sorok + 1, eddig.Osszeg + elteres);
                }
            }
            // The header includes the skipped rows, so their amounts are added to the local side
            // before the comparison.
            foreach (var index in kihagyott)
            {
                // A kihagyott NAV-sorok összege a helyi oldalhoz számít.
                if (!KihagyasOsszege(szamla, bal[index].Tetel, out var osszeg))
                    return false;
                // On success KihagyasOsszege has filled all three amounts, which are dereferenced
                // directly.
                helyiCsoportonkent += new TortenetiOsszegek(
                    osszeg.Netto!.Value, osszeg.Afa!.Value, osszeg.Brutto!.Value);
            }

            // The absolute difference between the completed header and everything on the local
            // side.
            var vegEltero = new TortenetiOsszegek(netto, afa, brutto).AbszolutElteres(helyiCsoportonkent);
            // The limit grows with the number of differing groups; for example, three differing
            // groups allow 3 forints.
            var vegHatar = TortenetiElteresHatar(elteroCsoportok);
            // The header difference and the summed group differences must both stay within the
            // shared limit, and each VAT key must stay within the limit derived from its own
            // count. One differing group allows 2 forints in every check.
            return vegEltero.HataronBelul(vegHatar)
                && elteresOsszesen.HataronBelul(vegHatar)
                && afaCsoportok.Values.All(csoport =>
                    csoport.Osszeg.HataronBelul(TortenetiElteresHatar(csoport.Sorok)));
        }
        catch (OverflowException)
        {
            // Overflow is treated as a failed match.
            return false;
        }
    }

    /// <summary>
    /// Compares one pair's frozen local sums with the NAV row's completed sums. On success it
    /// reports the local sums and the absolute difference. Differences of up to 1 forint are
    /// accepted only for proven pair types.
    /// </summary>
    static bool TortenetiSorOsszegek(
        NavBejovoTetelSor sor, BevetelezesTetelElem helyi,
        NavTetelEgyezes egyezes,
        out TortenetiOsszegek helyiOsszeg, out TortenetiOsszegek elteres)
    {
        // The NAV item is read once here and reused by the checks below.
        var nav = sor.Tetel;
        // The outputs are cleared first, so every false return leaves them at zero.
        helyiOsszeg = default;
        elteres = default;
        // Csak befagyasztott, önmagában ellentmondásmentes helyi összegekkel vethető össze.
        if (helyi.NavMentetlen || helyi.BefagyasztottNettoErtek is not { } helyiNetto
            || helyi.BefagyasztottAfaErtek is not { } helyiAfa
            || helyi.BefagyasztottBruttoErtek is not { } helyiBrutto
            || helyiNetto + helyiAfa != helyiBrutto)
            return false;

        // Reverse charge changes how the NAV amounts are completed, and for such rows it also
        // requires zero VAT on both sides.
        var forditottAfa = NavBevetelezesTermekPotlasKezelo.ForditottAfa(nav);
        // The NAV amounts are completed from whatever the row declares; without all three the pair
        // cannot be compared.
        var navOsszeg = BizonylatOsszesito.KiegeszitForrasOsszegeket(
            nav.NettoOsszeg, nav.AfaOsszeg, nav.BruttoOsszeg, forditottAfa);
        // All three completed NAV amounts must exist before they can be compared with the local
        // values.
        if (navOsszeg.Netto is not { } navNetto || navOsszeg.Afa is not { } navAfa || navOsszeg.Brutto is not { } navBrutto)
            return false;
        // Fordított áfánál a helyi és a NAV-áfa is csak nulla lehet.
        if (forditottAfa && (helyiAfa != decimal.Zero || navAfa != decimal.Zero))
            return false;
        // A unit price match is only considered for TortenetiEgysegar pairs, and it lets
        // inconsistent NAV amounts through.
        var egysegarIllesztes = egyezes == NavTetelEgyezes.TortenetiEgysegar
            && TortenetiEgysegarEgyezik(sor, helyi).HasValue;
        // Inconsistent NAV amounts are accepted only when the unit price match explains them.
        if (!BizonylatOsszesito.EllentmondasmentesForrasOsszegek(navOsszeg) && !egysegarIllesztes)
            return false;

        // Both outputs are set before the product and amount rules, so some later false returns
        // leave them filled.
        helyiOsszeg = new(helyiNetto, helyiAfa, helyiBrutto);
        // The difference is taken per component, for example local (1 000, 270, 1 270) against NAV
        // (999.60, 270, 1 269.60) gives (0.40, 0, 0.40).
        elteres = helyiOsszeg.AbszolutElteres(new(navNetto, navAfa, navBrutto));
        // Termék nélküli helyi sor csak eltérés nélküli díjpár lehet.
        if (helyi.TermekId <= 0)
            return egyezes == NavTetelEgyezes.Dij && elteres == default;

        // The discount comes from the NAV row wrapper, not from the item itself.
        var kedvezmeny = (sor.KedvezmenyOsszeg, sor.KedvezmenyArany);
        // This is true for a PontosKiszereles pair that passes the packaging check, or for an
        // ElotagosCikkszam pair that passes the package breakdown check. Such pairs may have
        // quantities that differ between the two sides.
        var sorosszevont = egyezes == NavTetelEgyezes.PontosKiszereles
            && PontosKiszerelesEgyezik(nav, helyi, kedvezmeny)
            || egyezes == NavTetelEgyezes.ElotagosCikkszam
            && TortenetiCsomagbontasEgyezik(nav, helyi, kedvezmeny);
        // The NAV quantity must be positive and equal to the local quantity unless the pair is
        // merged by packaging. No amount may be negative, the tax type and rate must agree, and
        // outside reverse charge the NAV VAT rate must be readable.
        if (nav.Mennyiseg is not > 0m || (nav.Mennyiseg != helyi.Mennyiseg && !sorosszevont)
            || helyiNetto < 0m || helyiAfa < 0m || navNetto < 0m || navAfa < 0m
            || !AdoJellegEsKulcsEgyezik(nav, helyi)
            || (!forditottAfa && !NavBevetelezesTermekPotlasKezelo.TryOlvasAfaKulcsot(nav, out _)))
            return false;

        // Legfeljebb 1 Ft-os eltérés mellett csak igazolt párfajta fogadható el.
        if (elteres.HataronBelul(1m))
            return NavMentettKodEgyezes.TermekPar(egyezes) || egysegarIllesztes || sorosszevont
                || egyezes == NavTetelEgyezes.IgazoltFureszlap && NavArMennyisegParosito
                    .IgazoltFureszlapEgyezik(nav.Nev, helyi.TermekNev)
                || egyezes == NavTetelEgyezes.ElotagosCikkszam
                    && ElotagosTetelEgyezik(sor, helyi, kedvezmeny)
                || egyezes == NavTetelEgyezes.FillerEgyezes && FillerreEgyezik(nav, helyi);
        // A difference above 1 forint in net, VAT or gross always rejects the pair here.
        return false;
    }

    /// <summary>
    /// A kihagyott NAV-tételsor összegei: a sor saját, ellentmondásmentes összegei,
    /// csak nulla nettó esetén nullák, egyébként a költségpótlás által olvasott értékek.
    /// </summary>
    internal static bool KihagyasOsszege(
        LELTAR.NAV.NavBejovoSzamla szamla, LELTAR.NAV.NavBejovoTetel sor, out ReszlegesBizonylatOsszegek osszeg)
    {
        // The completed amounts are tried first, and if the last step fails they remain in the
        // output.
        osszeg = BizonylatOsszesito.KiegeszitForrasOsszegeket(
            sor.NettoOsszeg, sor.AfaOsszeg, sor.BruttoOsszeg);
        // A row with all three amounts that agree with each other is used as it stands.
        if (osszeg.Netto is not null && osszeg.Afa is not null && osszeg.Brutto is not null
            && BizonylatOsszesito.EllentmondasmentesForrasOsszegek(osszeg))
            return true;

        // A row that declares only a zero net, with VAT and gross missing, counts as all zeros.
        if (osszeg.Netto == 0m && osszeg.Afa is null && osszeg.Brutto is null)
        {
            // All three components are set, so callers can dereference them.
            osszeg = new(0m, 0m, 0m);
            return true;
        }

        // Otherwise the cost completion must read the values from the invoice, and if it cannot,
        // the skip cannot be accounted for.
        if (!NavBevetelezesKoltsegPotlasKezelo.ErtekeketOlvas(szamla, sor, out var potlas))
            return false;
        // The values read by the cost completion replace the partial amounts.
        osszeg = new(potlas.Netto, potlas.Afa, potlas.Brutto);
        return true;
    }

    /// <summary>
    /// Returns null when the pairing is accepted, otherwise a Hungarian message naming the first
    /// obstacle found. The checks run in this order: invoice type, completeness, balanced fee
    /// pairs, merged groups, an optional whole-invoice shortcut, per-pair checks, and finally the
    /// accumulated one-filler differences.
    /// </summary>
    internal static string? Akadaly(
        LELTAR.NAV.NavBejovoSzamla szamla,
        NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb,
        IReadOnlyList<NavTetelPar> parok,
        IReadOnlyDictionary<int, (decimal? Osszeg, decimal? Arany)>? kedvezmenyek = null,
        bool teljesOsszegegyezes = false,
        IReadOnlyCollection<int>? kihagyott = null)
    {
        // Unlike the historic checks, this gate also admits AGGREGATE invoices, although those
        // later fail TortenetiHuf wherever it is required.
        if (szamla is null || szamla.Penznem != "HUF" || szamla.Kategoria is not ("NORMAL" or "AGGREGATE"))
            return "A második szint forintban kiállított, nettó egységáras számlához érhető el.";
        // A null skip list is treated as empty.
        kihagyott ??= [];
        // An incomplete or ambiguous pairing is reported with the three counts so the user can see
        // the mismatch.
        if (!Teljes(parok, bal.Length, jobb.Length, kihagyott))
            return $"Minden sorhoz egyértelmű pár szükséges. Párok: {parok.Count}, számlasorok: {bal.Length}, bevételezési sorok: {jobb.Length}.";

        // Ugyanahhoz a helyi sorhoz rendelt több díjsor csak akkor fogadható el,
        // ha kiegyenlítik egymást.
        foreach (var csoport in parok.Where(p => p.Egyezes == NavTetelEgyezes.Dij).GroupBy(p => p.Jobb))
            if (csoport.Count() > 1 && !NavBevetelezesKoltsegPotlasKezelo.KiegyenlitettFuvardijHelyiEgyezese(
                    NavBevetelezesKoltsegPotlasKezelo.KiegyenlitettFuvardijForras(
                        szamla, csoport.Select(p => bal[p.Bal].Tetel).ToArray()),
                    jobb[csoport.Key]))
                return "A fuvardíj és az engedménye nem egyenlíti ki egymást.";

        // Az összevont történeti sorcsoportokat előbb egészükben igazoljuk.
        if (!TortenetiCsoportokEgyeznek(szamla, bal, jobb, parok, teljesOsszegegyezes))
            return "Az összevont történeti számlasorok egyezése nem igazolható.";

        // Kedvezmény nélküli teljes összegegyezésnél a történeti egységárakkal
        // újraszámolt végösszeg egyezése is elegendő.
        if (teljesOsszegegyezes
            && (kedvezmenyek is null || kedvezmenyek.Values.All(k =>
                k.Osszeg.GetValueOrDefault() == 0m
                && k.Arany.GetValueOrDefault() == 0m))
            && TortenetiEgysegarakkalEgyeznekAVegosszegek(szamla, bal, jobb, kihagyott, parok))
            return null;

        // Egyébként minden tételpárnak külön is egyeznie kell; az egyfilléres
        // eltéréseket áfakulcsonként gyűjtjük.
        var elteresek = new Dictionary<decimal, decimal>();
        // Per-rate net differences from discounted product pairs, filled by TetelAkadaly; they
        // must cancel out per rate.
        var nettoElteresek = new Dictionary<decimal, decimal>();
        // Computed at most once, on the first forgivable row error, and reused for the rest of the
        // loop.
        bool? helyiAfaElfogadva = null;
        // Every remaining pair is checked on its own, and the first row error that cannot be
        // forgiven is returned.
        foreach (var par in parok)
        {
            // Merge pairs were already verified as whole groups above.
            if (par.Egyezes == NavTetelEgyezes.TortenetiSorosszevonas)
                continue;
            // The local row is needed both to skip product-less fee pairs and for the row check.
            var helyi = jobb[par.Jobb];
            // Fee pairs whose local row has no product are not checked row by row here.
            if (helyi.TermekId <= 0 && par.Egyezes == NavTetelEgyezes.Dij)
                continue;
            // Discounts are looked up by the NAV row's Sorszam, and a missing entry means no
            // discount amount and no discount rate.
            var kedvezmeny = kedvezmenyek?.GetValueOrDefault(bal[par.Bal].Tetel.Sorszam) ?? default;
            // With ellenorzottPar true and both dictionaries passed, one-filler VAT and net
            // differences are accumulated instead of being reported at once.
            if (TetelAkadaly(bal[par.Bal], helyi, par.Egyezes,
                    kedvezmeny, teljesOsszegegyezes, null, elteresek,
                    ellenorzottPar: true, nettoElteresek: nettoElteresek) is { } sorhiba)
            {
                // A row error can only be forgiven in full-total mode, with no skipped row other
                // than zero header fees, for a product pair type whose package breakdown holds.
                if (!teljesOsszegegyezes
                    || kihagyott.Any(i => !NullaFejlecDij(bal[i].Tetel))
                    || !NavMentettKodEgyezes.TermekPar(par.Egyezes)
                    || !TortenetiCsomagbontasEgyezik(bal[par.Bal].Tetel, helyi, kedvezmeny))
                    return sorhiba;

                // Igazolt csomagbontásnál a sorhiba csak akkor hagyható figyelmen
                // kívül, ha a fejléc-kerekítés igazolja az eltérést.
                helyiAfaElfogadva ??= BeszerzesiKerekitesEllenorzo.IgazoltFejlecKerekites(
                    jobb.Sum(s => s.NettoErtek),
                    jobb.Sum(s => s.BefagyasztottAfaErtek ?? s.BruttoErtek - s.NettoErtek),
                    jobb.Sum(s => s.BruttoErtek),
                    new ReszlegesBizonylatOsszegek(szamla.NettoOsszeg, szamla.AfaOsszeg, szamla.BruttoOsszeg),
                    false);
                // The header rounding check is made on all local rows and the raw header amounts,
                // with the cash flag set to false.
                if (!helyiAfaElfogadva.Value)
                    return sorhiba;
            }
        }
        // One-filler VAT differences must cancel out per rate; for example, +0.01 and −0.01 at 27%
        // sum to zero and pass.
        foreach (var (kulcs, eltero) in elteresek)
            if (eltero != 0m)
                return $"A(z) {kulcs}%-os áfakulcsnál a tételpárok áfaeltérése összesen {eltero} Ft.";
        // Net differences are checked the same way, after all VAT differences.
        foreach (var (kulcs, eltero) in nettoElteresek)
            if (eltero != 0m)
                return $"A(z) {kulcs}%-os áfakulcsnál a tételpárok nettó eltérése összesen {eltero} Ft.";
        // A kiegyenlítődő egyfilléres nettó eltérések csak egyező végösszegnél fogadhatók el.
        return nettoElteresek.Count > 0
            && (!BizonylatOsszesito.EllentmondasmentesForrasOsszegek(new(
                    szamla.NettoOsszeg, szamla.AfaOsszeg, szamla.BruttoOsszeg))
                || !EgyeznekAVegosszegek(szamla, bal, jobb, kihagyott))
            ? "Az egyfilléres tételösszeg-eltérések kiegyenlítődnek, de a számla és a bevételezés végösszege eltér."
            : null;
    }

    /// <summary>
    /// A historic HUF invoice: HUF currency, category NORMAL and an empty EredetiSzamlaszam.
    /// </summary>
    internal static bool TortenetiHuf(LELTAR.NAV.NavBejovoSzamla szamla) =>
        szamla is not null && szamla.Penznem == "HUF" && szamla.Kategoria == "NORMAL"
        && string.IsNullOrEmpty(szamla.EredetiSzamlaszam);

    /// <summary>
    /// Azonos mennyiségű termékpárnál a NAV- és a helyi sorösszegek eltérnek, de
    /// nettóban, áfában és bruttóban is legfeljebb 1 Ft-tal.
    /// </summary>
    static bool SorosszegekEgyForintonBelulEgyeznek(LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi)
    {
        // Only product rows with the same non-zero quantity and a matching tax type and rate
        // qualify.
        if (helyi.TermekId <= 0 || nav.Mennyiseg is null or 0m
            || nav.Mennyiseg != helyi.Mennyiseg || !AdoJellegEsKulcsEgyezik(nav, helyi))
            return false;
        // Under reverse charge the VAT rate does not have to be readable, but VAT must be zero on
        // both sides.
        var forditottAfa = NavBevetelezesTermekPotlasKezelo.ForditottAfa(nav);
        if (!forditottAfa && !NavBevetelezesTermekPotlasKezelo.TryOlvasAfaKulcsot(nav, out _))
            return false;
        // The NAV amounts are completed and must be present and consistent with each other.
        var navOsszeg = BizonylatOsszesito.KiegeszitForrasOsszegeket(
            nav.NettoOsszeg, nav.AfaOsszeg, nav.BruttoOsszeg, forditottAfa);
        if (navOsszeg.Netto is not { } navNetto || navOsszeg.Afa is not { } navAfa
            || navOsszeg.Brutto is not { } navBrutto
            || !BizonylatOsszesito.EllentmondasmentesForrasOsszegek(navOsszeg))
            return false;
        // The local VAT falls back to gross minus net when no frozen VAT is stored.
        var helyiAfa = helyi.BefagyasztottAfaErtek ?? helyi.BruttoErtek - helyi.NettoErtek;
        // The local net, VAT and gross must also be consistent with each other.
        if (forditottAfa && (navAfa != 0m || helyiAfa != 0m)
            || !BizonylatOsszesito.EllentmondasmentesForrasOsszegek(
                new ReszlegesBizonylatOsszegek(helyi.NettoErtek, helyiAfa, helyi.BruttoErtek)))
            return false;
        // Example: NAV (1 000, 270, 1 270) against local (999.60, 269.89, 1 269.49) gives
        // differences (0.40, 0.11, 0.51), so the result is true.
        var nettoElteres = Math.Abs(navNetto - helyi.NettoErtek);
        var afaElteres = Math.Abs(navAfa - helyiAfa);
        var bruttoElteres = Math.Abs(navBrutto - helyi.BruttoErtek);
        // Exact agreement returns false, because at least one component must differ; a difference
        // above 1 in any component also returns false.
        return (nettoElteres > 0m || afaElteres > 0m || bruttoElteres > 0m)
            && nettoElteres <= 1m && afaElteres <= 1m && bruttoElteres <= 1m;
    }

    /// <summary>
    /// A NAV-egységár (kedvezménnyel) a helyi egységárra kerekítve egyezik, és a
    /// NAV-sor, valamint a tárolt helyi sor összegei ebből újraszámolhatók.
    /// </summary>
    static bool EgysegarKerekiteseIgazolja(LELTAR.NAV.NavBejovoTetel nav,
        BevetelezesTetelElem helyi, (decimal? Osszeg, decimal? Arany) kedvezmeny)
    {
        // A quantity and unit price are needed on the NAV side, a non-zero quantity on both sides,
        // and a declared NAV net.
        if (nav.Mennyiseg is not { } mennyiseg || mennyiseg == 0m
            || helyi.Mennyiseg == 0m
            || nav.Egysegar is not { } egysegar
            || nav.NettoOsszeg is null)
            return false;
        // Range and overflow errors in the calculations count as no match.
        try
        {
            // The discount is calculated on the absolute quantity, so credit rows with a negative
            // quantity use the same path.
            var abszolutMennyiseg = Math.Abs(mennyiseg);
            var navNetto = egysegar;
            // The stated discount amount takes the sign of the quantity, and a null amount stays
            // null.
            var kozoltKedvezmeny = kedvezmeny.Osszeg * Math.Sign(mennyiseg);
            // The discounted NAV unit net price is what the local unit price has to reproduce.
            var becsultKedvezmenyesNavNetto = BeszerzesiKedvezmeny.Szamol(
                abszolutMennyiseg, navNetto, kozoltKedvezmeny, kedvezmeny.Arany).EgysegarNetto;
            // When the quantities differ, the unit price is scaled by the quantity ratio. For
            // example, 2 packs at 1 000 against 20 local pieces give 1 000 × 2 / 20 = 100 per
            // piece.
            var becsultNavNetto = mennyiseg == helyi.Mennyiseg
                ? becsultKedvezmenyesNavNetto
                : becsultKedvezmenyesNavNetto * mennyiseg / helyi.Mennyiseg;
            // The estimate, after Egysegar, must equal the stored local unit price exactly.
            if (SzamitasiPontossag.Egysegar(becsultNavNetto) != helyi.NettoEgysegar)
                return false;
            // The FAD flag is taken from the local row and used in both recomputations below.
            var fad = AfaJellegKezelo.Normalizal(helyi.AfaJelleg) == "FAD";
            // Recomputes the stored local row under the given rule version. VAT and gross are
            // compared only when the NAV row declares them.
            bool TaroltSorEgyezik(int verzio)
            {
                var ert = BizonylatSorOsszevono.BeszerzesiSorErtekek(
                    helyi.Mennyiseg, helyi.NettoEgysegar, helyi.Afa, fad, verzio);
                return ert.Netto == helyi.NettoErtek
                    && (nav.AfaOsszeg is null
                        || ert.Afa == (helyi.BefagyasztottAfaErtek ?? helyi.BruttoErtek - helyi.NettoErtek))
                    && (nav.BruttoOsszeg is null || ert.Brutto == helyi.BruttoErtek);
            }
            // The tax type and rate must agree before the recomputed amounts mean anything.
            if (!AdoJellegEsKulcsEgyezik(nav, helyi))
                return false;
            // Rebuilds the NAV row under rule version 2 from the discounted unit price, with the
            // local VAT rate and FAD flag.
            var navBemutatottErtek = BizonylatSorOsszevono.BeszerzesiSorErtekek(
                mennyiseg, becsultKedvezmenyesNavNetto, helyi.Afa, fad, szabalyVerzio: 2);
            // The declared NAV amounts must be reproduced, and the stored local row must match
            // rule version 2 or, failing that, version 1.
            return nav.NettoOsszeg == navBemutatottErtek.Netto
                && (nav.AfaOsszeg is null || nav.AfaOsszeg == navBemutatottErtek.Afa)
                && (nav.BruttoOsszeg is null || nav.BruttoOsszeg == navBemutatottErtek.Brutto)
                && (TaroltSorEgyezik(2) || TaroltSorEgyezik(1));
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            // Errors in any recomputation mean the rounding cannot be proved.
            return false;
        }
    }

    /// <summary>
    /// Azonos mennyiségnél a NAV- és a helyi nettó, bruttó és áfa sorösszeg
    /// fillérre kerekítve egyezik.
    /// </summary>
    internal static bool FillerreEgyezik(LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi) =>
        nav.Mennyiseg is { } mennyiseg && mennyiseg != 0m
        && mennyiseg == helyi.Mennyiseg
        && AdoJellegEsKulcsEgyezik(nav, helyi)
        && FillerreEgyezoOsszeg(nav.NettoOsszeg, helyi.NettoErtek)
        && (FillerreEgyezoOsszeg(nav.BruttoOsszeg, helyi.BruttoErtek)
            || KerekitettNettoEsAfaIgazoljaABruttot(nav, helyi))
        && (nav.AfaOsszeg is null || FillerreEgyezoOsszeg(
            nav.AfaOsszeg, helyi.BefagyasztottAfaErtek
                ?? helyi.BruttoErtek - helyi.NettoErtek));

    /// <summary>
    /// Accepts a differing gross when the NAV row's net and VAT are the Penzosszeg results of the
    /// local net and VAT.
    /// </summary>
    static bool KerekitettNettoEsAfaIgazoljaABruttot(
        LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi)
    {
        // The NAV row must state net and VAT, its gross must equal their sum exactly, and the tax
        // type and rate must agree.
        if (nav.NettoOsszeg is not { } netto || nav.AfaOsszeg is not { } afa
            || nav.BruttoOsszeg != netto + afa || !AdoJellegEsKulcsEgyezik(nav, helyi))
            return false;
        // The local VAT falls back to gross minus net when nothing is frozen.
        var afaErtek = helyi.BefagyasztottAfaErtek ?? helyi.BruttoErtek - helyi.NettoErtek;
        // The local gross must equal its net plus VAT, and the NAV net and VAT must equal the
        // Penzosszeg results of the local ones, which then proves the NAV gross.
        return helyi.BruttoErtek == helyi.NettoErtek + afaErtek
            && netto == SzamitasiPontossag.Penzosszeg(helyi.NettoErtek)
            && afa == SzamitasiPontossag.Penzosszeg(afaErtek);
    }

    /// <summary>
    /// Both sides go through Penzosszeg before comparing, and a missing declared amount never
    /// matches.
    /// </summary>
    static bool FillerreEgyezoOsszeg(decimal? kozolt, decimal helyi) =>
        kozolt is { } o && SzamitasiPontossag.Penzosszeg(o) == SzamitasiPontossag.Penzosszeg(helyi);

    /// <summary>
    /// The declared amount must equal the local one either directly or after Penzosszeg of the
    /// local side only; a null declared amount never matches.
    /// </summary>
    static bool EgyezoOsszeg(decimal? kozolt, decimal helyi) =>
        kozolt == helyi || kozolt == SzamitasiPontossag.Penzosszeg(helyi);

    /// <summary>
    /// A missing NAV gross or VAT is not checked, and a differing gross can still be proved from
    /// the rounded net and VAT.
    /// </summary>
    static bool AfaEsBruttoEgyezik(LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi) =>
        (nav.BruttoOsszeg is null || EgyezoOsszeg(nav.BruttoOsszeg, helyi.BruttoErtek)
            || KerekitettNettoEsAfaIgazoljaABruttot(nav, helyi))
        && (nav.AfaOsszeg is null || EgyezoOsszeg(
            nav.AfaOsszeg, helyi.BefagyasztottAfaErtek
                ?? helyi.BruttoErtek - helyi.NettoErtek));

    /// <summary>
    /// Returns null when one pair is acceptable, otherwise a message naming the NAV row.
    /// ellenorzesiTetel, when given, replaces the item used for the amount checks, while the unit,
    /// the historic unit price and the prefix checks still read sor. The two dictionaries collect
    /// per-rate one-filler differences instead of rejecting them.
    /// </summary>
    internal static string? TetelAkadaly(
        NavBejovoTetelSor sor, BevetelezesTetelElem helyi, NavTetelEgyezes egyezes, (decimal? Osszeg, decimal? Arany) kedvezmeny,
        bool teljesOsszegegyezes, LELTAR.NAV.NavBejovoTetel? ellenorzesiTetel = null,
        Dictionary<decimal, decimal>? afaElteresek = null, bool ellenorzottPar = false,
        Dictionary<decimal, decimal>? nettoElteresek = null)
    {
        // Every amount check below uses this item, including one substituted by the caller.
        var nav = ellenorzesiTetel ?? sor.Tetel;
        // Ellenőrzött termékpárnál, teljes összegegyezés mellett a legfeljebb
        // 1 Ft-os sorösszeg-eltérés elfogadható.
        if (ellenorzottPar && teljesOsszegegyezes
            && NavMentettKodEgyezes.TermekPar(egyezes)
            && SorosszegekEgyForintonBelulEgyeznek(nav, helyi))
            return null;
        // A filler pair that matches after rounding to the filler needs no further checks.
        if (egyezes == NavTetelEgyezes.FillerEgyezes
            && FillerreEgyezik(nav, helyi)) return null;

        // Az egyes párfajták saját igazolásai.
        if (egyezes == NavTetelEgyezes.TortenetiEgysegar
            && TortenetiEgysegarEgyezik(sor, helyi) is not null)
            return null;
        // Each pair type's own proof is tried before the general unit price and amount rules.
        if (egyezes == NavTetelEgyezes.PontosKiszereles
            && PontosKiszerelesEgyezik(nav, helyi, kedvezmeny))
            return null;
        // The prefix check calls TetelAkadaly again with the Cikkszam type and without the
        // dictionaries.
        if (egyezes == NavTetelEgyezes.ElotagosCikkszam
            && ElotagosTetelEgyezik(sor, helyi, kedvezmeny))
            return null;
        // Sawblade pairs need the name check together with filler or one-forint agreement.
        if (egyezes == NavTetelEgyezes.IgazoltFureszlap && IgazoltFureszlapPar(sor, helyi))
            return null;
        // The unit comes from the row wrapper sor, even when ellenorzesiTetel replaces the item.
        var kozoltEgyseg = LELTAR.NAV.NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(sor.Mertekegyseg);
        var helyiEgyseg = LELTAR.NAV.NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(helyi.Me);
        // Whether both sides have exactly the same quantity.
        var meny = nav.Mennyiseg == helyi.Mennyiseg;
        // A discount amount, when present, decides on its own; only a missing amount falls back to
        // the rate. For example, amount 0 with rate 5 counts as no discount.
        var van_kedvezmeny = kedvezmeny.Osszeg is { } kedvezmenyOsszeg
            ? kedvezmenyOsszeg != 0m
            : kedvezmeny.Arany.GetValueOrDefault() != 0m;
        // Without a discount and with equal quantities, the NAV unit price after Egysegar must
        // equal the local unit price.
        var netto_fogadhato = !van_kedvezmeny && meny && nav.Egysegar is { } navNetto
            && SzamitasiPontossag.Egysegar(navNetto) == helyi.NettoEgysegar;
        // The discounted comparison is only tried when the plain unit price did not match.
        var kedvezmenyesNettoEgyezik = !netto_fogadhato && meny
            && KedvezmennyelEgyezik(nav, helyi, kedvezmeny);
        // Pair types for which the row-level unit price and package checks apply.
        var soregysegarIlletekezik = egyezes
            is NavTetelEgyezes.Cikkszam or NavTetelEgyezes.Nev
            or NavTetelEgyezes.PontosKiszereles or NavTetelEgyezes.ElotagosNev;
        // All three flags must hold; the non-short-circuit & has the same result here because the
        // operands are plain booleans.
        var kedvezmenyesEgysegarIlletekezik = ellenorzottPar & teljesOsszegegyezes
            & soregysegarIlletekezik;
        // A unit conversion is only tried for the pair types listed above.
        var csomagbanEgyezik = soregysegarIlletekezik
            && CsomagbanEgyezik(nav, helyi, kozoltEgyseg, helyiEgyseg, kedvezmeny);
        // Because && binds tighter than ||, this is either the unit conversion match or, for the
        // listed types, a named package match that may accept rounded values when
        // kedvezmenyesEgysegarIlletekezik holds.
        var csomagetEgyezes = csomagbanEgyezik
            || egyezes
                is NavTetelEgyezes.Cikkszam or NavTetelEgyezes.Nev
                or NavTetelEgyezes.ElotagosCikkszam or NavTetelEgyezes.PontosKiszereles
                or NavTetelEgyezes.ElotagosNev
            && MegnevezettCsomagEgyezik(nav, helyi, kedvezmeny,
                kedvezmenyesEgysegarIlletekezik);
        // The NAV net must equal the local net directly or after Penzosszeg of the local net.
        var netto = EgyezoOsszeg(nav.NettoOsszeg, helyi.NettoErtek);
        // Because & binds tighter than ||, outside full-total mode a matching unit price is enough
        // for VAT and gross; otherwise VAT and gross must agree themselves.
        var menyNelkulElfogadhato = !teljesOsszegegyezes & netto_fogadhato
            || AfaEsBruttoEgyezik(nav, helyi);
        // If the net or VAT/gross check failed, a proven unit price rounding can still accept the
        // pair when the quantities match or a package match exists.
        if (!netto || !menyNelkulElfogadhato)
        {
            if (meny || csomagetEgyezes)
            {
                if (EgysegarKerekiteseIgazolja(nav, helyi, kedvezmeny)) return null;
            }
        }

        // Kedvezményes termékpár egyfilléres nettó eltérését áfakulcsonként
        // gyűjtjük; a végösszeg egyezését a hívó ellenőrzi.
        if (!netto && menyNelkulElfogadhato && van_kedvezmeny && kedvezmenyesEgysegarIlletekezik
            && meny && NavMentettKodEgyezes.TermekPar(egyezes)
            && nettoElteresek is not null
            && EgyFillerNettoElteres(nav, helyi, kedvezmeny) is { } nettoElteres)
        {
            // The one-filler net difference is added to the total for the local VAT rate, and the
            // caller requires each rate's total to be zero.
            nettoElteresek[helyi.Afa] = nettoElteresek.GetValueOrDefault(helyi.Afa) + nettoElteres;
            // The pair is accepted for now, and the total comparison decides later.
            return null;
        }

        // Any unit price, discount or package proof counts as agreement on price.
        var egyezik = netto_fogadhato || kedvezmenyesNettoEgyezik
            || csomagbanEgyezik || csomagetEgyezes;
        // A differing net total always fails. Without a price proof, the pair fails unless
        // full-total mode, equal quantities and a row net recomputed from the local unit price all
        // hold.
        if (!netto || (!egyezik && (!kedvezmenyesEgysegarIlletekezik || !meny
                || !KerekitettSorNettoEgyezik(nav, helyi))))
            return $"A(z) {nav.Sorszam}. tételnél eltér a mennyiség, a nettó egységár vagy a nettó sorösszeg.";

        // Net is proved, so only VAT and gross are left to check.
        if (!menyNelkulElfogadhato)
        {
            // Az egyfilléres áfaeltérést áfakulcsonként gyűjtjük.
            if (afaElteresek is not null && EgyFillerAfaElteres(nav, helyi) is { } afaElteres)
            {
                // A one-filler VAT difference is accepted here and summed per local VAT rate for
                // the caller to balance.
                afaElteresek[helyi.Afa] = afaElteresek.GetValueOrDefault(helyi.Afa) + afaElteres;
            }
            else
            {
                // Without a collecting dictionary, or with a difference other than one filler, VAT
                // and gross are reported as differing.
                return $"A(z) {nav.Sorszam}. tételnél eltér az áfa vagy a bruttó sorösszeg.";
            }
        }
        // Every remaining path has either proved the pair or recorded its difference.
        return null;
    }

    /// <summary>A NAV-sor áfája és bruttója ugyanazzal az egy fillérrel tér el a helyi sorétól.</summary>
    static decimal? EgyFillerAfaElteres(LELTAR.NAV.NavBejovoTetel nav,
        BevetelezesTetelElem helyi)
    {
        // Applies only to consistent NAV rows with a positive, readable VAT rate equal to the
        // local one, outside reverse charge and outside a local FAD row.
        if (nav.AfaOsszeg is not { } navAfa || nav.BruttoOsszeg is not { } navBrutto
            || nav.NettoOsszeg + navAfa != navBrutto
            || NavBevetelezesTermekPotlasKezelo.ForditottAfa(nav)
            || AfaJellegKezelo.Normalizal(helyi.AfaJelleg) == "FAD"
            || !NavBevetelezesTermekPotlasKezelo.TryOlvasAfaKulcsot(nav, out var kulcs)
            || kulcs != helyi.Afa || kulcs <= 0m)
            return null;
        // The local VAT falls back to gross minus net when nothing is frozen.
        var elteres = navAfa - (helyi.BefagyasztottAfaErtek ?? helyi.BruttoErtek - helyi.NettoErtek);
        // Example: NAV VAT 270.01 and gross 1 270.01 against local 270.00 and 1 270.00 give +0.01
        // on both, which is returned. A gross difference that is not the same as the VAT
        // difference gives null.
        return elteres is -0.01m or 0.01m && navBrutto - helyi.BruttoErtek == elteres
            ? elteres : null;
    }

    /// <summary>
    /// A NAV-sor csomagjainak (tekercseinek) kedvezményes egységára a helyi darab-
    /// vagy méterárból csomagonként visszaszámolt értékkel egyezik.
    /// </summary>
    internal static bool MegnevezettCsomagEgyezik(LELTAR.NAV.NavBejovoTetel nav,
        BevetelezesTetelElem helyi, (decimal? Osszeg, decimal? Arany) kedvezmeny,
        bool kerekitettErtekElfogadhato = false)
    {
        // Package counts come from the NAV item's name: pieces per pack for pack-type NAV units
        // against local pieces, metres per roll for roll-type NAV units against local metres.
        var navEgyseg = LELTAR.NAV.NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(nav.Mertekegyseg);
        var helyiEgyseg = LELTAR.NAV.NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(helyi.Me);
        // Any other combination of units leaves this null and the method returns false.
        int? darabos = null;
        if ((navEgyseg is "PIECE" or "PACK" or "CARTON" or "KLT") && helyiEgyseg == "PIECE")
            darabos = NavArMennyisegParosito.DarabCsomagonkent(nav.Nev);
        if ((navEgyseg is "TEK" or "TEKERCS" or "ROLL") && helyiEgyseg == "METER")
            darabos = NavArMennyisegParosito.MeterTekercsenkent(nav.Nev);
        // Both unit prices must be positive, the NAV quantity must be positive, and the net totals
        // must already agree.
        if (darabos is not { } db || nav.Mennyiseg is not > 0m
            || nav.Egysegar is not > 0m || helyi.NettoEgysegar <= 0m
            || !EgyezoOsszeg(nav.NettoOsszeg, helyi.NettoErtek))
            return false;
        // Range and overflow errors from the package calculations count as no match.
        try
        {
            // The local quantity and unit price are converted into a package count and a package
            // unit price for the given size.
            var (csomagok, csomagEgysegar) = LELTAR.Szamlazas.Csomagolas.Szamol(helyi.Mennyiseg, helyi.NettoEgysegar, db);
            // Example: 3 packs of 12 must correspond to exactly 36 local pieces, and the package
            // count must equal the NAV quantity.
            if (csomagok != nav.Mennyiseg || nav.Mennyiseg * db != helyi.Mennyiseg)
                return false;
            // The NAV package price after discount, compared with the package price derived from
            // the local row.
            var csomag = BeszerzesiKedvezmeny.Szamol(csomagok, nav.Egysegar.Value,
                kedvezmeny.Osszeg, kedvezmeny.Arany).EgysegarNetto;
            // A rounded agreement after Penzosszeg on both sides is accepted only when the caller
            // allows it and the tax type and rate agree.
            return EgyezoOsszeg(csomag, csomagEgysegar)
                || kerekitettErtekElfogadhato
                    && AdoJellegEsKulcsEgyezik(nav, helyi)
                    && SzamitasiPontossag.Penzosszeg(csomag)
                        == SzamitasiPontossag.Penzosszeg(csomagEgysegar);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            // Calculation errors leave the package unproven.
            return false;
        }
    }

    /// <summary>Előtagos cikkszámú pár: csomagbontásként, pontos kiszerelésként vagy cikkszámos párként igazolható.</summary>
    internal static bool ElotagosTetelEgyezik(
        NavBejovoTetelSor sor, BevetelezesTetelElem helyi, (decimal? Osszeg, decimal? Arany) kedvezmeny) =>
        TortenetiCsomagbontasEgyezik(sor.Tetel, helyi, kedvezmeny)
        || PontosKiszerelesEgyezik(sor.Tetel, helyi, kedvezmeny)
        || TetelAkadaly(sor, helyi, NavTetelEgyezes.Cikkszam, kedvezmeny, true, ellenorzottPar: true) is null;

    /// <summary>
    /// Igazolt fűrészlap-névpár befagyasztott helyi összegekkel, fillérre vagy
    /// legfeljebb 1 Ft-tal egyező sorösszegekkel.
    /// </summary>
    internal static bool IgazoltFureszlapPar(
        NavBejovoTetelSor sor, BevetelezesTetelElem helyi) =>
        sor.Tetel.Mennyiseg is > 0m
        && helyi.BefagyasztottNettoErtek is not null
        && helyi.BefagyasztottAfaErtek is not null
        && helyi.BefagyasztottBruttoErtek is not null
        && NavArMennyisegParosito.IgazoltFureszlapEgyezik(sor.Tetel.Nev, helyi.TermekNev)
        && (FillerreEgyezik(sor.Tetel, helyi)
            || SorosszegekEgyForintonBelulEgyeznek(sor.Tetel, helyi));

    /// <summary>
    /// Pontos kiszerelés: a NAV-sor összegei a befagyasztott helyi összegekkel
    /// egyeznek, és a tekercs–méter vagy a darab–pár átváltás igazolható.
    /// </summary>
    internal static bool PontosKiszerelesEgyezik(
        LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi,
        (decimal? Osszeg, decimal? Arany) kedvezmeny)
    {
        // The NAV amounts must be positive in net, equal the local frozen values exactly, and be
        // consistent with each other. The VAT rate must be readable and match the local tax type
        // and rate.
        if (nav.NettoOsszeg is not > 0m || nav.NettoOsszeg != helyi.BefagyasztottNettoErtek
            || nav.AfaOsszeg is null || nav.AfaOsszeg != helyi.BefagyasztottAfaErtek
            || nav.BruttoOsszeg is null || nav.BruttoOsszeg != helyi.BefagyasztottBruttoErtek
            || nav.BruttoOsszeg != nav.NettoOsszeg + nav.AfaOsszeg
            || !NavBevetelezesTermekPotlasKezelo.TryOlvasAfaKulcsot(nav, out _)
            || !AdoJellegEsKulcsEgyezik(nav, helyi))
            return false;
        // The NAV unit comes from the item, unlike TetelAkadaly, which reads it from the row
        // wrapper.
        var navEgyseg = LELTAR.NAV.NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(nav.Mertekegyseg);
        var helyiEgyseg = LELTAR.NAV.NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(helyi.Me);
        // Roll against metre is proved by the named package check, without accepting rounded
        // values.
        if ((navEgyseg == "TEK" || navEgyseg == "TEKERCS" || navEgyseg == "ROLL") && helyiEgyseg == "METER")
            return MegnevezettCsomagEgyezik(nav, helyi, kedvezmeny);
        // Darabban számlázott, párban bevételezett tétel: a NAV-mennyiség a helyi kétszerese.
        return navEgyseg == "PIECE"
            && (helyiEgyseg == "PÁR"
                || helyiEgyseg == "PIECE"
                    && (helyi.TermekNev?.TrimEnd()
                        .EndsWith("(párban)", StringComparison.OrdinalIgnoreCase) ?? false))
            && nav.Mennyiseg == helyi.Mennyiseg * 2m
            && CsomagbanEgyezik(nav, helyi, navEgyseg, "PACK", kedvezmeny);
    }

    static bool TortenetiCsomagbontasEgyezik(
        LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi,
        (decimal? Osszeg, decimal? Arany) kedvezmeny)
    {
        // Csak a csomagár és a helyi darabár közötti, egész forintra kerekítésből
        // eredő eltérés fogadható el, ha mindkét oldal hiánytalanul újraszámolható.
        var navEgyseg = LELTAR.NAV.NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(nav.Mertekegyseg);
        // Only pack, carton or KLT NAV units against local pieces qualify, with a pieces-per-pack
        // count read from the name, all NAV amounts and local frozen values present, and matching
        // tax.
        if ((navEgyseg != "PACK" && navEgyseg != "CARTON" && navEgyseg != "KLT")
            || LELTAR.NAV.NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(helyi.Me) != "PIECE"
            || NavArMennyisegParosito.DarabCsomagonkent(nav.Nev) is not { } darabos
            || nav.Mennyiseg is not > 0m || nav.Egysegar is null
            || nav.NettoOsszeg is null || nav.AfaOsszeg is null || nav.BruttoOsszeg is null
            || helyi.BefagyasztottNettoErtek is null || helyi.BefagyasztottAfaErtek is null
            || helyi.BefagyasztottBruttoErtek is null
            || !NavBevetelezesTermekPotlasKezelo.TryOlvasAfaKulcsot(nav, out _)
            || !AdoJellegEsKulcsEgyezik(nav, helyi))
            return false;
        // Range and overflow errors count as no match.
        try
        {
            // The NAV quantity times pieces per pack must equal the local quantity. The NAV net
            // must differ from the local frozen net, but after SzamlaEllenorzesiEgeszForint it
            // must equal it, so exact agreement is handled elsewhere.
            if (nav.Mennyiseg * darabos != helyi.Mennyiseg
                || nav.NettoOsszeg == helyi.BefagyasztottNettoErtek
                || SzamitasiPontossag.SzamlaEllenorzesiEgeszForint(nav.NettoOsszeg.Value)
                    != helyi.BefagyasztottNettoErtek)
                return false;
            // The discounted NAV package unit price that the NAV row must be rebuilt from.
            var csomagNetto = BeszerzesiKedvezmeny.Szamol(nav.Mennyiseg.Value, nav.Egysegar.Value,
                kedvezmeny.Osszeg, kedvezmeny.Arany).EgysegarNetto;
            // The local frozen net divided by the local quantity, after Egysegar, must give the
            // stored local unit price; for example, 1 200 over 24 pieces must give the stored 50.
            if (SzamitasiPontossag.Egysegar(helyi.BefagyasztottNettoErtek.Value / helyi.Mennyiseg)
                != helyi.NettoEgysegar)
                return false;
            // The FAD flag of the local row applies to both recomputations.
            var fad = AfaJellegKezelo.Normalizal(helyi.AfaJelleg) == "FAD";
            // Rebuilds the NAV row under rule version 2 from the package price.
            var vissza = BizonylatSorOsszevono.BeszerzesiSorErtekek(
                nav.Mennyiseg.Value, csomagNetto, helyi.Afa, fad, szabalyVerzio: 2);
            // Net and VAT must be reproduced exactly, and gross within 0.01.
            if (vissza.Netto != nav.NettoOsszeg || vissza.Afa != nav.AfaOsszeg
                || Math.Abs(vissza.Brutto - nav.BruttoOsszeg.Value) > 0.01m)
                return false;
            // The local row rebuilt under rule version 2 must reproduce all three frozen values.
            var helyiErtek = BizonylatSorOsszevono.BeszerzesiSorErtekek(
                helyi.Mennyiseg, helyi.NettoEgysegar, helyi.Afa, fad, szabalyVerzio: 2);
            return helyiErtek.Netto == helyi.BefagyasztottNettoErtek
                && helyiErtek.Afa == helyi.BefagyasztottAfaErtek
                && helyiErtek.Brutto == helyi.BefagyasztottBruttoErtek;
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            // Any calculation error leaves the breakdown unproven.
            return false;
        }
    }

    /// <summary>
    /// Proves a NAV net that matches the local row recomputed under rule version 2 with a zero VAT
    /// rate, so only the net part of the recomputation is used.
    /// </summary>
    static bool KerekitettSorNettoEgyezik(LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi)
    {
        // The local quantity must be non-zero, the local unit price not negative, the NAV unit
        // price present and not negative, and the tax type and rate must match.
        if (helyi.Mennyiseg == 0m || helyi.NettoEgysegar < 0m || nav.Egysegar is not >= 0m
            || !AdoJellegEsKulcsEgyezik(nav, helyi))
            return false;
        try
        {
            // The recomputation uses a zero rate and false as the fourth argument, because only
            // its net is compared.
            var becsultErtek = BizonylatSorOsszevono.BeszerzesiSorErtekek(
                helyi.Mennyiseg, helyi.NettoEgysegar, 0m, false, szabalyVerzio: 2);
            // A missing NAV net compares unequal, so the result is false.
            return nav.NettoOsszeg == becsultErtek.Netto;
        }
        catch (OverflowException)
        {
            // Overflow counts as no match.
            return false;
        }
    }

    /// <summary>
    /// Reverse charge on the NAV row must coincide with a local AfaJelleg that normalizes to FAD.
    /// The rates are compared only when the NAV rate is readable, so an unreadable rate does not
    /// block a match.
    /// </summary>
    static bool AdoJellegEsKulcsEgyezik(LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi) =>
        NavBevetelezesTermekPotlasKezelo.ForditottAfa(nav) == (AfaJellegKezelo.Normalizal(helyi.AfaJelleg) == "FAD")
        && (!NavBevetelezesTermekPotlasKezelo.TryOlvasAfaKulcsot(nav, out var navAfa) || navAfa == helyi.Afa);

    /// <summary>A NAV- és a helyi mennyiségi egység közötti csomagátváltás egységárra kerekítve igazolható.</summary>
    static bool CsomagbanEgyezik(LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi,
        string forras, string cel, (decimal? Osszeg, decimal? Arany) kedvezmeny)
    {
        // Both quantities and both unit prices must be positive.
        if (nav.Mennyiseg is not > 0m || nav.Egysegar is not > 0m
            || helyi.Mennyiseg <= 0m || helyi.NettoEgysegar <= 0m)
            return false;
        // Range and overflow errors from the conversions count as no match.
        try
        {
            // True when the local quantity is smaller than the NAV quantity, meaning the local
            // side counts larger units. This direction is what Atvalthato checks for the two unit
            // keys.
            var atvalthato = helyi.Mennyiseg < nav.Mennyiseg;
            // The unit pair must allow conversion in that direction.
            if (!NavBevetelezesTermekPotlasKezelo.Atvalthato(forras, cel, atvalthato))
                return false;
            // The NAV unit price after discount is the basis for both directions.
            var navNettok = BeszerzesiKedvezmeny.Szamol(
                nav.Mennyiseg.Value, nav.Egysegar.Value, kedvezmeny.Osszeg, kedvezmeny.Arany)
                .EgysegarNetto;
            // A discount that consumes the whole price leaves nothing to convert.
            if (navNettok <= 0m) return false;
            // When the local quantity is not smaller, CsomagBontas must find a per-pack piece
            // count that links the two sides.
            if (!atvalthato)
                return LELTAR.Szamlazas.CsomagBontas.EgyezoDarabCsomagonkent(
                           nav.Mennyiseg.Value, navNettok,
                           helyi.Mennyiseg, helyi.NettoEgysegar) != null;
            // The ratio of the local unit price to the NAV unit price, rounded away from zero,
            // gives the number of NAV units per local unit; for example, a local 1 200 against a
            // NAV 100 gives 12.
            var csomagonkent = decimal.Round(
                helyi.NettoEgysegar / navNettok, 0, MidpointRounding.AwayFromZero);
            // The factor must be greater than 1 and must fit into an int for the cast below.
            if (csomagonkent <= 1m || csomagonkent > int.MaxValue)
                return false;
            // The NAV quantity and price are converted with that factor, and the result must equal
            // the local quantity and unit price exactly.
            var (csomagMennyiseg, csomagEgysegar) = LELTAR.Szamlazas.Csomagolas.Szamol(
                nav.Mennyiseg.Value, navNettok, (int)csomagonkent);
            return csomagMennyiseg == helyi.Mennyiseg
                && csomagEgysegar == helyi.NettoEgysegar;
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            // Calculation errors leave the conversion unproven.
            return false;
        }
    }

    /// <summary>
    /// Builds the saved plan from a pairing. Its codes must pass ErvenyesKod and be unique per
    /// product, otherwise an InvalidOperationException aborts the whole plan.
    /// </summary>
    internal static NavMasodikSzintTerv Terv(
        int forrasId, DateTime bevetelezesModositva,
        NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb, IReadOnlyList<NavTetelPar> parok,
        int[]? kihagyott = null)
    {
        // For each pair with a real product whose type is not amount-based, every barcode and
        // article code of the NAV row becomes a code assignment for that product.
        var osszerendelve = parok.SelectMany(p =>
            jobb[p.Jobb].TermekId > 0 && !NavMentettKodEgyezes.OsszegAlapuPar(p.Egyezes)
            ? bal[p.Bal].Vonalkodok.Select(k => new NavMasodikSzintKod(
                    jobb[p.Jobb].TermekId, k, Vonalkod: true))
                .Concat(bal[p.Bal].Cikkszamok.Select(k => new NavMasodikSzintKod(
                    jobb[p.Jobb].TermekId, k, Vonalkod: false)))
            : []);
        // Kis- és nagybetűben eltérő kódok egy hozzárendelésnek számítanak;
        // egy kód csak egyetlen termékhez rögzíthető.
        List<NavMasodikSzintKod> kodok = [];
        // Codes are grouped by barcode flag and upper-invariant text, so "ab" and "AB" of the same
        // kind form one group and the first spelling is kept.
        foreach (var kodcsoport in osszerendelve.GroupBy(k => (k.Vonalkod, Kulcs: k.Kod.ToUpperInvariant())))
        {
            var kod = kodcsoport.First();
            // One invalid code stops the whole plan instead of being left out.
            if (!ErvenyesKod(kod.Kod))
                throw new InvalidOperationException($"Érvénytelen termékkód: {kod.Kod}.");
            // The same code assigned to two different products cannot be stored, so the plan is
            // refused.
            if (kodcsoport.Any(k => k.TermekId != kod.TermekId))
                throw new InvalidOperationException($"A(z) „{kod.Kod}” kódot a számlán több különböző termékhez kellene rögzíteni.");
            kodok.Add(kod);
        }

        // The key is computed from the sides as they are now. Pairs are stored in NAV order, Nev
        // and ElotagosNev pairs are stored as FillerEgyezes, and a null skip list is stored as
        // empty.
        return new NavMasodikSzintTerv(
            PillanatKulcs(bal, jobb), forrasId, bevetelezesModositva,
            parok.OrderBy(p => p.Bal).Select(p => p.Egyezes is NavTetelEgyezes.Nev
                or NavTetelEgyezes.ElotagosNev
                ? p with { Egyezes = NavTetelEgyezes.FillerEgyezes } : p).ToArray(), kodok.ToArray())
        { KihagyottIndexek = kihagyott ?? [] };
    }

    /// <summary>
    /// Before a plan is applied, each coded product must still exist as a live row in the leltar
    /// table, and no barcode may belong to a different product.
    /// </summary>
    internal static void EllenorizTermekKodokat(DataSet db, NavMasodikSzintTerv terv)
    {
        // Barcode owners are loaded only when the plan has at least one barcode, and the lookup
        // compares codes case-insensitively.
        var vonalkodTulajdonos = terv.Kodok.Any(k => k.Vonalkod)
            ? NavBejovoVonalkodFelismero.OlvasVonalkodokat(db).ToLookup(
                k => k.Kod, k => k.TermekId, KodOsszehasonlito)
            : null;
        foreach (var kod in terv.Kodok)
        {
            // Rows.Find looks the product up by the table's primary key. A missing table gives
            // null, which is reported as a missing product.
            var row = db.Tables["leltar"]?.Rows.Find(kod.TermekId);
            if (row is null || !Elo(row))
                throw new InvalidOperationException($"A(z) #{kod.TermekId} termék már nem található.");
            // The lookup is non-null whenever a barcode code exists, and a barcode with no owner
            // yields an empty sequence, so it passes.
            if (kod.Vonalkod && vonalkodTulajdonos![kod.Kod].Any(id => id != kod.TermekId))
                throw new InvalidOperationException($"A(z) „{kod.Kod}” vonalkód már másik termékhez tartozik.");
        }
    }

    /// <summary>
    /// Detached and deleted rows count as missing products.
    /// </summary>
    static bool Elo(DataRow row) =>
        row.RowState is not (DataRowState.Detached or DataRowState.Deleted);

    /// <summary>
    /// Characters that a code may not contain: semicolon, carriage return and line feed.
    /// </summary>
    static readonly char[] TiltottKodKarakterek = [';', '\r', '\n'];
    /// <summary>
    /// Shared case-insensitive comparer for article code intersection and barcode ownership.
    /// </summary>
    static readonly StringComparer KodOsszehasonlito = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// A code must be non-blank, have no leading or trailing whitespace, and contain none of the
    /// forbidden characters.
    /// </summary>
    static bool ErvenyesKod(string kod) =>
        !string.IsNullOrWhiteSpace(kod) && kod == kod.Trim()
        && kod.IndexOfAny(TiltottKodKarakterek) < 0;

    /// <summary>
    /// Net, VAT and gross handled together for summing and for limit checks.
    /// </summary>
    private readonly record struct TortenetiOsszegek(decimal Netto, decimal Afa, decimal Brutto)
    {
        /// <summary>
        /// Per-component absolute difference, so the order of the operands does not matter.
        /// </summary>
        internal TortenetiOsszegek AbszolutElteres(TortenetiOsszegek masik) =>
            new(Math.Abs(Netto - masik.Netto), Math.Abs(Afa - masik.Afa), Math.Abs(Brutto - masik.Brutto));

        /// <summary>
        /// The limit is inclusive, and every component must be within it; this is intended for the
        /// non-negative differences produced above.
        /// </summary>
        internal bool HataronBelul(decimal hatar) =>
            Netto <= hatar && Afa <= hatar && Brutto <= hatar;

        /// <summary>
        /// Adds the components one by one, and the default value is the zero starting point for the
        /// sums.
        /// </summary>
        public static TortenetiOsszegek operator +(TortenetiOsszegek a, TortenetiOsszegek b) =>
            new(a.Netto + b.Netto, a.Afa + b.Afa, a.Brutto + b.Brutto);
    }
}
