namespace LELTAR_WPF;

/// <summary>
/// Piszkozat automatikus mentésének eredménye.
/// </summary>
internal sealed record MunkalapAutomatikusMentesEredmeny(
    bool Sikeres,
    bool VoltValtozas,
    string Hiba = "");
