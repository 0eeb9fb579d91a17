/*
 * Groups sale and receipt lists with their product-name sets for searching. Sales are keyed by
 * string and receipts by integer id. Each null constructor argument is replaced with an empty
 * collection.
 */
namespace LELTAR_WPF;

/// <summary>
/// Eladási és bevételezési bizonylatokhoz, valamint azok termékneveihez épített keresési index.
/// </summary>
internal sealed class BizonylatKeresesiIndex(
    IReadOnlyList<BizonylatListaElem> eladasok,
    Dictionary<string, HashSet<string>> eladasiTermekek,
    IReadOnlyList<BevetelezesListaElem> bevetelezesek,
    Dictionary<int, HashSet<string>> bevetelezesiTermekek)
{
    internal IReadOnlyList<BizonylatListaElem> Eladasok { get; } = eladasok ?? [];

    /// <summary>
    /// The fallback dictionary compares keys case-insensitively; a supplied dictionary keeps its
    /// own comparer.
    /// </summary>
    internal Dictionary<string, HashSet<string>> EladasiTermekek { get; } = eladasiTermekek ?? new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

    internal IReadOnlyList<BevetelezesListaElem> Bevetelezesek { get; } = bevetelezesek ?? [];

    internal Dictionary<int, HashSet<string>> BevetelezesiTermekek { get; } = bevetelezesiTermekek ?? new Dictionary<int, HashSet<string>>();
}
