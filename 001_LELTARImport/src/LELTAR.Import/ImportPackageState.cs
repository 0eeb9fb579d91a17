/*
 * Holds the in-memory state of one import package and converts it to and from a DataSet so it can
 * be saved and reloaded. The state covers up to three source tables, the source file names and
 * directories, a completion flag, a set of service category keys and per-row product decisions.
 * ToDataSet copies each source table that is present under a fixed table name and always adds
 * three bookkeeping tables; FromDataSet reverses this and leaves defaults wherever a table, column
 * or value is missing. Blank strings are written as DBNull and read back as null, so blank and
 * missing values round-trip the same way.
 */
using System.Data;
using LELTAR.Import.Models;

namespace LELTAR.Import;

internal sealed class ImportPackageState
{
    internal const string ValidationColumnName = "import_ellenorzott";

    /// <summary>
    /// Table and column names shared by the writers and the readers below; renaming one means
    /// packages saved under the old name load without that data.
    /// </summary>
    private const string StateTableName = "import_state";
    private const string CompletedColumnName = "completed";
    private const string ProductFileNameColumnName = "products_file_name";
    private const string ProductDirectoryPathColumnName = "products_directory_path";
    private const string PartnerFileNameColumnName = "partners_file_name";
    private const string PartnerDirectoryPathColumnName = "partners_directory_path";
    private const string TransactionFileNameColumnName = "transactions_file_name";
    private const string TransactionDirectoryPathColumnName = "transactions_directory_path";
    private const string NaturaSoftFullExportPathColumnName = "naturasoft_full_export_path";
    private const string ServiceCategoryTableName = "import_service_categories";
    private const string ServiceCategoryKeyColumnName = "category_key";
    private const string ProductDecisionTableName = "import_product_decisions";
    private const string ProductDecisionRowIndexColumnName = "source_row_index";
    private const string ProductDecisionValueColumnName = "decision";

    /// <summary>
    /// PackageIndex is not written into the DataSet; FromDataSet takes it from its caller, and
    /// ImportPackageStore.SaveImportPackage assigns it when it is not positive.
    /// </summary>
    public int PackageIndex { get; set; }
    public DataTable? ProductTable { get; set; }
    public DataTable? PartnerTable { get; set; }
    public DataTable? TransactionTable { get; set; }
    public string? ProductFileName { get; set; }
    public string? ProductDirectoryPath { get; set; }
    public string? PartnerFileName { get; set; }
    public string? PartnerDirectoryPath { get; set; }
    public string? TransactionFileName { get; set; }
    public string? TransactionDirectoryPath { get; set; }
    public string? NaturaSoftFullExportPath { get; set; }
    public bool Completed { get; set; }

    /// <summary>
    /// Case-insensitive, so "ABC" and "abc" count as one key when adding or looking up.
    /// </summary>
    public HashSet<string> ServiceCategoryKeys { get; } = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by the zero-based row index in ProductTable, the same index GetProblemRows and
    /// GetBuildDecision use as SourceRowIndex.
    /// </summary>
    public Dictionary<int, ImportProblemasTetelDontes> ProductProblemDecisions { get; } =
        new();

    /// <summary>
    /// A blank path clears both fields for that type; otherwise the path is split, so
    /// "C:\data\items.csv" gives "items.csv" and "C:\data". Every type other than Partner and
    /// Keszletmozgas goes to the product fields.
    /// </summary>
    public void SetSourceFile(ImportContentType importType, string? sourceFilePath)
    {
        var fileName = string.IsNullOrWhiteSpace(sourceFilePath)
            ? null
            : Path.GetFileName(sourceFilePath);
        var directoryPath = string.IsNullOrWhiteSpace(sourceFilePath)
            ? null
            : Path.GetDirectoryName(sourceFilePath);

        switch (importType)
        {
            case ImportContentType.Partner:
                PartnerFileName = fileName;
                PartnerDirectoryPath = directoryPath;
                break;
            case ImportContentType.Keszletmozgas:
                TransactionFileName = fileName;
                TransactionDirectoryPath = directoryPath;
                break;
            default:
                ProductFileName = fileName;
                ProductDirectoryPath = directoryPath;
                break;
        }
    }

    /// <summary>
    /// Copies are added because a DataTable can belong to only one DataSet and renaming the
    /// original would also rename the table held by this state. The three bookkeeping tables are
    /// added even when empty, so a saved package always has them.
    /// </summary>
    public DataSet ToDataSet()
    {
        var dataSet = new DataSet("import_package");

        if (ProductTable is not null)
        {
            var productTable = ProductTable.Copy();
            productTable.TableName = "products";
            dataSet.Tables.Add(productTable);
        }

        if (PartnerTable is not null)
        {
            var partnerTable = PartnerTable.Copy();
            partnerTable.TableName = "partners";
            dataSet.Tables.Add(partnerTable);
        }

        if (TransactionTable is not null)
        {
            var transactionTable = TransactionTable.Copy();
            transactionTable.TableName = "transactions";
            dataSet.Tables.Add(transactionTable);
        }

        dataSet.Tables.Add(CreateStateTable());
        dataSet.Tables.Add(CreateServiceCategoryTable());
        dataSet.Tables.Add(CreateProductDecisionTable());
        return dataSet;
    }

    /// <summary>
    /// A null DataSet gives an empty state that carries only the index. Tables are copied so the
    /// state does not share instances with the DataSet it was read from.
    /// </summary>
    public static ImportPackageState FromDataSet(DataSet? dataSet, int packageIndex)
    {
        var state = new ImportPackageState { PackageIndex = packageIndex };
        if (dataSet is null)
        {
            return state;
        }

        if (dataSet.Tables.Contains("products"))
        {
            state.ProductTable = dataSet.Tables["products"]!.Copy();
        }

        if (dataSet.Tables.Contains("partners"))
        {
            state.PartnerTable = dataSet.Tables["partners"]!.Copy();
        }

        if (dataSet.Tables.Contains("transactions"))
        {
            state.TransactionTable = dataSet.Tables["transactions"]!.Copy();
        }

        ReadState(dataSet, state);
        ReadServiceCategories(dataSet, state);
        ReadProductDecisions(dataSet, state);
        return state;
    }

    /// <summary>
    /// Holds exactly one row; ReadState reads only the first row.
    /// </summary>
    private DataTable CreateStateTable()
    {
        var table = new DataTable(StateTableName);
        table.Columns.Add(CompletedColumnName, typeof(bool));
        table.Columns.Add(ProductFileNameColumnName, typeof(string));
        table.Columns.Add(ProductDirectoryPathColumnName, typeof(string));
        table.Columns.Add(PartnerFileNameColumnName, typeof(string));
        table.Columns.Add(PartnerDirectoryPathColumnName, typeof(string));
        table.Columns.Add(TransactionFileNameColumnName, typeof(string));
        table.Columns.Add(TransactionDirectoryPathColumnName, typeof(string));
        table.Columns.Add(NaturaSoftFullExportPathColumnName, typeof(string));

        var row = table.NewRow();
        row[CompletedColumnName] = Completed;
        row[ProductFileNameColumnName] = ToDbStringOrNull(ProductFileName);
        row[ProductDirectoryPathColumnName] = ToDbStringOrNull(ProductDirectoryPath);
        row[PartnerFileNameColumnName] = ToDbStringOrNull(PartnerFileName);
        row[PartnerDirectoryPathColumnName] = ToDbStringOrNull(PartnerDirectoryPath);
        row[TransactionFileNameColumnName] = ToDbStringOrNull(TransactionFileName);
        row[TransactionDirectoryPathColumnName] = ToDbStringOrNull(TransactionDirectoryPath);
        row[NaturaSoftFullExportPathColumnName] =
            ToDbStringOrNull(NaturaSoftFullExportPath);
        table.Rows.Add(row);
        return table;
    }

    private DataTable CreateServiceCategoryTable()
    {
        var table = new DataTable(ServiceCategoryTableName);
        table.Columns.Add(ServiceCategoryKeyColumnName, typeof(string));
        // Blank keys are skipped here and again when reading.
        foreach (var serviceCategoryKey in ServiceCategoryKeys)
        {
            if (string.IsNullOrWhiteSpace(serviceCategoryKey))
            {
                continue;
            }

            var row = table.NewRow();
            row[ServiceCategoryKeyColumnName] = serviceCategoryKey;
            table.Rows.Add(row);
        }

        return table;
    }

    private DataTable CreateProductDecisionTable()
    {
        var table = new DataTable(ProductDecisionTableName);
        table.Columns.Add(ProductDecisionRowIndexColumnName, typeof(int));
        table.Columns.Add(ProductDecisionValueColumnName, typeof(string));
        // Sorted by row index so the same decisions always give the same row order in the saved
        // XML. Each decision is stored as its enum name and parsed back case-insensitively.
        foreach (var decision in ProductProblemDecisions.OrderBy(item => item.Key))
        {
            var row = table.NewRow();
            row[ProductDecisionRowIndexColumnName] = decision.Key;
            row[ProductDecisionValueColumnName] = decision.Value.ToString();
            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Rows whose index is missing or null are skipped, and text that does not parse as an
    /// ImportProblemasTetelDontes value drops that decision. A non-numeric index makes
    /// Convert.ToInt32 throw. For a duplicate index the later row wins.
    /// </summary>
    private static void ReadProductDecisions(DataSet dataSet, ImportPackageState state)
    {
        if (!dataSet.Tables.Contains(ProductDecisionTableName))
        {
            return;
        }

        foreach (DataRow row in dataSet.Tables[ProductDecisionTableName]!.Rows)
        {
            if (!row.Table.Columns.Contains(ProductDecisionRowIndexColumnName) ||
                row.IsNull(ProductDecisionRowIndexColumnName))
            {
                continue;
            }

            var rowIndex = Convert.ToInt32(row[ProductDecisionRowIndexColumnName]);
            var decisionText = ReadString(row, ProductDecisionValueColumnName);
            if (Enum.TryParse(decisionText, true, out ImportProblemasTetelDontes decision))
            {
                state.ProductProblemDecisions[rowIndex] = decision;
            }
        }
    }

    private static void ReadServiceCategories(DataSet dataSet, ImportPackageState state)
    {
        if (!dataSet.Tables.Contains(ServiceCategoryTableName))
        {
            return;
        }

        foreach (DataRow row in dataSet.Tables[ServiceCategoryTableName]!.Rows)
        {
            var categoryKey = ReadString(row, ServiceCategoryKeyColumnName);
            if (!string.IsNullOrWhiteSpace(categoryKey))
            {
                state.ServiceCategoryKeys.Add(categoryKey);
            }
        }
    }

    /// <summary>
    /// A missing table or a table with no rows leaves Completed false and every path null.
    /// </summary>
    private static void ReadState(DataSet dataSet, ImportPackageState state)
    {
        if (!dataSet.Tables.Contains(StateTableName))
        {
            return;
        }

        var table = dataSet.Tables[StateTableName]!;
        if (table.Rows.Count == 0)
        {
            return;
        }

        var row = table.Rows[0];
        state.Completed = ReadBoolean(row, CompletedColumnName);
        state.ProductFileName = ReadString(row, ProductFileNameColumnName);
        state.ProductDirectoryPath = ReadString(row, ProductDirectoryPathColumnName);
        state.PartnerFileName = ReadString(row, PartnerFileNameColumnName);
        state.PartnerDirectoryPath = ReadString(row, PartnerDirectoryPathColumnName);
        state.TransactionFileName = ReadString(row, TransactionFileNameColumnName);
        state.TransactionDirectoryPath = ReadString(row, TransactionDirectoryPathColumnName);
        state.NaturaSoftFullExportPath = ReadString(row, NaturaSoftFullExportPathColumnName);
    }

    /// <summary>
    /// A missing column or a null value gives false; otherwise Convert.ToBoolean accepts a bool or
    /// the text "True" or "False" in any case and throws on other text.
    /// </summary>
    private static bool ReadBoolean(DataRow row, string columnName)
    {
        if (!row.Table.Columns.Contains(columnName) || row.IsNull(columnName))
        {
            return false;
        }

        return Convert.ToBoolean(row[columnName]);
    }

    /// <summary>
    /// Whitespace-only text also becomes null, mirroring ToDbStringOrNull, so blank strings never
    /// come back as empty strings.
    /// </summary>
    private static string? ReadString(DataRow row, string columnName)
    {
        if (!row.Table.Columns.Contains(columnName) || row.IsNull(columnName))
        {
            return null;
        }

        var value = Convert.ToString(row[columnName]);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static object ToDbStringOrNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
    }
}
