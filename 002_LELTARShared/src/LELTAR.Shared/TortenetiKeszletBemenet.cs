/*
 * Holds one immutable snapshot of the historical stock input. The constructor copies products and
 * events into read-only arrays, freezes the receipt headers by id, and drops repeated coverage
 * error messages by ordinal comparison. Later changes to the caller's collections therefore do not
 * reach a calculation.
 */
using System.Collections.Frozen;

namespace LELTAR.Shared;

/// <summary>A történeti készletszámítás bemenete: termékek, események, bevételezési fejlécek.</summary>
public sealed class TortenetiKeszletBemenet
{
    public IReadOnlyList<TortenetiKeszletTermek> Termekek { get; }

    public IReadOnlyList<KeszletEsemeny> Esemenyek { get; }

    public IReadOnlyDictionary<int, TortenetiBevetelezesFejlec> Bevetelezesek { get; }

    public DateTime ForrasallapotEkkor { get; }

    public IReadOnlyList<string> ForraslefedettsegiHibak { get; }

    internal TortenetiKeszletBemenet(IEnumerable<TortenetiKeszletTermek> termekek, IEnumerable<KeszletEsemeny> esemenyek,
        IDictionary<int, TortenetiBevetelezesFejlec> fejlecek, DateTime forrasido, IEnumerable<string> hibak)
    {
        Termekek = termekek.ToArray().AsReadOnly();
        Esemenyek = esemenyek.ToArray().AsReadOnly();
        Bevetelezesek = fejlecek.ToFrozenDictionary();
        ForrasallapotEkkor = forrasido;
        ForraslefedettsegiHibak = hibak.Distinct(StringComparer.Ordinal).ToArray().AsReadOnly();
    }
}
