namespace LELTAR_WPF;

/// <summary>
/// Closing either reports an error or nothing.
/// </summary>
internal enum LeltarkampanyLezarasUzenetTipus
{
    /// <summary>
    /// Nincs is the zero value, so it is also the default.
    /// </summary>
    Nincs,
    Hiba
}
