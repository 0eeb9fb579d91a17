using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

// A bevételezési sorrészlet-szerkesztő gombjainak műveletei (tétel törlése, mégse, csomag bontása
// és csomagolás), a szerkesztő kiemelt környezetének (vf, CsomagDarabolasKornyezet) logikája szerint.
public partial class MunkalapKezelo
{
    private void TorolBevetelezesiTetelSzerkesztesbol(MunkalapAllapot munkalap, DataGrid racs)
    {
        DataRow? sor = KijeloltTetelSor(racs);
        if (sor != null)
        {
            TorolNyitottBevetelezesiTetelt(munkalap, racs, sor);
        }
    }

    private void VisszaallitBevetelezesSorSzerkesztest(MunkalapAllapot munkalap, DataRow sor)
    {
        if (!bevetelezesiSorSzerkesztok.TryGetValue(sor, out BevetelezesSorReszletSzerkesztoAllapot? allapot))
        {
            return;
        }

        allapot.Mennyiseg.Text = allapot.EredetiMennyiseg;
        allapot.NettoBeszerzesiAr.Text = allapot.EredetiNetto;
        allapot.UjBruttoEladasiAr.Text = allapot.EredetiEladasiAr;
        allapot.Afa.SelectedItem = allapot.EredetiAfa;
        allapot.Mertekegyseg.Text = allapot.EredetiMertekegyseg;
        if (allapot.TermekNev != null)
        {
            allapot.TermekNev.Text = allapot.EredetiTermekNev;
        }

        allapot.Csomag = allapot.EredetiCsomag;
        allapot.Hiba.Text = "";
        allapot.Hiba.Visibility = Visibility.Collapsed;
        allapot.FrissitGombok?.Invoke();
    }

    private void VisszaallitExcelBevetelezesSorSzerkesztest(MunkalapAllapot munkalap, DataRow sor)
    {
        if (bevetelezesiSorSzerkesztok.TryGetValue(sor, out BevetelezesSorReszletSzerkesztoAllapot? allapot)
            && allapot.ExcelSor != null)
        {
            allapot.ExcelSor.SzerkesztesiPuffer = null;
        }

        VisszaallitBevetelezesSorSzerkesztest(munkalap, sor);
    }

    private void MutatBevetelezesAdatokat(MunkalapAllapot munkalap)
    {
        if (munkalap?.BevetelezesiAdatok != null)
        {
            FrissitBevetelezesMunkalapot(munkalap.BevetelezesiAdatok);
        }
    }

    // Csomag bontása darabokra: a csomagadatot megőrzi, hogy a sor visszacsomagolható maradjon.
    private void BontBevetelezesSor(MunkalapAllapot munkalap, DataRow sor)
    {
        if (!bevetelezesiSorSzerkesztok.TryGetValue(sor, out BevetelezesSorReszletSzerkesztoAllapot? allapot))
        {
            return;
        }

        if (!TryParseDecimalBevitel(allapot.Mennyiseg.Text, out decimal csomagok) || csomagok <= 0m
            || !TryParseDecimalBevitel(allapot.NettoBeszerzesiAr.Text, out decimal csomagar) || csomagar < 0m)
        {
            MutatAdatbeviteliHibat(allapot.Hiba, "A bontáshoz pozitív mennyiség és nem negatív nettó beszerzési ár szükséges.");
            return;
        }

        BevetelezesCsomagAdatok? elozoCsomag = allapot.Csomag;
        new CsomagBontasWindow(csomagok, csomagar, (darabok, darabar, darabszam) =>
        {
            allapot.Csomag = elozoCsomag != null
                ? elozoCsomag with { Darabszam = darabszam }
                : new BevetelezesCsomagAdatok(csomagok, csomagar, darabszam);
            allapot.Mennyiseg.Text = PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(darabok);
            allapot.NettoBeszerzesiAr.Text = PenzugyiErtekKezelo.FormazMegjelenitesre(darabar);
            allapot.Hiba.Text = "";
            allapot.FrissitGombok?.Invoke();
        }, elozoCsomag?.Darabszam, false, false)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    // Darabok csomagolása: a bontásból megőrzött csomagadat ezzel megszűnik.
    private void CsomagolBevetelezesSor(MunkalapAllapot munkalap, DataRow sor)
    {
        if (!bevetelezesiSorSzerkesztok.TryGetValue(sor, out BevetelezesSorReszletSzerkesztoAllapot? allapot))
        {
            return;
        }

        if (!TryParseDecimalBevitel(allapot.Mennyiseg.Text, out decimal mennyiseg) || mennyiseg <= 0m
            || !TryParseDecimalBevitel(allapot.NettoBeszerzesiAr.Text, out decimal netto) || netto < 0m)
        {
            MutatAdatbeviteliHibat(allapot.Hiba, "A csomagoláshoz pozitív mennyiség és nem negatív nettó beszerzési ár szükséges.");
            return;
        }

        new CsomagBontasWindow(mennyiseg, netto, (csomagok, csomagar, _) =>
        {
            allapot.Csomag = null;
            allapot.Mennyiseg.Text = PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(csomagok);
            allapot.NettoBeszerzesiAr.Text = PenzugyiErtekKezelo.FormazMegjelenitesre(csomagar);
            allapot.Hiba.Text = "";
            allapot.FrissitGombok?.Invoke();
        }, null, true, false)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    // Fel/le nyíllal a sorrészlet-szerkesztőből a szomszédos tételsorra lép.
    private static void KezelSorReszletBillentyut(DataGrid racs, KeyEventArgs e)
    {
        if (e.Key is not (Key.Up or Key.Down) || racs.Items.Count == 0)
        {
            return;
        }

        int index = racs.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
        if (index < 0 || index >= racs.Items.Count)
        {
            return;
        }

        racs.SelectedIndex = index;
        racs.ScrollIntoView(racs.SelectedItem);
        e.Handled = true;
    }

    private static string FormazOsszeg(decimal? osszeg) =>
        osszeg is decimal ertek ? PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) + " Ft" : "nincs megadva";
}
