/*
 * Collects the product values that a label is printed from. DataRowBol reads the name, price, unit
 * and own barcode from a DataRow. A given label name or current price replaces the row's column,
 * and that column is then not read at all. A missing or null column otherwise throws
 * InvalidOperationException. The unbound text values are copied into a new read-only dictionary,
 * so later changes to the caller's dictionary do not reach the label data.
 */
using System.Collections.ObjectModel;
using System.Data;

namespace LELTAR_WPF;

internal sealed class CimkeTermekAdatok
{
    private CimkeTermekAdatok(string nev, decimal ar, string mertekegyseg,
        string sajatVonalkod,
        IReadOnlyDictionary<Guid, string>? kotetlenSzovegek,
        CimkeArFormatum? arFormatum)
    {
        Nev = nev;
        Ar = ar;
        Mertekegyseg = mertekegyseg;
        SajatVonalkod = sajatVonalkod;
        ArFormatum = arFormatum;
        // Null becomes an empty dictionary, so readers need no null check.
        KotetlenSzovegek = new ReadOnlyDictionary<Guid, string>(
            kotetlenSzovegek == null
                ? new Dictionary<Guid, string>()
                : new Dictionary<Guid, string>(kotetlenSzovegek));
    }

    public string Nev { get; }
    public decimal Ar { get; }
    public string Mertekegyseg { get; }
    public string SajatVonalkod { get; }
    public CimkeArFormatum? ArFormatum { get; }
    public IReadOnlyDictionary<Guid, string> KotetlenSzovegek { get; }

    internal static CimkeTermekAdatok DataRowBol(DataRow termek,
        IReadOnlyDictionary<Guid, string>? kotetlenSzovegek = null,
        string? cimkeNev = null, CimkeArFormatum? arFormatum = null, decimal? aktualisAr = null)
    {
        ArgumentNullException.ThrowIfNull(termek);
        return new CimkeTermekAdatok(cimkeNev ?? Ertek<string>(termek, "nev"), aktualisAr ?? Ertek<decimal>(termek, "ar"),
            Ertek<string>(termek, "me"), Ertek<string>(termek, "sajat_vonalkod"), kotetlenSzovegek, arFormatum);
    }

    private static T Ertek<T>(DataRow sor, string oszlopNev)
    {
        if (!sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
        {
            throw new InvalidOperationException("A címke termékadatából hiányzik a(z) " + oszlopNev + " mező.");
        }

        // This is a direct cast, so a column of another type, such as a double price, throws
        // InvalidCastException.
        return (T)sor[oszlopNev];
    }
}
