namespace LELTAR_WPF;

// Az indítás eredményének üzenetszintje; Nincs: nincs mit kiírni.
internal enum LeltarkampanyInditasUzenetTipus
{
    /// <summary>
    /// Nincs is the zero value, so it is also the default.
    /// </summary>
    Nincs,
    Informacio,
    Hiba
}
