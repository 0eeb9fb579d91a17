using LELTAR.Shared;

namespace LELTAR;

/// <summary>A felület közös szövegei kulcs szerint; ismeretlen kulcsra magát a kulcsot adja.</summary>
internal static class Szotar
{
    private static readonly Dictionary<string, Func<string>> Szovegek = new(StringComparer.Ordinal)
    {
        ["app.title"] = () => LeltarProgramValtozatKezelo.ProgramNev
    };

    internal static string Get(string kulcs)
        => Szovegek.TryGetValue(kulcs, out Func<string>? szoveg) ? szoveg() : kulcs;
}
