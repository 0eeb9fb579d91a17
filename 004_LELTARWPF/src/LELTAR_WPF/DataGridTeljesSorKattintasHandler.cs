/*
 * Lets a left click on the part of a DataGrid row outside its cells and row header select that
 * row. Setting the attached flag to true on a DataGrid hooks a preview mouse handler. The handler
 * walks up from the clicked element to find the owning row, skips clicks that the grid already
 * handles, and then applies Single, Shift-range, Ctrl-toggle or plain selection in the same way a
 * cell click would.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace LELTAR_WPF;

/// <summary>
/// A sor cellakon es sorfejlecen kivuli reszere eso bal kattintast is
/// a teljes sor kijelolesekent kezeli.
/// </summary>
public static class DataGridTeljesSorKattintas
{
    public static readonly DependencyProperty AktivProperty =
        DependencyProperty.RegisterAttached(
            "Aktiv",
            typeof(bool),
            typeof(DataGridTeljesSorKattintas),
            new PropertyMetadata(false, AktivValtozott));

    public static void SetAktiv(DependencyObject elem, bool ertek) => elem.SetValue(AktivProperty, ertek);
    public static bool GetAktiv(DependencyObject elem) => (bool)elem.GetValue(AktivProperty);

    private static void AktivValtozott(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid racs)
            return;

        // Handler-duplazas elleni vedelom, ha XAML style ujraalkalmazas tortenik.
        racs.PreviewMouseLeftButtonDown -= Racs_PreviewMouseLeftButtonDown;
        // Only a true value subscribes again. Because of the unsubscribe just above, false leaves
        // no handler, and setting true twice still leaves exactly one.
        if (e.NewValue is true)
            racs.PreviewMouseLeftButtonDown += Racs_PreviewMouseLeftButtonDown;
    }

    private static void Racs_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid racs || e.OriginalSource is not DependencyObject forras)
            return;

        // Cellara vagy sorfejlecre eso kattintast a DataGrid maga kezel.
        if (KeresSzulo<DataGridCell>(forras) != null || KeresSzulo<DataGridRowHeader>(forras) != null)
            return;

        DataGridRow? sor = KeresSzulo<DataGridRow>(forras);
        // The row must belong to this grid, so a click on a row of a grid nested inside this one
        // is ignored here.
        if (sor == null || ItemsControl.ItemsControlFromItemContainer(sor) != racs)
            return;

        // With cell-level selection a whole row can't be selected, so the click is left alone.
        if (racs.SelectionUnit == DataGridSelectionUnit.Cell)
            return;

        KivalasztSort(racs, sor);
    }

    private static void KivalasztSort(DataGrid racs, DataGridRow sor)
    {
        object? adatElem = sor.Item;
        if (adatElem == null)
            return;

        ModifierKeys mod = Keyboard.Modifiers;

        if (racs.SelectionMode == DataGridSelectionMode.Single)
        {
            racs.SelectedItem = adatElem;
        }
        else if ((mod & ModifierKeys.Shift) != 0)
        {
            // The range is anchored at CurrentItem. If nothing is current, the anchor becomes the
            // target. For example, current index 2 and a click on index 5 select items 2 to 5,
            // added to the existing selection when Ctrl is also held.
            int celIndex = racs.Items.IndexOf(adatElem);
            int jelenlegIndex = racs.Items.IndexOf(racs.CurrentItem);
            if (celIndex >= 0)
            {
                if (jelenlegIndex < 0)
                    jelenlegIndex = celIndex;
                if ((mod & ModifierKeys.Control) == 0)
                    racs.SelectedItems.Clear();

                int also = Math.Min(jelenlegIndex, celIndex);
                int felso = Math.Max(jelenlegIndex, celIndex);
                for (int i = also; i <= felso; i++)
                {
                    object elem = racs.Items[i];
                    if (!racs.SelectedItems.Contains(elem))
                        racs.SelectedItems.Add(elem);
                }
            }
        }
        else if ((mod & ModifierKeys.Control) != 0)
        {
            // Ctrl without Shift toggles only this row and leaves other selected rows alone.
            sor.IsSelected = !sor.IsSelected;
        }
        else
        {
            racs.SelectedItems.Clear();
            sor.IsSelected = true;
        }

        // Moving CurrentItem here makes this row the anchor for the next Shift-click. Focus lets
        // the keyboard act on the grid.
        racs.CurrentItem = adatElem;
        racs.Focus();
    }

    /// <summary>
    /// Returns the element itself if it already has type T, and null once the top of the tree is
    /// passed.
    /// </summary>
    private static T? KeresSzulo<T>(DependencyObject elem) where T : DependencyObject
    {
        DependencyObject? jelenlegi = elem;
        while (jelenlegi != null)
        {
            if (jelenlegi is T talalat)
                return talalat;

            // Nem vizualis elemeknel (pl. szovegreszek) a logikai szulot kovetjuk.
            jelenlegi = jelenlegi is System.Windows.Media.Visual
                ? VisualTreeHelper.GetParent(jelenlegi)
                : LogicalTreeHelper.GetParent(jelenlegi);
        }
        return null;
    }
}
