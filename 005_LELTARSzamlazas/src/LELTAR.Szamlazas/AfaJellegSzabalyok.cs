namespace LELTAR.Szamlazas;

/// <summary>
/// Eladói és vevői nézetben közösen értelmezhető ÁFA-jelleg kódok.
/// </summary>
public static class AfaJellegSzabalyok
{
    /// <summary>Normál ÁFA-jelleg.</summary>
    public const string Normal = "";
    /// <summary>Fordított adózás jelleg.</summary>
    public const string Forditott = "FAD";

    /// <summary>Megtartja az ismert értéket, a hibás szöveget a normál alapértelmezésre cseréli.</summary>
    public static string Normalizal(string jelleg)
        => string.Equals((jelleg ?? "").Trim(), Forditott, StringComparison.OrdinalIgnoreCase)
            ? Forditott
            : Normal;

    /// <summary>ÁFA-felirat: fordított adózásnál a rövid kód, egyébként a százalék.</summary>
    public static string AfaFelirat(decimal afa, string jelleg)
        => Normalizal(jelleg) == Forditott
            ? Forditott
            : afa.ToString("#,0.############################", PenzugyiSzabalyok.KijelzesiKultura) + "%";

    /// <summary>
    /// Normál jellegnél a felszámított egységárból visszaszámolja a nettót, fordított adózásnál
    /// a felszámított egységár már maga a nettó egységár.
    /// </summary>
    public static decimal NettoEgysegarFelszamitottArbol(decimal felszamitottEgysegar, decimal afaSzazalek, string jelleg)
        => Normalizal(jelleg) == Forditott
            ? PenzugyiSzabalyok.HivatalosErtek(felszamitottEgysegar)
            : PenzugyiSzabalyok.HivatalosErtek(felszamitottEgysegar / (1m + afaSzazalek / 100m));
}
