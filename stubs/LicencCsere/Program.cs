// LicencCsere: a small working replacement of LELTAR's licence server, for runs and tests only.
// It answers on http://127.0.0.1:<port>/ the two calls LicencHttpKliens makes (POST .../activate and
// POST .../refresh, JSON, Idempotency-Key / Bearer machine token) the way LicencHttpKliens reads them, and it
// ALWAYS REFUSES: no licence, token or machine token is ever issued, so no run can pass the licence check.
//   activate (valid request)  -> 401 {"error":{"code":"INVALID_ACTIVATION","request_id":"<32 hex>"}}
//   refresh  (Bearer given)   -> 401 {"error":{"code":"INVALID_MACHINE_TOKEN","request_id":"<32 hex>"}}
//   malformed request         -> 400 {"error":{"code":"INVALID_REQUEST",...}};  other paths -> 404 NOT_FOUND
// Point the program at it with LELTAR_LICENC_URL=http://127.0.0.1:<port>/api/v1/licenses/
// Start: dotnet run --project stubs/LicencCsere -- <port>
namespace LicencCsere;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port) || port is < 1 or > 65535)
        {
            Console.Error.WriteLine("Használat: dotnet run --project stubs/LicencCsere -- <port>");
            return 2;
        }
        using var szerver = new LicencCsereSzerver(port);
        szerver.Indit();
        Console.WriteLine($"LicencCsere fut: {szerver.AlapCim} (leállítás: Ctrl+C)");
        var vege = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; vege.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => vege.TrySetResult();
        await vege.Task;
        return 0;
    }
}
