/*
 * Holds a tabular import preview as column names plus rows of string cells; both lists start
 * empty.
 */
using System.Collections.Generic;

namespace LELTAR.Import.Models;

public class ImportPreviewTable
{
    public ImportPreviewTable()
    {
        ColumnNames = new List<string>();
        Rows = new List<IList<string>>();
    }

    public IList<string> ColumnNames { get; private set; }

    public IList<IList<string>> Rows { get; private set; }
}
