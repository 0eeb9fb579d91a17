/*
 * Immutable record pairing the Javaslatok list with the Korabbi and Uj decimal amounts.
 */
using System.Collections.Generic;

namespace LELTAR_WPF;

/// <summary>
/// Generated equality compares Javaslatok by list reference, not item by item.
/// </summary>
internal sealed record NavBevetelezesKoltsegElonezet(
    IReadOnlyList<NavBevetelezesKoltsegJavaslat> Javaslatok,
    decimal KorabbiNetto,
    decimal KorabbiAfa,
    decimal KorabbiBrutto,
    decimal UjNetto,
    decimal UjAfa,
    decimal UjBrutto);
