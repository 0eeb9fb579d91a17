/*
 * Links invoices flagged Eloleg to final invoices (Eloleg false) in two passes of Automatikus, and
 * Kapcsolat builds and checks each link. The first pass matches numbers written on the final
 * invoice's deduction items. The second pass handles final invoices that are still unlinked,
 * matching one unnumbered deduction against deposit amounts and issue date.
 */
using System.Linq;
using LELTAR.NAV;

namespace LELTAR_WPF
{
    internal static class NavElolegUgyletKezelo
    {
        /// <summary>
        /// Rejects null or same-key pairs, pairs of the same kind, pairs differing in supplier,
        /// partner or currency, and pairs where either invoice has an EredetiSzamlaszam; arguments
        /// may come in either order and the Eloleg invoice's Kulcs goes first.
        /// </summary>
        internal static NavElolegUgyletKapcsolat Kapcsolat(NavUgyletBizonylat a, NavUgyletBizonylat b) { if (a == null || b == null || a.Kulcs == b.Kulcs || a.Eloleg == b.Eloleg || a.Szamla.BeszallitoAzonositoAdoszam != b.Szamla.BeszallitoAzonositoAdoszam || a.Kivonat.PartnerAdoszam != b.Kivonat.PartnerAdoszam || a.Szamla.Penznem != b.Szamla.Penznem || !string.IsNullOrEmpty(a.Szamla.EredetiSzamlaszam) || !string.IsNullOrEmpty(b.Szamla.EredetiSzamlaszam)) throw new System.InvalidOperationException("Azonos beszállító és pénznem előlegszámlája és végszámlája kapcsolható össze."); return a.Eloleg ? new NavElolegUgyletKapcsolat(a.Kulcs, b.Kulcs) : new NavElolegUgyletKapcsolat(b.Kulcs, a.Kulcs); }
        /// <summary>
        /// A number links only when exactly one deposit matches it; a null net amount fails the
        /// &lt;= 0 test, so that item is ignored.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<NavElolegUgyletKapcsolat> Automatikus(System.Collections.Generic.IReadOnlyList<NavUgyletBizonylat> invoices, System.Collections.Generic.IReadOnlyList<NavElolegUgyletKapcsolat> existing = null) { NavElolegUgyletKapcsolat[] occupied; var connections = new System.Collections.Generic.HashSet<NavElolegUgyletKapcsolat>(); foreach (var final in invoices.Where(s => !s.Eloleg && string.IsNullOrEmpty(s.Szamla.EredetiSzamlaszam))) foreach (var number in final.Szamla.Tetelek.Where(t => t.Eloleg && t.NettoOsszeg <= 0).Select(t => t.ElolegSzamlaszam).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(System.StringComparer.Ordinal)) { var candidates = invoices.Where(s => s.Eloleg && s.Kivonat.Bizonylatszam == number && s.Kivonat.PartnerAdoszam == final.Kivonat.PartnerAdoszam && s.Szamla.BeszallitoAzonositoAdoszam == final.Szamla.BeszallitoAzonositoAdoszam && s.Szamla.Penznem == final.Szamla.Penznem && string.IsNullOrEmpty(s.Szamla.EredetiSzamlaszam))
                    .ToArray();
                if (candidates.Length == 1) connections.Add(Kapcsolat(final, candidates[0])); }
            // Existing links and first-pass links mark invoices as taken for the second pass;
            // existing links are not added to connections.
            occupied = (existing ?? System.Array.Empty<NavElolegUgyletKapcsolat>()).Concat(connections).ToArray();
            var unambiguous = new System.Collections.Generic.List<NavElolegUgyletKapcsolat>();
            foreach (var final in invoices.Where(s => !s.Eloleg && string.IsNullOrEmpty(s.Szamla.EredetiSzamlaszam) && !occupied.Any(k => k.VegszamlaKulcs == s.Kulcs)))
            {
                var deductions = final.Szamla.Tetelek.Where(NavElolegFelismero.ElolegLevonas).ToArray();
                // A final invoice needs exactly one deduction item with no number and a negative
                // net amount, plus its own issue date; otherwise it stays unlinked.
                if (deductions.Length != 1 || !string.IsNullOrWhiteSpace(deductions[0].ElolegSzamlaszam) || deductions[0].NettoOsszeg is not decimal net || net >= 0 || final.Szamla.KiallitasDatuma == null) continue;
                // For example, a deduction of net -50000 matches a deposit of net 50000 issued on
                // the same day; VAT and gross are compared only when both sides have them.
                var deduction = deductions[0]; var candidates = invoices.Where(s => s.Eloleg && string.IsNullOrEmpty(s.Szamla.EredetiSzamlaszam) && s.Kivonat.PartnerAdoszam == final.Kivonat.PartnerAdoszam && s.Szamla.BeszallitoAzonositoAdoszam == final.Szamla.BeszallitoAzonositoAdoszam && s.Szamla.Penznem == final.Szamla.Penznem && s.Szamla.KiallitasDatuma?.Date == final.Szamla.KiallitasDatuma.Value.Date && !occupied.Any(k => k.ElolegKulcs == s.Kulcs) && s.Szamla.NettoOsszeg is decimal deposit && deposit > 0 && EgyezoOsszeg(deposit, -net, s.Szamla.Penznem) && (deduction.AfaOsszeg == null || s.Szamla.AfaOsszeg == null || EgyezoOsszeg(s.Szamla.AfaOsszeg.Value, -deduction.AfaOsszeg.Value, s.Szamla.Penznem)) && (deduction.BruttoOsszeg == null || s.Szamla.BruttoOsszeg == null || EgyezoOsszeg(s.Szamla.BruttoOsszeg.Value, -deduction.BruttoOsszeg.Value, s.Szamla.Penznem))).ToArray();
                if (candidates.Length == 1) unambiguous.Add(Kapcsolat(final, candidates[0]));
            }
            // Second-pass final invoices don't see each other's picks, so a deposit chosen by two
            // of them is dropped for both.
            foreach (var group in unambiguous.GroupBy(k => k.ElolegKulcs))
                if (group.Count() == 1) connections.Add(group.Single());
            return connections.ToArray();
        }

        /// <summary>
        /// Exact equality, or for HUF a whole-number side equal to SzamlaEllenorzesiEgeszForint of
        /// the other; the currency test is case-sensitive.
        /// </summary>
        private static bool EgyezoOsszeg(decimal a, decimal b, string currency) => a == b || currency == "HUF" && ((a == decimal.Truncate(a) && a == LELTAR.Szamlazas.SzamitasiPontossag.SzamlaEllenorzesiEgeszForint(b)) || (b == decimal.Truncate(b) && b == LELTAR.Szamlazas.SzamitasiPontossag.SzamlaEllenorzesiEgeszForint(a)));
    }
}
