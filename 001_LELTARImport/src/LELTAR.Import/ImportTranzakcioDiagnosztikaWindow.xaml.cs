/*
 * A dialog that shows barcode and product-matching counts from an import transaction diagnostic,
 * along with a grid of its problems. The allowContinue flag switches the window between a
 * continue/cancel choice, which returns a DialogResult, and a close-only view.
 */
using System.Windows;

namespace LELTAR.Import;

public partial class ImportTranzakcioDiagnosztikaWindow : Window
{
    private readonly bool _allowContinue;

    internal ImportTranzakcioDiagnosztikaWindow(ImportTranzakcioDiagnosztikaEredmeny diagnostics, bool allowContinue)
    {
        InitializeComponent();
        // A null diagnostic is replaced by an empty result, so the counters below still get filled
        // in.
        diagnostics ??= new ImportTranzakcioDiagnosztikaEredmeny();
        _allowContinue = allowContinue;

        TxtBarcodeRowCount.Text = diagnostics.TransactionRowsWithBarcodeCount.ToString();
        TxtNoProductMatchCount.Text = diagnostics.RowsWithoutProductMatchCount.ToString();
        TxtMultipleProductMatchCount.Text = diagnostics.RowsWithMultipleProductMatchesCount.ToString();
        TxtNewBarcodeCount.Text = diagnostics.NewBarcodeCandidateCount.ToString();
        TxtLinkableBarcodeCount.Text = diagnostics.LinkableNewBarcodeCount.ToString();
        // This single counter adds ambiguous new barcodes and conflicts with existing barcodes
        // together.
        TxtBarcodeProblemCount.Text = (diagnostics.AmbiguousNewBarcodeCount + diagnostics.ExistingBarcodeConflictCount).ToString();
        ProblemsGrid.ItemsSource = diagnostics.Problems;
        TxtNoProblems.Visibility = diagnostics.HasProblems ? Visibility.Collapsed : Visibility.Visible;
        BtnContinue.Visibility = allowContinue ? Visibility.Visible : Visibility.Collapsed;
        BtnCancel.Content = allowContinue ? "Mégse" : "Bezárás";
    }

    private void BtnContinue_Click(object sender, RoutedEventArgs e)
    {
        // In close-only mode no DialogResult is set, and the window is just closed.
        if (!_allowContinue)
        {
            Close();
            return;
        }

        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to false closes the window and reports the cancel to the caller.
        // Close-only mode just closes it.
        if (_allowContinue)
        {
            DialogResult = false;
        }
        else
        {
            Close();
        }
    }
}
