/*
 * Keeps worksheet drafts as rows of the munkalap_piszkozatok table in a DataSet, found by a string
 * key through the table's primary key. Ment inserts or overwrites a draft, Keres and Olvas read
 * drafts, and Torol removes one. Nothing here writes the DataSet anywhere.
 */
using System;
using System.Data;
using System.Linq;

namespace LELTAR.Shared;

public static class MunkalapPiszkozatSorKezelo
{
    public const string TablaNev = "munkalap_piszkozatok";

    public static DataRow Ment(
        DataSet adatbazis,
        string kulcs,
        string tipus,
        string allapotJson,
        DateTime modositva)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kulcs);
        ArgumentException.ThrowIfNullOrWhiteSpace(tipus);
        ArgumentNullException.ThrowIfNull(allapotJson);

        var tabla = Tabla(adatbazis);
        var sor = tabla.Rows.Find(kulcs);
        if (sor is null)
        {
            // Values are given in column order, so the table's columns must be key, type, state
            // JSON and modified time.
            return tabla.Rows.Add(kulcs, tipus, allapotJson, modositva);
        }

        sor["tipus"] = tipus;
        sor["allapot_json"] = allapotJson;
        sor["modositva"] = modositva;
        return sor;
    }

    public static DataRow? Keres(DataSet adatbazis, string kulcs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kulcs);
        return Tabla(adatbazis).Rows.Find(kulcs);
    }

    /// <summary>
    /// Deleted rows stay in the collection until changes are accepted, hence the filter.
    /// </summary>
    public static DataRow[] Olvas(DataSet adatbazis)
        => Tabla(adatbazis).Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted)
            .ToArray();

    /// <summary>
    /// A missing key is ignored. Delete removes a row that was only added outright, but only marks
    /// an existing row as deleted.
    /// </summary>
    public static void Torol(DataSet adatbazis, string kulcs)
        => Keres(adatbazis, kulcs)?.Delete();

    private static DataTable Tabla(DataSet adatbazis)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        return adatbazis.Tables[TablaNev]
            ?? throw new InvalidOperationException("Hiányzik a munkalap-piszkozatok táblája.");
    }
}
