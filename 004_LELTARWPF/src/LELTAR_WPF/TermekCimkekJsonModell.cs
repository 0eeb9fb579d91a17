using System.Text.Json;

namespace LELTAR_WPF;

/// <summary>A termék címkéinek JSON-alakja (a <see cref="TermekCimkeKezelo"/> formátuma); üres érték üres lista.</summary>
internal static class TermekCimkekJsonModell
{
    internal static List<TermekCimke> Deserializal(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            return JsonSerializer.Deserialize<List<TermekCimke>>(json) ?? [];
        }
        catch (JsonException hiba)
        {
            throw new InvalidDataException("A termék címkebeállításai nem olvashatók.", hiba);
        }
    }
}
