/*
 * Rebuilds the current line items of one receipt from a transaction table. Rows are kept only if
 * they are not deleted, their kapcsolt_tipus is "bevetelezes" in any letter case, and their
 * kapcsolt_id matches. Each kept row is read into a flat record. Rows that agree on product, unit,
 * VAT, VAT kind, net price and package price, count and identifier are merged. Missing columns and
 * DBNull cells are read as 0 or "" by the three helper readers, so absent data joins the same
 * group as zero or empty values.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Egy bevételezés összesített tétele: több tranzakciósor ugyanarra a termékre összevont alakban.
/// </summary>
internal sealed class BevetelezesTranzakcioTetel
{
    /// <summary>
    /// Holds the smallest tranzakcio_id in the merged group; it is the primary sort key, so items
    /// appear in the order of their first transaction.
    /// </summary>
    internal int Sorrend { get; set; }

    internal int TermekId { get; set; }

    internal string TermekNev { get; set; } = "";

    internal string Me { get; set; } = "";

    internal decimal Afa { get; set; }

    /// <summary>ÁFA jellege.</summary>
    internal string AfaJelleg { get; set; } = "";

    internal decimal NettoBeszerzesiEgysegar { get; set; }

    /// <summary>
    /// Sum of keszletvaltozas over the merged rows; groups summing to zero are dropped, so returned
    /// items never hold 0 here.
    /// </summary>
    internal decimal Mennyiseg { get; set; }

    /// <summary>Csomagolási adatok; ha nincsenek, null.</summary>
    internal BevetelezesCsomagAdatok Csomag { get; set; }
}

/// <summary>
/// Bevételezés tételeinek rekonstruálása meglévő <c>tranzakciok</c> rekordokból.
/// </summary>
internal static class BevetelezesTranzakcioKezelo
{
    /// <summary>
    /// A bevételezéshez tartozó, nem törölt tranzakciósorokat termék, ÁFA, beszerzési ár és
    /// csomagadatok szerint csoportosítja, a mennyiségeket összeadja, a nulla összegű tételeket
    /// elhagyja, majd a legkisebb tranzakció-azonosító és a terméknév szerint rendezi.
    /// </summary>
    internal static List<BevetelezesTranzakcioTetel> KeszitAktualisTeteleket(DataTable tranzakciokTabla, int bevetelezesId)
    {
        // A null table gives an empty list instead of an exception.
        if (tranzakciokTabla == null)
        {
            return [];
        }

        // RowState is tested first because reading fields of a deleted row throws. Package fields
        // are part of the group key, so the same product at the same price but with a different
        // package count or identifier becomes a separate item. Only the package quantity is
        // summed. A group gets a package only when its count is present. Example: rows 10 and 12
        // for one product with changes 2 and 4 give one item with Mennyiseg 6 and Sorrend 10.
        // Changes 3 and -3 sum to 0, so that item is removed.
        return tranzakciokTabla.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted
                && Szoveg(sor, "kapcsolt_tipus").Equals("bevetelezes", StringComparison.OrdinalIgnoreCase)
                && Egesz(sor, "kapcsolt_id") == bevetelezesId)
            .Select(sor => new
            {
                TranzakcioId = Egesz(sor, "tranzakcio_id"),
                TermekId = Egesz(sor, "termek_id"),
                TermekNev = Szoveg(sor, "termek_nev"),
                Me = Szoveg(sor, "me"),
                Afa = Decimalis(sor, "afa"),
                AfaJelleg = AfaJellegKezelo.Normalizal(Szoveg(sor, "afa_jelleg")),
                NettoBeszerzesiEgysegar = Decimalis(sor, "netto_beszerzesi_egysegar"),
                Mennyiseg = Decimalis(sor, "keszletvaltozas"),
                Csomag = BevetelezesCsomagAdatok.Olvas(sor),
            })
            .GroupBy(elem => new
            {
                elem.TermekId,
                elem.TermekNev,
                elem.Me,
                elem.Afa,
                elem.AfaJelleg,
                elem.NettoBeszerzesiEgysegar,
                CsomagAr = elem.Csomag?.NettoEgysegar,
                CsomagDarab = elem.Csomag?.Darabszam,
                CsomagAzonosito = elem.Csomag?.Azonosito,
            })
            .Select(csoport => new BevetelezesTranzakcioTetel
            {
                Sorrend = csoport.Min(elem => elem.TranzakcioId),
                TermekId = csoport.Key.TermekId,
                TermekNev = csoport.Key.TermekNev,
                Me = csoport.Key.Me,
                Afa = csoport.Key.Afa,
                AfaJelleg = csoport.Key.AfaJelleg,
                NettoBeszerzesiEgysegar = csoport.Key.NettoBeszerzesiEgysegar,
                Mennyiseg = csoport.Sum(elem => elem.Mennyiseg),
                Csomag = !csoport.Key.CsomagDarab.HasValue
                    ? null
                    : new BevetelezesCsomagAdatok(csoport.Sum(elem => elem.Csomag.Mennyiseg), csoport.Key.CsomagAr.Value, csoport.Key.CsomagDarab.Value)
                    {
                        Azonosito = csoport.Key.CsomagAzonosito,
                    },
            })
            .Where(tetel => tetel.Mennyiseg != 0)
            .OrderBy(tetel => tetel.Sorrend)
            .ThenBy(tetel => tetel.TermekNev, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns 0 when the row, its table or the column is missing, or the cell is DBNull; otherwise
    /// Convert.ToInt32 converts the value.
    /// </summary>
    private static int Egesz(DataRow sor, string oszlopNev)
    {
        return sor?.Table?.Columns.Contains(oszlopNev) != true || sor.IsNull(oszlopNev) ? 0 : Convert.ToInt32(sor[oszlopNev]);
    }

    /// <summary>
    /// Same fallback rules as Egesz, converting with Convert.ToDecimal.
    /// </summary>
    private static decimal Decimalis(DataRow sor, string oszlopNev)
    {
        return sor?.Table?.Columns.Contains(oszlopNev) != true || sor.IsNull(oszlopNev) ? 0 : Convert.ToDecimal(sor[oszlopNev]);
    }

    /// <summary>
    /// Same fallback rules, but the fallback is "" and any other value goes through ToString.
    /// </summary>
    private static string Szoveg(DataRow sor, string oszlopNev)
    {
        return sor?.Table?.Columns.Contains(oszlopNev) != true || sor.IsNull(oszlopNev) ? "" : sor[oszlopNev].ToString();
    }
}
