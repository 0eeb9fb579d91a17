/*
 * Keeps an on-disk store of incoming NAV invoices for one eight-digit tax number and environment.
 * The list file lista.json holds the sync timestamps and the raw invoice-digest XML strings. Each
 * invoice's details are kept in a separate file under "tetelek", named after the SHA-256 of its
 * digest XML. Every file is wrapped in a version-1 envelope that holds a hash of its payload, so a
 * file that does not match its hash is refused on read. A lock file lets one process at a time
 * hold the store, and detail saves get revision numbers from a counter shared by every instance.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using LELTAR.NAV;

namespace LELTAR_WPF;

/// <summary>
/// Ellenoriz only accepts this state if Verzio is 1, Azonossag matches the store, every date is UTC
/// and not before KezdetUtc, and the two check dates are either both set or both null.
/// </summary>
internal sealed record NavBejovoTaroltAllapot(
    int Verzio,
    string Azonossag,
    DateTime TortenetKovetkezoUtc,
    DateTime? FrissitesIgUtc,
    DateTime? EllenorzesKovetkezoUtc,
    DateTime? EllenorzesIgUtc,
    DateTime? UtolsoTeljesEllenorzesUtc,
    IReadOnlyList<string> Kivonatok,
    IReadOnlyList<string>? NemElerhetoSzamlak = null)
{
    /// <summary>
    /// This is the lower bound for every stored timestamp, and the TortenetKovetkezoUtc of a fresh,
    /// empty state.
    /// </summary>
    internal static readonly DateTime KezdetUtc = new(2018, 7, 1, 0, 0, 0, DateTimeKind.Utc);
}

internal sealed class NavBejovoTarolo
{
    /// <summary>
    /// Static, so each revision number is unique and increasing across all stores in the process.
    /// </summary>
    private static long utolsoReszletRevizio;

    private readonly string konyvtar;
    private readonly string azonossag;
    /// <summary>
    /// Keyed by the raw digest XML with ordinal comparison. It only covers details saved by this
    /// instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> reszletReviziok = new(StringComparer.Ordinal);
    private long reszletRevizio;
    private string ListaUt => Path.Combine(konyvtar, "lista.json");
    internal string Azonossag => azonossag;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic against concurrent MentReszlet calls.
    /// </summary>
    internal long ReszletRevizio => Interlocked.Read(ref reszletRevizio);
    /// <summary>
    /// Returns 0 for a digest whose details were not saved through this instance.
    /// </summary>
    internal long ReszletRevizioja(NavSzamlaKivonat item) => reszletReviziok.GetValueOrDefault(item.NyersXml);
    internal NavBejovoTarolo(string gyoker, string adoszam, NavKornyezet kornyezet)
    {
        // For example, "12345678" passes, while null, seven digits or non-ASCII digits throw.
        if (adoszam == null || adoszam.Length != 8 || !adoszam.All(char.IsAsciiDigit))
            throw new ArgumentException("Nyolcjegyű NAV-adószámtörzs szükséges.");

        // Adding the environment code keeps stores for different environments in separate folders.
        azonossag = adoszam + "-" + NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet);
        konyvtar = Path.Combine(Path.GetFullPath(gyoker), azonossag);
    }

    /// <summary>
    /// FileShare.None makes any second open of the lock file fail with IOException until the
    /// returned stream is disposed. This version does not retry.
    /// </summary>
    internal IDisposable Lefoglal()
    {
        Directory.CreateDirectory(konyvtar);
        return new FileStream(Path.Combine(konyvtar, "frissites.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Polls the same lock every 100 ms instead of failing. Cancellation surfaces as
    /// OperationCanceledException, either before an attempt or during the delay.
    /// </summary>
    internal async Task<IDisposable> LefoglalAsync(CancellationToken token)
    {
        Directory.CreateDirectory(konyvtar);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(Path.Combine(konyvtar, "frissites.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            // MS5.74: a más folyamat lockja ne tartsa dolgon a hívó UI-
            // szálát. A várakozás lemondható marad.
            catch (IOException)
            {
            }

            await Task.Delay(100, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A missing file yields a version-1 state starting at KezdetUtc with no digests. An existing
    /// file must pass the hash check and Ellenoriz, otherwise InvalidDataException is thrown.
    /// </summary>
    internal NavBejovoTaroltAllapot Betolt()
    {
        var path = ListaUt;
        if (!File.Exists(path))
            return new NavBejovoTaroltAllapot(1, azonossag, NavBejovoTaroltAllapot.KezdetUtc,
                null, null, null, null, Array.Empty<string>());
        var state = Olvas<NavBejovoTaroltAllapot>(path);
        Ellenoriz(state);
        return state;
    }

    internal DateTime ListaModositvaUtc() => File.GetLastWriteTimeUtc(ListaUt);
    internal DateTime ReszletMappaModositvaUtc() =>
        Directory.GetLastWriteTimeUtc(Path.Combine(konyvtar, "tetelek"));
    /// <summary>
    /// Validates the new state first, then re-reads and validates the file already on disk. Only if
    /// both pass is the file replaced.
    /// </summary>
    internal void Ment(NavBejovoTaroltAllapot state)
    {
        Ellenoriz(state);
        // MS5.78: a felülírás előtt is ellenőrizni kell a meglévő
        // fájlt, hogy hibás/idegen tárat ne írjunk felül.
        Betolt();
        Ir(ListaUt, state);
    }

    /// <summary>
    /// Every digest is parsed again through Kivonat, so one malformed entry rejects the whole
    /// state.
    /// </summary>
    private void Ellenoriz(NavBejovoTaroltAllapot state)
    {
        if (state is null || state.Verzio != 1 || state.Azonossag != azonossag
            || state.Kivonatok is null
            || !Utc(state.TortenetKovetkezoUtc)
            || !Utc(state.FrissitesIgUtc)
            || !Utc(state.EllenorzesKovetkezoUtc)
            || !Utc(state.EllenorzesIgUtc)
            || !Utc(state.UtolsoTeljesEllenorzesUtc)
            || state.EllenorzesKovetkezoUtc.HasValue != state.EllenorzesIgUtc.HasValue)
        {
            throw new InvalidDataException("A helyi NAV-számlatár sérült vagy másik céghez tartozik; nem lett felülírva.");
        }
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var d in state.Kivonatok)
        {
            // Duplicates are detected by SzamlaKulcs, not by the raw XML text.
            if (!keys.Add(SzamlaKulcs(Kivonat(d))))
                throw new InvalidDataException("Ismétlődő számla a helyi NAV-tárban.");
        }
        // Every unavailable-invoice key must belong to a digest in this same state.
        if (state.NemElerhetoSzamlak?.Any(k => !keys.Contains(k)) == true)
            throw new InvalidDataException("Ismeretlen számla elérhetőségi állapota a NAV-tárban.");
    }

    /// <summary>
    /// Null passes. A value counts only if its Kind is Utc and it is not before KezdetUtc.
    /// </summary>
    private static bool Utc(DateTime? value) =>
        !value.HasValue || (value.Value.Kind == DateTimeKind.Utc && value.Value >= NavBejovoTaroltAllapot.KezdetUtc);

    /// <summary>
    /// Wraps the stored element in a one-page digest response so the normal response parser can
    /// read it. Single throws unless exactly one invoice comes back.
    /// </summary>
    internal static NavSzamlaKivonat Kivonat(string raw)
    {
        var root = NavValaszFeldolgozo.OlvasXml(raw).Root;
        if (root?.Name.LocalName != "invoiceDigest") throw new InvalidDataException("Hibás helyi NAV-kivonat.");
        var item = NavValaszFeldolgozo.FeldolgozQueryInvoiceDigestValaszt(
            new XDocument(new XElement("cache",
                new XElement("invoiceDigestResult",
                    new XElement("currentPage", 1),
                    new XElement("availablePage", 1),
                    root))), true).Szamlak.Single();
        if (item.PartnerAdoszam.Length != 8 || !item.PartnerAdoszam.All(char.IsAsciiDigit)
            || string.IsNullOrWhiteSpace(item.Bizonylatszam))
            throw new InvalidDataException("Hiányos helyi számlaazonosító.");
        // The return value is discarded; the call only makes a digest without a parsable insDate
        // fail here.
        IktatasUtc(item);
        return item;
    }
    /// <summary>
    /// A JSON array keeps the key parts separate: for partner 12345678, number A-1 and no batch
    /// index it gives ["12345678","A-1",""].
    /// </summary>
    internal static string SzamlaKulcs(NavSzamlaKivonat item) => JsonSerializer.Serialize(new[]
    {
        item.PartnerAdoszam,
        item.Bizonylatszam,
        item.KotegIndex?.ToString(CultureInfo.InvariantCulture) ?? ""
    });

    /// <summary>
    /// AssumeUniversal together with AdjustToUniversal gives a Utc-kind result. A missing insDate
    /// passes null to TryParse, which fails and throws.
    /// </summary>
    internal static DateTime IktatasUtc(NavSzamlaKivonat item)
    {
        if (!DateTime.TryParse(NavValaszFeldolgozo.OlvasXml(item.NyersXml).Root!.Elements()
                .SingleOrDefault(e => e.Name.LocalName == "insDate")?.Value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var ido))
            throw new InvalidDataException("Hiányzó NAV iktatási időpont.");
        return ido;
    }

    /// <summary>
    /// Any change in the digest text gives a new file name, so details of an older digest are never
    /// read for a newer one.
    /// </summary>
    private string ReszletUt(NavSzamlaKivonat item) => Path.Combine(konyvtar, "tetelek",
        Hash(Encoding.UTF8.GetBytes(item.NyersXml)) + ".json");
    internal bool VanReszlet(NavSzamlaKivonat item) => File.Exists(ReszletUt(item));
    internal NavBejovoSzamla Reszlet(NavSzamlaKivonat item, bool ujraFeldolgozastMent = false)
    {
        var result = Olvas<NavBejovoSzamla>(ReszletUt(item));
        if (result.Bizonylatszam != item.Bizonylatszam || result.BeszallitoAdoszam != item.PartnerAdoszam
            || result.Tetelek is null)
            throw new InvalidDataException("Eltérő számlarészlet a helyi NAV-tárban.");

        // Details saved with reader version below 4 are parsed again from their stored XML,
        // keeping the stored NyersValaszXml. They are written back only when ujraFeldolgozastMent
        // is set.
        if (result.OlvasoVerzio < 4)
        {
            if (string.IsNullOrWhiteSpace(result.NyersXml))
                throw new InvalidDataException("A helyi számlából hiányzik az újrafeldolgozható NAV-XML.");
            try
            {
                result = NavBejovoSzamlaOlvaso.FeldolgozAdatot(
                    NavValaszFeldolgozo.OlvasXml(result.NyersXml),
                    item.Bizonylatszam,
                    item.PartnerAdoszam,
                    item.KotegIndex) with { NyersValaszXml = result.NyersValaszXml };
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or System.Xml.XmlException
                or FormatException)
            {
                throw new InvalidDataException("A helyi NAV-XML nem dolgozható fel újra.", ex);
            }
            if (ujraFeldolgozastMent)
                MentReszlet(item, result);
        }
        return result;
    }

    internal void MentReszlet(NavSzamlaKivonat item, NavBejovoSzamla result)
    {
        if (result.Bizonylatszam != item.Bizonylatszam || result.BeszallitoAdoszam != item.PartnerAdoszam
            || result.Tetelek is null)
            throw new InvalidDataException("A letöltött számlarészlet nem egyezik a kért számlával.");
        // The file is written first and the revision is raised afterwards, so a failed write
        // leaves the revisions as they were.
        Ir(ReszletUt(item), result);
        var revizio = Interlocked.Increment(ref utolsoReszletRevizio);
        reszletReviziok[item.NyersXml] = revizio;
        Interlocked.Exchange(ref reszletRevizio, revizio);
    }

    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    /// <summary>
    /// FileShare.Delete lets another writer delete the file while it is being read.
    /// </summary>
    private static T Olvas<T>(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            var boritek = JsonSerializer.Deserialize<Boritek>(stream);
            // The hash is compared as uppercase hex of the payload bytes. A version other than 1
            // or a missing payload fails the same way.
            if (boritek?.Verzio != 1 || boritek.Adat is null || boritek.Hash != Hash(boritek.Adat))
                throw new InvalidDataException("A NAV-tár ellenőrzőösszege hibás.");
            var obj = JsonSerializer.Deserialize<T>(boritek.Adat);
            if (obj is null) throw new InvalidDataException("Hiányzó NAV-tartalom.");
            return obj;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("A helyi NAV-tár JSON-tartalma sérült.", ex);
        }
    }
    private static void Ir<T>(string path, T data)
    {
        // The payload is serialized once, so the stored hash covers exactly the bytes saved.
        var adat = JsonSerializer.SerializeToUtf8Bytes(data);
        AtomiFajlIro.Ir(path, JsonSerializer.SerializeToUtf8Bytes(new Boritek(1, Hash(adat), adat)), true);
    }
    private sealed record Boritek(int Verzio, string Hash, byte[] Adat);
}
