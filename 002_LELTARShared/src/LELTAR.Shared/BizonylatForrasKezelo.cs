/*
 * Marks a document row as created in the app (LELTAR) or imported (IMPORT) in its bizonylat_forras
 * column, and reads that mark back. The setters silently skip a null row, a detached row or a
 * missing column. The reader returns false for all of these.
 */
using System;
using System.Data;

namespace LELTAR.Shared;

/// <summary>
/// A bizonylat eredetének jelölése: "LELTAR" = leltárból/kézzel létrehozott,
/// "IMPORT" = importált bizonylat. NULL = nincs megadott forrás.
/// </summary>
public static class BizonylatForrasKezelo
{
    public const string OszlopNev = "bizonylat_forras";
    public const string Leltar = "LELTAR";
    public const string Import = "IMPORT";

    public static void BeallitLeltar(DataRow bizonylatSor) => Beallit(bizonylatSor, Leltar);

    public static void BeallitImport(DataRow bizonylatSor) => Beallit(bizonylatSor, Import);

    public static bool ImportbolSzarmazik(DataRow bizonylatSor)
    {
        // The deleted state is checked before any value is read, because reading a deleted row's
        // current value throws.
        if (bizonylatSor is null
            || bizonylatSor.RowState == DataRowState.Deleted
            || bizonylatSor.Table is null
            || !bizonylatSor.Table.Columns.Contains(OszlopNev)
            || bizonylatSor.IsNull(OszlopNev))
        {
            return false;
        }

        // The comparison trims and ignores case, so " import " counts as imported.
        return string.Equals(
            Convert.ToString(bizonylatSor[OszlopNev])?.Trim(),
            Import,
            StringComparison.OrdinalIgnoreCase);
    }

    private static void Beallit(DataRow bizonylatSor, string forras)
    {
        if (bizonylatSor?.Table is null || !bizonylatSor.Table.Columns.Contains(OszlopNev))
        {
            return;
        }

        bizonylatSor[OszlopNev] = forras;
    }
}
