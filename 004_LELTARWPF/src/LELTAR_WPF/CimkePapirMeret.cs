namespace LELTAR_WPF;

/// <summary>A driver hordozómérete (címke és a hordozószalag túlnyúlása) mm-ben.</summary>
internal sealed class CimkePapirMeret
{
    internal CimkePapirMeret(decimal szelessegMm, decimal magassagMm)
    {
        SzelessegMm = szelessegMm;
        MagassagMm = magassagMm;
    }

    public decimal SzelessegMm { get; }
    public decimal MagassagMm { get; }
}
