/*
 * Recursively walks a JSON element and throws InvalidDataException at the first repeated property
 * name in any object at any depth. It descends into array items, and scalar values need no check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LELTAR_WPF;

internal static class NavTaroltJsonEllenorzo
{
    internal static void EgyertelmuJson(JsonElement elem)
    {
        if (elem.ValueKind == JsonValueKind.Object)
        {
            // Ordinal comparison is case-sensitive, so names differing only in case are not
            // treated as duplicates.
            HashSet<string> nevek = new(StringComparer.Ordinal);
            foreach (JsonProperty mezo in elem.EnumerateObject())
            {
                if (!nevek.Add(mezo.Name))
                {
                    throw new InvalidDataException("Ismétlődő mező a mentett adatokban: " + mezo.Name);
                }
                EgyertelmuJson(mezo.Value);
            }
        }
        else if (elem.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement elso in elem.EnumerateArray())
            {
                EgyertelmuJson(elso);
            }
        }
    }
}
