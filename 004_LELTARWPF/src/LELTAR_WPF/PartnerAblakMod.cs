namespace LELTAR_WPF;

/// <summary>A partner-adatszerkesztő működése: új partner felvétele vagy meglévő módosítása.</summary>
internal enum PartnerAblakMod
{
    /// <summary>
    /// New partner; only this mode lets NAV lookups update an existing partner.
    /// </summary>
    Felvetel,
    Modositas
}
