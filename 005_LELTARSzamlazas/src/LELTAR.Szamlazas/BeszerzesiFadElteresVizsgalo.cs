/*
 * Searches for a subset of purchase lines whose reverse-charge flag, once flipped, would explain
 * the invoice gross. It keeps a map from each reachable summed VAT effect to one set of line
 * indexes that produces it. Each eligible line is added to every earlier state. The first subset
 * whose recomputed rounding variants contain the gross is returned. Step and state limits end the
 * search early with the limited flag set.
 */
namespace LELTAR.Szamlazas;

/// <summary>Beszerzési ÁFA-változatok részhalmaz-keresésének eredménye.</summary>
public sealed record BeszerzesiFadGyanusitas(
    IReadOnlyList<int> SorIndexek,
    decimal AfaHatas,
    decimal BruttoAlsoHatar,
    decimal BruttoFelsoHatar);

public sealed record BeszerzesiFadVizsgalat(
    BeszerzesiFadGyanusitas? Talalat,
    bool KeresesKorlatozott);

/// <summary>
/// Beszerzési számlán keresi azokat a sorokat, amelyek ÁFA-jellegét megfordítva a számla bruttója
/// a kerekítési változatok közé esik. Csak gyanút jelez.
/// </summary>
public static class BeszerzesiFadElteresVizsgalo
{
    const int LepesKorlat = 100_000;
    const int AllapotKorlat = 10_000;

    public static BeszerzesiFadVizsgalat Vizsgal(
        IReadOnlyList<BeszerzesiEllenorzoSor> sorok,
        decimal szamlaNetto,
        decimal szamlaBrutto)
    {
        // Only variants whose net equals the invoice net exactly count. If none match, the result
        // is no suspicion and no limit hit.
        var szamlaBruttoVariansok = BeszerzesiKerekitesEllenorzo.Valtozatok(sorok)
            .Where(v => v.Netto == szamlaNetto).ToArray();
        if (szamlaBruttoVariansok.Length == 0) return new(null, false);
        var (szamlaBruttoAlso, szamlaBruttoFelso) = (
            szamlaBruttoVariansok.Min(v => v.Brutto),
            szamlaBruttoVariansok.Max(v => v.Brutto));

        // Starts from the empty subset at effect zero. When several subsets reach the same sum,
        // only the first one found is kept.
        var allapotok = new Dictionary<decimal, int[]> { [0m] = [] };
        var lepesszam = 0;
        for (var i = 0; i < sorok.Count; i++)
        {
            var sor = sorok[i];
            if (!sor.FadVizsgalhato) continue;
            var atcsoport = SzamitasiLanc.BeszerzesiSor(
                sor.Mennyiseg, sor.NettoEgysegar, sor.AfaSzazalek, false);
            // Flipping a reverse-charge line adds its VAT and flipping a normal line removes it,
            // so a normal line with VAT 27 gives −27.
            var afaHatas = atcsoport.Afa * (sor.Forditott ? 1m : -1m);
            if (afaHatas == 0m) continue;

            // Iterates over a snapshot, so states added in this pass can't take the same line
            // twice.
            foreach (var (elozoHatas, elozoIndexek) in allapotok.ToArray())
            {
                if (++lepesszam > LepesKorlat) return new(null, true);
                var ujHatas = elozoHatas + afaHatas;
                if (ujHatas == 0m) continue;
                // With variants 1000–1002 and effect 27, a gross of 1027–1029 passes this quick
                // test.
                if (szamlaBrutto >= szamlaBruttoAlso + ujHatas && szamlaBrutto <= szamlaBruttoFelso + ujHatas)
                {
                    var ujIndexek = elozoIndexek.Append(i).ToArray();
                    var torolteSorok = ujIndexek.ToHashSet();
                    var modositottLanc = sorok.Select((s, index) => torolteSorok.Contains(index)
                        ? s with { Forditott = !s.Forditott }
                        : s).ToArray();
                    var ujSzamlaBruttoVariansok = BeszerzesiKerekitesEllenorzo.Valtozatok(modositottLanc)
                        .Where(v => v.Netto == szamlaNetto).ToArray();
                    var (javasoltAlso, javasoltFelso) = (
                        ujSzamlaBruttoVariansok.Min(v => v.Brutto),
                        ujSzamlaBruttoVariansok.Max(v => v.Brutto));
                    // The quick test shifts the old range, so the flipped lines are rerun through
                    // the rounding check to confirm.
                    if (szamlaBrutto >= javasoltAlso && szamlaBrutto <= javasoltFelso)
                        return new(new(ujIndexek, ujHatas,
                            javasoltAlso, javasoltFelso),
                            false);
                }
                if (!allapotok.ContainsKey(ujHatas))
                {
                    if (allapotok.Count >= AllapotKorlat) return new(null, true);
                    allapotok.Add(ujHatas, elozoIndexek.Append(i).ToArray());
                }
            }
        }

        return new(null, false);
    }
}
