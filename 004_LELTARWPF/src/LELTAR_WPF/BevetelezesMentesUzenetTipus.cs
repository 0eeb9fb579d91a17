namespace LELTAR_WPF;

internal enum BevetelezesMentesUzenetTipus
{
    Informacio,
    Figyelmeztetes,
    Hiba
}
