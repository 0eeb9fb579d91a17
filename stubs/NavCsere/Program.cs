// NavCsere: a small working replacement of the tax authority's (NAV) servers, for runs and tests only.
// It serves on http://127.0.0.1:<port>/ what LELTAR.NAV's clients send and parse, routed by path:
//   /invoiceService/v3/<operation>             Online Számla v3 (token exchange, manageInvoice, manageAnnulment,
//                                               queryTransactionStatus/List, queryInvoiceDigest/Data, queryTaxpayer)
//   /analyticsService/v1/<operation>           eÁFA analyticsService (document list, tax codes, customs declarations)
//   /v1/auth/token, /v1/receipt/..., ...       e-nyugta receipt v1
//   /rest-api/1.1/NavM2mCommon/..., /rest-api/1.0/NavM2mAdozo/adozoService/...   M2M token, nonce, activation, taxpayer queries
// Users, taxpayers, VAT categories, tax codes and tax-account entries come from NavCsereAdatok.json beside the program;
// everything submitted (invoices, annulments, transactions, receipts, tokens) is kept in memory for the run.
// Start: dotnet run --project stubs/NavCsere -- <port>
namespace NavCsere;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port) || port is < 1 or > 65535)
        {
            Console.Error.WriteLine("Használat: dotnet run --project stubs/NavCsere -- <port> [adatfájl]");
            return 2;
        }
        using var szerver = new NavCsereSzerver(port, args.Length > 1 ? args[1] : null);
        szerver.Indit();
        Console.WriteLine($"NavCsere fut: {szerver.AlapCim} (leállítás: Ctrl+C)");
        var vege = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; vege.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => vege.TrySetResult();
        await vege.Task;
        return 0;
    }
}
