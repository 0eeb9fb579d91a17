/*
 * Builds a per-type view table of partners: the schema is cloned without keys, partners of the
 * requested type are copied in, and each copy's partner_id is set from the source row's sorszam.
 * AdoszamIndex groups partners by the 8-character core of their tax number.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// A partnertörzs típus szerinti nézettáblái (beszállítók, költségpartnerek) és az adószám-törzsszám szerinti index.
/// A nézettábla sorai a partner másolatai; a partner_id oszlop mutat vissza a partnertörzs sorára.
/// </summary>
internal static class PartnerTipusTablaKezelo
{
    /// <summary>
    /// Only these two table names have a type; any other name gives null, and Keszit then returns
    /// null.
    /// </summary>
    internal static string? Tipus(string? tablaNev) => tablaNev switch
    {
        "beszallitok" => PartnerTipusKezelo.Beszallito,
        "koltsegpartnerek" => PartnerTipusKezelo.Koltseg,
        _ => null
    };

    internal static DataTable? Keszit(DataTable? partnerek, string tablaNev)
    {
        string? tipus = Tipus(tablaNev);
        if (partnerek is null || tipus is null || !partnerek.Columns.Contains("sorszam"))
            return null;

        DataTable nezet = partnerek.Clone();
        nezet.TableName = tablaNev;
        // Keys, auto-increment and uniqueness are dropped so the copied values are stored as they
        // are and the view never generates or enforces keys of its own.
        nezet.PrimaryKey = [];
        foreach (DataColumn oszlop in nezet.Columns)
        {
            oszlop.AutoIncrement = false;
            oszlop.Unique = false;
        }
        // If the partner table already has partner_id, the copied value is overwritten with
        // sorszam below.
        if (!nezet.Columns.Contains("partner_id"))
            nezet.Columns.Add("partner_id", typeof(int));

        foreach (DataRow partner in partnerek.Rows)
        {
            if (partner.RowState is DataRowState.Deleted or DataRowState.Detached ||
                partner.IsNull("sorszam") ||
                !string.Equals(PartnerTipusKezelo.Olvas(partner), tipus, StringComparison.Ordinal))
                continue;

            DataRow sor = nezet.NewRow();
            foreach (DataColumn oszlop in partnerek.Columns)
                sor[oszlop.ColumnName] = partner[oszlop];
            sor["partner_id"] = Convert.ToInt32(partner["sorszam"]);
            nezet.Rows.Add(sor);
        }
        // Marks the copies Unchanged, so the view starts with no pending changes.
        nezet.AcceptChanges();
        return nezet;
    }

    /// <summary>A partnerek az adószámuk 8 jegyű törzsszáma szerint; érvényes törzsszám nélküli partner nem kerül bele.</summary>
    internal static ILookup<string, DataRow> AdoszamIndex(DataTable? partnerek)
    {
        // An empty lookup lets callers index it without a null check.
        if (partnerek is null || !partnerek.Columns.Contains("adoszam"))
            return Array.Empty<DataRow>().ToLookup(_ => "");

        return partnerek.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState is not DataRowState.Deleted and not DataRowState.Detached && !sor.IsNull("adoszam"))
            .Select(sor => (Torzsszam: PartnerBeszerzesiForrasKezelo.Torzsszam(Convert.ToString(sor["adoszam"]) ?? ""), Sor: sor))
            .Where(p => p.Torzsszam.Length == 8)
            .ToLookup(p => p.Torzsszam, p => p.Sor, StringComparer.Ordinal);
    }
}
