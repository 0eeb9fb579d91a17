namespace LELTAR_WPF;

/// <summary>Egy bejövő NAV-számla előleggel kapcsolatos felismert jellege.</summary>
internal enum NavElolegJeloles
{
    Nincs,
    Elolegszamla,
    ElolegElszamolas,
    ElolegetTartalmaz,
    /// <summary>
    /// The two Gyanus values come only from item text, not from header data.
    /// </summary>
    ElolegGyanus,
    ElolegtetelGyanus
}
