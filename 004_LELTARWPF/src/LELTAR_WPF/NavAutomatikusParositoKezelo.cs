/*
 * Detects conflicting article-code assignments across NAV invoices before they are recorded. Each
 * invoice key holds assertions that a trimmed code from a supply source belongs to a product. A
 * reverse index maps each source and case-insensitive code to the invoices and product IDs
 * asserting it. Saved links are first indexed with all their plan codes. When their invoice is
 * checked or they collide with another invoice, those codes are replaced by only the verified
 * codes from the callback. Akadaly reports the first conflict as a message or returns null, and
 * Rogzit replaces an invoice's assertions.
 */
using LELTAR.NAV;

namespace LELTAR_WPF
{
    internal sealed class NavAutomatikusKodUtkozesKezelo
    {
        internal NavAutomatikusKodUtkozesKezelo(
            NavBevetelezesKapcsolatok state,
            IReadOnlyList<NavAutomatikusParJavaslat> parok,
            Func<NavBevetelezesKapcsolat, IEnumerable<NavMasodikSzintKod>> mentettCikkszamok)
        {
            this.mentettCikkszamok = mentettCikkszamok;
            // Saved plans are indexed in full so other invoices see them at once, and each is
            // queued so its codes are narrowed before a conflict against it is reported.
            foreach (NavBevetelezesKapcsolat kapcsolat in state.Kapcsolatok.Where(k => k.MasodikSzint != null))
            {
                Rogzit(kapcsolat.NavSzamlaKulcs, kapcsolat.MasodikSzint!);
                ellenorizendo[kapcsolat.NavSzamlaKulcs] = kapcsolat;
            }

            foreach (NavAutomatikusParJavaslat javaslat in parok)
            {
                string navKulcs = NavBejovoTarolo.SzamlaKulcs(javaslat.Nav.Kivonat);
                KodAllitas[] allitasok = JavaslatAllitasai(javaslat);
                // A proposal without its own plan keeps the saved link, so its codes are verified
                // now. A proposal with a plan supersedes the saved one, so that one no longer
                // needs verifying.
                if (javaslat.MasodikSzint == null)
                    EllenorizMentettKodokat(navKulcs);
                else
                    ellenorizendo.Remove(navKulcs);

                // Saved assertions are kept unless the proposal asserts the same source and code.
                // For example, saved (5,"AB",10),(5,"CD",11) plus new (5,"ab",12) gives
                // (5,"CD",11),(5,"ab",12).
                if (javaslat.MasodikSzint == null && szamlaAllitasok.TryGetValue(navKulcs, out KodAllitas[]? mentett))
                {
                    HashSet<(int TermekId, string Kod)> ujKulcsok = allitasok.Select(a => a.Kulcs).ToHashSet(KodKulcsOsszehasonlito.Peldany);
                    allitasok = [.. mentett.Where(a => !ujKulcsok.Contains(a.Kulcs)), .. allitasok];
                }
                RogzitAllitasokat(navKulcs, allitasok);
            }
        }

        internal string? Akadaly(string navKulcs)
        {
            // Verification must come first, or a saved link would be judged on all its plan codes
            // instead of only the verified ones.
            EllenorizMentettKodokat(navKulcs);
            return Akadaly(navKulcs, szamlaAllitasok.GetValueOrDefault(navKulcs) ?? Array.Empty<KodAllitas>());
        }

        /// <summary>
        /// Checks a candidate plan without recording it; the invoice's own recorded assertions are
        /// skipped by the navKulcs comparison.
        /// </summary>
        internal string? Akadaly(string navKulcs, NavMasodikSzintTerv terv)
        {
            return Akadaly(navKulcs, TervAllitasai(terv));
        }

        internal void Rogzit(string navKulcs, NavMasodikSzintTerv terv)
        {
            // The plan now stands for the invoice, so the pending verification of its saved link
            // is dropped.
            ellenorizendo.Remove(navKulcs);
            RogzitAllitasokat(navKulcs, TervAllitasai(terv));
        }

        private void EllenorizMentettKodokat(string navKulcs)
        {
            // Runs at most once per link, because the entry is removed after the verified codes
            // are recorded.
            if (!ellenorizendo.TryGetValue(navKulcs, out NavBevetelezesKapcsolat? kapcsolat))
                return;

            KodAllitas[] allitasok = KodAllitasok(
                kapcsolat.MasodikSzint!.ForrasId, mentettCikkszamok(kapcsolat));
            RogzitAllitasokat(navKulcs, allitasok);
            ellenorizendo.Remove(navKulcs);
        }

        private string? Akadaly(string navKulcs, KodAllitas[] allitasok)
        {
            // Groups are ordered by source, then case-insensitively by code, so the same conflict
            // is reported first on every call.
            foreach (IGrouping<(int ForrasId, string Kod), KodAllitas> kod in allitasok
                .GroupBy(a => a.Kulcs, KodKulcsOsszehasonlito.Peldany)
                .OrderBy(g => g.Key.ForrasId).ThenBy(g => g.Key.Kod, StringComparer.OrdinalIgnoreCase))
            {
                int termekId = kod.First().TermekId;
                // For example, "AB" and "ab" from source 5 for products 10 and 12 on one invoice
                // form one group and return this message.
                if (kod.Any(a => a.TermekId != termekId))
                    return $"A(z) „{kod.Key.Kod}” cikkszámot a számlán több különböző termékhez kellene rögzíteni.";

                if (kodAllitasok.TryGetValue(kod.Key, out Dictionary<string, HashSet<int>>? korabbi))
                {
                    // Disagreeing invoices still pending verification are verified first, since
                    // their unverified plan codes may be the only cause. ToArray is needed because
                    // verification rewrites the dictionaries being queried.
                    foreach (string korabban in korabbi
                        .Where(s => s.Key != navKulcs && ellenorizendo.ContainsKey(s.Key) && s.Value.Any(id => id != termekId))
                        .Select(s => s.Key).ToArray())
                        EllenorizMentettKodokat(korabban);
                    // Looked up again because verification may have removed the key once no
                    // invoice asserts it.
                    if (kodAllitasok.TryGetValue(kod.Key, out korabbi)
                        && korabbi.Any(s => s.Key != navKulcs && s.Value.Any(id => id != termekId)))
                        return $"A(z) „{kod.Key.Kod}” cikkszám ugyanazon beszerzési forrás számláiban több különböző termékhez tartozik. Kézi ellenőrzés szükséges.";
                }
            }
            return null;
        }

        internal static IEnumerable<NavMasodikSzintKod> IgazoltMentettCikkszamok(
            NavBevetelezesKapcsolat link, NavBejovoSzamla? szamla, BevetelezesListaElem? bevetelezes)
        {
            NavMasodikSzintTerv terv = link.MasodikSzint!;
            // Returns nothing unless the invoice and receipt exist and the receipt's key is the
            // one the link was saved for; the link must carry a plan.
            if (szamla == null || bevetelezes == null
                || NavBevetelezesParositasTarolo.BevetelezesKulcs(bevetelezes) != link.BevetelezesKulcs)
                return [];

            BevetelezesTetelElem[] jobb = [.. bevetelezes.Tetelek];
            IReadOnlySet<string> kozosKodok = NavBejovoTetelSor.KozosKodok(szamla.Tetelek);
            NavBejovoTetelSor[] bal = [.. szamla.Tetelek.Select(t => new NavBejovoTetelSor(t, szamla.Penznem, null, kozosKodok))];
            // The plan's pair indices apply only if the row counts match and the snapshot key
            // still matches the current rows.
            if (bal.Length != terv.Parok.Length || jobb.Length != bal.Length
                || !NavMasodikSzintKezelo.MentettKulcsEgyezik(terv.PillanatKulcs, bal, jobb))
                return [];

            // Maps each trimmed own identifier code of a product-matched invoice row to the paired
            // receipt item's product ID, ignoring case.
            ILookup<string, int> sajat = terv.Parok.Where(p => NavMentettKodEgyezes.TermekPar(p.Egyezes))
                .SelectMany(p => bal[p.Bal].SajatAzonositoKodok.Select(k => (TermekId: jobb[p.Jobb].TermekId, Kod: k.Trim())))
                .ToLookup(k => k.Kod, k => k.TermekId, StringComparer.OrdinalIgnoreCase);
            // A saved code survives only if it is not a barcode and the current pairing still
            // links that code to the same product.
            return terv.Kodok.Where(k => !k.Vonalkod && sajat[k.Kod.Trim()].Contains(k.TermekId));
        }

        private void RogzitAllitasokat(string navKulcs, KodAllitas[] allitasok)
        {
            // The invoice's previous assertions are removed from the reverse index first, so a
            // replacement leaves no stale product IDs. Emptied code entries are dropped.
            if (szamlaAllitasok.TryGetValue(navKulcs, out KodAllitas[]? korabbi))
                foreach (KodAllitas allitas in korabbi)
                    if (kodAllitasok.TryGetValue(allitas.Kulcs, out Dictionary<string, HashSet<int>>? korabbiSzamlak))
                    {
                        korabbiSzamlak.Remove(navKulcs);
                        if (korabbiSzamlak.Count == 0)
                            kodAllitasok.Remove(allitas.Kulcs);
                    }

            szamlaAllitasok[navKulcs] = allitasok;
            foreach (KodAllitas allitas in allitasok)
            {
                if (!kodAllitasok.TryGetValue(allitas.Kulcs, out Dictionary<string, HashSet<int>>? szamlak))
                    kodAllitasok[allitas.Kulcs] = szamlak = new(StringComparer.Ordinal);
                if (!szamlak.TryGetValue(navKulcs, out HashSet<int>? termekek))
                    szamlak[navKulcs] = termekek = [];
                // The set collapses repeated assertions of one product by the same invoice.
                termekek.Add(allitas.TermekId);
            }
        }

        private static KodAllitas[] TervAllitasai(NavMasodikSzintTerv? terv)
            => terv == null ? [] : KodAllitasok(terv.ForrasId, terv.Kodok);

        private static KodAllitas[] JavaslatAllitasai(NavAutomatikusParJavaslat javaslat)
        {
            if (javaslat.MasodikSzint != null)
                return TervAllitasai(javaslat.MasodikSzint);
            NavAutomatikusTetelParok? tetelek = javaslat.Tetelek;
            if (tetelek == null) return [];
            // Only product-matched pairs whose indices fall inside both row arrays are considered.
            NavTetelPar[] egyertelmu = tetelek.Parok.Where(p => NavMentettKodEgyezes.TermekPar(p.Egyezes)
                && p.Bal >= 0 && p.Bal < tetelek.Bal.Length && p.Jobb >= 0 && p.Jobb < tetelek.Jobb.Length).ToArray();
            ILookup<int, NavTetelPar> bal = egyertelmu.ToLookup(p => p.Bal), jobb = egyertelmu.ToLookup(p => p.Jobb);
            // A pair counts only if neither of its rows appears in another such pair and the
            // product ID is positive. For example, pairs (0,0) and (0,1) both drop because left
            // row 0 is used twice.
            return KodAllitasok(javaslat.ForrasId, egyertelmu
                .Where(p => bal[p.Bal].Count() == 1 && jobb[p.Jobb].Count() == 1 && tetelek.Jobb[p.Jobb].TermekId > 0)
                .SelectMany(p => tetelek.Bal[p.Bal].Cikkszamok.Select(k => new NavMasodikSzintKod(tetelek.Jobb[p.Jobb].TermekId, k, false))));
        }

        private static KodAllitas[] KodAllitasok(int forrasId, IEnumerable<NavMasodikSzintKod> kodok)
            => [.. kodok.Where(k => !k.Vonalkod && k.TermekId > 0 && NavBejovoTetelSor.AzonositoKod(k.Kod))
                .Select(k => new KodAllitas(forrasId, k.Kod.Trim(), k.TermekId))];

        private readonly record struct KodAllitas(int ForrasId, string Kod, int TermekId)
        {
            /// <summary>
            /// The key leaves out the product, so different products for one code collide under it.
            /// </summary>
            internal (int ForrasId, string Kod) Kulcs => (ForrasId, Kod);
        }

        private sealed class KodKulcsOsszehasonlito : IEqualityComparer<(int ForrasId, string Kod)>
        {
            internal static readonly KodKulcsOsszehasonlito Peldany = new();
            public bool Equals((int ForrasId, string Kod) x, (int ForrasId, string Kod) y)
                => x.ForrasId == y.ForrasId && StringComparer.OrdinalIgnoreCase.Equals(x.Kod, y.Kod);
            public int GetHashCode((int ForrasId, string Kod) obj)
                => HashCode.Combine(obj.ForrasId, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Kod));
        }

        private readonly Func<NavBevetelezesKapcsolat, IEnumerable<NavMasodikSzintKod>> mentettCikkszamok;
        /// <summary>
        /// Current assertions per invoice key.
        /// </summary>
        private readonly Dictionary<string, KodAllitas[]> szamlaAllitasok = new(StringComparer.Ordinal);
        /// <summary>
        /// Reverse index: source and code, then invoice key, then asserted product IDs.
        /// </summary>
        private readonly Dictionary<(int ForrasId, string Kod), Dictionary<string, HashSet<int>>> kodAllitasok =
            new(KodKulcsOsszehasonlito.Peldany);
        /// <summary>
        /// Saved links whose recorded codes are still the full unverified plan.
        /// </summary>
        private readonly Dictionary<string, NavBevetelezesKapcsolat> ellenorizendo = new(StringComparer.Ordinal);
    }
}
