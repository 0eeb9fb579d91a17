namespace LELTAR_WPF;

/// <summary>A sablon elrendezése: sima (szabadon elhelyezett) vagy sávos.</summary>
internal enum CimkeElrendezes
{
    Szabad,
    Sima = Szabad,
    Savos
}
