using System.ComponentModel;
using System.Windows;

namespace LELTAR_WPF
{
    /// <summary>A számlatételek és a bevételezési tételek egymáshoz igazított sorrendje és az „eltérő tételek” szűrő.</summary>
    public partial class NavBejovoSzamlakNezet
    {
        /// <summary>Az „eltérő tételek” szűrő frissítése: bekapcsolva csak a nem termékazonosság alapján (ár, összeg,
        /// díj szerint) párosított NAV-sorok és bevételezési sorok látszanak. Igaz, ha a szűrt halmaz megváltozott.</summary>
        private bool FrissitElteroTetelszurot(NavBejovoTetelSor[] bal, BevetelezesTetelElem[] jobb)
        {
            // Pairs whose indexes fall outside the current arrays are ignored, so stale pairs from
            // an earlier list do not throw.
            NavTetelPar[] eltero = [.. tetelParok.Where(p => p.Bal >= 0 && p.Bal < bal.Length && p.Jobb >= 0
                && p.Jobb < jobb.Length && !NavMentettKodEgyezes.TermekPar(p.Egyezes))];
            elteroTetelekSzuro.Visibility = eltero.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            HashSet<NavBejovoTetelSor> ujSzamlatetelek = [];
            HashSet<BevetelezesTetelElem> ujBevetelezesiTetelek = [];
            if (elteroTetelekSzuro.IsChecked == true && eltero.Length > 0)
            {
                // The sets hold the rows to hide: everything except the rows of the differing
                // pairs.
                ujSzamlatetelek = [.. bal.Except(eltero.Select(p => bal[p.Bal]))];
                ujBevetelezesiTetelek = [.. jobb.Except(eltero.Select(p => jobb[p.Jobb]))];
            }
            // No refresh when the hidden sets are unchanged, so the grids are not redrawn
            // needlessly.
            if (ujSzamlatetelek.SetEquals(szurtSzamlatetelek) && ujBevetelezesiTetelek.SetEquals(szurtBevetelezesiTetelek))
                return false;
            szurtSzamlatetelek = ujSzamlatetelek;
            szurtBevetelezesiTetelek = ujBevetelezesiTetelek;
            tetelLista.Items.Refresh();
            bevetelezesTetelLista.Items.Refresh();
            return true;
        }

        /// <summary>A bevételezési tételek a párjuk NAV-sorszáma szerint rendeződnek (a pár nélküliek a végére);
        /// kézi rendezésnél csak a sorrendi kulcs frissül.</summary>
        private void IgazitBevetelezesiTetelsorrendet(BevetelezesTetelElem[] jobb)
        {
            // A receipt row paired with several invoice rows takes the smallest invoice index.
            Dictionary<int, int> parSorrend = tetelParok
                .Where(p => p.Bal >= 0 && p.Jobb >= 0 && p.Jobb < jobb.Length)
                .GroupBy(p => p.Jobb)
                .ToDictionary(g => g.Key, g => g.Min(p => p.Bal));
            for (int i = 0; i < jobb.Length; i++)
                jobb[i].NavParSorrend = parSorrend.TryGetValue(i, out int balIndex) ? balIndex : jobb.Length + i;
            // Under a manual sort, or when the sort is already present, only the keys are
            // refreshed; the NavParSorrend sort is not added again.
            if (bevetelezesiTetelKeziRendezes || bevetelezesTetelLista.Items.SortDescriptions
                    .Any(s => s.PropertyName == nameof(BevetelezesTetelElem.NavParSorrend)))
            {
                bevetelezesTetelLista.Items.Refresh();
                return;
            }
            RendezesKijelolestMegorizve(bevetelezesTetelLista, () => bevetelezesTetelLista.Items.SortDescriptions.Add(
                new SortDescription(nameof(BevetelezesTetelElem.NavParSorrend), ListSortDirection.Ascending)));
        }

        /// <summary>Kézi rendezés után a pár nélküli helyek sorrendi kulcsa újraszámolódik.</summary>
        private void FrissitUresTetelhelyeket() => IgazitBevetelezesiTetelsorrendet(Tetelsorok().Jobb);
    }
}
