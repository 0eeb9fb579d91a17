namespace LELTAR_WPF;

/// <summary>Egy eÁFA-sor összevetésének eredménye a helyi számlatárral.</summary>
internal enum NavEafaAllapot
{
    Egyezik,
    Elter,
    CsakEafa,
    /// <summary>
    /// Found only in the local invoice store, no eÁFA record.
    /// </summary>
    SzamlatariJelolt,
    TortenetiSzamla,
    TobbJelolt,
    NemErtekelheto,
    Forrasadat
}
