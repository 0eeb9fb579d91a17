namespace LELTAR_WPF;

internal enum BevetelezesFejlecAllapot
{
    Ervenyes,
    Hianyos,
    Hiba,
    FelretettUtkozes,
    LezartUtkozes
}
