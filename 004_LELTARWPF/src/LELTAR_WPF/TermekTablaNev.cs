namespace LELTAR_WPF;

/// <summary>A terméktábla (leltar) oszlopnevei, amelyeket a címkék kezelése használ.</summary>
internal static class TermekTablaNev
{
    /// <summary>A termékhez rendelt címkesablonok JSON-listája (<see cref="TermekCimkeKezelo"/>).</summary>
    internal const string CimkekOszlop = TermekCimkeKezelo.OszlopNev;
}
