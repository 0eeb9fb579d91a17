namespace LELTAR_WPF
{
    /// <summary>A csoportos értékválasztó egy választható értéke és a listában mutatott szövege.</summary>
    internal sealed class CsoportosErtekValasztoElem
    {
        public object? Ertek { get; set; }
        public string Szoveg { get; set; } = "";
        public override string ToString() => Szoveg;
    }
}
