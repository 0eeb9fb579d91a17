namespace LELTAR.Szamlazas;

/// <summary>
/// A beviteli mező osztálya.
/// </summary>
public enum BeviteliMezoosztaly
{
    /// <summary>
    /// 0.
    /// </summary>
    Mennyiseg,
    /// <summary>
    /// 1.
    /// </summary>
    Egysegar,
    /// <summary>
    /// 2.
    /// </summary>
    Penzosszeg,
    /// <summary>
    /// 3.
    /// </summary>
    Szazalek,
}
