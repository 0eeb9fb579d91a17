/*
 * Finds barcodes claimed by more than one product and builds corrected package copies that resolve
 * them. Elemezz takes the barcode claims from the transaction diagnostic and groups them by code,
 * ignoring case. Within each code it groups them again by product row, and a code counts as a
 * conflict only when more than one product owns it. TryEllenoriz turns that analysis into a
 * pass/fail result with a message. KeszitJavitottMasolatot writes the chosen replacement codes
 * into a package rebuilt from the original's DataSet. It then runs Elemezz again and rejects the
 * edits if they would create any conflict that was not there before.
 */
using System.Data;
using System.Windows;
using LELTAR.Shared;

namespace LELTAR.Import;

/// <summary>
/// One claim of a code by a product. A null TransactionSourceRowIndex means the product-table row
/// itself claims the code; otherwise the claim comes from that transaction row.
/// </summary>
internal sealed class ImportVonalkodTulajdonosiIgeny
{
    internal string Kod { get; set; } = "";
    internal ImportTranzakcioTermekJelolt Product { get; set; } = null!;
    internal int? TransactionSourceRowIndex { get; set; }
}

/// <summary>
/// One product's combined share in a conflict. ProductBarcodeClaim is set when the product table
/// claims the code, and TransactionSourceRowIndexes lists the distinct transaction rows that claim
/// it.
/// </summary>
internal sealed class ImportVonalkodTulajdonos
{
    public int ProductSourceRowIndex { get; internal set; }
    public string ProductName { get; internal set; } = "";
    public string ArticleNumber { get; internal set; } = "";
    public string SourceProductId { get; internal set; } = "";
    public string KnownBarcode { get; internal set; } = "";
    public bool ProductBarcodeClaim { get; internal set; }
    public IReadOnlyList<int> TransactionSourceRowIndexes { get; internal set; } = Array.Empty<int>();
}

internal sealed class ImportVonalkodUtkozesCsoport
{
    public string Kod { get; internal set; } = "";
    public string Termekek { get; internal set; } = "";
    public IReadOnlyList<ImportVonalkodTulajdonos> Tulajdonosok { get; internal set; } = Array.Empty<ImportVonalkodTulajdonos>();
}

internal static class ImportVonalkodUtkozesKezelo
{
    internal static IReadOnlyList<ImportVonalkodUtkozesCsoport> Elemezz(ImportPackageState package)
    {
        // Example: product row 3 claims "ABC" in its own row and in transaction rows 10 and 11,
        // and product row 7 claims "abc". This gives one group keyed by the first casing seen. Its
        // owners are row 3 (product claim true, transactions [10, 11]) and row 7, so it is a
        // conflict.
        return ImportTranzakcioDiagnosztikaKezelo.Elemezz(package)
            .BarcodeClaims
            .GroupBy(igeny => igeny.Kod, StringComparer.OrdinalIgnoreCase)
            .Select(csoport => new
            {
                Kod = csoport.Key,
                Tulajdonosok = csoport
                    .GroupBy(igeny => igeny.Product.ProductSourceRowIndex)
                    .Select(termek => new ImportVonalkodTulajdonos
                    {
                        ProductSourceRowIndex = termek.Key,
                        ProductName = termek.First().Product.ProductName,
                        ArticleNumber = termek.First().Product.ArticleNumber,
                        SourceProductId = termek.First().Product.SourceProductId,
                        KnownBarcode = termek.First().Product.KnownBarcode,
                        ProductBarcodeClaim = termek.Any(igeny => igeny.TransactionSourceRowIndex == null),
                        TransactionSourceRowIndexes = termek
                            .Where(igeny => igeny.TransactionSourceRowIndex != null)
                            .Select(igeny => igeny.TransactionSourceRowIndex!.Value)
                            .Distinct()
                            .ToList().AsReadOnly()
                    })
                    .ToList()
            })
            .Where(csoport => csoport.Tulajdonosok.Count > 1)
            .Select(csoport => new ImportVonalkodUtkozesCsoport
            {
                Kod = csoport.Kod,
                Tulajdonosok = csoport.Tulajdonosok.AsReadOnly(),
                Termekek = string.Join("; ", csoport.Tulajdonosok.Select(termek =>
                    termek.ProductSourceRowIndex + 1 + ". sor: " + termek.ProductName
                    + (string.IsNullOrWhiteSpace(termek.SourceProductId) ? "" : " [Régi_ID: " + termek.SourceProductId + "]")))
            })
            .ToList()
            .AsReadOnly();
    }

    internal static bool TryEllenoriz(ImportPackageState package, out string hiba)
    {
        var utkozesek = Elemezz(package);
        // hiba stays null when there are no conflicts. Otherwise it gives the count and lists the
        // conflicting codes, separated by commas.
        hiba = utkozesek.Count == 0
            ? null
            : utkozesek.Count + " rendezetlen vonalkódütközés akadályozza az adatbázis felépítését: "
              + string.Join(", ", utkozesek.Select(csoport => csoport.Kod)) + ".";
        return utkozesek.Count == 0;
    }

    internal static ImportPackageState KeszitJavitottMasolatot(
        ImportPackageState package,
        string eredetiKod,
        IDictionary<int, string> javitasok)
    {
        if (package == null) throw new ArgumentNullException(nameof(package));
        // An empty correction map is rejected, so the method always writes something or throws.
        if (javitasok == null || javitasok.Count == 0) throw new InvalidOperationException("Nincs menthető vonalkódjavítás.");
        var kod = VonalkodKezelo.Normalizal(eredetiKod);
        var eredetiUtkozesek = Elemezz(package);
        // The analysis is run again on the current package so that a conflict chosen from an
        // out-of-date list is rejected. The lookup ignores case, like the grouping does.
        var eredeti = eredetiUtkozesek.FirstOrDefault(elem => string.Equals(elem.Kod, kod, StringComparison.OrdinalIgnoreCase))
                      ?? throw new InvalidOperationException("A kiválasztott vonalkódütközés már nem található. Frissítsd a listát.");
        var tulajdonosok = eredeti.Tulajdonosok.ToDictionary(elem => elem.ProductSourceRowIndex);
        // Every key must be a product row that owns this conflict. A correction for any other row
        // throws before anything is written.
        if (javitasok.Keys.Any(index => !tulajdonosok.ContainsKey(index)))
            throw new InvalidOperationException("A javítás az ütközéshez nem tartozó terméket érintene.");

        var copy = ImportPackageState.FromDataSet(package.ToDataSet(), package.PackageIndex);
        foreach (var javitas in javitasok)
        {
            var regi = tulajdonosok[javitas.Key];
            var uj = VonalkodKezelo.Normalizal(javitas.Value);
            // The product-table cell is overwritten only when that product claimed the code
            // itself. Every transaction row that claimed it through this product is always
            // overwritten.
            if (regi.ProductBarcodeClaim) copy.ProductTable.Rows[javitas.Key]["Vonalkód (Termékkód)"] = uj;
            foreach (var tranzakciosSor in regi.TransactionSourceRowIndexes)
                copy.TransactionTable.Rows[tranzakciosSor]["Termékkód"] = uj;
        }

        // A snapshot of the original owners for each conflicting code, used to check the corrected
        // copy.
        var eredetiRegiIds = eredetiUtkozesek.ToDictionary(
            elem => elem.Kod,
            elem => elem.Tulajdonosok.Select(termek => termek.ProductSourceRowIndex).ToHashSet(),
            StringComparer.OrdinalIgnoreCase);
        foreach (var ujCsoport in Elemezz(copy))
        {
            // A group in the copy is allowed only if its code already conflicted and all its
            // owners were among that code's original owners. Example: X was held by {3, 7}. If row
            // 7 is changed to Y while row 9 holds Y, the new group Y {7, 9} throws. If X stays
            // with {3, 7}, it passes.
            if (!eredetiRegiIds.TryGetValue(ujCsoport.Kod, out var regiIds)
                || ujCsoport.Tulajdonosok.Any(termek => !regiIds.Contains(termek.ProductSourceRowIndex)))
            {
                throw new InvalidOperationException("A javítás új vonalkódütközést hozna létre: " + ujCsoport.Kod + ".");
            }
        }

        copy.Completed = false;
        return copy;
    }
}
