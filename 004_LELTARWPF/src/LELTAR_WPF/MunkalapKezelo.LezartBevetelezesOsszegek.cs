using System.Linq;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    // A lezárt bevételezés nézetének számla-végösszeg és összesítő frissítése
    // (ugyanaz, mint LezartBevetelezesNezet.FrissitSzamlaVegosszegeket / FrissitOsszesitoErtekeket).
    public partial class MunkalapKezelo : UserControl
    {
        private static void FrissitBevetelezesSzamlaVegosszeg(TextBlock szamlaVegosszegek, BevetelezesListaElem adat)
        {
            szamlaVegosszegek.Text = "Beszállító számlája szerinti nettó végösszeg: "
                + FormazOsszeg(adat.SzamlaVegosszegek.Netto)
                + "    Bruttó végösszeg: "
                + FormazOsszeg(adat.SzamlaVegosszegek.Brutto);
        }

        private static void FrissitBevetelezesOsszesitok(BevetelezesListaElem adatok, PenzErtekMegjelenito[] nettoErtekek, PenzErtekMegjelenito[] bruttoErtekek)
        {
            // Slot 0 sums lines with a product id, slot 1 sums lines with TermekId 0, and slot 2
            // sums all lines. So slot 2 = slot 0 + slot 1, e.g. 800 + 200 = 1000. An empty list
            // gives 0 in every slot.
            nettoErtekek[0].Ertek = adatok.Tetelek.Where(t => t.TermekId != 0).Sum(t => t.NettoErtek);
            bruttoErtekek[0].Ertek = adatok.Tetelek.Where(t => t.TermekId != 0).Sum(t => t.BruttoErtek);
            nettoErtekek[1].Ertek = adatok.Tetelek.Where(t => t.TermekId == 0).Sum(t => t.NettoErtek);
            bruttoErtekek[1].Ertek = adatok.Tetelek.Where(t => t.TermekId == 0).Sum(t => t.BruttoErtek);
            nettoErtekek[2].Ertek = adatok.Tetelek.Sum(t => t.NettoErtek);
            bruttoErtekek[2].Ertek = adatok.Tetelek.Sum(t => t.BruttoErtek);
            // Alignment runs only after all three values of a group are set.
            PenzErtekMegjelenito.IgazitCsoportot(nettoErtekek);
            PenzErtekMegjelenito.IgazitCsoportot(bruttoErtekek);
        }
    }
}
