// Replacement of the ExcelDataReader.DataSet package, which is not served here.
// Holds only what LELTAR.Import (ExcelImportReader) and LELTAR_WPF (ExcelBevetelezesFajlOlvaso) call:
// ExcelDataSetConfiguration, ExcelDataTableConfiguration and IExcelDataReader.AsDataSet, which fills a
// DataSet from the real ExcelDataReader 3.6.0 reader (one DataTable per sheet).
using System.Data;

namespace ExcelDataReader;

/// <summary>Settings of AsDataSet: the per-sheet table settings.</summary>
public class ExcelDataSetConfiguration
{
    /// <summary>Gives the settings of the table of the sheet the reader stands on.</summary>
    public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
}

/// <summary>Settings of one sheet's table.</summary>
public class ExcelDataTableConfiguration
{
    /// <summary>The first row gives the column names.</summary>
    public bool UseHeaderRow { get; set; }
}

public static class ExcelDataReaderExtensions
{
    // Column name where the header gives none (Column0, Column1, ...), as the package names them.
    private const string EmptyColumnNamePrefix = "Column";

    /// <summary>Reads every sheet into a DataTable of the returned DataSet.</summary>
    public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        configuration ??= new ExcelDataSetConfiguration();

        reader.Reset();
        var result = new DataSet();
        do
        {
            var tableConfiguration = configuration.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
            result.Tables.Add(ReadTable(reader, tableConfiguration));
        }
        while (reader.NextResult());

        result.AcceptChanges();
        return result;
    }

    private static DataTable ReadTable(IExcelDataReader reader, ExcelDataTableConfiguration configuration)
    {
        var table = new DataTable { TableName = reader.Name };
        var headerRead = !configuration.UseHeaderRow;
        var rows = new List<object?[]>();
        var lastNonEmptyRow = -1;

        while (reader.Read())
        {
            if (!headerRead)
            {
                headerRead = true;
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var name = Convert.ToString(reader.GetValue(i));
                    AddColumn(table, string.IsNullOrEmpty(name) ? EmptyColumnNamePrefix + i : name);
                }

                continue;
            }

            var values = new object?[reader.FieldCount];
            var empty = true;
            for (var i = 0; i < reader.FieldCount; i++)
            {
                values[i] = reader.GetValue(i);
                empty &= values[i] is null;
            }

            rows.Add(values);
            if (!empty)
            {
                lastNonEmptyRow = rows.Count - 1;
            }
        }

        // Trailing empty rows are left out, as the package does.
        for (var r = 0; r <= lastNonEmptyRow; r++)
        {
            var values = rows[r];
            while (table.Columns.Count < values.Length)
            {
                AddColumn(table, EmptyColumnNamePrefix + table.Columns.Count);
            }

            var row = table.NewRow();
            for (var i = 0; i < values.Length; i++)
            {
                row[i] = values[i] ?? DBNull.Value;
            }

            table.Rows.Add(row);
        }

        return table;
    }

    private static void AddColumn(DataTable table, string name)
    {
        var uniqueName = name;
        for (var n = 1; table.Columns.Contains(uniqueName); n++)
        {
            uniqueName = name + "_" + n;
        }

        // Columns here are always typed object. The package by default (UseColumnDataType) gives
        // each column the type found in its cells.
        table.Columns.Add(uniqueName, typeof(object));
    }
}
