/*
 * Holds a response XML string and a read-only list of number strings, replacing null inputs with
 * empty values so neither property is ever null.
 */
using LELTAR.NAV;

namespace LELTAR.NAV;

public sealed class AdohatosagiEllenorzesiAdatszolgaltatasEredmeny {

    internal AdohatosagiEllenorzesiAdatszolgaltatasEredmeny( string xml, IReadOnlyList<string> bizonylatszamok ) {
        Xml = xml ?? "";
        // A null list becomes an empty array, so SzamlakSzama is then zero.
        Bizonylatszamok = bizonylatszamok ?? Array.Empty<string>();
    }

    /// <summary>A válasz XML-tartalma.</summary>
    public string Xml { get; }

    /// <summary>A szöveges bizonylatszámok.</summary>
    public IReadOnlyList<string> Bizonylatszamok { get; }

    /// <summary>Számlák száma.</summary>
    public int SzamlakSzama => Bizonylatszamok.Count;
}
