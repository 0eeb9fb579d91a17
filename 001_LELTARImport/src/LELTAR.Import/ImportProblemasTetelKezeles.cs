/*
 * Evaluates rows of an imported product table and decides how each one is imported. Evaluate reads
 * the name, codes, stock, VAT and prices, fills a missing net or gross price from the VAT rate and
 * lists the missing fields as Problems. GetProblemRows uses these evaluations to list rows that
 * need a user decision, with saved decisions applied, while GetBuildDecision applies the same
 * evaluation and the same decisions, keyed by zero-based source row index, to decide whether a row
 * becomes active, a service or ProductOnly. A row counts as a service when the "Készletkezelt"
 * column holds a recognised no value, or, when that column gives no answer, when its category is
 * among the service category keys.
 */
using System.Data;
using System.Linq;
using LELTAR.Import.Models;
using LELTAR.Shared;

namespace LELTAR.Import;

/// <summary>
/// Result of Evaluate; Problems holds the column labels of missing values in the order they are
/// checked.
/// </summary>
internal sealed class ImportTermekErtekeles
{
    internal string? ProductName { get; set; }
    internal string? ArticleNumber { get; set; }
    internal string? Barcode { get; set; }
    internal string? CategoryName { get; set; }
    internal string? RawAfa { get; set; }
    internal decimal? AfaPercent { get; set; }
    internal decimal? Quantity { get; set; }
    internal decimal? PurchaseNet { get; set; }
    internal decimal? SalesBrutto { get; set; }
    internal bool IsService { get; set; }
    internal List<string> Problems { get; } = new();
    /// <summary>
    /// True when the row has no name, no sales price, or is not a service and has no purchase
    /// price; such a row is never kept, whatever decision was saved for it.
    /// </summary>
    internal bool MustSkip =>
        string.IsNullOrWhiteSpace(ProductName) ||
        !SalesBrutto.HasValue ||
        (!IsService && !PurchaseNet.HasValue);
}

/// <summary>
/// Flags default to false; GetBuildDecision sets Active to true before applying its rules.
/// </summary>
internal sealed class ImportTermekAtveteliEredmeny
{
    internal ImportTermekErtekeles? Evaluation { get; set; }
    internal bool IsService { get; set; }
    internal bool ProductOnly { get; set; }
    internal bool Active { get; set; }
    internal bool ActiveChainReelRule { get; set; }
}

internal static class ImportProblemasTetelKezeles
{
    /// <summary>
    /// Deleted rows are skipped. Only rows that have both prices and at least one problem are
    /// listed, for example a row with prices but no "Készlet" value.
    /// </summary>
    internal static List<ImportProblemasTetelSor> GetProblemRows(
        DataTable? productTable,
        IEnumerable<string> serviceCategoryKeys,
        IDictionary<int, ImportProblemasTetelDontes>? savedDecisions)
    {
        var rows = new List<ImportProblemasTetelSor>();
        if (productTable is null)
        {
            return rows;
        }

        for (var sourceRowIndex = 0; sourceRowIndex < productTable.Rows.Count; sourceRowIndex++)
        {
            var sourceRow = productTable.Rows[sourceRowIndex];
            if (sourceRow.RowState == DataRowState.Deleted)
            {
                continue;
            }

            var isServiceCategory =
                ImportKategoriaMinosites.IsServiceCategory(
                    GetString(sourceRow, "Kategória"),
                    serviceCategoryKeys);
            var evaluation = Evaluate(sourceRow, isServiceCategory);
            if (!evaluation.SalesBrutto.HasValue ||
                !evaluation.PurchaseNet.HasValue ||
                evaluation.Problems.Count == 0)
            {
                continue;
            }

            // Kihagyas is the default when the user has not decided.
            var decision = ImportProblemasTetelDontes.Kihagyas;
            if (savedDecisions is not null &&
                savedDecisions.TryGetValue(sourceRowIndex, out var savedDecision))
            {
                decision = savedDecision;
            }

            // MustSkip overrides any saved decision, so a row without a name is always listed as
            // Kihagyas.
            if (evaluation.MustSkip)
            {
                decision = ImportProblemasTetelDontes.Kihagyas;
            }

            var categoryKey = ImportKategoriaMinosites.CreateCategoryKey(evaluation.CategoryName);
            rows.Add(new ImportProblemasTetelSor
            {
                SourceRowIndex = sourceRowIndex,
                SourceRowNumber = sourceRowIndex + 1,
                CategoryName = ImportKategoriaMinosites.GetDisplayName(categoryKey),
                ProductName = DisplayOrDash(evaluation.ProductName),
                ArticleNumber = DisplayOrDash(evaluation.ArticleNumber),
                Barcode = DisplayOrDash(evaluation.Barcode),
                Quantity = DisplayOrDash(GetString(sourceRow, "Készlet")),
                ProblemDescription = string.Join("; ", evaluation.Problems),
                IsCategoryMeaningful = !string.IsNullOrWhiteSpace(evaluation.CategoryName),
                IsProductNameMeaningful = !string.IsNullOrWhiteSpace(evaluation.ProductName),
                IsArticleNumberMeaningful = !string.IsNullOrWhiteSpace(evaluation.ArticleNumber),
                IsBarcodeMeaningful = !string.IsNullOrWhiteSpace(evaluation.Barcode),
                IsQuantityMeaningful = evaluation.Quantity.HasValue,
                MustSkip = evaluation.MustSkip,
                Decision = decision
            });
        }

        // Sorted by category, then name (current culture, ignoring case), then row number to break
        // ties, so list order differs from table order and callers must use SourceRowIndex to find
        // the source row.
        return rows
            .OrderBy(row => row.CategoryName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.SourceRowNumber)
            .ToList();
    }

    /// <summary>
    /// The checks run in order and the first match returns. Names matching IsChainReelProduct stay
    /// active even when MustSkip holds. Next, MustSkip rows become inactive and ProductOnly, and so
    /// do rows with problems whose decision is missing or Kihagyas. A remaining saved decision then
    /// sets IsService for Szolgaltatas or ProductOnly for CsakTermektorzs. Rows without problems
    /// keep the service status from IsService and stay active.
    /// </summary>
    internal static ImportTermekAtveteliEredmeny GetBuildDecision(
        DataRow sourceRow,
        int sourceRowIndex,
        IEnumerable<string> serviceCategoryKeys,
        IDictionary<int, ImportProblemasTetelDontes>? productProblemDecisions)
    {
        var isServiceCategory = ImportKategoriaMinosites.IsServiceCategory(
            GetString(sourceRow, "Kategória"),
            serviceCategoryKeys);
        var evaluation = Evaluate(sourceRow, isServiceCategory);
        var decision = new ImportTermekAtveteliEredmeny
        {
            Evaluation = evaluation,
            IsService = IsService(sourceRow, isServiceCategory),
            Active = true
        };

        if (IsChainReelProduct(evaluation))
        {
            decision.ActiveChainReelRule = true;
            return decision;
        }

        if (evaluation.MustSkip)
        {
            decision.Active = false;
            decision.ProductOnly = true;
            return decision;
        }

        var hasProblems = evaluation.Problems.Count > 0;
        var problemDecision = ImportProblemasTetelDontes.Kihagyas;
        if (hasProblems &&
            productProblemDecisions is not null &&
            productProblemDecisions.TryGetValue(sourceRowIndex, out var savedDecision))
        {
            problemDecision = savedDecision;
        }

        if (hasProblems && problemDecision == ImportProblemasTetelDontes.Kihagyas)
        {
            decision.Active = false;
            decision.ProductOnly = true;
            return decision;
        }

        if (hasProblems)
        {
            decision.IsService = problemDecision == ImportProblemasTetelDontes.Szolgaltatas;
            decision.ProductOnly = problemDecision == ImportProblemasTetelDontes.CsakTermektorzs;
        }

        return decision;
    }

    /// <summary>
    /// The name goes through ImportAdatbazisEpito.NormalizeText and must contain both "fureszlanc"
    /// and "tekercs".
    /// </summary>
    private static bool IsChainReelProduct(ImportTermekErtekeles evaluation)
    {
        var normalizedName = ImportAdatbazisEpito.NormalizeText(evaluation?.ProductName);
        return normalizedName.Contains("fureszlanc") &&
               normalizedName.Contains("tekercs");
    }

    /// <summary>
    /// If the VAT text parses as 27, the multiplier is 1.27: a net sales price of 1000 becomes 1270
    /// gross, and a gross purchase price of 1270 becomes 1000 net.
    /// </summary>
    internal static ImportTermekErtekeles Evaluate(DataRow sourceRow, bool isServiceCategory)
    {
        var isService = IsService(sourceRow, isServiceCategory);
        var evaluation = new ImportTermekErtekeles
        {
            ProductName = GetString(sourceRow, "Megnevezés"),
            ArticleNumber = GetString(sourceRow, "Cikkszám"),
            Barcode = GetBarcodeString(sourceRow, "Vonalkód (Termékkód)"),
            CategoryName = GetString(sourceRow, "Kategória"),
            RawAfa = GetString(sourceRow, "ÁFA"),
            IsService = isService,
            Quantity = ImportAdatbazisEpito.ParseNullableDecimal(GetString(sourceRow, "Készlet"))
        };

        var hasAfa = AfaKezelo.TryImportAfaSzazalek(evaluation.RawAfa, out var afaPercent);
        evaluation.AfaPercent = hasAfa ? afaPercent : null;
        var afaMultiplier = hasAfa ? decimal.One + (afaPercent / 100m) : (decimal?)null;
        evaluation.PurchaseNet = GetPurchaseNet(sourceRow, afaMultiplier);
        evaluation.SalesBrutto = GetSalesBrutto(sourceRow, afaMultiplier);

        // Problems are checked in the order name, stock, VAT, sales price, purchase price; stock
        // and purchase price are not required of services.
        if (string.IsNullOrWhiteSpace(evaluation.ProductName))
        {
            evaluation.Problems.Add("Terméknév");
        }

        if (!isService && !evaluation.Quantity.HasValue)
        {
            evaluation.Problems.Add("Készlet");
        }

        if (!hasAfa)
        {
            evaluation.Problems.Add("ÁFA");
        }

        if (!evaluation.SalesBrutto.HasValue)
        {
            evaluation.Problems.Add("Eladási ár");
        }

        if (!isService && !evaluation.PurchaseNet.HasValue)
        {
            evaluation.Problems.Add("Beszerzési ár");
        }

        return evaluation;
    }

    /// <summary>
    /// True only when the "Készletkezelt" column exists, the table has rows and every row that is
    /// not deleted holds a recognised value. Rows.Count includes rows marked deleted, so a table
    /// whose rows are all deleted also returns true.
    /// </summary>
    internal static bool HasCompleteExplicitStockManagement(DataTable? productTable)
    {
        if (productTable?.Columns.Contains("Készletkezelt") != true ||
            productTable.Rows.Count == 0)
        {
            return false;
        }

        foreach (DataRow row in productTable.Rows)
        {
            if (row.RowState == DataRowState.Deleted)
            {
                continue;
            }

            if (!TryGetExplicitStockManagement(row, out _))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The value is trimmed and upper-cased before matching, so " igen " counts as yes. Any other
    /// text, including blank, returns false and leaves stockManaged false.
    /// </summary>
    internal static bool TryGetExplicitStockManagement(DataRow sourceRow, out bool stockManaged)
    {
        stockManaged = false;
        if (sourceRow?.Table?.Columns.Contains("Készletkezelt") != true ||
            sourceRow.IsNull("Készletkezelt"))
        {
            return false;
        }

        var value = Convert.ToString(
            sourceRow["Készletkezelt"],
            System.Globalization.CultureInfo.CurrentCulture);
        switch (value?.Trim().ToUpperInvariant())
        {
            case "IGEN":
            case "TRUE":
            case "1":
            case "I":
            case "T":
                stockManaged = true;
                return true;
            case "NEM":
            case "FALSE":
            case "0":
            case "N":
                stockManaged = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// An explicit value wins over the category: "NEM" makes the row a service even when its
    /// category is not a service category.
    /// </summary>
    private static bool IsService(DataRow sourceRow, bool isServiceCategory)
    {
        return TryGetExplicitStockManagement(sourceRow, out var stockManaged)
            ? !stockManaged
            : isServiceCategory;
    }

    /// <summary>
    /// The net price is used when it is positive; otherwise the gross price is divided by the VAT
    /// multiplier. The multiplier must be above zero to avoid dividing by zero.
    /// </summary>
    private static decimal? GetPurchaseNet(DataRow sourceRow, decimal? afaMultiplier)
    {
        var net = GetPositiveDecimal(GetString(sourceRow, "Beszerzési ár NETTO"));
        if (net.HasValue)
        {
            return net;
        }

        var gross = GetPositiveDecimal(GetString(sourceRow, "Beszerzési ár BRUTTO"));
        return gross.HasValue && afaMultiplier.HasValue && afaMultiplier.Value > decimal.Zero
            ? gross.Value / afaMultiplier.Value
            : null;
    }

    /// <summary>
    /// The gross price is used when it is positive; otherwise the net price is multiplied by the
    /// VAT multiplier, and without a parsed VAT rate the result is null.
    /// </summary>
    private static decimal? GetSalesBrutto(DataRow sourceRow, decimal? afaMultiplier)
    {
        var gross = GetPositiveDecimal(GetString(sourceRow, "Eladási ár BRUTTO"));
        if (gross.HasValue)
        {
            return gross;
        }

        var net = GetPositiveDecimal(GetString(sourceRow, "Eladási ár NETTO"));
        return net.HasValue && afaMultiplier.HasValue
            ? net.Value * afaMultiplier.Value
            : null;
    }

    /// <summary>
    /// Zero, negative and unparseable values all count as missing.
    /// </summary>
    private static decimal? GetPositiveDecimal(string? value)
    {
        var decimalValue = ImportAdatbazisEpito.ParseNullableDecimal(value);
        return decimalValue.HasValue && decimalValue.Value > decimal.Zero
            ? decimalValue
            : null;
    }

    /// <summary>
    /// Trims, strips one pair of surrounding quotes and turns doubled quotes into single ones, so
    /// the text "a ""b""" in quotes becomes a "b". Blank text gives null.
    /// </summary>
    internal static string? GetString(DataRow? row, string columnName)
    {
        if (row?.Table is null ||
            !row.Table.Columns.Contains(columnName) ||
            row.IsNull(columnName))
        {
            return null;
        }

        var value = Convert.ToString(row[columnName], System.Globalization.CultureInfo.CurrentCulture)?.Trim();
        if (!string.IsNullOrEmpty(value) &&
            value.Length >= 2 &&
            value.StartsWith("\"", StringComparison.Ordinal) &&
            value.EndsWith("\"", StringComparison.Ordinal))
        {
            value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"").Trim();
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Works like GetString but never trims, so spaces around or inside the code are kept; only
    /// text that is entirely whitespace gives null.
    /// </summary>
    internal static string? GetBarcodeString(DataRow? row, string columnName)
    {
        if (row?.Table is null ||
            !row.Table.Columns.Contains(columnName) ||
            row.IsNull(columnName))
        {
            return null;
        }

        var value = Convert.ToString(row[columnName], System.Globalization.CultureInfo.CurrentCulture);
        if (!string.IsNullOrEmpty(value) &&
            value.Length >= 2 &&
            value.StartsWith("\"", StringComparison.Ordinal) &&
            value.EndsWith("\"", StringComparison.Ordinal))
        {
            value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Blank values are shown as an em dash.
    /// </summary>
    private static string DisplayOrDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    }
}
