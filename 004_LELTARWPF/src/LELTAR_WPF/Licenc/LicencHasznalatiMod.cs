namespace LELTAR_WPF.Licenc;

/// <summary>Műveletindítás-szintű mód: érvényes licenc, lejárat utáni türelmi idő, vagy csak olvasható.</summary>
internal enum LicencHasznalatiMod
{
    /// <summary>
    /// CsakOlvashato is the first member, so it is this enum's default value.
    /// </summary>
    CsakOlvashato,
    Ervenyes,
    TurelmiIdo
}
