/*
 * Deserializes saved worksheet state under stricter rules than the default serializer. Null input
 * or input over 32 MiB (33,554,432 chars) is rejected. The root must be an object that holds every
 * required property, no object at any depth may repeat a property name, and properties not mapped
 * on T are refused. Malformed JSON throws from Parse, and the other failures raise
 * InvalidOperationException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LELTAR_WPF;

internal static class MunkalapAllapotJsonOlvaso
{
    private static readonly JsonSerializerOptions Beallitasok = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal static T Olvas<T>(string json, params string[] kotelezoMezok)
    {
        if (json == null || json.Length > 32 * 1024 * 1024)
            throw new InvalidOperationException("Hiányos vagy túl nagy mentett munkalapállapot.");
        using JsonDocument dokumentum = JsonDocument.Parse(json);
        JsonElement gyoker = dokumentum.RootElement;
        // TryGetProperty is case-sensitive, so a required "Tipus" is not satisfied by "tipus".
        if (gyoker.ValueKind != JsonValueKind.Object
            || kotelezoMezok.Any(nev => !gyoker.TryGetProperty(nev, out _)))
            throw new InvalidOperationException("Hiányos mentett munkalapállapot.");
        EllenorizEgyediseget(gyoker);

        return JsonSerializer.Deserialize<T>(gyoker, Beallitasok)
            ?? throw new InvalidOperationException("Üres mentett munkalapállapot.");
    }

    private static void EllenorizEgyediseget(JsonElement elem)
    {
        if (elem.ValueKind == JsonValueKind.Object)
        {
            JsonProperty[] mezok = elem.EnumerateObject().ToArray();
            // Ordinal grouping flags only exact repeats. {"a":1,"a":2} throws, but "A" and "a"
            // count as different names.
            if (mezok.GroupBy(m => m.Name, StringComparer.Ordinal)
                .Any(g => g.Count() != 1))
                throw new InvalidOperationException(
                    "Ismételt mező a mentett munkalapállapotban.");
            foreach (JsonProperty mező in mezok)
                EllenorizEgyediseget(mező.Value);
        }
        else if (elem.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement alelem in elem.EnumerateArray())
                EllenorizEgyediseget(alelem);
        }
    }
}
