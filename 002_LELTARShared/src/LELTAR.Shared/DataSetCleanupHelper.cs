using System.Data;

namespace LELTAR.Shared;

/// <summary>
/// Dataset cleanup helper methods for LELTAR.Shared
/// </summary>
public static class DataSetCleanupHelper
{
    /// <summary>
    /// Removes all completely empty rows from all DataTables in the dataset
    /// </summary>
    public static void CleanEmptyRowsFromDataSet(DataSet adatbazis)
    {
        // A null dataset is ignored rather than rejected.
        if (adatbazis == null) return;

        foreach (DataTable tabla in adatbazis.Tables)
        {
            // Remove rows in reverse order to avoid index issues
            for (int i = tabla.Rows.Count - 1; i >= 0; i--)
            {
                DataRow sor = tabla.Rows[i];
                // Reading ItemArray of a deleted row throws, so rows already marked deleted are
                // left as they are.
                if (sor.RowState == DataRowState.Deleted) continue;

                // Check if the row is completely empty
                if (IsCompletelyEmptyRow(sor))
                {
                    // RemoveAt takes the row out of the table entirely instead of marking it
                    // deleted.
                    tabla.Rows.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Checks if a DataRow is completely empty (all columns are null or empty strings)
    /// </summary>
    private static bool IsCompletelyEmptyRow(DataRow sor)
    {
        if (sor == null) return true;

        foreach (var value in sor.ItemArray)
        {
            if (value != null && value != DBNull.Value)
            {
                string? stringValue = value as string;
                // Any non-string value counts as data, even 0 or false; only blank or whitespace
                // strings count as empty.
                if (stringValue == null || !string.IsNullOrWhiteSpace(stringValue))
                {
                    return false; // Found non-empty data
                }
            }
        }

        return true; // All values are null or empty
    }

}
