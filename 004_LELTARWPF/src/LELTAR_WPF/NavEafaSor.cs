namespace LELTAR_WPF;

/// <summary>Az eÁFA-riport egy sora: az eÁFA-oldali és a számlatári bizonylat, az állapot és a forrásszakasz.</summary>
internal sealed record NavEafaSor(
    NavEafaAllapot Allapot,
    string Megjegyzes,
    NavEafaBizonylat? Eafa,
    NavEafaBizonylat? Szamla,
    string? LekerdezesAzonosito = null,
    DateTimeOffset? Letoltve = null);
