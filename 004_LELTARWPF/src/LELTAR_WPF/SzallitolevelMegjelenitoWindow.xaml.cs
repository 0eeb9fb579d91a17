/*
 * Shows a read-only preview of a delivery note built from the given display data, with toggles
 * between full-page and wide preview. It prints the same data on landscape A4 to the printer
 * chosen in the saved settings, or to the default printer when none is set. The print layout is
 * built again at the printer's printable size instead of reusing the preview document. The window
 * closes after a successful print; any failure is reported in a message box and the window stays
 * open.
 */
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    public partial class SzallitolevelMegjelenitoWindow : Window
    {
        private readonly A4EloNezetKezelo eloNezetKezelo;
        private readonly SzallitolevelMegjelenitesiAdatok adatok;

        internal SzallitolevelMegjelenitoWindow(SzallitolevelMegjelenitesiAdatok adatok)
        {
            // Null data is rejected before any UI is created, because every later step reads from
            // it.
            this.adatok = adatok ?? throw new ArgumentNullException(nameof(adatok));

            InitializeComponent();

            // Must come after InitializeComponent, since the named preview elements exist only
            // once the XAML has loaded.
            eloNezetKezelo = new A4EloNezetKezelo(
                eloNezetTerulet,
                eloNezetGorgeto,
                dokumentumViewbox,
                teljesLapGomb,
                szelesNezetGomb
            );

            cimText.Text = adatok.KorrekciosSzallitolevel ? "Korrekciós szállítólevél" : "Szállítólevél";
            azonositoText.Text = adatok.AzonositoFelirat;
            allapotText.Text = adatok.AllapotFelirat;

            // Uses the A4 portrait size in 1/96-inch units: 210 mm / 25.4 × 96 ≈ 793.7 and 297 mm
            // / 25.4 × 96 ≈ 1122.5.
            dokumentumNezet.Document = SzallitolevelDokumentumKeszito.Keszit(adatok, 793.7, 1122.5);
        }

        private void Nyomtatas_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                // Settings are reloaded on each click. A blank printer name picks the default
                // queue, and a name that cannot be found throws, which the catch below reports.
                NyomtatoBeallitasok beallitasok =
                    NyomtatoBeallitasTarolo.Betolt();

                using LocalPrintServer localPrintServer =
                    new();

                using PrintQueue printQueue =
                    string.IsNullOrWhiteSpace(
                        beallitasok.SzallitolevelNyomtato)
                        ? LocalPrintServer.GetDefaultPrintQueue()
                        : localPrintServer.GetPrintQueue(
                            beallitasok.SzallitolevelNyomtato);

                // Falls back to a fresh ticket when the queue has none, then forces landscape A4
                // whatever the printer default is.
                PrintTicket printTicket =
                    printQueue.DefaultPrintTicket ??
                    new PrintTicket();

                printTicket.PageOrientation =
                    System.Printing.PageOrientation.Landscape;

                printTicket.PageMediaSize =
                    new PageMediaSize(
                        PageMediaSizeName.ISOA4);

                // The dialog is never shown, so printing goes straight to the chosen queue. The
                // dialog is used only for its printable area and for PrintDocument.
                PrintDialog printDialog =
                    new()
                    {
                        PrintQueue = printQueue,
                        PrintTicket = printTicket
                    };

                // Sized to the printable area that this queue and ticket give, not to the
                // preview's fixed A4 size.
                FlowDocument nyomtatasDokumentum =
                    SzallitolevelDokumentumKeszito.Keszit(
                        adatok,
                        printDialog.PrintableAreaWidth,
                        printDialog.PrintableAreaHeight);

                printDialog.PrintDocument(
                    ((IDocumentPaginatorSource)nyomtatasDokumentum)
                        .DocumentPaginator,
                    "Szállítólevél " + adatok.AzonositoFelirat);

                // Reached only when printing did not throw, so a failed print keeps the window
                // open.
                Close();
            }
            catch (Exception exc)
            {
                HangtalanMessageBox.Show(
                    this,
                    "A szállítólevél nem nyomtatható ki:\r\n\r\n" +
                    exc.Message +
                    "\r\n\r\n" +
                    "A nyomtató a Fájl / Nyomtatók beállítása menüben választható ki.",
                    "Szállítólevél nyomtatása",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    MessageBoxResult.None);
            }
        }

        private void TeljesLap_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Switches the preview between the two zoom modes.
            eloNezetKezelo.TeljesLap();
        }

        private void SzelesNezet_Click(
            object sender,
            RoutedEventArgs e)
        {
            eloNezetKezelo.SzelesNezet();
        }

        private void Bezaras_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Closes without printing.
            Close();
        }
    }
}
