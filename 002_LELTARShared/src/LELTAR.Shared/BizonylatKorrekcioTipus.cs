namespace LELTAR.Shared;

/// <summary>
/// A bizonylat/számla korrekciós kódja: "" = nincs (eredeti bizonylat; a NULL nem érvényes
/// érték), "modositas" = módosító, "ervenytelenites" = érvénytelenítő (sztornó).
/// </summary>
public static class BizonylatKorrekcioTipus
{
    public const string Nincs = "";
    public const string Modositas = "modositas";
    public const string Ervenytelenites = "ervenytelenites";

    /// <summary>
    /// The comparison is ordinal and exact. Null, different casing and padded values are all
    /// invalid.
    /// </summary>
    public static bool Ervenyes(string ertek) =>
        ertek == Nincs || ertek == Modositas || ertek == Ervenytelenites;

    /// <summary>
    /// Any unknown value, null included, is labelled as an original document.
    /// </summary>
    public static string Felirat(string ertek) =>
        ertek == Modositas
            ? "Módosítás"
            : ertek == Ervenytelenites
                ? "Érvénytelenítés (sztornó)"
                : "Eredeti bizonylat";
}
