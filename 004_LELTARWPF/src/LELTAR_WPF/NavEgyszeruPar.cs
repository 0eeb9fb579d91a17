namespace LELTAR_WPF;

/// <summary>
/// Egyértelmű NAV li-számla – bevételezés párosítás.
/// </summary>
internal sealed record NavEgyszeruPar(string SzamlaKulcs, int BevetelezesId, string BevetelezesKulcs);

/// <inheritdoc cref="NavEgyszeruPar"/>
internal sealed record NavEgyszeruParok(
    string Hatokor,
    NavEgyszeruPar[] Parok,
    NavEgyszeruPar[] Kizarasok);
