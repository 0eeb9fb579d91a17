namespace LELTAR_WPF;

/// <summary>A termék-adatszerkesztő működése.</summary>
internal enum TermekAblakMod
{
    /// <summary>
    /// The default used by the shorter constructors.
    /// </summary>
    Letrehozas,
    Modositas,
    Masolas,
    Hozzaad,
    Bevetelezes
}
