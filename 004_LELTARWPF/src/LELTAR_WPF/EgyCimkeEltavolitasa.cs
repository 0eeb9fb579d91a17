/*
 * Returns a new label list without the entry at the given index, leaving the input list untouched;
 * an index outside 0..Count-1 throws.
 */
namespace LELTAR_WPF;

/// <summary>Egy címke-hozzárendelés eltávolítása a termék címkelistájából a megadott helyen.</summary>
internal sealed class EgyCimkeEltavolitasa(int index)
{
    internal IReadOnlyList<TermekCimke> Alkalmaz(IReadOnlyList<TermekCimke> cimkek)
    {
        ArgumentNullException.ThrowIfNull(cimkek);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, cimkek.Count);
        return cimkek.Where((_, i) => i != index).ToList();
    }
}
