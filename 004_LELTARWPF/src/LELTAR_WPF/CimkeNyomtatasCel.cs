namespace LELTAR_WPF;

/// <summary>A címkekép helye és mérete a driver nyomtatható területén, printerpontban.</summary>
internal sealed class CimkeNyomtatasCel
{
    internal CimkeNyomtatasCel(int x, int y, int width, int height)
    {
        X = x; Y = y; Width = width; Height = height;
    }

    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }
}
