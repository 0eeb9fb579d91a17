using System.Windows.Controls;

namespace LELTAR_WPF;

/// <summary>
/// Az eladási munkalap partnerválasztója: a partnerkeresés beviteli mezője, a munkalap jelenlegi
/// partnerének nevével kitöltve. Adat nélküli munkalapon nincs partnerválasztás.
/// </summary>
internal static class PartnerValasztoDialogus
{
    internal static TextBox? LetrehozKivalasztandoPartnerTextBoxot(MunkalapAllapot munkalap, EladasiMunkalapAdatok? eladasiAdatok)
    {
        if (munkalap is null || eladasiAdatok is null)
            return null;

        var mezo = new TextBox
        {
            Text = eladasiAdatok.PartnerNev ?? string.Empty,
            Tag = "PartnerKereso"
        };
        mezo.SelectAll();
        return mezo;
    }
}
