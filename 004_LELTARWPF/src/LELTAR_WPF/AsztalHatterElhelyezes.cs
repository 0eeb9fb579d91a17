namespace LELTAR_WPF;

/// <summary>A Windows asztalháttér elhelyezési módjai (WallpaperStyle / TileWallpaper).</summary>
internal enum AsztalHatterElhelyezes
{
    Kitoltes,
    Illesztes,
    Nyujtas,
    Csempe,
    Kozepre,
    Atfogas
}
