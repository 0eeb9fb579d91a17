/*
 * Persists ImportSourceProfile objects in one XML file, import_profile.xml, in the directory
 * returned by the package store's EnsureImportDirectory. The file has an import_profile root with
 * one source element per import type, each holding attributes and mapping children. Load takes the
 * first source whose type attribute matches the enum name, ignoring case. Save removes every
 * matching source and appends a fresh one, writing through a temporary file. Both go through
 * LoadDocument, which treats a missing, unreadable or wrongly rooted file as empty; a Save after
 * that starts from an empty root, so the written file holds only the saved profile.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LELTAR.Import.Models;

namespace LELTAR.Import
{
    internal sealed class ImportProfileStore
    {
        private const string RootElementName = "import_profile";
        private const string SourceElementName = "source";
        private const string MappingElementName = "mapping";
        private const string ImportTypeAttributeName = "type";
        private const string SourceFilePathAttributeName = "file_path";
        private const string DelimiterAttributeName = "delimiter";
        private const string WorksheetAttributeName = "worksheet";
        private const string HasHeaderAttributeName = "has_header";
        private const string TargetFieldAttributeName = "target_field";
        private const string SourceHeaderAttributeName = "source_header";

        private readonly ImportPackageStore _packageStore;

        public ImportProfileStore(ImportPackageStore packageStore)
        {
            _packageStore = packageStore ?? throw new ArgumentNullException(nameof(packageStore));
        }

        /// <summary>
        /// Re-evaluated on every use, so the package store is asked for the directory each time the
        /// path is needed.
        /// </summary>
        private string ProfileFilePath =>
            Path.Combine(_packageStore.EnsureImportDirectory(), "import_profile.xml");

        public ImportSourceProfile? Load(ImportContentType importType)
        {
            var root = LoadDocument().Root;
            var source = root?.Elements(SourceElementName)
                .FirstOrDefault(element => string.Equals(ReadAttribute(element, ImportTypeAttributeName), importType.ToString(), StringComparison.OrdinalIgnoreCase));
            if (source is null)
            {
                return null;
            }

            // A missing, blank or non-boolean has_header falls back to true; the values Save
            // writes ("true"/"false") parse back with bool.TryParse.
            if (!bool.TryParse(ReadAttribute(source, HasHeaderAttributeName), out var hasHeader))
            {
                hasHeader = true;
            }

            // ReadAttribute turns empty values into null, so a path or delimiter saved as an empty
            // attribute reloads as null.
            var profile = new ImportSourceProfile
            {
                ImportType = importType,
                SourceFilePath = ReadAttribute(source, SourceFilePathAttributeName),
                Delimiter = ReadAttribute(source, DelimiterAttributeName),
                Worksheet = ReadAttribute(source, WorksheetAttributeName),
                HasHeader = hasHeader
            };

            foreach (var mapping in source.Elements(MappingElementName))
            {
                var targetField = ReadAttribute(mapping, TargetFieldAttributeName);
                var sourceHeader = ReadAttribute(mapping, SourceHeaderAttributeName);
                // Mappings with a blank target or header are dropped; a repeated target field,
                // matched ignoring case, keeps the last header read.
                if (!string.IsNullOrWhiteSpace(targetField) && !string.IsNullOrWhiteSpace(sourceHeader))
                {
                    profile.SourceHeadersByTargetField[targetField] = sourceHeader;
                }
            }

            return profile;
        }

        public void Save(ImportSourceProfile profile)
        {
            if (profile is null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            var document = LoadDocument();
            var root = document.Root!;
            // ToList materializes the matches before removal, so Remove does not alter the
            // sequence being enumerated.
            foreach (var existing in root.Elements(SourceElementName)
                         .Where(element => string.Equals(ReadAttribute(element, ImportTypeAttributeName), profile.ImportType.ToString(), StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                existing.Remove();
            }

            // Null path and delimiter are written as empty attributes and an empty worksheet is
            // omitted; Load returns null for all of these alike.
            var source = new XElement(SourceElementName,
                new XAttribute(ImportTypeAttributeName, profile.ImportType.ToString()),
                new XAttribute(SourceFilePathAttributeName, profile.SourceFilePath ?? string.Empty),
                new XAttribute(DelimiterAttributeName, profile.Delimiter ?? string.Empty),
                new XAttribute(HasHeaderAttributeName, profile.HasHeader));
            if (!string.IsNullOrEmpty(profile.Worksheet))
            {
                source.SetAttributeValue(WorksheetAttributeName, profile.Worksheet);
            }

            // Sorting by key makes the mapping order in the file independent of dictionary order;
            // blank keys or values are not written, matching what Load skips.
            foreach (var mapping in profile.SourceHeadersByTargetField.OrderBy(item => item.Key))
            {
                if (string.IsNullOrWhiteSpace(mapping.Key) || string.IsNullOrWhiteSpace(mapping.Value))
                {
                    continue;
                }

                source.Add(new XElement(MappingElementName,
                    new XAttribute(TargetFieldAttributeName, mapping.Key),
                    new XAttribute(SourceHeaderAttributeName, mapping.Value)));
            }

            // The new source is appended at the end, so a re-saved type moves after the other
            // types in the file.
            root.Add(source);
            // The whole document is serialized to a sibling .tmp file before the real file is
            // overwritten, so a failure during serialization leaves the existing profile file as
            // it was.
            var tempPath = ProfileFilePath + ".tmp";
            document.Save(tempPath);
            File.Copy(tempPath, ProfileFilePath, overwrite: true);
            File.Delete(tempPath);
        }

        private XDocument LoadDocument()
        {
            if (!File.Exists(ProfileFilePath))
            {
                return CreateEmptyDocument();
            }

            try
            {
                var document = XDocument.Load(ProfileFilePath);
                // A parsed file whose root is not import_profile is discarded like a broken one.
                return document.Root?.Name == RootElementName ? document : CreateEmptyDocument();
            }
            catch
            {
                // Hibás profil üres profilként viselkedik.
                return CreateEmptyDocument();
            }
        }

        private static XDocument CreateEmptyDocument()
        {
            return new XDocument(new XElement(RootElementName));
        }

        private static string? ReadAttribute(XElement element, string attributeName)
        {
            var attribute = element.Attribute(attributeName);
            var value = attribute?.Value;
            // Treats a whitespace-only attribute the same as a missing one.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
