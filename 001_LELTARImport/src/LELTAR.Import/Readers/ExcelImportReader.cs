/*
 * Reads the first worksheet of an Excel workbook into an ImportPreviewTable of string cells. Each
 * reader instance is bound to one file type and extension, and CanRead compares only the
 * extension. ReadPreview calls CanRead first, then checks that the file exists. The workbook is
 * loaded through ExcelDataReader's AsDataSet with its own header handling turned off, so this
 * class decides the column names: row 0 supplies them when _hasHeaderRow is set, and names are
 * generated otherwise. Rows whose cells are all blank are skipped and do not count toward
 * maxRowCount.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using ExcelDataReader;
using LELTAR.Import.Abstractions;
using LELTAR.Import.Models;

namespace LELTAR.Import.Readers
{
    public class ExcelImportReader : IImportReader
    {
        private readonly ImportFileType _fileType;
        private readonly string _extension;
        private readonly bool _hasHeaderRow;

        /// <summary>
        /// Registers code-page encodings once for the type, before any reader is created, so
        /// ExcelDataReader can decode the legacy encodings used by older .xls files.
        /// </summary>
        static ExcelImportReader()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Defaults to treating the first row as a header.
        /// </summary>
        public ExcelImportReader(ImportFileType fileType, string extension)
            : this(fileType, extension, true)
        {
        }

        public ExcelImportReader(ImportFileType fileType, string extension, bool hasHeaderRow)
        {
            _fileType = fileType;
            _extension = extension;
            _hasHeaderRow = hasHeaderRow;
        }

        public ImportFileType FileType
        {
            get { return _fileType; }
        }

        public bool CanRead(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            // Only the extension is compared, ignoring case, so "data.XLSX" matches ".xlsx". The
            // stored extension must include the leading dot, because Path.GetExtension returns it
            // with one.
            return string.Equals(Path.GetExtension(filePath), _extension, StringComparison.OrdinalIgnoreCase);
        }

        public ImportPreviewTable ReadPreview(string filePath, int maxRowCount)
        {
            if (!CanRead(filePath))
            {
                throw new ArgumentException("A fájl nem támogatott Excel forrás.", "filePath");
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("A megadott fájl nem található.", filePath);
            }

            // Zero or negative limits are raised to one, so at least one data row is returned
            // whenever one exists.
            if (maxRowCount < 1)
            {
                maxRowCount = 1;
            }

            ImportPreviewTable result = new ImportPreviewTable();

            // FileShare.ReadWrite lets the file be read while another process still holds it open
            // for writing.
            using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                DataSet dataSet = reader.AsDataSet(new ExcelDataSetConfiguration()
                {
                    ConfigureDataTable = delegate(IExcelDataReader currentReader)
                    {
                        return new ExcelDataTableConfiguration()
                        {
                            UseHeaderRow = false
                        };
                    }
                });

                // An empty workbook, or a first sheet with no rows, yields a table with no columns
                // and no rows.
                if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
                {
                    return result;
                }

                DataTable table = dataSet.Tables[0];
                int startRowIndex = 0;

                if (_hasHeaderRow)
                {
                    DataRow headerRow = table.Rows[0];

                    for (int columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
                    {
                        string columnName = CellToString(headerRow[columnIndex]);

                        if (string.IsNullOrWhiteSpace(columnName))
                        {
                            // Blank header cells get a 1-based generated name, so the third column
                            // becomes "Oszlop 3". Names are not deduplicated.
                            columnName = "Oszlop " + (columnIndex + 1).ToString();
                        }

                        result.ColumnNames.Add(columnName);
                    }

                    startRowIndex = 1;
                }
                else
                {
                    for (int columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
                    {
                        result.ColumnNames.Add("Oszlop " + (columnIndex + 1).ToString());
                    }
                }

                int importedRows = 0;

                // importedRows counts only kept rows. With maxRowCount 2 and rows [filled, blank,
                // filled], both filled rows are returned.
                for (int rowIndex = startRowIndex; rowIndex < table.Rows.Count && importedRows < maxRowCount; rowIndex++)
                {
                    DataRow row = table.Rows[rowIndex];
                    // Every value array has the table's column count, which matches the length of
                    // ColumnNames.
                    string[] values = new string[table.Columns.Count];
                    bool hasContent = false;

                    for (int columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
                    {
                        string value = CellToString(row[columnIndex]);
                        values[columnIndex] = value;

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            hasContent = true;
                        }
                    }

                    // A row is kept if any cell is non-whitespace, and its blank cells stay as
                    // empty strings.
                    if (hasContent)
                    {
                        result.Rows.Add(values);
                        importedRows++;
                    }
                }
            }

            return result;
        }

        private string CellToString(object value)
        {
            // Null and DBNull cells become empty strings. Other values go through
            // Convert.ToString, so numbers and dates are formatted with the current culture.
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }

            return Convert.ToString(value);
        }
    }
}
