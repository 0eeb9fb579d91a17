namespace LELTAR.Shared;

/// <summary>
/// Az összetett üzleti mutatók adatbázisban rögzített számítási szabályának verziója.
/// </summary>
public static class SzamitasiSzabalyVerziok
{
    public const int Legacy = 1;
    public const int Penzosszeg2 = 2;
    /// <summary>
    /// Aktualis aliases the newest rule; stored values 1 and 2 must keep their meaning when a new
    /// version is added.
    /// </summary>
    public const int Aktualis = Penzosszeg2;
}

/// <summary>Offline rögzített bizonylat típusa.</summary>
public enum OfflineBizonylatTipus
{
    Szamla,
    Nyugta,
    NyugtaSztorno,
    SzamlaSztorno,
    SzamlaVisszaru,
    NyugtaVisszaru
}

/// <summary>A napi készletérték adatainak teljessége.</summary>
public enum NapiKeszletertekAdatallapot
{
    Teljes,
    Reszleges,
    ForraslefedettsegIsmeretlen
}

/// <summary>A napi készletérték eredete.</summary>
public enum NapiKeszletertekEredet
{
    Torteneti,
    Napi,
    Tovabbvitt
}
