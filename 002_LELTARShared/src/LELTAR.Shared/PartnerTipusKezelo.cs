/*
 * Defines the column name and the three allowed partner-type values, with a validity check and a
 * guarded read from a partner row.
 */
using System.Data;

namespace LELTAR.Shared;

/// <summary>
/// Meghatározza, hogy miként értelmezi a program a partner típusát.
/// </summary>
public static class PartnerTipusKezelo
{
    public const string OszlopNev = "partner_tipus";

    public const string Beszallito = "beszallito";

    public const string Koltseg = "koltseg";

    public const string Vevo = "vevo";

    public static bool Ervenyes(string tipus)
    {
        // The comparison is exact and case-sensitive; null is invalid.
        return tipus == Beszallito
            || tipus == Koltseg
            || tipus == Vevo;
    }

    public static string Olvas(DataRow partner)
    {
        // A deleted row's current values cannot be read, so it yields null just as a missing row
        // or column does; any other stored value is returned without validation.
        if (partner == null
            || partner.RowState == DataRowState.Deleted
            || !partner.Table.Columns.Contains(OszlopNev))
        {
            return null;
        }

        return partner.Field<string>(OszlopNev);
    }
}
