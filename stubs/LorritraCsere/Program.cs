// LorritraCsere: a small working replacement of the LORRITRA supplier's web shop (kanokft.hu), for runs and tests only.
// It serves on http://127.0.0.1:<port>/, from the catalogue data file LorritraKatalogus.json beside it, the pages
// LELTAR's LorritraHtmlFeldolgozo and LorritraMunkamenetEllenorzo parse, shaped as they expect:
//   /gyorsrendelo/                                   quick order: .termekcsoport > .termekkategoria > .termek rows
//   /termekek-es-szolgaltatasok/                     catalogue: .boxes with links to the main categories
//   /termekek-es-szolgaltatasok/<kategoria>/         catalogue level: .boxes with links to the sub-categories
//   /termekek-es-szolgaltatasok/<kategoria>/<al>/    category: h1 and .prodi rows (cell_A1 link + code, two_pair prices, cell_B5 unit)
//   /termekek-es-szolgaltatasok/<kategoria>/<al>/<termek>/   product data sheet: .one_product card
//   /adatlap/                                        login check: logged in (session cookie) -> "Kilépés" link; else form#login-form
//   POST /belepes/ (email, jelszo)                   login with a user of the data file: sets the session cookie, 302 -> /adatlap/
//   /kilepes/                                        logout
// Links are site-relative, so they resolve to https://kanokft.hu/... in the program, which sends its requests here
// when LELTAR_LORRITRA_URL=http://127.0.0.1:<port>/ is set.
// Start: dotnet run --project stubs/LorritraCsere -- <port> [catalogue file]
namespace LorritraCsere;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port) || port is < 1 or > 65535)
        {
            Console.Error.WriteLine("Használat: dotnet run --project stubs/LorritraCsere -- <port> [katalógusfájl]");
            return 2;
        }
        using var szerver = new LorritraCsereSzerver(port, args.Length > 1 ? args[1] : null);
        szerver.Indit();
        Console.WriteLine($"LorritraCsere fut: {szerver.AlapCim} (leállítás: Ctrl+C)");
        var vege = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; vege.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => vege.TrySetResult();
        await vege.Task;
        return 0;
    }
}
