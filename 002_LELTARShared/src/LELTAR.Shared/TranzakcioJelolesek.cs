/*
 * Holds a marker string for imported opening stock and reads or sets the price-difference flag on
 * a transaction DataRow, tolerating tables that lack that column.
 */
using System.Data;

namespace LELTAR.Shared;

/// <summary>
/// Tranzakciókhoz kapcsolódó, az adatbázisban is megőrizhető eseményjelölések.
/// </summary>
public static class TranzakcioJelolesek
{
    public const string ImportaltNyitokeszlet = "LELTAR:IMPORTÁLT_NYITÓKÉSZLET";
    public const string ArkulonbozetOszlop = "arkulonbozet";
    public static bool ArkulonbozetSor(DataRow? tranzakcioSor)
    {
        // A missing table, a deleted row, an absent column or DBNull all give false, so only a
        // stored true counts.
        return tranzakcioSor?.Table is not null
            && tranzakcioSor.RowState != DataRowState.Deleted
            && tranzakcioSor.Table.Columns.Contains(ArkulonbozetOszlop)
            && !tranzakcioSor.IsNull(ArkulonbozetOszlop)
            && Convert.ToBoolean(tranzakcioSor[ArkulonbozetOszlop]);
    }
    public static void JelolArkulonbozetet(DataRow? tranzakcioSor, bool arkulonbozet)
    {
        // Without a table or the column the call does nothing and the flag is not stored.
        if (tranzakcioSor?.Table is null || !tranzakcioSor.Table.Columns.Contains(ArkulonbozetOszlop))
        {
            return;
        }

        tranzakcioSor[ArkulonbozetOszlop] = arkulonbozet;
    }
}
