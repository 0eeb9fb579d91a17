namespace LELTAR_WPF;

/// <summary>
/// A terméktábla egy cikkszámát és a hozzá tartozó beszállító nevét tartja a megjelenítéshez.
/// </summary>
internal sealed class TermekTablaCikkszamKapcsolatMegjelenites
{
    /// <summary>
    /// Empty-string defaults keep bound text non-null when a value is unset.
    /// </summary>
    internal string Cikkszam { get; init; } = "";
    internal string BeszallitoNev { get; init; } = "";
}
