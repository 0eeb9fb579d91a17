/*
 * Imitates the invoice service in memory. Kezel parses the body and requires a root named after
 * the path segment plus Request. It then advances pending operations, dispatches by operation
 * name, and turns any NavCsereHiba into a GeneralErrorResponse. Hitelesit checks login, tax
 * number, password hash and a SHA3 signature, and rejects a requestId reused by the same tax
 * number. Manage calls store transactions of RECEIVED operations, which Elorehalad later turns
 * into stored invoices or aborts. Queries see only accepted, unannulled invoices.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using static NavCsere.NavCsereKozos;

namespace NavCsere;

/// <summary>Online Számla v3 (invoiceService/v3): token, beküldés, érvénytelenítés, lekérdezések, memóriában.</summary>
public sealed class OnlineSzamlaSzolgaltatas
{
    internal static readonly XNamespace Api = "http://schemas.nav.gov.hu/OSA/3.0/api";
    internal static readonly XNamespace Common = "http://schemas.nav.gov.hu/NTCA/1.0/common";
    internal static readonly XNamespace Base = "http://schemas.nav.gov.hu/OSA/3.0/base";
    private const int OldalMeret = 100;
    /// <summary>
    /// Processing is simulated. A RECEIVED operation jumps straight to DONE or ABORTED after the
    /// first status query or 10 seconds after filing. The real service also passes through
    /// PROCESSING and SAVED, at its own pace.
    /// </summary>
    private static readonly TimeSpan FeldolgozasiIdo = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan TokenErvenyesseg = TimeSpan.FromMinutes(5);

    private readonly NavCsereAdatok adatok;
    private readonly Dictionary<string, (string Login, DateTime Lejar)> tokenek = new(StringComparer.Ordinal);
    private readonly List<Tranzakcio> tranzakciok = [];
    private readonly HashSet<string> keresAzonositok = new(StringComparer.Ordinal);

    public OnlineSzamlaSzolgaltatas(NavCsereAdatok adatok) => this.adatok = adatok;

    /// <summary>A feldolgozott (DONE), technikailag nem érvénytelenített számlák.</summary>
    internal IEnumerable<TaroltSzamla> ElfogadottSzamlak(DateTime most)
    {
        Elorehalad(most);
        return tranzakciok.SelectMany(t => t.Muveletek).Where(m => m.Szamla is { Ervenytelenitve: false })
            .Select(m => m.Szamla!);
    }

    public NavCsereValasz Kezel(string muvelet, string torzs)
    {
        XElement? gyoker = null;
        try
        {
            try { gyoker = XDocument.Parse(torzs).Root; }
            catch (XmlException) { throw new NavCsereHiba("INVALID_REQUEST", "A kérés nem értelmezhető XML."); }
            // Only the root element name is checked here. The real service validates every request
            // against its XML schemas, so content this stub accepts may be rejected there.
            if (gyoker is null || muvelet.Length == 0
                || gyoker.Name.LocalName != char.ToUpperInvariant(muvelet[0]) + muvelet[1..] + "Request")
                throw new NavCsereHiba("INVALID_REQUEST", "A kérés gyökéreleme nem a(z) " + muvelet + " művelethez tartozik.");
            DateTime most = DateTime.UtcNow;
            Elorehalad(most);
            return muvelet switch
            {
                "tokenExchange" => TokenExchange(gyoker, most),
                "manageInvoice" => Manage(gyoker, most, false),
                "manageAnnulment" => Manage(gyoker, most, true),
                "queryTransactionStatus" => QueryTransactionStatus(gyoker),
                "queryTransactionList" => QueryTransactionList(gyoker),
                "queryInvoiceDigest" => QueryInvoiceDigest(gyoker, most),
                "queryInvoiceData" => QueryInvoiceData(gyoker, most),
                "queryTaxpayer" => QueryTaxpayer(gyoker, most),
                _ => throw new NavCsereHiba("OPERATION_NOT_FOUND", "Ismeretlen művelet: " + muvelet, 404)
            };
        }
        catch (NavCsereHiba h)
        {
            return HibaValasz(Api, "GeneralErrorResponse", gyoker, h);
        }
    }

    // ---- közös: hitelesítés, válaszkeret ----

    /// <summary>Ellenőrzi a felhasználót, a jelszó-hash-t és a kérés aláírását, ahogy a kliens számolja.</summary>
    internal TechnikaiFelhasznalo Hitelesit(XElement gyoker, string? reszHash)
    {
        string requestId = Ertek(gyoker, "header", "requestId");
        string idobelyeg = Ertek(gyoker, "header", "timestamp");
        XElement? user = Elem(gyoker, "user");
        if (requestId.Length == 0 || idobelyeg.Length == 0 || user is null)
            throw new NavCsereHiba("INVALID_REQUEST", "Hiányzó header vagy user elem.");
        DateTime ido;
        try { ido = IdoOlvas(idobelyeg); }
        catch (FormatException) { throw new NavCsereHiba("INVALID_REQUEST", "Hibás timestamp."); }
        TechnikaiFelhasznalo? f = adatok.TechnikaiFelhasznalok.FirstOrDefault(x => x.Login == Ertek(user, "login"));
        if (f is null || Ertek(user, "taxNumber") != f.Adoszam
            || !Egyezik(Ertek(user, "passwordHash"), Sha512Hex(f.Jelszo)))
            throw new NavCsereHiba("INVALID_SECURITY_USER", "Helytelen authentikációs adatok.");
        string vart = Sha3Hex(requestId + ido.ToString("yyyyMMddHHmmss", Inv) + f.AlairoKulcs + (reszHash ?? ""));
        if (!Egyezik(Ertek(user, "requestSignature"), vart))
            throw new NavCsereHiba("INVALID_REQUEST_SIGNATURE", "A kérés aláírása nem megfelelő.");
        if (!keresAzonositok.Add(f.Adoszam + "/" + requestId))
            throw new NavCsereHiba("INVALID_REQUEST", "A requestId nem egyedi: " + requestId);
        return f;
    }

    internal static XElement Fej(XElement? keres) => new(Common + "header",
        new XElement(Common + "requestId", Ertek(keres, "header", "requestId")),
        new XElement(Common + "timestamp", Ido(DateTime.UtcNow)),
        new XElement(Common + "requestVersion", Ertek(keres, "header", "requestVersion") is { Length: > 0 } v ? v : "3.0"),
        new XElement(Common + "headerVersion", "1.0"));

    internal static XElement? Szoftver(XNamespace ns, XElement? keres) => Elem(keres, "software") is { } s
        ? new XElement(ns + "software", s.Elements().Select(x => new XElement(ns + x.Name.LocalName, x.Value)))
        : null;

    internal static XElement Keret(XNamespace ns, string nev, XElement? keres, string funcCode, params object?[] tartalom) =>
        new(ns + nev,
            new XAttribute(XNamespace.Xmlns + "common", Common),
            new XAttribute(XNamespace.Xmlns + "base", Base),
            Fej(keres),
            new XElement(Common + "result", new XElement(Common + "funcCode", funcCode), tartalom.OfType<XElement>()
                .Where(x => x.Name.Namespace == Common && x.Name.LocalName is "errorCode" or "message")),
            Szoftver(ns, keres),
            tartalom.Where(x => x is not XElement e || e.Name.Namespace != Common));

    internal static NavCsereValasz OkValasz(XNamespace ns, string nev, XElement keres, params object?[] tartalom) =>
        new(200, Keret(ns, nev, keres, "OK", tartalom).ToString(SaveOptions.DisableFormatting));

    internal static NavCsereValasz HibaValasz(XNamespace ns, string nev, XElement? keres, NavCsereHiba h) =>
        new(h.Statusz, Keret(ns, nev, keres, "ERROR",
            new XElement(Common + "errorCode", h.Kod), new XElement(Common + "message", h.Message))
            .ToString(SaveOptions.DisableFormatting));

    private static XElement E(string nev, params object?[] tartalom) => new(Api + nev, tartalom);

    // ---- műveletek ----

    private NavCsereValasz TokenExchange(XElement gyoker, DateTime most)
    {
        TechnikaiFelhasznalo f = Hitelesit(gyoker, null);
        string token = Guid.NewGuid().ToString("D") + VeletlenAzonosito(12);
        tokenek[token] = (f.Login, most + TokenErvenyesseg);
        return OkValasz(Api, "TokenExchangeResponse", gyoker,
            E("encodedExchangeToken", AesEcbTitkosit(token, f.Cserekulcs)),
            E("tokenValidityFrom", Ido(most)),
            E("tokenValidityTo", Ido(most + TokenErvenyesseg)));
    }

    private NavCsereValasz Manage(XElement gyoker, DateTime most, bool ervenytelenites)
    {
        string kontener = ervenytelenites ? "annulmentOperations" : "invoiceOperations";
        string muveletNev = ervenytelenites ? "annulmentOperation" : "invoiceOperation";
        string adatNev = ervenytelenites ? "invoiceAnnulment" : "invoiceData";
        XElement? muveletek = Elem(gyoker, kontener);
        bool tomoritett = Ertek(muveletek, "compressedContent") == "true";
        var lista = Elemek(muveletek, muveletNev)
            .Select(x => (Index: int.TryParse(Ertek(x, "index"), out int i) ? i : 0,
                Tipus: Ertek(x, muveletNev), Adat: Ertek(x, adatNev)))
            .OrderBy(x => x.Index).ToList();
        string reszHash = string.Concat(lista.Select(x => Sha3Hex(x.Tipus + x.Adat)));
        TechnikaiFelhasznalo f = Hitelesit(gyoker, reszHash);
        string token = Ertek(gyoker, "exchangeToken");
        if (!tokenek.TryGetValue(token, out var t) || t.Login != f.Login || t.Lejar < most)
            throw new NavCsereHiba("INVALID_EXCHANGE_TOKEN", "Érvénytelen vagy lejárt exchange token.");
        tokenek.Remove(token);
        if (lista.Count is < 1 or > 100 || lista.Select((x, i) => x.Index != i + 1).Any(x => x))
            throw new NavCsereHiba("INVALID_REQUEST", "A műveletek indexe 1-től folytonos kell legyen (legfeljebb 100).");
        if (lista.Any(x => x.Adat.Length == 0 || (ervenytelenites ? x.Tipus != "ANNUL"
                : x.Tipus is not ("CREATE" or "MODIFY" or "STORNO"))))
            throw new NavCsereHiba("INVALID_OPERATION", "Hibás művelettípus vagy üres adat.");
        var tranzakcio = new Tranzakcio(VeletlenAzonosito(16), f, most, ervenytelenites);
        foreach (var m in lista)
            tranzakcio.Muveletek.Add(new Muvelet(m.Index, m.Tipus, m.Adat, tomoritett));
        tranzakciok.Add(tranzakcio);
        return OkValasz(Api, ervenytelenites ? "ManageAnnulmentResponse" : "ManageInvoiceResponse", gyoker,
            E("transactionId", tranzakcio.Id));
    }

    private NavCsereValasz QueryTransactionStatus(XElement gyoker)
    {
        TechnikaiFelhasznalo f = Hitelesit(gyoker, null);
        string id = Ertek(gyoker, "transactionId");
        bool eredeti = Ertek(gyoker, "returnOriginalRequest") == "true";
        Tranzakcio? t = tranzakciok.FirstOrDefault(x => x.Id == id && x.Felhasznalo.Adoszam == f.Adoszam);
        if (t is null)
            return OkValasz(Api, "QueryTransactionStatusResponse", gyoker);
        var eredmenyek = t.Muveletek.Select(m => E("processingResult",
            E("index", m.Index),
            E("invoiceStatus", m.Allapot),
            m.Uzenetek.Where(u => u.Technikai).Select(u => E("technicalValidationMessages",
                new XElement(Common + "validationResultCode", u.Eredmeny),
                new XElement(Common + "validationErrorCode", u.Kod),
                new XElement(Common + "message", u.Szoveg))),
            m.Uzenetek.Where(u => !u.Technikai).Select(u => E("businessValidationMessages",
                E("validationResultCode", u.Eredmeny), E("validationErrorCode", u.Kod), E("message", u.Szoveg),
                u.Mezo is null ? null : E("pointer", E("tag", u.Mezo)))),
            E("compressedContentIndicator", m.Tomoritett ? "true" : "false"),
            eredeti ? E("originalRequest", m.AdatBase64) : null)).ToList();
        Muvelet? annul = t.Technikai ? t.Muveletek[0] : null;
        var valasz = OkValasz(Api, "QueryTransactionStatusResponse", gyoker,
            E("processingResults", eredmenyek, E("originalRequestVersion", "3.0"),
                annul is null ? null : E("annulmentData",
                    E("annulmentVerificationStatus", annul.Allapot switch
                    {
                        "DONE" => "VERIFICATION_DONE",
                        "ABORTED" => "VERIFICATION_REJECTED",
                        _ => "VERIFICATION_PENDING"
                    }),
                    annul.Allapot == "DONE" ? E("annulmentDecisionDate", Ido(annul.Feldolgozva)) : null,
                    annul.Allapot == "DONE" ? E("annulmentDecisionUser", t.Felhasznalo.Login) : null)));
        if (t.Muveletek.Any(m => m.Allapot == "RECEIVED"))
            t.Lekerdezve = true;
        return valasz;
    }

    private NavCsereValasz QueryTransactionList(XElement gyoker)
    {
        TechnikaiFelhasznalo f = Hitelesit(gyoker, null);
        int oldal = Oldal(gyoker);
        (DateTime tol, DateTime ig) = IdoAblak(Elem(gyoker, "insDate"));
        string allapotSzuro = Ertek(gyoker, "requestStatus");
        var lista = tranzakciok
            .Where(t => t.Felhasznalo.Adoszam == f.Adoszam && t.Iktatas >= tol && t.Iktatas <= ig)
            .Where(t => allapotSzuro.Length == 0 || t.KeresAllapot == allapotSzuro)
            .OrderBy(t => t.Iktatas).ToList();
        return OkValasz(Api, "QueryTransactionListResponse", gyoker, E("transactionListResult",
            E("currentPage", oldal), E("availablePage", (lista.Count + OldalMeret - 1) / OldalMeret),
            lista.Skip((oldal - 1) * OldalMeret).Take(OldalMeret).Select(t => E("transaction",
                E("transactionId", t.Id), E("requestStatus", t.KeresAllapot),
                E("technicalAnnulment", t.Technikai ? "true" : "false"), E("originalRequestVersion", "3.0"),
                E("itemCount", t.Muveletek.Count), E("insDate", Ido(t.Iktatas)),
                E("insCusUser", t.Felhasznalo.Login), E("source", "MGM")))));
    }

    private NavCsereValasz QueryInvoiceDigest(XElement gyoker, DateTime most)
    {
        TechnikaiFelhasznalo f = Hitelesit(gyoker, null);
        int oldal = Oldal(gyoker);
        bool bejovo = Ertek(gyoker, "invoiceDirection") switch
        {
            "INBOUND" => true,
            "OUTBOUND" => false,
            _ => throw new NavCsereHiba("INVALID_REQUEST", "Hibás invoiceDirection.")
        };
        XElement? parameterek = Elem(gyoker, "invoiceQueryParams");
        XElement? kotelezo = Elem(parameterek, "mandatoryQueryParams");
        Func<TaroltSzamla, bool> szuro;
        if (Elem(kotelezo, "invoiceIssueDate") is { } kelte)
        {
            DateOnly tol = Nap(Ertek(kelte, "dateFrom")), ig = Nap(Ertek(kelte, "dateTo"));
            szuro = s => s.Kelte >= tol && s.Kelte <= ig;
        }
        else if (Elem(kotelezo, "insDate") is { } iktatas)
        {
            (DateTime tol, DateTime ig) = IdoAblak(iktatas);
            szuro = s => s.Iktatas >= tol && s.Iktatas <= ig;
        }
        else if (Ertek(kotelezo, "originalInvoiceNumber") is { Length: > 0 } eredeti)
            szuro = s => s.EredetiSzamlaszam == eredeti;
        else
            throw new NavCsereHiba("INVALID_REQUEST", "Hiányzó kötelező lekérdezési paraméter.");
        XElement? tovabbi = Elem(parameterek, "additionalQueryParams");
        string partner = Ertek(tovabbi, "taxNumber"), kategoria = Ertek(tovabbi, "invoiceCategory");
        XElement? tranzakcioParam = Elem(parameterek, "transactionQueryParams");
        string tranzakcioSzuro = Ertek(tranzakcioParam, "transactionId");
        string muveletSzuro = Ertek(tranzakcioParam, "invoiceOperation");
        var lista = ElfogadottSzamlak(most)
            .Where(s => bejovo ? s.VevoAdoszam == f.Adoszam || s.VevoCsoporttag == f.Adoszam
                : s.SzallitoAdoszam == f.Adoszam || s.SzallitoCsoporttag == f.Adoszam)
            .Where(szuro)
            .Where(s => partner.Length == 0 || (bejovo ? s.SzallitoAdoszam : s.VevoAdoszam) == partner)
            .Where(s => kategoria.Length == 0 || s.Kategoria == kategoria)
            .Where(s => tranzakcioSzuro.Length == 0 || s.TransactionId == tranzakcioSzuro)
            .Where(s => muveletSzuro.Length == 0 || s.Muvelet == muveletSzuro)
            .OrderBy(s => s.Iktatas).ThenBy(s => s.Szamlaszam, StringComparer.Ordinal).ToList();
        return OkValasz(Api, "QueryInvoiceDigestResponse", gyoker, E("invoiceDigestResult",
            E("currentPage", oldal), E("availablePage", (lista.Count + OldalMeret - 1) / OldalMeret),
            lista.Skip((oldal - 1) * OldalMeret).Take(OldalMeret).Select(s => s.Kivonat(Api))));
    }

    private NavCsereValasz QueryInvoiceData(XElement gyoker, DateTime most)
    {
        TechnikaiFelhasznalo f = Hitelesit(gyoker, null);
        XElement? q = Elem(gyoker, "invoiceNumberQuery");
        string szam = Ertek(q, "invoiceNumber");
        string irany = Ertek(q, "invoiceDirection");
        string kibocsato = Ertek(q, "supplierTaxNumber");
        string koteg = Ertek(q, "batchIndex");
        // batchIndex is refused outright because this stub stores no batch invoices. The real
        // queryInvoiceData accepts batchIndex for batch invoice operations.
        if (szam.Length == 0 || irany is not ("INBOUND" or "OUTBOUND") || koteg.Length > 0)
            throw new NavCsereHiba("INVALID_REQUEST", "Hibás invoiceNumberQuery.");
        TaroltSzamla? s = ElfogadottSzamlak(most).Where(x => x.Szamlaszam == szam)
            .Where(x => irany == "OUTBOUND"
                ? x.SzallitoAdoszam == f.Adoszam || x.SzallitoCsoporttag == f.Adoszam
                : (x.VevoAdoszam == f.Adoszam || x.VevoCsoporttag == f.Adoszam)
                  && (kibocsato.Length == 0 || x.SzallitoAdoszam == kibocsato))
            .OrderBy(x => x.Iktatas).LastOrDefault();
        if (s is null)
            return OkValasz(Api, "QueryInvoiceDataResponse", gyoker);
        return OkValasz(Api, "QueryInvoiceDataResponse", gyoker, E("invoiceDataResult",
            E("invoiceData", s.Muvelet_.AdatBase64),
            E("auditData", E("insdate", Ido(s.Iktatas)), E("insCusUser", s.Tranzakcio.Felhasznalo.Login),
                E("source", "MGM"), E("transactionId", s.TransactionId), E("index", s.Muvelet_.Index),
                E("originalRequestVersion", "3.0")),
            E("compressedContentIndicator", s.Muvelet_.Tomoritett ? "true" : "false")));
    }

    private NavCsereValasz QueryTaxpayer(XElement gyoker, DateTime most)
    {
        Hitelesit(gyoker, null);
        string adoszam = Ertek(gyoker, "taxNumber");
        if (adoszam.Length != 8 || !adoszam.All(char.IsAsciiDigit))
            throw new NavCsereHiba("INVALID_REQUEST", "A taxNumber 8 számjegyű adószámtörzs.");
        Adozo? a = adatok.Adozok.FirstOrDefault(x => x.Adoszam == adoszam);
        if (a is null)
            return OkValasz(Api, "QueryTaxpayerResponse", gyoker, E("infoDate", Ido(most)), E("taxpayerValidity", "false"));
        return OkValasz(Api, "QueryTaxpayerResponse", gyoker,
            E("infoDate", Ido(most)),
            E("taxpayerValidity", a.Ervenyes ? "true" : "false"),
            E("taxpayerData",
                E("taxpayerName", a.Nev),
                a.RovidNev.Length > 0 ? E("taxpayerShortName", a.RovidNev) : null,
                E("taxNumberDetail", new XElement(Base + "taxpayerId", a.Adoszam),
                    a.AfaKod.Length > 0 ? new XElement(Base + "vatCode", a.AfaKod) : null,
                    a.MegyeKod.Length > 0 ? new XElement(Base + "countyCode", a.MegyeKod) : null),
                E("incorporation", a.Tipus),
                a.AfaCsoport.Length > 0 ? E("vatGroupMembership", a.AfaCsoport) : null,
                a.Varos.Length == 0 ? null : E("taxpayerAddressList", E("taxpayerAddressItem",
                    E("taxpayerAddressType", "HQ"),
                    E("taxpayerAddress",
                        new XElement(Base + "countryCode", "HU"),
                        new XElement(Base + "postalCode", a.Iranyitoszam),
                        new XElement(Base + "city", a.Varos),
                        new XElement(Base + "streetName", a.Kozterulet),
                        new XElement(Base + "publicPlaceCategory", a.KozteruletJelleg),
                        new XElement(Base + "number", a.Hazszam))))));
    }

    // ---- feldolgozás: RECEIVED, majd (első státuszlekérdezés vagy 10 s után) DONE / ABORTED ----

    private void Elorehalad(DateTime most)
    {
        foreach (Tranzakcio t in tranzakciok)
            foreach (Muvelet m in t.Muveletek)
                if (m.Allapot == "RECEIVED" && (t.Lekerdezve || most - t.Iktatas >= FeldolgozasiIdo))
                    Feldolgoz(t, m, most);
    }

    private void Feldolgoz(Tranzakcio t, Muvelet m, DateTime most)
    {
        m.Feldolgozva = most;
        XDocument adat;
        try
        {
            byte[] bajtok = Convert.FromBase64String(m.AdatBase64);
            if (m.Tomoritett)
            {
                using var be = new GZipStream(new MemoryStream(bajtok), CompressionMode.Decompress);
                using var ki = new MemoryStream();
                be.CopyTo(ki);
                bajtok = ki.ToArray();
            }
            adat = XDocument.Parse(Encoding.UTF8.GetString(bajtok));
        }
        catch (Exception ex) when (ex is FormatException or XmlException or InvalidDataException)
        {
            Elutasit(m, true, "SCHEMA_VIOLATION", "Az adat nem Base64 kódolt, érvényes XML.");
            return;
        }
        string adoszam = t.Felhasznalo.Adoszam;
        if (t.Technikai)
        {
            string hivatkozas = Ertek(adat.Root, "annulmentReference");
            if (adat.Root?.Name.LocalName != "InvoiceAnnulment" || Ertek(adat.Root, "annulmentCode").Length == 0)
            {
                Elutasit(m, true, "SCHEMA_VIOLATION", "Hibás InvoiceAnnulment.");
                return;
            }
            TaroltSzamla? eredeti = ElfogadottSzamlakNyersen()
                .LastOrDefault(s => s.Szamlaszam == hivatkozas && s.SzallitoAdoszam == adoszam);
            if (eredeti is null)
            {
                Elutasit(m, false, "ANNULMENT_REFERENCE_NOT_FOUND",
                    "A technikai érvénytelenítés hivatkozott számlája nem található: " + hivatkozas, "annulmentReference");
                return;
            }
            // A technical annulment takes effect as soon as it is processed. The real service
            // waits for a primary user to approve it on its web interface, so the stub reports
            // VERIFICATION_DONE where the real one would still be pending.
            eredeti.Ervenytelenitve = true;
            m.Allapot = "DONE";
            return;
        }
        if (adat.Root?.Name.LocalName != "InvoiceData" || Elem(adat.Root, "invoiceMain", "invoice") is null)
        {
            Elutasit(m, true, "SCHEMA_VIOLATION", "Hibás InvoiceData.");
            return;
        }
        var szamla = new TaroltSzamla(adat, t, m);
        // Business validation stops at this supplier check and the invoice-number uniqueness check
        // below, and it always records ERROR. The real service runs many more business checks and
        // can also return WARN or INFO results.
        if (szamla.SzallitoAdoszam != adoszam && szamla.SzallitoCsoporttag != adoszam)
        {
            Elutasit(m, false, "INVALID_SUPPLIER_TAX_NUMBER",
                "A számla kibocsátója nem a technikai felhasználó adózója.", "supplierTaxNumber");
            return;
        }
        if (m.Tipus == "CREATE" && ElfogadottSzamlakNyersen().Any(s =>
                s.Szamlaszam == szamla.Szamlaszam && s.SzallitoAdoszam == szamla.SzallitoAdoszam))
        {
            Elutasit(m, false, "INVOICE_NUMBER_NOT_UNIQUE", "A számlaszám már szerepel: " + szamla.Szamlaszam, "invoiceNumber");
            return;
        }
        m.Szamla = szamla;
        m.Allapot = "DONE";
    }

    private IEnumerable<TaroltSzamla> ElfogadottSzamlakNyersen() =>
        tranzakciok.SelectMany(t => t.Muveletek).Where(m => m.Szamla is { Ervenytelenitve: false }).Select(m => m.Szamla!);

    private static void Elutasit(Muvelet m, bool technikai, string kod, string szoveg, string? mezo = null)
    {
        m.Allapot = "ABORTED";
        m.Uzenetek.Add(new ValidaciosUzenet(technikai, "ERROR", kod, szoveg, mezo));
    }

    private static int Oldal(XElement gyoker) =>
        int.TryParse(Ertek(gyoker, "page"), out int o) && o >= 1 ? o
            : throw new NavCsereHiba("INVALID_REQUEST", "Hibás page.");

    private static (DateTime, DateTime) IdoAblak(XElement? elem)
    {
        try { return (IdoOlvas(Ertek(elem, "dateTimeFrom")), IdoOlvas(Ertek(elem, "dateTimeTo"))); }
        catch (FormatException) { throw new NavCsereHiba("INVALID_REQUEST", "Hibás dateTimeFrom/dateTimeTo."); }
    }
}

internal sealed record ValidaciosUzenet(bool Technikai, string Eredmeny, string Kod, string Szoveg, string? Mezo);

internal sealed class Tranzakcio(string id, TechnikaiFelhasznalo felhasznalo, DateTime iktatas, bool technikai)
{
    public string Id { get; } = id;
    public TechnikaiFelhasznalo Felhasznalo { get; } = felhasznalo;
    public DateTime Iktatas { get; } = iktatas;
    public bool Technikai { get; } = technikai;
    public List<Muvelet> Muveletek { get; } = [];
    public bool Lekerdezve { get; set; }
    public string KeresAllapot => Muveletek.Any(m => m.Allapot == "RECEIVED") ? "RECEIVED" : "FINISHED";
}

internal sealed class Muvelet(int index, string tipus, string adatBase64, bool tomoritett)
{
    public int Index { get; } = index;
    public string Tipus { get; } = tipus;
    public string AdatBase64 { get; } = adatBase64;
    public bool Tomoritett { get; } = tomoritett;
    public string Allapot { get; set; } = "RECEIVED";
    public DateTime Feldolgozva { get; set; }
    public List<ValidaciosUzenet> Uzenetek { get; } = [];
    public TaroltSzamla? Szamla { get; set; }
}

/// <summary>Egy elfogadott számla adatai, ahogy a kivonat és a lekérdezések használják.</summary>
internal sealed class TaroltSzamla
{
    public TaroltSzamla(XDocument adat, Tranzakcio t, Muvelet m)
    {
        Tranzakcio = t;
        Muvelet_ = m;
        XElement gyoker = adat.Root!;
        XElement szamla = Elem(gyoker, "invoiceMain", "invoice")!;
        Fej = Elem(szamla, "invoiceHead")!;
        Reszletek = Elem(Fej, "invoiceDetail");
        Osszesito = Elem(szamla, "invoiceSummary", "summaryNormal");
        Hivatkozas = Elem(szamla, "invoiceReference");
        Sorok = Elemek(Elem(szamla, "invoiceLines"), "line").ToList();
        Szamlaszam = Ertek(gyoker, "invoiceNumber");
        Kelte = Nap(Ertek(gyoker, "invoiceIssueDate"));
        SzallitoAdoszam = Ertek(Fej, "supplierInfo", "supplierTaxNumber", "taxpayerId");
        SzallitoCsoporttag = Ertek(Fej, "supplierInfo", "groupMemberTaxNumber", "taxpayerId");
        XElement? vevoAdoszam = Elem(Fej, "customerInfo", "customerVatData", "customerTaxNumber");
        VevoAdoszam = Ertek(vevoAdoszam, "taxpayerId");
        VevoCsoporttag = Ertek(vevoAdoszam, "groupMemberTaxNumber", "taxpayerId");
        Kategoria = Ertek(Reszletek, "invoiceCategory");
        EredetiSzamlaszam = Ertek(Hivatkozas, "originalInvoiceNumber");
    }

    public Tranzakcio Tranzakcio { get; }
    public Muvelet Muvelet_ { get; }
    public XElement Fej { get; }
    public XElement? Reszletek { get; }
    public XElement? Osszesito { get; }
    public XElement? Hivatkozas { get; }
    public List<XElement> Sorok { get; }
    public string Szamlaszam { get; }
    public DateOnly Kelte { get; }
    public string SzallitoAdoszam { get; }
    public string SzallitoCsoporttag { get; }
    public string VevoAdoszam { get; }
    public string VevoCsoporttag { get; }
    public string Kategoria { get; }
    public string EredetiSzamlaszam { get; }
    public bool Ervenytelenitve { get; set; }
    public string Muvelet => Muvelet_.Tipus;
    public string TransactionId => Tranzakcio.Id;
    public DateTime Iktatas => Tranzakcio.Iktatas;

    /// <summary>invoiceDigest (Online Számla) vagy eÁFA-kivonat: lapos elemlista a megadott névtérben.</summary>
    public XElement Kivonat(XNamespace ns, bool eafa = false)
    {
        XElement E(string nev, string ertek) => new(ns + nev, ertek);
        XElement? Ha(string nev, string ertek) => ertek.Length > 0 ? E(nev, ertek) : null;
        return new XElement(ns + "invoiceDigest",
            E("invoiceNumber", Szamlaszam),
            E("invoiceOperation", Muvelet),
            E("invoiceCategory", Kategoria),
            E("invoiceIssueDate", Kelte.ToString("yyyy-MM-dd", Inv)),
            E("supplierTaxNumber", SzallitoAdoszam),
            Ha("supplierGroupMemberTaxNumber", SzallitoCsoporttag),
            E("supplierName", Ertek(Fej, "supplierInfo", "supplierName")),
            Ha("customerTaxNumber", VevoAdoszam),
            Ha("customerGroupMemberTaxNumber", VevoCsoporttag),
            Ha("customerName", Ertek(Fej, "customerInfo", "customerName")),
            Ha("paymentMethod", Ertek(Reszletek, "paymentMethod")),
            Ha("paymentDate", Ertek(Reszletek, "paymentDate")),
            Ha("invoiceAppearance", Ertek(Reszletek, "invoiceAppearance")),
            E("source", "MGM"),
            Ha("invoiceDeliveryDate", Ertek(Reszletek, "invoiceDeliveryDate")),
            Ha("currency", Ertek(Reszletek, "currencyCode")),
            Ha("invoiceNetAmount", Ertek(Osszesito, "invoiceNetAmount")),
            Ha("invoiceNetAmountHUF", Ertek(Osszesito, "invoiceNetAmountHUF")),
            Ha("invoiceVatAmount", Ertek(Osszesito, "invoiceVatAmount")),
            Ha("invoiceVatAmountHUF", Ertek(Osszesito, "invoiceVatAmountHUF")),
            E("transactionId", TransactionId),
            E("index", Muvelet_.Index.ToString(Inv)),
            Ha("originalInvoiceNumber", EredetiSzamlaszam),
            Ha("modificationIndex", Ertek(Hivatkozas, "modificationIndex")),
            E("insDate", Ido(Iktatas)),
            eafa ? null : E("completenessIndicator", "false"));
    }
}
