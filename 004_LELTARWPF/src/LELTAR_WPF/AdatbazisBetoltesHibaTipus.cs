namespace LELTAR_WPF;

/// <summary>Az adatbázis betöltésének hibafajtája.</summary>
internal enum AdatbazisBetoltesHibaTipus
{
    Nincs,
    /// <summary>
    /// Schema mismatch is its own kind, separate from every other failure in Egyeb.
    /// </summary>
    SemaElteres,
    Egyeb
}
