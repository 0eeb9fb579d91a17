/*
 * Looks up the scope identifier stored for a database file in a text file under a shared root
 * folder, named by the file's key; with no stored file, the key itself is the scope. Migration
 * writes the original's scope under the replacement's key, so both resolve to one scope.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LELTAR_WPF;
using Microsoft.Win32.SafeHandles;

namespace LELTAR_WPF;

internal static class NavAdatbazisHatokor
{
    private static string Gyoker => Path.Combine(LELTAR.Shared.LeltarKozosUtvonalak.GyokerKonyvtarUt,
        "NAV-adatbazis-hatokor");

    internal static string Olvas(string adatbazisUt, string? gyoker = null)
    {
        string fajl = AdatbazisFajlAzonossag.FajlKulcs(adatbazisUt);
        string ut = Path.Combine(gyoker ?? Gyoker, fajl + ".txt");
        string tartalom;
        // A missing file or folder is not an error; the file key serves as the scope instead.
        try { tartalom = File.ReadAllText(ut); }
        catch (FileNotFoundException) { return fajl; }
        catch (DirectoryNotFoundException) { return fajl; }
        // The content must be exactly 64 hex characters, with no whitespace or newline, or reading
        // throws.
        if (tartalom.Length != 64 || !tartalom.All(Uri.IsHexDigit))
            throw new InvalidDataException("A NAV-kapcsolatok adatbázis-azonosítója sérült.");
        return tartalom;
    }

    internal static void ElokeszitMigraciot(string eredetiUt, string csereUt,
        string? gyoker = null)
    {
        gyoker ??= Gyoker;
        string hatokor = Olvas(eredetiUt, gyoker);
        string csereKulcs = AdatbazisFajlAzonossag.CsereUtaniFajlKulcs(eredetiUt, csereUt);
        AtomiFajlIro.Ir(Path.Combine(gyoker, csereKulcs + ".txt"),
            Encoding.ASCII.GetBytes(hatokor), false);
    }
}
