/*
 * Stores NAV credentials as encrypted JSON in a file and zeroes the plaintext buffers after use.
 * Betolt and MentEllenorzottAdatot pass the JSON bytes through Felold and Vedi. On Windows these
 * use DPAPI bound to the current user; elsewhere they use AES-GCM with a 32-byte key kept in a
 * separate per-user file that Kulcs creates on first use. The save method performs no validation
 * itself, so validated data comes from ElokeszitMenteshez, which also checks the tax number
 * through EllenorizAdoszamTorzsszamot.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LELTAR.NAV;

/// <summary>
/// A NAV hitelesítési adatok és az M2M-profil fájljainak titkosított tárolása. Windows alatt DPAPI
/// (CurrentUser), más rendszeren AES-GCM a felhasználói profilban tartott, csak a felhasználó által olvasható kulccsal.
/// </summary>
internal static class NavHitelesitesiFajlTarolo
{
    /// <summary>
    /// Serves as both DPAPI entropy and AES-GCM associated data; changing it makes every existing
    /// file undecryptable.
    /// </summary>
    private static readonly byte[] Entropia = "LELTAR.NAV.hitelesites.v1"u8.ToArray();
    /// <summary>
    /// First byte of the AES-GCM format, followed by a 12-byte nonce, a 16-byte tag and the
    /// ciphertext.
    /// </summary>
    private const byte AesGcmVerzio = 1;

    internal static bool VanMentettAdat(string fajlUt) => File.Exists(fajlUt);

    internal static NavHitelesitesiAdatok Betolt(string fajlUt)
    {
        // A missing file yields empty credentials rather than an error.
        if (!File.Exists(fajlUt)) return new NavHitelesitesiAdatok();
        byte[] tisztan = Felold(File.ReadAllBytes(fajlUt));
        // The decrypted JSON is wiped in finally whether or not deserialization succeeds. A JSON
        // null literal counts as an empty file, and malformed JSON becomes InvalidDataException.
        try
        {
            return JsonSerializer.Deserialize<NavHitelesitesiAdatok>(tisztan)
                ?? throw new InvalidDataException("Üres NAV hitelesítési fájl.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("A NAV hitelesítési fájl sérült.", ex);
        }
        finally { CryptographicOperations.ZeroMemory(tisztan); }
    }

    /// <summary>Megtisztított, teljes másolat; az adószámból az adószámtörzs marad.</summary>
    internal static NavHitelesitesiAdatok ElokeszitMenteshez(NavHitelesitesiAdatok adatok)
    {
        ArgumentNullException.ThrowIfNull(adatok);
        // The password is kept exactly as entered, while the other text fields are trimmed and the
        // tax number is reduced to its 8-digit base.
        var tiszta = new NavHitelesitesiAdatok
        {
            TaxNumber = EllenorizAdoszamTorzsszamot(adatok.TaxNumber),
            TechnicalUser = (adatok.TechnicalUser ?? "").Trim(),
            Password = adatok.Password ?? "",
            SigningKey = (adatok.SigningKey ?? "").Trim(),
            ExchangeKey = (adatok.ExchangeKey ?? "").Trim(),
        };
        if (tiszta.Hianyos)
            throw new ArgumentException(
                "A NAV adószám, technikai felhasználó, jelszó, aláírókulcs és cserekulcs mind kötelező.");
        // The exchange key length is counted in UTF-8 bytes and must be 16, 24 or 32.
        if (Encoding.UTF8.GetByteCount(tiszta.ExchangeKey) is not (16 or 24 or 32))
            throw new ArgumentException("A NAV cserekulcs 16 karakteres.");
        return tiszta;
    }

    internal static void MentEllenorzottAdatot(string fajlUt, NavHitelesitesiAdatok adatok)
    {
        ArgumentNullException.ThrowIfNull(adatok);
        string? mappa = Path.GetDirectoryName(fajlUt);
        // The folder is created on demand; a bare file name has no folder part and skips this.
        if (!string.IsNullOrEmpty(mappa)) Directory.CreateDirectory(mappa);
        byte[] tisztan = JsonSerializer.SerializeToUtf8Bytes(adatok);
        // Writes go to a uniquely named temporary file next to the target, flushed to disk, and
        // then File.Move with overwrite replaces the old file, so an interrupted write leaves the
        // previous file in place.
        string ideiglenes = fajlUt + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] rejtett = Vedi(tisztan);
            using (var folyam = new FileStream(ideiglenes, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { folyam.Write(rejtett); folyam.Flush(true); }
            File.Move(ideiglenes, fajlUt, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(tisztan);
            // After a successful move the temporary name no longer exists, and File.Delete does
            // nothing for a missing file; after a failure it removes the partial file.
            File.Delete(ideiglenes);
        }
    }

    internal static void Torol(string fajlUt)
    {
        if (File.Exists(fajlUt)) File.Delete(fajlUt);
    }

    /// <summary>8 számjegyű adószámtörzs; a teljes (12345678-1-12 vagy 11 jegyű) adószámból is.</summary>
    internal static string EllenorizAdoszamTorzsszamot(string? adoszam)
    {
        // Accepts 8 or 11 plain digits, or 13 characters with hyphens at positions 8 and 10.
        // Removing index 10 before index 8 keeps the second index valid; e.g. "12345678-1-12" is
        // checked as "12345678112".
        string ertek = (adoszam ?? "").Trim();
        bool jo = ertek.Length switch
        {
            8 or 11 => ertek.All(char.IsAsciiDigit),
            13 => ertek[8] == '-' && ertek[10] == '-' && ertek.Remove(10, 1).Remove(8, 1).All(char.IsAsciiDigit),
            _ => false
        };
        if (!jo)
            throw new ArgumentException(
                "Az adószám formátuma hibás: 8 számjegyű adószámtörzs vagy 12345678-1-12 alakú adószám szükséges.",
                nameof(adoszam));
        // Every accepted form starts with the 8-digit base, so the first 8 characters are
        // returned.
        return ertek[..8];
    }

    internal static byte[] Vedi(byte[] tisztan)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(tisztan, Entropia, DataProtectionScope.CurrentUser);
        // A fresh random nonce is used on every call. The output is 29 bytes longer than the
        // input: the version at 0, the nonce at 1–12, the tag at 13–28 and the ciphertext from 29.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] eredmeny = new byte[1 + 12 + 16 + tisztan.Length];
        eredmeny[0] = AesGcmVerzio;
        nonce.CopyTo(eredmeny, 1);
        using var aes = new AesGcm(Kulcs(), 16);
        aes.Encrypt(nonce, tisztan, eredmeny.AsSpan(29), eredmeny.AsSpan(13, 16), Entropia);
        return eredmeny;
    }

    internal static byte[] Felold(byte[] rejtett)
    {
        ArgumentNullException.ThrowIfNull(rejtett);
        if (OperatingSystem.IsWindows())
            return ProtectedData.Unprotect(rejtett, Entropia, DataProtectionScope.CurrentUser);
        // Input shorter than the 29-byte header, or with an unknown version byte, is rejected
        // before decryption; a tag mismatch makes Decrypt throw a CryptographicException.
        if (rejtett.Length < 29 || rejtett[0] != AesGcmVerzio)
            throw new InvalidDataException("A titkosított NAV-adatfájl formátuma ismeretlen.");
        byte[] tisztan = new byte[rejtett.Length - 29];
        using var aes = new AesGcm(Kulcs(), 16);
        aes.Decrypt(rejtett.AsSpan(1, 12), rejtett.AsSpan(29), rejtett.AsSpan(13, 16), tisztan, Entropia);
        return tisztan;
    }

    /// <summary>
    /// Only the non-Windows path calls this. It returns the existing key file, or creates one with
    /// CreateNew and owner-only Unix permissions; if another process created the file first, the
    /// IOException filter rereads it so both use the same key.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static byte[] Kulcs()
    {
        string mappa = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), "LELTAR");
        string ut = Path.Combine(mappa, "nav-adatvedelem.kulcs");
        if (File.Exists(ut)) return File.ReadAllBytes(ut);
        Directory.CreateDirectory(mappa);
        byte[] kulcs = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var folyam = new FileStream(ut, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            folyam.Write(kulcs);
            folyam.Flush(true);
            return kulcs;
        }
        catch (IOException) when (File.Exists(ut))
        {
            return File.ReadAllBytes(ut);
        }
    }
}
