using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>A címkén használható (telepített, a GDI-raszterezéshez név szerint elérhető) betűcsaládok.</summary>
internal static class CimkeBetutipusKeszlet
{
    private static Task<IReadOnlyList<string>>? keszlet;

    internal static Task<IReadOnlyList<string>> ElokeszitAsync()
    {
        return keszlet ??= Task.Run<IReadOnlyList<string>>(() => Fonts.SystemFontFamilies
            .Select(csalad => csalad.Source)
            .Where(nev => !string.IsNullOrWhiteSpace(nev) && !nev.Contains('#'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(nev => nev, StringComparer.CurrentCultureIgnoreCase)
            .ToArray());
    }
}
