/*
 * Sets a status string on each NAV list item and each local invoice list item by matching them on
 * document number. All items are first reset to `NincsLekerdezve`, and the method stops there if
 * no NAV query has run. Otherwise both sides are grouped by trimmed document number, ignoring
 * case, and each number from either side is judged once. More than one item on either side gives a
 * multiple-hit status, an item on only one side gives a one-sided status, and exactly one item on
 * each side is compared by date, amounts and tax number.
 */
namespace LELTAR_WPF;

/// <summary>
/// A NAV-ról lekérdezett és a helyi számlák egyeztetési állapotát állítja be bizonylatszám szerint.
/// </summary>
internal static class NavSzamlaOsszehasonlitasKezelo
{
    internal const string Egyezik = "EGYEZIK";
    internal const string EgyezikKivonat = "EGYEZIK (KIVONAT)";
    internal const string ElteroAdat = "ELTÉRŐ ADAT";
    internal const string CsakHelyben = "CSAK HELYBEN";
    internal const string CsakNavnal = "CSAK A NAV-NÁL";
    internal const string TobbszorosTalalat = "TÖBBSZÖRÖS TALÁLAT";
    internal const string NincsLekerdezve = "NINCS LEKÉRDEZVE";

    internal static void Frissit(
        IEnumerable<NavKiolvasasListaElem>? navSzamlak,
        IEnumerable<BizonylatListaElem>? helyiSzamlak,
        bool navLekerdezesMegvolt)
    {
        // Null sequences and null items are treated as absent.
        List<NavKiolvasasListaElem> navLista = [.. (navSzamlak ?? []).Where(elem => elem is not null)];
        List<BizonylatListaElem> helyiLista = [.. (helyiSzamlak ?? []).Where(elem => elem is not null)];
        // The reset keeps statuses from an earlier run from surviving when no query ran or when a
        // number has disappeared.
        foreach (NavKiolvasasListaElem elem in navLista)
            elem.EgyeztetesiAllapot = NincsLekerdezve;
        foreach (BizonylatListaElem elem in helyiLista)
            elem.EgyeztetesiAllapot = NincsLekerdezve;
        if (!navLekerdezesMegvolt)
            return;

        // " abc-1 " and "ABC-1" fall into the same group; items with no number all share the empty
        // key, so two such items on one side are marked as multiple hits.
        Dictionary<string, List<NavKiolvasasListaElem>> navCsoportok = navLista
            .GroupBy(elem => Kulcs(elem.Bizonylatszam), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(csoport => csoport.Key, csoport => csoport.ToList(), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, List<BizonylatListaElem>> helyiCsoportok = helyiLista
            .GroupBy(elem => Kulcs(elem.Bizonylatszam), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(csoport => csoport.Key, csoport => csoport.ToList(), StringComparer.OrdinalIgnoreCase);
        HashSet<string> bizonylatszamok = new(navCsoportok.Keys, StringComparer.OrdinalIgnoreCase);
        bizonylatszamok.UnionWith(helyiCsoportok.Keys);
        foreach (string bizonylatszam in bizonylatszamok)
        {
            navCsoportok.TryGetValue(bizonylatszam, out List<NavKiolvasasListaElem>? navek);
            helyiCsoportok.TryGetValue(bizonylatszam, out List<BizonylatListaElem>? helyiek);
            navek ??= [];
            helyiek ??= [];
            // Ambiguity takes priority over everything else; both sides get the status, and an
            // empty side simply has nothing to set.
            if (navek.Count > 1 || helyiek.Count > 1)
            {
                Beallit(navek, TobbszorosTalalat);
                Beallit(helyiek, TobbszorosTalalat);
                continue;
            }

            if (navek.Count == 0)
            {
                Beallit(helyiek, CsakHelyben);
                continue;
            }

            if (helyiek.Count == 0)
            {
                Beallit(navek, CsakNavnal);
                continue;
            }

            // Exactly one item on each side: both receive the same computed status.
            NavKiolvasasListaElem nav = navek[0];
            BizonylatListaElem helyi = helyiek[0];
            // Ha a kivonatból hiányzik a nettó vagy a bruttó összeg, az egyezés csak a kivonat adataira igaz.
            string allapot = Elter(nav, helyi)
                ? ElteroAdat
                : nav.NettoOsszeg.HasValue && nav.BruttoOsszeg.HasValue
                    ? Egyezik
                    : EgyezikKivonat;
            nav.EgyeztetesiAllapot = allapot;
            helyi.EgyeztetesiAllapot = allapot;
        }
    }

    private static bool Elter(NavKiolvasasListaElem nav, BizonylatListaElem helyi)
    {
        // Only the calendar day is compared, so the time of day is ignored.
        if (nav.KiallitasDatuma.Date != helyi.Datum.Date)
            return true;
        // Az összegeket 0,0001 tűréssel hasonlítja.
        if (nav.NettoOsszeg.HasValue && !AzonosOsszeg(nav.NettoOsszeg.Value, helyi.NettoVegosszeg))
            return true;
        // A missing NAV amount is not compared, so with no net amount only the gross totals are
        // checked.
        if (nav.BruttoOsszeg.HasValue && !AzonosOsszeg(nav.BruttoOsszeg.Value, helyi.BruttoVegosszeg))
            return true;
        // Ha bármelyik oldalról nem nyerhető ki a 8 számjegyes törzs, az hasonlítási hiány, nem adateltérés.
        string navAdoszamTorzs = AdoszamTorzs(nav.PartnerAdoszam);
        string helyiAdoszamTorzs = AdoszamTorzs(helyi.PartnerAdoszam);
        // "12345678-2-41" gives "12345678" on both sides and is equal; a side with only seven
        // digits gives an empty string, so no difference is reported.
        return navAdoszamTorzs.Length == 8 && helyiAdoszamTorzs.Length == 8
            && !string.Equals(navAdoszamTorzs, helyiAdoszamTorzs, StringComparison.Ordinal);
    }

    /// <summary>
    /// The tolerance is inclusive: 100.0001 and 100 count as equal, while 100.00011 and 100 do not.
    /// </summary>
    private static bool AzonosOsszeg(decimal bal, decimal jobb)
        => Math.Abs(bal - jobb) <= 0.0001m;

    /// <summary>Az adószám első 8 számjegyét adja, vagy üres szöveget, ha nincs ennyi számjegy.</summary>
    private static string AdoszamTorzs(string? ertek)
    {
        string szamjegyek = new((ertek ?? "").Where(char.IsDigit).ToArray());
        return szamjegyek.Length >= 8 ? szamjegyek[..8] : "";
    }

    /// <summary>
    /// A null number becomes the empty key.
    /// </summary>
    private static string Kulcs(string? bizonylatszam)
        => (bizonylatszam ?? "").Trim();

    private static void Beallit(IEnumerable<NavKiolvasasListaElem> elemek, string allapot)
    {
        foreach (NavKiolvasasListaElem elem in elemek)
            elem.EgyeztetesiAllapot = allapot;
    }

    private static void Beallit(IEnumerable<BizonylatListaElem> elemek, string allapot)
    {
        foreach (BizonylatListaElem elem in elemek)
            elem.EgyeztetesiAllapot = allapot;
    }
}
