namespace LELTAR_WPF;

/// <summary>A termékinaktiválás üzeneteinek súlyossága.</summary>
internal enum TermekInaktivalasUzenetTipus
{
    /// <summary>
    /// Unmapped correction message types also become this value.
    /// </summary>
    Informacio,
    Figyelmeztetes,
    Hiba
}
