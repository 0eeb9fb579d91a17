namespace LELTAR_WPF;

internal enum AutomatikusNullazasVisszavonasUzenetSzint
{
    Informacio,
    Figyelmeztetes,
    Hiba
}
