/*
 * Copies selected columns of a fixed set of tables from a System.Data.DataSet into a read-only
 * snapshot for the FIFO computation. FifoKeszletNyersAdatok.Rogzit chooses the tables and their
 * column lists, with fewer columns when only quantities are needed. FifoNyersTabla.Rogzit then
 * copies each live row into a value array indexed by the column's position in the requested list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace LELTAR.Shared;

/// <summary>
/// A FIFO számításhoz szükséges táblák kiválasztott oszlopainak pillanatfelvétele.
/// </summary>
public sealed class FifoKeszletNyersAdatok
{
    private readonly IReadOnlyDictionary<string, FifoNyersTabla> tablak;

    internal FifoKeszletNyersAdatok(Dictionary<string, FifoNyersTabla> tablak)
    {
        this.tablak = new ReadOnlyDictionary<string, FifoNyersTabla>(tablak);
    }

    /// <summary>
    /// Returns null for a table that was not in the DataSet at capture time.
    /// </summary>
    internal FifoNyersTabla? Tabla(string nev)
    {
        return tablak.TryGetValue(nev, out var tabla) ? tabla : null;
    }

    internal static FifoKeszletNyersAdatok Rogzit(System.Data.DataSet adatbazis, bool csakMennyiseg = false)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);

        var tablak = new Dictionary<string, FifoNyersTabla>(StringComparer.Ordinal);

        void Felvesz(string nev, string[] oszlopok)
        {
            var tabla = adatbazis.Tables[nev];
            // A missing table is skipped without error; later lookups get null through Tabla.
            if (tabla != null)
            {
                tablak.Add(nev, FifoNyersTabla.Rogzit(tabla, oszlopok));
            }
        }

        // In quantity-only mode the price and regi_id columns are left out, and
        // nav_kimeno_tetelkotesek is not captured at all.
        Felvesz("leltar", csakMennyiseg ? new[] { "azonosito", "nev", "me", "mennyi" }
            : new[] { "azonosito", "regi_id", "nev", "me", "mennyi", "netto" });
        Felvesz("tranzakciok", csakMennyiseg
            ? new[] { "tranzakcio_id", "termek_id", "termek_nev", "me", "kapcsolt_tipus", "kapcsolt_id", "idopont", "keszletvaltozas" }
            : new[] { "tranzakcio_id", "termek_id", "termek_nev", "me", "kapcsolt_tipus", "kapcsolt_id", "idopont", "keszletvaltozas", "mennyiseg", "netto_beszerzesi_egysegar" });
        Felvesz("termek_cikkszamok", new[] { "termek_cikkszam_id", "termek_id", "eredeti_cikkszam" });
        Felvesz("bevetelezesek", new[] { "bevetelezes_id", "aru_beerkezese", "letrehozva", "lezart", "ervenytelenitve", "ervenytelenitve_ideje" });
        Felvesz("szamlak", new[] { "szamla_id", "eredeti_bizonylat_id", "korrekcio_tipus", "szallitolevel_id" });
        Felvesz("nyugtak", new[] { "nyugta_id", "eredeti_bizonylat_id", "korrekcio_tipus", "szallitolevel_id" });
        Felvesz("szallitolevelek", new[] { "szallitolevel_id", "eredeti_bizonylat_id", "korrekcio_tipus", "szamla_id", "nyugta_id" });
        Felvesz("keszletkorrekciok", new[] { "keszletkorrekcio_id", "visszavonja_keszletkorrekcio_id", "korrekcio_tipus" });
        Felvesz("nav_kimeno_keszletek", new[] { "nav_kimeno_keszlet_id", "kornyezet", "kibocsato_adoszam", "szamlaszam", "koteg_index" });
        if (!csakMennyiseg)
        {
            Felvesz("nav_kimeno_tetelkotesek", new[] { "nav_kimeno_keszlet_id", "tranzakcio_id", "nav_sorszam" });
        }

        return new FifoKeszletNyersAdatok(tablak);
    }
}

/// <summary>
/// One captured table: poziciok maps requested column names to indexes in each row's value array,
/// and tipusok holds the source column type, or null when the column did not exist.
/// </summary>
internal sealed class FifoNyersTabla
{
    private readonly Dictionary<string, int> poziciok;
    private readonly Type?[] tipusok;
    private readonly List<FifoNyersSor> sorok = new();

    private FifoNyersTabla(string nev, Dictionary<string, int> poziciok, Type?[] tipusok)
    {
        TableName = nev;
        this.poziciok = poziciok;
        this.tipusok = tipusok;
        // Sorok wraps the same list that Rogzit fills afterwards, so rows added later are visible
        // through it.
        Sorok = sorok.AsReadOnly();
    }

    internal string TableName { get; }
    internal IReadOnlyList<FifoNyersSor> Sorok { get; }
    internal Type? Tipus(string nev)
    {
        return poziciok.TryGetValue(nev, out var pozicio) ? tipusok[pozicio] : null;
    }
    /// <summary>
    /// Unlike Tipus, this throws KeyNotFoundException for a name that was not requested.
    /// </summary>
    internal int Pozicio(string nev) => poziciok[nev];

    internal static FifoNyersTabla Rogzit(System.Data.DataTable tabla, params string[] oszlopok)
    {
        var poziciok = new Dictionary<string, int>(StringComparer.Ordinal);
        var tipusok = new Type?[oszlopok.Length];
        var oszlopObjektumok = new System.Data.DataColumn[oszlopok.Length];
        for (var oszlop = 0; oszlop < oszlopok.Length; oszlop++)
        {
            // A duplicate name in the column list makes Dictionary.Add throw ArgumentException.
            poziciok.Add(oszlopok[oszlop], oszlop);
            oszlopObjektumok[oszlop] = tabla.Columns[oszlopok[oszlop]];
            // A requested column that is missing from the DataTable stays null, so its type and
            // every captured value for it are null.
            tipusok[oszlop] = oszlopObjektumok[oszlop]?.DataType;
        }

        var nyers = new FifoNyersTabla(tabla.TableName, poziciok, tipusok);
        for (var sor = 0; sor < tabla.Rows.Count; sor++)
        {
            var sor2 = tabla.Rows[sor];
            // Deleted and detached rows are skipped, since reading a deleted row's current values
            // would throw. The DataTable row index is still passed on, so captured indexes can
            // have gaps.
            if (sor2.RowState is System.Data.DataRowState.Deleted or System.Data.DataRowState.Detached)
            {
                continue;
            }
            var ertekek = new object?[oszlopok.Length];
            for (var oszlop = 0; oszlop < oszlopok.Length; oszlop++)
            {
                object? ertek = oszlopObjektumok[oszlop] == null ? null : sor2[oszlopObjektumok[oszlop]];
                if (ertek == DBNull.Value)
                {
                    ertek = null;
                }
                // Strings, decimals, dates, primitives, Guids and TimeSpans are kept as they are;
                // any other value is replaced by a FifoNemSkalarErtek that holds only its type's
                // full name.
                if (ertek != null
                    && ertek is not string
                    && ertek is not decimal
                    && ertek is not DateTime
                    && ertek.GetType().IsPrimitive == false
                    && ertek is not Guid
                    && ertek is not TimeSpan)
                {
                    ertek = new FifoNemSkalarErtek(ertek.GetType().FullName);
                }
                ertekek[oszlop] = ertek;
            }

            nyers.sorok.Add(new FifoNyersSor(nyers, sor, ertekek));
        }

        return nyers;
    }
}

internal sealed record FifoNemSkalarErtek(string Tipus);
