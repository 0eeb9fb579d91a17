namespace LELTAR_WPF;

/// <summary>Mi történt az új termékkel a létrehozása után.</summary>
internal enum TermekHozzaadasMuvelet
{
    Nincs,
    BevetelezesiTetelHozzaadva,
    KeszletkorrekcioTetelHozzaadva,
    /// <summary>
    /// Unlike the two values above, the line was not added here and is still to be forwarded.
    /// </summary>
    EladasiTetelTovabbitando
}
