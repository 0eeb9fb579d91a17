namespace LELTAR_WPF;

/// <summary>A terméktábla készletszűrője; sorrendje a szűrőlista sorrendje.</summary>
internal enum TermekKeszletSzures
{
    /// <summary>
    /// The numeric values are the filter list's indexes, so any reorder must change both together.
    /// </summary>
    Minden,
    Pozitiv,
    Nulla,
    Negativ
}
