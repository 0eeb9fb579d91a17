/*
 * Builds the starting values of a partner edit from one row of the partner table, copying each
 * field into a new UjPartnerAdatok. The row is checked first. Field reads tolerate absent columns
 * and database nulls.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>Partner szerkesztésének a törzsadatból származó kiindulóértékei.</summary>
internal static class PartnerModositasKezelo
{
    internal static UjPartnerAdatok KeszitKezdetiAdatokat(DataRow partner)
    {
        // Only a live row of the table named "partnerek" with a non-null sorszam is accepted. A
        // null, deleted or detached row, a row of another table, or one without an id throws
        // instead of opening an edit that has no partner to update.
        if (partner == null || partner.RowState == DataRowState.Deleted || partner.RowState == DataRowState.Detached
            || partner.Table == null || !string.Equals(partner.Table.TableName, "partnerek", StringComparison.Ordinal)
            || !partner.Table.Columns.Contains("sorszam") || partner.IsNull("sorszam"))
            throw new System.InvalidOperationException("Módosításhoz egy létező partnertörzsbeli sort kell kijelölni.");
        return new UjPartnerAdatok
        {
            Nev = Szoveg(partner, "nev"),
            RovidNev = Szoveg(partner, "rovid_nev"),
            PartnerTipus = LELTAR.Shared.PartnerTipusKezelo.Olvas(partner),
            Maganszemely = Logikai(partner, "maganszemely"),
            Adoszam = Szoveg(partner, "adoszam"),
            AfaCsoportAdoszam = Szoveg(partner, "afa_csoport_adoszam"),
            EuAdoszam = Szoveg(partner, "eu_adoszam"),
            Orszag = Szoveg(partner, "orszag"),
            Iranyitoszam = Szoveg(partner, "irsz"),
            Varos = Szoveg(partner, "varos"),
            Cim = Szoveg(partner, "cim"),
            Telefon = Szoveg(partner, "telefon"),
            Kapcsolattarto = Szoveg(partner, "kapcsolattarto"),
            Email = Szoveg(partner, "email"),
            Weboldal = Szoveg(partner, "weboldal"),
            Bankszamla = Szoveg(partner, "bankszamla"),
            KedvezmenySzazalek = Decimalis(partner, "kedvezmeny_szazalek"),
        };
    }

    /// <summary>
    /// Each helper returns a default when the column is missing or the value is null: "" for text,
    /// null for the discount and false for the flag. Text is returned untrimmed.
    /// </summary>
    private static string Szoveg(DataRow sor, string oszlop) => sor.Table.Columns.Contains(oszlop) && !sor.IsNull(oszlop) ? Convert.ToString(sor[oszlop]) ?? "" : "";
    private static decimal? Decimalis(DataRow sor, string oszlop) => sor.Table.Columns.Contains(oszlop) && !sor.IsNull(oszlop) ? Convert.ToDecimal(sor[oszlop]) : null;
    private static bool Logikai(DataRow sor, string oszlop) => sor.Table.Columns.Contains(oszlop) && !sor.IsNull(oszlop) && Convert.ToBoolean(sor[oszlop]);
}
