namespace LELTAR_WPF
{
    /// <summary>Megerősített visszatérítés: a választott fajtája, az oka és hogy a végleges voltát igazolták.</summary>
    internal sealed record MegerositettVisszaterites(string Tipus, string Ok, bool Megerositve);
}
