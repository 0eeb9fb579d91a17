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

    // A WPF-felület ugyanezeket az osztályokat ezeken a neveken is használja.
    Menny = Mennyiseg,
    DarabMennyiseg = Mennyiseg,
    PozitivMennyiseg = Mennyiseg,
    ValosSzam = Mennyiseg,
    Ar = Egysegar,
    TetelAr = Egysegar,
    EladasiAr = Egysegar,
    Nettoar = Egysegar,
    AlapertelmezettAr = Egysegar,
    MaxHuszonotTizedes = Egysegar,
    Alap = Egysegar,
    Alapertelmezett = Egysegar,
    Osszeg = Penzosszeg,
    Penz = Penzosszeg,
    Penzertek = Penzosszeg,
    PenzugyiErtek = Penzosszeg,
    PenzIntegerTort = Penzosszeg,
    AruArOsszeg = Penzosszeg,
    Ertek = Penzosszeg,
    MaxKetTizedes = Penzosszeg,
    Kedvezmeny = Szazalek,
    Tization = Szazalek,
    PozitivDecimalis = Szazalek,
}
