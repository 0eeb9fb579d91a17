/*
 * Implements the buttons of the receipt line detail editor: deleting the selected line, restoring
 * the edit fields to their original values, and splitting a package into pieces. For Excel lines,
 * restoring also drops the edit buffer. Editor state is looked up per DataRow in
 * bevetelezesiSorSzerkesztok. Splitting first validates quantity and net price, then opens a modal
 * CsomagBontasWindow. Its completion callback goes to a CsomagDarabolasKornyezet that remembers
 * the previous package.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using LELTAR.Shared;

namespace LELTAR_WPF;

// A bevételezési sorrészlet-szerkesztő gombjainak műveletei (tétel törlése, mégse, csomag bontása);
// a csomagolás és a billentyűk a szerkesztő kiemelt környezetében (BevetelezesSorReszletSzerkesztoKornyezet) állnak.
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
        // Rows without an open editor are ignored.
        if (!bevetelezesiSorSzerkesztok.TryGetValue(sor, out BevetelezesSorReszletSzerkesztoAllapot? allapot))
        {
            return;
        }

        allapot.Mennyiseg.Text = allapot.EredetiMennyiseg;
        allapot.NettoBeszerzesiAr.Text = allapot.EredetiNetto;
        allapot.UjBruttoEladasiAr.Text = allapot.EredetiEladasiAr;
        allapot.Afa.SelectedItem = allapot.EredetiAfa;
        allapot.Mertekegyseg.Text = allapot.EredetiMertekegyseg;
        // The product name box may be absent, so it is restored only when present.
        if (allapot.TermekNev != null)
        {
            allapot.TermekNev.Text = allapot.EredetiTermekNev;
        }

        // The package is reset and the error cleared before the buttons are refreshed, so their
        // enabled state reflects the restored values.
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
            // For Excel lines the edit buffer is discarded as well, and then the common field
            // restore runs.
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

    private sealed partial class BevetelezesSorReszletSzerkesztoKornyezet
    {
        // Csomag bontása darabokra: a csomagadatot megőrzi, hogy a sor visszacsomagolható maradjon (CsomagDarabolasKornyezet).
        internal void CsomagDarabolasKattintas(object sender, RoutedEventArgs e)
        {
            var darabolas = new CsomagDarabolasKornyezet { szerkeszto = this, elozoCsomag = allapot.Csomag };
            // Example: a quantity of 0 or a net price of -5 shows the error and opens nothing. A
            // quantity of 3 with a net price of 0 is accepted, because a zero price is allowed.
            if (!TryParseDecimalBevitel(mennyiseg.Text, out darabolas.csomagok) || darabolas.csomagok <= 0m
                || !TryParseDecimalBevitel(netto.Text, out darabolas.csomagar) || darabolas.csomagar < 0m)
            {
                MutatAdatbeviteliHibat(hiba, "A bontáshoz pozitív mennyiség és nem negatív nettó beszerzési ár szükséges.");
                return;
            }

            // The previous package's piece count, if there is one, is passed along. ShowDialog
            // blocks until the dialog closes, with the worksheet's window as owner.
            new CsomagBontasWindow(darabolas.csomagok, darabolas.csomagar, darabolas.DarabolasKesz, darabolas.elozoCsomag?.Darabszam, false, false)
            {
                Owner = Window.GetWindow(kezelo)
            }.ShowDialog();
        }
    }

    private static string FormazOsszeg(decimal? osszeg) =>
        osszeg is decimal ertek ? PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) + " Ft" : "nincs megadva";
}
