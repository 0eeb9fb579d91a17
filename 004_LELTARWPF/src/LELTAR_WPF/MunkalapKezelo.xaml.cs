/*
 * Keeps the worksheet tabs in munkalapok for bevételezés documents. It opens or reuses a tab for
 * given BevetelezesiMunkalapAdatok, closes it, sets it aside, and turns a reopened closed
 * bevételezés back into its read-only LezartBevetelezes view. Before most of these steps, the open
 * row editors of the current tab are committed through ElfogadAktivMunkalapSzerkesztest, and a
 * false result stops the step. Saving goes through event callbacks such as
 * BevetelezesRogziteseKerve and BevetelezesFelreteteleKerve: a missing handler or a non-true
 * result leaves the tab open. KeszitAktualisNezetVisszaallitast takes a snapshot of the visible
 * view for a later restore, and the Ker…Megnyitast methods publish a return target only while an
 * open request runs.
 */
using ExcelDataReader;
using HtmlAgilityPack;
using LELTAR;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Szamlazas;
using MailKit.Net.Smtp;
using MimeKit;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Xml.Linq;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Non-null only while KerBevetelezesMegnyitast or KerSzallitolevelMegnyitast is invoking
        /// its event; handlers read it through AktualisMegnyitasiVisszateresiCel.
        /// </summary>
        private AlnezetVisszateresiCel? aktualisMegnyitasiVisszateresiCel;
        /// <summary>
        /// Non-null while a standalone subview is shown instead of a worksheet;
        /// ElfogadAktivMunkalapSzerkesztest then has nothing to commit, and
        /// KeszitAktualisNezetVisszaallitast counts it as a non-worksheet view.
        /// </summary>
        private AlnezetVisszateresiCel? aktivOnalloAlnezetVisszateresiCel;
        /// <summary>
        /// While this flag or any of the list flags below is set, ElfogadAktivMunkalapSzerkesztest
        /// returns true without committing anything.
        /// </summary>
        private bool kulsoNezetLatszik;
        private bool vonalkodosBevetelezesiFelvitel;
        private bool bevetelezesListaLatszik;
        private bool bevetelezesFelretettListaAktiv;
        private DataGrid? aktivBevetelezesRacs;
        private DataGrid? aktivExcelBevetelezesForrasRacs;
        private DataGrid? aktivExcelBevetelezesTorzsRacs;
        private Action? frissitBevetelezesJavitasGomb;
        private const string BevetelezesSorReszletHelyTag = "BevetelezesSorSzerkeszto.Hely";
        private LeltarDataGridStilusTarolo? munkalapStilusTarolo;
        private LeltarDataGridStilusGyujtemeny? munkalapStilusGyujtemeny;
        private LeltarDataGridStilusBeallitasok? alkalmazottMunkalapStilus;
        private LeltarDataGridStilusBeallitasok? szerkesztettMunkalapStilus;
        private string? munkalapStilusBetoltesiHiba;
        private bool munkalapStilusBetoltesiHibaMegjelent;
        private bool stilusValasztasFrissul;
        private Button? aktivSzinMinta;
        private Button? lenyomottStilusSzinMinta;
        private Popup? mozgatottLebegoPopup;
        private UIElement? mozgatasiFogantyu;
        private Point mozgatasiKezdoPont;
        private Point mozgatasiKezdoPanelPozicio;
        private bool stilusPanelPozicioBeallitva;
        private bool stilusPanelMagassagKezzelBeallitva;
        private bool argbPanelPozicioBeallitva;
        private Window? stilusPanelekTulajdonosAblaka;
        private bool stilusPanelekDeaktivalasMiattRejtve;
        private bool stilusSzerkesztoVisszanyitando;
        private bool argbSzinValasztoVisszanyitando;
        private Action? frissitAktivPartnerFejlec;
        private SorSzerkesztoAdorner? _aktivTetelGyorsFelviteliAdorner;
        private Action? frissitEladasKeszletPanelt;
        private bool eladasKeszletMentesFolyamatban;
        private DataGrid? aktivEladasRacs;
        private RadioButton? eladasKeszpenzValasztasGomb;
        private StackPanel? eladasMasodikValasztasSor;
        private StackPanel? eladasHarmadikValasztasSor;
        private StackPanel? eladasNegyedikValasztasSor;
        private Button? eladasNyugtaLezarasGomb;
        private Button? eladasNyugtaNyomtatassalLezarasGomb;
        private Button? eladasSzallitolevelFelreteszGomb;
        private Button? eladasSzamlaLezarasGomb;
        private TextBlock? kozvetlenBankkartyasFizetendoFelirat;
        private TextBlock? kozvetlenKeszpenzesFizetendoFelirat;
        private TextBlock? szallitolevelTeljesOsszegFelirat;
        private Border? szallitolevelOsszegKeret;
        private TextBlock? szallitolevelMostFelvittOsszegFelirat;
        private TextBlock? szallitolevelFizetettKulonbozetFelirat;
        private TextBlock? szallitolevelRendezendoFelirat;
        private TextBox? altalanosKedvezmenyMezo;
        private Func<bool>? elfogadAltalanosKedvezmenyBevitelt;
        private (DataRow, decimal, decimal)? szerkesztettEladasOsszeg;
        private bool ervenytelenEladasOsszegBevitel;
        private DataRow? szerkesztettEladasSor;
        private decimal? szerkesztettEladasMennyiseg;
        internal const string EladasAfaMegjeleniteseOszlopNev = "AfaMegjelenites";
        private const double EladasMuveletGombKoz = 10d;
        private const string EladasSorReszletHelyTag = "EladasSorSzerkeszto.Hely";
        private EladasSorReszletSzerkesztoAllapot? _aktivEladasSorReszletSzerkeszto;
        private Border? excelTermekKeresoPanel;
        private LebegoPanelKezelo? excelTermekKeresoElrendezes;
        private DataGrid? excelTermekKeresoRacs;
        private DataGrid? excelTermekKeresoExcelRacs;
        private DataView? excelTermekKeresoView;
        private TextBox? excelTermekKeresoMezo;
        private ComboBox? excelTermekKeresoKategoria;
        private string? excelTermekKeresoVonalkod;
        private bool excelTermekVonalkodBeirasa;
        private TextBlock? excelTermekKeresoKeresesCimke;
        private bool excelTermekKategoriakFrissulnek;
        private TablaKeresoOszlopKezelo? excelTermekKeresoOszlop;
        private TextBlock? excelTermekKeresoSorCimke;
        private MunkalapAllapot? excelTermekKeresoMunkalap;
        private ExcelBevetelezesImportAllapot? excelTermekKeresoAllapot;
        private ExcelBevetelezesSorModel? excelTermekKeresoSor;
        private Border? excelUjTermekKartya;
        private TextBox? excelUjTermekNev;
        private TextBox? excelUjTermekCikkszam;
        private TextBox? excelUjTermekVonalkod;
        private TextBox? excelUjTermekEladasiAr;
        private ComboBox? excelUjTermekAfa;
        private CheckBox? excelUjTermekFad;
        private ComboBox? excelUjTermekMertekegyseg;
        private ComboBox? excelUjTermekKategoria;
        private CheckBox? excelUjTermekKeszletkezelt;
        private TextBlock? excelUjTermekHiba;
        private TextBlock? excelTermekKartyaCim;
        private Button? excelTermekKartyaMentesGomb;
        private ExcelUjTermekKartyaAllapot? excelUjTermekKartyaAllapot;
        private Border? excelVonalkodHozzarendelesPanel;
        private TextBlock? excelVonalkodHozzarendelesUzenet;
        private ExcelVonalkodHozzarendelesAllapot? excelVonalkodHozzarendelesAllapot;
        private DataView? partnerKeresesView;
        private TablaKeresoOszlopKezelo? partnerKeresoOszlop;
        private MunkalapAllapot? partnerKeresesMunkalap;
        private LeltarKampanyAllapot? leltarKampanyAllapot;
        private bool keszletkorrekcioListaLatszik;
        private bool keszletkorrekcioSzerkesztesLatszik;
        private DataTable? keszletkorrekcioTetelTabla;
        private TextBox? keszletkorrekcioMegjegyzesMezo;
        private MunkalapAllapot? nyomtatasElottiAktivMunkalap;
        private string? keszletkorrekcioPiszkozatKulcs;
        private int? piszkozatInputTermekId;
        private bool piszkozatVisszaallitas;
        private bool csoportosPiszkozatVisszaallitas;
        private MunkalapPiszkozatSzerializalo.Allapot? folytatandoKeszletkorrekcioPiszkozat;
        private int? keszletkorrekcioPiszkozatInputTermekId;
        private bool szallitolevelListaLatszik;
        private bool szallitolevelZartListaAktiv;
        private DataView? termekKeresesView;
        private MunkalapAllapot? termekKeresesMunkalap;
        private TextBox? termekKeresesTextBox;
        private TextBlock? termekKeresesOszlopCimke;
        private DataGrid? termekKeresoRacs;
        private TablaKeresoOszlopKezelo? termekKeresoOszlop;
        private bool termekKeresesKeszletkorrekciohoz;
        private ExcelBevetelezesImportAllapot? termekKeresesExcelAllapot;
        private ExcelBevetelezesSorModel? termekKeresesExcelSor;
        private bool termekTetelAdatbevitelLatszik;
        private const double TetelPanelSzelesseg = 360d;
        private const double PanelMellettiMinimalisSzelesseg = 1150d;
        private const double RovidMezoSzelesseg = 140d;
        private const double HosszuMezoSzelesseg = 320d;
        private bool torzsadatFrissitesFut;
        private DataTable? partnerTabla;
        private DataTable? termekTabla;
        /// <summary>
        /// The selected tab. It can be null, and AktivMunkalapKivalasztasa accepts null, so each
        /// use here checks it first.
        /// </summary>
        private MunkalapAllapot? aktivMunkalap;

        internal AlnezetVisszateresiCel? AktualisMegnyitasiVisszateresiCel => aktualisMegnyitasiVisszateresiCel;

        /// <summary>
        /// Captures, at call time, the host content, the panel visibility, the active tab with its
        /// return target, and the list and subview flags. It returns an action that puts them back.
        /// If a plain worksheet was showing, the action only reselects that tab. Otherwise it
        /// rewrites every captured flag and puts the captured content back, then redraws the tab
        /// buttons.
        /// </summary>
        internal Action KeszitAktualisNezetVisszaallitast()
        {
            var tartalom = aktivMunkalapHost.Content;
            var munkalapLathatosag = munkalapPanel.Visibility;
            var elozoAktivMunkalap = aktivMunkalap;
            // The target is captured on its own because the same tab object can get a new
            // VisszateresiCel later, for example when MegnyitBevetelezesMunkalapot reuses it; the
            // restore writes the old value back.
            var elozoMunkalapVisszateresiCel = elozoAktivMunkalap?.VisszateresiCel;
            var elozoOnalloAlnezet = aktivOnalloAlnezetVisszateresiCel;
            var elozoSzallitolevelLista = szallitolevelListaLatszik;
            var elozoBevetelezesLista = bevetelezesListaLatszik;
            var elozoBevetelezesFelretettLista = bevetelezesFelretettListaAktiv;
            var elozoKeszletkorrekcioLista = keszletkorrekcioListaLatszik;
            var elozoKeszletkorrekcioSzerkesztes = keszletkorrekcioSzerkesztesLatszik;
            var elozoSzallitolevelZartLista = szallitolevelZartListaAktiv;
            // A plain worksheet means no standalone subview and none of the four list or editor
            // flags. The felretett and zart flags only pick which list is shown, so they are not
            // checked.
            var elozoNezetMunkalap = elozoOnalloAlnezet == null &&
                !elozoSzallitolevelLista &&
                !elozoBevetelezesLista &&
                !elozoKeszletkorrekcioLista &&
                !elozoKeszletkorrekcioSzerkesztes;

            return () =>
            {
                if (elozoNezetMunkalap)
                {
                    // A tab closed in the meantime is no longer in munkalapok, so null is selected
                    // instead of bringing back a removed tab.
                    var visszaallitandoMunkalap = elozoAktivMunkalap != null && munkalapok.Contains(elozoAktivMunkalap)
                        ? elozoAktivMunkalap
                        : null;
                    if (visszaallitandoMunkalap != null)
                    {
                        visszaallitandoMunkalap.VisszateresiCel = elozoMunkalapVisszateresiCel;
                    }
                    AktivMunkalapKivalasztasa(visszaallitandoMunkalap);
                    return;
                }

                aktivOnalloAlnezetVisszateresiCel = elozoOnalloAlnezet;
                szallitolevelListaLatszik = elozoSzallitolevelLista;
                bevetelezesListaLatszik = elozoBevetelezesLista;
                bevetelezesFelretettListaAktiv = elozoBevetelezesFelretettLista;
                keszletkorrekcioListaLatszik = elozoKeszletkorrekcioLista;
                keszletkorrekcioSzerkesztesLatszik = elozoKeszletkorrekcioSzerkesztes;
                szallitolevelZartListaAktiv = elozoSzallitolevelZartLista;
                // The saved visibility and the same captured content object are assigned back as
                // they are; nothing is recreated here.
                munkalapPanel.Visibility = munkalapLathatosag;
                aktivMunkalapHost.Content = tartalom;
                RajzolMunkalapGombokat();
            };
        }

        /// <summary>
        /// When no callback is given, returning goes to MutatBevetelezesekListat.
        /// </summary>
        private AlnezetVisszateresiCel KeszitBevetelezesListaVisszateresiCelt(
            Action? visszateres = null) =>
            new(
                "bevetelezesek",
                "Vissza a bevételezésekhez",
                visszateres ?? MutatBevetelezesekListat);

        private AlnezetVisszateresiCel KeszitSzallitolevelListaVisszateresiCelt(
            Action? visszateres = null) =>
            new(
                "szallitolevelek",
                "Vissza a szállítólevelekhez",
                visszateres ?? MutatSzallitolevelekListat);

        /// <summary>
        /// The target sits in the field only during the synchronous event call. The finally clears
        /// it even if a handler throws, so a tab opened any other way sees null.
        /// </summary>
        private void KerBevetelezesMegnyitast(
            int bevetelezesId,
            AlnezetVisszateresiCel visszateresiCel)
        {
            aktualisMegnyitasiVisszateresiCel = visszateresiCel;
            try
            {
                FelretettBevetelezesMegnyitasaKerve?.Invoke(bevetelezesId);
            }
            finally
            {
                aktualisMegnyitasiVisszateresiCel = null;
            }
        }

        /// <summary>
        /// Same pattern as KerBevetelezesMegnyitast, for the szállítólevél open request.
        /// </summary>
        private void KerSzallitolevelMegnyitast(
            int szallitolevelId,
            AlnezetVisszateresiCel visszateresiCel)
        {
            aktualisMegnyitasiVisszateresiCel = visszateresiCel;
            try
            {
                FelretettSzallitolevelMegnyitasaKerve?.Invoke(szallitolevelId);
            }
            finally
            {
                aktualisMegnyitasiVisszateresiCel = null;
            }
        }

        /// <summary>
        /// Commits pending row edits on the active tab before it is left, and returns false to stop
        /// the caller. It returns true when there is nothing to commit: the panel is missing or
        /// hidden, an outside view, list or subview is showing, or no tab is active. A
        /// NavBevetelezes tab uses its own Ment. A bevételezés tab commits its item editors. A sale
        /// tab commits its sale editors, and any other tab passes.
        /// </summary>
        internal bool ElfogadAktivMunkalapSzerkesztest()
        {
            if (munkalapPanel == null ||
                munkalapPanel.Visibility != Visibility.Visible ||
                kulsoNezetLatszik ||
                szallitolevelListaLatszik ||
                bevetelezesListaLatszik ||
                keszletkorrekcioListaLatszik ||
                keszletkorrekcioSzerkesztesLatszik ||
                aktivOnalloAlnezetVisszateresiCel != null ||
                aktivMunkalap == null)
            {
                return true;
            }

            if (aktivMunkalap.NavBevetelezes != null)
            {
                return aktivMunkalap.NavBevetelezes.Ment();
            }

            if (aktivMunkalap.BevetelezesiAdatok != null)
            {
                var munkalap = aktivMunkalap;
                // The keys are copied before the commit, so the loop below walks that copy and
                // only rows that had an entry beforehand are reset.
                var korabbiTetelek = new List<DataRow>(munkalap.NyitottBevetelezesiSorPufferek.Keys);
                var elfogadva = ElfogadAktivBevetelezesTetelSzerkesztoket(munkalap.BevetelezesiAdatok);
                if (elfogadva)
                {
                    foreach (var tetel in korabbiTetelek)
                    {
                        // Deleted or detached rows are skipped. For the others the entry is set to
                        // null rather than removed, so the key stays in the collection.
                        if (tetel.RowState != DataRowState.Deleted && tetel.RowState != DataRowState.Detached)
                        {
                            munkalap.NyitottBevetelezesiSorPufferek[tetel] = null;
                        }
                    }
                }
                return elfogadva;
            }

            // Without EladasiAdatok there are no sale editors, so the result is true.
            return aktivMunkalap.EladasiAdatok == null ||
                   ElfogadAktivEladasTetelSzerkesztoket(aktivMunkalap.EladasiAdatok);
        }

        /// <summary>
        /// The quick-entry save is tried first. Only if it returns false does the full commit run,
        /// and the click is cancelled only if both fail.
        /// </summary>
        private void UjBevetelezes_Click(object sender, RoutedEventArgs e)
        {
            if (!UjMunkalapNyithato())
            {
                return;
            }

            if (!MegorizAktivBevetelezesGyorsFelvitelt() &&
                !ElfogadAktivMunkalapSzerkesztest())
            {
                return;
            }

            // The number of open Bevetelezes-type tabs is passed in; with two such tabs open,
            // LetrehozBevetelezesMunkalapot receives 2.
            var munkalap = MunkalapUzletiLogika.LetrehozBevetelezesMunkalapot(
                munkalapok.Count(egyMunkalap => egyMunkalap.Tipus == MunkalapTipus.Bevetelezes));
            munkalapok.Add(munkalap);
            FrissitUjMunkalapGombokat();
            AktivMunkalapKivalasztasa(munkalap);
        }

        /// <summary>
        /// The steps run in order, and each can stop the close. A validation message shows a
        /// warning. Recording, when required, must report true. A reopened closed bevételezés
        /// switches back to its read-only view. Only after that is the tab closed and its return
        /// target followed.
        /// </summary>
        private void BeveteliMunkalapBezarasa(MunkalapAllapot munkalap)
        {
            var hibaUzenet = MunkalapUzletiLogika.BevetelezesBezarasiHibaUzenet(munkalap);
            if (!string.IsNullOrWhiteSpace(hibaUzenet))
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    hibaUzenet,
                    "Hiányos bevételezés",
                    MessageBoxImage.Warning);
                return;
            }

            if (MunkalapUzletiLogika.BevetelezesRogziteseSzukseges(munkalap))
            {
                // A missing handler gives null, which is not true, so the tab stays open just as
                // on a failed save.
                var sikeres = BevetelezesRogziteseKerve?.Invoke(munkalap.BevetelezesiAdatok!) == true;
                if (!sikeres)
                {
                    return;
                }
            }

            // True also when draft deletion failed inside that method; in both cases the tab must
            // not be closed here.
            if (VisszavaltLezartBevetelezesNezetre(munkalap))
            {
                return;
            }

            // Read before ZarBevetelezesMunkalapot removes the tab, so the target is still
            // reachable after the close.
            var visszateres = munkalap.VisszateresiCel;
            ZarBevetelezesMunkalapot(munkalap.BevetelezesiAdatok!);
            visszateres?.Visszater();
        }

        /// <summary>
        /// Sets the bevételezés aside and closes its tab only if BevetelezesFelreteteleKerve
        /// reports success.
        /// </summary>
        private void BevetelezesFelretetele(MunkalapAllapot munkalap)
        {
            // The null-conditional lets a null argument return early instead of throwing.
            var bevetelezesiAdatok = munkalap?.BevetelezesiAdatok;
            if (bevetelezesiAdatok is null)
            {
                return;
            }

            // Only for the active tab, pending quick-entry values are saved into
            // FelkeszBevetelezesiSor first. An explicit false from Mentes cancels; no adorner
            // gives null, which is not equal to false, so the set-aside goes on.
            if (ReferenceEquals(munkalap, aktivMunkalap) &&
                _aktivTetelGyorsFelviteliAdorner?.Mentes(
                    null,
                    ertekek => MentBevetelezesTetelSzerkesztest(
                        munkalap.FelkeszBevetelezesiSor!,
                        ertekek,
                        true)) == false)
            {
                return;
            }

            var sikeres = BevetelezesFelreteteleKerve?.Invoke(bevetelezesiAdatok) == true;
            if (sikeres)
            {
                ZarBevetelezesMunkalapot(bevetelezesiAdatok);
            }
        }

        /// <summary>
        /// Shows the data in a tab and returns whether one is now shown. A NavBevetelezes tab with
        /// the same id wins. Next, an existing tab that matches is reused. A new tab is opened only
        /// if UjMunkalapNyithato allows it.
        /// </summary>
        internal bool MegnyitBevetelezesMunkalapot(
            BevetelezesiMunkalapAdatok? bevetelezesiAdatok,
            AlnezetVisszateresiCel? visszateresiCel = null)
        {
            if (bevetelezesiAdatok is null)
            {
                return false;
            }

            if (bevetelezesiAdatok.BevetelezesId is { } navId &&
                VanNavBevetelezesMunkalap(navId))
            {
                return MutatNavBevetelezesMunkalapot(navId);
            }

            // Only an active NavBevetelezes tab is committed at this point; other active tabs are
            // committed only when a closed view is reused below.
            if (aktivMunkalap?.NavBevetelezes != null &&
                !ElfogadAktivMunkalapSzerkesztest())
            {
                return false;
            }

            // Matches the same data object. When the data has an id, it also matches any tab whose
            // open or closed bevételezés has that id. With a null id only the reference counts,
            // because null == null would otherwise match every tab without data.
            var voltMunkalap = munkalapok.FirstOrDefault(munkalap =>
                ReferenceEquals(munkalap.BevetelezesiAdatok, bevetelezesiAdatok) ||
                bevetelezesiAdatok.BevetelezesId != null &&
                (munkalap.BevetelezesiAdatok?.BevetelezesId == bevetelezesiAdatok.BevetelezesId ||
                 munkalap.LezartBevetelezes?.BevetelezesId == bevetelezesiAdatok.BevetelezesId));
            if (voltMunkalap != null)
            {
                if (voltMunkalap.Tipus == MunkalapTipus.LezartBevetelezes)
                {
                    // An invalidated closed view stays read-only. So does the tab when the
                    // incoming data is not Lezart, or when the current edits fail to commit.
                    if (voltMunkalap.LezartBevetelezes.Ervenytelenitve ||
                        !bevetelezesiAdatok.Lezart ||
                        !ElfogadAktivMunkalapSzerkesztest())
                    {
                        return false;
                    }

                    MegorizLezartBevetelezesGorgetest();
                    voltMunkalap.BevetelezesiAdatok = bevetelezesiAdatok;
                    voltMunkalap.Tipus = MunkalapTipus.Bevetelezes;
                    // Only Cim is taken from a newly built tab with the same SzinIndex. That
                    // object is discarded, so the existing tab keeps its identity and its place in
                    // munkalapok.
                    voltMunkalap.Cim = MunkalapUzletiLogika.LetrehozBevetelezesMunkalapot(
                        bevetelezesiAdatok,
                        voltMunkalap.SzinIndex).Cim;
                }

                // A null target keeps whatever target the reused tab already has.
                if (visszateresiCel != null)
                {
                    voltMunkalap.VisszateresiCel = visszateresiCel;
                }

                AktivMunkalapKivalasztasa(voltMunkalap);
                return true;
            }

            if (!UjMunkalapNyithato())
            {
                return false;
            }

            // The same count as in UjBevetelezes_Click; with one Bevetelezes tab open, the new tab
            // is built with 1.
            var sorszam = munkalapok.Count(egyMunkalap => egyMunkalap.Tipus == MunkalapTipus.Bevetelezes);
            var ujMunkalap = MunkalapUzletiLogika.LetrehozBevetelezesMunkalapot(
                bevetelezesiAdatok,
                sorszam);
            if (ujMunkalap is null)
            {
                return false;
            }

            ujMunkalap.VisszateresiCel = visszateresiCel;

            // For closed data with an id, the read-only details come from
            // BevetelezesReszleteiKerve. If that handler is missing or returns null, a cached
            // bevetelezesListaElemek entry that is not CsakMetaadat is used instead.
            if (bevetelezesiAdatok.Lezart && bevetelezesiAdatok.BevetelezesId is int bevetelezesId)
            {
                ujMunkalap.LezartBevetelezes = BevetelezesReszleteiKerve?.Invoke(bevetelezesId) ??
                    bevetelezesListaElemek.FirstOrDefault(elem =>
                        elem.BevetelezesId == bevetelezesiAdatok.BevetelezesId && !elem.CsakMetaadat);

                if (ujMunkalap.LezartBevetelezes != null)
                {
                    // When details were found and no target was given, the tab returns to the
                    // bevételezés list.
                    ujMunkalap.VisszateresiCel ??= KeszitBevetelezesListaVisszateresiCelt();
                }
            }

            munkalapok.Add(ujMunkalap);
            FrissitUjMunkalapGombokat();
            AktivMunkalapKivalasztasa(ujMunkalap);
            return true;
        }

        /// <summary>
        /// Matches the id against open data and against closed views. Tabs with neither never
        /// match, because null is never equal to an int.
        /// </summary>
        internal bool VanBevetelezesMunkalap(int bevetelezesId) =>
            munkalapok.Any(munkalap => munkalap.BevetelezesiAdatok?.BevetelezesId == bevetelezesId ||
                                       munkalap.LezartBevetelezes?.BevetelezesId == bevetelezesId);

        /// <summary>
        /// Applies only when the tab has closed details and its current data is Lezart. It returns
        /// true both when the switch happened and when draft deletion failed, and the caller stops
        /// in either case.
        /// </summary>
        private bool VisszavaltLezartBevetelezesNezetre(MunkalapAllapot munkalap)
        {
            if (munkalap.LezartBevetelezes is null || munkalap.BevetelezesiAdatok?.Lezart != true)
            {
                return false;
            }

            if (!TorolMunkalapPiszkozatot(munkalap))
            {
                return true;
            }

            munkalap.BevetelezesiAdatok = null;
            munkalap.Tipus = MunkalapTipus.LezartBevetelezes;
            var lezart = munkalap.LezartBevetelezes;
            // With a blank number, id 15, not invalidated, the title becomes "Bevételezés #15 ·
            // LEZÁRT"; a non-blank Bizonylatszam replaces the "#id" part.
            munkalap.Cim = (string.IsNullOrWhiteSpace(lezart.Bizonylatszam)
                               ? $"Bevételezés #{lezart.BevetelezesId}"
                               : lezart.Bizonylatszam) +
                           (lezart.Ervenytelenitve ? " · ÉRVÉNYTELENÍTETT" : " · LEZÁRT");
            AktivMunkalapKivalasztasa(munkalap);
            return true;
        }

        /// <summary>
        /// Matches only by reference to the same data object, not by id.
        /// </summary>
        internal bool TartalmazBevetelezesMunkalapot(BevetelezesiMunkalapAdatok? bevetelezesiAdatok) =>
            bevetelezesiAdatok != null &&
            munkalapok.Any(munkalap => ReferenceEquals(munkalap.BevetelezesiAdatok, bevetelezesiAdatok));

        /// <summary>
        /// Finds the tab by reference. It stops without a message on null input, when no tab
        /// matches, or when draft deletion fails.
        /// </summary>
        internal void ZarBevetelezesMunkalapot(BevetelezesiMunkalapAdatok? bevetelezesiAdatok)
        {
            if (bevetelezesiAdatok is null)
            {
                return;
            }

            var zarandoMunkalap = munkalapok.FirstOrDefault(elem =>
                ReferenceEquals(elem.BevetelezesiAdatok, bevetelezesiAdatok));
            if (zarandoMunkalap is null)
            {
                return;
            }

            if (!TorolMunkalapPiszkozatot(zarandoMunkalap))
            {
                return;
            }

            // ZarMunkalapot removes the tab and hands back the tab to select next. That tab's
            // entry in lezartBevetelezesNezetek is also removed before the selection changes.
            MunkalapUzletiLogika.ZarMunkalapot(
                munkalapok,
                zarandoMunkalap,
                out var kovetkezoMunkalap);
            lezartBevetelezesNezetek.Remove(zarandoMunkalap);
            FrissitUjMunkalapGombokat();
            AktivMunkalapKivalasztasa(kovetkezoMunkalap);
        }

        /// <summary>
        /// Uses this control as owner. TermekCimkekMenteseKerve is read at save time, not at build
        /// time, and if no handler is attached then, saving throws InvalidOperationException.
        /// </summary>
        private TermekCimkekPanel LetrehozBevetelezesCimkePanelt(
            DataRow termek,
            TextBox aktualisAr)
            => LetrehozBevetelezesCimkePanelt(termek, aktualisAr, this, (cel, cimkek) =>
            {
                var cimkeMentes = TermekCimkekMenteseKerve ??
                                  throw new InvalidOperationException("A címkék mentése nem elérhető.");
                cimkeMentes(cel, cimkek);
            });

        /// <summary>
        /// Builds the label panel for a product row, with all saving going through the given
        /// callback. To remove a label, the CimkekOszlop JSON is parsed (an empty list if the
        /// column is absent) and the first label with that SablonAzonosito is found. The list is
        /// then saved without it; an unknown id does nothing. The current price is read from the
        /// text box each time it is asked for.
        /// </summary>
        internal static TermekCimkekPanel LetrehozBevetelezesCimkePanelt(
            DataRow termek,
            TextBox aktualisAr,
            FrameworkElement tulajdonos,
            Action<DataRow, IReadOnlyList<TermekCimke>> mentes)
        {
            var panel = new TermekCimkekPanel(
                termek,
                cimkek => mentes(termek, cimkek),
                eltavolitasKerve: id =>
                {
                    var index = (termek.Table.Columns.Contains(TermekTablaNev.CimkekOszlop)
                                    ? TermekCimkekJsonModell.Deserializal(
                                        termek[TermekTablaNev.CimkekOszlop].ToString())
                                    : [])
                        .FindIndex(cimke => cimke.SablonAzonosito == id);
                    if (index >= 0)
                    {
                        // The JSON is parsed again, so the removal works on a fresh list from the
                        // row's current value and not on the list used for the search.
                        mentes(termek, new EgyCimkeEltavolitasa(index).Alkalmaz(
                            termek.Table.Columns.Contains(TermekTablaNev.CimkekOszlop)
                                ? TermekCimkekJsonModell.Deserializal(
                                    termek[TermekTablaNev.CimkekOszlop].ToString())
                                : []));
                    }
                },
                aktualisAr: () => Ossz(aktualisAr.Text));
            // Layout is compacted now and again on every Loaded, because a panel can be loaded
            // more than once.
            panel.Loaded += (_, _) => panel.TomoritElrendezest();
            panel.Unloaded += (_, _) => { };
            panel.TomoritElrendezest();
            panel.VerticalAlignment = VerticalAlignment.Top;
            return panel;
        }

        /// <summary>
        /// Gives null rather than 0 when TryParseDecimalBevitel rejects the text.
        /// </summary>
        private static decimal? Ossz(string? szoveg)
            => TryParseDecimalBevitel(szoveg, out var ertek) ? ertek : null;
    }
}
