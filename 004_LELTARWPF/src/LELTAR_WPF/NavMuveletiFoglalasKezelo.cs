using System.Data;

namespace LELTAR_WPF;

/// <summary>
/// Az ugyanarra a számlára vonatkozó bevételező műveletek munkameneten belüli, adatbázisonkénti kizáró foglalása.
/// </summary>
internal sealed class NavMuveletiFoglalasKezelo
{
    /// <summary>
    /// The same invoice id can be reserved separately in different DataSet instances.
    /// </summary>
    private readonly HashSet<(DataSet Adatbazis, int SzamlaId)> foglalasok = [];

    /// <summary>
    /// A second reservation of the same pair fails; a null database or non-positive id never
    /// reserves.
    /// </summary>
    internal bool MegprobalLefoglalni(DataSet adatbazis, int szamlaId)
        => adatbazis is not null && szamlaId > 0
            && foglalasok.Add((adatbazis, szamlaId));

    internal bool Foglalt(DataSet adatbazis, int szamlaId)
        => foglalasok.Contains((adatbazis, szamlaId));

    /// <summary>
    /// Releasing a reservation that is not held does nothing.
    /// </summary>
    internal void Felszabadit(DataSet adatbazis, int szamlaId)
        => foglalasok.Remove((adatbazis, szamlaId));

    /// <summary>Az adott adatbázishoz tartozó élő foglalások száma.</summary>
    internal int FolyamatbanLevoDb(DataSet adatbazis)
        => foglalasok.Count(k => ReferenceEquals(k.Adatbazis, adatbazis));
}
