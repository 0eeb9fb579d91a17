/*
 * A window that shows a simplified 80 mm invoice and offers e-mail, e-mail history, PDF and
 * printing on the receipt printer. Printing lays the document out twice, first to find the
 * printable width and then at that width to get the final page height. A static wrapper opens
 * draft invoices through the general invoice viewer.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Printing;
using System.Text.Json;
using System.Data;
using System.Reflection.Metadata;
using LELTAR.Shared;
using LELTAR_WPF.Levelezes;

namespace LELTAR_WPF
{
    public partial class EgyszerusitettSzamlaMegjelenitoWindow : Window
    {
        private readonly SzamlaMegjelenitesiAdatok adatok;
        private readonly MailDocumentContext mailContext;

        internal EgyszerusitettSzamlaMegjelenitoWindow(SzamlaMegjelenitesiAdatok adatok) : this(adatok, null) { }

        internal EgyszerusitettSzamlaMegjelenitoWindow(SzamlaMegjelenitesiAdatok adatok, DataSet database)
        {
            // A snapshot is stored, and the parameter is then pointed at it, so the rest of the
            // constructor and every handler use the same frozen data.
            this.adatok = MailRevision.Snapshot(adatok ?? throw new ArgumentNullException(nameof(adatok)));
            adatok = this.adatok;
            // Without a DataSet there is no mail context, and null is passed on to the mail and
            // PDF helpers.
            mailContext = database == null ? null : MailDocumentContext.Invoice(adatok, database);
            using (FejlesztoiIdomeres.Mer("Számlakép: 80 mm dokumentum és ablak létrehozása"))
            {
                InitializeComponent();
                FejlesztoiIdomeres.FigyelFelulete(this, "Számlakép");
                azonositoText.Text = adatok.AzonositoFelirat;
                dokumentumHost.Content = EgyszerusitettSzamlaDokumentumKeszito.Keszit(adatok);
            }
        }

        /// <summary>
        /// Raised only after the print call returns without an exception.
        /// </summary>
        internal event EventHandler NyomtatasElkuldve;

        private void Email_Click(object sender, RoutedEventArgs e) => MailDocumentUi.Compose(this, mailContext);
        private void EmailHistory_Click(object sender, RoutedEventArgs e)
            => MailDocumentUi.History(this, mailContext);

        private void Pdf_Click(object sender, RoutedEventArgs e)
        {
            // Errors are shown in a message box and not passed on to the caller.
            using (FejlesztoiIdomeres.Mer("Számlakép: 80 mm PDF-készítés"))
                try { SzamlaPdfKimenetKezelo.Keszit(adatok, mailContext); }
                catch (Exception ex) { HangtalanMessageBox.Show(this, "A PDF nem nyitható meg vagy hozható létre:\r\n\r\n" + ex.Message + "\r\n\r\nAz első PDF elkészítéséhez a Windows Microsoft Print to PDF virtuális nyomtatója szükséges.", "Egyszerűsített számla PDF", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Nyomtatas_Click(object sender, RoutedEventArgs e)
        {
            using (FejlesztoiIdomeres.Mer("Számlakép: 80 mm nyomtatás (driver és spooler)"))
                try
                {
                    // Printer settings are loaded on each click, so a printer changed in the
                    // settings takes effect without reopening the window.
                    var beallitasok = NyomtatoBeallitasTarolo.Betolt();
                    EgyszerusitettSzamlaNyomtatoKezelo.Nyomtat(adatok, beallitasok.BlokkNyomtato);
                    NyomtatasElkuldve?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex) { HangtalanMessageBox.Show(this, "A 80 mm-es egyszerűsített számla nem nyomtatható ki:\r\n\r\n" + ex.Message + "\r\n\r\nA blokknyomtató a Beállítások / Nyomtatók menüben választható ki.", "Egyszerűsített számla nyomtatása", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }

    internal static class EgyszerusitettSzamlaNyomtatoKezelo
    {
        internal static void Nyomtat(SzamlaMegjelenitesiAdatok adatok, string nyomtatoNev)
        {
            if (adatok == null) throw new ArgumentNullException(nameof(adatok));
            // A missing printer name stops printing before any print server is opened.
            if (string.IsNullOrWhiteSpace(nyomtatoNev)) throw new InvalidOperationException("Nincs blokknyomtató kiválasztva a Beállítások / Nyomtatók menüben.");
            using (var server = new LocalPrintServer())
            using (var nyomtato = server.GetPrintQueue(nyomtatoNev))
            {
                // The first pass measures the document at its default width to get a height for a
                // preliminary ticket. That ticket is then used to ask for the printable area.
                double magassag = NyugtaDokumentumKeszito.MerEsRendez(EgyszerusitettSzamlaDokumentumKeszito.Keszit(adatok));
                PrintTicket alapJegy = NyugtaNyomtatoKezelo.KeszitNyomtatasiJegyet(nyomtato, magassag);
                double? lapSzelesseg = null;
                // If the capability query fails, the width stays null and is left to the width
                // calculation.
                try { lapSzelesseg = nyomtato.GetPrintCapabilities(alapJegy).PageImageableArea?.ExtentWidth; } catch (PrintSystemException) { }
                double dokumentumSzelesseg = NyugtaDokumentumKeszito.KiszamitBiztonsagosNyomtathatoSzelesseget(lapSzelesseg);
                // The document is rebuilt and measured again at the chosen width, because its
                // height depends on the width. The final ticket uses the new height.
                FrameworkElement dokumentum = EgyszerusitettSzamlaDokumentumKeszito.Keszit(adatok, dokumentumSzelesseg);
                double vegsoMagassag = NyugtaDokumentumKeszito.MerEsRendez(dokumentum, dokumentumSzelesseg);
                PrintTicket nyomtatasiJegy = NyugtaNyomtatoKezelo.KeszitNyomtatasiJegyet(nyomtato, vegsoMagassag);
                var dialog = new PrintDialog { PrintQueue = nyomtato, PrintTicket = nyomtatasiJegy };
                // PrintVisual sends the job straight to the queue set above, without showing the
                // dialog.
                dialog.PrintVisual(dokumentum, "80 mm-es egyszerűsített számla " + adatok.AzonositoFelirat);
            }
        }
    }

    internal static class EgyszerusitettSzamlaTervezetMegjelenitesKezelo
    {
        /// <summary>
        /// Opens drafts through the general invoice viewer, passing the same arguments and the
        /// optional callback.
        /// </summary>
        internal static void Megnyit(Window tulajdonos, DataSet adatbazis, BizonylatListaElem fejlec, Action sikeresAllapotvaltozas = null)
            => SzamlaMegjelenitesKezelo.Megnyit(tulajdonos, adatbazis, fejlec, sikeresAllapotvaltozas);
    }
}
