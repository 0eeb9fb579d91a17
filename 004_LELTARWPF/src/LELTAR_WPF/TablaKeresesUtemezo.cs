using System.Data;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LELTAR_WPF
{
    /// <summary>
    /// Rácsonként egy futó, háttérprioritással lépésenként végzett keresés: a lépések null értéket adnak,
    /// az első nem null sor a találat, amelyet a rács kijelöl és a tetejére görget. Új keresés vagy
    /// megszakítás a futót leállítja; a kijelölés előtt a keresés befejezhető azonnal (BefejezMost).
    /// </summary>
    internal static class TablaKeresesUtemezo
    {
        private const int LepesekKoronkent = 400;

        private sealed class Kereses
        {
            internal required DataGrid Racs;
            internal required IEnumerator<DataRowView> Lepesek;
            internal required Func<bool> Ervenyes;
            internal Action<DataRowView>? Talalat;
            internal DispatcherOperation? Muvelet;
        }

        private static readonly ConditionalWeakTable<DataGrid, Kereses> futok = new();

        internal static void Keres(DataGrid racs, TextBox? kereso, DataView? nezet,
            Func<IEnumerable<DataRowView>> lepesek, Func<bool> ervenyes, Action<DataRowView>? talalat = null)
        {
            Megszakit(racs);
            if (racs == null || nezet == null || lepesek == null)
                return;
            var kereses = new Kereses
            {
                Racs = racs,
                Lepesek = lepesek().GetEnumerator(),
                Ervenyes = ervenyes ?? (() => true),
                Talalat = talalat
            };
            futok.AddOrUpdate(racs, kereses);
            kereses.Muvelet = racs.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Lep(kereses)));
        }

        internal static bool Folyamatban(DataGrid? racs)
            => racs != null && futok.TryGetValue(racs, out _);

        internal static void Megszakit(DataGrid? racs)
        {
            if (racs == null || !futok.TryGetValue(racs, out Kereses? kereses))
                return;
            futok.Remove(racs);
            kereses.Muvelet?.Abort();
            kereses.Lepesek.Dispose();
        }

        /// <summary>
        /// A futó keresést azonnal végigviszi, hogy a kijelölés a keresett sor legyen; ha a keresés közben
        /// érvénytelenné vált, egyszerűen elmarad, és a jelenlegi kijelölés érvényes.
        /// </summary>
        internal static bool BefejezMost(DataGrid? racs)
        {
            if (racs == null || !futok.TryGetValue(racs, out Kereses? kereses))
                return true;
            kereses.Muvelet?.Abort();
            Futtat(kereses, int.MaxValue);
            return true;
        }

        private static void Lep(Kereses kereses)
        {
            if (!futok.TryGetValue(kereses.Racs, out Kereses? aktualis) || !ReferenceEquals(aktualis, kereses))
                return;
            if (Futtat(kereses, LepesekKoronkent) && futok.TryGetValue(kereses.Racs, out aktualis) && ReferenceEquals(aktualis, kereses))
                kereses.Muvelet = kereses.Racs.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Lep(kereses)));
        }

        /// <summary>Legfeljebb a megadott számú lépést végez; igaz, ha a keresés érvényes maradt.</summary>
        private static bool Futtat(Kereses kereses, int lepesek)
        {
            if (!kereses.Ervenyes())
            {
                Megszakit(kereses.Racs);
                return false;
            }
            for (int i = 0; i < lepesek; i++)
            {
                if (!kereses.Lepesek.MoveNext())
                {
                    Megszakit(kereses.Racs);
                    return true;
                }
                DataRowView? sor = kereses.Lepesek.Current;
                if (sor == null)
                    continue;
                Megszakit(kereses.Racs);
                kereses.Racs.SelectedItem = sor;
                if (kereses.Talalat != null)
                    kereses.Talalat(sor);
                else
                    TablaKeresesKezelo.GorgetTalalatotTetejere(kereses.Racs, sor,
                        () => ReferenceEquals(kereses.Racs.SelectedItem, sor) && !Folyamatban(kereses.Racs));
                return true;
            }
            return true;
        }
    }
}
