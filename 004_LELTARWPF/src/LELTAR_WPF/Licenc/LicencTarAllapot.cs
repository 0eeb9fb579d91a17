/*
 * Stores the license state as JSON encrypted with DPAPI for the current user, using a fixed
 * entropy byte array. Olvas decrypts, deserializes and validates it, returning Ures when the file
 * or its directory is missing. Ir validates first, then serializes, encrypts and hands the bytes
 * to AtomiFajlIro.Ir. Both paths zero the plaintext buffer afterwards, and ZarIrashoz opens an
 * exclusive lock file next to the store.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LELTAR_WPF.Licenc;

internal sealed record LicencTarAllapot(
    int Verzio,
    FuggoLicencAktivalas? FuggoAktivalas,
    LicencGepHitelesito? Hitelesito,
    string? UtolsoErvenyesToken,
    long UtolsoEllenorzottUtc = 0,
    LicencKeretJel? KeretJel = null)
{
    /// <summary>
    /// Version 1 with every member null and a timestamp of 0, which satisfies every rule in
    /// Ellenoriz.
    /// </summary>
    internal static LicencTarAllapot Ures { get; } = new(1, null, null, null);

    /// <summary>
    /// Replaces the generated record text, which would list every member including the token, with
    /// the type name alone.
    /// </summary>
    public override string ToString() => "LicencTarAllapot";
}

internal sealed class VedettLicencTar
{
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("LELTAR.DesktopLicense.v1");
    private readonly string ut;

    public VedettLicencTar(string fajl) => ut = Path.GetFullPath(fajl);

    internal LicencTarAllapot Olvas()
    {
        byte[] titkositott;
        try
        {
            using FileStream fs = new(
                ut,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            titkositott = LicencFormatum.OlvasKorlatozva(fs, 32768);
        }
        catch (FileNotFoundException) { return LicencTarAllapot.Ures; }
        catch (DirectoryNotFoundException) { return LicencTarAllapot.Ures; }

        // Decryption errors, such as data written by another user, propagate, and only the two
        // missing-path cases map to Ures.
        byte[] plain = ProtectedData.Unprotect(titkositott, Entropia, DataProtectionScope.CurrentUser);
        try
        {
            LicencTarAllapot? allapot = JsonSerializer.Deserialize<LicencTarAllapot>(plain);
            if (allapot == null) throw new InvalidDataException();
            Ellenoriz(allapot);
            return allapot;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal void Ir(LicencTarAllapot allapot)
    {
        Ellenoriz(allapot);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(allapot);
        try
        {
            byte[] titkositott = ProtectedData.Protect(plain, Entropia, DataProtectionScope.CurrentUser);
            AtomiFajlIro.Ir(ut, titkositott, true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal FileStream ZarIrashoz()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ut)!);
        const FileShare megosztas = FileShare.None;
        // FileShare.None makes a second opener fail while this stream is held, and the caller owns
        // disposing it to release the lock.
        return new FileStream(ut + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, megosztas);
    }

    private static void Ellenoriz(LicencTarAllapot allapot)
    {
        FuggoLicencAktivalas? aktivalas = allapot.FuggoAktivalas;
        LicencGepHitelesito? hitelesito = allapot.Hitelesito;
        LicencKeretJel? jel = allapot.KeretJel;
        // The rules are: version 1, and the timestamp between 0 and the upper bound. A KeretJel
        // needs Hitelesito, a token, a non-empty Guid and Lejarat in range. A nonzero timestamp
        // needs a token. A pending activation excludes Hitelesito. A token needs Hitelesito and a
        // length from 1 to 16384. For example, a token without Hitelesito throws.
        bool ervenytelen =
            allapot.Verzio != 1 ||
            (allapot.UtolsoEllenorzottUtc is < 0 or > 253_402_300_799) ||
            (jel != null &&
                (hitelesito == null ||
                 allapot.UtolsoErvenyesToken == null ||
                 jel.Azonosito == Guid.Empty ||
                 jel.Lejarat is < 1 or > 253_402_300_799)) ||
            (allapot.UtolsoErvenyesToken == null &&
                allapot.UtolsoEllenorzottUtc != 0) ||
            (aktivalas != null &&
                (hitelesito != null ||
                 !LicencFormatum.Titok(aktivalas.Aktivalokod) ||
                 !LicencFormatum.KisbetusHex(aktivalas.GepLenyomat, 64) ||
                 !LicencFormatum.Kod(aktivalas.KeresKulcs, 16, 128, true))) ||
            (hitelesito != null &&
                (!LicencFormatum.Titok(hitelesito.GepToken) ||
                 !LicencFormatum.KisbetusHex(hitelesito.GepLenyomat, 64) ||
                 !LicencFormatum.Kod(hitelesito.KeresKulcs, 16, 128, true))) ||
            (allapot.UtolsoErvenyesToken is { } token &&
                (hitelesito == null || token.Length is 0 or > 16384));
        if (ervenytelen) throw new InvalidDataException();
    }
}
