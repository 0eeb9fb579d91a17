namespace LELTAR_WPF;

/// <summary>Egy NAV-tétel és egy helyi bevételezési tétel párosításának módja (mi alapján egyeztek).</summary>
public enum NavTetelEgyezes
{
    /// <summary>
    /// Nincs must stay the zero value: the pairing code allocates fresh arrays of this enum and
    /// treats their default as "not yet matched".
    /// </summary>
    Nincs,
    Vonalkod,
    Cikkszam,
    Nev,
    ElotagosCikkszam,
    ElotagosNev,
    PontosKiszereles,
    Kiszereles,
    IgazoltFureszlap,
    FillerEgyezes,
    Ar,
    ArMennyiseg,
    Termek,
    VonalkodTermek,
    NavKod,
    TortenetiNavKod,
    Piszkozat,
    TortenetiEgysegar,
    TortenetiSorosszevonas,
    Dij,
    OsszegFoldGombbal,
    OsszegSoronkentMegnevezesSzerint
}
