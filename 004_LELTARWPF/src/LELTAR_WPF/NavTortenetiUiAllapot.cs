namespace LELTAR_WPF;

/// <summary>A NAV-történeti lekérdezés állapotkártyájának jelzése.</summary>
internal enum NavTortenetiUiAllapot
{
    /// <summary>
    /// Being first, this is the enum's default (zero) value.
    /// </summary>
    Folyamatban,
    Siker,
    Figyelmeztetes,
    Hiba
}
