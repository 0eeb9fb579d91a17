/*
 * Sorts `NavTetelEgyezes` values into product, amount-based and fee kinds. From that it decides
 * whether a saved second-level plan counts as verified and whether it still agrees with the
 * current pairs.
 */
using LELTAR.NAV;

namespace LELTAR_WPF;

/// <summary>
/// A mentett második szintű tervet csak akkor tekinti ellenőrzöttnek, ha minden párja termék-, összegalapú vagy díj pár.
/// </summary>
internal static class NavMentettKodEgyezes
{
    internal static bool TermekPar(NavTetelEgyezes egyezes)
        => egyezes is NavTetelEgyezes.NavKod or NavTetelEgyezes.TortenetiNavKod
            or NavTetelEgyezes.Piszkozat;

    internal static bool EllenorzottTermekPar(NavTetelEgyezes egyezes)
        => TermekPar(egyezes) || OsszegAlapuPar(egyezes);

    /// <summary>
    /// This relies on the declared order of the enum, so every member declared between the two
    /// bounds counts as amount-based.
    /// </summary>
    internal static bool OsszegAlapuPar(NavTetelEgyezes egyezes)
        => egyezes is >= NavTetelEgyezes.OsszegFoldGombbal
            and <= NavTetelEgyezes.OsszegSoronkentMegnevezesSzerint;

    /// <summary>
    /// A null plan or a plan with no pairs is never verified.
    /// </summary>
    internal static bool Ellenorzott(NavMasodikSzintTerv? terv)
        => terv?.Parok is { Length: > 0 } párok
            && párok.All(p => EllenorzottTermekPar(p.Egyezes)
                || p.Egyezes == NavTetelEgyezes.Dij);

    internal static bool Mentett(NavBevetelezesKapcsolat? link)
        => link is not null && link.MasodikSzintMentve && Ellenorzott(link.MasodikSzint);

    /// <summary>
    /// The pair counts must be equal, and each saved pair must match exactly one current pair with
    /// the same indexes. A match needs the same kind, or else neither kind may be
    /// `TortenetiSorosszevonas`: a saved amount-based pair then accepts any verified product pair,
    /// and a saved pair that is not `Dij` accepts a product pair. For example, saved `NavKod`
    /// matches current `Piszkozat`, but saved `Dij` does not match current `NavKod`.
    /// </summary>
    internal static bool Egyezik(NavMasodikSzintTerv? terv, IReadOnlyList<NavTetelPar> aktualisParok)
        => Ellenorzott(terv) && aktualisParok is not null && terv!.Parok.Length == aktualisParok.Count
            && terv.Parok.All(p => aktualisParok.Count(a =>
                a.Bal == p.Bal && a.Jobb == p.Jobb
                && (p.Egyezes == a.Egyezes
                    || (p.Egyezes != NavTetelEgyezes.TortenetiSorosszevonas
                        && a.Egyezes != NavTetelEgyezes.TortenetiSorosszevonas
                        && (OsszegAlapuPar(p.Egyezes) ? EllenorzottTermekPar(a.Egyezes)
                        : p.Egyezes != NavTetelEgyezes.Dij && TermekPar(a.Egyezes))))) == 1);
}
