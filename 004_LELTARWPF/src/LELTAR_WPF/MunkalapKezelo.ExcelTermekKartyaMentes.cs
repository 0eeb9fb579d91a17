/*
 * Drives the product card that sits over the Excel receipt-import grid. The card either edits the
 * product bound to an import row or, when its state holds no edited product, creates a new one.
 * Opening the card fills the shared excelUjTermekKartyaAllapot and the excelTermekKereso* fields,
 * and every later step reads them. A scanned or saved barcode goes through a wrapper, a list check
 * with optional conflict resolution, and a per-code check. Saving validates the fields, re-runs
 * the barcode check only when the state is not marked checked, then calls the edit or create
 * callback and re-binds the row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo
    {
        /// <summary>
        /// Opens the card in edit mode. The product row is kivalasztottTermek if given, otherwise a
        /// primary-key lookup of sor.TermekId in the "leltar" table. It returns silently if any
        /// argument or either panel control is null. keresobolNyitva is kept in the state, and
        /// closing and saving use it to decide whether the search panel stays open.
        /// </summary>
        private void MutatExcelTermekModositoKartyat(
            MunkalapAllapot munkalap,
            ExcelBevetelezesImportAllapot allapot,
            ExcelBevetelezesSorModel sor,
            DataGrid racs,
            DataRow? kivalasztottTermek = null,
            bool keresobolNyitva = false)
        {
            if (munkalap is null || allapot is null || sor is null || racs is null
                || excelTermekKeresoPanel is null || excelUjTermekKartya is null) return;

            // If the "leltar" table is absent, ?. yields null and the not-found warning below is
            // shown.
            var termek = kivalasztottTermek
                         ?? (sor.TermekId.HasValue
                             ? allapot.Adatbazis.Tables["leltar"]?.Rows.Find(sor.TermekId.Value)
                             : null);
            // A deleted or detached row, or one without an id, cannot be edited, so the method
            // stops before touching any card state.
            if (termek is null || termek.RowState == DataRowState.Deleted
                || termek.RowState == DataRowState.Detached || termek.IsNull("azonosito"))
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    "A sorhoz kötött termék már nem található a terméktörzsben.",
                    "Termék módosítása",
                    MessageBoxImage.Warning);
                return;
            }

            // Commits the cell first so its pending value reaches the row, then commits the row
            // itself, so the grid holds final values before the card takes over.
            racs.CommitEdit(DataGridEditingUnit.Cell, true);
            racs.CommitEdit(DataGridEditingUnit.Row, true);
            racs.SelectedItem = sor;
            MegszakitExcelVonalkodHozzarendelest();

            // Loaded once and stored as EredetiVonalkodok. The per-code check accepts these codes
            // even when another product also carries them.
            var vonalkodok = TermekVonalkodok(
                allapot.Adatbazis,
                Convert.ToInt32(termek["azonosito"]));
            excelTermekKeresoMunkalap = munkalap;
            excelTermekKeresoAllapot = allapot;
            excelTermekKeresoSor = sor;
            excelTermekKeresoExcelRacs = racs;
            // ModositottTermek being set is what marks edit mode for all later methods.
            // VonalkodEllenorizve starts true because the listed codes are the product's own, so
            // saving skips the barcode check until a failed check clears the flag.
            excelUjTermekKartyaAllapot = new ExcelUjTermekKartyaAllapot
            {
                Adatbazis = allapot.Adatbazis,
                ExcelAllapot = allapot,
                ExcelSor = sor,
                ExcelRacs = racs,
                MintaTermek = termek,
                ModositottTermek = termek,
                KeresobolNyitva = keresobolNyitva,
                EredetiVonalkodok = vonalkodok,
                VonalkodEllenorizve = true
            };
            excelTermekKartyaCim.Text = "TERMÉK MÓDOSÍTÁSA";
            excelTermekKartyaMentesGomb.Content = "Módosítás mentése";
            excelUjTermekNev.Text = TermekSzoveg(termek, "nev").Trim();
            excelUjTermekCikkszam.Text =
                TermekCikkszamKezelo.EredetiCikkszamListaSzoveg(
                    allapot.Adatbazis,
                    Convert.ToInt32(termek["azonosito"]));
            excelUjTermekVonalkod.Text = string.Join("; ", vonalkodok);
            // Empty when the row has no price. For example, 1250.50 is shown as 1250.5, using the
            // current culture's decimal separator.
            excelUjTermekEladasiAr.Text = TermekDecimalis(termek, "ar")?.ToString("0.####", CultureInfo.CurrentCulture) ?? "";
            var termekAfa = TermekSzoveg(termek, "afa").Trim();
            BeallitExcelTermekAfaValasztekot(termekAfa);
            excelUjTermekFad.IsChecked = TermekLogikai(termek, "fad");
            // The checkbox stays enabled when the flag is already set, so an existing FAD flag can
            // still be cleared even if "FAD" is not offered in the VAT choice list.
            excelUjTermekFad.IsEnabled = excelUjTermekFad.IsChecked == true
                                         || AfaValasztekKezelo.Valasztek(null, true).Contains("FAD");
            // Lower-cased here, in the same way saving lower-cases the unit, so an unchanged value
            // round-trips as is.
            excelUjTermekMertekegyseg.Text = TermekSzoveg(termek, "me").Trim().ToLowerInvariant();
            // Suggestions are the distinct non-empty categories of termekTabla, compared
            // case-insensitively and sorted. The list is null when termekTabla is null.
            excelUjTermekKategoria.ItemsSource = termekTabla?.Rows.Cast<DataRow>()
                .Where(egySor => egySor.RowState != DataRowState.Deleted
                                 && egySor.RowState != DataRowState.Detached)
                .Select(egySor => TermekSzoveg(egySor, "kat_str").Trim())
                .Where(ertek => ertek.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(ertek => ertek)
                .ToList();
            excelUjTermekKategoria.Text = TermekSzoveg(termek, "kat_str").Trim();
            excelUjTermekKeszletkezelt.IsChecked =
                TermekKeszletkezelesKezelo.Keszletkezelt(termek);
            excelUjTermekKartyaAllapot.VonalkodEllenorizve = true;
            excelUjTermekHiba.Text = "";

            // The grid is scrolled back to its left edge before the panel geometry is computed, so
            // the card is placed against the unscrolled columns.
            var gorgetesNezet = KeresGyermek<ScrollViewer>(racs);
            gorgetesNezet?.ScrollToHorizontalOffset(0);
            FrissitExcelTermekKeresoGeometriat(racs, gorgetesNezet);
            excelTermekKeresoPanel.Visibility = Visibility.Visible;
            excelUjTermekKartya.Visibility = Visibility.Visible;
            // Focus is queued at Input priority so it runs after the visibility changes above have
            // been processed by the dispatcher.
            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.Input,
                new Action(() =>
                {
                    _ = excelUjTermekNev?.Focus();
                    excelUjTermekNev?.SelectAll();
                }));
        }

        /// <summary>
        /// Hides the card and clears its state. The flag is read before the state is nulled. For an
        /// edit not opened from the search, the search panel is closed too. In every other case
        /// focus returns to the search grid.
        /// </summary>
        private void ElrejtExcelUjTermekKartyat()
        {
            var aKeresobolMentettModositas = excelUjTermekKartyaAllapot?.ModositottTermek != null
                                             && !excelUjTermekKartyaAllapot.KeresobolNyitva;
            excelUjTermekKartyaAllapot = null;
            if (excelUjTermekKartya != null)
            {
                excelUjTermekKartya.Visibility = Visibility.Collapsed;
            }

            if (aKeresobolMentettModositas)
            {
                ElrejtExcelTermekKeresot();
            }
            else
            {
                _ = excelTermekKeresoRacs?.Focus();
            }
        }

        /// <summary>
        /// Consumes a scan only while the card is visible and belongs to the same DataSet instance.
        /// A false return leaves the scan to the caller. In edit mode the scan is merged into the
        /// current list: with text "A1; B2" and a scan of "b2;C3", the check receives "A1; B2; C3",
        /// assuming normalization leaves those codes unchanged. In create mode the scan replaces
        /// the list. The method returns true even when the check fails, because the scan was
        /// handled.
        /// </summary>
        internal bool KezelExcelUjTermekKartyaVonalkodBeolvasast(
            DataSet adatbazis,
            string vonalkod)
        {
            MunkalapKezelo.ExcelUjTermekKartyaAllapot? allapot = excelUjTermekKartyaAllapot;
            if (allapot == null
                || excelUjTermekKartya?.Visibility != Visibility.Visible
                || !ReferenceEquals(allapot.Adatbazis, adatbazis))
            {
                return false;
            }

            var beolvasottVonalkod = vonalkod;
            if (allapot.ModositottTermek != null)
            {
                beolvasottVonalkod = string.Join(
                    "; ",
                    FeldarabolVonalkodListat(excelUjTermekVonalkod.Text)
                        .Concat(FeldarabolVonalkodListat(vonalkod))
                        .Distinct(StringComparer.OrdinalIgnoreCase));
            }

            _ = ProbalkozikExcelUjTermekVonalkodEllenorzessel(
                beolvasottVonalkod,
                true);
            return true;
        }

        /// <summary>
        /// Turns any exception from the check into an error line and clears VonalkodEllenorizve, so
        /// a later save re-runs the check instead of trusting a half-finished result.
        /// </summary>
        private bool ProbalkozikExcelUjTermekVonalkodEllenorzessel(
            string vonalkod,
            bool felajanlKotes)
        {
            try
            {
                return EllenorizExcelUjTermekVonalkodot(vonalkod, felajanlKotes);
            }
            catch (Exception hiba)
            {
                MunkalapKezelo.ExcelUjTermekKartyaAllapot? aktualisAllapot =
                    excelUjTermekKartyaAllapot;
                if (aktualisAllapot != null)
                {
                    aktualisAllapot.VonalkodEllenorizve = false;
                }

                MutatExcelUjTermekHibat(
                    "A vonalkód ellenőrzése nem sikerült: " + hiba.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks a whole list. sajatId is the edited product's id, or null in create mode. A
        /// conflict with another product, or an earlier recorded resolution, is handed to the
        /// resolution callback when one is set. After that, every code must pass the per-code
        /// check, and the first failure stops the loop and leaves the state unchecked.
        /// </summary>
        private bool EllenorizExcelUjTermekVonalkodot(
            string vonalkod,
            bool felajanlKotes)
        {
            MunkalapKezelo.ExcelUjTermekKartyaAllapot? allapot =
                excelUjTermekKartyaAllapot;
            if (allapot == null)
            {
                return false;
            }

            var kodok = FeldarabolVonalkodListat(vonalkod).ToList();
            int? sajatId = allapot.ModositottTermek == null
                ? null
                : Convert.ToInt32(
                    allapot.ModositottTermek["azonosito"]);

            // With sajatId null, every product found for a code counts as a conflict. Without a
            // callback this block is skipped, and the per-code check reports the conflict instead.
            if (VonalkodUtkozesFeloldasaKerve != null
                && (allapot.VonalkodUtkozes != null
                    || kodok.Any(
                        kod => VonalkodTermekIds(
                            allapot.Adatbazis,
                            kod)
                            .Any(id => id != sajatId))))
            {
                UjTermekAdatok vonalkodkeresoAdatok = ExcelKartyaVonalkodAdatai();
                // The single-code field is cleared so the resolver works only from the list. The
                // last argument is true in create mode.
                vonalkodkeresoAdatok.Vonalkod = null;
                vonalkodkeresoAdatok.Vonalkodok = kodok.ToArray();
                vonalkodkeresoAdatok.VonalkodUtkozes =
                    allapot.VonalkodUtkozes;

                // A null result means the user cancelled, so nothing changes and the check fails.
                VonalkodUtkozesEredmeny? valasztott =
                    VonalkodUtkozesFeloldasaKerve(
                        vonalkodkeresoAdatok,
                        sajatId,
                        !sajatId.HasValue);
                if (valasztott == null)
                {
                    return false;
                }

                if (valasztott.KivalasztottTermekId.HasValue)
                {
                    // Rows.Find may return null here. The binding attempt receives that value as
                    // is.
                    DataRow? masikTermek =
                        allapot.Adatbazis.Tables["leltar"]!.Rows.Find(
                            valasztott.KivalasztottTermekId.Value);
                    if (ProbalExcelBevetelezesiTermeketKoteni(
                        allapot.ExcelAllapot,
                        allapot.ExcelSor,
                        masikTermek))
                    {
                        // The worksheet is captured first because TorolExcelTermekKeresoAllapotot
                        // clears excelTermekKeresoMunkalap. The redraw happens only if that
                        // worksheet is still the active one.
                        MunkalapAllapot? korabbiMunkalap =
                            excelTermekKeresoMunkalap;
                        TorolExcelTermekKeresoAllapotot();
                        if (ReferenceEquals(
                            aktivMunkalap,
                            korabbiMunkalap))
                        {
                            RajzolAktivMunkalapot();
                        }
                    }

                    // Returns false whether or not the binding succeeded, so the card does not go
                    // on to report its own barcodes as usable.
                    return false;
                }

                // The resolution plan decides the final codes. The resolution is kept in the state
                // so that later checks skip the database lookup and saving passes it on through
                // UjTermekAdatok.
                kodok = VonalkodUtkozesTerv.Kodok(
                    vonalkodkeresoAdatok).ToList();
                allapot.VonalkodUtkozes =
                    vonalkodkeresoAdatok.VonalkodUtkozes;
                excelUjTermekVonalkod.Text = string.Join("; ", kodok);
            }

            // An empty list is valid and leaves the product without barcodes.
            if (kodok.Count == 0)
            {
                excelUjTermekVonalkod.Text = "";
                allapot.VonalkodEllenorizve = true;
                excelUjTermekHiba.Text = "";
                return true;
            }

            foreach (var kod in kodok)
            {
                if (!EllenorizEgyExcelTermekVonalkodot(
                    allapot,
                    kod,
                    felajanlKotes,
                    allapot.VonalkodUtkozes != null))
                {
                    allapot.VonalkodEllenorizve = false;
                    return false;
                }
            }

            excelUjTermekVonalkod.Text = string.Join("; ", kodok);
            allapot.VonalkodEllenorizve = true;
            // Switches the message line to the success style, which MutatExcelUjTermekHibat later
            // swaps back to the error style.
            excelUjTermekHiba.Style = UiStilusEroforrasKezelo.Kotelezo("UiSikerStilus");
            excelUjTermekHiba.Text = kodok.Count == 1
                ? "A vonalkód használható."
                : "A vonalkódok használhatók.";
            return true;
        }

        /// <summary>
        /// Applies the rules for one normalized code in this order: the edited product's own codes,
        /// owners in the database, other rows of the same import, then pending assignments. For
        /// example, when editing product 7 whose original code is X, X found on products 7 and 9
        /// passes. A new code Y found only on 9 fails with "#9", while Y found on 7 passes.
        /// </summary>
        private bool EllenorizEgyExcelTermekVonalkodot(
            ExcelUjTermekKartyaAllapot allapot,
            string kod,
            bool felajanlKotes,
            bool adatbazisUtkozesRendezve = false)
        {
            var eredetiKodKozottVan = allapot.EredetiVonalkodok.Any(
                eredeti => string.Equals(
                    VonalkodKezelo.Normalizal(eredeti),
                    kod,
                    StringComparison.OrdinalIgnoreCase));
            // Once a conflict resolution exists, the database lookup is skipped, and the code goes
            // straight to the import-row and pending checks.
            List<int> termekIds = adatbazisUtkozesRendezve
                ? new()
                : VonalkodTermekIds(allapot.Adatbazis, kod);

            var modositottTermekId = allapot.ModositottTermek != null
                                     && !allapot.ModositottTermek.IsNull("azonosito")
                ? (int?)Convert.ToInt32(allapot.ModositottTermek["azonosito"])
                : null;
            if (modositottTermekId.HasValue)
            {
                var masikTermekek = termekIds.Where(
                    termekId => termekId != modositottTermekId.Value).ToList();
                // An original code may be shared with another product without error. Only newly
                // added codes are rejected for belonging elsewhere.
                if (masikTermekek.Count > 0 && !eredetiKodKozottVan)
                {
                    MutatExcelUjTermekHibat(
                        "A(z) „" + kod + "” vonalkód már másik termékhez tartozik ("
                        + "#" + string.Join(", #", masikTermekek) + ").");
                    return false;
                }

                if (eredetiKodKozottVan
                    || termekIds.Contains(modositottTermekId.Value))
                {
                    return true;
                }
            }

            // Reached with owners only in create mode, because in edit mode a non-empty owner list
            // has already returned above.
            if (termekIds.Count > 0)
            {
                if (termekIds.Count == 1)
                {
                    var termekId = termekIds[0];
                    DataRow? termek = allapot.Adatbazis.Tables["leltar"]?.Rows.Find(termekId);
                    var termekHivatkozas = TermekHivatkozas(termek);
                    // The binding is offered only when felajanlKotes is set and the yes/no
                    // callback exists. A missing callback or a "no" answer falls through to the
                    // error message.
                    var osszekoti = felajanlKotes && FelhasznaloiIgenNemKerdesKerve?.Invoke(
                        "A(z) „" + kod + "” vonalkód már ehhez a termékhez tartozik:\r\n\r\n"
                        + termekHivatkozas
                        + "\r\n\r\nEhhez kötöd az Excel-sort az új termék létrehozása helyett?",
                        "Vonalkód már létezik",
                        MessageBoxImage.Question) == true;
                    if (osszekoti && termek is not null)
                    {
                        MunkalapAllapot? korabbiMunkalap = excelTermekKeresoMunkalap;
                        if (!ProbalExcelBevetelezesiTermeketKoteni(
                            allapot.ExcelAllapot,
                            allapot.ExcelSor,
                            termek))
                        {
                            return false;
                        }

                        TorolExcelTermekKeresoAllapotot();
                        if (ReferenceEquals(aktivMunkalap, korabbiMunkalap))
                        {
                            RajzolAktivMunkalapot();
                        }
                    }
                    else
                    {
                        MutatExcelUjTermekHibat("A vonalkód már foglalt: " + termekHivatkozas + ".");
                    }

                    // Returns false even after a successful binding, because the card's new
                    // product is no longer needed.
                    return false;
                }

                MutatExcelUjTermekHibat(
                    "A vonalkód több meglévő terméknél is szerepel (#"
                    + string.Join(", #", termekIds)
                    + "); új termékhez nem használható.");
                return false;
            }

            // A code already used by another row of the same import closes the card and the
            // search, selects that row, and warns the user.
            var masikExcelSor = allapot.ExcelAllapot.SorokVonalkoddal(kod)
                .FirstOrDefault(sor => !ReferenceEquals(sor, allapot.ExcelSor));
            if (masikExcelSor is not null)
            {
                ElrejtExcelUjTermekKartyat();
                ElrejtExcelTermekKeresot();
                KijelolExcelSort(allapot.ExcelRacs, masikExcelSor);
                FelhasznaloiUzenetKerve?.Invoke(
                    "A(z) „" + kod + "” vonalkód már az aktuális Excel-import másik során szerepel"
                    + SorHivatkozas(masikExcelSor) + ".",
                    "Vonalkód már használatban",
                    MessageBoxImage.Warning);
                return false;
            }

            FuggoVonalkodTalalat? fuggoTalalat = KeresMasikFuggoVonalkodot(
                allapot.Adatbazis,
                allapot.ExcelAllapot,
                kod);
            if (fuggoTalalat != null)
            {
                MutatExcelUjTermekHibat(
                    $"A vonalkód már függő hozzárendelésként szerepel {fuggoTalalat.Hivatkozas}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the name, price, VAT key, unit and stock-managed flag in that order. Each failure
        /// shows an error, focuses the field and returns with the card still open. The barcodes are
        /// then re-checked if needed, with binding offered only in create mode. Edit mode calls
        /// ExcelTermekModositasaKerve, and create mode calls ExcelUjTermekRogziteseKerve and binds
        /// the row to the new product.
        /// </summary>
        private void MentExcelTermekKartyat()
        {
            MunkalapKezelo.ExcelUjTermekKartyaAllapot? allapot =
                excelUjTermekKartyaAllapot;
            if (allapot == null)
            {
                return;
            }

            using IDisposable? mentesIdomeres =
                FejlesztoiIdomeres.Mer("UI: Excel-termékkártya mentése");
            var nev = (excelUjTermekNev.Text ?? "").Trim();
            if (nev.Length == 0)
            {
                MutatExcelUjTermekHibat("A termék neve kötelező.");
                _ = excelUjTermekNev.Focus();
                return;
            }

            // The price is optional, and empty text stores null. "0", "-5" or text that cannot be
            // parsed is rejected.
            decimal? bruttoEladasiAr = null;
            if (!string.IsNullOrWhiteSpace(excelUjTermekEladasiAr.Text))
            {
                if (!ExcelBevetelezesImportKezelo.TryDecimal(
                        excelUjTermekEladasiAr.Text,
                        out var megadottAr)
                    || megadottAr <= 0m)
                {
                    MutatExcelUjTermekHibat(
                        "A megadott eladási ár legyen pozitív szám.");
                    _ = excelUjTermekEladasiAr.Focus();
                    return;
                }

                bruttoEladasiAr = megadottAr;
            }

            // The VAT key comes from the selected item only, so typed text that was never selected
            // is not used.
            var afa = Convert.ToString(
                          excelUjTermekAfa.SelectedItem)?.Trim()
                      ?? "";
            if (!AfaKezelo.TryTermekAfaKulcs(afa, out _))
            {
                MutatExcelUjTermekHibat("Az ÁFA-kulcs nem érvényes.");
                _ = excelUjTermekAfa.Focus();
                return;
            }

            var mertekegyseg = (excelUjTermekMertekegyseg.Text ?? "")
                .Trim()
                .ToLowerInvariant();
            if (mertekegyseg.Length == 0)
            {
                MutatExcelUjTermekHibat("A mértékegység kötelező.");
                _ = excelUjTermekMertekegyseg.Focus();
                return;
            }

            // Saving always requires a stock-managed product, because only such a product can be
            // bound to a receipt line.
            if (excelUjTermekKeszletkezelt.IsChecked != true)
            {
                MutatExcelUjTermekHibat(
                    "Nem készletkezelt termék nem köthető bevételezési tételhez.");
                _ = excelUjTermekKeszletkezelt.Focus();
                return;
            }

            var vonalkod = (excelUjTermekVonalkod.Text ?? "").Trim();
            if (!allapot.VonalkodEllenorizve
                && !ProbalkozikExcelUjTermekVonalkodEllenorzessel(
                    vonalkod,
                    allapot.ModositottTermek == null))
            {
                return;
            }

            // The barcodes are split again from the text box rather than taken from the check.
            // Barcodes are marked as changeable only in edit mode, and the stock-management flag
            // is never marked for change.
            var ar = new UjTermekAdatok
            {
                VonalkodUtkozes = allapot.VonalkodUtkozes,
                Nev = nev,
                Cikkszamok = TermekCikkszamKezelo
                    .FeldarabolCikkszamListat(excelUjTermekCikkszam.Text),
                BruttoEladasiAr = bruttoEladasiAr,
                Afa = afa,
                Fad = excelUjTermekFad.IsChecked == true,
                Mertekegyseg = mertekegyseg,
                Kategoria = (excelUjTermekKategoria.Text ?? "").Trim(),
                Keszletkezelt = excelUjTermekKeszletkezelt.IsChecked == true,
                KeszletkezelesModositando = false,
                NettoBeszerzesiAr = null,
                Vonalkodok = FeldarabolVonalkodListat(
                    excelUjTermekVonalkod.Text),
                VonalkodokModositando = allapot.ModositottTermek != null,
                CikkszamBeszallitoId = allapot.ExcelAllapot.BeszallitoId
            };

            if (allapot.ModositottTermek != null)
            {
                DataRow termek = allapot.ModositottTermek;
                var termekId = Convert.ToInt32(termek["azonosito"]);
                // A missing callback counts as failure, so the card stays open unchanged.
                var siker = ExcelTermekModositasaKerve?.Invoke(termek, ar)
                            ?? false;
                if (!siker)
                {
                    return;
                }

                // Captured before any state is cleared, for the same reason as in the conflict
                // path.
                MunkalapAllapot munkalap = excelTermekKeresoMunkalap!;
                var keresobolNyitva = allapot.KeresobolNyitva;
                // Refreshes the import's stored product data for this id before any view is
                // redrawn.
                allapot.ExcelAllapot.FrissitTermekTorzsAdatokat(termekId);
                // When the card was opened from the search, only the card closes and the search
                // results refresh. Otherwise the whole search state is cleared and the row's
                // binding view is redrawn, but only if the worksheet is still active.
                if (keresobolNyitva)
                {
                    excelUjTermekKartyaAllapot = null;
                    excelUjTermekKartya.Visibility = Visibility.Collapsed;
                    FrissitExcelTermekKeresoTalalatokat();
                    _ = excelTermekKeresoRacs?.Focus();
                }
                else
                {
                    TorolExcelTermekKeresoAllapotot();
                    if (ReferenceEquals(aktivMunkalap, munkalap))
                    {
                        FrissitExcelSorKotesNezetet(munkalap, allapot.ExcelSor, allapot.ExcelRacs);
                    }
                }
                return;
            }

            int? ujTermekId;
            using (IDisposable? termekRogzitesIdomeres =
                FejlesztoiIdomeres.Mer("Új Excel-termék: törzsadat rögzítése"))
            {
                // A null id means the create callback is missing, cancelled or failed. In that
                // case the card stays open.
                ujTermekId = ExcelUjTermekRogziteseKerve?.Invoke(ar);
            }

            if (ujTermekId is null)
            {
                return;
            }

            // The new row is looked up by primary key in termekTabla. If it is not found, the row
            // is left unbound and an error is shown.
            DataRow? ujTermek = termekTabla?.Rows.Find(ujTermekId.Value);
            if (ujTermek == null)
            {
                MutatExcelUjTermekHibat(
                    "Az új termék létrejött, de nem található a terméktörzsben.");
                return;
            }

            MunkalapAllapot korabbiMunkalap = excelTermekKeresoMunkalap!;
            using (IDisposable? excelKotesIdomeres =
                FejlesztoiIdomeres.Mer("Új Excel-termék: Excel-sorok újraazonosítása"))
            {
                allapot.ExcelAllapot.KapcsolTermekhez(
                    allapot.ExcelSor,
                    ujTermek);
            }
            TorolExcelTermekKeresoAllapotot();
            if (ReferenceEquals(aktivMunkalap, korabbiMunkalap))
            {
                FrissitExcelSorKotesNezetet(
                    korabbiMunkalap,
                    allapot.ExcelSor,
                    allapot.ExcelRacs);
            }
        }

        /// <summary>
        /// Does nothing when the message control is missing. A null message shows as empty text.
        /// </summary>
        private void MutatExcelUjTermekHibat(string uzenet)
        {
            if (excelUjTermekHiba == null)
            {
                return;
            }

            excelUjTermekHiba.Style = UiStilusEroforrasKezelo.Kotelezo("UiHibaStilus");
            excelUjTermekHiba.Text = uzenet ?? "";
        }

        /// <summary>
        /// Materializes the lookup into a list, because callers enumerate it more than once and use
        /// Count, Contains and indexing.
        /// </summary>
        private static List<int> VonalkodTermekIds(DataSet adatbazis, string vonalkod) =>
            VonalkodKezelo.KeresTermekIds(adatbazis, vonalkod).ToList();

        /// <summary>
        /// Returns null when the row is null, the column is missing or the value is DBNull. The
        /// price box then stays empty.
        /// </summary>
        private static decimal? TermekDecimalis(DataRow sor, string oszlop) =>
            sor != null
            && sor.Table?.Columns.Contains(oszlop) == true
            && !sor.IsNull(oszlop)
                ? Convert.ToDecimal(sor[oszlop])
                : null;

        /// <summary>
        /// Returns false in the same cases as the decimal reader, so a missing column leaves the
        /// checkbox unchecked.
        /// </summary>
        private static bool TermekLogikai(DataRow sor, string oszlop) =>
            sor != null
            && sor.Table?.Columns.Contains(oszlop) == true
            && !sor.IsNull(oszlop)
            && Convert.ToBoolean(sor[oszlop]);

        /// <summary>
        /// Splits on CR, LF and ';', normalizes each part and drops empty results. It keeps the
        /// first of any case-insensitive duplicates. For example, "A1;B2\r\na1" gives A1 and B2,
        /// assuming normalization keeps them as they are.
        /// </summary>
        private static IReadOnlyList<string> FeldarabolVonalkodListat(string? vonalkodok) =>
            (vonalkodok ?? "")
            .Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(VonalkodKezelo.Normalizal)
            .Where(kod => kod.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        /// <summary>
        /// Sorrendtől függetlenül, normalizálás után vizsgálja, hogy két vonalkódlista ugyanazt a
        /// készletet tartalmazza-e. Részhalmazt nem fogad el azonosnak.
        /// </summary>
        private static bool AzonosVonalkodLista(
            IEnumerable<string> elso,
            IEnumerable<string> masodik)
        {
            // A null list counts as empty, and codes that normalize to empty are ignored. For
            // example, {"A1","b2"} equals {"B2","a1",""}, but {"A1"} does not equal {"A1","B2"}.
            var a = new HashSet<string>(
                (elso ?? Enumerable.Empty<string>())
                    .Select(VonalkodKezelo.Normalizal)
                    .Where(kod => kod.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            var b = new HashSet<string>(
                (masodik ?? Enumerable.Empty<string>())
                    .Select(VonalkodKezelo.Normalizal)
                    .Where(kod => kod.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            return a.SetEquals(b);
        }

        /// <summary>
        /// Collects the normalized codes from the "vonalkod" table whose "sorsz" equals the product
        /// id. Deleted, detached and null rows are skipped. It returns an empty list when the
        /// DataSet or the table is missing.
        /// </summary>
        private static IReadOnlyList<string> TermekVonalkodok(DataSet adatbazis, int termekId)
        {
            var vonalkodTabla = adatbazis?.Tables["vonalkod"];
            if (vonalkodTabla == null)
            {
                return Array.Empty<string>();
            }

            return vonalkodTabla.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                              && sor.RowState != DataRowState.Detached
                              && !sor.IsNull("kod")
                              && !sor.IsNull("sorsz")
                              && Convert.ToInt32(sor["sorsz"]) == termekId)
                .Select(sor => VonalkodKezelo.Normalizal(Convert.ToString(sor["kod"])))
                .Where(kod => kod.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// True only while the worksheet panel is visible, the active sheet holds Excel import
        /// state, none of the listed other views is showing and no return target is pending.
        /// </summary>
        internal bool AktivExcelBevetelezesLatszik =>
            munkalapPanel?.Visibility == Visibility.Visible
            && aktivMunkalap?.BevetelezesiAdatok?.ExcelImportAllapot != null
            && !kulsoNezetLatszik
            && !szallitolevelListaLatszik
            && !bevetelezesListaLatszik
            && !keszletkorrekcioListaLatszik
            && !keszletkorrekcioSzerkesztesLatszik
            && aktivOnalloAlnezetVisszateresiCel == null;
    }
}
