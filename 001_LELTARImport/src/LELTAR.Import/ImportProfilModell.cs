/*
 * Holds one saved import source configuration per content type: file path, delimiter, worksheet,
 * header flag, and a case-insensitive map from target field names to source column headers.
 * GetSourceHeader returns null for a blank or unmapped target field.
 */
using System;
using System.Collections.Generic;
using LELTAR.Import.Models;

namespace LELTAR.Import
{
    internal sealed class ImportSourceProfile
    {
        public ImportContentType ImportType { get; set; }

        public string? SourceFilePath { get; set; }

        public string? Delimiter { get; set; }

        public string? Worksheet { get; set; }

        public bool HasHeader { get; set; }

        public Dictionary<string, string> SourceHeadersByTargetField { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public string? GetSourceHeader(string targetField)
        {
            if (string.IsNullOrWhiteSpace(targetField))
            {
                return null;
            }

            return SourceHeadersByTargetField.TryGetValue(targetField, out var sourceHeader)
                ? sourceHeader
                : null;
        }
    }
}
