namespace LELTAR_WPF;

// Az Excel-oszlop célmezője a bevételezésben; Nincs: még nincs kötve, NemKell: szándékosan kihagyott oszlop.
internal enum ExcelBevetelezesMezo
{
    Nincs,
    NemKell,
    TermekNev,
    Cikkszam,
    Vonalkod,
    Mennyiseg,
    Mertekegyseg,
    NettoBeszerzesiAr,
    BruttoBeszerzesiAr,
    /// <summary>
    /// This is the net line total, not a per-unit price.
    /// </summary>
    NettoSorErtek,
    Afa,
    BruttoEladasiAr,
    JelenlegiBruttoEladasiAr,
    SzabadMegjegyzes
}
