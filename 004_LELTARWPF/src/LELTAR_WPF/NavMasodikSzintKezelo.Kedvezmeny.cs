using LELTAR.Szamlazas;

namespace LELTAR_WPF;

internal static partial class NavMasodikSzintKezelo
{
    /// <summary>A NAV-egységár a közölt kedvezménnyel (összeg vagy arány) csökkentve a helyi nettó egységárra kerekítve egyezik.</summary>
    static bool KedvezmennyelEgyezik(LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi,
        (decimal? Osszeg, decimal? Arany) kedvezmeny)
    {
        // A missing quantity or unit price, or a zero quantity, never matches.
        if (nav.Mennyiseg is not { } mennyiseg || mennyiseg == 0m || nav.Egysegar is not { } egysegar)
            return false;
        try
        {
            // The discount is computed on the absolute quantity. The amount's sign follows the
            // quantity, so a negative line gets a mirrored amount discount.
            var kedvezmenyes = BeszerzesiKedvezmeny.Szamol(Math.Abs(mennyiseg), egysegar,
                kedvezmeny.Osszeg * Math.Sign(mennyiseg), kedvezmeny.Arany).EgysegarNetto;
            return SzamitasiPontossag.Egysegar(kedvezmenyes) == helyi.NettoEgysegar;
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            // Out-of-range or overflowing inputs mean "no match", not an error.
            return false;
        }
    }

    /// <summary>Kedvezményes termékpár nettó sorösszegének legfeljebb egyfilléres eltérése (NAV − helyi);
    /// null, ha a kedvezményes egységár nem egyezik vagy az eltérés nem egy fillérnyi.</summary>
    static decimal? EgyFillerNettoElteres(LELTAR.NAV.NavBejovoTetel nav, BevetelezesTetelElem helyi,
        (decimal? Osszeg, decimal? Arany) kedvezmeny)
    {
        if (nav.NettoOsszeg is not { } navNetto || !KedvezmennyelEgyezik(nav, helyi, kedvezmeny))
            return null;
        // The result is NAV minus local after rounding both, e.g. 1000.01 − 1000.00 = 0.01. A zero
        // difference returns null because an exact match is handled elsewhere.
        var elteres = SzamitasiPontossag.Penzosszeg(navNetto) - SzamitasiPontossag.Penzosszeg(helyi.NettoErtek);
        return elteres != 0m && Math.Abs(elteres) <= 0.01m ? elteres : null;
    }
}
