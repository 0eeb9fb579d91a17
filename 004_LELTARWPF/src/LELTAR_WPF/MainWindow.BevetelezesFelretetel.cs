/*
 * Connects the worksheet's receipt requests to the set-aside handler. Setting aside or deleting an
 * open receipt passes the loaded DataSet and an atomic SQLite save callback, shows any failure to
 * the user, and on success refreshes the dependent grids or the table view. It also refreshes the
 * worksheet's product, partner and supplier choices from the loaded tables.
 */
namespace LELTAR_WPF;

using System.Windows;

// A bevételezés és a készletkorrekció kezelői, valamint a félretett (nyitott) bevételezés
// mentése és törlése a munkalap kéréseire.
public partial class MainWindow
{
    private readonly BevetelezesMentesKezelo _bevetelezesMentesKezelo = new();
    private readonly BevetelezesFelretetelKezelo _bevetelezesFelretetelKezelo = new();
    private readonly KeszletKorrekcioKezelo _keszletKorrekcioKezelo = new();

    // A bizonylatmegjelenítőben éppen mutatott bizonylattípus (nyugta, szamla, ...).
    private string? _aktivBizonylatTipusKulcs;

    // A munkalapok termék-, partner- és beszállítóválasztékát a betöltött adatbázisból frissíti.
    private void FrissitMunkalapValasztekokat()
    {
        munkalapKezelo.SetTermekek(_adatbazis.Tables["leltar"]);
        munkalapKezelo.SetPartnerek(_adatbazis.Tables["partnerek"]);
        // The supplier table is not passed in raw. A business-logic helper first turns it into the
        // worksheet's income-source choice list.
        munkalapKezelo.SetBeveteliForrasok(
            MunkalapUzletiLogika.KeszitBeveteliForrasValasztekot(_adatbazis.Tables["beszallitok"]));
    }

    private bool BevetelezesFelretetele(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
    {
        BevetelezesFelretetelEredmeny eredmeny = _bevetelezesFelretetelKezelo.Felretesz(
            _adatbazis,
            bevetelezesiAdatok,
            () => SqliteAdatbazisService.MentBevetelezestAtomikusan(_adatbazis));
        if (!eredmeny.Sikeres)
        {
            // When setting aside fails without a message, nothing is shown. The deletion path
            // below shows its message unconditionally.
            if (!string.IsNullOrWhiteSpace(eredmeny.Uzenet))
            {
                FelhasznaloiUzenetMegjelenitese(eredmeny.Uzenet, eredmeny.Cim,
                    eredmeny.Hiba ? MessageBoxImage.Error : MessageBoxImage.Warning);
            }

            return false;
        }

        // If no data object was given, the null-conditional passes a null id to the refresh.
        FrissitBevetelezesFuggoRacsokat(bevetelezesiAdatok?.BevetelezesId);
        return true;
    }

    private bool FelretettBevetelezesTorlese(int bevetelezesId)
    {
        BevetelezesFelretetelEredmeny eredmeny = _bevetelezesFelretetelKezelo.TorolFelretettet(
            _adatbazis,
            bevetelezesId,
            () => SqliteAdatbazisService.MentBevetelezestAtomikusan(_adatbazis));
        if (!eredmeny.Sikeres)
        {
            FelhasznaloiUzenetMegjelenitese(eredmeny.Uzenet, eredmeny.Cim,
                eredmeny.Hiba ? MessageBoxImage.Error : MessageBoxImage.Warning);
            return false;
        }

        FrissitTablaMegjelenito();
        return true;
    }

    private void TorolNyitottBevetelezestListabol(int bevetelezesId)
    {
        // The set-aside list is reopened only after a successful delete, so the removed receipt no
        // longer appears.
        if (FelretettBevetelezesTorlese(bevetelezesId))
        {
            munkalapKezelo.MutatFelretettBevetelezesekListat();
        }
    }

    private void TorolBevetelezesTermekSzurest()
    {
        munkalapKezelo.AlaphelyzetbeAllitBevetelezesKeresest();
        munkalapKezelo.MutatBevetelezesekListat();
    }
}
