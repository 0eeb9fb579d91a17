namespace LELTAR.Szamlazas;

/// <summary>
/// A számlatétel jellege: egyéb, termék vagy szolgáltatás.
/// </summary>
public enum SzamlaTetelJelleg
{
    /// <summary>
    /// 0.
    /// </summary>
    Egyeb,
    /// <summary>
    /// 1.
    /// </summary>
    Termek,
    /// <summary>
    /// 2.
    /// </summary>
    Szolgaltatas,
}
