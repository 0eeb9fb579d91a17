/*
 * Fixes which build variant is running and derives from it the display name, folder names,
 * registry key and invoice-number prefix used elsewhere. It also reads the version from two
 * embedded resources. The variant comes from the Aktualis constant and the ImportKiserlet flag, so
 * changing either one switches every dependent name at once. The release version and build number
 * are loaded during static initialization. A missing resource or a non-integer build number fails
 * there and surfaces as a TypeInitializationException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LELTAR.Shared;

public static class LeltarProgramValtozatKezelo
{
    public const LeltarProgramValtozat Aktualis = LeltarProgramValtozat.Felhasznaloi;

    /// <summary>
    /// A release version of 1.2 with build number 34 gives 1.2.34. The invariant culture keeps the
    /// number free of group separators.
    /// </summary>
    public static string MegjelenitettVerzio
        => $"{KiadasiVerzio}.{Munkaszam.ToString(CultureInfo.InvariantCulture)}";

    public static bool Felhasznaloi => Aktualis == LeltarProgramValtozat.Felhasznaloi;
    public static bool Fejlesztoi => !Felhasznaloi;
    public static bool SzemelyesVeszuzemiAtadas => false;
    public static bool ImportKiserlet => false;

    public static string AlkalmazasKonyvtarNev
        => ImportKiserlet
            ? Felhasznaloi
                ? "LELTAR_IMPORT_KISERLET"
                : "LELTAR_IMPORT_KISERLET_DEV"
            : Felhasznaloi
                ? "LELTAR"
                : "LELTAR_DEV";

    public static string AdatKonyvtarRelativUt => AlkalmazasKonyvtarNev;

    public static string ProgramNev
        => ImportKiserlet
            ? "LELTÁR – IMPORTKÍSÉRLET"
            : Felhasznaloi
                ? "LELTÁR"
                : "LELTÁR – FEJLESZTŐI";

    public static string KozosBeallitasKonyvtarRelativUt
        => ImportKiserlet ? AdatKonyvtarRelativUt : "LELTAR";

    /// <summary>
    /// Relative to a registry hive the caller chooses, e.g. Software\LELTAR outside the import
    /// trial.
    /// </summary>
    public static string KozosBeallitasRegisztraciosKulcs
        => "Software\\" + KozosBeallitasKonyvtarRelativUt;

    public static string AktualisSzamlaPrefix
        => Felhasznaloi ? "SZ" : FejlesztoiSzamlaPrefix(Environment.MachineName);

    /// <summary>
    /// Builds a TSZ- prefix from a machine name. Letters A-Z and digits are uppercased and kept,
    /// each run of other characters after the first kept one becomes one hyphen, and edge hyphens
    /// are trimmed. If the result is over 15 characters or differs from the uppercased name, it is
    /// cut to 10 characters and a hash of the uppercased name is appended. For example, PC1 gives
    /// TSZ-PC1. But dev-pc 01 cleans to DEV-PC-01, which differs from DEV-PC 01, so the result is
    /// TSZ-DEV-PC-01- plus eight hex digits.
    /// </summary>
    public static string FejlesztoiSzamlaPrefix(string gepNev)
    {
        var normalizalt = (gepNev ?? "").Trim();
        if (normalizalt.Length == 0)
        {
            throw new ArgumentException("A fejlesztői számlasorozathoz a számítógép neve szükséges.", nameof(gepNev));
        }

        var reszek = new StringBuilder();
        var utolsoKotojelVolt = false;
        foreach (var karakter in normalizalt.ToUpperInvariant())
        {
            if ((karakter is >= 'A' and <= 'Z') || (karakter is >= '0' and <= '9'))
            {
                reszek.Append(karakter);
                utolsoKotojelVolt = false;
            }
            else if (reszek.Length > 0 && !utolsoKotojelVolt)
            {
                reszek.Append('-');
                utolsoKotojelVolt = true;
            }
        }

        var tisztitottGepnev = reszek.ToString().Trim('-');
        if (tisztitottGepnev.Length == 0)
        {
            // A name made only of unsupported characters falls back to GEP. GEP can never equal
            // that name, so it always gets the hash suffix.
            tisztitottGepnev = "GEP";
        }

        var nagybetusGepnev = normalizalt.ToUpperInvariant();
        if (tisztitottGepnev.Length > 15 || !string.Equals(tisztitottGepnev, nagybetusGepnev, StringComparison.Ordinal))
        {
            tisztitottGepnev = tisztitottGepnev[..Math.Min(10, tisztitottGepnev.Length)]
                               + "-" + KeszitRovidGepnevKivonatot(nagybetusGepnev);
        }

        return "TSZ-" + tisztitottGepnev;
    }

    public static string KiadasiVerzio { get; } = OlvasBeagyazottErteket("LELTAR.KiadasiVerzio");

    public static int Munkaszam { get; } = int.Parse(
        OlvasBeagyazottErteket("LELTAR.Munkaszam"),
        CultureInfo.InvariantCulture);

    private static string OlvasBeagyazottErteket(string eroforrasNev)
    {
        using var forras = typeof(LeltarProgramValtozatKezelo).Assembly.GetManifestResourceStream(eroforrasNev);
        if (forras is null)
        {
            throw new InvalidOperationException($"Hiányzik a programverzió beágyazott erőforrása: {eroforrasNev}.");
        }

        using var olvaso = new StreamReader(forras);
        return olvaso.ReadToEnd().Trim();
    }

    /// <summary>
    /// Xors each UTF-16 character into a 32-bit value and then multiplies. The result is formatted
    /// as eight zero-padded uppercase hex digits, so equal uppercased names always give equal
    /// suffixes.
    /// </summary>
    private static string KeszitRovidGepnevKivonatot(string gepNev)
    {
        uint kivonat = 2166136261;
        foreach (var karakter in gepNev ?? "")
        {
            kivonat ^= karakter;
            kivonat *= 16777619;
        }

        return kivonat.ToString("X8");
    }
}
