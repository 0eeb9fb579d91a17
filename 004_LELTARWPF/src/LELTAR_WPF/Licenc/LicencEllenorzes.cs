namespace LELTAR_WPF.Licenc;

/// <summary>A helyi (aláírt token alapú) licencellenőrzés eredménye.</summary>
internal enum LicencEllenorzes
{
    /// <summary>
    /// Ellenoriz attaches an entitlement only to Ervenyes and Lejart.
    /// </summary>
    NincsLicenc,
    Ervenyes,
    Lejart,
    MegNemErvenyes,
    MasikGep,
    OraElteres,
    HibasFormatum,
    HibasValasz,
    BeallitasiHiba,
    TarolasiHiba
}
