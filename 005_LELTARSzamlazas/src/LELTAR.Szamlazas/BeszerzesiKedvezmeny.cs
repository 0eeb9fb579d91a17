namespace LELTAR.Szamlazas;

/// <summary>
/// Beszerzési sor kedvezményének számítása összegből vagy arányból.
/// </summary>
public static class BeszerzesiKedvezmeny
{
    /// <summary>
    /// Visszaadja a kedvezménnyel csökkentett nettó egységárat és a sor teljes kedvezményét.
    /// Megadott kedvezményösszeg elsőbbséget élvez az aránnyal szemben.
    /// </summary>
    public static (decimal EgysegarNetto, decimal SorKedvezmeny) Szamol(
        decimal mennyiseg,
        decimal nettoEgysegar,
        decimal? kedvezmenyOsszeg,
        decimal? kedvezmenyArany)
    {
        if (mennyiseg <= 0m) throw new ArgumentOutOfRangeException(nameof(mennyiseg));
        if (nettoEgysegar < 0m) throw new ArgumentOutOfRangeException(nameof(nettoEgysegar));
        if (kedvezmenyArany is < 0m or > 1m) throw new ArgumentOutOfRangeException(nameof(kedvezmenyArany));
        var kedvezmeny = kedvezmenyOsszeg ?? mennyiseg * nettoEgysegar * kedvezmenyArany.GetValueOrDefault();

        var kedvezmenyesEgysegar = nettoEgysegar - (kedvezmeny / mennyiseg);
        if (kedvezmenyesEgysegar < 0m) throw new ArgumentOutOfRangeException(nameof(kedvezmenyOsszeg));
        return (kedvezmenyesEgysegar, kedvezmeny);
    }
}
