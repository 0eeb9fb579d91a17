using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LELTAR_WPF;

/// <summary>
/// Egy adatbázisfájl helyhez kötött azonosító kulcsa (64 hexadecimális jegy). A kulcs a fájl teljes,
/// kis- és nagybetűtől független útvonalából készül, így a fájl mentései és cseréi során nem változik.
/// </summary>
internal static class AdatbazisFajlAzonossag
{
    internal static string FajlKulcs(string adatbazisUt)
    {
        if (string.IsNullOrWhiteSpace(adatbazisUt))
            throw new ArgumentException("Az adatbázisfájl útvonala kötelező.", nameof(adatbazisUt));
        // Trimming the trailing separator and upper-casing make different spellings of one path
        // give the same key.
        string teljes = Path.GetFullPath(adatbazisUt).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        // The fixed prefix keeps these hashes apart from other hashes of the same path; the hex
        // form is 64 uppercase characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("LELTAR.adatbazis|" + teljes)));
    }

    /// <summary>A kulcs, amelyen a most használt adatbázis adatai a csere után elérhetők.</summary>
    internal static string CsereUtaniFajlKulcs(string eredetiUt, string csereUt)
    {
        string eredeti = FajlKulcs(eredetiUt);
        string csere = FajlKulcs(csereUt);
        // Paths that differ only in case or a trailing separator count as the same file here.
        if (string.Equals(eredeti, csere, StringComparison.Ordinal))
            throw new InvalidDataException("A csere célja nem lehet maga az eredeti adatbázisfájl.");
        return csere;
    }
}
