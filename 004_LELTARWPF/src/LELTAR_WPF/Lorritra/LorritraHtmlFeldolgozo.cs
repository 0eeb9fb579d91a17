/*
 * Parses one fetched catalogue page with HtmlAgilityPack, works out the page kind from the CSS
 * class markers under its main element, and extracts product observations and follow-up links.
 * Feldolgoz drives the whole pass: it stops early with a diagnostic when main is missing or the
 * detected kind differs from the expected one, then reads grid rows, product cards and category
 * rows, collects anchors and records completeness diagnostics. Link accepts only https URLs on one
 * fixed host, and Cimez guesses a link's kind from its path depth. The small static helpers
 * normalise whitespace and decimal text written with spaces and commas.
 */
using HtmlAgilityPack;
using System.Globalization;
using System.Text.RegularExpressions;
namespace LELTAR_WPF.Lorritra;
internal sealed class LorritraHtmlFeldolgozo
{
    /// <summary>
    /// Problems are collected as diagnostics rather than thrown, and each early return still hands
    /// back the lists built so far.
    /// </summary>
    internal LorritraHtmlEredmeny Feldolgoz(LorritraOldal oldal, LorritraOldalTipus vartTipus)
    { var doc=new HtmlDocument(); doc.LoadHtml(oldal.Html); var main=doc.DocumentNode.SelectSingleNode("//main"); var items=new List<LorritraTermekMegfigyeles>(); var links=new List<LorritraHivatkozas>(); var errors=new List<LorritraDiagnosztika>(); void HibaRogzit(string code,string message)=>errors.Add(new(code,oldal.KertUrl,message));
        if(main==null){HibaRogzit("HtmlSzerkezet","Hiányzik a katalógus main eleme.");return new(LorritraOldalTipus.Ismeretlen,items,links,errors);}
        // Grid rows count only inside a termekcsoport ancestor, and prodi rows nested in a
        // one_product card are excluded so a product page's own block is not read twice as a
        // category row.
        var gridProducts=Osztaly(main,"termek").Where(n=>n.Ancestors().Any(a=>VanOsztaly(a,"termekcsoport"))).ToArray(); var productCards=Osztaly(main,"one_product").ToArray(); var categoryProducts=Osztaly(main,"prodi").Where(n=>!n.Ancestors().Any(a=>VanOsztaly(a,"one_product"))).ToArray();
        // The order sets priority: grid rows beat product cards, which beat category rows, and
        // only then do structural markers decide. A page with a one_product card and a separate
        // prodi row is Termek, and that prodi row is still parsed below.
        var tipus=gridProducts.Length>0?LorritraOldalTipus.Gyorsrendelo:productCards.Length>0?LorritraOldalTipus.Termek:categoryProducts.Length>0?LorritraOldalTipus.Kategoria:(Osztaly(main,"fotermek_box").Any()||Osztaly(main,"boxes").Any())?LorritraOldalTipus.Katalogus:(Osztaly(main,"details").Any()&&Osztaly(main,"r").Any())?LorritraOldalTipus.Termek:LorritraOldalTipus.Ismeretlen;
        // A mismatch returns before any extraction, so items and links are empty.
        if(tipus!=vartTipus){HibaRogzit("OldalTipus",$"Várt: {vartTipus}; felismert: {tipus}. A HTTP 200 önmagában nem igazolja az oldal azonosságát.");return new(tipus,items,links,errors);}
        foreach(var r in gridProducts){
            // The name keeps only the termek_neve children before the first br, so text after the
            // line break is dropped.
            var a=Osztaly(r,"termek_pic").FirstOrDefault()?.SelectSingleNode(".//a[@href]"); if(!Link(oldal.VeglegesUrl,a?.GetAttributeValue("href",""),out var url)){HibaRogzit("TermekUrl","A gyorsrendelő egyik sorából hiányzik a termék URL-je.");continue;} var nev=Szoveg(string.Concat(Osztaly(r,"termek_neve").FirstOrDefault()?.ChildNodes.TakeWhile(n=>n.Name!="br").Select(n=>n.InnerText)??[]));
            // Text such as "/ 2,5 kg" gives quantity 2.5 and unit "kg". Text that does not start
            // with a slash gives null for both.
            var unit=Regex.Match(Szoveg(Osztaly(r,"termek_m_egyseg").FirstOrDefault()),@"^/\s*(?<qty>\d+(?:[,.]\d+)?)\s*(?<unit>.*)$");
            var cat=r.Ancestors().FirstOrDefault(n=>VanOsztaly(n,"termekkategoria"));
            // A leading "3 x " multiplier is stripped before Ar parses the price. The category
            // name comes from the nearest termekkategoria ancestor.
            items.Add(new(Azonosito(r),url,nev,null,Ar(Regex.Replace(Szoveg(Osztaly(r,"termek_ara").FirstOrDefault()),@"^\d+\s+x\s+","")),"HUF",unit.Success?Szam(unit.Groups["qty"].Value):null,unit.Success?UresNull(unit.Groups["unit"].Value):null,Szoveg(cat==null?null:Osztaly(cat,"termekkategoria_nev").FirstOrDefault()),oldal.VeglegesUrl,oldal.Idopont,r.OuterHtml));}
        foreach(var r in productCards.Concat(categoryProducts)){
            // On a product page the page's own URL is the product URL, so only category rows need
            // a usable anchor.
            var pic=Osztaly(r,"cell_A1").FirstOrDefault(); var a=pic?.SelectSingleNode(".//a[@href]"); Uri? url=tipus==LorritraOldalTipus.Termek?oldal.VeglegesUrl:null; if(url==null&&!Link(oldal.VeglegesUrl,a?.GetAttributeValue("href",""),out url)){HibaRogzit("TermekUrl","Hiányzó kategóriasori termék-URL.");continue;}
            var codeNode=a??pic?.ChildNodes.FirstOrDefault(n=>n.NodeType==HtmlNodeType.Element); var ct=Szoveg(codeNode); var db=UresNull(Szoveg(codeNode?.SelectSingleNode(".//strong")));
            // Without a strong child, the whole code text is reused when it contains a digit and
            // only letters, digits and _ , . / -. Price pairs are found by the label text in their
            // first element, and the second element holds the amount.
            if(db==null&&Regex.IsMatch(ct,@"^(?=.*\d)[A-Za-z0-9_,./-]+$"))db=ct; var exVas=Osztaly(r,"two_pair").FirstOrDefault(n=>Szoveg(n.ChildNodes.FirstOrDefault(c=>c.NodeType==HtmlNodeType.Element))=="Ár nettó")?.ChildNodes.Where(n=>n.NodeType==HtmlNodeType.Element).ToArray(); var bruttoNode=Osztaly(r,"two_pair").FirstOrDefault(n=>Szoveg(n.ChildNodes.FirstOrDefault(c=>c.NodeType==HtmlNodeType.Element))=="Ár bruttó")?.ChildNodes.Where(n=>n.NodeType==HtmlNodeType.Element).ToArray();
            items.Add(new(Azonosito(r),url,ct,db,exVas is {Length:>=2}?Ar(Szoveg(exVas[1])):null,"HUF",Szam(Szoveg(Osztaly(r,"cell_B5_2").FirstOrDefault())),UresNull(Szoveg(Osztaly(r,"cell_B5_1").FirstOrDefault())),tipus==LorritraOldalTipus.Kategoria?Szoveg(main.SelectSingleNode(".//h1")):null,oldal.VeglegesUrl,oldal.Idopont,r.OuterHtml){NyilvanosBruttoAr=bruttoNode is {Length:>=2}?Ar(Szoveg(bruttoNode[1])):null});}
        foreach(var a in main.Descendants("a")){
            // A pager anchor is recognised by rel next or prev, or by a pagination, pager or
            // lapozas ancestor.
            var rel=a.GetAttributeValue("rel",""); var paginator=rel.Split(' ').Any(x=>x is "next" or "prev")||a.Ancestors().Any(n=>VanOsztaly(n,"pagination")||VanOsztaly(n,"pager")||VanOsztaly(n,"lapozas"));
            // Disabled pager entries are skipped silently, while an active pager that cannot be
            // followed is reported below.
            if(paginator&&a.AncestorsAndSelf().Any(n=>VanOsztaly(n,"disabled")||n.GetAttributeValue("aria-disabled","")=="true"))continue;
            if(!Link(oldal.VeglegesUrl,a.GetAttributeValue("href",""),out var url)){if(paginator)HibaRogzit("IsmeretlenLapozas","Az aktív lapozó nem követhető nyilvános LORRITRA GET-hivatkozásként.");continue;}
            if(paginator&&url==oldal.VeglegesUrl){HibaRogzit("IsmeretlenLapozas","Az aktív lapozó csak a jelenlegi oldalra vagy egy JavaScript által kezelt fragmentre mutat.");continue;}
            // Pager links take the current page kind instead of the path-based guess, and links of
            // kind Ismeretlen are dropped.
            var ht=Cimez(url); if(paginator)ht=tipus;if(ht!=LorritraOldalTipus.Ismeretlen)links.Add(new(url,ht,ht==LorritraOldalTipus.Termek?Azonosito(a):null,UresNull(Szoveg(a.SelectSingleNode(".//h4")??a)))); }
        links.AddRange(items.Select(p=>new LorritraHivatkozas(p.TermekUrl,LorritraOldalTipus.Termek,p.BelsoId,p.Nev)));
        // Fires only for a Katalogus or Termek page with no items and no link other than the page
        // itself.
        if(tipus is LorritraOldalTipus.Katalogus or LorritraOldalTipus.Termek&&items.Count==0&&!links.Any(l=>l.Url!=oldal.VeglegesUrl))HibaRogzit("UresKatalogusVaz","Az ismert katalógusváz nem tartalmaz feldolgozható terméket vagy további katalógushivatkozást.");
        // Data attributes or fetch, ajax or getJSON calls mean content may load separately. One
        // known ajax call is removed from the script text first, so that call alone does not raise
        // the warning.
        if(main.Descendants().Any(n=>n.Attributes.Any(a=>a.Name is "data-api" or "data-endpoint" or "data-next-page"))||doc.DocumentNode.Descendants("script").Any(n=>Regex.IsMatch(Regex.Replace(n.InnerText,@"\$\.ajax\(\{\s*url:\s*""https://kanokft.hu/controller/ajax/ajax_pendt\.php[^}]*\}\);","" ),@"(?:fetch\s*\(|\$\.(?:ajax|getJSON)\s*\()")))HibaRogzit("IsmeretlenBetoltes","A HTML külön adatbetöltést jelez; a teljesség nem igazolható.");
        // Deduplication keeps the first link for each absolute URI, kind and product id.
        return new(tipus,items,links.DistinctBy(l=>(l.Url.AbsoluteUri,l.Tipus,l.TermekId)).ToArray(),errors);}

    /// <summary>
    /// The entity-decoded href is resolved against the page URL. Any other scheme, host,
    /// non-default port or user info is rejected, and the fragment is cleared.
    /// </summary>
    internal static bool Link(Uri source,string? href,out Uri? url){url=null;if(string.IsNullOrWhiteSpace(href)||!Uri.TryCreate(source,HtmlEntity.DeEntitize(href),out var u))return false;if(u.Scheme!="https"||u.Host!="kanokft.hu"||!u.IsDefaultPort||u.UserInfo.Length!=0)return false;url=new UriBuilder(u){Fragment=""}.Uri;return true;}
    /// <summary>
    /// The second path segment must start with "termekek-", and a count of 2, 3 or 4 segments maps
    /// to Katalogus, Kategoria or Termek. For example /a/termekek-x/b/c has four segments and gives
    /// Termek.
    /// </summary>
    internal static LorritraOldalTipus Cimez(Uri url){var s=url.AbsolutePath.Split('/',StringSplitOptions.RemoveEmptyEntries);if(s.Length<2||!s[1].StartsWith("termekek-",StringComparison.Ordinal))return LorritraOldalTipus.Ismeretlen;return s.Length switch{2=>LorritraOldalTipus.Katalogus,3=>LorritraOldalTipus.Kategoria,4=>LorritraOldalTipus.Termek,_=>LorritraOldalTipus.Ismeretlen};}
    private static bool VanOsztaly(HtmlNode n,string name)=>n.GetAttributeValue("class","").Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries).Contains(name);
    private static IEnumerable<HtmlNode> Osztaly(HtmlNode n,string name)=>n.Descendants().Where(x=>VanOsztaly(x,name));
    private static string Szoveg(HtmlNode? n)=>Szoveg(n?.InnerText??"");
    private static string Szoveg(string s)=>Regex.Replace(HtmlEntity.DeEntitize(s),@"\s+"," ").Trim();
    private static string? UresNull(string s)=>string.IsNullOrWhiteSpace(s)?null:s.Trim();
    /// <summary>
    /// Spaces are removed and a comma becomes a point, so "1 234,5" parses as 1234.5. Signs and
    /// other separators fail and give null.
    /// </summary>
    private static decimal? Szam(string s)=>decimal.TryParse(s.Replace(" ","").Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var v)?v:null;
    /// <summary>
    /// Accepts text such as "12 990 Ft", giving 12990, and allows a trailing opening bracket as in
    /// "1 200 Ft (".
    /// </summary>
    private static decimal? Ar(string s){var m=Regex.Match(s,@"^([\d\s]+(?:[,.]\d+)?)\s*Ft(?:\s*\()?$");return m.Success?Szam(m.Groups[1].Value):null;}
    /// <summary>
    /// The first match in document order wins: a prod_sum_price or prod_sum_brprice id, or an input
    /// named volumen_ followed by digits. Only after that does it fall back to the number in an
    /// image file name such as "-123_4_x.jpg".
    /// </summary>
    private static string? Azonosito(HtmlNode row){foreach(var n in row.DescendantsAndSelf()){var m=Regex.Match(n.GetAttributeValue("id",""),@"^prod_sum_(?:br)?price_(\d+)$");if(m.Success)return m.Groups[1].Value;if(n.Name=="input"){m=Regex.Match(n.GetAttributeValue("name",""),@"^volumen_(\d+)$");if(m.Success)return m.Groups[1].Value;}}foreach(var i in row.Descendants("img")){var m=Regex.Match(i.GetAttributeValue("src",""),@"-(\d+)_\d+_[^/]+\.");if(m.Success)return m.Groups[1].Value;}return null;}
}
