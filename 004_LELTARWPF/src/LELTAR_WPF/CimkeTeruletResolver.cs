namespace LELTAR_WPF;

/// <summary>A driver nyomtatható területe: pixel, DPI és papírméret együtt.</summary>
internal sealed record CimkeDriverTerulet(
    int Width,
    int Height,
    int DpiX,
    int DpiY,
    decimal PapirSzelessegMm = 0,
    decimal PapirMagassagMm = 0);
