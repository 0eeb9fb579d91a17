/*
 * Records describe an outgoing invoice's source in the transaction log and its line items, both as
 * read and as saved. The source record builds a logged environment string by adding a prefix for
 * its document type to Kornyezet. KorrekcioTipus splits such a string back into a type and an
 * environment.
 */
using System;

namespace LELTAR.Shared;

/// <summary>
/// Kimenő számla NAV-forrása a tranzakciós naplóban.
/// </summary>
public sealed record NavKimenoKeszletForras(
    string Kornyezet,
    string KibocsatoAdoszam,
    string Szamlaszam,
    int KotegIndex,
    string NavTranzakcioId,
    string ForrasSha256,
    string ForrasXml,
    DateTime SzamlaKelte)
{
    /// <summary>
    /// Example: Tipus SzamlaSztorno with Kornyezet "TEST" gives "SZAMLA_SZTORNO_TEST". Any type not
    /// listed here keeps Kornyezet unchanged.
    /// </summary>
    internal string NaploKornyezet => Tipus switch
    {
        OfflineBizonylatTipus.Nyugta => NyugtaEloTag + Kornyezet,
        OfflineBizonylatTipus.NyugtaSztorno => NyugtaSztornoEloTag + Kornyezet,
        OfflineBizonylatTipus.NyugtaVisszaru => NyugtaVisszaruEloTag + Kornyezet,
        OfflineBizonylatTipus.SzamlaSztorno => SzamlaSztornoEloTag + Kornyezet,
        OfflineBizonylatTipus.SzamlaVisszaru => SzamlaVisszaruEloTag + Kornyezet,
        _ => Kornyezet
    };

    internal const string NyugtaEloTag = "NYUGTA_";
    internal const string NyugtaSztornoEloTag = "NYUGTA_SZTORNO_";
    internal const string NyugtaVisszaruEloTag = "NYUGTA_VISSZARU_";
    internal const string SzamlaSztornoEloTag = "SZAMLA_SZTORNO_";
    internal const string SzamlaVisszaruEloTag = "SZAMLA_VISSZARU_";

    /// <summary>
    /// This is not a positional parameter, so it holds the enum's zero value unless an initializer
    /// sets it.
    /// </summary>
    internal OfflineBizonylatTipus Tipus { get; init; }

    /// <summary>
    /// Reverses NaploKornyezet only for the four correction prefixes, using ordinal, case-sensitive
    /// matching. "NYUGTA_" alone, or any other string, returns null with kornyezet set to empty.
    /// Example: "SZAMLA_SZTORNO_TEST" returns SzamlaSztorno and "TEST".
    /// </summary>
    internal static OfflineBizonylatTipus? KorrekcioTipus(string naploKornyezet, out string kornyezet)
    {
        if (naploKornyezet.StartsWith(NyugtaVisszaruEloTag, StringComparison.Ordinal))
        {
            kornyezet = naploKornyezet[NyugtaVisszaruEloTag.Length..];
            return OfflineBizonylatTipus.NyugtaVisszaru;
        }
        if (naploKornyezet.StartsWith(NyugtaSztornoEloTag, StringComparison.Ordinal))
        {
            kornyezet = naploKornyezet[NyugtaSztornoEloTag.Length..];
            return OfflineBizonylatTipus.NyugtaSztorno;
        }
        if (naploKornyezet.StartsWith(SzamlaSztornoEloTag, StringComparison.Ordinal))
        {
            kornyezet = naploKornyezet[SzamlaSztornoEloTag.Length..];
            return OfflineBizonylatTipus.SzamlaSztorno;
        }
        if (naploKornyezet.StartsWith(SzamlaVisszaruEloTag, StringComparison.Ordinal))
        {
            kornyezet = naploKornyezet[SzamlaVisszaruEloTag.Length..];
            return OfflineBizonylatTipus.SzamlaVisszaru;
        }
        kornyezet = "";
        return null;
    }

    /// <summary>
    /// A null type gives false.
    /// </summary>
    internal static bool Nyugtakorrekcio(OfflineBizonylatTipus? tipus) =>
        tipus is OfflineBizonylatTipus.NyugtaSztorno or OfflineBizonylatTipus.NyugtaVisszaru;
}
/// <summary>
/// A line item as read from the source. ElvartKeszletkezeles is optional and stays null when it is
/// not passed.
/// </summary>
public sealed record NavKimenoKeszletTetel(
    int Sorszam,
    int TermekId,
    decimal Mennyiseg,
    string Mertekegyseg,
    string ForrasTetelSha256,
    bool? ElvartKeszletkezeles = null);

/// <summary>
/// A saved line item. It carries a TranzakcioId and has no ElvartKeszletkezeles flag.
/// </summary>
public sealed record NavKimenoMentettTetel(
    int Sorszam,
    int TermekId,
    decimal Mennyiseg,
    string Mertekegyseg,
    int TranzakcioId,
    string ForrasTetelSha256);
