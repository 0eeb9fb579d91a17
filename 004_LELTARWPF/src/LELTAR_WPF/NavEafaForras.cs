namespace LELTAR_WPF;

/// <summary>Az eÁFA dokumentumlista forrástípusa (invoiceDigest, cashRegisterDigest, declarationDigest).</summary>
internal enum NavEafaForras
{
    /// <summary>
    /// Only this source is matched against the local invoice store.
    /// </summary>
    Szamla,
    Penztargep,
    Importvam
}
