/*
 * Lets the user decide, for each partner, whether it counts as a supplier, with the partner's
 * positive and negative movement counts shown beside it. The constructor turns the partner
 * statistics into editable rows and binds them to the grid. The accept button commits pending grid
 * edits and closes the dialog, after which GetDecisions reads the choices back.
 */
using System.Collections.Generic;
using System.Windows;

namespace LELTAR.Import;

public partial class BeszerzesiForrasDontoWindow : Window
{
    private readonly List<PartnerDecisionRow> _rows;

    internal BeszerzesiForrasDontoWindow(IEnumerable<ImportAdatbazisEpito.PartnerMovementDirectionStats> partners)
    {
        InitializeComponent();
        // A null partner sequence gives an empty grid. Every row starts marked as a supplier, so
        // accepting without changes keeps all partners as suppliers.
        _rows = (partners ?? Enumerable.Empty<ImportAdatbazisEpito.PartnerMovementDirectionStats>())
            .Select(stats => new PartnerDecisionRow
            {
                PartnerName = stats.PartnerName,
                PositiveCount = stats.PositiveCount,
                NegativeCount = stats.NegativeCount,
                IsSupplier = true
            })
            .ToList();
        DgPartners.ItemsSource = _rows;
    }

    internal Dictionary<string, bool> GetDecisions()
    {
        // Keys compare ignoring case, so two partner names that differ only in case would make
        // ToDictionary throw.
        return _rows.ToDictionary(
            row => row.PartnerName,
            row => row.IsSupplier,
            StringComparer.OrdinalIgnoreCase);
    }

    private sealed class PartnerDecisionRow
    {
        public string PartnerName { get; set; }
        public int PositiveCount { get; set; }
        public int NegativeCount { get; set; }
        public bool IsSupplier { get; set; }
    }

    private void BtnAccept_Click(object sender, RoutedEventArgs e)
    {
        // The cell is committed first, then the row, so that a checkbox still in edit mode is
        // written into IsSupplier before the caller reads GetDecisions. Setting DialogResult then
        // closes the dialog.
        DgPartners.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        DgPartners.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        DialogResult = true;
    }
}
