namespace LELTAR_WPF;

internal enum KeszletkorrekcioMentesUzenetTipus
{
    Informacio,
    Figyelmeztetes,
    Hiba
}
