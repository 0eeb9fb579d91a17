/*
 * Works out the NAV-confirmed processing status of outgoing invoice list rows, keyed by
 * transaction id and the row's index. Betolt fills statuses from evidence files saved on disk.
 * EllenorizAsync starts from that result and uses the supplied delegate to query only transactions
 * that still have no status. It reports progress through frissit after each query. It writes an
 * evidence file once every row of a transaction is DONE or ABORTED. Evidence is stored per tax
 * number and environment, and a file is accepted only if its stored identity and transaction id
 * match.
 */
using LELTAR.NAV;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace LELTAR_WPF;

internal sealed class NavKimenoAllapotEllenorzo
{
    string gyoker;
    string adoszam;
    NavKornyezet kornyezet;
    /// <summary>
    /// Written into each evidence file and checked on reading, so evidence saved for another tax
    /// number or environment is rejected.
    /// </summary>
    string Azonossag => adoszam + "-" + NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);
    /// <summary>
    /// The file name is the hex SHA-256 of the UTF-8 transaction id, giving a fixed 64-character
    /// name whatever characters the id contains.
    /// </summary>
    string Ut(string tx) => Path.Combine(gyoker, Azonossag, "feldolgozasi-allapot", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tx))) + ".json");
    public NavKimenoAllapotEllenorzo(string gyoker, string adoszam, NavKornyezet kornyezet) { this.gyoker = gyoker; this.adoszam = adoszam; this.kornyezet = kornyezet; }

    internal IReadOnlyList<NavKimenoListaAdat> Betolt(IReadOnlyList<NavKimenoListaAdat> adatok)
    {
        // The cache lives for one call, so rows that share a transaction read its file only once.
        var cache = new Dictionary<string, NavTranzakcioVizsgalatEredmeny?>();
        return adatok.Select(a => { var tx = a.Kivonat.TransactionId; if (!cache.TryGetValue(tx, out var v)) cache[tx] = v = Olvas(tx); return a with { IgazoltNavAllapot = Allapot(a, v) }; }).ToArray();
    }

    internal async Task EllenorizAsync(IReadOnlyList<NavKimenoListaAdat> adatok, Func<string, CancellationToken, Task<NavTranzakcioVizsgalatEredmeny?>> lekerdez, Action<IReadOnlyList<NavKimenoListaAdat>, string> frissit, CancellationToken token)
    {
        var lista = Betolt(adatok).ToArray();
        // transactionId szerint csoportosítunk, és csak azt kérdezzük le, amihez még nincs igazolt állapot.
        var csoportok = lista.Select((a, i) => (a, i)).Where(x => x.a.IgazoltNavAllapot.Length == 0 && !string.IsNullOrWhiteSpace(x.a.Kivonat.TransactionId)).GroupBy(x => x.a.Kivonat.TransactionId).ToArray();
        int kesz = 0; frissit(lista.ToArray(), $"NAV-állapot ellenőrzése: {kesz}/{csoportok.Length}");
        foreach (var csoport in csoportok)
        {
            token.ThrowIfCancellationRequested();
            var valasz = await lekerdez(csoport.Key, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // A null reply, or one for another transaction or environment, is ignored. Its rows
            // stay without a status, but progress still advances.
            if (valasz?.TransactionId == csoport.Key && valasz.Kornyezet == kornyezet)
            {
                foreach (var x in csoport) lista[x.i] = x.a with { IgazoltNavAllapot = Allapot(x.a, valasz) };
                // Csak végleges NAV-válasz zárja le újraolvasás nélkülre az adott számla sorát.
                if (csoport.All(x => lista[x.i].IgazoltNavAllapot is "DONE" or "ABORTED"))
                {
                    // Rows with SAVED or PROCESSING get no evidence file, so they are queried
                    // again on a later run.
                    var ut = Ut(csoport.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(ut)!);
                    AtomiFajlIro.Ir(ut, JsonSerializer.SerializeToUtf8Bytes(new Bizonyitek(Azonossag, csoport.Key, valasz.ValaszXml)), true);
                }
            }
            // Each report gets a fresh copy of the array, so later replacements in lista do not
            // change what the callback already received.
            frissit(lista.ToArray(), $"NAV-állapot ellenőrzése: {++kesz}/{csoportok.Length}");
        }
    }

    internal static string Allapot(NavKimenoListaAdat adat, NavTranzakcioVizsgalatEredmeny? valasz)
    {
        if (valasz == null || valasz.TransactionId != adat.Kivonat.TransactionId) return "";
        // Exactly one result must carry the row's Index and one of the four listed statuses. No
        // match, duplicate matches or any other status give "".
        var soronkentiek = valasz.FeldolgozasiEredmenyek.Where(r => r.Index == adat.Kivonat.Index).ToArray();
        return soronkentiek.Length == 1 && soronkentiek[0].InvoiceStatus is "DONE" or "ABORTED" or "SAVED" or "PROCESSING"
            ? soronkentiek[0].InvoiceStatus : "";
    }

    LELTAR.NAV.NavTranzakcioVizsgalatEredmeny? Olvas(string tx)
    {
        // A blank id is never looked up. The listed IO, access, JSON, XML and argument failures
        // make the file count as absent, so the transaction is queried again; other exceptions
        // propagate.
        if (string.IsNullOrWhiteSpace(tx)) return null;
        // Csak a saját adószámhoz és környezethez, valamint az adott tranzakcióhoz tartozó mentett válasz fogadható el.
        try { var u = Ut(tx); if (!File.Exists(u)) return null; var b = JsonSerializer.Deserialize<Bizonyitek>(File.ReadAllBytes(u)); if (b?.Azonossag != Azonossag || b.TransactionId != tx) return null; return LELTAR.NAV.NavValaszFeldolgozo.FeldolgozTranzakcioVizsgalatValaszt(tx, kornyezet, XDocument.Parse(b.Xml), b.Xml, s => s, _ => Array.Empty<string>()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Xml.XmlException or ArgumentException) { return null; }
    }

    private sealed record Bizonyitek(string Azonossag, string TransactionId, string Xml);
}
