/*
 * Builds a corrected copy of a dataset in which the listed quantity columns are rewritten through
 * SzamitasiPontossag.Mennyiseg and each leltar.mennyi is recomputed from the rewritten
 * keszletvaltozas sums. Each cell it writes is recorded with its old and new value. The source
 * must pass the quantity-only invariant before copying, and the copy must pass it again after the
 * rewrite. The source dataset is not written to. On success the caller receives the copy, and on
 * failure the copy is disposed and the exception rethrown.
 */
using System.Data;
using LELTAR.Szamlazas;

namespace LELTAR.Shared;

/// <summary>
/// One written cell. SorAzonosito is the row's primary-key values joined with commas.
/// </summary>
public sealed record MennyisegJavitas(string Tabla, string SorAzonosito, string Oszlop, decimal RegiErtek, decimal UjErtek);

public sealed class KeszletMennyisegJavitas
{
    /// <summary>
    /// ErintettTablak lists each table name once, in the order of its first change.
    /// </summary>
    internal KeszletMennyisegJavitas(DataSet adatbazis, List<MennyisegJavitas> valtozasok)
    {
        Adatbazis = adatbazis;
        Valtozasok = valtozasok.AsReadOnly();
        ErintettTablak = valtozasok.Select(x => x.Tabla).Distinct().ToArray();
    }

    public DataSet Adatbazis { get; }
    public IReadOnlyList<MennyisegJavitas> Valtozasok { get; }
    public IReadOnlyList<string> ErintettTablak { get; }
}

public static class KeszletMennyisegJavito
{
    /// <summary>
    /// Tables and columns whose decimal values are rewritten. A missing table or column is skipped.
    /// </summary>
    private static readonly (string Tabla, string[] Oszlopok)[] Mezok =
    [
        ("tranzakciok", ["keszletvaltozas", "mennyiseg", "csomag_mennyiseg"]),
        ("bizonylat_tetelek", ["mennyiseg"]),
        ("bevetelezes_tetelek", ["mennyiseg", "csomag_mennyiseg"]),
        ("keszletkorrekcio_tetelek", ["nyilvantartott_mennyiseg", "szamolt_mennyiseg", "keszletvaltozas"])
    ];

    public static KeszletMennyisegJavitas KeszitJavitottMasolatot(DataSet forras)
    {
        ArgumentNullException.ThrowIfNull(forras);

        // A source that already breaks the quantity invariant is rejected before any copy is made.
        KeszletInvariansKezelo.EllenorizKeszletMennyiseget(forras);
        var kopia = forras.Copy();
        try
        {
            var valtozasok = new List<MennyisegJavitas>();
            foreach (var (tablaNev, oszlopok) in Mezok)
            {
                var tabla = kopia.Tables[tablaNev];
                if (tabla == null) continue;
                foreach (DataRow sor in tabla.Rows)
                {
                    if (sor.RowState == DataRowState.Deleted) continue;
                    foreach (var oszlop in oszlopok)
                    {
                        if (!tabla.Columns.Contains(oszlop) || sor.IsNull(oszlop)) continue;
                        // Field<decimal> requires these columns to hold decimal values.
                        Beallit(sor, oszlop, SzamitasiPontossag.Mennyiseg(sor.Field<decimal>(oszlop)), valtozasok);
                    }
                }
            }

            var szamolt = new Dictionary<int, decimal>();
            // The null-forgiving access relies on the earlier check having confirmed that
            // tranzakciok and leltar exist.
            foreach (DataRow sor in kopia.Tables["tranzakciok"]!.Rows)
            {
                if (sor.RowState == DataRowState.Deleted) continue;
                var termekId = Convert.ToInt32(sor["termek_id"]);
                szamolt.TryGetValue(termekId, out var ertek);
                szamolt[termekId] = ertek + sor.Field<decimal>("keszletvaltozas");
            }

            foreach (DataRow sor in kopia.Tables["leltar"]!.Rows)
            {
                if (sor.RowState == DataRowState.Deleted) continue;
                // A product with no transactions gets 0.
                Beallit(sor, "mennyi", szamolt.GetValueOrDefault(Convert.ToInt32(sor["azonosito"])), valtozasok);
            }

            KeszletInvariansKezelo.EllenorizKeszletMennyiseget(kopia);
            return new KeszletMennyisegJavitas(kopia, valtozasok);
        }
        catch
        {
            // Disposing here releases the unreturned copy; on success the caller owns it.
            kopia.Dispose();
            throw;
        }
    }

    private static void Beallit(DataRow sor, string oszlop, decimal uj, List<MennyisegJavitas> valtozasok)
    {
        var regi = sor.Field<decimal>(oszlop);
        // The skip applies only when the value is unchanged and its decimal scale, read from bits
        // 16–23 of the flags word, is at most 3. For example, 2.5000 has scale 4, so it is written
        // and recorded even if the new value is equal.
        if (regi == uj && (decimal.GetBits(regi)[3] >> 16 & 0xff) <= 3) return;
        // A table without a primary key yields an empty identifier.
        var azonosito = string.Join(",", sor.Table.PrimaryKey.Select(c => Convert.ToString(sor[c])));
        sor[oszlop] = uj;
        valtozasok.Add(new MennyisegJavitas(sor.Table.TableName, azonosito, oszlop, regi, uj));
    }
}
