/*
 * Persists the chosen NAV environment as a small JSON file. Loading falls back to the test
 * environment on a blank path, a missing file or any read or parse failure. Saving writes a
 * temporary file beside the target and then moves it into place.
 */
using System.IO;
using System.Text.Json;

namespace LELTAR.NAV;

/// <summary>A NAV adatszolgáltatási környezetválasztás fájlos tárolása.</summary>
public static class NavKornyezetFajlTarolo
{
    private sealed class TaroltBeallitas
    {
        public string Kornyezet { get; set; } = "TESZT";
    }

    public static NavKornyezet Betolt(string fajlUt)
    {
        if (string.IsNullOrWhiteSpace(fajlUt) || !File.Exists(fajlUt)) return NavKornyezet.Teszt;
        try
        {
            // The JSON text "null" deserializes to null here, so the default object, and with it
            // TESZT, is used.
            var adat = JsonSerializer.Deserialize<TaroltBeallitas>(File.ReadAllText(fajlUt))
                ?? new();
            return Kodbol(adat.Kornyezet);
        }
        catch
        {
            return NavKornyezet.Teszt;
        }
    }

    public static void Ment(string fajlUt, NavKornyezet kornyezet)
    {
        if (string.IsNullOrWhiteSpace(fajlUt))
            throw new ArgumentException("A NAV adatszolgáltatási beállítás fájlútja kötelező.", nameof(fajlUt));
        var keletkezes = Path.GetDirectoryName(fajlUt) ?? "";
        if (keletkezes.Length > 0) Directory.CreateDirectory(keletkezes);
        // The target is replaced only once the full JSON is on disk. The finally block removes the
        // temporary file when writing or moving fails.
        var ideiglenes = fajlUt + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(ideiglenes, JsonSerializer.Serialize(
                new TaroltBeallitas { Kornyezet = Kod(kornyezet) },
                new JsonSerializerOptions { WriteIndented = true }));
            File.Move(ideiglenes, fajlUt, overwrite: true);
        }
        finally
        {
            if (File.Exists(ideiglenes)) File.Delete(ideiglenes);
        }
    }

    public static string Kod(NavKornyezet kornyezet) => kornyezet == NavKornyezet.Eles ? "ELES" : "TESZT";
    /// <summary>
    /// Only "ELES", after trimming and in any letter case, selects the live environment. Null,
    /// blank or any other text means test.
    /// </summary>
    public static NavKornyezet Kodbol(string? ertek) =>
        string.Equals((ertek ?? "").Trim(), "ELES", StringComparison.OrdinalIgnoreCase)
            ? NavKornyezet.Eles
            : NavKornyezet.Teszt;
}
