/*
 * Runs an HttpListener on the loopback address and handles each request on its own task: the body
 * is read as UTF-8, then routed under one shared lock by path and method to one of four services.
 * Unmatched paths get 404, and any exception gets a plain-text 500.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NavCsere;

/// <summary>Egy beérkezett HTTP-kérés a szolgáltatásoknak.</summary>
public sealed record NavCsereKeres(
    string Metodus, string Ut, IReadOnlyDictionary<string, string> Lekerdezes,
    Func<string, string?> Fejlec, string Torzs);

/// <summary>A szolgáltatás válasza.</summary>
public sealed record NavCsereValasz(int Statusz, string Tartalom, string Tipus = "application/xml")
{
    public IReadOnlyDictionary<string, string>? Fejlecek { get; init; }
}

/// <summary>A NAV csere-szerver: HttpListener a 127.0.0.1 címen, útvonal szerint a négy szolgáltatásnak.</summary>
public sealed class NavCsereSzerver : IDisposable
{
    private readonly HttpListener figyelo = new();
    private readonly object zar = new();
    private readonly OnlineSzamlaSzolgaltatas onlineSzamla;
    private readonly EafaSzolgaltatas eafa;
    private readonly NyugtaSzolgaltatas nyugta;
    private readonly M2mSzolgaltatas m2m;

    public NavCsereSzerver(int port, string? adatFajl = null)
    {
        NavCsereAdatok adatok = NavCsereAdatok.Betolt(adatFajl);
        Port = port;
        AlapCim = $"http://127.0.0.1:{port}/";
        figyelo.Prefixes.Add(AlapCim);
        onlineSzamla = new OnlineSzamlaSzolgaltatas(adatok);
        eafa = new EafaSzolgaltatas(adatok, onlineSzamla);
        nyugta = new NyugtaSzolgaltatas(adatok);
        m2m = new M2mSzolgaltatas(adatok);
    }

    public int Port { get; }

    /// <summary>http://127.0.0.1:port/</summary>
    public string AlapCim { get; }

    /// <summary>Egy éppen szabad helyi port (a tesztek ezen indítják).</summary>
    public static int SzabadPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; }
        finally { l.Stop(); }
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
        NavCsereValasz valasz;
        try
        {
            var k = kapcsolat.Request;
            string torzs;
            using (var olvaso = new StreamReader(k.InputStream, Encoding.UTF8))
                torzs = olvaso.ReadToEnd();
            var lekerdezes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string? kulcs in k.QueryString.AllKeys)
                if (kulcs is not null) lekerdezes[kulcs] = k.QueryString[kulcs] ?? "";
            var keres = new NavCsereKeres(k.HttpMethod, k.Url?.AbsolutePath ?? "/", lekerdezes,
                nev => k.Headers[nev], torzs);
            lock (zar) valasz = Iranyit(keres);
        }
        catch (Exception ex)
        {
            valasz = new NavCsereValasz(500, "NavCsere belső hiba: " + ex.Message, "text/plain");
        }
        try
        {
            var v = kapcsolat.Response;
            byte[] bajtok = Encoding.UTF8.GetBytes(valasz.Tartalom);
            v.StatusCode = valasz.Statusz;
            v.ContentType = valasz.Tipus + "; charset=UTF-8";
            foreach (var (nev, ertek) in valasz.Fejlecek ?? new Dictionary<string, string>())
                v.Headers[nev] = ertek;
            v.ContentLength64 = bajtok.Length;
            v.OutputStream.Write(bajtok);
            v.Close();
        }
        catch (Exception) { /* a kliens bontott */ }
    }

    private NavCsereValasz Iranyit(NavCsereKeres keres)
    {
        string ut = keres.Ut;
        int i = ut.IndexOf("/invoiceService/v3/", StringComparison.Ordinal);
        if (i >= 0 && keres.Metodus == "POST")
            return onlineSzamla.Kezel(ut[(i + "/invoiceService/v3/".Length)..].Trim('/'), keres.Torzs);
        i = ut.IndexOf("/analyticsService/v1/", StringComparison.Ordinal);
        if (i >= 0 && keres.Metodus == "POST")
            return eafa.Kezel(ut[(i + "/analyticsService/v1/".Length)..].Trim('/'), keres.Torzs);
        i = ut.IndexOf("/rest-api/", StringComparison.Ordinal);
        if (i >= 0)
            return m2m.Kezel(keres, ut[(i + "/rest-api/".Length)..]);
        foreach (string muvelet in NyugtaSzolgaltatas.Muveletek)
            if (ut.EndsWith("/" + muvelet, StringComparison.Ordinal) && keres.Metodus == "POST")
                return nyugta.Kezel(muvelet, keres);
        return new NavCsereValasz(404, "Ismeretlen NAV-végpont: " + ut, "text/plain");
    }

    public void Dispose()
    {
        try { figyelo.Stop(); figyelo.Close(); } catch (ObjectDisposedException) { }
    }
}
