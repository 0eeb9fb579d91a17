/*
 * Keeps issued tokens, redeemed nonces and activated accounts only in this object's memory, so a
 * restart of the process forgets them all. Every balance and item list is built on request from
 * the adatok passed in.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static NavCsere.NavCsereKozos;

namespace NavCsere;

/// <summary>M2M: NavM2mCommon (Token, Nonce, Activation) és NavM2mAdozo adózói lekérdezések az adatfájl adószámláiból.</summary>
public sealed class M2mSzolgaltatas(NavCsereAdatok adatok)
{
    private const int TokenMasodperc = 600;
    private static readonly TimeSpan AlairasTures = TimeSpan.FromMinutes(5);
    private readonly Dictionary<string, (M2mFiok Fiok, DateTime Lejar)> tokenek = new(StringComparer.Ordinal);
    private readonly HashSet<M2mFiok> bevaltottNonce = [];
    private readonly HashSet<M2mFiok> aktivalt = [];

    public NavCsereValasz Kezel(NavCsereKeres keres, string ut)
    {
        string messageId = keres.Fejlec("messageId") ?? "";
        DateTime most = DateTime.UtcNow;
        try
        {
            string[] reszek = ut.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (reszek.Length == 4 && reszek[1] == "NavM2mCommon" && keres.Metodus == "POST")
            {
                JsonNode? adat = Torzs(keres.Torzs);
                return (reszek[2] + "/" + reszek[3]) switch
                {
                    "tokenService/Token" => Token(adat, most),
                    "userregistrationService/Nonce" => Nonce(Bearer(keres, most), adat),
                    "userregistrationService/Activation" => Aktivalas(Bearer(keres, most), adat, messageId, most),
                    _ => Json(404, "NOT_FOUND")
                };
            }
            if (reszek.Length == 5 && reszek[1] == "NavM2mAdozo" && reszek[2] == "adozoService" && keres.Metodus == "GET")
                return Lekerdez(Bearer(keres, most), reszek[3], reszek[4], keres, messageId, most);
            return Json(404, "NOT_FOUND");
        }
        catch (NavCsereHiba h)
        {
            return Json(h.Statusz, h.Kod, ("message", h.Message));
        }
    }

    private static NavCsereValasz Json(int statusz, string kod, params (string Nev, JsonNode? Ertek)[] mezok)
    {
        var o = new JsonObject { ["resultCode"] = kod };
        foreach (var (nev, ertek) in mezok) o[nev] = ertek;
        return new NavCsereValasz(statusz, o.ToJsonString(), "application/json");
    }

    private static JsonNode? Torzs(string torzs)
    {
        try
        {
            JsonNode? gyoker = torzs.Length == 0 ? null : JsonNode.Parse(torzs);
            return gyoker?["data"] ?? gyoker?["requestData"];
        }
        catch (JsonException) { throw new NavCsereHiba("INVALID_REQUEST", "A kérés nem JSON."); }
    }

    private static string Mezo(JsonNode? adat, string nev) =>
        adat is JsonObject o && o[nev] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    private NavCsereValasz Token(JsonNode? adat, DateTime most)
    {
        M2mFiok? f = adatok.M2mFiokok.FirstOrDefault(x => x.ClientId == Mezo(adat, "clientId")
            && x.ClientSecret == Mezo(adat, "clientSecret") && x.Username == Mezo(adat, "username")
            && x.Password == Mezo(adat, "password"));
        if (f is null)
            return Json(200, "TOKEN_CREATION_FAILED", ("message", "Hibás kliens- vagy felhasználói adatok."));
        string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        tokenek[token] = (f, most.AddSeconds(TokenMasodperc));
        return Json(200, "TOKEN_CREATION_SUCCESSFUL", ("accessToken", token), ("expires", TokenMasodperc));
    }

    private M2mFiok Bearer(NavCsereKeres keres, DateTime most)
    {
        string fejlec = keres.Fejlec("Authorization") ?? "";
        string token = fejlec.StartsWith("Bearer ", StringComparison.Ordinal) ? fejlec[7..].Trim() : "";
        if (!tokenek.TryGetValue(token, out var t) || t.Lejar <= most)
            throw new NavCsereHiba("INVALID_TOKEN", "Hiányzó vagy lejárt access token.", 401);
        return t.Fiok;
    }

    private NavCsereValasz Nonce(M2mFiok f, JsonNode? adat)
    {
        if (Mezo(adat, "nonce") != f.Nonce)
            return Json(200, "INVALID_NONCE", ("message", "A nonce nem egyezik."));
        if (!bevaltottNonce.Add(f))
            return Json(200, "NONCE_ALREADY_REDEEMED", ("message", "A nonce már be lett váltva."));
        return Json(200, "REDEEM_NONCE_SUCCESSFUL", ("signatureKeySecondPart", f.KulcsMasodikResz));
    }

    private NavCsereValasz Aktivalas(M2mFiok f, JsonNode? adat, string messageId, DateTime most)
    {
        if (!bevaltottNonce.Contains(f))
            return Json(200, "NONCE_NOT_REDEEMED", ("message", "Előbb a nonce-t kell beváltani."));
        if (aktivalt.Contains(f))
            return Json(200, "USER_REGISTRATION_ALREADY_ACTIVATED", ("message", "A regisztráció már aktív."));
        if (!AlairasJo(Mezo(adat, "signature"), messageId, f, most))
            return Json(200, "INVALID_SIGNATURE", ("message", "Az aláírás nem megfelelő."));
        aktivalt.Add(f);
        return Json(200, "ACTIVATE_USER_REGISTRATION_SUCCESSFUL");
    }

    /// <summary>signature = BASE64(SHA256(messageId + yyyyMMddHHmmss + kulcs első + második része)), nagybetűsen; ±5 perc.</summary>
    private static bool AlairasJo(string alairas, string messageId, M2mFiok f, DateTime most)
    {
        if (alairas.Length == 0 || messageId.Length == 0) return false;
        string kulcs = f.KulcsElsoResz + f.KulcsMasodikResz;
        for (DateTime t = most - AlairasTures; t <= most + AlairasTures; t = t.AddSeconds(1))
            if (Sha256Base64Nagy(messageId + t.ToString("yyyyMMddHHmmss", Inv) + kulcs) == alairas)
                return true;
        return false;
    }

    private NavCsereValasz Lekerdez(M2mFiok f, string muvelet, string adoalany, NavCsereKeres keres, string messageId, DateTime most)
    {
        if (!aktivalt.Contains(f))
            return Json(200, "NINCS_JOGOSULTSAG", ("message", "A regisztráció nincs aktiválva."));
        if (!AlairasJo(keres.Lekerdezes.GetValueOrDefault("signature", ""), messageId, f, most))
            return Json(200, "INVALID_SIGNATURE", ("message", "Az aláírás nem megfelelő."));
        if (!f.Adoalanyok.Contains(adoalany))
            return Json(200, "NINCS_JOGOSULTSAG", ("message", "Az adóalany adataihoz nincs jogosultság."));
        Adoszamla? sz = adatok.Adoszamlak.FirstOrDefault(x => x.Adoalany == adoalany);
        if (sz is null)
            return Json(200, "NINCS_ADAT", ("message", "Az adóalanyhoz nincs adószámla-adat."));
        DateOnly ma = DateOnly.FromDateTime(most);
        DateOnly zaronap = ma;
        if (keres.Lekerdezes.TryGetValue("idoszakVege", out string? v))
        {
            try { zaronap = Nap(v); }
            catch (FormatException) { throw new NavCsereHiba("INVALID_REQUEST", "Hibás idoszakVege."); }
        }
        string? adonemSzuro = keres.Lekerdezes.GetValueOrDefault("adonemKodok");
        JsonNode? adat = muvelet switch
        {
            "KoztartozasEgyenleg" => Koztartozas(sz, ma),
            "HianyzoBevallas" => new JsonArray([.. sz.HianyzoBevallasok.Select(h => (JsonNode)new JsonObject
            {
                ["bevallasTipus"] = h.BevallasTipus, ["bevallasMegnevezes"] = h.BevallasMegnevezes,
                ["bevallasIdoszak"] = h.BevallasIdoszak, ["eredetiEsedekesseg"] = h.EredetiEsedekesseg,
                ["bevallasAzonosito"] = h.BevallasAzonosito
            })]),
            "OsszesitettAdoszamla" => Osszesitett(sz, zaronap),
            "TetelesAdoszamla" => Teteles(sz, zaronap, adonemSzuro, most),
            _ => throw new NavCsereHiba("NOT_FOUND", "Ismeretlen adózói lekérdezés: " + muvelet, 404)
        };
        return Json(200, "QUERY_SUCCESSFUL", ("messageId", messageId), ("data", adat));
    }

    private static decimal Terheles(AdoszamlaTetel t) => t.Tipus is "ELOIRAS" or "VISSZAFIZETES" ? t.Osszeg : 0m;
    private static decimal Jovairas(AdoszamlaTetel t) => t.Tipus is "BEFIZETES" or "JOVAIRAS" ? t.Osszeg : 0m;
    private static decimal Egyenleg(IEnumerable<AdoszamlaTetel> tetelek) => tetelek.Sum(t => Terheles(t) - Jovairas(t));

    private static IEnumerable<AdoszamlaTetel> Konyvelt(AdoszamlaAdonem a, DateOnly ig) =>
        a.Tetelek.Where(t => t.Konyvelt && Nap(t.Datum) <= ig);

    private static JsonObject Koztartozas(Adoszamla sz, DateOnly ma)
    {
        var jogcimek = sz.Adonemek.Where(a => a.Koztartozas).Select(a =>
        {
            var t = Konyvelt(a, ma).ToList();
            decimal Ossz(string tipus) => t.Where(x => x.Tipus == tipus).Sum(x => x.Osszeg);
            return (a, Eloiras: Ossz("ELOIRAS"), Befizetes: Ossz("BEFIZETES"), Jovairas: Ossz("JOVAIRAS"),
                Visszafizetes: Ossz("VISSZAFIZETES"), Hatralek: Math.Max(0m, Egyenleg(t)));
        }).ToList();
        return new JsonObject
        {
            ["osszesJogcimTeljesFennalloHatralek"] = jogcimek.Sum(x => x.Hatralek),
            ["osszesEloiras"] = jogcimek.Sum(x => x.Eloiras),
            ["osszesBefizetes"] = jogcimek.Sum(x => x.Befizetes),
            ["osszesJovairas"] = jogcimek.Sum(x => x.Jovairas),
            ["osszesVisszafizetes"] = jogcimek.Sum(x => x.Visszafizetes),
            ["jogcimBontas"] = new JsonArray([.. jogcimek.Select(x => (JsonNode)new JsonObject
            {
                ["kod"] = x.a.Kod, ["elnevezes"] = x.a.Megnevezes, ["fennalloHatralek"] = x.Hatralek,
                ["eloiras"] = x.Eloiras, ["befizetes"] = x.Befizetes, ["jovairas"] = x.Jovairas,
                ["visszafizetes"] = x.Visszafizetes
            })])
        };
    }

    private static JsonObject Osszesitett(Adoszamla sz, DateOnly zaronap)
    {
        var egyenlegek = sz.Adonemek.Select(a => Egyenleg(Konyvelt(a, zaronap))).ToList();
        decimal tartozas = egyenlegek.Where(x => x > 0).Sum(), tulfizetes = -egyenlegek.Where(x => x < 0).Sum();
        return new JsonObject
        {
            ["adozoiTartozas"] = tartozas,
            ["adozoiTulfizetes"] = tulfizetes,
            ["konyveletlenOsszesen"] = sz.Adonemek.SelectMany(a => a.Tetelek)
                .Where(t => !t.Konyvelt && Nap(t.Datum) <= zaronap).Sum(t => Terheles(t) - Jovairas(t)),
            ["ugyfelOsszesen"] = tartozas - tulfizetes,
            ["vanEloremutatoTetel"] = sz.Adonemek.SelectMany(a => a.Tetelek).Any(t => Nap(t.Datum) > zaronap) ? "true" : "false"
        };
    }

    private static JsonObject Teteles(Adoszamla sz, DateOnly zaronap, string? adonemSzuro, DateTime most)
    {
        var kezdet = new DateOnly(zaronap.Year, 1, 1);
        var adonemek = sz.Adonemek.Where(a => adonemSzuro is null || a.Kod == adonemSzuro).Select(a =>
        {
            decimal egyenleg = Egyenleg(Konyvelt(a, zaronap));
            var evi = Konyvelt(a, zaronap).Where(t => Nap(t.Datum) >= kezdet).ToList();
            var varo = a.Tetelek.Where(t => !t.Konyvelt && Nap(t.Datum) <= zaronap).ToList();
            return (JsonNode)new JsonObject
            {
                ["kod"] = a.Kod, ["megnevezes"] = a.Megnevezes, ["szamlaszam"] = a.Szamlaszam,
                ["adonemEgyenleg"] = new JsonObject
                {
                    ["osszeg"] = Math.Abs(egyenleg),
                    ["minosites"] = egyenleg > 0 ? "TARTOZAS" : egyenleg < 0 ? "TULFIZETES" : "NULLA"
                },
                ["kotelezettsegOsszesen"] = evi.Sum(Terheles),
                ["penzforgalomOsszesen"] = evi.Sum(Jovairas),
                ["konyvelesreVaroOsszesen"] = varo.Sum(t => Terheles(t) - Jovairas(t)),
                ["tetel"] = new JsonArray([.. evi.Select(t => (JsonNode)new JsonObject
                {
                    ["megnevezes"] = t.Megnevezes, ["tipus"] = t.Tipus,
                    ["esedekessegiDatum"] = t.Esedekesseg.Length > 0 ? t.Esedekesseg : t.Datum,
                    ["teljesitesiDatum"] = t.Datum,
                    ["kotelezettseg"] = Terheles(t),
                    ["penzforgalom"] = new JsonObject
                    {
                        ["osszeg"] = Jovairas(t),
                        ["deviza"] = new JsonObject { ["osszeg"] = Jovairas(t), ["devizanem"] = "HUF" }
                    }
                })]),
                ["konyvelesreVaroTetel"] = new JsonArray([.. varo.Select(t => (JsonNode)new JsonObject
                {
                    ["teteltipus"] = t.Tipus, ["tranzakcioIdopont"] = t.Datum,
                    ["osszeg"] = Terheles(t) - Jovairas(t), ["kozlemeny"] = t.Megnevezes
                })])
            };
        }).ToList();
        var egyenlegek = sz.Adonemek.Where(a => adonemSzuro is null || a.Kod == adonemSzuro)
            .Select(a => Egyenleg(Konyvelt(a, zaronap))).ToList();
        return new JsonObject
        {
            ["adozo"] = new JsonObject
            {
                ["nev"] = sz.Nev, ["adoazonosito"] = sz.Adoalany,
                ["idoszak"] = $"{kezdet:yyyy.MM.dd}-{zaronap:yyyy.MM.dd}",
                ["lekerdezesIdopontja"] = Ido(most)
            },
            ["mindOsszesen"] = new JsonObject
            {
                ["tartozas"] = egyenlegek.Where(x => x > 0).Sum(),
                ["tulfizetes"] = -egyenlegek.Where(x => x < 0).Sum()
            },
            ["adonem"] = new JsonArray([.. adonemek])
        };
    }
}
