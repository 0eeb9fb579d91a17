/*
 * Turns product category names into category keys and back into display names. A real category
 * becomes "K:" plus its trimmed name, and a missing one gets a fixed key; keys are compared
 * ignoring case. GetCategoryOptions collects one option per distinct key from the non-deleted rows
 * of a product table, marks the options whose key is among the selected service keys, and sorts
 * them by display name. IsServiceCategory checks a single category name against a list of service
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LELTAR.Import
{
    internal static class ImportKategoriaMinosites
    {
        internal const string MissingCategoryKey = "M:";
        internal const string MissingCategoryDisplayName = "Nincs kategória";

        /// <summary>
        /// "  Bolt " becomes "K:Bolt", while null, empty or whitespace names become "M:".
        /// </summary>
        internal static string CreateCategoryKey(string? categoryName)
        {
            return string.IsNullOrWhiteSpace(categoryName)
                ? MissingCategoryKey
                : "K:" + categoryName.Trim();
        }

        internal static bool IsMissingCategoryKey(string? categoryKey)
        {
            return string.Equals(categoryKey, MissingCategoryKey, StringComparison.OrdinalIgnoreCase);
        }

        internal static string GetDisplayName(string? categoryKey)
        {
            if (IsMissingCategoryKey(categoryKey))
            {
                return MissingCategoryDisplayName;
            }

            // Strips the "K:" prefix. A key without either known prefix is shown trimmed as it is.
            if (!string.IsNullOrWhiteSpace(categoryKey) &&
                categoryKey!.StartsWith("K:", StringComparison.OrdinalIgnoreCase))
            {
                return categoryKey.Substring(2).Trim();
            }

            return !string.IsNullOrWhiteSpace(categoryKey)
                ? categoryKey!.Trim()
                : MissingCategoryDisplayName;
        }

        internal static List<ImportKategoriaOpcio> GetCategoryOptions(
            DataTable? productTable,
            IEnumerable<string>? selectedServiceCategoryKeys)
        {
            // A null selection is treated as an empty set. Matching ignores case, like the option
            // keys.
            HashSet<string> selected = new HashSet<string>(
                selectedServiceCategoryKeys ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            Dictionary<string, ImportKategoriaOpcio> options =
                new Dictionary<string, ImportKategoriaOpcio>(StringComparer.OrdinalIgnoreCase);

            if (productTable != null)
            {
                foreach (DataRow row in productTable.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    string categoryKey = CreateCategoryKey(GetCategoryName(row));
                    // The first row with a given key wins, so "Bolt" and "BOLT" produce one
                    // option, and its display name comes from the first row's key.
                    if (!options.ContainsKey(categoryKey))
                    {
                        options.Add(categoryKey, new ImportKategoriaOpcio
                        {
                            CategoryKey = categoryKey,
                            CategoryName = GetDisplayName(categoryKey),
                            IsService = selected.Contains(categoryKey)
                        });
                    }
                }
            }

            // The case-sensitive second sort gives names that differ only in case a fixed order.
            return options.Values
                .OrderBy(option => option.CategoryName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(option => option.CategoryName, StringComparer.CurrentCulture)
                .ToList();
        }

        internal static bool IsServiceCategory(string? categoryName, IEnumerable<string>? serviceCategoryKeys)
        {
            if (serviceCategoryKeys == null)
            {
                return false;
            }

            string categoryKey = CreateCategoryKey(categoryName);
            // Linear search that ignores case, so the stored key list may use different casing.
            return serviceCategoryKeys.Contains(categoryKey, StringComparer.OrdinalIgnoreCase);
        }

        private static string? GetCategoryName(DataRow? row)
        {
            // A missing column, a DBNull value or a whitespace-only value all give null, which
            // maps to the missing-category key.
            if (row?.Table == null ||
                !row.Table.Columns.Contains("Kategória") ||
                row.IsNull("Kategória"))
            {
                return null;
            }

            string? category = Convert.ToString(row["Kategória"]);
            return !string.IsNullOrWhiteSpace(category)
                ? category!.Trim()
                : null;
        }
    }

    internal sealed class ImportKategoriaOpcio
    {
        public string? CategoryKey { get; set; }
        public string? CategoryName { get; set; }
        public bool IsService { get; set; }
    }
}
