/*
 * Serves the receipt operations named in Muveletek. It parses the XML body and checks the root
 * name and requestId. auth/token issues a random token, and every other call needs that token in
 * the header. The token's tax number must match taxPayerId, except for vat-category/list. Tokens,
 * issuing-software names and daily summaries live only in this object's memory, unlike the real
 * service, which keeps them. Any NavCsereHiba thrown becomes an error element in the same response
 * envelope.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using static NavCsere.NavCsereKozos;

namespace NavCsere;

/// <summary>e-nyugta receipt v1: bejelentkezés, kibocsátó szoftverek, ÁFA-kategóriák, napi nyugtaösszesítők memóriában.</summary>
public sealed class NyugtaSzolgaltatas(NavCsereAdatok adatok)
{
    internal static readonly XNamespace R = "http://schemas.nav.gov.hu/NTCA/1.0/receipt";
    internal static readonly XNamespace S = "http://schemas.nav.gov.hu/NTCA/2.0/common/service";
    internal static readonly XNamespace P = "http://schemas.nav.gov.hu/NTCA/2.0/common/paging";
    internal static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    private static readonly TimeSpan TokenErvenyesseg = TimeSpan.FromMinutes(30);

    internal static readonly string[] Muveletek =
    [
        "auth/token", "issuing-software/list", "issuing-software/create", "vat-category/list",
        "receipt/create", "receipt/modify", "receipt/invalidate", "receipt/list", "receipt/detail"
    ];

    private static readonly Dictionary<string, (string Keres, string Valasz)> Nevek = new()
    {
        ["auth/token"] = ("AuthTokenRequest", "AuthTokenResponse"),
        ["issuing-software/list"] = ("IssuingSoftwareListRequest", "IssuingSoftwareListResponse"),
        ["issuing-software/create"] = ("CreateIssuingSoftwareRequest", "CreateIssuingSoftwareResponse"),
        ["vat-category/list"] = ("VatCategoryRequest", "VatCategoryResponse"),
        ["receipt/create"] = ("CreateReceiptRequest", "CreateReceiptResponse"),
        ["receipt/modify"] = ("ModifyReceiptRequest", "ModifyReceiptResponse"),
        ["receipt/invalidate"] = ("InvalidateReceiptRequest", "InvalidateReceiptResponse"),
        ["receipt/list"] = ("ReceiptListRequest", "ReceiptListResponse"),
        ["receipt/detail"] = ("ReceiptDetailRequest", "ReceiptDetailResponse"),
    };

    private readonly Dictionary<string, (string Adoszam, DateTime Lejar)> tokenek = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> szoftverek = new(StringComparer.Ordinal);
    private readonly List<Nyugta> nyugtak = [];

    private sealed class Nyugta
    {
        public string Id { get; set; } = "";
        public string Adoszam { get; set; } = "";
        public string Statusz { get; set; } = "RECORDED";
        public string Szoftver { get; set; } = "";
        public DateOnly Nap { get; set; }
        public string Sorszam { get; set; } = "";
        public string Penznem { get; set; } = "";
        public decimal? Arfolyam { get; set; }
        public List<(string Kategoria, decimal Ertekesites, decimal Modositas)> Afa { get; set; } = [];
        public decimal Vegosszeg { get; set; }
        public int ErtekesitesDarab { get; set; }
        public int ModositasDarab { get; set; }
        public decimal Forint => Math.Round(Vegosszeg * (Arfolyam ?? 1m), 0, MidpointRounding.AwayFromZero);
    }

    public NavCsereValasz Kezel(string muvelet, NavCsereKeres keres)
    {
        var (keresNev, valaszNev) = Nevek[muvelet];
        XElement? gyoker = null;
        try
        {
            try { gyoker = XDocument.Parse(keres.Torzs).Root; }
            catch (XmlException) { throw new NavCsereHiba("INVALID_REQUEST", "A kérés nem értelmezhető XML.", 400); }
            if (gyoker is null || gyoker.Name != R + keresNev || Ertek(gyoker, "context", "requestId").Length == 0)
                throw new NavCsereHiba("INVALID_REQUEST", "Hibás gyökérelem vagy context.", 400);
            DateTime most = DateTime.UtcNow;
            if (muvelet == "auth/token")
                return Valasz(200, valaszNev, gyoker, Bejelentkezes(gyoker, most));
            string adoszam = Token(keres.Fejlec("token"), most);
            string kertAdoszam = Ertek(gyoker, "taxPayerId");
            if (muvelet != "vat-category/list" && kertAdoszam != adoszam)
                throw new NavCsereHiba("FORBIDDEN", "A token más adózóhoz tartozik.", 403);
            object?[] tartalom = muvelet switch
            {
                "issuing-software/list" => [new XElement(R + "issuingSoftwareList",
                    Szoftverek(adoszam).Order(StringComparer.Ordinal)
                        .Select(n => new XElement(R + "software", new XElement(R + "name", n))))],
                "issuing-software/create" => SzoftverFelvetel(gyoker, adoszam),
                "vat-category/list" => [new XElement(R + "categories", adatok.AfaKategoriak.Select(k =>
                    new XElement(R + "category", new XElement(R + "name", k.Nev), new XElement(R + "validFrom", k.ErvenyesTol),
                        k.ErvenyesIg is null ? null : new XElement(R + "validTo", k.ErvenyesIg))))],
                "receipt/create" => Rogzit(gyoker, adoszam, null),
                "receipt/modify" => Rogzit(gyoker, adoszam, Keres(gyoker, adoszam)),
                "receipt/invalidate" => Ervenytelenit(Keres(gyoker, adoszam)),
                "receipt/list" => Lista(gyoker, adoszam),
                "receipt/detail" => Reszlet(Keres(gyoker, adoszam)),
                _ => throw new NavCsereHiba("NOT_FOUND", "Ismeretlen művelet.", 404)
            };
            return Valasz(200, valaszNev, gyoker, tartalom);
        }
        catch (NavCsereHiba h)
        {
            return Valasz(h.Statusz, valaszNev, gyoker, [new XElement(R + "error",
                new XElement(R + "errorCode", h.Kod), new XElement(R + "message", h.Message))]);
        }
    }

    private static NavCsereValasz Valasz(int statusz, string nev, XElement? keres, object?[] tartalom) =>
        new(statusz, new XElement(R + nev,
            new XAttribute("xmlns", R.NamespaceName), new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "p", P.NamespaceName), new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
            new XElement(S + "context",
                new XElement(S + "requestId", Ertek(keres, "context", "requestId")),
                new XElement(S + "timestamp", Ido(DateTime.UtcNow))),
            tartalom).ToString(SaveOptions.DisableFormatting));

    /// <summary>Ellenőrzi a jelszó-hash-t és az aláírást (SHA3-512(requestId + yyyyMMddHHmmss + aláírókulcs)).</summary>
    private object?[] Bejelentkezes(XElement gyoker, DateTime most)
    {
        XElement? auth = Elem(gyoker, "auth");
        NyugtaFelhasznalo? f = adatok.NyugtaFelhasznalok.FirstOrDefault(x => x.Login == Ertek(auth, "login"));
        if (f is null || Ertek(auth, "taxNumber") != f.Adoszam || !Egyezik(Ertek(auth, "passwordHash"), Sha512Hex(f.Jelszo)))
            throw new NavCsereHiba("INVALID_CREDENTIALS", "Hibás felhasználónév, jelszó vagy adószám.", 401);
        DateTime ido;
        try { ido = IdoOlvas(Ertek(gyoker, "context", "timestamp")); }
        catch (FormatException) { throw new NavCsereHiba("INVALID_REQUEST", "Hibás timestamp.", 400); }
        string vart = Sha3Hex(Ertek(gyoker, "context", "requestId") + ido.ToString("yyyyMMddHHmmss", Inv) + f.AlairoKulcs);
        if (!Egyezik(Ertek(auth, "requestSignature"), vart))
            throw new NavCsereHiba("INVALID_SIGNATURE", "A kérés aláírása nem megfelelő.", 401);
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        DateTime lejar = most + TokenErvenyesseg;
        tokenek[token] = (f.Adoszam, lejar);
        return [new XElement(R + "token", token),
            new XElement(R + "validTo", lejar.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv))];
    }

    private string Token(string? token, DateTime most)
    {
        if (token is null || !tokenek.TryGetValue(token, out var t) || t.Lejar <= most)
            throw new NavCsereHiba("INVALID_TOKEN", "Hiányzó, ismeretlen vagy lejárt token.", 401);
        return t.Adoszam;
    }

    private HashSet<string> Szoftverek(string adoszam) =>
        szoftverek.TryGetValue(adoszam, out var h) ? h : szoftverek[adoszam] = new(StringComparer.Ordinal);

    private object?[] SzoftverFelvetel(XElement gyoker, string adoszam)
    {
        string nev = Ertek(gyoker, "name");
        if (nev.Length is 0 or > 100 || !Szoftverek(adoszam).Add(nev))
            throw new NavCsereHiba("SOFTWARE_ALREADY_EXISTS", "A kibocsátó szoftver már szerepel vagy hibás: " + nev, 422);
        return [new XElement(R + "name", nev)];
    }

    private Nyugta Keres(XElement gyoker, string adoszam) =>
        nyugtak.FirstOrDefault(n => n.Id == Ertek(gyoker, "id") && n.Adoszam == adoszam)
        ?? throw new NavCsereHiba("RECEIPT_NOT_FOUND", "A nyugtaösszesítő nem található: " + Ertek(gyoker, "id"), 404);

    /// <summary>Napi összesítő felvétele vagy módosítása a kategóriák és a szoftver ellenőrzésével.</summary>
    private object?[] Rogzit(XElement gyoker, string adoszam, Nyugta? meglevo)
    {
        if (meglevo is { Statusz: not "RECORDED" })
            throw new NavCsereHiba("RECEIPT_INVALIDATED", "Érvénytelenített összesítő nem módosítható.", 422);
        string szoftver = Ertek(gyoker, "issuingSoftware", "name");
        if (!Szoftverek(adoszam).Contains(szoftver))
            throw new NavCsereHiba("UNKNOWN_ISSUING_SOFTWARE", "Nem regisztrált kibocsátó szoftver: " + szoftver, 422);
        DateOnly nap;
        List<(string, decimal, decimal)> afa;
        decimal? arfolyam;
        decimal vegosszeg;
        int ertekesites, modositas;
        try
        {
            nap = Nap(Ertek(gyoker, "applicableDate"));
            XElement arf = Elem(gyoker, "exchangeRate") ?? throw new FormatException();
            arfolyam = arf.Attribute(Xsi + "nil")?.Value is "true" or "1" ? null : Szam(arf.Value);
            afa = Elemek(Elem(gyoker, "vatCategoryItems"), "vatCategory")
                .Select(x => (Ertek(x, "vat"), Szam(Ertek(x, "saleDocument")), Szam(Ertek(x, "modifyingDocument")))).ToList();
            vegosszeg = Szam(Ertek(gyoker, "total"));
            ertekesites = int.Parse(Ertek(gyoker, "numberOfSaleDocument"), Inv);
            modositas = int.Parse(Ertek(gyoker, "numberOfModifyingDocument"), Inv);
        }
        catch (FormatException) { throw new NavCsereHiba("INVALID_REQUEST", "Hibás nyugtaösszesítő mező.", 400); }
        foreach (var (kategoria, _, _) in afa)
            if (!adatok.AfaKategoriak.Any(k => k.Nev == kategoria && Nap(k.ErvenyesTol) <= nap
                    && (k.ErvenyesIg is null || Nap(k.ErvenyesIg) >= nap)))
                throw new NavCsereHiba("INVALID_VAT_CATEGORY", "Ismeretlen vagy nem érvényes ÁFA-kategória: " + kategoria, 422);
        Nyugta n = meglevo ?? new Nyugta { Adoszam = adoszam, Sorszam = Ertek(gyoker, "serialNumber") };
        if (meglevo is null)
        {
            if (nyugtak.Any(x => x.Adoszam == adoszam && x.Nap == nap && x.Szoftver == szoftver && x.Statusz == "RECORDED"))
                throw new NavCsereHiba("RECEIPT_ALREADY_EXISTS", "Erre a napra és szoftverre már van rögzített összesítő.", 422);
            n.Id = $"{adoszam}_{nap:yyyyMMdd}_{nyugtak.Count(x => x.Adoszam == adoszam) + 1}";
            nyugtak.Add(n);
        }
        n.Szoftver = szoftver;
        n.Nap = nap;
        n.Penznem = Ertek(gyoker, "currency");
        n.Arfolyam = arfolyam;
        n.Afa = afa;
        n.Vegosszeg = vegosszeg;
        n.ErtekesitesDarab = ertekesites;
        n.ModositasDarab = modositas;
        return [new XElement(R + "id", n.Id)];
    }

    private static object?[] Ervenytelenit(Nyugta n)
    {
        if (n.Statusz != "RECORDED")
            throw new NavCsereHiba("RECEIPT_INVALIDATED", "Az összesítő már érvénytelenített.", 422);
        n.Statusz = "INVALIDATED";
        return [new XElement(R + "id", n.Id)];
    }

    private object?[] Lista(XElement gyoker, string adoszam)
    {
        int meret, oldal;
        DateOnly tol, ig;
        try
        {
            meret = int.Parse(Ertek(gyoker, "paging", "pageSize"), Inv);
            oldal = int.Parse(Ertek(gyoker, "paging", "page"), Inv);
            tol = Nap(Ertek(gyoker, "from"));
            ig = Nap(Ertek(gyoker, "to"));
        }
        catch (FormatException) { throw new NavCsereHiba("INVALID_REQUEST", "Hibás lapozás vagy időszak.", 400); }
        if (meret is < 1 or > 100 || oldal < 1 || ig < tol)
            throw new NavCsereHiba("INVALID_REQUEST", "Hibás lapozás vagy időszak.", 400);
        bool csokkeno = Ertek(gyoker, "ordering", "direction") == "DESC";
        var lista = nyugtak.Where(n => n.Adoszam == adoszam && n.Nap >= tol && n.Nap <= ig).ToList();
        lista = csokkeno ? [.. lista.OrderByDescending(n => n.Id, StringComparer.Ordinal)]
            : [.. lista.OrderBy(n => n.Id, StringComparer.Ordinal)];
        return [new XElement(R + "paging", new XElement(P + "pageSize", meret), new XElement(P + "page", oldal),
                new XElement(P + "totalRowCount", lista.Count)),
            new XElement(R + "result", lista.Skip((oldal - 1) * meret).Take(meret).Select(n => new XElement(R + "receipt",
                new XElement(R + "id", n.Id), new XElement(R + "applicableDate", n.Nap.ToString("yyyy-MM-dd", Inv)),
                new XElement(R + "serialNumber", n.Sorszam),
                new XElement(R + "issuingSoftware", new XElement(R + "name", n.Szoftver)),
                new XElement(R + "status", n.Statusz), new XElement(R + "totalAmount", Penz(n.Vegosszeg)),
                new XElement(R + "totalAmountInForint", n.Forint.ToString("0", Inv)),
                new XElement(R + "numberOfSaleDocument", n.ErtekesitesDarab),
                new XElement(R + "numberOfModifyingDocument", n.ModositasDarab))))];
    }

    private static object?[] Reszlet(Nyugta n) =>
    [
        new XElement(R + "id", n.Id), new XElement(R + "status", n.Statusz),
        new XElement(R + "issuingSoftware", new XElement(R + "name", n.Szoftver)),
        new XElement(R + "applicableDate", n.Nap.ToString("yyyy-MM-dd", Inv)),
        new XElement(R + "serialNumber", n.Sorszam), new XElement(R + "currency", n.Penznem),
        new XElement(R + "exchangeRate", n.Arfolyam is { } a ? a.ToString(Inv) : new XAttribute(Xsi + "nil", "true")),
        new XElement(R + "vatCategoryItems", n.Afa.Select(x => new XElement(R + "vatCategory",
            new XElement(R + "vat", x.Kategoria), new XElement(R + "saleDocument", Penz(x.Ertekesites)),
            new XElement(R + "modifyingDocument", Penz(x.Modositas))))),
        new XElement(R + "total", Penz(n.Vegosszeg)),
        new XElement(R + "totalAmountInForint", n.Forint.ToString("0", Inv)),
        new XElement(R + "numberOfSaleDocument", n.ErtekesitesDarab),
        new XElement(R + "numberOfModifyingDocument", n.ModositasDarab)
    ];

    private static decimal Szam(string s) => decimal.Parse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv);
}
