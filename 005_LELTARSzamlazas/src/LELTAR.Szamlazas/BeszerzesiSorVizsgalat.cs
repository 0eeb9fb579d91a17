namespace LELTAR.Szamlazas;

/// <summary>
/// Egy beszerzési lánc már numerikussá alakított tétele hivatalos kerekítéssel eldönthető adatokból.
/// </summary>
public sealed record BeszerzesiEllenorzoSor(
    decimal Mennyiseg,
    decimal NettoEgysegar,
    decimal AfaSzazalek,
    bool Forditott,
    string Azonosito = "",
    bool FadVizsgalhato = true);
