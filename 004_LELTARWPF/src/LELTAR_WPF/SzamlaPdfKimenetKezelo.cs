/*
 * Builds A4 paginators for invoices and turns them into PDF bytes. SzamlaPdfDokumentumKeszito
 * chooses by output route. On the 80 mm receipt route, the simplified receipt layout is measured
 * and cut into slices placed on A4 FixedPages; on any other route, the flow document is paginated
 * at A4 size. SzamlaPdfKimenetKezelo opens PDFs through the mail context. Its PdfBytes overloads
 * print a paginator to a temporary file through the PDF printer queue, read the file back,
 * validate it and delete it. JavasoltFajlnev derives a file name from an invoice identifier.
 */
using System;
using System.IO;
using System.Printing;
using System.Windows;
using System.Linq;
using System.Windows.Documents;
using System.Media;
using System.Text.Json;
using LELTAR.NAV;
using LELTAR_WPF.Levelezes;

namespace LELTAR_WPF
{
    // A számla A4-es PDF-lapjainak összeállítása. A meglévő dokumentumkészítő változatlanul állítja elő a lapokat.
    internal static class SzamlaPdfDokumentumKeszito
    {
        /// <summary>
        /// A4 is 210 × 297 mm; at 96 DIP per inch that gives 210 / 25.4 × 96 ≈ 793.7 and 297 / 25.4
        /// × 96 ≈ 1122.5. The 34 DIP margin is about 9 mm.
        /// </summary>
        internal const double A4SzelessegDip = 793.7;
        internal const double A4MagassagDip = 1122.5;
        internal const double A4MargoDip = 34;

        internal static DocumentPaginator Keszit(SzamlaMegjelenitesiAdatok adatok)
        {
            if (adatok == null) throw new ArgumentNullException(nameof(adatok));
            // The 80 mm receipt route gets the receipt layout sliced onto A4 pages; every other
            // route uses the flow document.
            return SzamlaKimenetiUtKezelo.Kivalaszt(adatok.SzamlaKategoria) == SzamlaKimenetiUt.Blokk80Mm
                ? KeszitEgyszerusitettA4Paginator(adatok)
                : KeszitNormalA4Paginator(adatok);
        }

        private static DocumentPaginator KeszitNormalA4Paginator(SzamlaMegjelenitesiAdatok adatok)
        {
            var document = SzamlaDokumentumKeszito.Keszit(adatok, A4SzelessegDip, A4MagassagDip);
            var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
            // Setting PageSize makes the paginator break the flow document into A4 pages.
            paginator.PageSize = new Size(A4SzelessegDip, A4MagassagDip);
            return paginator;
        }

        private static DocumentPaginator KeszitEgyszerusitettA4Paginator(SzamlaMegjelenitesiAdatok adatok)
        {
            var papirSzelesseg = NyugtaDokumentumKeszito.PapirSzelessegDip;
            // This first element is built only to measure how tall the whole receipt layout is at
            // paper width.
            var teljesMagassag = NyugtaDokumentumKeszito.MerEsRendez(EgyszerusitettSzamlaDokumentumKeszito.Keszit(adatok, papirSzelesseg), papirSzelesseg);
            const double lapNyomtathatoMagassag = A4MagassagDip - (A4MargoDip * 2);
            // The printable height is 1122.5 − 68 = 1054.5 DIP. A 2500 DIP receipt needs
            // ceiling(2.37) = 3 pages, and a zero height still yields one page.
            var lapokSzama = Math.Max(1, (int)Math.Ceiling(teljesMagassag / lapNyomtathatoMagassag));

            var fixedDocument = new FixedDocument();
            fixedDocument.DocumentPaginator.PageSize = new Size(A4SzelessegDip, A4MagassagDip);
            for (var lapIndex = 0; lapIndex < lapokSzama; lapIndex++)
            {
                var elteres = lapIndex * lapNyomtathatoMagassag;
                // The last slice is shorter: with 2500 DIP, the third page starts at 2109 and its
                // frame is 391 DIP tall.
                var keretMagassag = Math.Min(lapNyomtathatoMagassag, teljesMagassag - elteres);
                // A new element is built for each page, because a WPF element can have only one
                // visual parent and cannot sit in several frames.
                var keszNyugta = EgyszerusitettSzamlaDokumentumKeszito.Keszit(adatok, papirSzelesseg);
                NyugtaDokumentumKeszito.MerEsRendez(keszNyugta, papirSzelesseg);
                var keret = new System.Windows.Controls.Canvas
                {
                    Width = papirSzelesseg,
                    Height = keretMagassag,
                    ClipToBounds = true,
                    Background = System.Windows.Media.Brushes.White
                };
                System.Windows.Controls.Canvas.SetLeft(keszNyugta, 0);
                // Shifting the content up by the offset puts this page's slice at the frame's top;
                // ClipToBounds hides the rest.
                System.Windows.Controls.Canvas.SetTop(keszNyugta, -elteres);
                keret.Children.Add(keszNyugta);
                var page = new FixedPage
                {
                    Width = A4SzelessegDip,
                    Height = A4MagassagDip,
                    Background = System.Windows.Media.Brushes.White
                };
                // Centred horizontally below the top margin; Max keeps paper wider than A4 at the
                // left edge instead of at a negative position.
                FixedPage.SetLeft(keret, Math.Max(0, (A4SzelessegDip - papirSzelesseg) / 2));
                FixedPage.SetTop(keret, A4MargoDip);
                page.Children.Add(keret);
                var pageContent = new PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
                fixedDocument.Pages.Add(pageContent);
            }

            return fixedDocument.DocumentPaginator;
        }
    }

    // PDF-kimenet: a megnyitás a levelezés archívumán keresztül történik, a csatolható PDF-bájtok
    // a Microsoft Print to PDF nyomtatóval készülnek, és ellenőrzés után kerülnek vissza.
    internal static class SzamlaPdfKimenetKezelo
    {
        internal const string PdfNyomtatoNev = "Microsoft Print to PDF";

        internal static void Keszit(SzamlaMegjelenitesiAdatok adatok)
        {
            Keszit(adatok, null);
        }

        internal static void Keszit(SzamlaMegjelenitesiAdatok adatok, MailDocumentContext context)
        {
            ArgumentNullException.ThrowIfNull(adatok);
            MegnyitArchivumbol(MailDocumentUi.Required(context));
        }

        internal static void MegnyitArchivumbol(MailDocumentContext context)
        {
            context.OpenPdf();
        }

        /// <summary>
        /// The last Export argument is true only for the A4 output route.
        /// </summary>
        internal static byte[] PdfBytes(SzamlaMegjelenitesiAdatok adatok)
        {
            return Export(
                SzamlaPdfDokumentumKeszito.Keszit(adatok),
                "Számla PDF " + adatok.AzonositoFelirat,
                SzamlaKimenetiUtKezelo.Kivalaszt(adatok.SzamlaKategoria) == SzamlaKimenetiUt.A4);
        }

        internal static byte[] PdfBytes(SzallitolevelMegjelenitesiAdatok adatok)
        {
            return Export(
                ((IDocumentPaginatorSource)SzallitolevelDokumentumKeszito.Keszit(
                    adatok,
                    SzamlaPdfDokumentumKeszito.A4SzelessegDip,
                    SzamlaPdfDokumentumKeszito.A4MagassagDip)).DocumentPaginator,
                "Szállítólevél PDF " + adatok.AzonositoFelirat);
        }

        private static byte[] Export(DocumentPaginator paginator, string name,
            bool teljesBetukeszlet = false)
        {
            // A GUID in N format gives each call its own temporary file.
            var kimenet = Path.Combine(
                Path.GetTempPath(),
                "LELTAR-mail-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                // The queue is looked up by name. If the lookup or the export fails, the exception
                // reaches the caller, and the finally block still removes the file.
                using (var szerver = new LocalPrintServer())
                using (var pdf = szerver.GetPrintQueue(PdfNyomtatoNev))
                {
                    var jegyzek = pdf.DefaultPrintTicket ?? new PrintTicket();
                    jegyzek.PageOrientation = PageOrientation.Portrait;
                    jegyzek.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                    XpsPdfFajlKeszito.Keszit(
                        paginator,
                        pdf,
                        jegyzek,
                        kimenet,
                        name,
                        teljesBetukeszlet);
                    // The bytes are read before the finally block deletes the file; if
                    // MailValidation.Pdf throws, no bytes are returned.
                    var bytes = File.ReadAllBytes(kimenet);
                    MailValidation.Pdf(bytes);
                    return bytes;
                }
            }
            finally
            {
                if (File.Exists(kimenet))
                    File.Delete(kimenet);
            }
        }

        // Az azonosítóból Windows-fájlnévként használható, .pdf végű nevet képez.
        internal static string JavasoltFajlnev(string azonosito)
        {
            var alap = string.IsNullOrWhiteSpace(azonosito) ? "Szamla" : azonosito.Trim();
            // Slashes become hyphens before the general pass, which would otherwise turn them into
            // underscores; for example, "SZ/15." ends up as "SZ-15.pdf".
            alap = alap.Replace('/', '-').Replace('\\', '-');
            foreach (var tiltott in Path.GetInvalidFileNameChars())
                alap = alap.Replace(tiltott, '_');
            // Trailing dots and spaces are dropped; a name made only of them falls back to
            // "Szamla".
            alap = alap.Trim().TrimEnd('.', ' ');
            if (string.IsNullOrWhiteSpace(alap))
                alap = "Szamla";
            // The check ignores case, so a name already ending in ".PDF" gets no second extension.
            return alap.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? alap : alap + ".pdf";
        }
    }
}
