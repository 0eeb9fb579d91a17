/*
 * Holds a receipt line's package quantity, net unit price and piece count plus an identifier,
 * stored in four extra columns of a transaction row. Ir creates any missing columns and then
 * writes or clears them, and Olvas reads them back.
 */
namespace LELTAR.Shared;

/// <summary>
/// A bevételezés csomagadatai a tranzakciós sor kiegészítő oszlopaiban tárolódnak;
/// a hiányzó oszlopokat írás előtt létrehozza.</summary>
public sealed record BevetelezesCsomagAdatok(decimal Mennyiseg, decimal NettoEgysegar, int Darabszam)
{
    public const string MennyisegOszlop = "csomag_mennyiseg";
    public const string ArOszlop = "csomag_netto_egysegar";
    public const string DarabszamOszlop = "csomag_darabszam";
    public const string AzonositoOszlop = "csomag_azonosito";

    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit GUID unless one is supplied; Olvas replaces it
    /// with the stored value.
    /// </summary>
    public string Azonosito { get; init; } = System.Guid.NewGuid().ToString("N");

    public static void BiztositOszlopokat(System.Data.DataTable tabla)
    {
        foreach (string oszlop in new[] { MennyisegOszlop, ArOszlop, DarabszamOszlop, AzonositoOszlop })
            if (!tabla.Columns.Contains(oszlop))
                tabla.Columns.Add(oszlop, oszlop == DarabszamOszlop ? typeof(int)
                    : oszlop == AzonositoOszlop ? typeof(string) : typeof(decimal));
    }

    /// <summary>
    /// Returns null unless the piece-count column exists and quantity, price and piece count are
    /// all filled. The other columns are indexed directly, which relies on BiztositOszlopokat
    /// having added all four together.
    /// </summary>
    public static BevetelezesCsomagAdatok? Olvas(System.Data.DataRow? sor)
    {
        if (sor == null || !sor.Table.Columns.Contains(DarabszamOszlop)
            || sor.IsNull(DarabszamOszlop) || sor.IsNull(MennyisegOszlop)
            || sor.IsNull(ArOszlop)) return null;
        return new BevetelezesCsomagAdatok(
            System.Convert.ToDecimal(sor[MennyisegOszlop]),
            System.Convert.ToDecimal(sor[ArOszlop]),
            System.Convert.ToInt32(sor[DarabszamOszlop]))
        { Azonosito = System.Convert.ToString(sor[AzonositoOszlop])! };
    }

    public static void Ir(System.Data.DataRow sor, BevetelezesCsomagAdatok? adat)
    {
        BiztositOszlopokat(sor.Table);
        // A null adat clears all four cells to DBNull.
        sor[MennyisegOszlop] = adat is null ? System.DBNull.Value : adat.Mennyiseg;
        sor[ArOszlop] = adat is null ? System.DBNull.Value : adat.NettoEgysegar;
        sor[DarabszamOszlop] = adat is null ? System.DBNull.Value : adat.Darabszam;
        sor[AzonositoOszlop] = adat is null ? System.DBNull.Value : adat.Azonosito;
    }
}
