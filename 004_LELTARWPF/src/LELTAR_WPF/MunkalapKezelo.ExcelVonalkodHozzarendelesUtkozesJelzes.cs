/*
 * Handles barcode scans while an Excel receiving import grid is shown. A scan is normalized and
 * offered first to the new-product card and the product finder. It is then matched against
 * products, rows of the active import and pending codes of other receipts. If nothing matches, it
 * enters an assignment mode where the next row click binds the code. That mode lives in
 * excelVonalkodHozzarendelesAllapot plus a visible panel, and MegszakitExcelVonalkodHozzarendelest
 * clears both before every exit. The file also builds new-product prefill data from a row, raises
 * barcode conflicts for a row, and drives the partner search overlay.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LELTAR.Shared;

namespace LELTAR_WPF;

public partial class MunkalapKezelo : UserControl
{
    /// <summary>
    /// Does nothing unless the import grid is visible and exists. Later handlers run only when
    /// earlier ones did not consume the scan, so the card and finder take priority over row logic.
    /// </summary>
    internal void KezelAktivExcelVonalkodBeolvasast(DataSet? adatbazis, string vonalkod)
    {
        if (!AktivExcelBevetelezesLatszik || aktivBevetelezesRacs == null) return;

        // Every later lookup uses the normalized form, so rows, products and pending lists compare
        // codes in one shape; an input that normalizes to empty is ignored.
        string normalis = VonalkodKezelo.Normalizal(vonalkod);
        if (normalis.Length == 0) return;

        // Each of these three calls can consume the scan; the third stops processing when the row
        // cannot be collapsed for the barcode.
        if (KezelExcelUjTermekKartyaVonalkodBeolvasast(adatbazis, normalis)) return;
        if (KezelExcelTermekKeresoVonalkodBeolvasast(adatbazis, normalis)) return;
        if (!OsszecsukBevetelezesiSortVonalkodhoz()) return;
        if (excelTermekKeresoPanel?.Visibility == Visibility.Visible)
            ElrejtExcelTermekKeresot();

        // A new scan discards any half-finished assignment, so only the latest scanned code waits
        // for a row click.
        MegszakitExcelVonalkodHozzarendelest();

        ExcelBevetelezesImportAllapot? allapot = aktivMunkalap.BevetelezesiAdatok.ExcelImportAllapot;
        try {
            List<int> termekIds = VonalkodTermekIds(adatbazis, normalis);
            // A code shared by several products is refused outright, e.g. products 4 and 9 give
            // the list "#4, #9" in the warning.
            if (termekIds.Count > 1) {
                FelhasznaloiUzenetKerve?.Invoke(
                    "A(z) „" + normalis + "” vonalkód több meglévő termékhez tartozik (#" + string.Join(", #", termekIds) + "). " +
                    "Az adatütközés feloldásáig nem használható termékazonosításra.",
                    "Ismételt vonalkód",
                    MessageBoxImage.Warning);
                return;
            }

            // Exactly one product: the code is handled as a known product rather than a new one.
            if (termekIds.Count == 1) {
                KezelLetezoVonalkodot(adatbazis, allapot, aktivBevetelezesRacs, normalis, termekIds[0]);
                return;
            }

            // No product owns the code, but a row of this import already carries it: that row is
            // selected, and if it has no product yet the new-product sheet is opened first.
            ExcelBevetelezesSorModel? sor =
                allapot.SorokVonalkoddal(normalis).FirstOrDefault();
            if (sor != null) {
                MegszakitExcelVonalkodHozzarendelest();
                if (!sor.TermekId.HasValue)
                    MegnyitExcelUjTermekLapEsKot(adatbazis, allapot, sor, normalis);
                KijelolExcelSort(aktivBevetelezesRacs, sor);
                return;
            }

            // A code already pending in another receipt may not be assigned here as well.
            FuggoVonalkodTalalat masik = KeresMasikFuggoVonalkodot(adatbazis, allapot, normalis);
            if (masik != null) {
                FelhasznaloiUzenetKerve?.Invoke(
                    "A(z) „" + normalis + "” vonalkód már függő hozzárendelésként szerepel " + masik.Hivatkozas + ".\r\n\r\n" +
                    "Ugyanaz a vonalkód másik Excel-sorhoz nem rendelhető.",
                    "Vonalkód hozzárendelés",
                    MessageBoxImage.Warning);
                return;
            }

            // Unknown everywhere: start assignment mode without an existing product, so the next
            // row click decides where the code goes.
            AktivalExcelVonalkodHozzarendelest(adatbazis, allapot, aktivBevetelezesRacs, normalis, null);
        } catch (Exception ex) {
            MegszakitExcelVonalkodHozzarendelest();
            FelhasznaloiUzenetKerve?.Invoke("A beolvasott vonalkód nem kezelhető:\r\n\r\n" + ex.Message,
                "Vonalkód hozzárendelés", MessageBoxImage.Error);
        }
    }

    private void KezelLetezoVonalkodot(DataSet? adatbazis, ExcelBevetelezesImportAllapot? allapot,
        DataGrid? racs, string vonalkod, int termekId)
    {
        // Looks the product up by primary key in the "leltar" table; a missing or deleted row
        // throws, and the caller's catch turns that into a message.
        DataRow? termek = adatbazis?.Tables["leltar"]?.Rows.Find(termekId);
        if (termek == null || termek.RowState == DataRowState.Deleted)
            throw new InvalidOperationException("A vonalkódhoz tartozó termék nem található: #" + termekId + ".");

        // If a row is already bound to this product, selecting it is enough; otherwise the user is
        // asked to click the row to bind.
        ExcelBevetelezesSorModel? sor = allapot.SorokTermekkel(termekId).FirstOrDefault();
        if (sor != null) {
            MegszakitExcelVonalkodHozzarendelest();
            KijelolExcelSort(racs, sor);
            return;
        }

        AktivalExcelVonalkodHozzarendelest(adatbazis, allapot, racs, vonalkod, termekId);
    }

    private void AktivalExcelVonalkodHozzarendelest(DataSet? adatbazis, ExcelBevetelezesImportAllapot? allapot,
        DataGrid? racs, string vonalkod, int? letezoTermekId)
    {
        // The import state and grid are captured so the click handler can reject clicks coming
        // from a different import or grid.
        excelVonalkodHozzarendelesAllapot = new ExcelVonalkodHozzarendelesAllapot {
            Adatbazis = adatbazis,
            ExcelAllapot = allapot,
            Racs = racs,
            Vonalkod = vonalkod,
            LetezoTermekId = letezoTermekId
        };
        // The prompt names the existing product when there is one, otherwise it announces a new
        // code.
        string uzenet = letezoTermekId is int id
            ? "Vonalkód: " + vonalkod + "\r\nMeglévő termék: " + TermekHivatkozas(adatbazis?.Tables["leltar"]?.Rows.Find(id)) +
              "\r\nKattints arra az Excel-sorra, amelyet ehhez a termékhez kötsz."
            : "Új vonalkód: " + vonalkod + "\r\nKattints arra az Excel-sorra, amelyhez hozzárendeled.";
        if (excelVonalkodHozzarendelesUzenet != null) excelVonalkodHozzarendelesUzenet.Text = uzenet;
        if (excelVonalkodHozzarendelesPanel != null) excelVonalkodHozzarendelesPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns false when no assignment is active or the click belongs to another import or grid,
    /// so the caller handles the click normally. Otherwise it returns true even on failure, because
    /// the click was used for the assignment.
    /// </summary>
    internal bool KezelExcelVonalkodHozzarendelesSorKattintast(ExcelBevetelezesImportAllapot allapot,
        ExcelBevetelezesSorModel sor, DataGrid racs)
    {
        ExcelVonalkodHozzarendelesAllapot? aktiv = excelVonalkodHozzarendelesAllapot;
        if (aktiv == null || !ReferenceEquals(aktiv.ExcelAllapot, allapot) || !ReferenceEquals(aktiv.Racs, racs)) return false;

        string vonalkod = aktiv.Vonalkod;
        try {
            // The database may have changed between scan and click, so the product for the code is
            // looked up again.
            int? aktualisLetezo = VonalkodKezelo.KeresTermekId(aktiv.Adatbazis, vonalkod);
            if (aktiv.LetezoTermekId.HasValue) {
                // The code now points to a different product or to none: the whole scan is re-run
                // from the start with fresh data.
                if (aktualisLetezo != aktiv.LetezoTermekId.Value) {
                    MegszakitExcelVonalkodHozzarendelest();
                    KezelAktivExcelVonalkodBeolvasast(aktiv.Adatbazis, vonalkod);
                    return true;
                }
                // The remembered product may have been deleted since the scan; that throws and is
                // reported.
                DataRow? termek = aktiv.Adatbazis?.Tables["leltar"]?.Rows.Find(aktiv.LetezoTermekId.Value);
                if (termek == null || termek.RowState == DataRowState.Deleted)
                    throw new InvalidOperationException("A vonalkódhoz tartozó termék időközben megszűnt.");
                // When binding is refused, the method returns without clearing the mode, so the
                // panel stays open and another row can be clicked.
                if (!ProbalExcelBevetelezesiTermeketKoteni(allapot, sor, termek)) return true;
            } else {
                // The code gained a product since the scan, so it is no longer new; the scan is
                // re-run.
                if (aktualisLetezo.HasValue) {
                    MegszakitExcelVonalkodHozzarendelest();
                    KezelAktivExcelVonalkodBeolvasast(aktiv.Adatbazis, vonalkod);
                    return true;
                }

                // Another row of this import already carries the code; that row is selected
                // instead of creating a duplicate.
                ExcelBevetelezesSorModel? veletlenSor =
                    allapot.SorokVonalkoddal(vonalkod).FirstOrDefault(egySor => !ReferenceEquals(egySor, sor));
                if (veletlenSor != null) {
                    MegszakitExcelVonalkodHozzarendelest();
                    KijelolExcelSort(racs, veletlenSor);
                    return true;
                }

                FuggoVonalkodTalalat? masik =
                    KeresMasikFuggoVonalkodot(aktiv.Adatbazis, allapot, vonalkod);
                // Another receipt took the code as pending since the scan; the assignment is
                // dropped with a warning.
                if (masik != null) {
                    MegszakitExcelVonalkodHozzarendelest();
                    FelhasznaloiUzenetKerve?.Invoke(
                        "A(z) „" + vonalkod + "” vonalkód időközben függő hozzárendelésként megjelent " + masik.Hivatkozas + ".",
                        "Vonalkód hozzárendelés",
                        MessageBoxImage.Warning);
                    return true;
                }

                // A row already bound to a product only gets the code as an extra pending barcode;
                // an unbound row gets a new product created with this code.
                if (sor.TermekId.HasValue) {
                    allapot.HozzaadFuggoVonalkodot(sor, vonalkod);
                } else {
                    MegszakitExcelVonalkodHozzarendelest();
                    MegnyitExcelUjTermekLapEsKot(aktiv.Adatbazis, allapot, sor, vonalkod);
                }
            }

            // Success path: clear the mode and move the selection to the clicked row.
            MegszakitExcelVonalkodHozzarendelest();
            KijelolExcelSort(racs, sor);
        } catch (Exception ex) {
            MegszakitExcelVonalkodHozzarendelest();
            FelhasznaloiUzenetKerve?.Invoke("A vonalkód hozzárendelése nem sikerült:\r\n\r\n" + ex.Message,
                "Vonalkód hozzárendelés", MessageBoxImage.Error);
        }
        return true;
    }

    /// <summary>
    /// Returns false when the new-product sheet is cancelled or no handler is attached; returns
    /// true after the row is bound to the created product.
    /// </summary>
    private bool MegnyitExcelUjTermekLapEsKot(DataSet? adatbazis, ExcelBevetelezesImportAllapot? allapot,
        ExcelBevetelezesSorModel sor, string vonalkod)
    {
        UjTermekAdatok kezdo = KeszitExcelUjTermekKezdetiAdatokat(sor, vonalkod, allapot?.BeszallitoId);
        int? termekId = ExcelUjTermekLapMegnyitasaKerve?.Invoke(kezdo);
        if (termekId == null) return false;

        // The sheet reports an id, but the row must exist in "leltar" and be bindable; otherwise
        // it throws so the caller reports the error.
        DataRow? ujTermek = adatbazis?.Tables["leltar"]?.Rows.Find(termekId.Value);
        if (ujTermek == null || ujTermek.RowState == DataRowState.Deleted)
            throw new InvalidOperationException("Az új termék létrejött, de nem található a terméktörzsben.");
        if (!ProbalExcelBevetelezesiTermeketKoteni(allapot, sor, ujTermek))
            throw new InvalidOperationException("Az új termék létrejött, de az Excel-sor nem köthető hozzá.");

        // The scanned code now belongs to the product, so it is removed from the row's pending
        // codes, comparing normalized forms without regard to case.
        string normalizaltVonalkod = VonalkodKezelo.Normalizal(vonalkod);
        string[] tovabbi = sor.FuggoVonalkodok
            .Where(kod => !string.Equals(VonalkodKezelo.Normalizal(kod), normalizaltVonalkod, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        sor.BeallitFuggoVonalkodokat(tovabbi);
        return true;
    }

    /// <summary>
    /// Builds prefill data for the new-product sheet from an Excel row; throws on a null row.
    /// </summary>
    internal static UjTermekAdatok KeszitExcelUjTermekKezdetiAdatokat(
        ExcelBevetelezesSorModel sor, string vonalkod, int? beszallitoId)
    {
        if (sor == null) throw new ArgumentNullException(nameof(sor));

        decimal? beszerzesiAr = null;
        // Purchase price is kept when it parses and is zero or more; sale price only when above
        // zero, so a sale price of "0" leaves the field empty.
        if (ExcelBevetelezesImportKezelo.TryDecimal(sor.NettoBeszerzesiAr, out decimal beszerzes) && beszerzes >= 0m)
            beszerzesiAr = beszerzes;

        decimal? eladasiAr = null;
        if (ExcelBevetelezesImportKezelo.TryDecimal(sor.UjBruttoEladasiAr, out decimal eladas) && eladas > 0m)
            eladasiAr = eladas;

        // Default VAT is the first option offered, or an empty string when the list is empty.
        string afa = AfaValasztekKezelo.Valasztek().FirstOrDefault() ?? "";
        bool fad = false;

        // A reversed-charge VAT sets the flag and keeps the default rate; otherwise the parsed
        // percentage becomes the rate text, e.g. 5 becomes "5%".
        if (ExcelBevetelezesImportKezelo.TryAfa(sor.Afa, out decimal szazalek, out bool megforditott)) {
            fad = megforditott;
            if (!megforditott) afa = szazalek.ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        // Name and unit are trimmed and the unit is lowercased; the barcode is normalized, so an
        // empty barcode argument passes through Normalizal.
        return new UjTermekAdatok {
            Nev = (sor.TermekNev ?? "").Trim(),
            Cikkszamok = sor.BejovoCikkszamok.ToArray(),
            Vonalkod = VonalkodKezelo.Normalizal(vonalkod),
            BruttoEladasiAr = eladasiAr,
            Afa = afa,
            Fad = fad,
            Mertekegyseg = (sor.Mertekegyseg ?? "").Trim().ToLowerInvariant(),
            Keszletkezelt = UjBevetelezesiTermekKeszletkezeltAlapertek,
            NettoBeszerzesiAr = beszerzesiAr,
            CikkszamBeszallitoId = beszallitoId
        };
    }

    /// <summary>
    /// Looks for the code among pending rows of other receipts. The first pass covers receipts open
    /// in memory, skipping the active import, and the second covers saved, unclosed receipts in the
    /// "bevetelezesek" table. Returns the first hit with a readable reference, or null.
    /// </summary>
    private FuggoVonalkodTalalat? KeresMasikFuggoVonalkodot(DataSet? adatbazis,
        ExcelBevetelezesImportAllapot? aktivAllapot, string vonalkod)
    {
        foreach (BevetelezesiMunkalapAdatok adatok in NyitottBevetelezesiAdatok) {
            ExcelBevetelezesImportAllapot? allapot = adatok.ExcelImportAllapot;
            // Import states are compared by reference, so passing null as the active state makes
            // every open receipt count, including the active one.
            if (allapot == null || ReferenceEquals(allapot, aktivAllapot)) continue;
            ExcelBevetelezesSorModel? sor = allapot.SorokVonalkoddal(vonalkod).FirstOrDefault();
            if (sor != null)
                return new FuggoVonalkodTalalat {
                    Hivatkozas = "egy másik nyitott Excel-bevételezésben" + SorHivatkozas(sor)
                };
        }

        DataTable? tortenet = adatbazis?.Tables["bevetelezesek"];
        // Without the table or its JSON column only the open receipts can be checked.
        if (tortenet == null || !tortenet.Columns.Contains("excel_import_allapot_json")) return null;

        // Saved receipts that are also open in memory are skipped in the second pass, because
        // their live state was already checked in the first.
        HashSet<int> nyitott = new(NyitottBevetelezesiAdatok
            .Where(adatok => adatok.BevetelezesId.HasValue)
            .Select(adatok => adatok.BevetelezesId!.Value));
        foreach (DataRow sor in tortenet.Rows) {
            // Deleted or detached rows, rows without an id, closed rows and rows without saved
            // import JSON cannot hold a pending code.
            if (sor.RowState == DataRowState.Deleted || sor.RowState == DataRowState.Detached) continue;
            if (sor.IsNull("bevetelezes_id")) continue;
            if (!sor.IsNull("lezart") && Convert.ToBoolean(sor["lezart"])) continue;
            if (sor.IsNull("excel_import_allapot_json")) continue;
            int rogzitettId = Convert.ToInt32(sor["bevetelezes_id"]);
            if (nyitott.Contains(rogzitettId)) continue;

            // Each remaining row's import state is deserialized, with its supplier id when the
            // column exists and is filled, just to search its rows for the code.
            string json = Convert.ToString(sor["excel_import_allapot_json"]) ?? "";
            int? beszallitoId = sor.Table.Columns.Contains("beszallito_id") && !sor.IsNull("beszallito_id")
                ? Convert.ToInt32(sor["beszallito_id"]) : null;
            ExcelBevetelezesImportAllapot? allapot =
                ExcelBevetelezesImportAllapotSzerializalo.Deszerializal(json, adatbazis, beszallitoId);
            ExcelBevetelezesSorModel? tortenetiSor = allapot?.SorokVonalkoddal(vonalkod).FirstOrDefault();
            if (tortenetiSor == null) continue;
            // The reference uses the trimmed document number when present, otherwise the receipt
            // id, e.g. "#42".
            string iratszam = sor.Table.Columns.Contains("bizonylatszam") && !sor.IsNull("bizonylatszam")
                ? Convert.ToString(sor["bizonylatszam"])?.Trim() ?? ""
                : "";
            return new FuggoVonalkodTalalat {
                Hivatkozas = "a félretett " + (iratszam.Length > 0 ? "„" + iratszam + "”" : "#" + rogzitettId)
                    + " Excel-bevételezésben" + SorHivatkozas(tortenetiSor)
            };
        }
        return null;
    }

    private Border LetrehozExcelVonalkodHozzarendelesPanelt()
    {
        // The panel factory receives the cancel action for its button and hands back the message
        // text block through the out parameter.
        excelVonalkodHozzarendelesPanel = BevetelezesiVonalkodHozzarendelesPanel.Letrehoz(
            MegszakitExcelVonalkodHozzarendelest, out excelVonalkodHozzarendelesUzenet);
        return excelVonalkodHozzarendelesPanel;
    }

    /// <summary>
    /// Passing null as the active state makes every open receipt count, including the active one,
    /// on top of the saved ones.
    /// </summary>
    internal bool MasikExcelBevetelezesVonalkodja(DataSet? db, string kod)
        => KeresMasikFuggoVonalkodot(db, null, kod) != null;

    private void MegszakitExcelVonalkodHozzarendelest()
    {
        // Clearing the state and hiding the panel together keeps them consistent; calling this
        // with no active assignment just hides the panel again.
        excelVonalkodHozzarendelesAllapot = null;
        if (excelVonalkodHozzarendelesPanel != null) excelVonalkodHozzarendelesPanel.Visibility = Visibility.Collapsed;
    }

    private static void KijelolExcelSort(DataGrid? racs, ExcelBevetelezesSorModel? sor)
    {
        if (racs == null || sor == null) return;
        // Pending cell and row edits are committed before the selection moves, so typed values
        // reach the row object instead of staying in edit mode.
        racs.CommitEdit(DataGridEditingUnit.Cell, true);
        racs.CommitEdit(DataGridEditingUnit.Row, true);
        racs.SelectedItem = sor;
        racs.ScrollIntoView(sor);
        racs.Focus();
        // The second scroll runs at Loaded priority, after layout has caught up with the selection
        // change.
        racs.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => racs.ScrollIntoView(sor)));
    }

    /// <summary>
    /// Builds a short product label, e.g. id "A12" and name " Screw " give "#A12 – Screw"; without
    /// a name only "#A12" remains, and a null row gives a fixed placeholder.
    /// </summary>
    internal static string TermekHivatkozas(DataRow? termek)
    {
        if (termek == null) return "ismeretlen termék";
        string azonosito = termek.Table.Columns.Contains("azonosito") && !termek.IsNull("azonosito")
            ? Convert.ToString(termek["azonosito"])! : "?";
        string nev = termek.Table.Columns.Contains("nev") && !termek.IsNull("nev")
            ? Convert.ToString(termek["nev"])?.Trim() ?? "" : "";
        return "#" + azonosito + (nev.Length > 0 ? " – " + nev : "");
    }

    private static string SorHivatkozas(ExcelBevetelezesSorModel sor)
    {
        // Rows with no positive source line number add nothing to the message.
        if (sor == null || sor.ForrasSor <= 0) return "";
        return " (Excel-sor: " + sor.ForrasSor + ")";
    }

    /// <summary>
    /// Lets the user resolve a row whose barcodes match products, by choosing one of them or
    /// creating a new one.
    /// </summary>
    private void JelezExcelVonalkodUtkozest(
        MunkalapAllapot munkalap,
        ExcelBevetelezesImportAllapot allapot,
        ExcelBevetelezesSorModel sor,
        DataGrid racs)
    {
        // Edits are committed first so the row's current values go into the prefill data.
        racs.CommitEdit(DataGridEditingUnit.Cell, true);
        racs.CommitEdit(DataGridEditingUnit.Row, true);

        // The prefill is built with an empty barcode, then given all of the row's barcodes at
        // once.
        UjTermekAdatok allapotFeloldashoz = KeszitExcelUjTermekKezdetiAdatokat(
            sor, "", allapot.BeszallitoId);
        allapotFeloldashoz.Vonalkodok = sor.MindenVonalkod.ToArray();
        // When none of the row's codes matches a product there is no conflict, so the user is only
        // informed.
        if (!allapotFeloldashoz.Vonalkodok
                .SelectMany(kod => VonalkodKezelo.KeresTermekIds(allapot.Adatbazis, kod))
                .Any()) {
            FelhasznaloiUzenetKerve?.Invoke(
                "A sor vonalkódjaihoz jelenleg nincs terméktörzsbeli találat.",
                "Vonalkódütközés jelzése",
                MessageBoxImage.Information);
            return;
        }

        try {
            // A null result means the resolver was cancelled or no handler is attached, and
            // nothing changes.
            VonalkodUtkozesEredmeny? eredmeny = VonalkodUtkozesFeloldasaKerve?.Invoke(
                allapotFeloldashoz, null, true);
            if (eredmeny == null) return;

            if (eredmeny.KivalasztottTermekId.HasValue) {
                ProbalExcelBevetelezesiTermeketKoteni(allapot, sor,
                    allapot.Adatbazis!.Tables["leltar"]!.Rows.Find(eredmeny.KivalasztottTermekId.Value));
            } else {
                // No product was chosen: a new-product sheet is opened. If it creates one, the
                // row's barcode becomes that product's barcodes joined with "; ", and its pending
                // codes are cleared before binding.
                int? ujTermekId = ExcelUjTermekLapMegnyitasaKerve?.Invoke(allapotFeloldashoz);
                if (ujTermekId.HasValue) {
                    DataRow ujSor = allapot.Adatbazis!.Tables["leltar"]!.Rows.Find(ujTermekId.Value)!;
                    sor.Vonalkod = string.Join("; ", TermekModositasKezelo.KeszitKezdetiAdatokat(
                        allapot.Adatbazis, ujSor).Vonalkodok);
                    sor.BeallitFuggoVonalkodokat([]);
                    ProbalExcelBevetelezesiTermeketKoteni(allapot, sor, ujSor);
                }
            }

            // The view is redrawn and the row selected only if this worksheet is still the active
            // one.
            if (ReferenceEquals(aktivMunkalap, munkalap)) {
                RajzolAktivMunkalapot();
                KijelolExcelSort(aktivBevetelezesRacs, sor);
            }
        } catch (Exception ex) {
            FelhasznaloiUzenetKerve?.Invoke(ex.Message, "Vonalkódütközés",
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds conflict-check data from the text boxes of the new-product card; it needs
    /// excelUjTermekKartyaAllapot to be set. Typed values override those taken from the Excel row,
    /// and a price that does not parse becomes empty.
    /// </summary>
    private UjTermekAdatok ExcelKartyaVonalkodAdatai()
    {
        ExcelBevetelezesSorModel sor = excelUjTermekKartyaAllapot!.ExcelSor;
        UjTermekAdatok adatok = KeszitExcelUjTermekKezdetiAdatokat(
            sor, "", excelUjTermekKartyaAllapot.ExcelAllapot.BeszallitoId);
        adatok.Nev = excelUjTermekNev.Text;
        adatok.Vonalkodok = VonalkodUtkozesTerv.Kodok(excelUjTermekVonalkod.Text);
        adatok.Cikkszamok = TermekCikkszamKezelo.FeldarabolCikkszamListat(excelUjTermekCikkszam.Text);
        adatok.BruttoEladasiAr = ExcelBevetelezesImportKezelo.TryDecimal(
            excelUjTermekEladasiAr.Text, out decimal ar) ? ar : (decimal?)null;
        adatok.Mertekegyseg = excelUjTermekMertekegyseg.Text;
        adatok.Kategoria = excelUjTermekKategoria.Text;
        return adatok;
    }

    private DataRow? KeresPartnert(int? partnerId)
        => MunkalapUzletiLogika.KeresPartnert(partnerTabla, partnerId);

    private void FrissitAutomatikusForditottAfa(MunkalapAllapot munkalap)
    {
        // Only worksheets with a sales line table are updated.
        if (munkalap?.EladasiAdatok?.TetelTabla == null) return;

        DataRow? partner = KeresPartnert(munkalap.EladasiAdatok.PartnerId);
        MunkalapUzletiLogika.FrissitAutomatikusForditottAfa(munkalap.EladasiAdatok.TetelTabla, termekTabla,
            partner, munkalap.EladasiBizonylatTipus);
    }

    /// <summary>
    /// Opens the partner search overlay for a worksheet, after committing draft inputs.
    /// </summary>
    private void MutatPartnerKeresot(MunkalapAllapot munkalap)
    {
        RogzitAktivMunkalapPiszkozatBeviteleit(false);
        // The search grid needs the partners table with its "sorszam" and "nev" columns; otherwise
        // a warning is shown and nothing opens.
        if (partnerTabla == null || !partnerTabla.Columns.Contains("sorszam") || !partnerTabla.Columns.Contains("nev")) {
            FelhasznaloiUzenetKerve?.Invoke("A partnerkeresőhöz hiányzik a partnerek tábla.", "Partner kiválasztása",
                MessageBoxImage.Warning);
            return;
        }

        partnerKeresesMunkalap = munkalap;
        // Each opening gets a new view, so the deferred step can tell whether this opening is
        // still the current one.
        DataView megnyitottNezet = new(partnerTabla);
        partnerKeresesView = megnyitottNezet;
        partnerKeresoRacs.ItemsSource = partnerKeresesView;
        partnerKeresoOszlop.Alaphelyzet();
        partnerKeresesTextBox.Text = "";
        partnerKeresoFedveny.Visibility = Visibility.Visible;
        FrissitPartnerKeresest();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => {
                // If the search was closed or reopened before the Loaded callback runs, the view
                // differs and the default sort and focus are skipped.
                if (!ReferenceEquals(partnerKeresesView, megnyitottNezet)) return;
                BiztositPartnerKeresoAlapRendezest();
                TablaKeresesKezelo.FokuszalKeresore(partnerKeresesTextBox, false);
            }));
    }

    private void PartnerKeresesTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing scrolls to a matching partner rather than filtering the list.
        GorgetPartnerKeresesiTalalatra();
    }

    private void PartnerKeresoRacs_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Every generated column first gets the shared checkbox styling.
        DataGridCheckBoxStilusKezelo.Alkalmaz(e.Column);

        // Helper, legacy-id and private-person columns are hidden.
        if (e.PropertyName == "partner_nev_rendezesi_ertek") {
            e.Cancel = true;
            return;
        }

        if (string.Equals(e.PropertyName, "regi_id", StringComparison.OrdinalIgnoreCase)) {
            e.Cancel = true;
            return;
        }

        if (string.Equals(e.PropertyName, "maganszemely", StringComparison.Ordinal)) {
            e.Cancel = true;
            return;
        }

        // The tax-number column is replaced by one bound to the whole row through a converter.
        // Sorting on it goes through "adoszam_maganszemely", which the Sorting handler recognizes.
        if (string.Equals(e.PropertyName, "adoszam", StringComparison.Ordinal)) {
            DataGridTextColumn oszlop = new() {
                Header = "Adószám",
                SortMemberPath = "adoszam_maganszemely",
                Binding = new System.Windows.Data.Binding(".") {
                    Converter = new AdoszamVagyMaganszemelyKonverter()
                },
                Width = e.Column.Width
            };
            e.Column = oszlop;
        }
    }

    private void PartnerKeresoRacs_Sorting(object sender, DataGridSortingEventArgs e)
    {
        if (partnerKeresesView == null || e.Column == null) return;

        string sortMemberPath = e.Column.SortMemberPath;
        // The next direction is computed for the clicked column.
        ListSortDirection irany = TablaKeresesKezelo.KovetkezoRendezesIrany(e.Column);
        string rendezesKifejezes;
        // The combined tax-number column sorts by the private-person flag, then the tax number,
        // both in the same direction, e.g. "maganszemely DESC, adoszam DESC".
        if (string.Equals(sortMemberPath, "adoszam_maganszemely", StringComparison.Ordinal)) {
            string rendezesIrany = irany == ListSortDirection.Descending ? "DESC" : "ASC";
            rendezesKifejezes = "maganszemely " + rendezesIrany + ", adoszam " + rendezesIrany;
        } else if (string.IsNullOrWhiteSpace(sortMemberPath)
                || partnerKeresesView.Table?.Columns.Contains(sortMemberPath) != true) {
            // Columns the table does not contain are left to the grid's default sorting, since
            // Handled stays false.
            return;
        } else {
            rendezesKifejezes = TablaKeresesKezelo.EgyszeruSortKifejezes(sortMemberPath, irany);
        }

        // Marking the event handled stops the grid from applying its own sort on top of the view's
        // sort expression.
        e.Handled = true;
        TablaKeresesKezelo.BeallitEgyOszloposRendezest(partnerKeresesView, partnerKeresoRacs,
            e.Column, rendezesKifejezes, irany);
        partnerKeresoOszlop.Valaszt(e.Column);
        GorgetPartnerKeresesiTalalatra();
        TablaKeresesKezelo.FokuszalKeresore(partnerKeresesTextBox, true);
    }

    private void PartnerKeresoRacs_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typing while the grid has focus is redirected into the search box.
        TablaKeresesKezelo.AtirGepelestKeresobe(partnerKeresesTextBox, e);
    }

    private void BiztositPartnerKeresoAlapRendezest()
    {
        // The default ascending name sort is applied only when no column is sorted yet and a "nev"
        // column exists, so a user's choice is kept.
        if (partnerKeresesView == null || partnerKeresoRacs == null) return;
        if (TablaKeresesKezelo.AktivRendezoOszlop(partnerKeresoRacs) != null) return;

        DataGridColumn? nevOszlop = partnerKeresoRacs.Columns.FirstOrDefault(oszlop =>
            string.Equals(oszlop.SortMemberPath, "nev", StringComparison.OrdinalIgnoreCase));
        if (nevOszlop == null) return;

        TablaKeresesKezelo.BeallitEgyOszloposRendezest(partnerKeresesView, partnerKeresoRacs,
            nevOszlop, TablaKeresesKezelo.EgyszeruSortKifejezes("nev", ListSortDirection.Ascending),
            ListSortDirection.Ascending);
        partnerKeresoOszlop.FrissitFeliratot();
    }
}
