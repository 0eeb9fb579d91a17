/*
 * Starts creating an invoice or receipt from a delivery note's sales work sheet. The flow records
 * an unknown paid status, closes grid editing for invoices, then computes a summary. Payment is
 * taken as cash when no payment method can be chosen; otherwise a dialog offers the allowed
 * methods and, for invoices, asks for a due date. Cancelling at any step ends the process without
 * creating a document.
 */
using LELTAR.Shared;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LELTAR_WPF;
public partial class MainWindow
{
    private void InditSzallitolevelBizonylatKeszitest(
        EladasiMunkalapAdatok? eladasiAdatok,
        string bizonylatCsoport)
    {
        // Each Try step returns false when the user cancels or validation fails, and the process
        // stops there.
        if (!TryRogzitIsmeretlenSzallitolevelFizetettseget(eladasiAdatok))
            return;

        if (string.Equals(bizonylatCsoport, "Számla", StringComparison.Ordinal))
        {
            LezarEladasRacsSzerkesztest(eladasiAdatok);
        }

        if (!TryKeszitSzallitolevelBizonylatElokeszitest(
                eladasiAdatok,
                bizonylatCsoport,
                out SzallitolevelBizonylatOsszegzes osszegzes))
            return;

        // When the summary allows no choice, the document is created with cash payment and no due
        // date.
        if (!osszegzes.FizetesiModValaszthato)
        {
            SzallitolevelBizonylatKeszitese(
                eladasiAdatok!,
                bizonylatCsoport,
                "keszpenz",
                null);

            return;
        }

        // Only "Számla" offers transfer as a third method; every other group offers cash and card.
        ValasztoGombElem[] fizetesiModok =
            string.Equals(bizonylatCsoport, "Számla")
                ? [
                    new ValasztoGombElem { Felirat = "Készpénz", Ertek = "keszpenz" },
                    new ValasztoGombElem { Felirat = "Bankkártya", Ertek = "bankkartya" },
                    new ValasztoGombElem { Felirat = "Átutalás", Ertek = "atutalas" }
                ]
                : [
                    new ValasztoGombElem { Felirat = "Készpénz", Ertek = "keszpenz" },
                    new ValasztoGombElem { Felirat = "Bankkártya", Ertek = "bankkartya" }
                ];

        string osszegSzoveg =
            "Rendezendő összeg: " +
            PenzugyiErtekKezelo.FormazMegjelenitesre(osszegzes.RendezetlenOsszeg) +
            " Ft.";
        // Overpayment adds a line showing the change due. For example, a settlement of 4,500 with
        // 500 overpaid shows both amounts.
        if (osszegzes.TulfizetesOsszeg > 0m)
        {
            osszegSzoveg +=
                "\r\nVisszajár: " +
                PenzugyiErtekKezelo.FormazMegjelenitesre(
                    osszegzes.TulfizetesOsszeg) +
                " Ft.";
        }

        var valasztoAblak = new ValasztoGombWindow(
            $"{bizonylatCsoport} fizetési módja",
            osszegSzoveg + "\r\n\r\nVálassz fizetési módot.",
            fizetesiModok)
        {
            Owner = this
        };
        TulajdonosonBeluliAblakKezelo.Beallit(
            valasztoAblak,
            kovetTartalomMeretet: false);

        if (valasztoAblak.ShowDialog() != true)
            return;

        DateTime? fizetesiHatarido = null;
        // For "Számla" the due-date step receives the chosen method, and a false result cancels.
        // For other groups the due date stays null.
        if (string.Equals(
                bizonylatCsoport,
                "Számla",
                StringComparison.Ordinal) &&
            !TryValasztAtutalasosFizetesiHataridot(
                valasztoAblak.KivalasztottErtek,
                out fizetesiHatarido))
            return;

        SzallitolevelBizonylatKeszitese(
            eladasiAdatok!,
            bizonylatCsoport,
            valasztoAblak.KivalasztottErtek,
            fizetesiHatarido);
    }
}
