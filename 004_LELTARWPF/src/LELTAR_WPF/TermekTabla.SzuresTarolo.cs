/*
 * Holds the product table's filter settings as plain settable properties with no logic of their
 * own. The search text, category and period start are null until set, and the two product id
 * collections are null until supplied.
 */
using System;

namespace LELTAR_WPF;

/// <summary>A terméktábla szűrőjének állapota.</summary>
internal sealed class TermekTablaSzuresAllapot
{
    internal string? KeresettSzoveg { get; set; }
    internal TermekAktivSzures Aktiv { get; set; }
    internal TermekTipusSzures Tipus { get; set; }
    internal TermekKeszletSzures Keszlet { get; set; }
    internal string? Kategoria { get; set; }
    internal bool CsakLeltarozando { get; set; }
    /// <summary>
    /// All three transaction filters start switched on.
    /// </summary>
    internal bool TranzakcioSoha { get; set; } = true;
    internal bool TranzakcioIdoszakonKivul { get; set; } = true;
    internal bool TranzakcioIdoszakban { get; set; } = true;
    internal DateTime? TranzakcioIdoszakKezdete { get; set; }
    internal System.Collections.Generic.IReadOnlyCollection<int>? OsszesTranzakciobanSzereploTermekAzonositok { get; set; }
    internal System.Collections.Generic.IReadOnlyCollection<int>? IdoszakbanSzereploTermekAzonositok { get; set; }
}
