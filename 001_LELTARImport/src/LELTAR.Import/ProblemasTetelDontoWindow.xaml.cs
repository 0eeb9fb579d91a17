/*
 * Dialog code-behind for deciding what happens to problematic product rows. The constructor builds
 * rows from the product table with ImportProblemasTetelKezeles.GetProblemRows, listens to each
 * row's PropertyChanged, and shows them through a filtered collection view. The view filter
 * combines per-field meaningful/invalid checkboxes with a skipped-only switch. The bulk radio
 * buttons write one decision to every selected row while a flag suppresses per-row refreshes, then
 * refresh once. After the dialog closes with true, the caller reads the result through
 * GetDecisions, keyed by source row index.
 */
#nullable disable
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace LELTAR.Import;

public partial class ProblemasTetelDontoWindow : Window
  {
      /// <summary>
      /// Owned by the window; the view only wraps this list, so GetDecisions also returns rows that
      /// are currently filtered out.
      /// </summary>
      private readonly List<ImportProblemasTetelSor> _rows;
      private readonly ICollectionView _rowsView;
      /// <summary>
      /// One state per field key; the keys must match the first part of each filter checkbox's Tag
      /// and the names passed to IsFieldMeaningful.
      /// </summary>
      private readonly Dictionary<string, ImportProblemasTetelSzuroAllapot> _filterStates = CreateDefaultFilterStates();
      private bool _showOnlySkipped;
      /// <summary>
      /// True only inside ApplyDecisionToSelected, so each row's Decision change does not trigger
      /// its own view refresh.
      /// </summary>
      private bool _isApplyingBulkDecision;

      internal ProblemasTetelDontoWindow(
          DataTable productTable,
          IEnumerable<string> serviceCategoryKeys,
          IDictionary<int, ImportProblemasTetelDontes> savedDecisions)
      {
          InitializeComponent();
          _rows = ImportProblemasTetelKezeles.GetProblemRows(
              productTable,
              serviceCategoryKeys,
              savedDecisions);
          // Subscribing lets a single decision change made in the grid drop the row out of the
          // skipped-only view.
          foreach (ImportProblemasTetelSor row in _rows)
              row.PropertyChanged += ProblemRow_PropertyChanged;

          _rowsView = CollectionViewSource.GetDefaultView(_rows);
          // The filter is set before the grid gets the view, so the first display is already
          // filtered.
          _rowsView.Filter = PassesFilters;
          DgProblemProducts.ItemsSource = _rowsView;
          // With nothing selected, this disables the bulk panel at start.
          UpdateSelectionSummary();
      }

      private static Dictionary<string, ImportProblemasTetelSzuroAllapot> CreateDefaultFilterStates() =>
          new()
          {
              ["Category"] = new ImportProblemasTetelSzuroAllapot(),
              ["ProductName"] = new ImportProblemasTetelSzuroAllapot(),
              ["ArticleNumber"] = new ImportProblemasTetelSzuroAllapot(),
              ["Barcode"] = new ImportProblemasTetelSzuroAllapot(),
              ["Quantity"] = new ImportProblemasTetelSzuroAllapot()
          };

      /// <summary>
      /// Both flags default to true, so a field filters nothing until one of its checkboxes is
      /// cleared.
      /// </summary>
      private sealed class ImportProblemasTetelSzuroAllapot
      {
          internal bool IncludeMeaningful { get; set; } = true;

          internal bool IncludeInvalid { get; set; } = true;
      }

      private void CbShowOnlySkipped_Click(object sender, RoutedEventArgs e)
      {
          _showOnlySkipped = CbShowOnlySkipped.IsChecked == true;
          // Selection is cleared before the refresh, so the bulk panel cannot act on rows chosen
          // under the previous filter.
          DgProblemProducts.UnselectAll();
          _rowsView.Refresh();
          UpdateSelectionSummary();
          e.Handled = true;
      }

      private void ProblemRow_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
      {
          // Under the skipped-only filter, a row whose Decision leaves Kihagyas must disappear, so
          // the view is refreshed. During bulk apply this is deferred to one refresh.
          if (_showOnlySkipped
              && !_isApplyingBulkDecision
              && string.Equals(e.PropertyName, nameof(ImportProblemasTetelSor.Decision), StringComparison.Ordinal))
              _rowsView.Refresh();

          if (_showOnlySkipped
              && !_isApplyingBulkDecision
              && string.Equals(e.PropertyName, nameof(ImportProblemasTetelSor.Decision), StringComparison.Ordinal))
              UpdateSelectionSummary();
      }

      private void FilterCheckBox_Click(object sender, RoutedEventArgs e)
      {
          if (sender is not CheckBox checkBox || checkBox.Tag is not string tag)
              return;

          // The Tag has the form "Key|Meaningful" or "Key|Invalid". For example, unchecking
          // "Barcode|Invalid" sets IncludeInvalid false for Barcode, which hides rows whose
          // barcode is not meaningful. Any other shape returns without a refresh.
          string[] parts = tag.Split('|');
          if (parts.Length != 2
              || !_filterStates.TryGetValue(parts[0], out ImportProblemasTetelSzuroAllapot? filterState))
              return;

          bool enabled = checkBox.IsChecked == true;
          if (string.Equals(parts[1], "Meaningful", StringComparison.Ordinal))
              filterState.IncludeMeaningful = enabled;
          else if (string.Equals(parts[1], "Invalid", StringComparison.Ordinal))
              filterState.IncludeInvalid = enabled;
          else
              return;

          DgProblemProducts.UnselectAll();
          _rowsView.Refresh();
          UpdateSelectionSummary();
          e.Handled = true;
      }

      private bool PassesFilters(object item)
      {
          if (item is not ImportProblemasTetelSor row)
              return false;

          // A row must pass every field's filter. One field whose current state is excluded hides
          // the row, whatever the other fields allow.
          foreach (KeyValuePair<string, ImportProblemasTetelSzuroAllapot> filter in _filterStates)
          {
              bool meaningful = row.IsFieldMeaningful(filter.Key);
              if (meaningful && !filter.Value.IncludeMeaningful)
                  return false;

              if (!meaningful && !filter.Value.IncludeInvalid)
                  return false;
          }

          // The skipped-only switch is applied last and only keeps rows whose decision is
          // Kihagyas.
          return !_showOnlySkipped || row.Decision == ImportProblemasTetelDontes.Kihagyas;
      }

      /// <summary>
      /// Keyed by SourceRowIndex; ToDictionary throws if two rows share an index.
      /// </summary>
      internal Dictionary<int, ImportProblemasTetelDontes> GetDecisions() =>
          _rows.ToDictionary(
              row => row.SourceRowIndex,
              row => row.Decision);

      private void BtnSelectAll_Click(object sender, RoutedEventArgs e) => DgProblemProducts.SelectAll();

      private void BtnClearSelection_Click(object sender, RoutedEventArgs e) => DgProblemProducts.UnselectAll();

      private void DgProblemProducts_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
          UpdateSelectionSummary();

      private void RbBulkSkip_Click(object sender, RoutedEventArgs e) =>
          ApplyDecisionToSelected(ImportProblemasTetelDontes.Kihagyas);

      private void RbBulkProductOnly_Click(object sender, RoutedEventArgs e) =>
          ApplyDecisionToSelected(ImportProblemasTetelDontes.CsakTermektorzs);

      private void RbBulkService_Click(object sender, RoutedEventArgs e) =>
          ApplyDecisionToSelected(ImportProblemasTetelDontes.Szolgaltatas);

      private void ApplyDecisionToSelected(ImportProblemasTetelDontes decision)
      {
          _isApplyingBulkDecision = true;
          try
          {
              // The selection is copied first, so SelectedItems is not enumerated while row
              // decisions are being changed.
              foreach (ImportProblemasTetelSor row in DgProblemProducts.SelectedItems.OfType<ImportProblemasTetelSor>().ToList())
                  row.Decision = decision;
          }
          finally
          {
              _isApplyingBulkDecision = false;
          }

          // One refresh after the whole batch replaces the per-row refreshes the flag suppressed,
          // so rows no longer skipped leave the view together.
          if (_showOnlySkipped)
          {
              _rowsView.Refresh();
              UpdateSelectionSummary();
          }

          // The radio buttons act as one-shot commands, so none stays checked as if it were a
          // lasting mode.
          ResetBulkDecision();
      }

      private void ResetBulkDecision()
      {
          RbBulkSkip.IsChecked = false;
          RbBulkProductOnly.IsChecked = false;
          RbBulkService.IsChecked = false;
      }

      private void UpdateSelectionSummary()
      {
          List<ImportProblemasTetelSor> selectedRows =
              DgProblemProducts.SelectedItems.OfType<ImportProblemasTetelSor>().ToList();
          int selectedCount = selectedRows.Count;
          // The non-skip choices are enabled if at least one selected row allows them, while Skip
          // needs only a non-empty selection. For example, with three rows selected and none
          // allowing it, only Skip stays enabled.
          bool canChooseNonSkipDecision = selectedRows.Any(row => row.CanChooseNonSkipDecision);

          TxtSelectedCount.Text = selectedCount + " tétel kijelölve";
          BulkDecisionPanel.IsEnabled = selectedCount > 0;
          RbBulkProductOnly.IsEnabled = canChooseNonSkipDecision;
          RbBulkService.IsEnabled = canChooseNonSkipDecision;
      }

      private void BtnContinue_Click(object sender, RoutedEventArgs e)
      {
          // Pending cell and row edits are committed, so a decision still being edited in the grid
          // reaches its row before GetDecisions reads it.
          DgProblemProducts.CommitEdit(DataGridEditingUnit.Cell, true);
          DgProblemProducts.CommitEdit(DataGridEditingUnit.Row, true);
          DialogResult = true;
      }
  }
