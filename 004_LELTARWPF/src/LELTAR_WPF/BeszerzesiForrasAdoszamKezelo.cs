/*
 * Links a tax number to local procurement-source rows in the "beszallitok" table, and finds those
 * rows by tax root or by normalised name. Keres and Javaslat only read, and each returns distinct
 * supplier ids. KapcsolEsMent and UjForrasEsMent change the DataSet, call the supplied save
 * callback, and undo their own edits when something throws. Both write paths first require the
 * source table to have no pending changes, so a rollback discards only what they changed. Rows are
 * compared by the root that Torzsszam returns, so differently formatted tax numbers with the same
 * root count as the same source.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal static class BeszerzesiForrasAdoszamKezelo
{
    internal static string Torzsszam(string tax) => PartnerBeszerzesiForrasKezelo.Torzsszam(tax);

    /// <summary>
    /// Returns an empty list when the given tax number yields an empty root; otherwise it returns
    /// every live row whose own tax number has the same root, with each supplier id listed once.
    /// </summary>
    internal static IReadOnlyList<int> Keres(DataSet db, string tax)
    {
        var root = Torzsszam(tax);
        return root.Length == 0 ? [] :
            Sorok(db).Where(r => Torzsszam(Convert.ToString(r["adoszam"])) == root)
                     .Select(r => Convert.ToInt32(r["beszallito_id"])).Distinct().ToArray();
    }

    /// <summary>
    /// An exact normalised-name match wins. Only when there is none are prefix matches used, and
    /// only if the shorter name has at least 5 characters: "KOVACS" (6) matches "KOVACSKFT", but
    /// "KOVA" (4) would not.
    /// </summary>
    internal static IReadOnlyList<int> Javaslat(DataSet db, string name)
    {
        var wanted = Nev(name);
        if (wanted.Length == 0) return [];
        var rows = Sorok(db).Select(r => new { r, nev = Nev(Convert.ToString(r["beszallito_nev"])) }).ToArray();
        var exact = rows.Where(r => r.nev == wanted).ToArray();
        var matches = exact.Length > 0 ? exact : rows.Where(r =>
            Math.Min(wanted.Length, r.nev.Length) >= 5 &&
            (wanted.StartsWith(r.nev, StringComparison.Ordinal) || r.nev.StartsWith(wanted, StringComparison.Ordinal))).ToArray();
        return matches.Select(r => Convert.ToInt32(r.r["beszallito_id"])).Distinct().ToArray();
    }

    internal static void KapcsolEsMent(DataSet db, int supplier, string tax, Action save, string teljesNev = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        var root = Torzsszam(tax);
        var table = Tabla(db);
        var selected = Sorok(db).SingleOrDefault(r => Convert.ToInt32(r["beszallito_id"]) == supplier);
        if (root.Length == 0 || selected == null) throw new InvalidOperationException("Válassz helyi beszerzési forrást érvényes NAV-adószámmal.");
        EllenorizTisztaTablat(table);
        var partner = db.Tables["partnerek"];
        var counter = db.Tables["id_szamlalok"];
        // The partner and id-counter tables must also be clean, because the catch block below
        // rejects all of their changes wholesale.
        if (partner.GetChanges() != null || counter.GetChanges() != null) throw new InvalidOperationException("A partnertörzsben vagy az ID-számlálók között más mentetlen módosítás van.");
        // Other rows holding the same root lose their tax number below, so after saving only the
        // selected row carries it.
        var previous = Sorok(db)
            .Where(r => !ReferenceEquals(r, selected) && Torzsszam(Convert.ToString(r["adoszam"])) == root)
            .ToArray();
        try
        {
            foreach (var row in previous) row["adoszam"] = DBNull.Value;
            // The stored value is overwritten only when its root differs, so an existing
            // formatting of the same number is kept.
            if (Torzsszam(Convert.ToString(selected["adoszam"])) != root) selected["adoszam"] = tax.Trim();
            var persisted = PartnerBeszerzesiForrasKezelo.BiztositPartnert(db, selected);
            if (!string.IsNullOrWhiteSpace(teljesNev) && persisted.Field<string>("nev") != teljesNev.Trim())
                persisted["nev"] = teljesNev.Trim();
            // Save runs only if one of the three tables actually changed.
            if (table.GetChanges() != null || partner.GetChanges() != null || counter.GetChanges() != null) save();
        }
        catch
        {
            // All three tables were clean on entry, so rejecting changes here undoes only this
            // call's edits.
            if (table.GetChanges() != null) table.RejectChanges();
            if (partner.GetChanges() != null) partner.RejectChanges();
            if (counter.GetChanges() != null) counter.RejectChanges();
            throw;
        }
    }

    internal static int UjForrasEsMent(DataSet db, string name, string tax, Action save)
    {
        ArgumentNullException.ThrowIfNull(save);
        EllenorizTisztaTablat(Tabla(db));
        if (db.Tables["id_szamlalok"]?.GetChanges() != null) throw new InvalidOperationException("Az ID-számlálók között más mentetlen módosítás van.");
        if (Torzsszam(tax).Length == 0) throw new InvalidOperationException("Az új NAV-forráshoz érvényes adószám szükséges.");
        // Rows sharing the new tax root are collected before the new supplier is created, and they
        // are cleared inside the callback just before save.
        var previous = Sorok(db).Where(r => Torzsszam(Convert.ToString(r["adoszam"])) == Torzsszam(tax)).ToArray();
        try
        {
            return TorzsRogzitesKezelo.RogzitUjBeszallitot(db, new UjBeszallitoAdatok { Nev = name, Adoszam = tax }, () =>
            {
                foreach (var row in previous) row["adoszam"] = DBNull.Value;
                save();
            });
        }
        catch
        {
            // Only rows in the Modified state are rolled back, which covers a failure after the
            // clearing loop has run.
            foreach (var row in previous) if (row.RowState == DataRowState.Modified) row.RejectChanges();
            throw;
        }
    }

    private static DataTable Tabla(DataSet db)
    {
        var table = db?.Tables["beszallitok"];
        return table != null && table.Columns.Contains("adoszam") ? table :
            throw new InvalidOperationException("Hiányzik a beszerzési források adószámmezője.");
    }

    /// <summary>
    /// Yields live rows only: every lookup here ignores detached and deleted rows and rows without
    /// a supplier id.
    /// </summary>
    private static IEnumerable<DataRow> Sorok(DataSet db) => Tabla(db).Rows.Cast<DataRow>().Where(r =>
        r.RowState is not DataRowState.Detached and not DataRowState.Deleted && !r.IsNull("beszallito_id"));

    private static void EllenorizTisztaTablat(DataTable table)
    {
        if (table.GetChanges() != null) throw new InvalidOperationException("A beszerzési források között más mentetlen módosítás van. Előbb mentsd azt.");
    }

    /// <summary>
    /// Normalises names for comparison. It decodes HTML entities, splits accented letters with
    /// FormD and drops the combining marks, keeps only letters and digits, and upper-cases them, so
    /// "Árvíz Kft." becomes "ARVIZKFT".
    /// </summary>
    private static string Nev(string value) => new(WebUtility.HtmlDecode(value ?? "").Normalize(NormalizationForm.FormD)
        .Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
        .Select(char.ToUpperInvariant).ToArray());
}
