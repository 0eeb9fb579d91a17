namespace LELTAR_WPF;

/// <summary>A terméktábla aktív/inaktív szűrője; sorrendje a szűrőlista sorrendje.</summary>
internal enum TermekAktivSzures
{
    /// <summary>
    /// Minden is first, so it is the enum's default (zero) value.
    /// </summary>
    Minden,
    Aktiv,
    Inaktiv
}
