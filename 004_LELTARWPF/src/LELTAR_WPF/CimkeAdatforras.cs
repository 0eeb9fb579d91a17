namespace LELTAR_WPF;

/// <summary>A címke szöveg- és vonalkódmezőjének adatforrása.</summary>
internal enum CimkeAdatforras
{
    TermekNev,
    SajatVonalkod,
    Kotetlen
}
