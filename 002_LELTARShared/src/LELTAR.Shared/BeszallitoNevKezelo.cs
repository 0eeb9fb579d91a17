using System.Data;
using LELTAR.Szamlazas;

namespace LELTAR.Shared;

/// <summary>
/// Egységes, read-only nézőpont a beszállítók megjelenített nevéhez.
/// A valódi forrás a törzs rovid_nev oszlopa; számlázási tartalma mindig a teljes név marad.
/// </summary>
public static class BeszallitoNevKezelo
{
    public const string RovidNevOszlop = "rovid_nev";

    /// <summary>A beszállító típusú partner rövid neve, ha a rövid név oszlopa létezik.</summary>
    public static string? RovidNev(DataRow partner) =>
        PartnerTipusKezelo.Olvas(partner) == "beszallito" &&
        partner.Table.Columns.Contains(RovidNevOszlop)
            ? partner.Field<string>(RovidNevOszlop)?.Trim()
            : null;

    /// <summary>
    /// A forrássorhoz tartozó, a partnertörzsben megtalált partner rövid neve.
    /// </summary>
    public static string? ForrasRovidNeve(DataRow? forras) => RovidNev(ForrasPartnere(forras)!);

    public static string ForrasTeljesNeve(DataRow? forras)
    {
        // Prefers the linked partner's full name. Otherwise it falls back to the name stored on
        // the source row.
        var partner = ForrasPartnere(forras);
        var nev = partner?.Field<string>("nev");
        if (!string.IsNullOrWhiteSpace(nev)) return nev;
        return forras!.Field<string>("beszallito_nev") ?? "";
    }

    private static DataRow? ForrasPartnere(DataRow? forras)
    {
        // The lookup needs a partnerek table with a single-column primary key and a partner_id
        // column. Otherwise there is no partner.
        var tabla = forras?.Table.DataSet?.Tables["partnerek"];
        if (tabla?.PrimaryKey.Length != 1 ||
            forras!.Table.Columns.Contains("partner_id") == false)
            return null;
        var azonosito = forras.Field<int?>("partner_id");
        if (azonosito == null) return null;
        var partner = tabla.Rows.Find(azonosito.Value);
        // Deleted or detached partner rows are ignored, as if not found.
        return partner?.RowState is DataRowState.Unchanged or DataRowState.Added or DataRowState.Modified
            ? partner
            : null;
    }

    /// <summary>A rövid nevet adja vissza, ha van; különben a teljes nevet.</summary>
    public static string MegjelenitettNev(string? teljesNev, string? rovidNev) =>
        !string.IsNullOrWhiteSpace(rovidNev) ? rovidNev.Trim() : teljesNev ?? "";
}
