/*
 * Pairs NAV incoming invoice rows (`bal`) with local receipt rows (`jobb`) using source keys saved
 * on the local rows. A saved key is the key from `NavBevetelezesKoltsegPotlasKezelo.ForrasKulcs`,
 * prefixed with a manual or sample marker that carries the product id; `JelolesNelkul` strips that
 * marker again for comparison. `KeziParokkalKiegeszit` resolves saved manual pairs and puts them
 * in front of the existing pairs. `Kiegeszit` adds pairs only for rows that are still free and
 * whose key is unique on both sides. Both methods skip SERVICE rows and mark every pair they add
 * as `Piszkozat`.
 */
using LELTAR.NAV;

namespace LELTAR_WPF;

/// <summary>
/// A mentett kézi és minta NAV-forráskulcsok alapján párosítja a NAV-tételsorokat a helyi bevételezési tételekkel.
/// </summary>
internal static class NavMentettForrasParosito
{
    /// <summary>
    /// The product id is written with the invariant culture and the prefix ends in a colon, so
    /// product 42 gives "kezi-nav:42:" and cannot be confused with the prefix of product 421.
    /// </summary>
    private static string KeziElotag(int termekId)
        => "kezi-nav:" + termekId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":";

    private static string MintaElotag(int termekId)
        => "minta-nav:" + termekId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":";

    /// <summary>
    /// True only for the manual prefix of this exact product; a null key, a sample-prefixed key or
    /// another product's prefix all give false.
    /// </summary>
    internal static bool KezzelKotottForras(string? kulcs, int termekId)
        => kulcs?.StartsWith(KeziElotag(termekId), StringComparison.Ordinal) == true;

    /// <summary>
    /// A mentett kézi tételpárokat a NAV-sorszám és a mentett lenyomat alapján a meglévő párok elé helyezi;
    /// a velük ütköző párok kimaradnak.
    /// </summary>
    internal static IReadOnlyList<NavTetelPar> KeziParokkalKiegeszit(
        NavBejovoTetelSor[] bal,
        BevetelezesTetelElem[] jobb,
        IReadOnlyList<NavTetelPar> parok,
        NavBevetelezesKapcsolat? kapcsolat)
    {
        NavKeziTetelPar[]? kezi = kapcsolat?.KeziTetelParok;
        if (kezi is null || kezi.Length == 0)
        {
            return parok;
        }

        // Several NAV rows can share one `Sorszam`, so each number maps to all of its row indexes
        // and the count is checked per saved pair.
        ILookup<int, int> sorIndexek = bal
            .Select((sor, index) => (sor: sor.Tetel.Sorszam, index))
            .ToLookup(p => p.sor, p => p.index);
        // `kapcsolat` is non-null here because `kezi` was read from it.
        HashSet<int> kihagyott = kapcsolat!.KihagyottTetelek.Select(t => t.Sorszam).ToHashSet();
        List<NavTetelPar> kezzelKotott = [];
        foreach (NavKeziTetelPar par in kezi)
        {
            IEnumerable<int> forrasSorok = sorIndexek[par.NavSorszam];
            // A pair is dropped when its NAV row is marked as skipped, or when its number matches
            // no row or more than one row, because the pair cannot then be tied to a single row.
            if (kihagyott.Contains(par.NavSorszam) || forrasSorok.Count() != 1)
            {
                continue;
            }

            int i = forrasSorok.Single();
            if (bal[i].Tetel.Jelleg == "SERVICE")
            {
                continue;
            }

            // A candidate local row must have a positive product id, and the saved fingerprint
            // must match the one NAV row together with that one local row.
            bool Egyezik(int j)
                => jobb[j].TermekId > 0
                    && NavMasodikSzintKezelo.MentettKulcsEgyezik(
                        par.Lenyomat,
                        new NavBejovoTetelSor[] { bal[i] },
                        new BevetelezesTetelElem[] { jobb[j] });

            // The saved local index is tried first, as long as it is in range and still matches.
            if (par.HelyiIndex >= 0 && par.HelyiIndex < jobb.Length && Egyezik(par.HelyiIndex))
            {
                kezzelKotott.Add(new NavTetelPar(i, par.HelyiIndex, NavTetelEgyezes.Piszkozat));
                continue;
            }

            // Otherwise all local rows are searched; taking two matches is enough to tell a unique
            // match from an ambiguous one, and zero or two matches add nothing.
            int[] lenyomatSzerint = Enumerable.Range(0, jobb.Length)
                .Where(Egyezik)
                .Take(2)
                .ToArray();
            if (lenyomatSzerint.Length == 1)
            {
                kezzelKotott.Add(new NavTetelPar(i, lenyomatSzerint[0], NavTetelEgyezes.Piszkozat));
            }
        }

        // Any local index claimed by more than one manual pair is dropped entirely, so if two
        // saved pairs both resolve to local row 3, neither is kept.
        kezzelKotott = kezzelKotott
            .GroupBy(p => p.Jobb)
            .Where(g => g.Count() == 1)
            .Select(g => g.Single())
            .ToList();

        if (kezzelKotott.Count == 0)
        {
            return parok;
        }

        HashSet<int> balIndexek = kezzelKotott.Select(p => p.Bal).ToHashSet();
        HashSet<int> jobbIndexek = kezzelKotott.Select(p => p.Jobb).ToHashSet();
        // The manual pairs come first, followed by only those existing pairs that use neither a
        // NAV index nor a local index already taken by a manual pair.
        return [.. kezzelKotott, .. parok.Where(p => !balIndexek.Contains(p.Bal) && !jobbIndexek.Contains(p.Jobb))];
    }

    internal static string KeziForrasKulcs(NavBejovoSzamla szamla, int sorszam, int? kotegIndex, int termekId)
        => KeziElotag(termekId) + NavBevetelezesKoltsegPotlasKezelo.ForrasKulcs(szamla, sorszam, kotegIndex);

    internal static string MintaForrasKulcs(NavBejovoSzamla szamla, int sorszam, int? kotegIndex, int termekId)
        => MintaElotag(termekId) + NavBevetelezesKoltsegPotlasKezelo.ForrasKulcs(szamla, sorszam, kotegIndex);

    /// <summary>
    /// Returns the base key without its marker, but only if the marker belongs to this product; a
    /// key with no marker or with another product's marker gives null.
    /// </summary>
    private static string? JelolesNelkul(string kulcs, int termekId)
    {
        string kezi = KeziElotag(termekId);
        if (kulcs.StartsWith(kezi, StringComparison.Ordinal))
        {
            return kulcs[kezi.Length..];
        }

        string minta = MintaElotag(termekId);
        return kulcs.StartsWith(minta, StringComparison.Ordinal) ? kulcs[minta.Length..] : null;
    }

    internal static bool KotottForrasEgyezik(string? kulcs, NavBejovoSzamla szamla, int sorszam, int? kotegIndex, int termekId)
        => kulcs is not null
            && JelolesNelkul(kulcs, termekId)
                == NavBevetelezesKoltsegPotlasKezelo.ForrasKulcs(szamla, sorszam, kotegIndex);

    /// <summary>
    /// Keeps the earlier marked key while it still points to the same source row and product;
    /// otherwise it falls back to the plain key, so the marker is lost once the row changes.
    /// </summary>
    internal static string MegorzottForrasKulcs(
        NavBejovoSzamla szamla,
        int sorszam,
        int? kotegIndex,
        int termekId,
        string? korabbi)
    {
        string eredeti = NavBevetelezesKoltsegPotlasKezelo.ForrasKulcs(szamla, sorszam, kotegIndex);
        return korabbi is not null && JelolesNelkul(korabbi, termekId) == eredeti ? korabbi : eredeti;
    }

    internal static IReadOnlyList<NavTetelPar> Kiegeszit(
        NavBejovoSzamla? szamla,
        int? kotegIndex,
        NavBejovoTetelSor[] bal,
        BevetelezesTetelElem[] jobb,
        IReadOnlyList<NavTetelPar> parok,
        bool csakMegjeleniteshez = false)
    {
        // Without a supplier tax number or a document number, the incoming pairs are returned
        // unchanged.
        if (szamla is null
            || string.IsNullOrWhiteSpace(szamla.BeszallitoAdoszam)
            || string.IsNullOrWhiteSpace(szamla.Bizonylatszam))
        {
            return parok;
        }

        // A key can be null, and NAV rows with a null key are never paired.
        string?[] balKulcsok = bal
            .Select(s => NavBevetelezesKoltsegPotlasKezelo.ForrasKulcs(szamla, s.Tetel.Sorszam, kotegIndex))
            .ToArray();
        // Counts how many NAV rows share each key, because only a key that occurs once is used.
        ILookup<string, string> balDarab = balKulcsok
            .Where(k => k is not null)
            .Select(k => k!)
            .ToLookup(k => k, k => k, StringComparer.Ordinal);
        // Counts the raw saved keys on the local rows; a key saved on two local rows excludes both
        // rows.
        Dictionary<string, int> jobbKulcsDarab = jobb
            .Where(s => !string.IsNullOrWhiteSpace(s.NavForrasKulcs))
            .GroupBy(s => s.NavForrasKulcs, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // The marker is stripped using each row's own product id. In display-only mode an unmarked
        // key is used as it stands; otherwise such rows are left out.
        ILookup<string, int> jobbDarab = jobb
            .Select((sor, index) => (sor, index))
            .Where(s => s.sor.TermekId > 0
                && !string.IsNullOrWhiteSpace(s.sor.NavForrasKulcs)
                && jobbKulcsDarab[s.sor.NavForrasKulcs!] == 1)
            .Select(s => (index: s.index,
                kulcs: JelolesNelkul(s.sor.NavForrasKulcs!, s.sor.TermekId)
                    ?? (csakMegjeleniteshez ? s.sor.NavForrasKulcs : null)))
            .Where(s => s.kulcs is not null)
            .ToLookup(s => s.kulcs!, s => s.index, StringComparer.Ordinal);

        // The existing pairs are kept, and the indexes they use are tracked so that no row is
        // paired twice.
        List<NavTetelPar> eredmeny = [.. parok];
        HashSet<int> foglaltBal = parok.Select(p => p.Bal).ToHashSet();
        HashSet<int> foglaltJobb = parok.Select(p => p.Jobb).ToHashSet();
        for (int i = 0; i < bal.Length; i++)
        {
            string? kulcs = balKulcsok[i];
            // Pairing needs the key to occur exactly once among the NAV rows and exactly once
            // among the usable local rows; two NAV rows with the same key are both skipped.
            if (foglaltBal.Contains(i) || bal[i].Tetel.Jelleg == "SERVICE"
                || kulcs is null || balDarab[kulcs].Count() != 1 || jobbDarab[kulcs].Count() != 1)
            {
                continue;
            }

            int j = jobbDarab[kulcs].Single();
            if (foglaltJobb.Contains(j) || jobb[j].TermekId <= 0)
            {
                continue;
            }

            eredmeny.Add(new NavTetelPar(i, j, NavTetelEgyezes.Piszkozat));
            foglaltBal.Add(i);
            foglaltJobb.Add(j);
        }

        return eredmeny;
    }
}
