using System.Security.Cryptography;
using System.Text.Json;

namespace LELTAR_WPF;

/// <summary>
/// A visszaváltási pontok és programcsomagok közös fájlműveletei: útvonal-ellenőrzés
/// (csatolási pont, mappán kívüli hivatkozás nélkül), zárolt olvasás, SHA-256 azonosítók
/// és atomi JSON-írás.
/// </summary>
internal static class VisszavaltasiFajlok
{
    /// <summary>
    /// ManifestHash and IrAtomikusan share these options, so a point's id equals the hash of the
    /// pont.json bytes actually written.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Ellenőrzi, hogy az útvonal egyik meglévő eleme sem csatolási pont (symlink, junction).</summary>
    internal static void EllenorizUtat(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException("Hiányzó útvonal.");
        }
        // Walks from the full path up through every parent to the drive root. Elements that do not
        // exist yet are skipped, so the path may name a file still to be created.
        string? current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            var info = new FileInfo(current);
            if ((info.Exists || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Csatolási pontot tartalmazó útvonal nem használható: " + current);
            }
            // Returns null at the root, which ends the loop.
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>Olvasásra nyit; más olvashat, de nem írhat, amíg nyitva van.</summary>
    internal static FileStream Nyit(string path)
    {
        EllenorizUtat(path);
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>Olvasásra nyit úgy, hogy a fájl a zárolás alatt lecserélhető (File.Replace) maradjon.</summary>
    internal static FileStream NyitCserehez(string path)
    {
        EllenorizUtat(path);
        // FileShare.Delete lets the file be replaced or moved while this handle is open; others
        // still cannot write to it.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
    }

    internal static string Hash(string path)
    {
        using FileStream stream = Nyit(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    internal static string ManifestHash<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json)));

    /// <summary>SHA-256 azonosító (64 hexadecimális jegy); más értéket elutasít.</summary>
    internal static string Azonosito(string? id)
    {
        // Accepts both upper- and lowercase hex and returns uppercase, matching
        // Convert.ToHexString output so plain string comparisons with hashes work.
        if (id is null || id.Length != 64 || !id.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Hibás azonosító: " + id);
        }
        return id.ToUpperInvariant();
    }

    /// <summary>A gyökér alatti relatív útvonal teljes alakja; gyökéren kívülre mutatót elutasít.</summary>
    internal static string BelsoUt(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative))
        {
            throw new InvalidDataException("Hibás relatív útvonal: " + relative);
        }
        // The trailing separator stops a sibling from passing the prefix test: root C:\a must not
        // accept C:\ab\x.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(fullRoot, relative));
        // Case-insensitive, as Windows paths are.
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A mappán kívülre mutató útvonal: " + relative);
        }
        EllenorizUtat(full);
        return full;
    }

    /// <summary>A mappa összes fájlja (almappákkal), ordinális sorrendben; csatolási pontot elutasít.</summary>
    internal static string[] Fajlok(string folder)
    {
        EllenorizUtat(folder);
        var result = new List<string>();
        foreach (string entry in Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories))
        {
            // Checked on every entry, directories included, though only files are returned.
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Csatolási pont a programcsomagban: " + entry);
            }
            if (File.Exists(entry))
            {
                result.Add(entry);
            }
        }
        // Ordinal sorting gives the same order regardless of culture or enumeration order.
        result.Sort(StringComparer.Ordinal);
        return result.ToArray();
    }

    internal static T Olvas<T>(string path)
    {
        using FileStream stream = Nyit(path);
        // A file containing JSON null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(stream, Json)
            ?? throw new InvalidDataException("Üres leíró: " + path);
    }

    /// <summary>JSON-ként írja ki az értéket: ideiglenes fájlba, lemezre ürítve, majd egy lépésben a helyére.</summary>
    internal static void IrAtomikusan<T>(string path, T value)
    {
        path = Path.GetFullPath(path);
        EllenorizUtat(path);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        string dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        // The temporary file sits in the target's directory, so the move is a rename on the same
        // volume. The Guid keeps concurrent writers apart.
        string tmp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flushed to disk before the rename, so the final name never points at unwritten
                // data.
                stream.Flush(true);
            }
            File.Move(tmp, path, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; it remains only on
            // failure.
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
        }
    }
}
