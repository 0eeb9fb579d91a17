namespace LELTAR.NAV;

/// <summary>A NAV M2M Adózó API lekérdezései.</summary>
public enum NavAdozoMuvelet
{
    TetelesAdoszamla,
    OsszesitetAdoszamla,
    KoztartozasEgyenleg,
    HianyzoBevallasLista,
    Nyito
}
