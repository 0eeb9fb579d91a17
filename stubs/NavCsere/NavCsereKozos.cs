/*
 * Provides SHA-512 and SHA3-512 hex digests, an uppercased SHA-256 Base64 digest, AES-ECB
 * encryption with PKCS7 padding, invariant-culture time, date and amount formatting, XML lookups
 * that match on local names only, and random identifiers made of uppercase letters and digits.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace NavCsere;

/// <summary>A NAV-szerver hibaválasza (funcCode ERROR / errorCode / message).</summary>
public sealed class NavCsereHiba(string kod, string uzenet, int statusz = 400) : Exception(uzenet)
{
    public string Kod { get; } = kod;
    public int Statusz { get; } = statusz;
}

/// <summary>Kriptográfia és XML-segédek, ahogy a NAV a kliens kéréseit ellenőrzi.</summary>
internal static class NavCsereKozos
{
    internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static string Sha512Hex(string szoveg) => Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(szoveg)));

    internal static string Sha3Hex(string szoveg) => Convert.ToHexString(SHA3_512.HashData(Encoding.UTF8.GetBytes(szoveg)));

    internal static string Sha256Base64Nagy(string szoveg) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(szoveg))).ToUpperInvariant();

    /// <summary>AES-ECB/PKCS7 titkosítás a technikai felhasználó cserekulcsával, Base64-ben.</summary>
    internal static string AesEcbTitkosit(string szoveg, string kulcs)
    {
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(kulcs.Trim());
        return Convert.ToBase64String(aes.EncryptEcb(Encoding.UTF8.GetBytes(szoveg), PaddingMode.PKCS7));
    }

    internal static bool Egyezik(string a, string b) =>
        a.Length > 0 && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

    /// <summary>A NAV időbélyege: yyyy-MM-ddTHH:mm:ss.fffZ (UTC).</summary>
    internal static string Ido(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Inv);

    internal static DateTime IdoOlvas(string szoveg) => DateTime.Parse(szoveg, Inv,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    internal static DateOnly Nap(string szoveg) => DateOnly.ParseExact(szoveg.Trim(), "yyyy-MM-dd", Inv);

    internal static string Penz(decimal d) => d.ToString("0.00", Inv);

    /// <summary>Az első, a megadott helyi nevű leszármazott-lánc eleme (névtértől függetlenül).</summary>
    internal static XElement? Elem(XElement? szulo, params string[] nevek)
    {
        XElement? e = szulo;
        foreach (string nev in nevek)
            e = e?.Elements().FirstOrDefault(x => x.Name.LocalName == nev);
        return e;
    }

    internal static string Ertek(XElement? szulo, params string[] nevek) => Elem(szulo, nevek)?.Value.Trim() ?? "";

    internal static IEnumerable<XElement> Elemek(XElement? szulo, string nev) =>
        szulo?.Elements().Where(x => x.Name.LocalName == nev) ?? [];

    internal static string VeletlenAzonosito(int hossz)
    {
        const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        return new string(Enumerable.Range(0, hossz).Select(_ => abc[RandomNumberGenerator.GetInt32(abc.Length)]).ToArray());
    }
}
