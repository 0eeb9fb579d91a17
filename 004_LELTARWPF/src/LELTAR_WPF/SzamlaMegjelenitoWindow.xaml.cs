/*
 * Shows one invoice as an A4 preview and lets the user print it, open its PDF or use the mail
 * functions. The constructor keeps the result of MailRevision.Snapshot. When a DataSet is given,
 * it also builds a MailDocumentContext, which both the PDF and the mail handlers rely on. Printing
 * works from the stored invoice data alone. The preview document is built once at the fixed A4
 * size, while printing builds a fresh document sized to the chosen printer's printable area. The
 * zoom buttons are forwarded to A4EloNezetKezelo, and a successful print raises NyomtatasElkuldve.
 */
using System;
using System.Data;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LELTAR_WPF.Levelezes;

namespace LELTAR_WPF
{
    // Számlanézet A4 előnézettel, PDF-, e-mail- és nyomtatási műveletekkel.
    public partial class SzamlaMegjelenitoWindow : Window
    {
        /// <summary>
        /// Drives the preview zoom modes; it is built from XAML elements, so it can only be created
        /// after InitializeComponent.
        /// </summary>
        private readonly A4EloNezetKezelo eloNezetKezelo;
        private readonly SzamlaMegjelenitesiAdatok adatok;
        /// <summary>
        /// Null when the window is opened without a DataSet; the mail and PDF handlers then receive
        /// a null context.
        /// </summary>
        private readonly MailDocumentContext mailContext;

        internal SzamlaMegjelenitoWindow(SzamlaMegjelenitesiAdatok adatok)
            : this(adatok, null)
        {
        }

        internal SzamlaMegjelenitoWindow(SzamlaMegjelenitesiAdatok adatok, DataSet database)
        {
            this.adatok = MailRevision.Snapshot(adatok ?? throw new ArgumentNullException(nameof(adatok)));
            // Rebinding the parameter makes the title, the mail context and the preview all use
            // the object held in the field instead of the caller's argument.
            adatok = this.adatok;
            mailContext = database == null ? null : MailDocumentContext.Invoice(adatok, database);
            using (FejlesztoiIdomeres.Mer("Számlakép: A4 dokumentum és ablak létrehozása"))
            {
                InitializeComponent();
                FejlesztoiIdomeres.FigyelFelulete(this, "Számlakép");
                eloNezetKezelo = new A4EloNezetKezelo(
                    eloNezetTerulet,
                    eloNezetGorgeto,
                    dokumentumViewbox,
                    teljesLapGomb,
                    szelesNezetGomb);
                Title = "A4 számla · " + adatok.AzonositoFelirat;
                dokumentumNezet.Document = SzamlaDokumentumKeszito.Keszit(
                    adatok,
                    SzamlaPdfDokumentumKeszito.A4SzelessegDip,
                    SzamlaPdfDokumentumKeszito.A4MagassagDip);
            }
        }

        /// <summary>
        /// Raised only after PrintDocument returns without an exception, never when printing fails.
        /// </summary>
        internal event EventHandler NyomtatasElkuldve;

        private void Email_Click(object sender, RoutedEventArgs e)
        {
            MailDocumentUi.Compose(this, mailContext);
        }

        private void EmailHistory_Click(object sender, RoutedEventArgs e)
        {
            MailDocumentUi.History(this, mailContext);
        }

        private void Pdf_Click(object sender, RoutedEventArgs e)
        {
            using (FejlesztoiIdomeres.Mer("Számlakép: A4 PDF-készítés"))
            {
                try
                {
                    // Any exception from building or opening the PDF is shown in the message box
                    // below instead of escaping the click handler.
                    SzamlaPdfKimenetKezelo.Keszit(adatok, mailContext);
                }
                catch (Exception ex)
                {
                    HangtalanMessageBox.Show(
                        this,
                        "A PDF nem nyitható meg vagy hozható létre:" + Environment.NewLine + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine
                        + "Az első PDF elkészítéséhez a Windows Microsoft Print to PDF virtuális nyomtatója szükséges.",
                        "Számla PDF",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        private void Nyomtatas_Click(object sender, RoutedEventArgs e)
        {
            using (FejlesztoiIdomeres.Mer("Számlakép: A4 nyomtatás (driver és spooler)"))
            {
                try
                {
                    var beallitasok = NyomtatoBeallitasTarolo.Betolt();
                    using (var szerver = new LocalPrintServer())
                    using (var nyomtato = KeresNyomtatot(szerver, beallitasok.SzamlaNyomtato))
                    {
                        // Falls back to an empty ticket when the queue has no default, then forces
                        // portrait A4 whatever the printer's own defaults say.
                        var jegyzek = nyomtato.DefaultPrintTicket ?? new PrintTicket();
                        jegyzek.PageOrientation = PageOrientation.Portrait;
                        jegyzek.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                        // The dialog is never shown. It only carries the queue and ticket and
                        // supplies the printable area, and PrintDocument sends the job straight to
                        // the queue.
                        var dialog = new System.Windows.Controls.PrintDialog();
                        dialog.PrintQueue = nyomtato;
                        dialog.PrintTicket = jegyzek;
                        // Built again at this printer's printable area, so the layout matches the
                        // device rather than the preview's fixed A4 size.
                        var dokumentum = SzamlaDokumentumKeszito.Keszit(adatok, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
                        dialog.PrintDocument(((IDocumentPaginatorSource)dokumentum).DocumentPaginator, "Számla " + adatok.AzonositoFelirat);
                    }

                    NyomtatasElkuldve?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    HangtalanMessageBox.Show(
                        this,
                        "A számla nem nyomtatható ki:" + Environment.NewLine + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine
                        + "A nyomtató a Beállítások / Nyomtatók menüben választható ki.",
                        "Számla nyomtatása",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// A blank or whitespace name selects the system default queue; any other name is looked up
        /// on the local print server, and whatever that lookup throws is shown by Nyomtatas_Click.
        /// </summary>
        private static PrintQueue KeresNyomtatot(LocalPrintServer szerver, string nyomtatoNev)
        {
            return string.IsNullOrWhiteSpace(nyomtatoNev)
                ? LocalPrintServer.GetDefaultPrintQueue()
                : szerver.GetPrintQueue(nyomtatoNev);
        }

        private void TeljesLap_Click(object sender, RoutedEventArgs e)
        {
            eloNezetKezelo.TeljesLap();
        }

        private void SzelesNezet_Click(object sender, RoutedEventArgs e)
        {
            eloNezetKezelo.SzelesNezet();
        }

        private void Bezaras_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
