namespace LELTAR_WPF;

/// <summary>A bevételezés fejlécének járulékos költségmezői, amelyekbe egy NAV-díjtétel kerülhet.</summary>
internal enum NavKoltsegMezo
{
    /// <summary>
    /// Values are implicit, from 0 in this order, so reordering the members renumbers them.
    /// </summary>
    Szallitas,
    Fuvardij,
    Csomagolas,
    Feldolgozasi,
    Opd,
    Eloleg,
    Egyeb
}
