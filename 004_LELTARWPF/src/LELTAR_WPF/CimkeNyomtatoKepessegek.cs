/*
 * Looks up a Windows print queue by name, or the default queue when the name is blank, and reports
 * its resolution both as numbers and as display text.
 */
using System.Printing;

namespace LELTAR_WPF;

/// <summary>A kiválasztott (vagy az alapértelmezett) Windows-nyomtató neve és tényleges felbontása.</summary>
internal static class CimkeNyomtatoKepessegek
{
    internal sealed record Adatok(string WindowsNyomtatoNev, int DpiX, int DpiY, string Szoveg);

    internal static Adatok LekerdezAdatok(string? nyomtatoNev)
    {
        using var kiszolgalo = new LocalPrintServer();
        using var sor = string.IsNullOrWhiteSpace(nyomtatoNev)
            ? LocalPrintServer.GetDefaultPrintQueue()
            : kiszolgalo.GetPrintQueue(nyomtatoNev);
        // The user ticket's resolution is preferred over the default ticket's; a missing or
        // non-positive value in either direction throws.
        var felbontas = sor.UserPrintTicket?.PageResolution ?? sor.DefaultPrintTicket?.PageResolution;
        var dpiX = felbontas?.X ?? 0;
        var dpiY = felbontas?.Y ?? 0;
        if (dpiX <= 0 || dpiY <= 0)
            throw new InvalidOperationException("A nyomtató driver nem adja meg a felbontását.");
        var osztaly = CimkeRaszterSzabalyok.AjanlottOsztaly(dpiX, dpiY);
        // When AjanlottOsztaly gives no class, the text reports differing horizontal and vertical
        // resolution instead.
        var szoveg = $"{sor.FullName}: {dpiX} × {dpiY} DPI" +
                     (osztaly is { } o ? $"; raszterosztály: {o} DPI" : "; eltérő vízszintes és függőleges felbontás");
        return new Adatok(sor.FullName, dpiX, dpiY, szoveg);
    }
}
