namespace LELTAR_WPF;

/// <summary>Egy NAV-számlatári szinkronfutás eredménye.</summary>
internal enum NavSzamlaSzinkronEredmeny
{
    /// <summary>
    /// Folyamatban is the zero value, so an unset result reads as a run still in progress.
    /// </summary>
    Folyamatban,
    Sikeres,
    Teljes,
    Reszleges,
    Megszakadt,
    Sikertelen
}
