namespace LELTAR_WPF;

/// <summary>A sorszerkesztő mezőjének fajtája (az oszlop adattípusából).</summary>
internal enum SorSzerkesztoMezoTipus
{
    /// <summary>
    /// Szoveg is the enum's default value, so an unset Tipus reads as text.
    /// </summary>
    Szoveg,
    Decimalis,
    Logikai,
    Lista
}
