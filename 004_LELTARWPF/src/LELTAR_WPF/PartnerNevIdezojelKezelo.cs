using System.Data;
using System.Text;

namespace LELTAR_WPF;

/// <summary>
/// A partnernevek egyenes (") idézőjeleinek felderítése és javítása: a nyitó jel „, a záró ” lesz.
/// Páratlan számú idézőjelnél nincs egyértelmű javaslat, a név csak jelentésbe kerül.
/// </summary>
internal static class PartnerNevIdezojelKezelo
{
    internal static Task<PartnerNevIdezojelLelet[]> ElemezAsync(DataSet adatbazis)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        DataTable? partnerek = adatbazis.Tables["partnerek"];
        if (partnerek is null || !partnerek.Columns.Contains("nev") || !partnerek.Columns.Contains("sorszam"))
            return Task.FromResult(Array.Empty<PartnerNevIdezojelLelet>());

        // A sorok olvasása a hívó szálon történik; az elemzés a pillanatkép szövegein fut.
        (int Id, string Nev)[] nevek = partnerek.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState is not DataRowState.Deleted and not DataRowState.Detached
                          && !sor.IsNull("sorszam") && !sor.IsNull("nev"))
            .Select(sor => (Convert.ToInt32(sor["sorszam"]), Convert.ToString(sor["nev"]) ?? ""))
            .ToArray();
        return Task.Run(() => Elemez(nevek));
    }

    internal static PartnerNevIdezojelLelet[] Elemez(IEnumerable<(int Id, string Nev)> nevek)
        => nevek
            .Where(p => p.Nev.Contains('"'))
            .Select(p => new PartnerNevIdezojelLelet(p.Id, p.Nev, JavasoltNev(p.Nev)))
            .OrderBy(l => l.PartnerId)
            .ToArray();

    internal static string? JavasoltNev(string nev)
    {
        if (string.IsNullOrEmpty(nev) || nev.Count(c => c == '"') % 2 != 0)
            return null;
        var eredmeny = new StringBuilder(nev.Length);
        bool nyito = true;
        foreach (char c in nev)
        {
            if (c == '"')
            {
                eredmeny.Append(nyito ? '„' : '”');
                nyito = !nyito;
            }
            else
            {
                eredmeny.Append(c);
            }
        }
        return eredmeny.ToString();
    }

    /// <summary>A javaslattal rendelkező leletek nevét átírja a partnertörzsben; a módosított azonosítókat adja.</summary>
    internal static List<int> Javit(DataSet adatbazis, IEnumerable<PartnerNevIdezojelLelet> leletek)
    {
        DataTable partnerek = adatbazis.Tables["partnerek"]
            ?? throw new InvalidOperationException("Hiányzik a partnertábla.");
        var modositott = new List<int>();
        foreach (PartnerNevIdezojelLelet lelet in leletek.Where(l => l.JavasoltNev is not null))
        {
            DataRow? sor = partnerek.Rows.Cast<DataRow>().FirstOrDefault(s =>
                s.RowState is not DataRowState.Deleted and not DataRowState.Detached &&
                !s.IsNull("sorszam") && Convert.ToInt32(s["sorszam"]) == lelet.PartnerId);
            if (sor is null || !string.Equals(Convert.ToString(sor["nev"]), lelet.Nev, StringComparison.Ordinal))
                continue;
            sor["nev"] = lelet.JavasoltNev;
            modositott.Add(lelet.PartnerId);
        }
        return modositott;
    }
}
