/*
 * Partner-related actions of the main window. After a database loads, a background check of
 * partner names opens a dialog listing its findings. Creating a partner either merges NAV data
 * into an existing partner, through a callback the dialog calls, or records a new one with an
 * atomic save. The affected views are refreshed afterwards, and the resulting row is selected in
 * the partner grid when that grid is visible.
 */
using LELTAR.NAV;
using LELTAR.Shared;
using System;
using System.Data;
using System.Linq;
using System.Windows;

namespace LELTAR_WPF;
public partial class MainWindow
{
    /// <summary>
    /// async void, so every exception is handled here. Cancellation or disposal during window close
    /// ends the check silently; any other failure is traced.
    /// </summary>
    private async void InditPartnerNevIdezojelEllenorzest(DataSet adatbazis)
    {
        PartnerNevIdezojelLelet[] leletek;
        try
        {
            leletek =
                await PartnerNevIdezojelKezelo.ElemezAsync(adatbazis);
        }
        catch (OperationCanceledException) when (closeAnimationPlayed)
        {
            return;
        }
        catch (ObjectDisposedException) when (closeAnimationPlayed)
        {
            return;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(
                "Partnernév idézőjel-ellenőrzése nem sikerült: {0}", ex);
            return;
        }

        // After the await the window may be closing or another database may be active. The
        // findings then no longer apply and are dropped.
        if (leletek.Length == 0 || closeAnimationPlayed ||
            !ReferenceEquals(adatbazis, _adatbazis))
            return;

        var ablak = new PartnerNevIdezojelWindow(leletek, adatbazis)
        {
            Owner = this
        };
        TulajdonosonBeluliAblakKezelo.Beallit(
            ablak, kovetTartalomMeretet: false);
        ablak.ShowDialog();
        // Dependent views are refreshed only when these two counts are equal, which includes the
        // case where both are zero.
        if (ablak.KiigazitasSzamaAzEllenorzesKezdeteKota ==
            ablak.SzerkesztettPartnerek.Count)
        {
            FrissitFuggoNezetekTorzsValtozasUtan();
        }

        // This warning is shown regardless of whether the views were refreshed.
        if (ablak.FrissitesNemSikerult)
        {
            FelhasznaloiUzenetMegjelenitese(
                "Legalább egy partner idézőjeleit a rendszlám-összeütközés " +
                "elkerülésére nem lehetett módosítani. A probléma " +
                "megszüntetéséhez később zárd le, vagy javítsd a " +
                "kapcsolódó nyitott munkalapokat.",
                "Partnernév idézőjelei",
                System.Windows.MessageBoxImage.Warning);
        }
    }

    private void UjPartner_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        LetrehozUjPartnert();
    }

    /// <summary>
    /// Returns the id of the updated or newly created partner. Returns null if a required table is
    /// missing, the dialog is cancelled, or saving fails.
    /// </summary>
    private int? LetrehozUjPartnert()
    {
        DataTable? partnerTabla = _adatbazis?.Tables["partnerek"];
        DataTable? idSzamlalok = _adatbazis?.Tables["id_szamlalok"];
        if (partnerTabla is null || idSzamlalok is null)
        {
            FelhasznaloiUzenetMegjelenitese(
                "A partner nem menthető, mert hiányzik a partner- vagy az " +
                "ID-számláló tábla.",
                "Új partner",
                MessageBoxImage.Error);

            return null;
        }

        // The dialog can call MeglevoPartnerNavFrissito to merge NAV data into a matching existing
        // partner and save that merge atomically. Open work sheets are passed as a delegate, so
        // they are read only when needed.
        var ablak = new UjPartnerWindow
        {
            Owner = this,
            MeglevoPartnerNavFrissito = (navAdatok) =>
                PartnerNavFrissitesKezelo.FrissitMeglevoPartnertHaVan(
                    _adatbazis,
                    navAdatok,
                    () => SqliteAdatbazisService
                             .MentPartnerNavEgyesitestAtomikusan(
                                 _adatbazis,
                                 null),
                    () => munkalapKezelo.NyitottMunkalapok)
        };
        bool? eredmeny = ablak.ShowDialog();
        // Checked before the dialog result: if an existing partner was updated, this branch
        // returns its id whatever ShowDialog returned.
        if (ablak.FrissitettMeglevoPartnerId is { } frissitettId)
        {
            FrissitFuggoNezetekTorzsValtozasUtan();
            munkalapKezelo?.FrissitNavPartnerMegjelenest();
            // Deleted and detached rows are skipped, because their current values cannot be read.
            // Rows without the column, or with a null sorszam, are also skipped.
            DataRow? meglevoPartner = partnerTabla.AsEnumerable().FirstOrDefault(
                sor =>
                    sor.RowState is not DataRowState.Deleted
                        and not DataRowState.Detached &&
                    partnerTabla.Columns.Contains("sorszam") &&
                    !sor.IsNull("sorszam") &&
                    System.Convert.ToInt32(sor["sorszam"]) == frissitettId);
            if (meglevoPartner is not null)
            {
                KijelolPartnertTablaNezetben(meglevoPartner);
            }

            FelhasznaloiUzenetMegjelenitese(
                "A partner már szerepelt a partnertörzsben. A NAV-adatok frissítve.",
                "Új partner",
                MessageBoxImage.Information);

            return frissitettId;
        }

        if (eredmeny != true)
            return null;

        int partnerId;
        try
        {
            // RogzitUjPartnert receives the save as a callback. Any exception it raises is shown,
            // and no id is returned.
            partnerId = TorzsRogzitesKezelo.RogzitUjPartnert(
                _adatbazis!,
                ablak.PartnerAdatok!,
                () => SqliteAdatbazisService.MentUjPartnertAtomikusan(
                    _adatbazis!));
        }
        catch (Exception ex)
        {
            FelhasznaloiUzenetMegjelenitese(
                "A partner mentése nem sikerült:\r\n\r\n" + ex.Message,
                "Új partner",
                MessageBoxImage.Error);

            return null;
        }

        FrissitAdatbazisFuggoNezeteket();

        FelhasznaloiUzenetMegjelenitese(
            "A partner létrejött. Azonosító: " + partnerId,
            "Új partner",
            MessageBoxImage.Information);

        return partnerId;
    }

    /// <summary>
    /// Selects the row only when the right grid shows "partnerek" and the panel is visible. The
    /// match is by row reference, so a row absent from the grid's current items is not selected.
    /// </summary>
    private void KijelolPartnertTablaNezetben(DataRow partner)
    {
        if (partner is null ||
            !string.Equals(_jobbTablaNev, "partnerek", StringComparison.Ordinal) ||
            tablaMegjelenitoPanel.Visibility != Visibility.Visible)
            return;

        DataRowView? nezet = jobbTablaGrid.Items
            .OfType<DataRowView>()
            .FirstOrDefault(elem => ReferenceEquals(elem.Row, partner));
        if (nezet is null)
            return;

        jobbTablaGrid.SelectedItem = nezet;
        jobbTablaGrid.ScrollIntoView(nezet);
        jobbTablaGrid.Focus();
    }

}
