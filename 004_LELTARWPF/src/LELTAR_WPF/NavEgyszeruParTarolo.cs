/*
 * Keeps one per-machine JSON file of simple NAV pairs and exclusions, named from the NAV identity
 * and database key. Betolt reads and validates that file. Modosit holds a lock file, reloads the
 * state, applies the caller's change and validates it, then rewrites the file only if a list
 * changed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace LELTAR_WPF;

/// <summary>
/// Gép-specifikus sérülésmentes tartalék az egyszerű NAV-párosításhoz.
/// </summary>
internal sealed class NavEgyszeruParTarolo
{
    private readonly string hatokor, fajl;

    internal NavEgyszeruParTarolo(string gyoker, string navAzonossag,
        string adatbazisKulcs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(navAzonossag);
        ArgumentException.ThrowIfNullOrWhiteSpace(adatbazisKulcs);
        // Example: identity "A" and key "B" give the scope "A|B". The SHA-256 of that scope,
        // written as 64 uppercase hex characters plus ".json", is the file name, so each input
        // pair gets its own file.
        hatokor = navAzonossag + "|" + adatbazisKulcs;
        string hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(hatokor)));
        fajl = Path.Combine(gyoker, hash + ".json");
    }

    internal NavEgyszeruParok Betolt()
    {
        try
        {
            using FileStream fs = new(fajl, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            using JsonDocument doc = JsonDocument.Parse(fs);
            // Ellenoriz also runs after deserializing, so a file from another scope, or one with
            // bad content, raises InvalidDataException instead of returning data.
            NavTaroltJsonEllenorzo.EgyertelmuJson(doc.RootElement);
            NavEgyszeruParok state = JsonSerializer.Deserialize<NavEgyszeruParok>(
                doc.RootElement)!;
            Ellenoriz(state);
            return state;
        }
        catch (FileNotFoundException)
        {
            // A missing file or folder is not an error. It gives an empty state with the current
            // scope, so the first Modosit starts from nothing.
            return new NavEgyszeruParok(hatokor, Array.Empty<NavEgyszeruPar>(),
                Array.Empty<NavEgyszeruPar>());
        }
        catch (DirectoryNotFoundException)
        {
            return new NavEgyszeruParok(hatokor, Array.Empty<NavEgyszeruPar>(),
                Array.Empty<NavEgyszeruPar>());
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(
                "A mentett egyszerű NAV-párosítás sérült.", ex);
        }
    }

    /// <summary>
    /// Friss állapotból indít, atomi és gépszintű zárolt módosítást.
    /// </summary>
    internal NavEgyszeruParok Modosit(
        Func<NavEgyszeruParok, NavEgyszeruParok> muvelet)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fajl)!);
        using FileStream zar = new(fajl + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        // The reload happens while the lock stream is open with FileShare.None, so the callback
        // sees the latest saved state; another opener fails until the lock is disposed.
        NavEgyszeruParok valtozatlan = Betolt();
        NavEgyszeruParok uj = muvelet(valtozatlan);
        Ellenoriz(uj);
        // SequenceEqual is order-sensitive, so a reordered list counts as a change. An unchanged
        // result is not written.
        if (!valtozatlan.Parok.SequenceEqual(uj.Parok) ||
            !valtozatlan.Kizarasok.SequenceEqual(uj.Kizarasok))
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(uj);
            AtomiFajlIro.Ir(fajl, bytes, allowOverwrite: true);
        }
        return uj;
    }

    /// <summary>
    /// A null state fails the scope comparison and throws.
    /// </summary>
    private void Ellenoriz(NavEgyszeruParok? state)
    {
        if (state?.Hatokor != hatokor || !Ervenyes(state.Parok) ||
            !Ervenyes(state.Kizarasok) ||
            state.Parok.Select(p => p.SzamlaKulcs).Distinct().Count() != state.Parok.Length ||
            state.Parok.Select(p => p.BevetelezesId).Distinct().Count() != state.Parok.Length ||
            state.Parok.Intersect(state.Kizarasok).Any())
            throw new InvalidDataException(
                "A mentett egyszerű NAV-párosítás adatai érvénytelenek.");
    }

    /// <summary>
    /// An empty array is valid. Null, duplicate entries, a BevetelezesId of zero or less, or a
    /// blank key makes the list invalid.
    /// </summary>
    private static bool Ervenyes(NavEgyszeruPar[]? parok) =>
        parok != null && parok.Distinct().Count() == parok.Length &&
        parok.All(p => p is { BevetelezesId: > 0 } &&
            !string.IsNullOrWhiteSpace(p.SzamlaKulcs) &&
            !string.IsNullOrWhiteSpace(p.BevetelezesKulcs));
}
