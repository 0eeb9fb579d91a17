/*
 * Dialog code-behind that runs the price analysis for a product table and shows each of the three
 * groups in its own grid, with the item count in the tab header. Each group has a rounding button
 * that writes the rounded prices into the group's source rows, then disables itself and refreshes
 * that grid. The two closing buttons set DialogResult, which closes a window opened with
 * ShowDialog. ElemzettArakSzama gives the caller the total number of flagged prices.
 */
using System.Data;

namespace LELTAR.Import
{
    public partial class ImportEladasiArElemzesWindow
    {
        private readonly ImportEladasiArElemzesEredmeny _eredmeny;

        internal ImportEladasiArElemzesWindow(DataTable? productTable)
        {
            InitializeComponent();
            _eredmeny = ImportEladasiArElemzes.Elemez(productTable);

            harmadik00Vagy99Racs.ItemsSource = _eredmeny.HarmadikNemNulla00Vagy99;
            harmadikMasRacs.ItemsSource = _eredmeny.HarmadikNemNullaMas;
            ketTizedesRacs.ItemsSource = _eredmeny.KetTizedesNem00;

            harmadik00Vagy99Tab.Header = $"3. tizedestől nem nulla; első kettő 00/99 ({_eredmeny.HarmadikNemNulla00Vagy99.Count})";
            harmadikMasTab.Header = $"3. tizedestől nem nulla; első kettő más ({_eredmeny.HarmadikNemNullaMas.Count})";
            ketTizedesTab.Header = $"3. tizedestől nulla; első kettő nem 00 ({_eredmeny.KetTizedesNem00.Count})";
            // Buttons start disabled for empty groups.
            harmadik00Vagy99KerekitGomb.IsEnabled = _eredmeny.HarmadikNemNulla00Vagy99.Count > 0;
            harmadikMasKerekitGomb.IsEnabled = _eredmeny.HarmadikNemNullaMas.Count > 0;
            ketTizedesKerekitGomb.IsEnabled = _eredmeny.KetTizedesNem00.Count > 0;
        }

        internal int ElemzettArakSzama => _eredmeny.OsszesDarab;

        private void Harmadik00Vagy99Kerekit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ImportEladasiArElemzes.AlkalmazKerekitest(_eredmeny.HarmadikNemNulla00Vagy99);
            // Disabling the button means a group is rounded at most once while the dialog is open.
            harmadik00Vagy99KerekitGomb.IsEnabled = false;
            harmadik00Vagy99Racs.Items.Refresh();
        }

        private void HarmadikMasKerekit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Rounding writes straight into the product table's rows, so it takes effect before
            // either closing button is pressed.
            ImportEladasiArElemzes.AlkalmazKerekitest(_eredmeny.HarmadikNemNullaMas);
            harmadikMasKerekitGomb.IsEnabled = false;
            harmadikMasRacs.Items.Refresh();
        }

        private void KetTizedesKerekit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ImportEladasiArElemzes.AlkalmazKerekitest(_eredmeny.KetTizedesNem00);
            ketTizedesKerekitGomb.IsEnabled = false;
            ketTizedesRacs.Items.Refresh();
        }

        private void Folytatas_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Megse_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Cancelling does not undo rounding already written into the source rows.
            DialogResult = false;
        }
    }
}
