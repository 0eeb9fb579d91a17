namespace LELTAR_WPF;

// Mit módosít a korrekciós értékbekérő: a tétel mennyiségét, a hozzáadandó mennyiséget vagy a bruttó egységárat.
internal enum KorrekcioErtekTipus
{
    /// <summary>
    /// Replaces the item's quantity outright, unlike HozzaadottMennyiseg.
    /// </summary>
    Mennyiseg,
    HozzaadottMennyiseg,
    BruttoEgysegar
}
