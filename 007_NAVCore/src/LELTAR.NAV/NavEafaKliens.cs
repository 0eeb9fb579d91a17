/*
 * Client for the eÁFA analytics service. Each public method checks its inputs, builds a body of
 * elements in the API namespace and passes it to KuldAsync. KuldAsync wraps the body in a request
 * envelope from NavKeresXmlKeszito, posts it to the environment's base address plus the operation
 * name, and checks the response. The document list works in two steps: InditAsync starts a query
 * and returns its queryId, and EredmenyAsync later fetches that id, where PROCESSING means the
 * result is not ready yet. Failed responses and responses that break the expected shape both raise
 * NavEafaKivetel.
 */
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
namespace LELTAR.NAV;
/// <summary>eÁFA analitika indítása, lejekérdezése és adókód-lekérdezések.</summary>
public sealed class NavEafaKliens
{
    /// <summary>
    /// Largest allowed number of days between the start and end date, as counted in
    /// EllenorizIdoszak.
    /// </summary>
    public const int LegnagyobbNaptavolsag = 35;
    public static readonly XNamespace Api = "http://schemas.nav.gov.hu/EAR/2.0/api";
    private static readonly XNamespace Common = "http://schemas.nav.gov.hu/NTCA/1.0/common";
    public static readonly DateOnly LegkorabbiNap = new(2021, 1, 1);
    private readonly HttpClient http;
    private readonly NavHitelesitesiAdatok azonositas;
    private readonly NavSzoftverAdatok szoftver;
    private readonly NavKornyezet kornyezet;
    private readonly string cim;
    /// <summary>
    /// Picks the base address from the environment and throws for any other enum value. It also
    /// rejects a missing user, password or signing key, passes the tax number through
    /// NavHitelesitesiFajlTarolo.EllenorizAdoszamTorzsszamot, and requires a developer tax number.
    /// </summary>
    public NavEafaKliens(HttpClient http, NavKornyezet kornyezet, NavHitelesitesiAdatok azonositas, NavSzoftverAdatok szoftver)
    { this.http = http; this.azonositas = azonositas; this.szoftver = szoftver; this.kornyezet = kornyezet;
        cim = NavAlapCim.Cim(kornyezet switch { NavKornyezet.Teszt => "https://api-test.eafa.nav.gov.hu/analyticsService/v1/",
            NavKornyezet.Eles => "https://api.eafa.nav.gov.hu/analyticsService/v1/", _ => throw new ArgumentOutOfRangeException(nameof(kornyezet)) });
        if (string.IsNullOrWhiteSpace(azonositas.TechnicalUser) || string.IsNullOrWhiteSpace(azonositas.Password) || string.IsNullOrWhiteSpace(azonositas.SigningKey)) { throw new ArgumentException("Az eÁFA technikai felhasználója, jelszava és aláírókulcsa szükséges."); }
        NavHitelesitesiFajlTarolo.EllenorizAdoszamTorzsszamot(azonositas.TaxNumber);
        if (string.IsNullOrWhiteSpace(szoftver.FejlesztoAdoszam)) { throw new ArgumentException("Az eÁFA kéréshez szükséges a fejlesztői adószám."); } }

    public async Task<string> InditAsync(DateOnly kezdet, DateOnly veg, CancellationToken token)
    { EllenorizIdoszak(kezdet, veg);
        // The response must carry a non-empty queryId, otherwise a schema error is thrown.
        XElement valasz=await KuldAsync("queryDocumentList", token, Datum("taxpointDateFrom",kezdet),Datum("taxpointDateTo",veg)).ConfigureAwait(false);
        return Kotelezo(valasz,"queryId"); }
    public async Task<NavEafaListaValasz> EredmenyAsync(string azonosito, CancellationToken token)
    { XElement valasz=await KuldAsync("queryDocumentListResult",token,E("queryId",azonosito)).ConfigureAwait(false);
        // A response with no documentList whose children all sit in the common namespace counts as
        // a finished query with no items and no expiry. All is true on an empty sequence, so a
        // response with no children at all also lands here.
        XElement? lista=valasz.Element(Api+"documentList"); if(lista==null && valasz.Elements().All(x=>x.Name.Namespace==Common)) return new(true,null,Array.Empty<XElement>());
        return Lista(lista??throw SemaHiba("documentList")); }
    /// <summary>
    /// Direction is INBOUND or OUTBOUND. batchIndex is sent only when koteg has a value, and the
    /// validated supplier tax number only for inbound invoices. Item-line detail is always
    /// requested.
    /// </summary>
    public Task<XElement> SzamlaAdokodAsync(string szam,bool bejovo,int? koteg,string? kibocsato,CancellationToken token)
    {
        return KuldAsync("queryInvoiceTaxCode",token,
            E("invoiceNumberQuery",
                E("invoiceNumber", szam),
                E("invoiceDirection",bejovo?"INBOUND":"OUTBOUND"),
                koteg.HasValue?E("batchIndex",koteg.Value):null,
                bejovo?E("supplierTaxNumber",NavHitelesitesiFajlTarolo.EllenorizAdoszamTorzsszamot(kibocsato)):null),
            E("additionalInvoiceTaxCodeQueryParams",E("invoiceItemLine",true)));
    }
    public async Task<NavEafaVamOldal> VamKivonatAsync(DateOnly kezdet,DateOnly veg,int oldal,bool kepviselo,CancellationToken token)
    { EllenorizIdoszak(kezdet,veg);
        // Pages start at 1, and a smaller value throws before anything is sent.
        ArgumentOutOfRangeException.ThrowIfLessThan(oldal,1);
        XElement valasz=await KuldAsync("queryCustomsDeclarationDigest",token,E("page",oldal),E("declarationDirection",VamSzerep(kepviselo)),
            E("declarationQueryParams",E("mandatoryDeclarationQueryParams",Datum("declarationDateFrom",kezdet),Datum("declarationDateTo",veg)))).ConfigureAwait(false);
        // Both counters are required; a non-integer value makes XmlConvert throw FormatException
        // rather than a schema error.
        int aktualis=XmlConvert.ToInt32(Kotelezo(valasz,"currentPage")); int rendelkezesre=XmlConvert.ToInt32(Kotelezo(valasz,"availablePage"));
        XElement[] elemek=valasz.Elements(Api+"declarationDigest").ToArray();
        // availablePage may not be negative. With items, currentPage must equal the requested page
        // and not exceed availablePage. With no items, currentPage must be 0 or the requested
        // page. Example: a request for page 2 that gets currentPage 2, availablePage 1 and items
        // is rejected, while currentPage 0 with no items is accepted.
        if (rendelkezesre<0 || elemek.Length!=0 && (aktualis!=oldal || aktualis>rendelkezesre) || elemek.Length==0 && aktualis!=0 && aktualis!=oldal) throw SemaHiba("currentPage/availablePage");
        return new NavEafaVamOldal(aktualis,rendelkezesre,elemek); }
    public Task<XElement> VamAdokodAsync(string cdps,string? hatarozat,bool kepviselo,CancellationToken token)=>KuldAsync("queryCustomsDeclarationTaxCode",token,E("cdpsId",cdps),hatarozat==null?null:E("resolutionId",hatarozat),E("declarationDirection",VamSzerep(kepviselo)));
    public Task<XElement> AdokodKatalogusAsync(DateOnly nap,CancellationToken token)=>KuldAsync("queryTaxCodeCatalog",token,Datum("taxpointDate",nap));

    private async Task<XElement> KuldAsync(string muvelet,CancellationToken token,params XElement?[] torzs)
    { token.ThrowIfCancellationRequested(); string lokalis=char.ToUpperInvariant(muvelet[0])+muvelet[1..];
        // A dashless GUID has 32 hex characters, and the first 30 become the request id that ties
        // both trace lines to any exception message.
        string id=Guid.NewGuid().ToString("N")[..30]; DateTime most=DateTime.UtcNow;
        XDocument keres=NavKeresXmlKeszito.Keszit(Api,"1.0",lokalis+"Request",most,id,azonositas,szoftver,null,torzs);
        Trace.TraceInformation($"eÁFA {most:O} {kornyezet} {muvelet} {id} KÉRÉS");
        NavHttpValasz valasz=await NavHttpKuldo.KuldAsync(http,cim+muvelet,keres,token).ConfigureAwait(false);
        // Unparseable XML on a failed HTTP response is ignored so the HTTP error below is
        // reported; on a successful response it becomes a schema error.
        XElement? gyoker=null; try{ gyoker=NavValaszFeldolgozo.OlvasXml(valasz.ValaszSzoveg).Root; }catch(XmlException)when(!valasz.Sikeres){} catch(XmlException){throw SemaHiba(lokalis+"Response");}
        XElement? eredmenyElem=gyoker?.Element(Common+"result"); string? funkció=(string?)eredmenyElem?.Element(Common+"funcCode"); string? eredmenyKod=(string?)eredmenyElem?.Element(Common+"errorCode");
        // The error code goes into the log and the exception message, so it is dropped unless it
        // is at most 100 ASCII letters, digits or underscores.
        if(eredmenyKod!=null && (eredmenyKod.Length>100 || !eredmenyKod.All(c=>char.IsAsciiLetterOrDigit(c)||c=='_'))) eredmenyKod=null;
        string naplóFunkció=funkció is "OK" or "WARN" or "ERROR"?funkció:"ISMERETLEN";
        Trace.TraceInformation($"eÁFA {DateTime.UtcNow:O} {kornyezet} {muvelet} {id} HTTP {(int)valasz.StatusCode} {naplóFunkció} {eredmenyKod}");
        // An HTTP failure or funcCode ERROR raises NavEafaKivetel carrying the status code, the
        // checked error code and the RetryAfter value.
        if(!valasz.Sikeres || funkció=="ERROR") throw new NavEafaKivetel($"eÁFA {muvelet}.{(valasz.Sikeres?"":$" HTTP {(int)valasz.StatusCode}.")} {eredmenyKod??"Sikertelen NAV-válasz."} Kérés: {id}",valasz.StatusCode,eredmenyKod){RetryAfter=valasz.RetryAfter};
        // The call succeeds only if the root is the matching Response element and funcCode is OK
        // or WARN. A missing root or result element ends here as a schema error.
        if(gyoker?.Name!= Api+(lokalis+"Response") || funkció is not ("OK" or "WARN")) throw SemaHiba(lokalis+"Response");
        return gyoker; }
    private static NavEafaListaValasz Lista(XElement lista)
    {
        bool kesz=Kotelezo(lista,"queryResultStatus") switch { "DONE"=>true, "PROCESSING"=>false, _=>throw SemaHiba("queryResultStatus")};
        // Any child outside the API namespace or the six expected names rejects the whole list.
        if(lista.Elements().Any(x=>x.Name.Namespace!=Api || x.Name.LocalName is not ("queryResultStatus" or "queryResultAvailableFrom" or "queryResultAvailableTo" or "invoiceDigest" or "cashRegisterDigest" or "declarationDigest"))) throw SemaHiba("documentList tartalma");
        XElement[] elemek=lista.Elements().Where(x=>x.Name.LocalName is "invoiceDigest" or "cashRegisterDigest" or "declarationDigest").ToArray();
        // A query still PROCESSING must not deliver items.
        if(!kesz && elemek.Length!=0) throw SemaHiba("PROCESSING");
        string? elerheto=(string?)lista.Element(Api+"queryResultAvailableTo");
        DateTimeOffset? eddig=null;
        if(elerheto!=null)
        {
            // The expiry must end in Z and is parsed with the invariant culture as universal time.
            if (!elerheto.EndsWith('Z') || !DateTimeOffset.TryParse(elerheto,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out DateTimeOffset idő)) 
                throw SemaHiba("queryResultAvailableTo");
            eddig=idő;
        }
        
        return new NavEafaListaValasz(kesz,eddig,elemek);
    }
    private static string VamSzerep(bool kepviselo)=>kepviselo?"INDIRECT_REPRESENTATIVE":"IMPORTER";
    private static XElement Datum(string nev,DateOnly datum)=>E(nev,datum.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));
    /// <summary>
    /// Null contents are skipped by the XElement constructor, which is how optional elements are
    /// left out.
    /// </summary>
    private static XElement E(string nev,params object?[] ertek)=>new(Api+nev,ertek);
    /// <summary>
    /// A missing element and an empty one are both schema errors.
    /// </summary>
    private static string Kotelezo(XElement elem,string nev) => (string?)elem.Element(Api+nev) is { Length:>0 } ertek ? ertek : throw SemaHiba(nev);
    private static NavEafaKivetel SemaHiba(string hely)=>new("Érvénytelen eÁFA 2.0 válasz ("+hely+")."); 
    /// <summary>
    /// Days are counted by DayNumber: a start and end 35 days apart pass, and 36 apart throw. A
    /// start before LegkorabbiNap or an end before the start also throws.
    /// </summary>
    private static void EllenorizIdoszak(DateOnly kezdet,DateOnly veg) { if(kezdet<LegkorabbiNap || veg<kezdet || veg.DayNumber-kezdet.DayNumber>LegnagyobbNaptavolsag) throw new ArgumentOutOfRangeException(nameof(veg),"Az eÁFA dátumok között legfeljebb 35 nap lehet."); }
}
