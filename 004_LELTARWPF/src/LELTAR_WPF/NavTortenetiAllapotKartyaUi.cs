namespace LELTAR_WPF;

/// <summary>A főablak NAV-történeti állapotkártyájának adatkötési forrása (DataContext).</summary>
internal sealed class NavTortenetiAllapotKartyaUi
{
    /// <summary>
    /// Defaults to an empty string so a binding never receives null.
    /// </summary>
    public string Uzenet { get; set; } = "";
    public bool Kritikus { get; set; }
}
