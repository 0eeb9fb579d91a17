/*
 * Stores and checks provenance records for rollback points. Each record is JSON encrypted with
 * Windows DPAPI for the current user, and its entropy is bound to the normalized store root and a
 * purpose string. Ir serializes, protects and writes atomically, and Olvas reverses these steps.
 * BiztositGyoker freezes the list of legacy point ids into an anchor file the first time it runs.
 * RogzitPontot and EllenorizPontot both call BiztositGyoker first, so the anchor always exists
 * before any per-point record is written or checked.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LELTAR_WPF;

internal static class VisszavaltasiEredetIgazolas
{
    /// <summary>
    /// The root is made absolute, its trailing separator is removed and it is upper-cased, so
    /// "C:\Tar\" and "c:\tar" give the same entropy. A record written for another root or purpose
    /// fails to unprotect.
    /// </summary>
    private static byte[] Entropia(string root, string purpose) =>
        Encoding.UTF8.GetBytes("LELTAR.rollback.1|" + Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant() + "|" + purpose);

    internal static void Ir<T>(string root, string path, string purpose, T value)
    {
        VisszavaltasiFajlok.EllenorizUtat(root);
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, VisszavaltasiFajlok.Json);
        VisszavaltasiFajlok.IrAtomikusan(path, ProtectedData.Protect(payload, Entropia(root, purpose), DataProtectionScope.CurrentUser));
    }

    internal static T Olvas<T>(string root, string path, string purpose)
    {
        try
        {
            // A JSON null result is treated as an empty record. Crypto, JSON and format errors are
            // all rethrown as InvalidDataException, so callers see a single failure type.
            var unwrapped = ProtectedData.Unprotect(VisszavaltasiFajlok.Olvas<byte[]>(path), Entropia(root, purpose), DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<T>(unwrapped) ?? throw new InvalidDataException("Üres eredetigazolás.");
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException)
        {
            throw new InvalidDataException("A helyi eredetigazolás sérült, másik tárolóhoz vagy Windows-felhasználóhoz tartozik.", ex);
        }
    }

    internal static string[] BiztositGyoker(string root)
    {
        // The anchor is a sibling of the root folder, not a file inside it: root "C:\X\Tar" gives
        // "C:\X\Tar.eredet.json".
        var anchor = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + ".eredet.json";
        // Once the anchor exists, the point folders are never enumerated again, so the legacy list
        // stays as first recorded.
        if (File.Exists(anchor)) return Olvas<string[]>(root, anchor, "eredet");
        var pointRoot = Path.Combine(root, "Pontok");
        // Folders whose names start with "." are skipped. With no Pontok folder, an empty list is
        // written.
        var ids = Directory.Exists(pointRoot) ? Directory.EnumerateDirectories(pointRoot).Where(p => !Path.GetFileName(p).StartsWith(".", StringComparison.Ordinal)).Select(p =>
        {
            var id = VisszavaltasiFajlok.Azonosito(Path.GetFileName(p));
            var pointJson = Path.Combine(p, "pont.json");
            var point = VisszavaltasiFajlok.Olvas<VisszavaltasiPont>(pointJson);
            // Only format 1, protocol 0 points may be adopted as legacy. Any newer point without
            // an anchor aborts the whole enumeration instead of being re-certified.
            if (point.Formatum != 1 || point.EredetProtokoll != 0) throw new InvalidDataException("Hiányzik az új pontok tárolójának eredetigazolása. Automatikus újrahitelesítés nincs.");
            // The hash of pont.json must equal the id taken from the folder name, so an edited
            // descriptor is rejected.
            if (VisszavaltasiFajlok.Hash(pointJson) != id) throw new InvalidDataException("A korábbi pont leírója megváltozott.");
            return id;
        }).ToArray() : [];
        Ir(root, anchor, "eredet", ids);
        return ids;
    }

    internal static void RogzitPontot(string root, string folder, string id)
    {
        BiztositGyoker(root);
        Ir(root, Path.Combine(folder, "eredet.json"), "pont", id);
    }

    /// <summary>
    /// Protocol 0 passes only if the id is in the anchored legacy list. Protocol 1 needs the
    /// point's own eredet.json to decrypt to exactly this id. Any other protocol value throws.
    /// </summary>
    internal static void EllenorizPontot(string root, string folder, string id, int protocol)
    {
        var legacy = BiztositGyoker(root);
        if (protocol == 0)
        {
            if (!legacy.Contains(id, StringComparer.Ordinal)) throw new InvalidDataException("Ismeretlen régi visszaváltási pont. Nem fogadunk el automatikusan visszaminősített leírót.");
            return;
        }
        if (protocol != 1 || Olvas<string>(root, Path.Combine(folder, "eredet.json"), "pont") != id) throw new InvalidDataException("A program–adatbázis pár helyi eredete nem igazolható.");
    }
}
