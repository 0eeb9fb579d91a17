namespace LELTAR_WPF;

/// <summary>Egy bizonylat megnevezett összege (pl. „Nettó”) a pénznemével; hiányzó érték null.</summary>
internal sealed record NavEafaOsszeg(string Nev, decimal? Ertek, string Penznem);
