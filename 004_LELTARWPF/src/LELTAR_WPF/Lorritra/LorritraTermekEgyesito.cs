/*
 * Merges scraped product observations into products and reports conflicts and missing data.
 * Observations are first checked for one internal ID that appears under several URLs on the same
 * host. They are then grouped by exact URL. A URL group with more than one ID or name-length
 * signature is recorded as a conflict and split into subgroups. Each resulting group becomes one
 * product, with single agreed values kept and disagreements or gaps listed.
 */
using System.Text.RegularExpressions;

namespace LELTAR_WPF.Lorritra;

internal sealed class LorritraTermekEgyesito
{
    internal LorritraOsszesites Egyesit(IEnumerable<LorritraTermekMegfigyeles> megfigyelesek)
    {
        // Materialised once because the observations are enumerated by both loops.
        var sor=megfigyelesek.ToArray();
        var hibak=new List<LorritraTermek>(); var utkozesek=new List<LorritraUtkozes>(); var hianyzok=new List<LorritraDiagnosztika>();
        // Grouping by host plus ID flags the same internal ID reached through different full URLs.
        foreach(var azonos in sor.Where(x=>x.BelsoId!=null).GroupBy(x=>(x.TermekUrl.GetLeftPart(UriPartial.Authority),x.BelsoId!)))
        {
            if(azonos.Select(x=>x.TermekUrl.AbsoluteUri).Distinct().Count()>1) utkozesek.Add(new("TermekAzonossag",azonos.ToArray()));
        }
        foreach(var termekUrl in sor.GroupBy(x=>x.TermekUrl.AbsoluteUri,StringComparer.Ordinal))
        {
            var azonositoCsoportok=termekUrl.Where(x=>x.BelsoId!=null).Select(x=>x.BelsoId!).Distinct().ToArray();
            var nevCsoportok=termekUrl.Select(x=>Hossz(x.Nev)).Where(x=>x.Length>0).Distinct().ToArray();
            // For example, names "Cable 10 m" and "Cable 25 m" under one URL give signatures "10m"
            // and "25m", which is not a single group. Names without a length give "" and are
            // excluded here.
            bool egyetlenCsoport=azonositoCsoportok.Length<=1&&nevCsoportok.Length<=1;
            if(!egyetlenCsoport) utkozesek.Add(new("TermekAzonossag",termekUrl.ToArray()));
            foreach(var csoport in egyetlenCsoport?new[]{termekUrl.ToArray()}:
                termekUrl.GroupBy(x=>(x.BelsoId!, Hossz(x.Nev))).Select(g=>g.ToArray()))
            {
            var elso=csoport[0];
            var cikkszamok=csoport.Where(x=>x.Cikkszam!=null).Select(x=>x.Cikkszam!).Distinct(StringComparer.Ordinal).ToArray();
            if(cikkszamok.Length>1) utkozesek.Add(new("Cikkszam",csoport));
            // Price and currency are compared as a pair, so 100 HUF and 100 EUR count as a
            // conflict.
            var arak=csoport.Where(x=>x.NettoAr.HasValue).Select(x=>(x.NettoAr,Penznem:x.Penznem)).Distinct().ToArray();
            if(arak.Length>1) utkozesek.Add(new("NettoAr",csoport));
            var nyilvanosArak=csoport.Where(x=>x.NyilvanosBruttoAr.HasValue).Select(x=>(x.NyilvanosBruttoAr,Penznem:x.Penznem)).Distinct().ToArray();
            if(nyilvanosArak.Length>1) utkozesek.Add(new("NyilvanosBruttoAr",csoport));
            var egysegek=csoport.Where(x=>x.Mertekegyseg!=null).Select(x=>(x.EgysegMennyiseg,Mertekegyseg:x.Mertekegyseg)).Distinct().ToArray();
            if(egysegek.Length>1) utkozesek.Add(new("Mertekegyseg",csoport));
            // An attribute that is absent from every observation in the group gets its own
            // diagnostic, separately from conflicts.
            if(cikkszamok.Length==0) hianyzok.Add(new("HianyzoCikkszam",elso.TermekUrl,elso.Nev));
            if(arak.Length==0) hianyzok.Add(new("HianyzoNettoAr",elso.TermekUrl,elso.Nev));
            if(egysegek.Length==0) hianyzok.Add(new("HianyzoMertekegyseg",elso.TermekUrl,elso.Nev));
            // Conflicting or missing values become null, and the currency falls back to "HUF"
            // unless exactly one price is known. The name comes from the first observation that
            // has an article number.
            hibak.Add(new(
                csoport.Select(x=>x.BelsoId).FirstOrDefault(x=>x!=null), elso.TermekUrl, csoport.FirstOrDefault(x=>x.Cikkszam!=null)?.Nev??elso.Nev,
                cikkszamok.Length==1?cikkszamok[0]:null, arak.Length==1?arak[0].NettoAr:null,
                arak.Length==1?arak[0].Penznem:"HUF", egysegek.Length==1?egysegek[0].EgysegMennyiseg:null,
                egysegek.Length==1?egysegek[0].Mertekegyseg:null,
                csoport.Select(x=>x.Kategoria).Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x!).Distinct(StringComparer.Ordinal).ToArray(),csoport)
                {NyilvanosBruttoAr=nyilvanosArak.Length==1?nyilvanosArak[0].NyilvanosBruttoAr:null});
            }
        }
        return new(hibak.ToArray(),utkozesek.ToArray(),hianyzok.ToArray());
    }
    /// <summary>
    /// Extracts metre lengths, lowercases them, removes whitespace and turns commas into dots, then
    /// joins them with "|". For example, "Cable 2,5 M roll 10m" gives "2.5m|10m".
    /// </summary>
    private static string Hossz(string name) =>
        string.Join("|",Regex.Matches(name,@"\b\d+(?:[,.]\d+)?\s*m\b",RegexOptions.IgnoreCase)
            .Select(m=>Regex.Replace(m.Value.ToLowerInvariant(),@"\s","").Replace(',','.')));
}
