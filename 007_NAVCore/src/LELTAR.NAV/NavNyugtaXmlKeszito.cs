/*
 * Builds request XML strings for the receipt interface and checks its responses. Each public
 * builder validates its inputs against fixed patterns and limits and throws ArgumentException on
 * the first failure. It then creates a root through Alap, directly for the auth token request and
 * through Muvelet for every other operation, which also demands a UUID request id. Finally it adds
 * the operation's elements and serialises the result unformatted with Xml. Create and Modify share
 * OsszesitesEllenorzes for validation and Adatok for the currency, category and total block.
 * ValaszBetoltes parses a response with DTDs prohibited and confirms its root, namespace and
 * echoed request id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace LELTAR.NAV
{
    /// <summary>NAV Online Nyugta XML-építő.</summary>
    public static class NavNyugtaXmlKeszito
    {
        /// <summary>
        /// Serves both as the ReceiptListRequest page size and as the maximum length of the login,
        /// serial number, category and receipt id text fields.
        /// </summary>
        internal const int OldalMeret=50;
        /// <summary>
        /// R is the default namespace of every request root built by Alap; the others qualify the
        /// context, auth, paging and nil elements.
        /// </summary>
        internal static readonly XNamespace R="http://schemas.nav.gov.hu/NTCA/1.0/receipt",S="http://schemas.nav.gov.hu/NTCA/2.0/common/service",
            A="http://schemas.nav.gov.hu/NTCA/2.0/common/authservice",P="http://schemas.nav.gov.hu/NTCA/2.0/common/paging",
            Xsi="http://www.w3.org/2001/XMLSchema-instance";
        static readonly CultureInfo Invariant=CultureInfo.InvariantCulture;
        /// <summary>A kérések és válaszok kódolása: BOM nélküli UTF-8.</summary>
        internal static readonly System.Text.Encoding Nyelv=new System.Text.UTF8Encoding(false);

        /// <summary>
        /// Maps the environment to its endpoint base before passing it to NavAlapCim.Cim; any value
        /// other than Teszt or Eles throws ArgumentOutOfRangeException.
        /// </summary>
        public static Uri AlapCim(NavNyugtaKornyezet kornyezet)=>NavAlapCim.Cim(kornyezet switch
        {
            NavNyugtaKornyezet.Teszt=>new Uri("https://bv-receipt-if.enyugta.nav.gov.hu/v1/"),
            NavNyugtaKornyezet.Eles=>new Uri("https://receipt-if.enyugta.nav.gov.hu/v1/"),
            _=>throw new ArgumentOutOfRangeException(nameof(kornyezet))
        });

        /// <summary>
        /// 15 random bytes become 30 uppercase hex characters, which exactly fills the 1–30
        /// character pattern that Auth enforces on its id.
        /// </summary>
        public static string UjKeresAzonosito()=>Convert.ToHexString(RandomNumberGenerator.GetBytes(15));
        /// <summary>
        /// Operation requests, through Muvelet, accept only this hyphenated D-format GUID and not
        /// the hex id above.
        /// </summary>
        public static string UjMuveletAzonosito()=>Guid.NewGuid().ToString("D",Invariant);
        /// <summary>
        /// The signature is the SHA3-512 hex of the id, the time converted to UTC as 14 digits
        /// without separators, and the signing key, concatenated in that order. Auth passes the
        /// same id and time that it writes into the context, so the two stay consistent.
        /// </summary>
        public static string Alairas(string id,DateTimeOffset ido,string kulcs)=>
            NavKriptografia.Sha3_512Hex(id+ido.UtcDateTime.ToString("yyyyMMddHHmmss",Invariant)+kulcs);

        public static string Auth(NavNyugtaHitelesites adat,string id,DateTimeOffset ido)
        {
            // The login must be non-blank and at most OldalMeret characters; the tax number must
            // be exactly eight digits.
            ArgumentNullException.ThrowIfNull(adat);AdoszamEllenorzes(adat.Adoszam);Szoveg(adat.Login,OldalMeret);
            if(String.IsNullOrEmpty(adat.Jelszo)||String.IsNullOrEmpty(adat.AlairoKulcs))
                throw new ArgumentException("Hiányzó NAV hitelesítés.");
            Minta(id,"[+a-zA-Z0-9_]{1,30}");
            // Uses Alap rather than Muvelet, because this id follows the hex pattern checked above
            // instead of a GUID.
            var x=Alap("AuthTokenRequest",id,ido);
            // The password is sent only as its SHA-512 hex hash, and the signature binds the id
            // and timestamp to the signing key.
            x.Add(new XElement(A+"auth",new XElement(A+"login",adat.Login),
                new XElement(A+"passwordHash",new XAttribute("cryptoType","SHA-512"),NavKriptografia.Sha512Hex(adat.Jelszo)),
                new XElement(A+"taxNumber",adat.Adoszam),
                new XElement(A+"requestSignature",new XAttribute("cryptoType","SHA3-512"),Alairas(id,ido,adat.AlairoKulcs))),
                new XElement(A+"requestVersion","1.0"),new XElement(A+"headerVersion","1.0"));
            return Xml(x);
        }

        public static string Create(NavNyugtaOsszesites adat,string id,DateTimeOffset ido)
        {
            // Validation runs in full before any XML is built, so an invalid summary produces no
            // partial output.
            OsszesitesEllenorzes(adat);
            var x=Muvelet("CreateReceiptRequest",id,ido);
            // Only Create sends a serialNumber; Modify instead leads with the receipt id. Both
            // then append the same body through Adatok.
            x.Add(new XElement(R+"taxPayerId",adat.Adoszam),Szoftver(adat.SzoftverNev),
                new XElement(R+"applicableDate",Datum(adat.Nap)),new XElement(R+"serialNumber",adat.KezdoSorszam));
            Adatok(x,adat);
            return Xml(x);
        }

        public static string Modify(NavNyugtaOsszesites adat,string navId,string id,DateTimeOffset ido)
        {
            // The receipt id must belong to this summary's tax number, which AzonositoEllenorzes
            // checks by prefix.
            OsszesitesEllenorzes(adat);AzonositoEllenorzes(navId,adat.Adoszam);
            var x=Muvelet("ModifyReceiptRequest",id,ido);
            x.Add(new XElement(R+"id",navId),new XElement(R+"taxPayerId",adat.Adoszam),
                Szoftver(adat.SzoftverNev),new XElement(R+"applicableDate",Datum(adat.Nap)));
            Adatok(x,adat);
            return Xml(x);
        }

        /// <summary>
        /// Invalidate and Detail differ only in root name; both carry just the receipt id and the
        /// tax number.
        /// </summary>
        public static string Invalidate(string adoszam,string navId,string id,DateTimeOffset ido)
            =>IdKeres("InvalidateReceiptRequest",adoszam,navId,id,ido);

        public static string Detail(string adoszam,string navId,string id,DateTimeOffset ido)
            =>IdKeres("ReceiptDetailRequest",adoszam,navId,id,ido);

        public static string List(string adoszam,DateOnly tol,DateOnly ig,int oldal,string id,DateTimeOffset ido)
        {
            AdoszamEllenorzes(adoszam);
            // A single-day range, where tol equals ig, is allowed; pages are 1-based, so zero or
            // negative pages throw.
            if(tol>ig||oldal<1)throw new ArgumentException("Hibás NAV nyugta lekérdezési tartomány.");
            var x=Muvelet("ReceiptListRequest",id,ido);
            // Results are requested in pages of OldalMeret, ordered by ID ascending, within the
            // given date range.
            x.Add(new XElement(R+"paging",new XElement(P+"pageSize",OldalMeret),new XElement(P+"page",oldal)),
                new XElement(R+"ordering",new XElement(R+"property","ID"),new XElement(R+"direction","ASC")),
                new XElement(R+"taxPayerId",adoszam),new XElement(R+"from",Datum(tol)),new XElement(R+"to",Datum(ig)));
            return Xml(x);
        }

        public static string SoftwareList(string adoszam,string id,DateTimeOffset ido)
        {
            AdoszamEllenorzes(adoszam);var x=Muvelet("IssuingSoftwareListRequest",id,ido);
            x.Add(new XElement(R+"taxPayerId",adoszam));return Xml(x);
        }

        public static string SoftwareCreate(string adoszam,string nev,string id,DateTimeOffset ido)
        {
            AdoszamEllenorzes(adoszam);SzoftverEllenorzes(nev);
            var x=Muvelet("CreateIssuingSoftwareRequest",id,ido);
            x.Add(new XElement(R+"taxPayerId",adoszam),new XElement(R+"name",nev));return Xml(x);
        }

        /// <summary>
        /// Needs no tax number or body, only the common context.
        /// </summary>
        public static string VatCategories(string id,DateTimeOffset ido)=>Xml(Muvelet("VatCategoryRequest",id,ido));

        /// <summary>
        /// Exactly eight digits: 12345678 passes, while 1234567 or 1234567A throw.
        /// </summary>
        internal static void AdoszamEllenorzes(string value)=>Minta(value,"[0-9]{8}");
        internal static void AzonositoEllenorzes(string value,string adoszam)
        {
            // The format is eight digits, an underscore, eight digits, an underscore, then one or
            // more digits, at most OldalMeret characters in all.
            Szoveg(value,OldalMeret);Minta(value,"[0-9]{8}_[0-9]{8}_[0-9]+");
            // With tax number 12345678, the id 12345678_00000001_7 passes, while
            // 87654321_00000001_7 throws even though it matches the pattern.
            if(!value.StartsWith(adoszam+"_",StringComparison.Ordinal))throw new ArgumentException("A NAV nyugtaazonosító más adózóhoz tartozik.");
        }
        internal static void SzoftverEllenorzes(string value)
        {
            // Allows up to 100 characters of letters, including Hungarian accented ones, digits,
            // whitespace and . - @ + _. Szoveg rejects a blank name before the pattern's * could
            // accept an empty one.
            Szoveg(value,100);Minta(value,"[A-ZÁÉÍÓÖŐÚÜŰa-záéíóöőúüű0-9.\\s\\-@+_]*");
        }
        internal static void OsszesitesEllenorzes(NavNyugtaOsszesites adat)
        {
            ArgumentNullException.ThrowIfNull(adat);AdoszamEllenorzes(adat.Adoszam);SzoftverEllenorzes(adat.SzoftverNev);
            Szoveg(adat.KezdoSorszam,OldalMeret);Minta(adat.KezdoSorszam,"[A-Za-z0-9-]+");
            Minta(adat.Penznem,"[A-Z]{3}");
            // HUF allows a null rate or exactly 1; every other currency requires a rate, so EUR
            // with a null rate throws.
            if(adat.Penznem=="HUF"?adat.Arfolyam is {} h && h!=1:adat.Arfolyam==null)
                throw new ArgumentException("HUF esetén az árfolyam NULL vagy 1, más pénznemnél kötelező.");
            // Any given rate must lie in 1..1000 with at most four decimals: 385.1234 passes,
            // while 385.12345 and 0.5 throw.
            if(adat.Arfolyam is {} e && (e<1||e>1000||decimal.Round(e,4)!=e))
                throw new ArgumentException("Hibás NAV árfolyam.");
            // The total may be negative within the limit; only the per-category sale amounts are
            // barred from being negative below.
            OsszegEllenorzes(adat.Vegosszeg,9999999999999999999.99m);
            DarabEllenorzes(adat.ErtekesitesDarab);DarabEllenorzes(adat.ModositasDarab);
            // At least one VAT category is required, and Adatok relies on this list being
            // non-null.
            if(adat.AfaOsszegek==null||adat.AfaOsszegek.Count==0)throw new ArgumentException("Hiányzó NAV adókategória-összesítés.");
            var kategoriak=new HashSet<string>(StringComparer.Ordinal);
            foreach(var afa in adat.AfaOsszegek)
            {
                ArgumentNullException.ThrowIfNull(afa);Szoveg(afa.Kategoria,OldalMeret);
                Minta(afa.Kategoria,"[A-Za-z0-9áéíóöőúüűÁÉÍÓÖŐÚÜŰ% ]*");
                // Category names are compared ordinally, so '27%' and '27 %' count as distinct,
                // while an exact repeat throws.
                if(!kategoriak.Add(afa.Kategoria))throw new ArgumentException("Ismétlődő NAV adókategória.");
                OsszegEllenorzes(afa.ErtekesitesBrutto,999999999.99m);OsszegEllenorzes(afa.ModositasBrutto,999999999.99m);
                if(afa.ErtekesitesBrutto<0)throw new ArgumentException("Negatív értékesítési bruttó.");
            }
        }
        internal static void OsszegEllenorzes(decimal value,decimal limit)
        {
            // Rejects values outside ±limit and any value with more than two decimals: 12.34
            // passes, while 12.345 throws because rounding changes it.
            if(value<-limit||value>limit||decimal.Round(value,2)!=value)
                throw new ArgumentException("A NAV pénzösszeg kívül esik az XSD értékkészletén.");
        }
        /// <summary>
        /// Document counts must be within 0..9999999.
        /// </summary>
        internal static void DarabEllenorzes(int value) { if(value<0||value>9999999) throw new ArgumentException("Hibás NAV bizonylatdarabszám."); }
        /// <summary>
        /// Null, empty and whitespace-only text all count as missing.
        /// </summary>
        static void Szoveg(string value,int max) { if(String.IsNullOrWhiteSpace(value)||value.Length>max) throw new ArgumentException("Hiányzó vagy túl hosszú NAV szövegmező."); }
        static void Minta(string value,string pattern)
        {
            // The pattern is wrapped in \A(?:...)\z, so it must match the whole string; a null
            // value throws like a mismatch.
            if(value==null||!Regex.IsMatch(value,"\\A(?:"+pattern+")\\z",RegexOptions.CultureInvariant))
                throw new ArgumentException("A NAV mező nem felel meg az XSD formátumának.");
        }
        /// <summary>
        /// Rejects any id that is not a hyphenated D-format GUID, such as the hex id from
        /// UjKeresAzonosito, before building the shared root.
        /// </summary>
        static XElement Muvelet(string nev,string id,DateTimeOffset ido) { Guid g;if(!Guid.TryParseExact(id,"D",out g))throw new ArgumentException("A NAV művelet kérésazonosítója UUID."); return Alap(nev,id,ido); }
        /// <summary>
        /// Every request starts with the receipt-namespace root and a common context holding the
        /// request id and a UTC timestamp with milliseconds and a Z suffix.
        /// </summary>
        static XElement Alap(string nev,string id,DateTimeOffset ido)
            =>new XElement(R+nev,new XAttribute("xmlns",R.NamespaceName),new XAttribute(XNamespace.Xmlns+"s",S.NamespaceName),
                new XElement(S+"context",new XElement(S+"requestId",id),new XElement(S+"timestamp",ido.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",Invariant))));
        static XElement Szoftver(string nev)=>new XElement(R+"issuingSoftware",new XElement(R+"name",nev));
        static string IdKeres(string nev,string adoszam,string navId,string id,DateTimeOffset ido)
        {AdoszamEllenorzes(adoszam);AzonositoEllenorzes(navId,adoszam);var x=Muvelet(nev,id,ido);x.Add(new XElement(R+"id",navId),new XElement(R+"taxPayerId",adoszam));return Xml(x);}
        static void Adatok(XElement root,NavNyugtaOsszesites adat)
            =>root.Add(new XElement(R+"currency",adat.Penznem),new XElement(R+"exchangeRate",adat.Arfolyam is {} a?
                    (object)a.ToString(Invariant):new XAttribute(Xsi+"nil","true")),
                new XElement(R+"vatCategoryItems",adat.AfaOsszegek.Select(x=>new XElement(R+"vatCategory",
                    new XElement(R+"vat",x.Kategoria),new XElement(R+"saleDocument",Penz(x.ErtekesitesBrutto)),
                    new XElement(R+"modifyingDocument",Penz(x.ModositasBrutto))))),
                new XElement(R+"total",Penz(adat.Vegosszeg)),new XElement(R+"numberOfSaleDocument",adat.ErtekesitesDarab),
                new XElement(R+"numberOfModifyingDocument",adat.ModositasDarab));
        /// <summary>
        /// Writes two fixed decimals with a dot, so 1500 becomes 1500.00; validation has already
        /// ruled out a third decimal.
        /// </summary>
        static string Penz(decimal value)=>value.ToString("0.00",Invariant);
        static string Datum(DateOnly value)=>value.ToString("yyyy-MM-dd",Invariant);
        /// <summary>
        /// No indentation or line breaks are added, so the returned string is the compact payload.
        /// </summary>
        static string Xml(XElement root)=>root.ToString(SaveOptions.DisableFormatting);

        /// <summary>A nyugta-válasz gyökere: a várt nevű válasz vagy hibaválasz (error elemmel), a kérés requestId-jával.</summary>
        internal static XElement ValaszBetoltes(byte[] adat,string id,string valaszNev,bool modositas)
        {
            XDocument doc;
            try
            {
                // DTD processing is prohibited and no resolver is set, so entity declarations are
                // refused and nothing external is fetched. Malformed XML becomes a
                // NavNyugtaProtokollException carrying the modositas flag.
                using var olvaso=System.Xml.XmlReader.Create(new System.IO.MemoryStream(adat),
                    new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null});
                doc=XDocument.Load(olvaso);
            }
            catch(System.Xml.XmlException){throw new NavNyugtaProtokollException("Érvénytelen NAV nyugta XML-válasz.",modositas);}
            var root=doc.Root;
            // The root must be in the receipt namespace and either have the expected response name
            // or contain an error element, so an error response under another name still reaches
            // the caller.
            if(root==null||root.Name.Namespace!=R||(root.Name.LocalName!=valaszNev&&root.Element(R+"error")==null))
                throw new NavNyugtaProtokollException("Érvénytelen NAV nyugta XML-válasz.",modositas);
            var valaszId=root.Element(S+"context")?.Element(S+"requestId")?.Value;
            // A response with no context requestId is accepted; only a present but different id
            // throws.
            if(valaszId!=null&&valaszId!=id)
                throw new NavNyugtaProtokollException("A NAV nyugta válasza más kéréshez tartozik.",modositas);
            return root;
        }
    }
}
