/*
 * Makes DataGrid cell editing select the whole text of the editor, and can optionally start
 * editing on a single click. Two attached bool properties, set on a DataGrid, each attach or
 * detach one event handler on that grid. The click handler locates the clicked cell and row, makes
 * that cell current and calls BeginEdit. It then queues the text selection on the dispatcher. The
 * PreparingCellForEdit handler selects the text directly when the editor is a TextBox or contains
 * one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace LELTAR_WPF
{
   /// <summary>
   /// DataGrid-cellák szerkesztésekor a szöveges mező teljes tartalmát kijelöli.
   ///
   /// Az AzonnaliSzerkesztes bekapcsolásakor a cella egy kattintásra szerkesztésbe kerül, ha sem a
   /// cella, sem az oszlop, sem a rács nem csak olvasható.
   /// </summary>
   public static class DataGridCellaTartalomKijeloles
   {
      /// <summary>
      /// When true on a DataGrid, PreparingCellForEdit gets a handler; on any other element the
      /// value is stored but has no effect.
      /// </summary>
      public static readonly DependencyProperty AktivProperty = DependencyProperty.RegisterAttached(
         "Aktiv", typeof(bool), typeof(DataGridCellaTartalomKijeloles),
         new PropertyMetadata(false, AktivValtozott));

      public static readonly DependencyProperty AzonnaliSzerkesztesProperty = DependencyProperty.RegisterAttached(
         "AzonnaliSzerkesztes", typeof(bool), typeof(DataGridCellaTartalomKijeloles),
         new PropertyMetadata(false, AzonnaliSzerkesztesValtozott));

      public static void SetAktiv(DependencyObject elem, bool ertek) => elem.SetValue(AktivProperty, ertek);
      public static bool GetAktiv(DependencyObject elem) => (bool)elem.GetValue(AktivProperty);
      public static void SetAzonnaliSzerkesztes(DependencyObject elem, bool ertek) =>
         elem.SetValue(AzonnaliSzerkesztesProperty, ertek);
      public static bool GetAzonnaliSzerkesztes(DependencyObject elem) =>
         (bool)elem.GetValue(AzonnaliSzerkesztesProperty);

      private static void AktivValtozott(
         DependencyObject d,
         DependencyPropertyChangedEventArgs e)
      {
         if (d is not DataGrid racs)
            return;

         // Removing first means setting true repeatedly leaves exactly one subscription, and false
         // leaves none.
         racs.PreparingCellForEdit -= Racs_PreparingCellForEdit;
         if ((bool)e.NewValue)
            racs.PreparingCellForEdit += Racs_PreparingCellForEdit;
      }

      private static void AzonnaliSzerkesztesValtozott(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         if (d is not DataGrid racs)
            return;

         // Same detach-then-attach pattern as for Aktiv, so the click handler is never subscribed
         // twice.
         racs.PreviewMouseLeftButtonDown -= Racs_PreviewMouseLeftButtonDown;
         if ((bool)e.NewValue)
            racs.PreviewMouseLeftButtonDown += Racs_PreviewMouseLeftButtonDown;
      }

      private static void Racs_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         if (sender is not DataGrid racs || e.OriginalSource is not DependencyObject eredeti)
            return;

         // The click source is usually an inner element such as a TextBlock, so both containers
         // are found by walking up; the row supplies the data item.
         var cella = KeresSzulo<DataGridCell>(eredeti);
         var sor = KeresSzulo<DataGridRow>(eredeti);
         if (cella is null || sor is null || cella.IsEditing || cella.Column is null
            || cella.Column.IsReadOnly || racs.IsReadOnly)
         {
            return;
         }

         // Selection and CurrentCell are set before BeginEdit, since BeginEdit edits the current
         // cell.
         racs.SelectedItem = sor.Item;
         racs.CurrentCell = new DataGridCellInfo(sor.Item, cella.Column);
         cella.Focus();

         // The click is marked handled only when editing actually started; otherwise normal mouse
         // processing continues.
         if (racs.BeginEdit())
         {
            KijelolSzerkesztoSzovegetKesleltetve(racs);
            e.Handled = true;
         }
      }

      private static void Racs_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
      {
         if (e.EditingElement is TextBox szovegmezo)
         {
            szovegmezo.SelectAll();
            return;
         }

         if (KeresGyermek<TextBox>(e.EditingElement) is { } beagyazottSzovegmezo)
            beagyazottSzovegmezo.SelectAll();
      }

      private static void KijelolSzerkesztoSzovegetKesleltetve(DataGrid racs)
      {
         // Queued at Input priority so the lookup runs after the current mouse event has finished,
         // when the editing element can exist in the cell.
         racs.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
         {
            if (racs.CurrentCell.Column is null || racs.ItemContainerGenerator.ContainerFromItem(
               racs.CurrentCell.Item) is not DataGridRow sor)
            {
               return;
            }

            // CurrentCell is re-read here because it may have changed while the action was queued.
            if (KeresGyermek<TextBox>(KeresCella(sor, racs.CurrentCell.Column)) is { } szovegmezo)
            {
               szovegmezo.Focus();
               szovegmezo.SelectAll();
            }
         }));
      }

      private static DataGridCell? KeresCella(DataGridRow? sor, DataGridColumn? oszlop)
      {
         if (sor is null || oszlop is null)
            return null;

         if (KeresGyermek<DataGridCellsPresenter>(sor) is not { } cellaPrezenter)
            return null;

         // Cell containers are looked up by the column's DisplayIndex, not its position in the
         // Columns collection.
         return cellaPrezenter.ItemContainerGenerator.ContainerFromIndex(oszlop.DisplayIndex) as DataGridCell;
      }

      private static T? KeresSzulo<T>(DependencyObject? elem) where T : DependencyObject
      {
         // Non-visual elements, such as a Run inside a TextBlock, have no visual parent, so those
         // steps use the logical tree instead. Each subsequent Visual ancestor is then climbed
         // visually.
         for (var aktualis = elem; aktualis is not null;
              aktualis = aktualis is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(aktualis)
                 : LogicalTreeHelper.GetParent(aktualis))
         {
            if (aktualis is T talalt)
               return talalt;
         }

         return null;
      }

      /// <summary>
      /// Depth-first search in child order that checks the starting element itself first, so a
      /// TextBox editor is returned unchanged.
      /// </summary>
      private static T? KeresGyermek<T>(DependencyObject? elem) where T : DependencyObject
      {
         if (elem is null)
            return null;

         if (elem is T maga)
            return maga;

         int gyerekDarab = VisualTreeHelper.GetChildrenCount(elem);
         for (int index = 0; index < gyerekDarab; index++)
         {
            if (KeresGyermek<T>(VisualTreeHelper.GetChild(elem, index)) is { } leszarmazott)
               return leszarmazott;
         }

         return null;
      }
   }
}
