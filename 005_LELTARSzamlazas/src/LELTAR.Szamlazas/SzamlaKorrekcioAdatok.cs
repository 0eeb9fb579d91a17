namespace LELTAR.Szamlazas;

/// <summary>
/// A helyesbítendő eredeti számla hivatkozási adatai.
/// </summary>
/// <param name="EredetiBizonylatszam">Az eredeti számla sorszáma.</param>
/// <param name="KorrekcioSorszam">A helyesbítés sorszáma.</param>
/// <param name="ElsoLancSorReferencia">A hivatkozott első tétel sorszáma.</param>
public sealed record SzamlaKorrekcioAdatok(string EredetiBizonylatszam, int KorrekcioSorszam, int ElsoLancSorReferencia);
