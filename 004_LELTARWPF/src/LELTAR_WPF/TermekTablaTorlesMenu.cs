/*
 * Adds a "Törlés" item to a DataGrid's context menu. Clicking it passes the selected live DataRow
 * to a callback. A right click first selects the row under the pointer, so the menu acts on that
 * row. The item's enabled state is recalculated each time the menu opens. TorolTulajdonoson climbs
 * the owner-window chain and hands the delete to the main window, together with product ids
 * gathered from correction windows along the way.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LELTAR_WPF
{
    internal static class TermekTablaTorlesMenu
    {
        internal static void Kapcsol(
            DataGrid racs,
            Action<DataRow> torles,
            Func<object, DataRow> termekFeloldo = null)
        {
            // The default resolver takes the row of a DataRowView. Any other item gives null,
            // which disables the entry.
            termekFeloldo ??= elem => (elem as DataRowView)?.Row;
            ContextMenu menu = racs.ContextMenu ?? new ContextMenu();
            racs.ContextMenu = menu;

            var torlesElem = new MenuItem { Header = "Törlés" };
            // An existing menu is reused, and a separator is added only when it already has items.
            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());
            menu.Items.Add(torlesElem);

            torlesElem.Click += (sender, e) =>
            {
                // The selection is checked again at click time, so deleted or detached rows never
                // reach the callback.
                DataRow termek = KijeloltTermek();
                if (termek != null)
                    torles(termek);
            };
            torlesElem.IsEnabled = KijeloltTermek() != null;
            menu.Opened += (sender, e) =>
            {
                torlesElem.IsEnabled = KijeloltTermek() != null;
            };

            // Removing the handler before adding it keeps a second Kapcsol call on the same grid
            // from attaching it twice.
            racs.PreviewMouseRightButtonDown -= KijelolJobbklikkeltSort;
            racs.PreviewMouseRightButtonDown += KijelolJobbklikkeltSort;

            DataRow KijeloltTermek()
            {
                DataRow termek = termekFeloldo(racs.SelectedItem);
                return termek == null ||
                       termek.RowState == DataRowState.Deleted ||
                       termek.RowState == DataRowState.Detached
                       ? null
                       : termek;
            }
        }

        internal static void KijelolJobbklikkeltSort(object sender, MouseButtonEventArgs e)
        {
            var racs = (DataGrid)sender;
            // ContainerFromElement finds the row that holds the clicked element. Clicking outside
            // any row gives null, which clears the selection.
            var sor = ((e.OriginalSource as DependencyObject) is { } forras
                ? ItemsControl.ContainerFromElement(racs, forras) as DataGridRow
                : null);
            racs.SelectedItem = sor?.Item;
        }

        internal static bool TorolTulajdonoson(DependencyObject forras, DataRow termek)
        {
            var zaroTermekAzonositok = new System.Collections.Generic.List<int>();
            // Ids are collected from every BizonylatKorrekcioWindow passed before a MainWindow is
            // reached. The method returns false when the chain has no MainWindow.
            for (Window ablak = Window.GetWindow(forras); ablak != null; ablak = ablak.Owner)
            {
                if (ablak is BizonylatKorrekcioWindow korrekcio)
                    zaroTermekAzonositok.AddRange(korrekcio.NyitottKorrekcioTermekAzonositok);

                if (ablak is MainWindow foablak)
                    return foablak.TorolTorzsTermeket(termek, zaroTermekAzonositok);
            }
            return false;
        }
    }
}
