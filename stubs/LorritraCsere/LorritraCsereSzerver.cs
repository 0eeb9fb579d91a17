/*
 * Builds every HTML page on request from the catalogue read once in the constructor, so changes to
 * the data file show only after a restart. Sessions are kept only in an in-memory dictionary,
 * which is emptied when the process ends.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace LorritraCsere;

/// <summary>A LORRITRA-webáruház csere-szervere: HttpListener a 127.0.0.1 címen, a katalógusfájl oldalaival.</summary>
public sealed class LorritraCsereSzerver : IDisposable
{
    internal const string Gyoker = "termekek-es-szolgaltatasok";
    public const string MunkamenetSuti = "PHPSESSID";
    private static readonly NumberFormatInfo ArFormatum = new() { NumberGroupSeparator = " ", NumberDecimalSeparator = "," };
    private readonly HttpListener figyelo = new();
    private readonly LorritraKatalogus katalogus;
    private readonly ConcurrentDictionary<string, string> munkamenetek = new(StringComparer.Ordinal);
    private int keresek;

    public LorritraCsereSzerver(int port, string? katalogusFajl = null)
    {
        katalogus = LorritraKatalogus.Betolt(katalogusFajl);
        Port = port;
        AlapCim = $"http://127.0.0.1:{port}/";
        figyelo.Prefixes.Add(AlapCim);
    }

    public int Port { get; }

    /// <summary>http://127.0.0.1:port/ (a LELTAR_LORRITRA_URL értéke)</summary>
    public string AlapCim { get; }

    public LorritraKatalogus Katalogus => katalogus;

    public int Keresek => Volatile.Read(ref keresek);

    public static int SzabadPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; }
        finally { l.Stop(); }
    }

    /// <summary>Bejelentkezés a katalógusfájl egy felhasználójával; sikeres belépésnél a munkamenet-süti értéke.</summary>
    public string? Belep(string email, string jelszo)
    {
        if (!katalogus.Felhasznalok.Any(f => string.Equals(f.Email, email, StringComparison.OrdinalIgnoreCase) && f.Jelszo == jelszo))
            return null;
        var azonosito = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
        munkamenetek[azonosito] = email;
        return azonosito;
    }

    public void Indit()
    {
        figyelo.Start();
        _ = Task.Run(FogadAsync);
    }

    private async Task FogadAsync()
    {
        while (figyelo.IsListening)
        {
            HttpListenerContext kapcsolat;
            try { kapcsolat = await figyelo.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) { break; }
            _ = Task.Run(() => Kiszolgal(kapcsolat));
        }
    }

    private void Kiszolgal(HttpListenerContext kapcsolat)
    {
        Interlocked.Increment(ref keresek);
        var valasz = kapcsolat.Response;
        try
        {
            var (statusz, html, fejlecek) = Valaszol(kapcsolat.Request);
            foreach (var (nev, ertek) in fejlecek) valasz.AppendHeader(nev, ertek);
            var torzs = Encoding.UTF8.GetBytes(html);
            valasz.StatusCode = statusz;
            valasz.ContentType = "text/html; charset=utf-8";
            valasz.ContentLength64 = torzs.Length;
            valasz.OutputStream.Write(torzs);
        }
        catch (Exception)
        {
            // A kliens bontotta a kapcsolatot.
        }
        finally
        {
            try { valasz.Close(); } catch (Exception) { }
        }
    }

    private (int Statusz, string Html, IReadOnlyList<(string, string)> Fejlecek) Valaszol(HttpListenerRequest keres)
    {
        var reszek = (keres.Url?.AbsolutePath ?? "/").Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        var nincs = Array.Empty<(string, string)>();
        if (keres.HttpMethod == "POST" && reszek is ["belepes"])
        {
            using var olvaso = new StreamReader(keres.InputStream, Encoding.UTF8);
            var urlap = HttpUtility.ParseQueryString(olvaso.ReadToEnd());
            var munkamenet = Belep(urlap["email"] ?? "", urlap["jelszo"] ?? "");
            if (munkamenet is null)
                return (200, BelepesiOldal("Hibás e-mail-cím vagy jelszó."), nincs);
            return (302, "", [("Set-Cookie", $"{MunkamenetSuti}={munkamenet}; Path=/; HttpOnly"), ("Location", "/adatlap/")]);
        }
        // POST /belepes/ is matched first; apart from it, every request that is not a GET gets
        // 405, whatever its path.
        if (keres.HttpMethod != "GET")
            return (405, Oldal("Hiba", "<p>Nem támogatott kérés.</p>"), nincs);
        switch (reszek)
        {
            case []:
                return (200, Oldal("LORRITRA", $"<h1>LORRITRA webáruház</h1><p><a href=\"/{Gyoker}/\">Termékek és szolgáltatások</a> · <a href=\"/gyorsrendelo/\">Gyorsrendelő</a></p>"), nincs);
            case ["gyorsrendelo"]:
                return (200, Gyorsrendelo(), nincs);
            case ["adatlap"]:
                return (200, BejelentkezettFelhasznalo(keres) is { } email
                    ? Oldal("Adatlap", $"<h1>Adatlap</h1><p>Bejelentkezve: {Kodol(email)}</p><p><a href=\"/kilepes/\">Kilépés</a></p>")
                    : BelepesiOldal(null), nincs);
            case ["kilepes"]:
                if (keres.Cookies[MunkamenetSuti] is { } suti) munkamenetek.TryRemove(suti.Value, out _);
                return (302, "", [("Set-Cookie", $"{MunkamenetSuti}=; Path=/; Max-Age=0"), ("Location", "/")]);
            case [Gyoker]:
                return (200, Dobozok("Termékek és szolgáltatások",
                    katalogus.Kategoriak.Select(k => ($"/{Gyoker}/{k.Slug}/", k.Nev))), nincs);
            case [Gyoker, var k1] when Kategoria(k1) is { } kategoria:
                return (200, Dobozok(kategoria.Nev,
                    kategoria.Alkategoriak.Select(a => ($"/{Gyoker}/{kategoria.Slug}/{a.Slug}/", a.Nev))), nincs);
            case [Gyoker, var k2, var a2] when Kategoria(k2)?.Alkategoriak.FirstOrDefault(a => a.Slug == a2) is { } al:
                return (200, Kategorialap(k2, al), nincs);
            case [Gyoker, var k3, var a3, var t3]
                when Kategoria(k3)?.Alkategoriak.FirstOrDefault(a => a.Slug == a3)?.Termekek.FirstOrDefault(t => t.Slug == t3) is { } termek:
                return (200, Termeklap(termek), nincs);
            // The /kepek/ image paths written into the product rows have no route here, so
            // requests for them end in this 404.
            default:
                return (404, Oldal("Nem található", "<h1>Az oldal nem található</h1>"), nincs);
        }
    }

    private LorritraKategoria? Kategoria(string slug) => katalogus.Kategoriak.FirstOrDefault(k => k.Slug == slug);

    private string? BejelentkezettFelhasznalo(HttpListenerRequest keres) =>
        keres.Cookies[MunkamenetSuti] is { } suti && munkamenetek.TryGetValue(suti.Value, out var email) ? email : null;

    private string TermekUt(LorritraKatalogusTermek termek)
    {
        var (k, a, _) = katalogus.Termekek().First(x => x.Termek.Id == termek.Id);
        return $"/{Gyoker}/{k.Slug}/{a.Slug}/{termek.Slug}/";
    }

    private string Gyorsrendelo()
    {
        var html = new StringBuilder("<h1>Gyorsrendelő</h1><div class=\"termekcsoport\">");
        foreach (var kategoria in katalogus.Kategoriak)
        foreach (var al in kategoria.Alkategoriak)
        {
            html.Append($"<div class=\"termekkategoria\"><h2 class=\"termekkategoria_nev\">{Kodol(al.Nev)}</h2>");
            foreach (var t in al.Termekek)
            {
                html.Append("<div class=\"termek\">")
                    .Append($"<div class=\"termek_pic\"><a href=\"{TermekUt(t)}\"><img src=\"/kepek/{t.Slug}-{t.Id}_1_kicsi.jpg\" alt=\"\"></a></div>")
                    .Append($"<div class=\"termek_neve\">{Kodol(t.Nev)}<br><small>{Kodol(t.Cikkszam)}</small></div>")
                    .Append($"<div class=\"termek_ara\">{Ar(t.Netto)}</div>")
                    .Append($"<div class=\"termek_m_egyseg\">/ {Szam(t.Mennyiseg)} {Kodol(t.Egyseg)}</div>")
                    .Append($"<input type=\"number\" name=\"volumen_{t.Id}\" value=\"0\">")
                    .Append("</div>");
            }
            html.Append("</div>");
        }
        return Oldal("Gyorsrendelő", html.Append("</div>").ToString());
    }

    private static string Dobozok(string cim, IEnumerable<(string Ut, string Nev)> hivatkozasok)
    {
        var html = new StringBuilder($"<h1>{Kodol(cim)}</h1><div class=\"boxes\">");
        foreach (var (ut, nev) in hivatkozasok)
            html.Append($"<div class=\"fotermek_box\"><a href=\"{ut}\"><h4>{Kodol(nev)}</h4></a></div>");
        return Oldal(cim, html.Append("</div>").ToString());
    }

    private string Kategorialap(string kategoria, LorritraAlkategoria al)
    {
        var html = new StringBuilder($"<h1>{Kodol(al.Nev)}</h1>");
        foreach (var t in al.Termekek)
        {
            html.Append("<div class=\"prodi\">")
                .Append($"<div class=\"cell_A1\"><a href=\"{TermekUt(t)}\"><img src=\"/kepek/{t.Slug}-{t.Id}_1_kicsi.jpg\" alt=\"\">{Kodol(t.Nev)} <strong>{Kodol(t.Cikkszam)}</strong></a></div>")
                .Append(Arak(t))
                .Append("</div>");
        }
        return Oldal(al.Nev, html.ToString());
    }

    private static string Termeklap(LorritraKatalogusTermek t) => Oldal(t.Nev,
        $"<div class=\"one_product\"><div class=\"cell_A1\"><h2>{Kodol(t.Nev)} <strong>{Kodol(t.Cikkszam)}</strong></h2></div>{Arak(t)}</div>");

    private static string Arak(LorritraKatalogusTermek t) =>
        $"<div class=\"two_pair\"><span>Ár nettó</span><span>{Ar(t.Netto)}</span></div>" +
        $"<div class=\"two_pair\"><span>Ár bruttó</span><span>{Ar(t.Brutto)}</span></div>" +
        $"<div class=\"cell_B5_1\">{Kodol(t.Egyseg)}</div><div class=\"cell_B5_2\">{Szam(t.Mennyiseg)}</div>" +
        $"<span id=\"prod_sum_price_{t.Id}\"></span>";

    private static string BelepesiOldal(string? hiba) => Oldal("Belépés",
        "<h1>Belépés</h1>" + (hiba is null ? "" : $"<p class=\"hiba\">{Kodol(hiba)}</p>") +
        "<form id=\"login-form\" method=\"post\" action=\"/belepes/\"><input name=\"email\" type=\"email\">" +
        "<input name=\"jelszo\" type=\"password\"><input type=\"submit\" value=\"Belépés\"></form>");

    private static string Oldal(string cim, string tartalom) =>
        $"<!DOCTYPE html><html lang=\"hu\"><head><meta charset=\"utf-8\"><title>{Kodol(cim)} – LORRITRA</title></head>" +
        $"<body><header><a href=\"/\">LORRITRA</a></header><main>{tartalom}</main></body></html>";

    private static string Ar(decimal ertek) => ertek.ToString("#,0.##", ArFormatum) + " Ft";
    private static string Szam(decimal ertek) => ertek.ToString("0.###", ArFormatum);
    private static string Kodol(string szoveg) => WebUtility.HtmlEncode(szoveg);

    public void Dispose()
    {
        try { figyelo.Stop(); figyelo.Close(); } catch (ObjectDisposedException) { }
    }
}
