/*
 * Records a later payment on a saved delivery note from its sales work sheet. Pending cell editors
 * are committed first, and the action is refused while saved items have unsaved edits or
 * deletions. The payment dialog saves through the callbacks it is given. Afterwards, either only
 * the paid-status display is updated, or the debt and status are recomputed from the transactions
 * table. In both cases the metadata and table views are then refreshed.
 */
using LELTAR.Shared;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Windows;

namespace LELTAR_WPF;
public partial class MainWindow
{
    private void SzallitolevelBefizetesInditasa(
        EladasiMunkalapAdatok? adatok)
    {
        // Requires a note that has already been saved, with its id set, and a work sheet that the
        // manager still holds.
        if (adatok?.SzallitolevelId is not { } szallitolevelId ||
            !munkalapKezelo.TartalmazEladasMunkalapot(adatok))
            return;

        try
        {
            // If committing the open item editors fails, the action stops without a message.
            if (!munkalapKezelo.ElfogadAktivEladasTetelSzerkesztoket(adatok))
                return;
            // For example, a single edited saved item blocks the payment, while newly added
            // unsaved items do not.
            if (adatok.ModositottMentettSzallitolevelTetelAzonositok.Count > 0 ||
                adatok.TorlendoMentettSzallitolevelTetelAzonositok.Count > 0)
            {
                throw new InvalidOperationException(
                    "Előbb mentsd a korábbi tételek módosítását vagy törlését " +
                    "a Félretesz művelettel. Az új, még nem mentett tételeket " +
                    "a befizetés nem érinti.");
            }

            DataSet db = _adatbazis!;
            var befizetesAblak = new SzallitolevelBefizetesWindow(
                db,
                szallitolevelId,
                ment: () => SqliteAdatbazisService.MentSzallitolevelBefizetestAtomikusan(db),
                mentFizetettseget: () => SqliteAdatbazisService.MentSzallitolevelFizetettsegetAtomikusan(db))
            {
                Owner = this
            };
            TulajdonosonBeluliAblakKezelo.Beallit(
                befizetesAblak,
                kovetTartalomMeretet: false);
            befizetesAblak.ShowDialog();
            // Nothing is refreshed when the dialog made no change.
            if (!befizetesAblak.VoltValtozas)
                return;

            decimal fizetettOsszeg =
                SzallitolevelBefizetesTarolo.Osszeg(db, szallitolevelId);
            // When only the paid status changed, the display is updated with the stored total.
            // Otherwise the debt and payment status are recomputed from the "tranzakciok" table.
            if (befizetesAblak.ValtozottFizetettseg)
            {
                adatok.SzallitolevelUtolagosBefizetesOsszeg = fizetettOsszeg;
                FrissitSzallitolevelFizetettsegMegjelenitest(adatok);
            }
            else
            {
                DataTable? tranzakciok = db.Tables["tranzakciok"];
                munkalapKezelo.FrissitSzallitolevelBefizetest(
                    adatok,
                    SzallitolevelBizonylatKezelo.AktualisTartozas(
                        tranzakciok,
                        szallitolevelId),
                    SzallitolevelBizonylatKezelo.FizetesiAllapot(
                        tranzakciok,
                        szallitolevelId),
                    fizetettOsszeg);
            }

            FrissitSzallitolevelMetaadatot(szallitolevelId);
            FrissitTablaMegjelenito();
        }
        catch (Exception ex)
        {
            // Any failure, including one raised by the dialog's save callbacks, is shown as a
            // warning.
            FelhasznaloiUzenetMegjelenitese(
                ex.Message,
                "Szállítólevél befizetés",
                MessageBoxImage.Warning);
        }
    }
}
