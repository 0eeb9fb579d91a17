namespace LELTAR.Shared;

/// <summary>
/// Régi költségpartner adószáma és neve.
/// </summary>
public sealed record LegacyKoltsegPartner(
    string Adoszam,
    string Nev);
