using System.Data;

namespace LELTAR.Shared;

/// <summary>
/// Termék szintű, opcionális készletkezelés olvasása. A hiányzó vagy érvénytelen érték kompatibilitásból
/// továbbra is készletkezeltként értelmezhető, így régi és hiányos törzsadatok nem módosulnak runtime-ban.
/// </summary>
public static class TermekKeszletkezelesKezelo
{
    public static bool Keszletkezelt(DataRow? termekSor)
    {
        // A null row, a deleted row, a row with no table, a missing column or DBNull all count as
        // stock-managed, so older data keeps its behaviour.
        if (termekSor is null
            || termekSor.RowState == DataRowState.Deleted
            || termekSor.Table is null
            || !termekSor.Table.Columns.Contains("keszletkezelt")
            || termekSor.IsNull("keszletkezelt"))
        {
            return true;
        }

        // Stored integers convert as nonzero = true, so SQLite 0/1 values work.
        return Convert.ToBoolean(termekSor["keszletkezelt"]);
    }
}
