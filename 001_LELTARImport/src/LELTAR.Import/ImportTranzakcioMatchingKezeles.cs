/*
 * Analyzes an import package's transaction rows to find barcodes that can be linked to products.
 * The package overload turns each non-deleted product-table row into a candidate, using its
 * build-decision evaluation and its row index as ProductId. It then hands off to the list
 * overload. That overload records a barcode claim for every product with a known barcode. It then
 * walks transaction rows of the product-identifier type that carry a barcode, matching each to
 * products by Régi_ID, or by the name and article-number join key when Régi_ID is blank. Unmatched
 * or multiply matched rows become problem rows. Matched rows add a claim, and rows whose barcode
 * differs from the product's own are grouped by barcode and classified as conflicts, ambiguous or
 * linkable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR.Import
{
    /// <summary>
    /// Product side of the matching; ProductId is what claims and linkable barcodes refer to, and
    /// the lookups group candidates by Régi_ID, join key and known barcode.
    /// </summary>
    internal sealed class ImportTranzakcioTermekJelolt
    {
        internal int ProductId { get; set; }

        /// <summary>
        /// -1 marks a candidate without a product-table row index; FromSourceRow leaves it at -1,
        /// while the package overload sets it to the row index.
        /// </summary>
        internal int ProductSourceRowIndex { get; set; } = -1;

        internal string? ProductName { get; set; }

        internal string? ArticleNumber { get; set; }

        internal string? KnownBarcode { get; set; }

        internal string? SourceProductId { get; set; }

        /// <summary>
        /// Builds a candidate straight from a product-source row with a caller-supplied id, reading
        /// fixed column names and normalizing the barcode with VonalkodKezelo.Normalizal.
        /// </summary>
        internal static ImportTranzakcioTermekJelolt FromSourceRow(DataRow sourceRow, int productId)
        {
            return new ImportTranzakcioTermekJelolt
            {
                ProductId = productId,
                ProductName = ImportProblemasTetelKezeles.GetString(sourceRow, "Megnevezés"),
                ArticleNumber = ImportProblemasTetelKezeles.GetString(sourceRow, "Cikkszám"),
                KnownBarcode = VonalkodKezelo.Normalizal(ImportProblemasTetelKezeles.GetBarcodeString(sourceRow, "Vonalkód (Termékkód)")),
                SourceProductId = ImportProblemasTetelKezeles.GetString(sourceRow, "Régi_ID")
            };
        }
    }

    internal sealed class ImportTranzakcioDiagnosztikaSor
    {
        public int SourceRowNumber { get; set; }

        public string? ProductName { get; set; }

        public string? ArticleNumber { get; set; }

        public string? Barcode { get; set; }

        public string? ProblemDescription { get; set; }
    }

    /// <summary>
    /// Counters relate as follows: each counted transaction row ends as no match, multiple matches,
    /// or a claim; each distinct new barcode counts once, as either ExistingBarcodeConflictCount or
    /// NewBarcodeCandidateCount, and the latter splits into AmbiguousNewBarcodeCount plus
    /// LinkableNewBarcodeCount.
    /// </summary>
    internal sealed class ImportTranzakcioDiagnosztikaEredmeny
    {
        internal int TransactionRowsWithBarcodeCount { get; set; }

        internal int RowsWithoutProductMatchCount { get; set; }

        internal int RowsWithMultipleProductMatchesCount { get; set; }

        internal int NewBarcodeCandidateCount { get; set; }

        internal int LinkableNewBarcodeCount { get; set; }

        internal int AmbiguousNewBarcodeCount { get; set; }

        internal int ExistingBarcodeConflictCount { get; set; }

        internal bool HasProblems => Problems.Count > 0;

        /// <summary>
        /// Holds the products' own barcodes (TransactionSourceRowIndex not set here) followed by
        /// one claim per uniquely matched transaction row, including rows whose barcode equals the
        /// product's own.
        /// </summary>
        internal List<ImportVonalkodTulajdonosiIgeny> BarcodeClaims { get; } = new();

        /// <summary>
        /// Barcode to ProductId for new barcodes seen with exactly one product and owned by no
        /// product, compared ignoring case.
        /// </summary>
        internal Dictionary<string, int> LinkableProductIdByBarcode { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        internal List<ImportTranzakcioDiagnosztikaSor> Problems { get; } = new();
    }

    // Csak gépi diagnosztika: nem tölt, nem készít előnézetet és nem ír adatbázist vagy staging adatokat.
    internal static class ImportTranzakcioDiagnosztikaKezelo
    {
        internal static ImportTranzakcioDiagnosztikaEredmeny Elemezz(ImportPackageState? package)
        {
            // A null package yields an empty result: zero counts, no claims, no problems.
            if (package is null)
            {
                return new ImportTranzakcioDiagnosztikaEredmeny();
            }

            var products = new List<ImportTranzakcioTermekJelolt>();
            if (package.ProductTable is not null)
            {
                // Indexes run over all rows, deleted ones included, so ProductId equals the row's
                // position in Rows and ids can have gaps where rows were deleted.
                for (var index = 0; index < package.ProductTable.Rows.Count; index++)
                {
                    var row = package.ProductTable.Rows[index];
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    // Name, article number and barcode come from the build-decision evaluation,
                    // which takes service category keys and problem decisions into account;
                    // Régi_ID is read raw from the row.
                    var evaluation = ImportProblemasTetelKezeles.GetBuildDecision(
                        row,
                        index,
                        package.ServiceCategoryKeys,
                        package.ProductProblemDecisions).Evaluation;
                    products.Add(new ImportTranzakcioTermekJelolt
                    {
                        ProductId = index,
                        ProductSourceRowIndex = index,
                        ProductName = evaluation.ProductName,
                        ArticleNumber = evaluation.ArticleNumber,
                        KnownBarcode = VonalkodKezelo.Normalizal(evaluation.Barcode),
                        SourceProductId = ImportProblemasTetelKezeles.GetString(row, "Régi_ID")
                    });
                }
            }

            return Elemezz(products, package.TransactionTable);
        }

        internal static ImportTranzakcioDiagnosztikaEredmeny Elemezz(
            IEnumerable<ImportTranzakcioTermekJelolt> products,
            DataTable? sourceTransactions)
        {
            var result = new ImportTranzakcioDiagnosztikaEredmeny();
            // A null sequence is treated as empty and null entries are dropped.
            var productList = (products ?? Enumerable.Empty<ImportTranzakcioTermekJelolt>())
                .Where(product => product is not null)
                .ToList();

            // Own-barcode claims are added before any transaction check, so they are present even
            // when the transaction table is null.
            foreach (var product in productList)
            {
                var knownBarcode = VonalkodKezelo.Normalizal(product.KnownBarcode);
                if (knownBarcode.Length > 0)
                {
                    result.BarcodeClaims.Add(new ImportVonalkodTulajdonosiIgeny
                    {
                        Kod = knownBarcode,
                        Product = product
                    });
                }
            }

            if (sourceTransactions is null)
            {
                return result;
            }

            var productsByName = CreateProductLookup(productList);
            var productsBySourceProductId = CreateSourceProductIdLookup(productList);
            var productsByKnownBarcode = CreateKnownBarcodeLookup(productList);
            var candidatesByBarcode = new Dictionary<string, BarcodeCandidate>(StringComparer.OrdinalIgnoreCase);

            for (var sourceRowIndex = 0; sourceRowIndex < sourceTransactions.Rows.Count; sourceRowIndex++)
            {
                var sourceRow = sourceTransactions.Rows[sourceRowIndex];
                // Deleted rows and rows whose document type is not the product-identifier type are
                // skipped without being counted.
                if (sourceRow.RowState == DataRowState.Deleted || !IsCurrentProductIdentifierRow(sourceRow))
                {
                    continue;
                }

                // The barcode is read from the "Termékkód" column; a row left blank after
                // normalization is skipped and not counted.
                var barcode = VonalkodKezelo.Normalizal(ImportProblemasTetelKezeles.GetBarcodeString(sourceRow, "Termékkód"));
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    continue;
                }

                result.TransactionRowsWithBarcodeCount++;
                var productName = ImportProblemasTetelKezeles.GetString(sourceRow, "Termék neve");
                var articleNumber = ImportProblemasTetelKezeles.GetString(sourceRow, "Cikkszám");
                var sourceProductId = ImportProblemasTetelKezeles.GetString(sourceRow, "Régi_ID");
                List<ImportTranzakcioTermekJelolt>? matches = null;

                // A non-blank Régi_ID decides alone: e.g. Régi_ID "A7" with no product carrying it
                // is reported as unmatched, even if the name and article number would match.
                if (!string.IsNullOrWhiteSpace(sourceProductId))
                {
                    productsBySourceProductId.TryGetValue(sourceProductId, out matches);
                }
                else
                {
                    // When CreateSourceProductJoinKey returns null, matches stays null and the row
                    // is reported as unmatched.
                    var productJoinKey = ImportAdatbazisEpito.CreateSourceProductJoinKey(productName, articleNumber);
                    if (productJoinKey is not null)
                    {
                        productsByName.TryGetValue(productJoinKey, out matches);
                    }
                }

                if (matches is null)
                {
                    result.RowsWithoutProductMatchCount++;
                    result.Problems.Add(CreateProblemRow(sourceRowIndex, productName, articleNumber, barcode,
                        string.IsNullOrWhiteSpace(sourceProductId)
                            ? "A terméknév és a cikkszám alapján nincs terméktörzsbeli találat."
                            : "A Régi_ID alapján nincs terméktörzsbeli találat."));
                    continue;
                }

                // Lookup lists always hold at least one product, so this branch means two or more
                // matches.
                if (matches.Count != 1)
                {
                    result.RowsWithMultipleProductMatchesCount++;
                    result.Problems.Add(CreateProblemRow(sourceRowIndex, productName, articleNumber, barcode,
                        string.IsNullOrWhiteSpace(sourceProductId)
                            ? "A terméknév és a cikkszám alapján több importálandó termék is megfelel."
                            : "A Régi_ID alapján több importálandó termék is megfelel."));
                    continue;
                }

                var matchedProduct = matches[0];
                result.BarcodeClaims.Add(new ImportVonalkodTulajdonosiIgeny
                {
                    Kod = barcode,
                    Product = matchedProduct,
                    TransactionSourceRowIndex = sourceRowIndex
                });

                // A barcode equal to the matched product's own (after normalization, ignoring
                // case) needs no linking and creates no candidate.
                if (string.Equals(barcode, VonalkodKezelo.Normalizal(matchedProduct.KnownBarcode), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Candidates gather a set of product ids and every row; e.g. barcode X on three
                // rows, two matching product 4 and one matching product 9, gives ProductIds {4, 9}
                // and three rows, later reported as ambiguous with three problem rows.
                if (!candidatesByBarcode.TryGetValue(barcode, out var candidate))
                {
                    candidate = new BarcodeCandidate();
                    candidatesByBarcode.Add(barcode, candidate);
                }

                candidate.ProductIds.Add(matchedProduct.ProductId);
                candidate.Rows.Add(new CandidateRow
                {
                    SourceRowIndex = sourceRowIndex,
                    ProductName = productName,
                    ArticleNumber = articleNumber,
                    Barcode = barcode
                });
            }

            // Ordering by barcode makes the order of candidate problems in Problems independent of
            // dictionary order.
            foreach (var (barcode, candidate) in candidatesByBarcode.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                // A barcode already known for any product is reported as a conflict before the
                // ambiguity check, so such a barcode is never counted as a new or ambiguous
                // candidate.
                if (productsByKnownBarcode.ContainsKey(barcode))
                {
                    result.ExistingBarcodeConflictCount++;
                    AddCandidateProblems(result, candidate, "A vonalkód a terméktörzsben már másik termékhez tartozik.");
                    continue;
                }

                result.NewBarcodeCandidateCount++;
                // At least one id is always added, so this means the barcode was matched to two or
                // more products.
                if (candidate.ProductIds.Count != 1)
                {
                    result.AmbiguousNewBarcodeCount++;
                    AddCandidateProblems(result, candidate, "Az új termékazonosító több különböző termékhez kapcsolódna.");
                    continue;
                }

                var productId = candidate.ProductIds.First();
                // Add never meets a duplicate key, since candidate barcodes are unique under the
                // same case-insensitive comparer.
                result.LinkableProductIdByBarcode.Add(barcode, productId);
                result.LinkableNewBarcodeCount++;
            }

            return result;
        }

        /// <summary>
        /// Both the row's document type and the expected value pass through NormalizeText before an
        /// ordinal comparison.
        /// </summary>
        internal static bool IsCurrentProductIdentifierRow(DataRow row)
        {
            return string.Equals(
                ImportAdatbazisEpito.NormalizeText(ImportProblemasTetelKezeles.GetString(row, "Bizonylat típusa")),
                ImportAdatbazisEpito.NormalizeText("Termékazonosító"),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Groups products by Régi_ID, ignoring case, skipping blank ids; a group of two or more
        /// later produces a multiple-match problem.
        /// </summary>
        private static Dictionary<string, List<ImportTranzakcioTermekJelolt>> CreateSourceProductIdLookup(IEnumerable<ImportTranzakcioTermekJelolt> products)
        {
            var lookup = new Dictionary<string, List<ImportTranzakcioTermekJelolt>>(StringComparer.OrdinalIgnoreCase);
            foreach (var product in products)
            {
                if (string.IsNullOrWhiteSpace(product.SourceProductId))
                {
                    continue;
                }

                if (!lookup.TryGetValue(product.SourceProductId!, out var matches))
                {
                    matches = new List<ImportTranzakcioTermekJelolt>();
                    lookup.Add(product.SourceProductId!, matches);
                }

                matches.Add(product);
            }

            return lookup;
        }

        /// <summary>
        /// Groups products by the same join key the transaction rows use; products with a null key
        /// cannot be matched by name.
        /// </summary>
        private static Dictionary<string, List<ImportTranzakcioTermekJelolt>> CreateProductLookup(IEnumerable<ImportTranzakcioTermekJelolt> products)
        {
            var lookup = new Dictionary<string, List<ImportTranzakcioTermekJelolt>>(StringComparer.OrdinalIgnoreCase);
            foreach (var product in products)
            {
                var key = ImportAdatbazisEpito.CreateSourceProductJoinKey(product.ProductName, product.ArticleNumber);
                if (key is null)
                {
                    continue;
                }

                if (!lookup.TryGetValue(key, out var matches))
                {
                    matches = new List<ImportTranzakcioTermekJelolt>();
                    lookup.Add(key, matches);
                }

                matches.Add(product);
            }

            return lookup;
        }

        /// <summary>
        /// Collects every product id per known barcode; only key presence is read when classifying
        /// conflicts.
        /// </summary>
        private static Dictionary<string, HashSet<int>> CreateKnownBarcodeLookup(IEnumerable<ImportTranzakcioTermekJelolt> products)
        {
            var lookup = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var product in products)
            {
                var barcode = VonalkodKezelo.Normalizal(product.KnownBarcode);
                if (barcode.Length == 0)
                {
                    continue;
                }

                if (!lookup.TryGetValue(barcode, out var productIds))
                {
                    productIds = new HashSet<int>();
                    lookup.Add(barcode, productIds);
                }

                productIds.Add(product.ProductId);
            }

            return lookup;
        }

        private static ImportTranzakcioDiagnosztikaSor CreateProblemRow(
            int sourceRowIndex,
            string? productName,
            string? articleNumber,
            string barcode,
            string problemDescription)
        {
            // Row numbers are 1-based, e.g. index 0 becomes row 1; blank text shows as a dash and
            // other text is trimmed.
            return new ImportTranzakcioDiagnosztikaSor
            {
                SourceRowNumber = sourceRowIndex + 1,
                ProductName = DisplayOrDash(productName),
                ArticleNumber = DisplayOrDash(articleNumber),
                Barcode = DisplayOrDash(barcode),
                ProblemDescription = problemDescription
            };
        }

        private static void AddCandidateProblems(
            ImportTranzakcioDiagnosztikaEredmeny result,
            BarcodeCandidate candidate,
            string problemDescription)
        {
            foreach (var row in candidate.Rows)
            {
                // The barcode here is never null, since candidate rows are only created from
                // non-blank normalized barcodes.
                result.Problems.Add(CreateProblemRow(row.SourceRowIndex, row.ProductName, row.ArticleNumber, row.Barcode!, problemDescription));
            }
        }

        private static string DisplayOrDash(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value!.Trim();
        }

        /// <summary>
        /// Per-barcode accumulator; the id set ignores repeat rows for the same product, while Rows
        /// keeps every row so each one gets its own problem entry.
        /// </summary>
        private sealed class BarcodeCandidate
        {
            internal HashSet<int> ProductIds { get; } = new();

            internal List<CandidateRow> Rows { get; } = new();
        }

        private sealed class CandidateRow
        {
            internal int SourceRowIndex { get; set; }

            internal string? ProductName { get; set; }

            internal string? ArticleNumber { get; set; }

            internal string? Barcode { get; set; }
        }
    }
}
