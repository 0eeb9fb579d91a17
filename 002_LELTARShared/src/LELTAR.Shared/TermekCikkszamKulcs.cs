/*
 * Dictionary key for a product code and supplier id; the code is trimmed and compared ignoring
 * case, so ' ab1 ' and 'AB1' for the same supplier are equal.
 */
using System;

namespace LELTAR.Shared;

internal readonly struct TermekCikkszamKulcs : IEquatable<TermekCikkszamKulcs>
{
    internal TermekCikkszamKulcs(string? eredetiCikkszam, int? beszallitoId)
    {
        EredetiCikkszam = (eredetiCikkszam ?? "").Trim();
        BeszallitoId = beszallitoId;
    }

    private string EredetiCikkszam { get; }
    private int? BeszallitoId { get; }

    public bool Equals(TermekCikkszamKulcs masik)
        => string.Equals(
               EredetiCikkszam,
               masik.EredetiCikkszam,
               StringComparison.OrdinalIgnoreCase)
           && BeszallitoId == masik.BeszallitoId;

    public override bool Equals(object? obj)
        => obj is TermekCikkszamKulcs kulcs && Equals(kulcs);

    /// <summary>
    /// Uses the same case-insensitive comparer as Equals, so equal keys hash alike; a null supplier
    /// id hashes to 0.
    /// </summary>
    public override int GetHashCode()
        => (StringComparer.OrdinalIgnoreCase.GetHashCode(EredetiCikkszam ?? "") * 397)
           ^ BeszallitoId.GetHashCode();
}
