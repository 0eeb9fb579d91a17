namespace LELTAR_WPF;

/// <summary>
/// Aborting either reports an error or nothing.
/// </summary>
internal enum LeltarkampanyMegszakitasUzenetTipus
{
    /// <summary>
    /// Nincs is the zero value, so it is also the default.
    /// </summary>
    Nincs,
    Hiba
}
