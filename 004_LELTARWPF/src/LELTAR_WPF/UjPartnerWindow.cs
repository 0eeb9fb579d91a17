using LELTAR.NAV;
using System.Windows;

namespace LELTAR_WPF;

/// <summary>
/// Új partner felvétele a partner-adatszerkesztővel (PartnerAdatSzerkeszto) ablakban. Ha a NAV-lekérdezés
/// már meglévő partnert talál és frissít, az ablak annak azonosítójával zárul.
/// </summary>
internal sealed class UjPartnerWindow : Window
{
    private readonly PartnerAdatSzerkeszto szerkeszto;

    internal UjPartnerWindow(UjPartnerAdatok? kezdetiAdatok = null)
    {
        // Null initial data is passed on unchanged.
        szerkeszto = new PartnerAdatSzerkeszto(kezdetiAdatok!, PartnerAblakMod.Felvetel);
        Title = "Új partner";
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = szerkeszto;
        // Setting DialogResult closes the dialog.
        szerkeszto.MentesKerve = adatok =>
        {
            PartnerAdatok = adatok;
            DialogResult = true;
        };
        szerkeszto.MegseKerve = () => DialogResult = false;
        // An existing partner refreshed from NAV closes with false and leaves PartnerAdatok null.
        // The caller then reads FrissitettMeglevoPartnerId.
        szerkeszto.NavPartnerFrissitve = () =>
        {
            if (szerkeszto.FrissitettMeglevoPartnerId is not null)
                DialogResult = false;
        };
    }

    internal UjPartnerAdatok? PartnerAdatok { get; private set; }

    internal Func<NavAdozoAdatok, int?>? MeglevoPartnerNavFrissito
    {
        get => szerkeszto.MeglevoPartnerNavFrissito;
        set => szerkeszto.MeglevoPartnerNavFrissito = value!;
    }

    internal int? FrissitettMeglevoPartnerId => szerkeszto.FrissitettMeglevoPartnerId;
}
