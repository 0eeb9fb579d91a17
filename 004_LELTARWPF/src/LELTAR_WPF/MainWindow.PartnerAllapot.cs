/*
 * Keeps the partner data sheet state and handles two kinds of action: partner-type changes from
 * the grid's context menu, and new-supplier creation from the worksheet. Each action resolves the
 * selected grid row to a partner through PartnertKeresTablaSorbol and changes data through
 * TorzsRogzitesKezelo with a save callback. Exceptions are shown in a message box instead of being
 * rethrown. Partner-type views are refreshed only when the action succeeds.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using LELTAR.Shared;

namespace LELTAR_WPF;

public partial class MainWindow
{
    // A partnertáblában kinyitott partneradatlap állapota.
    private PartnerAdatSzerkeszto? partnerAdatlap;
    private DataRowView? aktivPartnerSor;
    private DataGrid? aktivPartnerRacs;
    private object?[]? partnerSorAlap;

    /// <summary>A rács kijelölt partnerének típusa (a helyi menü jelöléséhez); kijelölés nélkül üres.</summary>
    private string AktualisPartnerTipus(DataGrid racs)
    {
        DataRow? partner = PartnertKeresTablaSorbol((racs.SelectedItem as DataRowView)?.Row);
        // A missing partner and a partner with no stored type both give an empty string, so
        // callers never receive null.
        return partner is null ? string.Empty : PartnerTipusKezelo.Olvas(partner) ?? string.Empty;
    }

    /// <summary>A rács kijelölt partnerének típusát a választottra állítja és menti.</summary>
    private void TipusValaszt(DataGrid racs, string tipus)
    {
        DataSet? db = _adatbazis;
        DataRow? partner = PartnertKeresTablaSorbol((racs.SelectedItem as DataRowView)?.Row);
        // Without a loaded database or a selected partner, the request is silently ignored.
        if (db is null || partner is null)
            return;

        try
        {
            TorzsRogzitesKezelo.ModositPartnerTipust(db, partner, tipus, () => PartnerTipusMentese(db));
        }
        catch (Exception hiba)
        {
            FelhasznaloiUzenetMegjelenitese(
                "A partnertípus nem módosítható:\r\n\r\n" + hiba.Message,
                "Partnertípus",
                MessageBoxImage.Warning);
            return;
        }

        FrissitPartnerTipusNezeteket();
    }

    /// <summary>Új beszállító a munkalapról: a név bekérése, majd rögzítés a beszállítók és a partnertörzs közé.</summary>
    private int? LetrehozUjBeszallitot()
    {
        DataSet? db = _adatbazis;
        // Returns null without any message if there is no database or the user cancels the name
        // prompt.
        if (db is null ||
            !ProbalSzovegesErteketValasztani("Új beszállító", "Add meg az új beszállító nevét.",
                Array.Empty<string>(), true, out string nev, partnerNevKereses: true))
        {
            return null;
        }

        int beszallitoId;
        try
        {
            // The returned supplier id goes back to the worksheet caller. A failed save shows an
            // error box and returns null.
            beszallitoId = TorzsRogzitesKezelo.RogzitUjBeszallitot(db, new UjBeszallitoAdatok { Nev = nev },
                () => SqliteAdatbazisService.MentUjBeszallitotAtomikusan(db));
        }
        catch (Exception hiba)
        {
            FelhasznaloiUzenetMegjelenitese(
                "A beszállító mentése nem sikerült:\r\n\r\n" + hiba.Message,
                "Új beszállító",
                MessageBoxImage.Error);
            return null;
        }

        FrissitPartnerTipusNezeteket();
        return beszallitoId;
    }
}
