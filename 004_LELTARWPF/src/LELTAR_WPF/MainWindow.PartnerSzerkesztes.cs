/*
 * Edits partners inline from the partner grids. Double-clicking a data cell opens a
 * PartnerAdatSzerkeszto in the side panel for the partner behind that row, whether the row comes
 * from the partner table or from a type table linked through partner_id. Opening stores the active
 * row, the grid and a snapshot of the partner's values. Saving checks that these still hold, then
 * saves, closes the editor, refreshes the views and reselects the partner. Only one row can be
 * open at a time. BezarPartnerSort clears all of this shared state.
 */
using LELTAR.Shared;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace LELTAR_WPF;

public partial class MainWindow
{
    /// <summary>
    /// Replaceable through init. The partner-type save passes false as the second argument, while
    /// the data-sheet save below passes true.
    /// </summary>
    internal Action<DataSet> PartnerTipusMentese { get; init; } =
        db => SqliteAdatbazisService.MentPartnerModositastAtomikusan(
            db,
            false,
            null);

    internal Action<DataSet> PartnerAdatlapMentese { get; init; } =
        db => SqliteAdatbazisService.MentPartnerModositastAtomikusan(
            db,
            true,
            null);

    /// <summary>
    /// Double-clicking toggles the editor: the open row closes it, and any other row closes the
    /// current editor and opens one for that row.
    /// </summary>
    private void PartnerTabla_DuplaKattintas(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid || e.ChangedButton != MouseButton.Left)
            return;

        // Only the right grid showing "partnerek" or the left grid showing "beszallitok" counts as
        // a partner grid.
        bool partnerRacs =
            (ReferenceEquals(grid, jobbTablaGrid) &&
             _jobbTablaNev == "partnerek") ||
            (ReferenceEquals(grid, balTablaGrid) &&
             _balTablaNev == "beszallitok");
        if (!partnerRacs)
            return;

        if (SorSzerkesztoAdorner.KeresKattintottAdatCellat(e.OriginalSource)?.DataContext
            is not DataRowView sor)
        {
            return;
        }

        // The event is marked handled only after a data cell was hit, so double-clicks elsewhere
        // keep their default handling.
        e.Handled = true;
        if (ReferenceEquals(sor, aktivPartnerSor))
        {
            BezarPartnerSort();
            return;
        }

        BezarPartnerSort();
        KinyitPartnerSort(grid, sor);
    }

    internal void KinyitPartnerSort(DataRowView sor)
    {
        if (_jobbTablaNev == "partnerek")
            KinyitPartnerSort(jobbTablaGrid, sor);
    }

    private void KinyitPartnerSort(DataGrid racs, DataRowView? sor)
    {
        // Opens nothing while another row is open, or if the row is not among the grid's current
        // items.
        if (aktivPartnerSor is not null ||
            !((CollectionView)racs.Items).Contains(sor))
        {
            return;
        }

        DataRow? partner = PartnertKeresTablaSorbol(sor?.Row);
        if (partner is null)
        {
            return;
        }

        // The DataSet is captured here so that saving can detect that a different database was
        // loaded in the meantime.
        DataSet? db = _adatbazis;
        partnerAdatlap = new PartnerAdatSzerkeszto(
            PartnerModositasKezelo.KeszitKezdetiAdatokat(partner),
            PartnerAblakMod.Modositas,
            true);
        aktivPartnerSor = sor;
        aktivPartnerRacs = racs;
        // A copy of all column values at open time, which the save compares against to detect
        // changes made elsewhere.
        partnerSorAlap = (object[])partner.ItemArray.Clone();
        partnerAdatlap.MegseKerve = BezarPartnerSort;
        partnerAdatlap.MentesKerve = (adatok) =>
        {
            // Saving is refused if the database was replaced, a different row is now open, the
            // partner was deleted, or any column differs from the snapshot. In each case the
            // exception is thrown out of the callback and nothing is saved.
            if (!ReferenceEquals(db, _adatbazis) ||
                !ReferenceEquals(aktivPartnerSor, sor) ||
                PartnertKeresTablaSorbol(partner) is null ||
                !partnerSorAlap!.SequenceEqual(partner.ItemArray))
            {
                throw new InvalidOperationException(
                    "A partner adatai közben megváltoztak. Nyisd meg újra a sort.");
            }

            TorzsRogzitesKezelo.ModositMeglevoPartnert(
                db!,
                partner,
                adatok,
                () => PartnerAdatlapMentese(db!));
            // The editor is closed first, then the views are refreshed, then the partner is
            // reselected in the grid it was opened from.
            BezarPartnerSort();
            FrissitPartnerTipusNezeteket();
            if (ReferenceEquals(racs, balTablaGrid))
            {
                // Rows of the left grid refer to the partner through partner_id, so the match uses
                // the partner's sorszam.
                int id = partner.Field<int>("sorszam");
                DataRowView? nezet = racs.Items
                    .OfType<DataRowView>()
                    .FirstOrDefault(r => r.Row.Field<int>("partner_id") == id);
                if (nezet is not null)
                {
                    racs.SelectedItem = nezet;
                    racs.ScrollIntoView(nezet);
                }
            }
            else
            {
                KijelolPartnertTablaNezetben(partner);
            }
        };

        racs.SelectedItem = sor;
        partnerAdatlapPanelHost.Content = partnerAdatlap;
        partnerAdatlapPanelHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Does nothing when no row is open. Clearing all fields lets the next KinyitPartnerSort pass
    /// its open-row check.
    /// </summary>
    private void BezarPartnerSort()
    {
        if (aktivPartnerSor is null)
            return;

        partnerAdatlap?.Lezar();
        partnerAdatlapPanelHost.Visibility = Visibility.Collapsed;
        partnerAdatlapPanelHost.Content = null;
        aktivPartnerSor = null;
        aktivPartnerRacs = null;
        partnerAdatlap = null;
        partnerSorAlap = null;
    }

    /// <summary>
    /// Only for partner-type tables. Right-clicking outside a row sets the selection to null.
    /// </summary>
    private void BalPartnerTabla_JobbKattintas(object sender, MouseButtonEventArgs e)
    {
        if (PartnerTipusTablaKezelo.Tipus(_balTablaNev) is null)
            return;

        balTablaGrid.SelectedItem =
            KeresJobbTablaSzulo<DataGridRow>(
                e.OriginalSource as DependencyObject)?.Item;
    }

    private ContextMenu PartnerTipusMenu(DataGrid racs)
    {
        return KeszitPartnerTablaHelyiMenut(
            () => AktualisPartnerTipus(racs),
            tipus => TipusValaszt(racs, tipus));
    }

    /// <summary>
    /// Builds one item per partner-type label, each carrying its code in Tag. Clicking an item
    /// passes that code to valaszt.
    /// </summary>
    internal static ContextMenu KeszitPartnerTablaHelyiMenut(
        Func<string> aktualis,
        Action<string> valaszt)
    {
        var menu = new ContextMenu();

        // Called both at build time and on every Opened event, so the check mark always reflects
        // the current type.
        void FrissitJeloleseket()
        {
            string jelenlegi = aktualis();
            foreach (MenuItem elem in menu.Items.OfType<MenuItem>())
            {
                elem.IsChecked = Equals(elem.Tag, jelenlegi);
            }
        }

        foreach (PartnerAdatSzerkeszto.PartnerTipusFelirat tipus in
                 PartnerAdatSzerkeszto.PartnerTipusFeliratok)
        {
            var item = new MenuItem
            {
                Header = tipus.Felirat,
                Tag = tipus.Kod
            };
            item.Click += (_, _) => valaszt(tipus.Kod);
            menu.Items.Add(item);
        }

        menu.Opened += (_, _) => FrissitJeloleseket();
        FrissitJeloleseket();
        return menu;
    }

    /// <summary>
    /// Returns null for a missing table, a null row, or a detached or deleted row. A row of the
    /// partner table is returned as it is; a row of a type table is looked up by its partner_id
    /// through Rows.Find, which uses the table's primary key.
    /// </summary>
    private DataRow? PartnertKeresTablaSorbol(DataRow? sor)
    {
        DataTable? partnerek = _adatbazis?.Tables["partnerek"];
        if (partnerek is null || sor is null ||
            sor.RowState is DataRowState.Detached or DataRowState.Deleted)
        {
            return null;
        }

        if (ReferenceEquals(sor.Table, partnerek))
            return sor;

        return PartnerTipusTablaKezelo.Tipus(sor.Table.TableName) is not null &&
               sor.Table.Columns.Contains("partner_id")
            ? partnerek.Rows.Find(sor.Field<int>("partner_id"))
            : null;
    }

    /// <summary>
    /// The left table is redrawn only when it is visible and shows "beforr" or a partner-type
    /// table.
    /// </summary>
    private void FrissitPartnerTipusNezeteket()
    {
        FrissitFuggoNezetekTorzsValtozasUtan();
        munkalapKezelo?.FrissitNavPartnerMegjelenest();
        if (_balTablaNev == "beforr" ||
            PartnerTipusTablaKezelo.Tipus(_balTablaNev) is not null)
        {
            if (tablaMegjelenitoPanel.Visibility == Visibility.Visible)
                MutatBalTablat(_balTablaNev);
        }

        navBejovoSzamlakNezet?.EllenorizAdatbazisCseret(frissitBevetelezeseket: true);
        navBejovoSzamlakNezet?.FrissitKoltsegBesorolast();
    }
}
