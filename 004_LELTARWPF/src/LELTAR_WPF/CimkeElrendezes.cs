namespace LELTAR_WPF;

/// <summary>A sablon elrendezése: szabadon elhelyezett, sima vagy sávos.</summary>
internal enum CimkeElrendezes
{
    Szabad,
    Sima,
    Savos
}
