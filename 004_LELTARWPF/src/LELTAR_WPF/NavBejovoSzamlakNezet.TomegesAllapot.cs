using System.Data;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    /// <summary>Az automatikus (tömeges) NAV-párkeresés állapotkijelzése és a felismert forrás átvétele.</summary>
    public partial class NavBejovoSzamlakNezet
    {
        /// <summary>A tömeges párkeresés állása az automatikus párosítás állapotsorában; a várakozó és az árkülönbséges
        /// számlák a tooltipben.</summary>
        private void JelenitTomegesAllapotot(int megtalalt, int feldolgozott, IReadOnlyDictionary<string, string> varakozok,
            IReadOnlyList<string> arkulonbsegek, bool befejezett)
        {
            // After the view has closed, the status is not touched.
            if (bezarva) return;
            var szoveg = befejezett
                ? $"Automatikus párosítás kész · {feldolgozott}/{megtalalt} egyértelmű pár feldolgozva"
                : $"Automatikus párosítás · {feldolgozott}/{megtalalt}";
            if (varakozok.Count > 0) szoveg += $" · {varakozok.Count} ellenőrzésre vár";
            if (arkulonbsegek.Count > 0) szoveg += $" · {arkulonbsegek.Count} árkülönbség";
            automatikusParositasAllapot.Text = szoveg;
            var reszletek = varakozok.Values.Concat(arkulonbsegek).ToArray();
            // The tooltip lists waiting items first, then price differences, one per line. Setting
            // it to null removes the tooltip when both are empty.
            automatikusParositasAllapot.ToolTip = reszletek.Length == 0 ? null : string.Join(Environment.NewLine, reszletek);
        }

        /// <summary>Összeg forintban, a megjelenítés kerekítésével; hiányzó érték: „—”.</summary>
        private static string Pennybe(decimal? osszeg)
            => osszeg is { } ertek ? PenzugyiSzabalyok.FormazMegjelenitesre(ertek) + " Ft" : "—";

        /// <summary>A NAV-beszállítóhoz felismert beszerzési forrás átvétele a forrás nélküli bevételezésre.</summary>
        private void RogzitAutomatikusBeszallitot(DataSet db, BevetelezesListaElem receipt, int forrasId)
            => PotolBevetelezesiForrast(db, receipt, forrasId, BevetelezesiForrasMentese, BevetelezesiSzerkesztesNyitva);
    }
}
