/*
 * Handles bulk product edits, closing sale and goods-receipt worksheets, importing goods receipts
 * from Excel, and switching between the main views chosen in the header. Every method reads the
 * shared _adatbazis DataSet, and changes are persisted through the atomic SqliteAdatbazisService
 * save calls passed in as callbacks. Closing a direct receipt or invoice runs in a fixed order:
 * accept pending cell editors, end grid editing, save through BizonylatTranzakcioMentesKezelo, and
 * only on success close the worksheet and open or print the document. Each header click first
 * passes FonezetValtasIndithato, which commits pending edits, and then hides overlay views and
 * asks munkalapKezelo to show the target view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ExcelDataReader;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using LELTAR_WPF.Licenc;

namespace LELTAR_WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private void FrissitBeszallitoMuveletekElerhetoseget()
        {
            // The FAD menu item is enabled only when "FAD" is among the values returned by
            // AfaValasztekKezelo.Valasztek(null, true).
            termekFadBekapcsolasMenu.IsEnabled = AfaValasztekKezelo.Valasztek(null, true).Contains("FAD");
            // Takes distinct product ids from the selected rows, skipping deleted rows and rows
            // without an azonosito. A missing grid gives an empty list, which disables both
            // supplier menus below.
            var kijeloltTermekAzonositok = jobbTablaGrid?.SelectedItems
                .OfType<DataRowView>()
                .Where(nezetSor => nezetSor.Row.RowState != DataRowState.Deleted && !nezetSor.Row.IsNull("azonosito"))
                .Select(nezetSor => Convert.ToInt32(nezetSor.Row["azonosito"]))
                .Distinct()
                .ToList() ?? new List<int>();
            var vanKijeloltTermek = kijeloltTermekAzonositok.Count > 0;
            if (termekBeszallitoBeallitasMenu != null)
            {
                // Every selected product must have at most one supplier link. For example, if ids
                // 3 and 7 are selected and have 0 and 2 links, the item is disabled because
                // product 7 fails the check.
                termekBeszallitoBeallitasMenu.IsEnabled = vanKijeloltTermek && kijeloltTermekAzonositok.All(termekId => BeszallitoKapcsolatokSzama(termekId) <= 1);
                termekBeszallitoBeallitasMenu.ToolTip = termekBeszallitoBeallitasMenu.IsEnabled ? null : "Csak nulla vagy egy beszállítóval rendelkező termékeknél érhető el.";
            }
            if (termekAlternativBeszallitoMenu != null)
            {
                // The alternative-supplier action needs every selected product to already have at
                // least one supplier link in beforr.
                termekAlternativBeszallitoMenu.IsEnabled = vanKijeloltTermek && kijeloltTermekAzonositok.All(termekId => BeszallitoKapcsolatokSzama(termekId) > 0);
                termekAlternativBeszallitoMenu.ToolTip = termekAlternativBeszallitoMenu.IsEnabled ? null : "Csak már beszállítóhoz kötött termékeknél érhető el.";
            }
        }

        /// <summary>
        /// Counts the beforr rows whose sorsz equals the product id, skipping deleted and null
        /// rows. It returns 0 when the dataset, the table or the sorsz column is missing. The whole
        /// table is scanned on each call, so refreshing the menus costs about (selected products ×
        /// beforr rows).
        /// </summary>
        private int BeszallitoKapcsolatokSzama(int termekId)
        {
            var beszerzesiHelyTabla = _adatbazis?.Tables["beforr"];
            if (beszerzesiHelyTabla == null || !beszerzesiHelyTabla.Columns.Contains("sorsz"))
            {
                return 0;
            }

            return beszerzesiHelyTabla.Rows
                .Cast<DataRow>()
                .Count(sor => sor.RowState != DataRowState.Deleted
                    && !sor.IsNull("sorsz")
                    && Convert.ToInt32(sor["sorsz"]) == termekId);
        }

        #region Bulk Product Updates

        /// <summary>
        /// Stops without a message when no selected product ids can be obtained. Otherwise it
        /// builds the on/off text and writes the bool into the "fad" column of every selected
        /// product.
        /// </summary>
        private void FuttatFadBeallitast(bool fad)
        {
            var muveletCim = fad ? "Fordított adózás bekapcsolása" : "Fordított adózás kikapcsolása";
            if (!ProbalKijeloltTermekAzonositokatKerni("módosítandó", muveletCim, out var termekAzonositok))
            {
                return;
            }

            var reszletek = fad
                ? "A kijelölt termékeknél bekapcsoljuk a fordított adózás (FAD) jelölését."
                : "A kijelölt termékeknél kikapcsoljuk a fordított adózás (FAD) jelölését.";

            FuttatCsoportosTermekMezoBeallitast(termekAzonositok, "fad", fad, muveletCim, reszletek);
        }

        /// <summary>
        /// The confirmation defaults to No. After a Yes, the write goes through
        /// FuttatCsoportosTermekMuveletet, and BeallitTermekMezot receives
        /// MentCsoportosTermekAdatmodositast as its save step.
        /// </summary>
        private void FuttatCsoportosTermekMezoBeallitast(System.Collections.Generic.List<int> termekAzonositok, string mezoNev, object? ujErtek, string cim, string reszletek)
        {
            if (!MegerositCsoportosMuveletet(termekAzonositok.Count, reszletek, cim))
            {
                return;
            }

            FuttatCsoportosTermekMuveletet(
                cim,
                () => CsoportosTermekMuveletKezelo.BeallitTermekMezot(
                    _adatbazis,
                    termekAzonositok,
                    mezoNev,
                    ujErtek,
                    MentCsoportosTermekAdatmodositast),
                "A csoportos módosítás megtörtént.");
        }

        /// <summary>
        /// The int returned by the operation is the modified-product count shown to the user.
        /// Product state is refreshed on failure as well, so the UI matches whatever the dataset
        /// holds after the exception.
        /// </summary>
        private void FuttatCsoportosTermekMuveletet(string cim, Func<int> muvelet, string sikerUzenet)
        {
            try
            {
                var modositottDarab = muvelet();
                FrissitTermekAllapotValtozasUtan();
                FelhasznaloiUzenetMegjelenitese(sikerUzenet + "\r\nMódosított termékek: " + modositottDarab, cim, MessageBoxImage.Information);
            }
            catch (Exception hiba)
            {
                FrissitTermekAllapotValtozasUtan();
                FelhasznaloiUzenetMegjelenitese("A művelet nem történt meg:\r\n\r\n" + hiba.Message, cim, MessageBoxImage.Error);
            }
        }

        // A kötegelt módosítást egyetlen tranzakcióban rögzítjük, hogy egy készlethiba ne hagyjon részleges adatot.
        private void MentCsoportosTermekAdatmodositast()
        {
            SqliteAdatbazisService.MentCsoportosTermekAdatmodositastAtomikusan(_adatbazis, null);
        }

        /// <summary>
        /// The message lists the selected count, the details and the question, and it uses the
        /// prompt variant whose default answer is No.
        /// </summary>
        private bool MegerositCsoportosMuveletet(int termekekSzama, string reszletek, string cim)
        {
            return FelhasznaloiIgenNemKerdesFigyelmeztetesAlapertelmezettNem(
                "Kijelölt termékek: " + termekekSzama + "\r\n" + reszletek + "\r\n\r\nFolytatod?",
                cim);
        }

        #endregion

        /// <summary>
        /// Beállítási művelet előtt a meglévő érvényes értékekből választunk; manuális érték csak kérés esetén megengedett.
        /// </summary>
        private bool ProbalSzovegesErteketValasztani(string cim, string leiras, IEnumerable<string> ertekek, bool szerkesztheto, out string kivalasztottErtek, bool partnerNevKereses = false)
        {
            // A null list counts as empty, and blank values are dropped. Duplicates are removed
            // case-insensitively in the current culture, keeping the first: "Alfa", "alfa", " "
            // becomes a single item, "Alfa". Each value is both the stored value and the displayed
            // text.
            var ablak = new CsoportosErtekValasztoWindow(
                cim,
                leiras,
                (ertekek ?? Enumerable.Empty<string>()).Where(ertek => !string.IsNullOrWhiteSpace(ertek))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .Select(ertek => new CsoportosErtekValasztoElem
                    {
                        Ertek = ertek,
                        Szoveg = ertek
                    }),
                szerkesztheto,
                partnerNevKereses)
            {
                Owner = this
            };

            // ShowDialog returns bool?, and anything other than true (cancel or closing the
            // window) yields false with an empty out value.
            var visszatero = ablak.ShowDialog();
            if (visszatero != true)
            {
                kivalasztottErtek = "";
                return false;
            }

            // The choice is trimmed. A null or whitespace-only result counts as no choice and
            // returns false even though the dialog was confirmed.
            kivalasztottErtek = Convert.ToString(ablak.KivalasztottErtek)?.Trim() ?? "";
            return kivalasztottErtek.Length > 0;
        }

        /// <summary>
        /// A választólisták nem tartalmaznak törölt vagy üres értéket; betűrendben adjuk vissza.
        /// </summary>
        private IReadOnlyList<string> KategoriaNevek()
        {
            // Categories come from both the kategoria table and the kat_str column of leltar, so a
            // category used only on a product still appears.
            var ertekek = new List<string>();
            var kategoriaTabla = _adatbazis?.Tables["kategoria"];
            var leltarTabla = _adatbazis?.Tables["leltar"];
            HozzaadKulonbozoSzovegeket(ertekek, kategoriaTabla, "kat_str");
            HozzaadKulonbozoSzovegeket(ertekek, leltarTabla, "kat_str");
            // Duplicates are removed before sorting, and both steps use current-culture,
            // case-insensitive comparison so the list matches what the user sees.
            return ertekek.Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(ertek => ertek, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A csoportos beállítóban is ugyanaz a nevesített beszállítólista érhető el.
        /// </summary>
        private IReadOnlyList<string> BeszallitoNevek()
        {
            var ertekek = new List<string>();
            HozzaadKulonbozoSzovegeket(ertekek, _adatbazis?.Tables["beszallitok"], "beszallito_nev");
            return ertekek.Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(ertek => ertek, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Appends the trimmed, non-empty values of one column, keeping duplicates because callers
        /// deduplicate. Deleted rows are skipped because reading a deleted DataRow's values throws.
        /// It does nothing when the target, the table or the column is missing.
        /// </summary>
        private static void HozzaadKulonbozoSzovegeket(ICollection<string> cel, DataTable? tabla, string oszlopNev)
        {
            if (cel == null || tabla == null || !tabla.Columns.Contains(oszlopNev))
            {
                return;
            }

            foreach (DataRow sor in tabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted || sor.IsNull(oszlopNev))
                {
                    continue;
                }

                var ertek = Convert.ToString(sor[oszlopNev])?.Trim() ?? "";
                if (ertek.Length > 0)
                {
                    cel.Add(ertek);
                }
            }
        }

        /// <summary>
        /// Shows the two counts, then at most 8 blocked products with their reason. With 11 blocked
        /// products, 8 bullet lines are shown followed by "további 3 termék".
        /// </summary>
        private string TermekTorlesOsszegzes(TermekTorlesVizsgalat vizsgalat)
        {
            var sorok = new List<string>
            {
                "Törölhető termékek: " + vizsgalat.TorolhetoTermekAzonositok.Count,
                "Nem törölhető termékek: " + vizsgalat.NemTorolhetoTermekek.Count
            };

            foreach (var nemTorolhetoTermek in vizsgalat.NemTorolhetoTermekek.Take(8))
            {
                sorok.Add("• " + TermekMegnevezese(nemTorolhetoTermek.Key) + ": " + nemTorolhetoTermek.Value);
            }

            if (vizsgalat.NemTorolhetoTermekek.Count > 8)
            {
                sorok.Add("• további " + (vizsgalat.NemTorolhetoTermekek.Count - 8) + " termék");
            }

            return string.Join("\r\n", sorok);
        }

        private string TermekMegnevezese(int termekId)
        {
            // Rows.Find needs a primary key on leltar. A missing or deleted row, or a null name,
            // falls back to "#42"; otherwise the result looks like "Name (#42)".
            var sor = _adatbazis?.Tables["leltar"]?.Rows.Find(termekId);
            if (sor == null || sor.RowState == DataRowState.Deleted || sor.IsNull("nev"))
            {
                return "#" + termekId;
            }

            return Convert.ToString(sor["nev"]) + " (#" + termekId + ")";
        }

        private void FrissitEladasRacsokat()
        {
            // Only the active sale grid is refreshed, and it is null when no sale worksheet is
            // active.
            var racs = munkalapKezelo.AktivEladasRacs;
            if (racs != null)
            {
                racs.Items.Refresh();
            }
        }

        private void LezarEladasRacsSzerkesztest(EladasiMunkalapAdatok eladasiAdatok)
        {
            munkalapKezelo.LezarEladasRacsSzerkesztest(eladasiAdatok);
        }

        private void NyugtaLezarasa(EladasiMunkalapAdatok eladasiAdatok, string fizetesiMod, bool nyomtatassal)
        {
            // Receipts pass no invoice category or due date; only receipts take the print flag.
            KozvetlenBizonylatLezarasa(eladasiAdatok, "Nyugta", fizetesiMod, null, null, nyomtatassal);
        }

        private void SzamlaLezarasa(
            EladasiMunkalapAdatok eladasiAdatok,
            string fizetesiMod,
            string szamlaKategoria,
            DateTime? fizetesiHatarido = null)
        {
            // The using declaration ends the measurement when this method returns, so it covers
            // the whole KozvetlenBizonylatLezarasa call, including opening the invoice view.
            using var lezarasMeres = FejlesztoiIdomeres.Mer("Számlázás: lezárás (előnézet bezárásáig)");
            KozvetlenBizonylatLezarasa(eladasiAdatok, "Számla", fizetesiMod, szamlaKategoria, fizetesiHatarido);
        }

        /// <summary>
        /// Nyugta és számla is ugyanazzal a lezárási folyamattal készül: rögzítés, állapot-véglegesítés, tábla mentés majd nézetváltás.
        /// </summary>
        private void KozvetlenBizonylatLezarasa(
            EladasiMunkalapAdatok eladasiAdatok,
            string bizonylatCsoport,
            string fizetesiMod,
            string? szamlaKategoria = null,
            DateTime? fizetesiHatarido = null,
            bool nyugtaNyomtatassal = false)
        {
            // Pending cell editors must be accepted first; if any is rejected, nothing is closed
            // or saved.
            if (!munkalapKezelo.ElfogadAktivEladasTetelSzerkesztoket(eladasiAdatok))
            {
                return;
            }

            // Grid editing is ended before saving so that the committed values are in the rows
            // being recorded.
            LezarEladasRacsSzerkesztest(eladasiAdatok);
            // The manager receives the save as a callback. MentPiszkozatLezarassal wraps the
            // atomic save, which depends on the group: exactly "Nyugta" saves a receipt, any other
            // value saves an invoice. The save is tagged "Eladas" with the sale's delivery note
            // id.
            var eredmeny = BizonylatTranzakcioMentesKezelo.LezarKozvetlenBizonylatot(
                eladasiAdatok,
                munkalapKezelo.NyitottEladasiAdatok,
                _adatbazis,
                bizonylatCsoport,
                fizetesiMod,
                () => MentPiszkozatLezarassal(eladasiAdatok.PiszkozatKulcs, () =>
                {
                    if (bizonylatCsoport == "Nyugta")
                    {
                        SqliteAdatbazisService.MentKozvetlenNyugtatAtomikusan(_adatbazis);
                    }
                    else
                    {
                        SqliteAdatbazisService.MentKozvetlenSzamlatAtomikusan(_adatbazis);
                    }
                }, "Eladas", eladasiAdatok.SzallitolevelId),
                szamlaKategoria,
                fizetesiHatarido: fizetesiHatarido);
            // The table view is refreshed whenever a save was attempted, even if it failed,
            // because the dataset may have changed.
            if (eredmeny.MentesMegkiserelve)
            {
                FrissitTablaMegjelenito();
            }

            // On any non-success state the message is shown, with a warning icon when flagged and
            // otherwise an error icon, and the worksheet stays open for correction.
            if (eredmeny.Allapot != BizonylatTranzakcioMentesKezelo.KozvetlenBizonylatLezarasiAllapot.Sikeres)
            {
                FelhasznaloiUzenetMegjelenitese(
                    eredmeny.Uzenet,
                    eredmeny.Cim,
                    eredmeny.Figyelmeztetes ? MessageBoxImage.Warning : MessageBoxImage.Error);
                return;
            }

            // The worksheet is closed only after a successful close.
            ZarEladasMunkalapot(eladasiAdatok);
            // For an invoice with an id, pending NAV transactions are resumed on the viewer if one
            // exists, and the invoice view is opened. The print flag is ignored on this path.
            if (string.Equals(bizonylatCsoport, "Számla", StringComparison.Ordinal) && eredmeny.BizonylatId.HasValue)
            {
                bizonylatMegjelenito?.FolytatFuggobenLevoNavTranzakciokat(_adatbazis);
                MegnyitLezartSzamlat(eredmeny.BizonylatId.Value);
                return;
            }

            // Receipts are printed only when asked. A missing id is handled by
            // NyomtatLezartNyugtat with a warning.
            if (nyugtaNyomtatassal)
            {
                NyomtatLezartNyugtat(eredmeny.BizonylatId);
            }
        }

        /// <summary>
        /// A nyugta már rögzített; a kérdés nélküli útvonal csak ugyanazt a kész, mentett sort nyomtatja.
        /// </summary>
        private void NyomtatLezartNyugtat(int? nyugtaId)
        {
            if (!nyugtaId.HasValue)
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A rögzített nyugta azonosítója hiányzik, a nyomtatás nem indítható.",
                    "Nyugta nyomtatása",
                    MessageBoxImage.Warning);
                return;
            }

            // The receipt list is rebuilt from the dataset and searched by id, so printing uses
            // the saved row rather than worksheet data.
            var nyugta = BizonylatMegjelenitoKezelo.KeszitBizonylatListat(_adatbazis, "nyugta")
                .Find(elem => elem.Azonosito == nyugtaId.Value);
            if (nyugta == null)
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A rögzített nyugta már nem található, a nyomtatás nem indítható.",
                    "Nyugta nyomtatása",
                    MessageBoxImage.Warning);
                return;
            }

            NyugtaTervezetMegjelenitesKezelo.Nyomtat(this, _adatbazis, nyugta, FrissitBizonylatMegjelenitoHaNyitva);
        }

        /// <summary>
        /// A lezárt számlát ugyanabban a számlaképernyőn nyitjuk meg.
        /// </summary>
        private void MegnyitLezartSzamlat(int szamlaId)
        {
            // Uses the same by-id lookup as printing, but on the "szamla" list.
            var szamla = BizonylatMegjelenitoKezelo.KeszitBizonylatListat(_adatbazis, "szamla")
                .Find(elem => elem.Azonosito == szamlaId);
            if (szamla == null)
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A számla rögzítése megtörtént, de a számlakép nem nyitható meg.",
                    "Számlakép",
                    MessageBoxImage.Warning);
                return;
            }

            SzamlaMegjelenitesKezelo.Megnyit(this, _adatbazis, szamla, FrissitBizonylatMegjelenitoHaNyitva);
        }

        private void EladasElvetese(EladasiMunkalapAdatok eladasiAdatok)
        {
            // Discarding and closing share VegrehajtMunkalapLezarast; only the operation kind
            // passed to the business logic differs.
            VegrehajtMunkalapLezarast(eladasiAdatok, MunkalapLezarasiMuvelet.EladasElvetese);
        }

        private void EladasMunkalapBezarasa(EladasiMunkalapAdatok eladasiAdatok)
        {
            VegrehajtMunkalapLezarast(eladasiAdatok, MunkalapLezarasiMuvelet.MunkalapBezarasa);
        }

        /// <summary>
        /// A bevételezés elvetése az Exceles sorokat, tételeket és tételköteléseket is eldobja (memóriában).
        /// Ha már mentett piszkozatként létezik, az adatbázisból is töröljük.
        /// </summary>
        private void BevetelezesElvetese(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
        {
            // Worksheets the manager does not hold are ignored.
            if (!munkalapKezelo.TartalmazBevetelezesMunkalapot(bevetelezesiAdatok))
            {
                return;
            }

            // The business decision can stop the discard without any message.
            var dontes = MunkalapUzletiLogika.KeszitBevetelezesElvetesiDontest(bevetelezesiAdatok);
            if (!dontes.Folytathato)
            {
                return;
            }

            // Discarding requires the four-digit confirmation dialog.
            if (!NegyjegyuMegerositoWindow.Megerosit(
                this,
                "Bevételezés elvetése / törlése",
                "A bevételezés tételei, Exceles sorai és tételkötései elvesznek; a mentett nyitott bevételezés is törlődik. A már mentett terméktörzs-adatok megmaradnak.",
                "Bevételezés elvetése / törlése"))
            {
                return;
            }

            // Only a saved draft has an id and needs deleting from the database. If that delete
            // fails, the worksheet stays open.
            if (bevetelezesiAdatok.BevetelezesId.HasValue)
            {
                if (!FelretettBevetelezesTorlese(bevetelezesiAdatok.BevetelezesId.Value))
                {
                    return;
                }
            }

            // The worksheet is closed last, after every check and delete has succeeded.
            munkalapKezelo.ZarBevetelezesMunkalapot(bevetelezesiAdatok);
        }

        private void VegrehajtMunkalapLezarast(EladasiMunkalapAdatok eladasiAdatok, MunkalapLezarasiMuvelet muvelet)
        {
            if (!munkalapKezelo.TartalmazEladasMunkalapot(eladasiAdatok))
            {
                return;
            }

            // Whether confirmation is needed, and its text, depend on the operation and the
            // worksheet's state.
            var dontes = MunkalapUzletiLogika.KeszitMunkalapLezarasiDontest(eladasiAdatok, muvelet);
            if (!dontes.Folytathato)
            {
                return;
            }

            if (dontes.MegerositesSzukseges && !FelhasznaloiIgenNemKerdesFigyelmeztetes(dontes.MegerositesUzenet, dontes.MegerositesCim))
            {
                return;
            }

            ZarEladasMunkalapot(eladasiAdatok);
        }

        /// <summary>
        /// Bezárja az eladási munkalapot.
        /// </summary>
        private void ZarEladasMunkalapot(EladasiMunkalapAdatok eladasiAdatok)
        {
            munkalapKezelo.ZarEladasMunkalapot(eladasiAdatok);
        }

        private void InditExcelAutomatikusMentest()
        {
            if (excelAutomatikusMentesIdozito == null)
            {
                // The timer is created once, at background priority on the window's dispatcher,
                // with a 5-second interval. It is stopped when the window closes. Later calls only
                // restart it.
                excelAutomatikusMentesIdozito = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
                excelAutomatikusMentesIdozito.Tick += (_, _) => MentMunkalapokatAutomatikusan();
                Closed += (_, _) => excelAutomatikusMentesIdozito.Stop();
            }

            excelAutomatikusMentesIdozito.Start();
        }

        /// <summary>
        /// A felhasználói munkalapok nem maradnak pusztán memóriában: csak a
        /// ténylegesen megváltozott fejléc- vagy tábla-műveletet rögzítjük a SQLite-ban.
        /// </summary>
        private void MentExcelMunkalapokatAutomatikusan()
        {
            // Skips a tick when the timer is stopped, the window is disabled, or the close
            // animation has already played.
            if (excelAutomatikusMentesIdozito?.IsEnabled != true
                || IsEnabled == false
                || closeAnimationPlayed)
            {
                return;
            }

            var adatkeszlet = _adatbazis;
            // Buffered Excel row edits are flushed into the data first; otherwise edits still in
            // an editor would be missed by change detection.
            munkalapKezelo.RogzitExcelSorSzerkesztoPuffereket();
            // Only changed worksheets are saved, and open goods receipts go through
            // MentNyitottBevetelezest with false.
            excelAutomatikusMentes.MentValtozottakat(
                adatkeszlet,
                munkalapKezelo.NyitottBevetelezesiAdatok,
                adatok => MentNyitottBevetelezest(adatok, false));
        }

        private void MunkalapKezelo_ExcelBevetelezesImportKerve(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
        {
            // A missing or closed goods receipt cannot start an import.
            if (bevetelezesiAdatok == null || bevetelezesiAdatok.Lezart) return;
            var dialogus = new OpenFileDialog
            {
                Title = "Bevételezési Excel-tábla kiválasztása",
                Filter = "Excel munkafüzet (*.xlsx;*.xls;*.xlsb)|*.xlsx;*.xls;*.xlsb|Minden fájl (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialogus.ShowDialog(this) != true) return;
            try
            {
                // The import state is built from the chosen file and the receipt's supplier. If
                // building it throws, the error is shown and the previous import state is kept.
                bevetelezesiAdatok.ExcelImportAllapot = new ExcelBevetelezesImportAllapot(_adatbazis, dialogus.FileName, bevetelezesiAdatok.BeszallitoId);
                munkalapKezelo.FrissitBevetelezesMunkalapot(bevetelezesiAdatok);
            }
            catch (Exception hiba)
            {
                FelhasznaloiUzenetMegjelenitese("Az Excel-bevételezés nem indítható:\r\n\r\n" + hiba.Message, "Excelből bevételezés", MessageBoxImage.Error);
            }
        }

        private bool MunkalapKezelo_ExcelBevetelezesAtadasaKerve(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
        {
            var allapot = bevetelezesiAdatok?.ExcelImportAllapot;
            // No pending import counts as a successful handover.
            if (allapot == null) return true;
            // The transfer saves only product-master changes through the callback. When it fails,
            // hiba holds the message to show.
            if (!allapot.TryAtadBevetelezesbe(bevetelezesiAdatok.TetelTabla, bevetelezesiAdatok.BeszallitoId, () =>
            {
                // Csak az importból származó termék- és beszállítókapcsolat-rekordok mennek vissza;
                // a bevételezés tábláit a legutolsó, Mentés gombos állapot tartja meg.
                SqliteAdatbazisService.MentExcelBevetelezesTermekTorzsModositastAtomikusan(_adatbazis);
            }, out var hiba))
            {
                FelhasznaloiUzenetMegjelenitese(hiba, "Excelből bevételezés", MessageBoxImage.Warning);
                // Finds the first imported row whose product id no longer exists in leltar and
                // moves the user to it.
                var hianyzoTermekuSor = allapot.Sorok.FirstOrDefault(sor => sor.TermekId.HasValue && _adatbazis.Tables["leltar"].Rows.Find(sor.TermekId.Value) == null);
                if (hianyzoTermekuSor != null) munkalapKezelo.MutatHianyzoExcelTermeket(allapot, hianyzoTermekuSor);
                return false;
            }
            // After a successful transfer the import state is cleared, and views that depend on
            // the database are refreshed.
            bevetelezesiAdatok.ExcelImportAllapot = null;
            FrissitAdatbazisFuggoNezeteket();
            munkalapKezelo.FrissitBevetelezesMunkalapot(bevetelezesiAdatok);
            return true;
        }

        /// <summary>
        /// Makes the chosen product receivable and saves it atomically. The bool tells the caller
        /// whether it can use the product, and product state is refreshed either way.
        /// </summary>
        private bool MunkalapKezelo_ExcelBevetelezesiTermekElerhetoveTeteleKerve(DataRow termek)
        {
            try
            {
                ExcelBevetelezesiTermekKivalasztasKezelo.BiztositBevetelezhetoAllapotot(
                    _adatbazis,
                    termek,
                    () =>
                    {
                        SqliteAdatbazisService.MentExcelBevetelezesiTermekElerhetoveTeteltAtomikusan(_adatbazis);
                    });
                FrissitTermekAllapotValtozasUtan();
                return true;
            }
            catch (Exception hiba)
            {
                FrissitTermekAllapotValtozasUtan();
                FelhasznaloiUzenetMegjelenitese("A kiválasztott termék aktiválása nem sikerült:\r\n\r\n" + hiba.Message, "Termék kiválasztása", MessageBoxImage.Error);
                return false;
            }
        }

        private void BezarKulsoNezeteket()
        {
            // Every overlay is closed first. Afterwards the manager is told whether any of these
            // overlays is still visible, which covers a close that did not hide its view.
            if (bizonylatMegjelenito.Visibility == Visibility.Visible) BezarBizonylatMegjelenito();
            BezarNavSzamlaOsszehasonlitot();
            navBejovoSzamlakHost.Visibility = Visibility.Collapsed;
            BezarPartnerSort();
            tablaMegjelenitoPanel.Visibility = Visibility.Collapsed;
            cimkeSablonSzerkesztoPanelHost.Visibility = Visibility.Collapsed;
            BezarSzallitolevelEloNezetetHaNyitva();
            munkalapKezelo.KulsoNezetLathatosagaValtozott(
                bizonylatMegjelenito.Visibility == Visibility.Visible
                || navSzamlaOsszehasonlito.Visibility == Visibility.Visible
                || tablaMegjelenitoPanel.Visibility == Visibility.Visible
                || cimkeSablonSzerkesztoPanelHost.Visibility == Visibility.Visible
                || szallitolevelEloNezet.Visibility == Visibility.Visible);
        }

        /// <summary>
        /// Checks the overlays in a fixed priority order and falls back to the worksheet manager's
        /// own view key. The document viewer maps to "szamla" only when its type key is exactly
        /// "szamla", and to "nyugta" otherwise.
        /// </summary>
        internal void FrissitFejlecKijelolestAktivNezetAlapjan()
        {
            if (navBejovoSzamlakHost.Visibility == Visibility.Visible)
            {
                FrissitFejlecValasztoKijelolest("nav-bejovo");
                return;
            }

            if (navSzamlaOsszehasonlito.Visibility == Visibility.Visible)
            {
                FrissitFejlecValasztoKijelolest("nav-kiolvasas");
                return;
            }

            if (bizonylatMegjelenito.Visibility == Visibility.Visible)
            {
                FrissitFejlecValasztoKijelolest(
                    string.Equals(_aktivBizonylatTipusKulcs, "szamla", StringComparison.Ordinal) ? "szamla" : "nyugta");
                return;
            }

            if (tablaMegjelenitoPanel.Visibility == Visibility.Visible)
            {
                FrissitFejlecValasztoKijelolest("tablak");
                return;
            }

            if (cimkeSablonSzerkesztoPanelHost.Visibility == Visibility.Visible)
            {
                FrissitFejlecValasztoKijelolest("cimkesablonok");
                return;
            }

            FrissitFejlecValasztoKijelolest(munkalapKezelo.AktivNezetKulcs);
        }

        /// <summary>
        /// Each header button is checked exactly when its key matches, so an unknown key unchecks
        /// all of them.
        /// </summary>
        private void FrissitFejlecValasztoKijelolest(string aktivKulcs)
        {
            FrissitFejlecGombKijelolest(fejlecMunkalapGomb, aktivKulcs == "munkalap");
            FrissitFejlecGombKijelolest(fejlecSzallitolevelekGomb, aktivKulcs == "szallitolevelek");
            FrissitFejlecGombKijelolest(fejlecBevetelezesekGomb, aktivKulcs == "bevetelezesek");
            FrissitFejlecGombKijelolest(fejlecNavBejovoGomb, aktivKulcs == "nav-bejovo");
            FrissitFejlecGombKijelolest(fejlecNyugtakGomb, aktivKulcs == "nyugta");
            FrissitFejlecGombKijelolest(fejlecSzamlakGomb, aktivKulcs == "szamla");
            FrissitFejlecGombKijelolest(fejlecNavKiolvasasGomb, aktivKulcs == "nav-kiolvasas");
            FrissitFejlecGombKijelolest(fejlecLeltarozasGomb, aktivKulcs == "leltarozas");
            FrissitFejlecGombKijelolest(fejlecTablakGomb, aktivKulcs == "tablak");
            FrissitFejlecGombKijelolest(fejlecCimkesablonokGomb, aktivKulcs == "cimkesablonok");
        }

        private static void FrissitFejlecGombKijelolest(RadioButton gomb, bool kivalasztott)
        {
            gomb.IsChecked = kivalasztott;
        }

        /// <summary>
        /// Gate run before every header view switch. When the hosted NAV inbound view is visible,
        /// its edits must be saved first: in read-only licence mode the goods-receipt worksheet
        /// edit, otherwise the active cell and the correction draft. On failure the header
        /// selection is restored, because the clicked radio button is already checked by then.
        /// </summary>
        private bool FonezetValtasIndithato()
        {
            if (navBejovoSzamlakHost.Visibility == Visibility.Visible
                && navBejovoSzamlakNezet != null
                && ReferenceEquals(navBejovoSzamlakHost.Child, navBejovoSzamlakNezet))
            {
                if (BizonylatLicencKapu.Aktiv?.HasznalatiAllapot().Mod == LicencHasznalatiMod.CsakOlvashato)
                {
                    if (!navBejovoSzamlakNezet.MentBevetelezesiMunkalapSzerkesztest())
                    {
                        FrissitFejlecKijelolestAktivNezetAlapjan();
                        return false;
                    }
                }
                else
                {
                    // If the active cell cannot be committed, the draft save is not attempted and
                    // a fixed message is returned. A null result means the save succeeded.
                    var mentesiHiba = navBejovoSzamlakNezet.RogzitAktivCellatMentesElott()
                        ? navBejovoSzamlakNezet.MentFuggoJavitasiPiszkozatot()
                        : "Az éppen szerkesztett cella értéke nem menthető. Javítsd a jelzett bevitelt.";
                    if (mentesiHiba != null)
                    {
                        FrissitFejlecKijelolestAktivNezetAlapjan();
                        FelhasznaloiUzenetMegjelenitese(mentesiHiba, "Piszkozatmentés", MessageBoxImage.Warning);
                        return false;
                    }
                }
            }

            // The active worksheet's edit must also be accepted before the switch is allowed.
            if (munkalapKezelo.ElfogadAktivMunkalapSzerkesztest())
            {
                return true;
            }

            FrissitFejlecKijelolestAktivNezetAlapjan();
            return false;
        }

        private void FejlecMunkalap_Click(object sender, RoutedEventArgs e)
        {
            if (!FonezetValtasIndithato())
            {
                return;
            }

            // A munkalapra váltás a többi belső rétegtől függetlenül visszaállítja az elsődleges munkafelületet.
            BezarKulsoNezeteket();
            munkalapKezelo.MutatMunkalapNezetet();
        }

        private void FejlecSzallitolevelek_Click(object sender, RoutedEventArgs e)
        {
            if (!FonezetValtasIndithato())
            {
                return;
            }

            BezarKulsoNezeteket();
            munkalapKezelo.MutatSzallitolevelekListat();
        }

        private void FejlecBevetelezesek_Click(object sender, RoutedEventArgs e)
        {
            if (!FonezetValtasIndithato())
            {
                return;
            }

            BezarKulsoNezeteket();
            // Switching to goods receipts here means closing the overlays and clearing the product
            // filter on receipts.
            TorolBevetelezesTermekSzurest();
        }

        private void FejlecLeltarozas_Click(object sender, RoutedEventArgs e)
        {
            if (!FonezetValtasIndithato())
            {
                return;
            }

            BezarKulsoNezeteket();
            munkalapKezelo.MutatKeszletkorrekciokListat();
        }

        private void FejlecNyugtak_Click(object sender, RoutedEventArgs e)
        {
            if (!FonezetValtasIndithato())
            {
                return;
            }

            // Receipts and invoices close only the NAV comparison before switching the document
            // viewer, and the header selection is re-synced afterwards.
            BezarNavSzamlaOsszehasonlitot();
            ValtBizonylatMegjelenitot("nyugta");
            FrissitFejlecKijelolestAktivNezetAlapjan();
        }

        private void FejlecSzamlak_Click(object sender, RoutedEventArgs e)
        {
            if (!FonezetValtasIndithato())
            {
                return;
            }

            BezarNavSzamlaOsszehasonlitot();
            ValtBizonylatMegjelenitot("szamla");
            FrissitFejlecKijelolestAktivNezetAlapjan();
        }
    }
}
