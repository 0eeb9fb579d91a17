/*
 * Drives the intake (bevételezés) worksheets, the document viewer panel, the daily startup backup
 * and the bulk product edits in the main window. The methods share the `_adatbazis` DataSet, the
 * worksheet manager `munkalapKezelo` and the `_aktivBizonylatTipusKulcs` field, which records
 * which document type the viewer shows. Intake opening tries views that are already open before it
 * loads from the database. Save and void run their database writes through nested callbacks. Most
 * bulk product handlers follow the same chain: get the selected ids, pick a value, confirm, then
 * run the change, and any step that returns false stops the chain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LELTAR.Szamlazas;
using System.Windows.Threading;

namespace LELTAR_WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolves an intake id to a visible worksheet and tries each source in a fixed order: an
        /// already open NAV worksheet, intake data the manager already holds, a stored NAV
        /// worksheet, and only then a fresh load from the database. Checking the cheaper sources
        /// first stops the same intake from being loaded into a second worksheet. Returns false
        /// whenever the user has been shown a message instead of a worksheet.
        /// </summary>
        private bool MegnyitBevetelezesFolytatashoz(int bevetelezesId, AlnezetVisszateresiCel? visszateresiCel = null)
        {
            // Ha már nyitva van, csak lépünk rá.
            if (munkalapKezelo.VanNavBevetelezesMunkalap(bevetelezesId))
            {
                return munkalapKezelo.MutatNavBevetelezesMunkalapot(bevetelezesId);
            }

            // Data already held by the manager is reopened directly, so the worksheet-count limit
            // below is never applied to it.
            BevetelezesiMunkalapAdatok? nyitottAdat = munkalapKezelo.NyitottBevetelezesiAdatok.FirstOrDefault(x => x.BevetelezesId == bevetelezesId);

            if (nyitottAdat != null)
            {
                return munkalapKezelo.MegnyitBevetelezesMunkalapot(nyitottAdat, visszateresiCel);
            }

            // The helper returns a nullable bool, and only null falls through to the plain load. A
            // stored NAV worksheet that fails to open returns false here and is not retried as a
            // normal intake.
            if (MegnyitTaroltNavBevetelezesiMunkalapot(bevetelezesId) is bool
                navBevetelezesSikeres)
            {
                return navBevetelezesSikeres;
            }

            // The limit of 6 applies only when no worksheet for this id exists yet. For example,
            // with 6 worksheets open, reopening an intake that already has one passes, but a
            // seventh new intake is refused.
            if (!munkalapKezelo.VanBevetelezesMunkalap(bevetelezesId) && munkalapKezelo.NyitottMunkalapokSzama >= 6)
            {
                FelhasznaloiUzenetMegjelenitese("Egyszerre legfeljebb " + 6 + " nyitott munkalap lehet.", "Munkalapok", MessageBoxImage.Information);
                return false;
            }

            // Loads the intake through the continuation loader; the final true argument is passed
            // unchanged.
            BevetelezesFolytatasEredmeny eredmeny = BevetelezesFolytatasKezelo.Betolt(_adatbazis, bevetelezesId, true);
            if (!eredmeny.Sikeres)
            {
                // The icon is chosen by priority: `Hiba` gives Error, otherwise `Tajekoztato`
                // gives Information, and anything else gives Warning.
                FelhasznaloiUzenetMegjelenitese(
                    eredmeny.Uzenet,
                    eredmeny.Cim,
                    eredmeny.Hiba ? MessageBoxImage.Error : eredmeny.Tajekoztato ? MessageBoxImage.Information : MessageBoxImage.Warning);
                return false;
            }

            // A successful result is expected to carry data, so `Adatok` is dereferenced without a
            // check.
            return munkalapKezelo.MegnyitBevetelezesMunkalapot(eredmeny.Adatok!, visszateresiCel);
        }

        /// <summary>
        /// Chooses how to show an intake from its stored state. A closed or voided intake goes to
        /// the details view with the given return target. If no metadata is found, or the intake is
        /// still open, it goes through the continuation path above.
        /// </summary>
        private bool MegnyitBevetelezestAllapotSzerint(
            int bevetelezesId,
            AlnezetVisszateresiCel visszateresiCel)
        {
            if (munkalapKezelo.VanNavBevetelezesMunkalap(bevetelezesId))
            {
                return munkalapKezelo.MutatNavBevetelezesMunkalapot(bevetelezesId);
            }

            BevetelezesListaElem? metaadat = BevetelezesListaKezelo.KeszitMetaadatot(_adatbazis, bevetelezesId);
            if (metaadat != null &&
                (metaadat.Lezart || metaadat.Ervenytelenitve))
            {
                return munkalapKezelo.MutatLezartBevetelezesReszleteket(
                    metaadat,
                    visszateresiCel);
            }

            return MegnyitBevetelezesFolytatashoz(bevetelezesId, visszateresiCel);
        }

        private bool BevetelezesRogzitese(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
        {
            // The save is delegated to the save handler, which receives callbacks bound to this
            // specific worksheet's data.
            return _bevetelezesMentesKezelo.BevetelezesRogzitese(_adatbazis, bevetelezesiAdatok, LetrehozBevetelezesMentesCallbackokat(bevetelezesiAdatok));
        }

        /// <summary>
        /// Builds the callbacks that the save handler calls back into the window. Both outcomes
        /// refresh the intake-dependent grids, but only a successful save also refreshes the
        /// worksheet selection lists. The message type is mapped to an icon: Hiba gives Error,
        /// Figyelmeztetes gives Warning, and every other type gives Information.
        /// </summary>
        private BevetelezesMentesCallbackok LetrehozBevetelezesMentesCallbackokat(BevetelezesiMunkalapAdatok adatok)
        {
            return new BevetelezesMentesCallbackok
            {
                UzenetMegjelenitese = (uzenet, cim, tipus) => FelhasznaloiUzenetMegjelenitese(
                    uzenet,
                    cim,
                    tipus == BevetelezesMentesUzenetTipus.Hiba ? MessageBoxImage.Error : tipus == BevetelezesMentesUzenetTipus.Figyelmeztetes ? MessageBoxImage.Warning : MessageBoxImage.Information),
                SikertelenMentesUtanFrissites = () => FrissitBevetelezesFuggoRacsokat(adatok.BevetelezesId),
                SikeresMentesUtanFrissites = () =>
                {
                    FrissitBevetelezesFuggoRacsokat(adatok.BevetelezesId);
                    FrissitMunkalapValasztekokat();
                },
                AdatbazisMentese = () =>
                {
                    // The database write is nested three layers deep. The split-code saver wraps
                    // the draft-closing step, and that step wraps the atomic intake save. The last
                    // argument of the atomic save is true only when at least one split NAV code
                    // source exists.
                    NavBejovoCikkszamKotesKezelo.MentBontottKodokkal(
                        _adatbazis,
                        adatok.BontottNavKodForrasok,
                        () => MentPiszkozatLezarassal(
                            adatok.PiszkozatKulcs,
                            () => SqliteAdatbazisService.MentBevetelezestAtomikusan(_adatbazis, null, adatok.BontottNavKodForrasok.Length > 0),
                            "Bevetelezes",
                            adatok.BevetelezesId));
                }
            };
        }

        /// <summary>
        /// Always redraws the table display. A worksheet refresh happens only when an id is given,
        /// and it uses metadata rebuilt from the database so closed or voided flags are current.
        /// </summary>
        private void FrissitBevetelezesFuggoRacsokat(int? bevetelezesId)
        {
            FrissitTablaMegjelenito();

            if (bevetelezesId.HasValue)
            {
                munkalapKezelo.FrissitBevetelezest(
                    bevetelezesId.Value,
                    BevetelezesListaKezelo.KeszitMetaadatot(
                        _adatbazis,
                        bevetelezesId.Value));
            }
        }

        /// <summary>
        /// Voids a saved intake after an explicit yes/no confirmation. It returns silently when the
        /// worksheet is not managed here or has no database id, because without an id there is
        /// nothing stored to void.
        /// </summary>
        private void BevetelezesSztornozasa(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
        {
            if (!munkalapKezelo.TartalmazBevetelezesMunkalapot(bevetelezesiAdatok) || !bevetelezesiAdatok.BevetelezesId.HasValue)
            {
                return;
            }

            if (!FelhasznaloiIgenNemKerdesFigyelmeztetes(
                "A bevételezés érvénytelenítésével az összes tétele visszavonásra kerül, a készlet pedig csökken a bevételezés előtti szintre (akár negatívba is).\r\n\r\nBiztosan érvényteleníted?",
                "Bevételezés érvénytelenítése"))
            {
                return;
            }

            // The void and the draft closing run together through the callback, so the atomic void
            // save happens inside the draft-closing step. An empty string is passed as the third
            // argument.
            BevetelezesSztornoEredmeny eredmeny = BevetelezesSztornoKezelo.Sztornoz(
                _adatbazis,
                bevetelezesiAdatok.BevetelezesId.Value,
                "",
                () => MentPiszkozatLezarassal(
                    bevetelezesiAdatok.PiszkozatKulcs,
                    () => SqliteAdatbazisService.MentBevetelezesSztornotAtomikusan(_adatbazis),
                    "Bevetelezes",
                    bevetelezesiAdatok.BevetelezesId));
            if (!eredmeny.Sikeres)
            {
                // On failure the worksheet stays open. The icon is Error when `Hiba` is set and
                // Warning otherwise.
                FelhasznaloiUzenetMegjelenitese(eredmeny.Uzenet, eredmeny.Cim, eredmeny.Hiba ? MessageBoxImage.Error : MessageBoxImage.Warning);
                return;
            }
            
            // The grids are refreshed while the id is still in hand, then the worksheet is closed,
            // and the result message is shown last.
            FrissitBevetelezesFuggoRacsokat(bevetelezesiAdatok.BevetelezesId);
            munkalapKezelo.ZarBevetelezesMunkalapot(bevetelezesiAdatok);
            FelhasznaloiUzenetMegjelenitese(eredmeny.Uzenet, eredmeny.Cim, MessageBoxImage.Information);
        }

        private void BizonylatokGomb_Click(object sender, RoutedEventArgs e)
        {
            // The header button always toggles the viewer for the "nyugta" type.
            ValtBizonylatMegjelenitot("nyugta");
        }

        /// <summary>
        /// Acts as a toggle. Asking for the type that is already visible closes the viewer, while
        /// any other request closes the other external views and loads the requested type. For
        /// example, with "nyugta" shown, a second "nyugta" request closes the viewer, and a
        /// "szamla" request switches to it.
        /// </summary>
        private void ValtBizonylatMegjelenitot(string tipusKulcs)
        {
            if (bizonylatMegjelenito.Visibility == Visibility.Visible
                && string.Equals(
                    _aktivBizonylatTipusKulcs,
                    tipusKulcs,
                    StringComparison.Ordinal))
            {
                BezarBizonylatMegjelenito();
                return;
            }

            BezarKulsoNezeteket();
            _aktivBizonylatTipusKulcs = tipusKulcs;
            bizonylatMegjelenito.Betolt(_adatbazis, tipusKulcs);
            // Only the "szamla" type starts the background NAV refresh, and it passes false.
            if (tipusKulcs == "szamla")
            {
                InditNavKimenoHatterfrissitest(_adatbazis, false);
            }

            bizonylatMegjelenito.Visibility = Visibility.Visible;
            // The manager is told that an external view now covers the worksheets, and the
            // settings button visibility is recalculated from that.
            munkalapKezelo.KulsoNezetLathatosagaValtozott(true);
            FrissitBeallitasokGombLathatosagat();
        }

        /// <summary>
        /// Opens a sale that was chosen from a search result. Only the table panel is hidden here;
        /// the other external views are left as they are. The viewer is loaded for the header's own
        /// type before the header's id is selected, so the selection is made in the matching list.
        /// </summary>
        private void BizonylatMegjelenito_KeresesiEladasMegnyitasaKerve(BizonylatListaElem fejlec)
        {
            if (fejlec == null)
            {
                return;
            }

            tablaMegjelenitoPanel.Visibility = Visibility.Collapsed;
            _aktivBizonylatTipusKulcs = fejlec.TipusKulcs;
            bizonylatMegjelenito.Betolt(_adatbazis, fejlec.TipusKulcs);
            bizonylatMegjelenito.Visibility = Visibility.Visible;
            bizonylatMegjelenito.KivalasztBizonylat(fejlec.Azonosito);
            munkalapKezelo.KulsoNezetLathatosagaValtozott(true);
            FrissitBeallitasokGombLathatosagat();
        }

        /// <summary>
        /// Opens an intake from the viewer's search as a sub-view and supplies a "back to search"
        /// target. The restore action for the current background view is captured before anything
        /// is hidden, so it reflects the state the user came from.
        /// </summary>
        private void BizonylatMegjelenito_KeresesiBevetelezesMegnyitasaKerve(int bevetelezesId)
        {
            Action hatterNezetVisszaallitasa =
                munkalapKezelo.KeszitAktualisNezetVisszaallitast();
            // Only an exact "szamla" key keeps the invoice view. Any other value, including null,
            // maps to "nyugta".
            string fonezetKulcs =
                string.Equals(
                    _aktivBizonylatTipusKulcs,
                    "szamla",
                    StringComparison.Ordinal)
                ? "szamla"
                : "nyugta";
            var visszateresiCel = new AlnezetVisszateresiCel(
                fonezetKulcs,
                "Vissza a kereséshez",
                () =>
                {
                    hatterNezetVisszaallitasa();
                    VisszaallitBizonylatMegjelenitot(
                        fonezetKulcs);
                });

            // The viewer is hidden but its loaded content and type key are kept, so the return
            // action can show it again without reloading.
            ElrejtBizonylatMegjelenitotAlnezethez();
            if (!MegnyitBevetelezestAllapotSzerint(
                    bevetelezesId,
                    visszateresiCel))
            {
                // If the intake could not be opened, the previous view is restored at once.
                // Otherwise the user would be left with the viewer hidden and nothing in its
                // place.
                hatterNezetVisszaallitasa();
                VisszaallitBizonylatMegjelenitot(
                    fonezetKulcs);
            }
        }

        /// <summary>
        /// Hides the viewer for a sub-view. Unlike closing it, this leaves
        /// `_aktivBizonylatTipusKulcs` set.
        /// </summary>
        private void ElrejtBizonylatMegjelenitotAlnezethez()
        {
            bizonylatMegjelenito.Visibility = Visibility.Collapsed;
            munkalapKezelo.KulsoNezetLathatosagaValtozott(false);
            FrissitBeallitasokGombLathatosagat();
        }

        /// <summary>
        /// Shows the viewer again with whatever it last loaded, because `Betolt` is not called
        /// here. The header selection is then synced to the active view.
        /// </summary>
        private void VisszaallitBizonylatMegjelenitot(string tipusKulcs)
        {
            _aktivBizonylatTipusKulcs = tipusKulcs;
            bizonylatMegjelenito.Visibility = Visibility.Visible;
            munkalapKezelo.KulsoNezetLathatosagaValtozott(true);
            FrissitBeallitasokGombLathatosagat();
            FrissitFejlecKijelolestAktivNezetAlapjan();
        }

        private void BizonylatMegjelenito_BezarasKerve(object sender, EventArgs e)
        {
            BezarBizonylatMegjelenito();
        }

        /// <summary>
        /// Closes the viewer and clears the active type key. The external-view flag passed to the
        /// manager stays true only if the table panel is still visible.
        /// </summary>
        private void BezarBizonylatMegjelenito()
        {
            if (bizonylatMegjelenito == null)
            {
                return;
            }

            bizonylatMegjelenito.Visibility = Visibility.Collapsed;
            _aktivBizonylatTipusKulcs = null;
            munkalapKezelo.KulsoNezetLathatosagaValtozott(tablaMegjelenitoPanel.Visibility == Visibility.Visible);
            FrissitBeallitasokGombLathatosagat();
            FrissitFejlecKijelolestAktivNezetAlapjan();
        }

        /// <summary>
        /// Refreshes the viewer only while it is visible, keeping its current selection, and uses
        /// the stored type key.
        /// </summary>
        private void FrissitBizonylatMegjelenitoHaNyitva()
        {
            if (bizonylatMegjelenito?.Visibility == Visibility.Visible)
            {
                bizonylatMegjelenito.FrissitAdatbazistKivalasztasMegorzesevel(
                    _adatbazis,
                    _aktivBizonylatTipusKulcs);
            }
        }

        private void BiztonsagiMentesBeallitasMenu_Click(object sender, RoutedEventArgs e)
        {
            // The backup settings dialog is shown modally and owned by this window.
            BiztonsagiMentesBeallitasWindow ablak = new BiztonsagiMentesBeallitasWindow
            {
                Owner = this
            };

            ablak.ShowDialog();
        }

        /// <summary>
        /// Makes at most one automatic backup per calendar day, and only if the active database
        /// file exists. A missing backup folder produces a warning and no backup. The day is
        /// recorded only after the backup succeeds, so a failed attempt is retried on the next
        /// call.
        /// </summary>
        private void KeszitNapiAutomatikusBiztonsagiMentest()
        {
            if (!File.Exists(AktivAdatbazisFajlKezelo.AktivAdatbazisUt()))
            {
                return;
            }

            BiztonsagiMentesBeallitasok beallitasok = BiztonsagiMentesBeallitasTarolo.Betolt();

            if (string.IsNullOrWhiteSpace(beallitasok.MentesiKonyvtarUt))
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A biztonsági mentés helye még nincs beállítva.\r\n\r\n" +
                    "Az automatikus biztonsági mentés ezért nem készült el. " +
                    "A Beállítások / Biztonsági mentés helye menüpontban válassz az eredeti adatbázistól eltérő meghajtót.",
                    "Biztonsági mentés nincs beállítva",
                    MessageBoxImage.Warning);
                return;
            }

            string maiNap = DateTime.Today.ToString("yyyy-MM-dd");
            // The stored value is compared ordinally with today's date formatted as yyyy-MM-dd. An
            // exact match means today's backup has already been made.
            if (string.Equals(beallitasok.UtolsoAutomatikusMentesNap, maiNap, StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                AdatbazisBiztonsagiMentesKezelo.KeszitAutomatikusIndulasiBiztonsagiMentest();
                // The date is stored only after the backup call has returned without an exception.
                beallitasok.UtolsoAutomatikusMentesNap = maiNap;
                BiztonsagiMentesBeallitasTarolo.Ment(beallitasok);
            }
            catch (Exception ex)
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A napi automatikus biztonsági mentés nem sikerült.\r\n\r\n" +
                    ex.Message +
                    "\r\n\r\nAz aktív adatbázis nem változott.",
                    "Biztonsági mentési hiba",
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Factory for the label template editor panel. It is used only the first time the panel is
        /// needed, and because it is settable another constructor can be supplied.
        /// </summary>
        internal Func<DataSet?, CimkeSablonSzerkesztoPanel> CimkeSablonPanelFactory { get; set; }
            = static adatbazis => new CimkeSablonSzerkesztoPanel(adatbazis);

        /// <summary>
        /// Shows the label template editor as an external view, but only if switching the main view
        /// is allowed now. The panel is created once and reused, and it is handed the current
        /// DataSet every time it is shown.
        /// </summary>
        private void FejlecCimkesablonok_Click(object sender, RoutedEventArgs e)
        {
            if (!FonezetValtasIndithato())
            {
                return;
            }

            BezarKulsoNezeteket();

            if (cimkeSablonSzerkesztoPanel == null)
            {
                cimkeSablonSzerkesztoPanel = CimkeSablonPanelFactory(_adatbazis);
            }

            cimkeSablonSzerkesztoPanel.FrissitAdatbazist(_adatbazis);
            // The panel is placed into its host only once, so the same instance is not assigned
            // again on later opens.
            if (cimkeSablonSzerkesztoPanelHost.Content == null)
            {
                cimkeSablonSzerkesztoPanelHost.Content = cimkeSablonSzerkesztoPanel;
            }
            cimkeSablonSzerkesztoPanelHost.Visibility = Visibility.Visible;
            munkalapKezelo.KulsoNezetLathatosagaValtozott(true);
            FrissitFejlecValasztoKijelolest("cimkesablonok");
        }

        /// <summary>
        /// Opens the button's context menu on a normal click, placed below the button. The supplier
        /// menu items have their availability updated first, so they match the current selection.
        /// </summary>
        private void TermekCsoportosMuveletek_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button gomb && gomb.ContextMenu != null)
            {
                FrissitBeszallitoMuveletekElerhetoseget();
                gomb.ContextMenu.PlacementTarget = gomb;
                gomb.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                gomb.ContextMenu.IsOpen = true;
            }
        }

        private void TermekKategoriaValtas_Click(object sender, RoutedEventArgs e)
        {
            // Both steps must succeed: the selection must be non-empty and the user must pick or
            // enter a category. Either one returning false cancels the action with no change.
            if (!ProbalKijeloltTermekAzonositokatKerni("módosítandó", "Kategóriaváltás", out List<int> termekAzonositok)
                || !ProbalSzovegesErteketValasztani("Kategóriaváltás", "Válaszd ki vagy írd be az új kategóriát.", KategoriaNevek(), true, out string kategoria))
            {
                return;
            }

            // Writes the chosen value into the "kat_str" column of every selected product. The
            // last argument is the summary line used for the operation.
            FuttatCsoportosTermekMezoBeallitast(termekAzonositok, "kat_str", kategoria, "Kategóriaváltás", "Új kategória: " + kategoria);
        }

        private void TermekAfaBeallitas_Click(object sender, RoutedEventArgs e)
        {
            if (!ProbalKijeloltTermekAzonositokatKerni("módosítandó", "ÁFA beállítása", out List<int> termekAzonositok)
                || !ProbalSzovegesErteketValasztani("ÁFA beállítása", "Válaszd ki az új ÁFA-kulcsot.", AfaValasztekKezelo.Valasztek(), false, out string afa))
            {
                return;
            }

            // The same bulk field setter is used with the "afa" column, and the choices come only
            // from `AfaValasztekKezelo.Valasztek()`.
            FuttatCsoportosTermekMezoBeallitast(termekAzonositok, "afa", afa, "ÁFA beállítása", "Új ÁFA: " + afa);
        }

        private void TermekFadBekapcsolas_Click(object sender, RoutedEventArgs e)
        {
            FuttatFadBeallitast(true);
        }

        private void TermekFadKikapcsolas_Click(object sender, RoutedEventArgs e)
        {
            FuttatFadBeallitast(false);
        }

        private void TermekMertekegysegBeallitas_Click(object sender, RoutedEventArgs e)
        {
            // Offers a fixed list of units, and the chosen value is written to the "me" column.
            if (!ProbalKijeloltTermekAzonositokatKerni("módosítandó", "Mértékegység beállítása", out List<int> termekAzonositok)
                || !ProbalSzovegesErteketValasztani("Mértékegység beállítása", "Válaszd ki vagy írd be az új mértékegységet.", new[] { "db", "kg", "g", "l", "ml", "m" }, true, out string mertekegyseg))
            {
                return;
            }

            FuttatCsoportosTermekMezoBeallitast(termekAzonositok, "me", mertekegyseg, "Mértékegység beállítása", "Új mértékegység: " + mertekegyseg);
        }
        private void TermekKeszletkezelesBekapcsolas_Click(object sender, RoutedEventArgs e)
        {
            FuttatKeszletkezelesBeallitast(true);
        }

        private void TermekKeszletkezelesKikapcsolas_Click(object sender, RoutedEventArgs e)
        {
            FuttatKeszletkezelesBeallitast(false);
        }

        private void TermekBeszallitoBeallitas_Click(object sender, RoutedEventArgs e)
        {
            FuttatBeszallitoMuveletet(false);
        }

        private void TermekAlternativBeszallitoHozzaadas_Click(object sender, RoutedEventArgs e)
        {
            FuttatBeszallitoMuveletet(true);
        }

        /// <summary>
        /// Groups the selected products under a new logical product. Selection, name entry and
        /// confirmation must all succeed. The name prompt gets an empty suggestion list because the
        /// name is new.
        /// </summary>
        private void LogikaiTermekLetrehozas_Click(object sender, RoutedEventArgs e)
        {
            if (!ProbalKijeloltTermekAzonositokatKerni("csoportosítandó", "Logikai termék létrehozása", out List<int> termekAzonositok)
                || !ProbalSzovegesErteketValasztani("Logikai termék létrehozása", "Add meg az új logikai termék nevét.", Array.Empty<string>(), true, out string logikaiTermekNev)
                || !MegerositCsoportosMuveletet(termekAzonositok.Count, "Új logikai termék: " + logikaiTermekNev, "Logikai termék létrehozása"))
            {
                return;
            }

            // The change and its save run inside `FuttatCsoportosTermekMuveletet`, which receives
            // a title, the action and a success message.
            FuttatCsoportosTermekMuveletet("Logikai termék létrehozása",
                () => CsoportosTermekMuveletKezelo.LetrehozLogikaiTermeket(_adatbazis, termekAzonositok, logikaiTermekNev, MentCsoportosTermekAdatmodositast),
                "A logikai termék létrejött.");
        }

        /// <summary>
        /// The list of existing logical products is checked before asking for a selection, so the
        /// user never gets an empty list to choose from. The confirmation text warns that any
        /// earlier group membership is overwritten.
        /// </summary>
        private void LogikaiTermekHozzarendeles_Click(object sender, RoutedEventArgs e)
        {
            IReadOnlyList<string> nevek = CsoportosTermekMuveletKezelo.LogikaiTermekNevek(_adatbazis);
            if (nevek.Count == 0)
            {
                FelhasznaloiUzenetMegjelenitese("Még nincs létrehozott logikai termék.", "Logikai termék", MessageBoxImage.Information);
                return;
            }

            if (!ProbalKijeloltTermekAzonositokatKerni("hozzárendelendő", "Logikai termékhez rendelés", out List<int> termekAzonositok)
                || !ProbalSzovegesErteketValasztani("Logikai termékhez rendelés", "Válaszd ki a logikai terméket.", nevek, false, out string logikaiTermekNev)
                || !MegerositCsoportosMuveletet(termekAzonositok.Count, "Logikai termék: " + logikaiTermekNev + "\r\nA korábbi csoporttagság felülíródik.", "Logikai termékhez rendelés"))
            {
                return;
            }

            FuttatCsoportosTermekMuveletet("Logikai termékhez rendelés",
                () => CsoportosTermekMuveletKezelo.HozzarendelLogikaiTermekhez(_adatbazis, termekAzonositok, logikaiTermekNev, MentCsoportosTermekAdatmodositast),
                "A hozzárendelés megtörtént.");
        }

        private void LogikaiTermekLevalasztas_Click(object sender, RoutedEventArgs e)
        {
            // Removes the selected products from their logical product group after confirmation;
            // nothing else is asked.
            if (!ProbalKijeloltTermekAzonositokatKerni("leválasztandó", "Leválasztás logikai termékről", out List<int> termekAzonositok)
                || !MegerositCsoportosMuveletet(termekAzonositok.Count, "A kijelölt termékek elveszítik a logikai termékcsoportjukat.", "Leválasztás logikai termékről"))
            {
                return;
            }

            FuttatCsoportosTermekMuveletet("Leválasztás logikai termékről",
                () => CsoportosTermekMuveletKezelo.LevalasztLogikaiTermekrol(_adatbazis, termekAzonositok, MentCsoportosTermekAdatmodositast),
                "A leválasztás megtörtént.");
        }

        /// <summary>
        /// Deletes a logical product chosen by name and needs no product selection. The
        /// confirmation defaults to no and states that the member products remain.
        /// </summary>
        private void LogikaiTermekTorles_Click(object sender, RoutedEventArgs e)
        {
            IReadOnlyList<string> nevek = CsoportosTermekMuveletKezelo.LogikaiTermekNevek(_adatbazis);
            if (nevek.Count == 0)
            {
                FelhasznaloiUzenetMegjelenitese("Nincs törölhető logikai termék.", "Logikai termék törlése", MessageBoxImage.Information);
                return;
            }

            if (!ProbalSzovegesErteketValasztani("Logikai termék törlése", "Válaszd ki a megszüntetendő logikai terméket.", nevek, false, out string logikaiTermekNev)
                || !FelhasznaloiIgenNemKerdesFigyelmeztetesAlapertelmezettNem("A logikai termék megszűnik, de a tagtermékek nem törlődnek.\r\n\r\n" + logikaiTermekNev + "\r\n\r\nFolytatod?", "Logikai termék törlése"))
            {
                return;
            }

            FuttatCsoportosTermekMuveletet("Logikai termék törlése",
                () => CsoportosTermekMuveletKezelo.TorolLogikaiTermeket(_adatbazis, logikaiTermekNev, MentCsoportosTermekAdatmodositast),
                "A logikai termék megszűnt; a tagtermékek megmaradtak.");
        }

        private void TermekTorles_Click(object sender, RoutedEventArgs e)
        {
            // Deletion from the menu asks for a full view refresh and adds no extra protected ids.
            if (ProbalKijeloltTermekAzonositokatKerni("törlendő", "Termékek törlése", out List<int> termekAzonositok))
            {
                TorolTorzsTermekeket(termekAzonositok, true, Array.Empty<int>());
            }
        }

        /// <summary>
        /// Deletes a single product row for other callers. Rows that are null, deleted, detached or
        /// not from the current DataSet's "leltar" table are rejected with false. The id is read
        /// from the row before deletion, and only a partial view refresh follows.
        /// </summary>
        internal bool TorolTorzsTermeket(DataRow termek, IEnumerable<int>? tovabbiVedettTermekek = null)
        {
            if (termek == null
                || termek.RowState == DataRowState.Deleted
                || termek.RowState == DataRowState.Detached
                || !ReferenceEquals(termek.Table, _adatbazis?.Tables["leltar"]))
            {
                return false;
            }

            return TorolTorzsTermekeket(
                new List<int> { Convert.ToInt32(termek["azonosito"]) },
                teljesNezetFrissites: false,
                tovabbiVedettTermekek ?? Array.Empty<int>());
        }

        /// <summary>
        /// A full refresh rebuilds every database-dependent view. Otherwise only the product table
        /// filter and the database menus are updated.
        /// </summary>
        private void FrissitTermekTorlesUtan(bool teljesNezetFrissites)
        {
            if (teljesNezetFrissites)
            {
                FrissitAdatbazisFuggoNezeteket();
                return;
            }

            AlkalmazTermekTablaSzurest();
            FrissitAdatbazisMuveletMenuket();
        }

        /// <summary>
        /// Checks which of the selected products may be deleted, asks for confirmation and deletes
        /// only the deletable ones. The protection set is built from the extra protected ids. For
        /// example, with 5 selected and 2 blocked, the summary lists the blocked ones, 3 are
        /// deleted, and the reported count comes from the delete call itself.
        /// </summary>
        private bool TorolTorzsTermekeket(List<int> termekAzonositok, bool teljesNezetFrissites, IEnumerable<int> tovabbiVedettTermekek)
        {
            TermekTorlesVizsgalat vizsgalat = CsoportosTermekMuveletKezelo.VizsgalTermekTorleseket(
                _adatbazis,
                termekAzonositok,
                KeszitTermekTorlesVedelmet(tovabbiVedettTermekek),
                null);

            bool egyTermek = termekAzonositok.Count == 1;
            string cim = egyTermek ? "Termék törlése" : "Termékek törlése";
            // The product name is read before deletion, because the row no longer exists
            // afterwards.
            string termekNev = egyTermek ? TermekMegnevezese(termekAzonositok[0]) : string.Empty;

            if (vizsgalat.TorolhetoTermekAzonositok.Count == 0)
            {
                // When nothing can be deleted, a single product shows its first blocking reason
                // and a multiple selection shows the summary. Nothing is deleted in either case.
                FelhasznaloiUzenetMegjelenitese(
                    egyTermek
                        ? "A termék nem törölhető: " + termekNev + "\r\n\r\n" + vizsgalat.NemTorolhetoTermekek.Values.FirstOrDefault()
                        : TermekTorlesOsszegzes(vizsgalat),
                    cim,
                    MessageBoxImage.Warning);
                return false;
            }

            string kerdes = egyTermek
                ? "A következő termék véglegesen törlődik:\r\n\r\n" + termekNev + "\r\n\r\nFolytatod?"
                : TermekTorlesOsszegzes(vizsgalat) + "\r\n\r\nA törölhető termékek véglegesen törlődnek. Folytatod?";

            // The confirmation defaults to no, because the deletion is final.
            if (!FelhasznaloiIgenNemKerdesFigyelmeztetesAlapertelmezettNem(kerdes, cim))
            {
                return false;
            }

            try
            {
                // The protection set is built again for the delete call instead of reusing the
                // first one. Saving goes through the atomic deletion save.
                int torolt = CsoportosTermekMuveletKezelo.TorolTermekeket(
                    _adatbazis,
                    vizsgalat.TorolhetoTermekAzonositok,
                    KeszitTermekTorlesVedelmet(tovabbiVedettTermekek),
                    () => MentTorlesekAtomikusan(),
                    null);
                FrissitTermekTorlesUtan(teljesNezetFrissites);
                FelhasznaloiUzenetMegjelenitese(
                    egyTermek
                        ? "A termék törölve: " + termekNev
                        : "Törölt termékek: " + torolt,
                    cim,
                    MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                // The views are refreshed even after a failure, so the display matches whatever
                // the DataSet now contains.
                FrissitTermekTorlesUtan(teljesNezetFrissites);
                FelhasznaloiUzenetMegjelenitese(
                    (egyTermek ? "A termék törlése nem történt meg:\r\n\r\n" : "A termékek törlése nem történt meg:\r\n\r\n") + ex.Message,
                    cim,
                    MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Turns stock tracking on or off for the selected products after confirmation. The title
        /// is used both as the confirmation detail and as the caption.
        /// </summary>
        private void FuttatKeszletkezelesBeallitast(bool keszletkezelt)
        {
            string cim = keszletkezelt ? "Készletkezelés bekapcsolása" : "Készletkezelés kikapcsolása";
            if (!ProbalKijeloltTermekAzonositokatKerni("módosítandó", cim, out List<int> termekAzonositok)
                || !MegerositCsoportosMuveletet(termekAzonositok.Count, cim, cim))
            {
                return;
            }

            FuttatCsoportosTermekMuveletet(cim,
                () => CsoportosTermekMuveletKezelo.BeallitKeszletkezelest(_adatbazis, termekAzonositok, keszletkezelt, MentCsoportosTermekAdatmodositast),
                "A készletkezelési beállítás megtörtént.");
        }

        /// <summary>
        /// Sets the supplier or adds an alternative supplier for the selected products. The checks
        /// run in order: at least one supplier must exist, the selection must be non-empty, and
        /// then the link-count rule must hold.
        /// </summary>
        private void FuttatBeszallitoMuveletet(bool alternativHozzaadas)
        {
            string cim = alternativHozzaadas ? "Alternatív beszállító hozzáadása" : "Beszállító beállítása";
            IReadOnlyList<string> beszallitok = BeszallitoNevek();
            if (beszallitok.Count == 0)
            {
                FelhasznaloiUzenetMegjelenitese("Nincs választható beszállító.", cim, MessageBoxImage.Warning);
                return;
            }

            if (!ProbalKijeloltTermekAzonositokatKerni("módosítandó", cim, out List<int> termekAzonositok))
            {
                return;
            }

            // Adding an alternative requires every product to have at least one supplier link
            // already. Setting a supplier requires every product to have at most one. For example,
            // a selection where one product has 2 links is refused for setting but allowed for
            // adding.
            bool helyesKeszlet = alternativHozzaadas
                ? termekAzonositok.All(termekId => BeszallitoKapcsolatokSzama(termekId) > 0)
                : termekAzonositok.All(termekId => BeszallitoKapcsolatokSzama(termekId) <= 1);

            if (!helyesKeszlet)
            {
                FelhasznaloiUzenetMegjelenitese(
                    alternativHozzaadas
                        ? "Alternatív beszállító csak olyan kijelöléshez adható, amelyben minden terméknek van már beszállítója."
                        : "A beszállító beállítása csak olyan kijelölésen használható, amelyben minden terméknek legfeljebb egy beszállítója van.",
                    cim,
                    MessageBoxImage.Information);
                return;
            }

            if (!ProbalSzovegesErteketValasztani(cim, "Válaszd ki a beszállítót.", beszallitok, false, out string beszallitoNev, true)
                || !MegerositCsoportosMuveletet(termekAzonositok.Count, "Beszállító: " + beszallitoNev, cim))
            {
                return;
            }

            // Both branches save through the atomic supplier-link save; only the handler call
            // differs.
            FuttatCsoportosTermekMuveletet(cim,
                () => alternativHozzaadas
                    ? CsoportosTermekMuveletKezelo.HozzaadAlternativBeszallitot(_adatbazis, termekAzonositok, beszallitoNev, () => SqliteAdatbazisService.MentTermekBeszallitoKapcsolatokatAtomikusan(_adatbazis))
                    : CsoportosTermekMuveletKezelo.BeallitBeszallitot(_adatbazis, termekAzonositok, beszallitoNev, () => SqliteAdatbazisService.MentTermekBeszallitoKapcsolatokatAtomikusan(_adatbazis)),
                "A beszállítói kapcsolatok módosítása megtörtént.");
        }
    }
}
