/*
 * Immutable record of a fetched page: requested and final URL, HTML body, plus optional fetch
 * metrics.
 */
namespace LELTAR_WPF.Lorritra;

/// Lorritra oldal visszaadás rekord
internal sealed record LorritraOldal(
    Uri KertUrl,
    Uri VeglegesUrl,
    string Html)
{
    /// <summary>
    /// Defaults to 200 when the creator does not set it.
    /// </summary>
    public int HttpStatusz { get; init; } = 200;

    public IReadOnlyList<LorritraAtiranyitas> Atiranyitasok { get; init; } =
        Array.Empty<LorritraAtiranyitas>();

    /// <summary>
    /// Captured in UTC when the record is created, unless set in an initializer.
    /// </summary>
    public DateTimeOffset Idopont { get; init; } = DateTimeOffset.UtcNow;

    public string Karakterkodolas { get; init; } = "utf-8";

    public TimeSpan FejlecIdo { get; init; }

    public TimeSpan TeljesIdo { get; init; }

    public long LetoltottBajt { get; init; }

    public long KibontottBajt { get; init; }
}
