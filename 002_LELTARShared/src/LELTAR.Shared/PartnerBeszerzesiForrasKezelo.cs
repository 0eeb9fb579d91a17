/*
 * Links a purchase-source row in the "beszallitok" table to a row of the "partnerek" table in the
 * same DataSet, matching partners by the 8-digit base of their tax numbers. Torzsszam extracts
 * that base. Talalatok and EloPartner filter live partner rows by it. KeresEgyertelmuPartnert and
 * BiztositPartnert accept only a single match, and Kapcsol writes the partner's "sorszam" into the
 * source's partner_id column. BiztositPartnert may instead fill a blank tax number on the linked
 * partner or create a new supplier partner, taking its id from the "id_szamlalok" counter table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace LELTAR.Shared;

/// <summary>
/// Kezeli a beszerzési forrás partnerkapcsolatát.
/// </summary>
public static class PartnerBeszerzesiForrasKezelo
{
    public const string PartnerIdOszlop = "partner_id";

    /// <summary>
    /// Accepts an optional HU prefix in any case, then eight digits, then optionally one digit and
    /// two digits, each group optionally preceded by a hyphen or a space; both "HU12345678-1-23"
    /// and "12345678" match.
    /// </summary>
    private static readonly Regex AdoszamMinta = new(
        "^(?:HU)?[0-9]{8}(?:[- ]?[0-9][- ]?[0-9]{2})?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Visszatér a közös 8 jegyű törzsszámmal.
    /// A helyi áfakód és a csoporttagkód nem tartozik bele.
    /// </summary>
    public static string Torzsszam(string adoszam)
    {
        string trimmed = (adoszam ?? string.Empty).Trim();
        // Null, blank or malformed input yields an empty string, which Talalatok treats as
        // matching nothing; "hu12345678 1 23" yields "12345678".
        if (!AdoszamMinta.IsMatch(trimmed))
        {
            return string.Empty;
        }
        return trimmed.StartsWith("HU", StringComparison.OrdinalIgnoreCase)
            ? trimmed.Substring(2, 8)
            : trimmed.Substring(0, 8);
    }

    /// <summary>
    /// Csak egyértelmű találat esetén ad vissza partnert.
    /// Több partnert nem választ ki véletlenszerűen.
    /// </summary>
    public static DataRow KeresEgyertelmuPartnert(DataTable partnerek, string adoszam)
    {
        // Two results are enough to tell a unique match from an ambiguous one without scanning the
        // whole table; zero or two give null.
        DataRow[] talalatok = Talalatok(partnerek, Torzsszam(adoszam)).Take(2).ToArray();
        return talalatok.Length == 1 ? talalatok[0] : null;
    }

    public static void Kapcsol(DataRow forras, DataRow partner)
    {
        DataSet db = forras?.Table.DataSet;
        // The source must be a non-deleted row of this DataSet's "beszallitok" table and the
        // partner a live row of its "partnerek" table; a null source gives a null DataSet and also
        // fails here.
        if (db is null || !ReferenceEquals(db.Tables["beszallitok"], forras.Table) ||
            forras.RowState == DataRowState.Deleted ||
            !EloPartner(db.Tables["partnerek"], partner))
        {
            throw new InvalidOperationException("A forrás és a partner ugyanahhoz az adatbázishoz tartozzon.");
        }

        int partnerId = partner.Field<int>("sorszam");
        int? jelenlegi = forras.Field<int?>(PartnerIdOszlop);
        // Writing only on a difference leaves an already correctly linked row without an
        // assignment.
        if (jelenlegi != partnerId)
        {
            forras[PartnerIdOszlop] = partnerId;
        }
    }

    public static DataRow BiztositPartnert(DataSet db, DataRow forras)
    {
        DataTable partnerek = db?.Tables["partnerek"];
        DataTable szamlalok = db?.Tables["id_szamlalok"];
        if (partnerek is null || szamlalok is null || forras is null ||
            !ReferenceEquals(forras.Table, db.Tables["beszallitok"]) ||
            forras.RowState == DataRowState.Deleted)
        {
            throw new InvalidOperationException("A beszerzési forrás partnere nem kapcsolható az adatbázishoz.");
        }

        int? partnerId = forras.Field<int?>(PartnerIdOszlop);
        // A stale link (id not found, or the row is deleted or detached) is dropped so that the
        // tax-number search decides instead.
        DataRow kapcsolt = partnerId.HasValue ? partnerek.Rows.Find(partnerId.Value) : null;
        if (!EloPartner(partnerek, kapcsolt))
        {
            kapcsolt = null;
        }

        string adoszam = forras.Field<string>("adoszam");
        string torzs = Torzsszam(adoszam);
        // The existing link is kept when the source has no usable tax number or when its base
        // equals the partner's.
        if (kapcsolt != null &&
            (torzs.Length == 0 || torzs == Torzsszam(kapcsolt.Field<string>("adoszam"))))
        {
            return kapcsolt;
        }

        DataRow[] talalatok = Talalatok(partnerek, torzs).Take(2).ToArray();
        if (talalatok.Length > 1)
        {
            throw new InvalidOperationException("Ehhez az adószámhoz több partner tartozik. A forrást a megfelelő partnerhez kell kapcsolni.");
        }
        if (talalatok.Length == 1)
        {
            Kapcsol(forras, talalatok[0]);
            return talalatok[0];
        }

        // This is reached only with a usable base that matched no partner. A linked partner
        // without a tax number adopts the source's, while one with a different tax number is
        // abandoned in favour of a new partner.
        if (kapcsolt != null && string.IsNullOrWhiteSpace(kapcsolt.Field<string>("adoszam")))
        {
            kapcsolt["adoszam"] = adoszam;
            return kapcsolt;
        }

        string nev = forras.Field<string>("beszallito_nev");
        if (string.IsNullOrWhiteSpace(nev))
        {
            throw new InvalidOperationException("A beszerzési forrás partnertörzsbe vételéhez név szükséges.");
        }

        int ujId = IdSzamlaloKezelo.KovetkezoId(szamlalok, PartnerIdOszlop, partnerek, "sorszam");
        // The increment happens before anything is added, so an overflow at int.MaxValue throws
        // while both tables are still unchanged.
        int kovetkezoId = checked(ujId + 1);
        DataRow uj = partnerek.NewRow();
        uj["sorszam"] = ujId;
        uj["nev"] = nev;
        uj["adoszam"] = (object)adoszam ?? DBNull.Value;
        uj["hasznalva"] = false;
        uj[PartnerTipusKezelo.OszlopNev] = PartnerTipusKezelo.Beszallito;
        partnerek.Rows.Add(uj);
        // Stores the id after the one just assigned to the new row.
        IdSzamlaloKezelo.BeallitKovetkezoId(szamlalok, PartnerIdOszlop, kovetkezoId);
        Kapcsol(forras, uj);
        return uj;
    }

    private static IEnumerable<DataRow> Talalatok(DataTable partnerek, string torzs)
    {
        // An empty base returns no rows, so partners with missing or malformed tax numbers never
        // match one another.
        if (partnerek is null || torzs.Length == 0)
        {
            return Enumerable.Empty<DataRow>();
        }
        return partnerek.AsEnumerable().Where(sor => EloPartner(partnerek, sor) &&
            Torzsszam(sor.Field<string>("adoszam")) == torzs);
    }

    private static bool EloPartner(DataTable partnerek, DataRow sor)
    {
        // A partner counts only if it belongs to this very table, is neither detached nor deleted,
        // and has a sorszam.
        return sor != null && ReferenceEquals(partnerek, sor.Table) &&
            sor.RowState != DataRowState.Detached && sor.RowState != DataRowState.Deleted &&
            !sor.IsNull("sorszam");
    }
}
