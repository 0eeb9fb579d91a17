/*
 * Builds an 80 mm receipt image, shows it in a window, prints it on the receipt printer chosen in
 * the settings, and saves the resulting document and print states.
 * NyugtaTervezetMegjelenitesKezelo.Megnyit loads the receipt data, saves the draft-produced state,
 * then opens NyugtaMegjelenitoWindow modally. That window's print button calls
 * NyugtaNyomtatoKezelo.Nyomtat and raises NyomtatasElkuldve, which saves the print-sent state.
 * Nyomtat instead prints without a window. Every state change goes through
 * BeallitNyugtaKimenetiAllapotot, which snapshots the data row and header, rolls both back if
 * saving fails, and then runs the caller's refresh callback.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace LELTAR_WPF
{
    /// <summary>
    /// Display data for one receipt. KorrekciosBizonylat is true whenever KorrekcioTipus holds any
    /// non-whitespace text.
    /// </summary>
    internal sealed class NyugtaMegjelenitesiAdatok
    {
        public int NyugtaId { get; set; }
        public string Bizonylatszam { get; set; } = "";
        public DateTime Datum { get; set; }
        public string FizetesiModFelirat { get; set; } = "";
        public string FizetesiMod { get; set; } = "";
        public decimal BruttoVegosszeg { get; set; }
        public decimal? KorabbanFizetettOsszeg { get; set; }
        public decimal FizetendoOsszeg { get; set; }
        public List<BizonylatTetelElem> Tetelek { get; } = new List<BizonylatTetelElem>();
        public string KorrekcioTipus { get; set; } = "";
        public DateTime? EredetiBizonylatKelte { get; set; }
        public string EredetiBizonylatFelirat { get; set; } = "";
        public string KorrekcioOk { get; set; } = "";
        public int KorrekcioSorszam { get; set; }
        public decimal? KorrekcioTeljesBrutto { get; set; }
        public decimal? KorrekcioKorabbanFizetett { get; set; }
        public bool KorrekciosBizonylat => !string.IsNullOrWhiteSpace(KorrekcioTipus);
        public string ModositoNyugtaCim { get; set; }

        public string DokumentumCim
        {
            get
            {
                // Matching is exact and case-sensitive. For "modositas", a null ModositoNyugtaCim
                // falls back to the fixed title. Any other correction type still gets the plain
                // "NYUGTA" title.
                if (KorrekcioTipus == "modositas") return ModositoNyugtaCim ?? "MÓDOSÍTÓ NYUGTAKÉP";
                if (KorrekcioTipus == "ervenytelenites") return "ÉRVÉNYTELENÍTŐ NYUGTAKÉP (SZTORNÓ)";
                return "NYUGTA";
            }
        }

        /// <summary>
        /// For example, an empty Bizonylatszam with NyugtaId 42 gives "NYUGTA-42".
        /// </summary>
        public string AzonositoFelirat => !string.IsNullOrWhiteSpace(Bizonylatszam) ? Bizonylatszam : "NYUGTA-" + NyugtaId;
        public string KibocsatoNev { get; set; } = "";
        public string KibocsatoCim { get; set; } = "";
        public string KibocsatoAdoszam { get; set; } = "";
        public string KibocsatoKapcsolat { get; set; } = "";
        public string Figyelmeztetes { get; set; } = "";
    }

    /// <summary>
    /// A 80 mm-es nyugtakép képernyőn és nyomtatásra készülő állandó dokumentuma.
    /// </summary>
    public partial class NyugtaMegjelenitoWindow : Window
    {
        private readonly NyugtaMegjelenitesiAdatok adatok;
        /// <summary>
        /// Raised only when Nyomtat returns without an exception, so each successful print click
        /// raises it once.
        /// </summary>
        internal event EventHandler NyomtatasElkuldve;

        internal NyugtaMegjelenitoWindow(NyugtaMegjelenitesiAdatok adatok)
        {
            this.adatok = adatok ?? throw new ArgumentNullException(nameof(adatok));
            InitializeComponent();
            azonositoText.Text = adatok.AzonositoFelirat;
            // The screen copy is built without a width argument. Printing builds its own copies,
            // so this visual is never sent to the printer.
            dokumentumHost.Content = NyugtaDokumentumKeszito.Keszit(adatok);
        }

        private void Nyomtatas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var beallitasok = NyomtatoBeallitasTarolo.Betolt();
                // Settings are reloaded on each click, so a printer changed in the settings is
                // used without reopening the window. Any failure, such as no printer being
                // selected, shows the error, and the event is not raised.
                NyugtaNyomtatoKezelo.Nyomtat(adatok, beallitasok.BlokkNyomtato);
                NyomtatasElkuldve?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(
                    this,
                    "A 80 mm-es nyugtakép nem nyomtatható ki:\r\n\r\n" + ex.Message + "\r\n\r\nA blokknyomtató a Beállítások / Nyomtatók menüben választható ki.",
                    "Nyugtakép nyomtatása",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Bezaras_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    internal static class NyugtaNyomtatoKezelo
    {
        internal static void Nyomtat(NyugtaMegjelenitesiAdatok adatok, string nyomtatoNev)
        {
            if (adatok == null) throw new ArgumentNullException(nameof(adatok));
            if (string.IsNullOrWhiteSpace(nyomtatoNev))
                throw new InvalidOperationException("Nincs blokknyomtató kiválasztva a Beállítások / Nyomtatók menüben.");

            // GetPrintQueue throws for an unknown printer name, and that exception reaches the
            // caller's error message box.
            using (var nyomtatoKiszolgalo = new LocalPrintServer())
            using (var nyomtato = nyomtatoKiszolgalo.GetPrintQueue(nyomtatoNev))
            {
                // First pass: the document is measured at its default width only to get a page
                // height for a provisional ticket, because imageable-area capabilities are queried
                // for a specific ticket.
                double kezdetiMagassag = NyugtaDokumentumKeszito.MerEsRendez(NyugtaDokumentumKeszito.Keszit(adatok));
                var kezdetiJegy = KeszitNyomtatasiJegyet(nyomtato, kezdetiMagassag);
                double? nyomtatoSzelesseg = null;
                try
                {
                    // The width stays null if the driver reports no imageable area or throws
                    // PrintSystemException. KiszamitBiztonsagosNyomtathatoSzelesseget receives
                    // that null.
                    nyomtatoSzelesseg = nyomtato.GetPrintCapabilities(kezdetiJegy).PageImageableArea?.ExtentWidth;
                }
                catch (PrintSystemException)
                {
                }

                double biztonsagosSzelesseg = NyugtaDokumentumKeszito.KiszamitBiztonsagosNyomtathatoSzelesseget(nyomtatoSzelesseg);
                // Second pass: the document is rebuilt and re-measured at the computed width,
                // because a different width can rewrap text and change the height that the final
                // ticket uses.
                var dokumentum = NyugtaDokumentumKeszito.Keszit(adatok, biztonsagosSzelesseg);
                double magassagDip = NyugtaDokumentumKeszito.MerEsRendez(dokumentum, biztonsagosSzelesseg);
                var jegy = KeszitNyomtatasiJegyet(nyomtato, magassagDip);
                var nyomtatasiParancs = new PrintDialog
                {
                    PrintQueue = nyomtato,
                    PrintTicket = jegy
                };
                // The ticket's page is the paper width times the measured height, so the whole
                // receipt goes out as one page.
                nyomtatasiParancs.PrintVisual(dokumentum, "80 mm-es nyugtakép " + adatok.AzonositoFelirat);
            }
        }

        internal static PrintTicket KeszitNyomtatasiJegyet(PrintQueue nyomtato, double oldalMagassagDip)
        {
            if (nyomtato == null) throw new ArgumentNullException(nameof(nyomtato));
            // The NaN check is needed because NaN <= 0 is false; zero and negative heights are
            // also rejected.
            if (oldalMagassagDip <= 0 || double.IsNaN(oldalMagassagDip)) throw new ArgumentOutOfRangeException(nameof(oldalMagassagDip));

            var alapjegy = nyomtato.DefaultPrintTicket ?? new PrintTicket();
            var kivant = new PrintTicket
            {
                PageOrientation = PageOrientation.Portrait,
                PageMediaSize = new PageMediaSize(
                    NyugtaDokumentumKeszito.PapirSzelessegDip,
                    oldalMagassagDip)
            };
            // The printer's defaults are merged with the requested portrait orientation and size.
            // The driver may adjust the size, and if validation returns no ticket, the unvalidated
            // request is used.
            return nyomtato.MergeAndValidatePrintTicket(alapjegy, kivant).ValidatedPrintTicket ?? kivant;
        }
    }

    internal static class NyugtaTervezetMegjelenitesKezelo
    {
        internal static void Megnyit(
            Window tulajdonos,
            System.Data.DataSet adatbazis,
            BizonylatListaElem fejlec,
            Action sikeresAllapotvaltozas = null)
        {
            // Headers that are not receipts are ignored silently; the type key must equal "nyugta"
            // exactly.
            if (fejlec == null || !string.Equals(fejlec.TipusKulcs, "nyugta", StringComparison.Ordinal)) return;

            try
            {
                var reszletek = BizonylatMegjelenitoKezelo.KeszitReszleteket(adatbazis, fejlec);
                var megjelenitesiAdatok = NyugtaMegjelenitesiAdatKeszito.Keszit(adatbazis, fejlec, reszletek);
                var ablak = new NyugtaMegjelenitoWindow(megjelenitesiAdatok) { Owner = tulajdonos };
                // The draft state is saved before the window opens, leaving the print state
                // unchanged (null). If this save fails, the catch below shows the error and the
                // window never opens.
                BeallitNyugtaKimenetiAllapotot(tulajdonos, adatbazis, fejlec, sor =>
                {
                    LELTAR.Shared.BizonylatKimenetiAllapotKezelo.BeallitNyugtaTervezetEloallitva(sor);
                }, "tervezet_eloallitva", null, sikeresAllapotvaltozas);
                // The handler captures ablak, so any warning from saving the print state is owned
                // by the receipt window.
                ablak.NyomtatasElkuldve += (kuldo, esemeny) =>
                    NyomtatasAllapotMentese(ablak, adatbazis, fejlec, sikeresAllapotvaltozas);

                // A nyugtaablak modálisként érkeznek, ezért a főablak saját felső gombsorát előzetesen le kell venni.
                (tulajdonos as MainWindow)?.KilepMunkalapNezetbolNyomtatasElott();
                // Blocks until the window closes; repeated print clicks save the print-sent state
                // again each time.
                ablak.ShowDialog();
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(
                    tulajdonos,
                    "A 80 mm-es nyugtakép nem készíthető el:\r\n\r\n" + ex.Message,
                    "80 mm-es nyugtakép",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Prints without showing the window. Returns false for non-receipt headers or a failed
        /// print; once the print is sent it returns true, even if saving the state then fails.
        /// </summary>
        internal static bool Nyomtat(
            Window tulajdonos,
            System.Data.DataSet adatbazis,
            BizonylatListaElem fejlec,
            Action sikeresAllapotvaltozas = null)
        {
            if (fejlec == null || !string.Equals(fejlec.TipusKulcs, "nyugta", StringComparison.Ordinal)) return false;
            try
            {
                var reszletek = BizonylatMegjelenitoKezelo.KeszitReszleteket(adatbazis, fejlec);
                var megjelenitesiAdatok = NyugtaMegjelenitesiAdatKeszito.Keszit(adatbazis, fejlec, reszletek);
                var beallitasok = NyomtatoBeallitasTarolo.Betolt();
                NyugtaNyomtatoKezelo.Nyomtat(megjelenitesiAdatok, beallitasok.BlokkNyomtato);
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(
                    tulajdonos,
                    "A nyugta nem nyomtatható ki:\r\n\r\n" + ex.Message + "\r\n\r\nA blokknyomtató a Beállítások / Nyomtatók menüben választható ki.",
                    "Nyugta nyomtatása",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            // Kept outside the try so that a state-saving failure is not reported as a print
            // failure; NyomtatasAllapotMentese shows its own warning.
            NyomtatasAllapotMentese(tulajdonos, adatbazis, fejlec, sikeresAllapotvaltozas);
            return true;
        }

        private static void NyomtatasAllapotMentese(Window tulajdonos, System.Data.DataSet adatbazis, BizonylatListaElem fejlec, Action sikeresAllapotvaltozas)
        {
            try
            {
                BeallitNyugtaKimenetiAllapotot(tulajdonos, adatbazis, fejlec, sor =>
                {
                    LELTAR.Shared.BizonylatKimenetiAllapotKezelo.BeallitNyugtaProbanyomtatastElkuldve(sor);
                }, null, "proba_elkuldve", sikeresAllapotvaltozas);
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(
                    tulajdonos,
                    "A nyomtatási feladatot a program elküldte, de az állapot adatbázisba mentése nem sikerült:\r\n\r\n" + ex.Message,
                    "Nyugtakép nyomtatási állapota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Finds the "nyugtak" row by primary key using fejlec.Azonosito and applies
        /// allapotBeallitas. It mirrors the non-null state strings into the header, then saves. A
        /// null dokumentumAllapot or nyomtatasiAllapot leaves that header field unchanged.
        /// </summary>
        private static void BeallitNyugtaKimenetiAllapotot(
            Window tulajdonos,
            System.Data.DataSet adatbazis,
            BizonylatListaElem fejlec,
            Action<System.Data.DataRow> allapotBeallitas,
            string dokumentumAllapot,
            string nyomtatasiAllapot,
            Action sikeresAllapotvaltozas)
        {
            var tabla = adatbazis?.Tables["nyugtak"] ?? throw new InvalidOperationException("A nyugták táblája nem érhető el.");
            var sor = tabla.Rows.Find(fejlec.Azonosito) ?? throw new InvalidOperationException("A kiválasztott nyugta már nem található.");
            // The snapshot is taken before any change, so a rollback returns the row to its exact
            // earlier values.
            var korabbiAllapot = LELTAR.Shared.DataRowAllapotKezelo.Rogzit(sor);
            string korabbiDokumentumAllapot = fejlec.DokumentumAllapot;
            string korabbiNyomtatasiAllapot = fejlec.NyomtatasiAllapot;
            try
            {
                allapotBeallitas(sor);
                if (dokumentumAllapot != null) fejlec.DokumentumAllapot = dokumentumAllapot;
                if (nyomtatasiAllapot != null) fejlec.NyomtatasiAllapot = nyomtatasiAllapot;
                SqliteAdatbazisService.MentNyugtaKimenetiAllapototAtomikusan(adatbazis, null);
            }
            catch
            {
                // Both the row and the header are restored before rethrowing, so the in-memory
                // state matches what the database still holds.
                LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(korabbiAllapot);
                fejlec.DokumentumAllapot = korabbiDokumentumAllapot;
                fejlec.NyomtatasiAllapot = korabbiNyomtatasiAllapot;
                throw;
            }

            try
            {
                // Runs only after a successful save. A failure here only warns, because the state
                // is already stored.
                sikeresAllapotvaltozas?.Invoke();
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(
                    tulajdonos,
                    "Az állapot mentése sikerült, de a kijelzés frissítése nem sikerült:\r\n\r\n" + ex.Message,
                    "Bizonylati állapot megjelenítése",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
