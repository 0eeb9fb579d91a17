/*
 * Displays a saved delivery note in a user control and prints it, using the same document builder
 * for the screen preview and the printed copy. Betolt must run first: it stores the snapshot in
 * adatok, builds a mail context only when a DataSet is supplied, lays the document out at A4
 * screen size and resets the preview handler. Printing rebuilds the document for the chosen
 * printer's printable area and raises BezarasKerve on success. The PDF, e-mail and history buttons
 * pass the stored mail context on to shared helpers.
 */
using LELTAR.Shared;
using LELTAR_WPF.Levelezes;
using System;
using System.Data;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LELTAR_WPF
{
    /// <summary>
    /// A mentett szállítólevél pontosan azt az A4 dokumentumot mutatja meg,
    /// amelyet a nyomtatás is használ.
    /// </summary>
    public partial class SzallitolevelEloNezet : UserControl
    {
        private readonly A4EloNezetKezelo eloNezetKezelo;
        /// <summary>
        /// Set only by Betolt. Nyomtatas_Click returns without doing anything while this is still
        /// null.
        /// </summary>
        private SzallitolevelMegjelenitesiAdatok adatok;
        /// <summary>
        /// Stays null when the control was loaded without a DataSet. The PDF, e-mail and history
        /// handlers receive it as it is.
        /// </summary>
        private MailDocumentContext? mailContext;

        /// <summary>
        /// Raised by the close button and after a print job is sent. It is not raised when printing
        /// fails.
        /// </summary>
        public event EventHandler? BezarasKerve;

        public SzallitolevelEloNezet()
        {
            InitializeComponent();

            // Created after InitializeComponent, because the named host, area, button, scroller
            // and viewbox elements exist only from that point.
            eloNezetKezelo = new A4EloNezetKezelo(eloNezetHost, eloNezetTerulet,
                muveletGombok, eloNezetGorgeto, dokumentumViewbox);
        }

        internal void Betolt(SzallitolevelMegjelenitesiAdatok ujAdatok)
        {
            Betolt(ujAdatok, null);
        }

        internal void Betolt(SzallitolevelMegjelenitesiAdatok ujAdatok, DataSet? database)
        {
            // A null argument throws before any field changes. The preview and every later print
            // and mail action use this snapshot.
            adatok = MailRevision.Snapshot(ujAdatok ?? throw new ArgumentNullException(nameof(ujAdatok)));
            mailContext = database == null
                ? null
                : MailDocumentContext.Delivery(adatok, database);

            // 793.7 by 1122.5 device-independent units at 96 per inch is 210 by 297 mm, the A4
            // page size.
            dokumentumNezet.Document = SzallitolevelDokumentumKeszito.Keszit(adatok,
                793.7, 1122.5);
            eloNezetKezelo.Alaphelyzet();
        }

        private void Pdf_Click(object sender, RoutedEventArgs e)
        {
            MailWindow.ShowError(Window.GetWindow(this),
                () => SzamlaPdfKimenetKezelo.MegnyitArchivumbol(MailDocumentUi.Required(mailContext)));
        }

        private void Email_Click(object sender, RoutedEventArgs e)
        {
            MailDocumentUi.Compose(Window.GetWindow(this), mailContext);
        }

        private void EmailHistory_Click(object sender, RoutedEventArgs e)
        {
            MailDocumentUi.History(Window.GetWindow(this), mailContext);
        }

        private void Nyomtatas_Click(object sender, RoutedEventArgs e)
        {
            if (adatok == null)
                return;

            try
            {
                // Settings are read again on every click, so a printer chosen in the settings menu
                // applies to the next print.
                NyomtatoBeallitasok nyomtatoBeallitasok = NyomtatoBeallitasTarolo.Betolt();

                // A blank or whitespace-only printer name falls back to the default queue. Both
                // the server and the queue are disposed when the using blocks end.
                using (LocalPrintServer kiszolgalo = new LocalPrintServer())
                using (PrintQueue nyomtato = string.IsNullOrWhiteSpace(
                    nyomtatoBeallitasok.SzallitolevelNyomtato)
                        ? LocalPrintServer.GetDefaultPrintQueue()
                        : kiszolgalo.GetPrintQueue(
                            nyomtatoBeallitasok.SzallitolevelNyomtato))
                {
                    // Orientation and A4 paper are forced on the queue's default ticket, or on a
                    // new ticket if the queue has none.
                    PrintTicket ticket = nyomtato.DefaultPrintTicket
                        ?? new PrintTicket();
                    ticket.PageOrientation = PageOrientation.Portrait;
                    ticket.PageMediaSize = new PageMediaSize(
                        PageMediaSizeName.ISOA4);

                    // The dialog is never shown. It only carries the queue and ticket so that
                    // PrintDocument can send the job directly.
                    PrintDialog dialogus = new PrintDialog
                    {
                        PrintQueue = nyomtato,
                        PrintTicket = ticket
                    };

                    // The document is rebuilt at the printer's printable area rather than reusing
                    // the preview, so the page layout fits the paper.
                    FlowDocument dokumentum = SzallitolevelDokumentumKeszito.Keszit(
                        adatok, dialogus.PrintableAreaWidth,
                        dialogus.PrintableAreaHeight);
                    dialogus.PrintDocument(((IDocumentPaginatorSource)dokumentum)
                        .DocumentPaginator,
                        "Szállítólevél " + adatok.AzonositoFelirat);
                }

                // Runs only after the using blocks have completed without an exception.
                BezarasKerve?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception hiba)
            {
                // Any exception shows this message and leaves the control open, pointing the user
                // to the printer settings menu.
                HangtalanMessageBox.Show(Window.GetWindow(this),
                    "A szállítólevél nem nyomtatható ki:\r\n\r\n"
                    + hiba.Message
                    + "\r\n\r\nA nyomtató a Fájl / Nyomtatók beállítása menüben választható ki.",
                    "Szállítólevél nyomtatása", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Bezaras_Click(object sender, RoutedEventArgs e) =>
            BezarasKerve?.Invoke(this, EventArgs.Empty);
    }
}
