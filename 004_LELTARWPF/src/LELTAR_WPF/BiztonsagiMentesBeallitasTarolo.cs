using System.Text.Json;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>A biztonsági mentés beállításainak tárolása JSON-fájlban, a többi beállítás mellett.</summary>
internal static class BiztonsagiMentesBeallitasTarolo
{
    private static string FajlUt => Path.Combine(
        LeltarKozosUtvonalak.BarangoloAdatKonyvtarUt,
        "biztonsagi_mentes.json");

    internal static BiztonsagiMentesBeallitasok Betolt() => Betolt(FajlUt);

    internal static BiztonsagiMentesBeallitasok Betolt(string fajlUt)
    {
        try
        {
            if (!File.Exists(fajlUt))
                return new BiztonsagiMentesBeallitasok();

            return JsonSerializer.Deserialize<BiztonsagiMentesBeallitasok>(File.ReadAllText(fajlUt))
                ?? new BiztonsagiMentesBeallitasok();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new BiztonsagiMentesBeallitasok();
        }
    }

    internal static void Ment(BiztonsagiMentesBeallitasok beallitasok) => Ment(FajlUt, beallitasok);

    internal static void Ment(string fajlUt, BiztonsagiMentesBeallitasok beallitasok)
    {
        ArgumentNullException.ThrowIfNull(beallitasok);
        AtomiFajlIro.Ir(fajlUt,
            JsonSerializer.SerializeToUtf8Bytes(beallitasok, new JsonSerializerOptions { WriteIndented = true }),
            allowOverwrite: true);
    }
}
