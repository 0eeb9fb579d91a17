/*
 * Shows the product table's category options in an editable grid, built with the previously
 * selected service category keys passed in, and lets the user mark which categories are services.
 * When the dialog closes with a true result, the caller reads the marked keys back as a set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;

namespace LELTAR.Import;

public partial class KategoriaMinositoWindow : Window
{
    private readonly List<ImportKategoriaOpcio> _rows;

    internal KategoriaMinositoWindow(DataTable productTable, IEnumerable<string> selectedServiceCategoryKeys)
    {
        InitializeComponent();
        _rows = ImportKategoriaMinosites.GetCategoryOptions(productTable, selectedServiceCategoryKeys);
        DgCategories.ItemsSource = _rows;
    }

    internal HashSet<string> GetSelectedServiceCategoryKeys()
    {
        // The set ignores case, so keys that differ only in letter case count as one.
        return new HashSet<string>(
            _rows.Where(row => row.IsService).Select(row => row.CategoryKey),
            StringComparer.OrdinalIgnoreCase);
    }

    private void BtnContinue_Click(object sender, RoutedEventArgs e)
    {
        // Committing the open cell and then its row writes a pending checkbox edit into the bound
        // rows, so it is not lost when the dialog closes.
        DgCategories.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        DgCategories.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        DialogResult = true;
    }
}
