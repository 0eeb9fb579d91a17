/*
 * Answers on loopback from fixed rules alone. Apart from two request counters it keeps no state.
 * It never looks up an activation code, machine id or Bearer value, and it gives each reply a
 * fresh random request_id. The result therefore depends only on the path, the method, which
 * headers are present and which JSON fields are present.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LicencCsere;

/// <summary>A licenckiszolgáló csere-szervere: HttpListener a 127.0.0.1 címen; minden aktiválást és frissítést elutasít.</summary>
public sealed class LicencCsereSzerver : IDisposable
{
    private readonly HttpListener figyelo = new();
    private int aktivalasiKeresek;
    private int frissitesiKeresek;

    public LicencCsereSzerver(int port)
    {
        Port = port;
        AlapCim = $"http://127.0.0.1:{port}/";
        figyelo.Prefixes.Add(AlapCim);
    }

    public int Port { get; }

    /// <summary>http://127.0.0.1:port/</summary>
    public string AlapCim { get; }

    /// <summary>A kliens végpontja a program útvonalával (LELTAR_LICENC_URL értéke).</summary>
    public string VegpontCim => AlapCim + "api/v1/licenses/";

    public int AktivalasiKeresek => Volatile.Read(ref aktivalasiKeresek);
    public int FrissitesiKeresek => Volatile.Read(ref frissitesiKeresek);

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
        var (statusz, kod) = Valasz(kapcsolat.Request);
        var valasz = kapcsolat.Response;
        try
        {
            var torzs = JsonSerializer.SerializeToUtf8Bytes(new
            {
                error = new { code = kod, request_id = Guid.NewGuid().ToString("N") }
            });
            valasz.StatusCode = statusz;
            valasz.ContentType = "application/json; charset=utf-8";
            valasz.Headers["Cache-Control"] = "no-store";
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

    private (int Statusz, string Kod) Valasz(HttpListenerRequest keres)
    {
        var muvelet = keres.Url?.AbsolutePath.TrimEnd('/').Split('/').LastOrDefault();
        if (muvelet is not ("activate" or "refresh"))
            return (404, "NOT_FOUND");
        if (keres.HttpMethod != "POST")
            return (405, "METHOD_NOT_ALLOWED");
        JsonElement gyoker;
        try
        {
            using var olvaso = new StreamReader(keres.InputStream, Encoding.UTF8);
            using var dokumentum = JsonDocument.Parse(olvaso.ReadToEnd());
            gyoker = dokumentum.RootElement.Clone();
        }
        catch (JsonException)
        {
            return (400, "INVALID_REQUEST");
        }
        if (gyoker.ValueKind != JsonValueKind.Object)
            return (400, "INVALID_REQUEST");
        if (muvelet == "activate")
        {
            Interlocked.Increment(ref aktivalasiKeresek);
            if (!gyoker.TryGetProperty("aktivalokod", out var kod) || kod.ValueKind != JsonValueKind.String ||
                !gyoker.TryGetProperty("azonosito", out var gep) || gep.ValueKind != JsonValueKind.String ||
                string.IsNullOrEmpty(keres.Headers["Idempotency-Key"]))
                return (400, "INVALID_REQUEST");
            return (401, "INVALID_ACTIVATION");
        }
        Interlocked.Increment(ref frissitesiKeresek);
        if (keres.Headers["Authorization"] is not { } hitelesites ||
            !hitelesites.StartsWith("Bearer ", StringComparison.Ordinal) ||
            !gyoker.TryGetProperty("aktivalasi_azonosito", out _))
            return (400, "INVALID_REQUEST");
        return (401, "INVALID_MACHINE_TOKEN");
    }

    public void Dispose()
    {
        try { figyelo.Stop(); figyelo.Close(); } catch (ObjectDisposedException) { }
    }
}
