/*
 * Builds the product-detail and data-entry rows for the worksheet panels, and keeps open
 * worksheets in step with the product master table. LetrehozTermekAdatPanelt and
 * HozzaadBeviteliSort add label/value pairs to two-column grids, one auto-height row per call. The
 * Sor* and Termek* readers fall back to a default when a column is missing, null or unconvertible.
 * FrissitNyitottMunkalapokTorzsadatait walks every open worksheet, its buffers, row editors and
 * weakly held identifier lists, and copies current product names and codes into them. Edits the
 * user has made are left alone. The class also declares the fields that the other parts of the
 * partial class share, and its constructor.
 */
using LELTAR.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace LELTAR_WPF;

public partial class MunkalapKezelo : UserControl
{
    /// <summary>
    /// Builds a read-only summary of one product: a wrapped title, then a label/value grid. With
    /// kompakt, the label column takes 1.65 star-shares instead of sizing to its widest label, so
    /// labels wrap rather than widen the panel.
    /// </summary>
    private FrameworkElement LetrehozTermekAdatPanelt(
        DataRow termek,
        bool kompakt = false)
    {
        var oldal = new StackPanel();
        var nev = new TextBlock
        {
            Text = TermekSzoveg(termek, "nev", "Ismeretlen termék"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, EladasMuveletGombKoz)
        };
        KotiSzovegSzinCsoporthoz(nev, "Cim");
        oldal.Children.Add(nev);

        var rácsos = new Grid();
        rácsos.ColumnDefinitions.Add(new ColumnDefinition
        { Width = kompakt ? new GridLength(1.65, GridUnitType.Star) : GridLength.Auto });
        rácsos.ColumnDefinitions.Add(new ColumnDefinition
        { Width = new GridLength(1, GridUnitType.Star) });

        HozzaadTermekAdatSort(rácsos, "Cikkszámok:",
            TermekSzoveg(termek, "cikkszamok", "—"));
        HozzaadTermekAdatSort(rácsos, "Azonosító:",
            TermekSzoveg(termek, "azonosito", "—"));

        // The stock quantity is formatted without trailing zeros, and the unit is appended only
        // when one is set. For example, 12.50 with unit "kg" gives "12.5 kg", using the display
        // culture's separator.
        var me = TermekSzoveg(termek, "me", "");
        var készlet = Mennyiseg(TermekDecimal(termek, "mennyi", decimal.Zero));
        if (!string.IsNullOrWhiteSpace(me)) készlet += " " + me;
        HozzaadTermekAdatSort(rácsos, "Aktuális készlet:", készlet);

        // The purchase and sale price rows appear only when the table has the column and the value
        // is not null. A missing price is therefore omitted rather than shown as 0 Ft.
        if (termek.Table.Columns.Contains("netto") && !termek.IsNull("netto"))
            HozzaadTermekAdatSort(
                rácsos,
                "Nyilvántartott nettó beszerzés:",
                Ft(TermekDecimal(termek, "netto", decimal.Zero)));

        if (termek.Table.Columns.Contains("ar") && !termek.IsNull("ar"))
            HozzaadTermekAdatSort(
                rácsos,
                "Bruttó eladási ár:",
                Ft(TermekDecimal(termek, "ar", decimal.Zero)));

        // The group-separated format with up to 28 optional decimals prints 27 as "27%" and 5.5 as
        // "5.5%".
        HozzaadTermekAdatSort(rácsos, "Normál ÁFA:",
            MunkalapUzletiLogika.TermekAfaSzazalek(termek).ToString(
                "#,0.############################",
                PenzugyiErtekKezelo.KijelzesiKultura) + "%");
        HozzaadTermekAdatSort(rácsos, "FAD-jelleg:",
            MunkalapUzletiLogika.TermekForditottAfaKoru(termek) ? "igen" : "nem");
        var logikai = TermekSzoveg(termek, "logikai_termek", "");
        if (!string.IsNullOrWhiteSpace(logikai))
            HozzaadTermekAdatSort(rácsos, "Logikai termék:", logikai);

        oldal.Children.Add(rácsos);
        return oldal;
    }

    private static void HozzaadTermekAdatSort(Grid grid, string felirat, string? ertek)
    {
        // The new row's index is the row count before the add, so each call appends below the
        // existing rows. The label goes in column 0 and the value in column 1.
        var sor = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var cimke = new TextBlock
        {
            Text = felirat,
            Margin = new Thickness(0, 2, 14, 2),
            TextWrapping = TextWrapping.Wrap
        };
        var erteket = new TextBlock
        {
            Text = ertek ?? "",
            Margin = new Thickness(0, 2, 0, 2),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(cimke, sor);
        Grid.SetRow(erteket, sor);
        Grid.SetColumn(cimke, 0);
        Grid.SetColumn(erteket, 1);
        grid.Children.Add(cimke);
        grid.Children.Add(erteket);
    }

    private static TextBox LetrehozAdatbeviteliTextBox(string szoveg, double szelesseg = 140)
        => new()
        {
            Text = szoveg ?? "",
            MinHeight = 32,
            Width = szelesseg,
            VerticalContentAlignment = VerticalAlignment.Center
        };

    private static void HozzaadBeviteliSort(
        Grid grid,
        string felirat,
        FrameworkElement mezo)
        => HozzaadBeviteliSort(grid, felirat, mezo, out _);

    /// <summary>
    /// Places an input control beside its label on a new auto-height row and overwrites the
    /// control's margin. The label is returned through the out parameter so callers can change its
    /// text or visibility later.
    /// </summary>
    private static void HozzaadBeviteliSort(
        Grid grid,
        string felirat,
        FrameworkElement mezo,
        out TextBlock cimkeElem)
    {
        // A Tag the caller set beforehand is kept; otherwise the control is tagged with a name
        // built from its label.
        if (mezo.Tag is null) mezo.Tag = $"TermekTetelAdatbevitel.{felirat}";
        var sor = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var cimke = new TextBlock
        {
            Text = felirat,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 12, 6)
        };
        mezo.Margin = new Thickness(0, 4, 0, 4);
        Grid.SetRow(cimke, sor);
        Grid.SetColumn(cimke, 0);
        Grid.SetRow(mezo, sor);
        Grid.SetColumn(mezo, 1);
        grid.Children.Add(cimke);
        grid.Children.Add(mezo);
        cimkeElem = cimke;
    }

    /// <summary>
    /// Leaves the product-item entry view. When the entry was for a stock correction and that
    /// editor is still shown, the editor is rebuilt into the host. Otherwise the worksheet is
    /// redrawn only if it is still the active one, so closing entry for a background worksheet does
    /// not replace what is on screen.
    /// </summary>
    private void VisszaTermekTetelAdatbevitelbol(
        MunkalapAllapot? munkalap,
        bool keszletkorrekciohoz)
    {
        termekTetelAdatbevitelLatszik = false;
        if (keszletkorrekciohoz && keszletkorrekcioSzerkesztesLatszik)
        {
            aktivMunkalapHost.Content = LetrehozKeszletkorrekcioSzerkesztot();
            return;
        }
        if (munkalap is not null && ReferenceEquals(munkalap, aktivMunkalap))
            RajzolAktivMunkalapot();
    }

    /// <summary>
    /// Resolves the product row for an item row, or returns null. A missing, deleted or detached
    /// item, a missing or null id column, no product table, or an id that does not convert to an
    /// int all give null.
    /// </summary>
    private DataRow? KeresTermeketTetelsorhoz(DataRow tetelSor, string termekIdOszlop)
    {
        if (tetelSor is null
            || tetelSor.RowState == DataRowState.Deleted
            || tetelSor.RowState == DataRowState.Detached
            || termekTabla is null
            || !tetelSor.Table.Columns.Contains(termekIdOszlop)
            || tetelSor.IsNull(termekIdOszlop))
            return null;

        int termekId;
        try { termekId = Convert.ToInt32(tetelSor[termekIdOszlop]); }
        catch { return null; }

        // A primary-key lookup is tried first when the table has a key. A deleted hit, or a table
        // without a key, falls back to a linear scan that matches the id against the "azonosito"
        // column.
        var direkt = termekTabla.PrimaryKey is { Length: > 0 }
            ? termekTabla.Rows.Find(termekId)
            : null;
        if (direkt is not null && direkt.RowState != DataRowState.Deleted) return direkt;

        if (!termekTabla.Columns.Contains("azonosito")) return null;
        return termekTabla.Rows.Cast<DataRow>().FirstOrDefault(sor =>
            sor.RowState != DataRowState.Deleted
            && !sor.IsNull("azonosito")
            && Convert.ToInt32(sor["azonosito"]) == termekId);
    }

    /// <summary>
    /// Opens item entry for the selected stock-correction row, after warning and stopping if its
    /// product cannot be found.
    /// </summary>
    private void MutatKijeloltKeszletkorrekcioTetelAdatbevitelt(DataGrid tetelRacs)
    {
        var tétel = KijeloltTetelSor(tetelRacs);
        if (tétel is null) return;
        var termek = KeresTermeketTetelsorhoz(tétel, "termek_id");
        if (termek is null)
        {
            FelhasznaloiUzenetKerve?.Invoke(
                "A kijelölt tételhez tartozó termék nem található.",
                "Tételmódosítás",
                MessageBoxImage.Warning);
            return;
        }
        // The note field is read before the host content is replaced by the entry view, so the
        // typed note survives and is available when the editor is rebuilt. A null field keeps the
        // stored note.
        keszletkorrekcioMegjegyzes = keszletkorrekcioMegjegyzesMezo?.Text
            ?? keszletkorrekcioMegjegyzes;
        MutatTermekTetelAdatbevitelt(null, true, termek, tétel);
    }

    /// <summary>
    /// The edit button is enabled only for a selected row that is neither deleted nor detached.
    /// With mentettEladasTetelTiltott set, the row must also not be one that
    /// MunkalapUzletiLogika.MentettTranzakcioSor reports as saved.
    /// </summary>
    private static void FrissitKijeloltTetelModositasGombAllapotot(
        Button? modositasGomb,
        DataGrid tetelRacs,
        bool mentettEladasTetelTiltott = false)
    {
        if (modositasGomb is null) return;
        var tétel = KijeloltTetelSor(tetelRacs);
        modositasGomb.IsEnabled = tétel is { RowState: not DataRowState.Deleted and not DataRowState.Detached }
            && (!mentettEladasTetelTiltott
                || !MunkalapUzletiLogika.MentettTranzakcioSor(tétel));
    }

    /// <summary>
    /// Picks the unit price offered in the sale entry panel. A row being edited keeps its own
    /// stored "BRUTTO" value. Otherwise the product's "ar" is used, and when reverse VAT applies
    /// for the partner and document type, the price is passed with the product's VAT percent
    /// through AfaJellegKezelo.NettoEgysegarFelszamitottArbol.
    /// </summary>
    private decimal EladasiPanelEgysegar(
        MunkalapAllapot munkalap,
        DataRow termek,
        DataRow? szerkesztettSor)
    {
        if (szerkesztettSor is not null
            && szerkesztettSor.Table.Columns.Contains("BRUTTO")
            && !szerkesztettSor.IsNull("BRUTTO"))
            return Convert.ToDecimal(szerkesztettSor["BRUTTO"]);

        var alap = TermekDecimal(termek, "ar", decimal.Zero);
        var partner = KeresPartnert(munkalap?.EladasiAdatok?.PartnerId);
        if (MunkalapUzletiLogika.KellForditottAfa(
            termek, partner, munkalap?.EladasiBizonylatTipus ?? ""))
        {
            var afaSzazalek = MunkalapUzletiLogika.TermekAfaSzazalek(termek);
            return AfaJellegKezelo.NettoEgysegarFelszamitottArbol(
                alap, afaSzazalek, "");
        }
        return alap;
    }

    /// <summary>
    /// Mirrors EladasiPanelEgysegar's choice for the VAT label. An edited row supplies its own
    /// label; otherwise the label is "FAD" under reverse VAT, or else the product's VAT percent.
    /// </summary>
    private string EladasiPanelAfaFelirat(
        MunkalapAllapot munkalap,
        DataRow termek,
        DataRow? szerkesztettSor)
    {
        if (szerkesztettSor is not null)
            return AfaJellegKezelo.MunkalapAfaFelirat(szerkesztettSor);

        var partner = KeresPartnert(munkalap?.EladasiAdatok?.PartnerId);
        if (MunkalapUzletiLogika.KellForditottAfa(
            termek, partner, munkalap?.EladasiBizonylatTipus ?? ""))
            return "FAD";
        return MunkalapUzletiLogika.TermekAfaSzazalek(termek).ToString(
            "#,0.############################",
            PenzugyiErtekKezelo.KijelzesiKultura) + "%";
    }

    /// <summary>
    /// Accepts numbers typed with ordinary or non-breaking spaces as group separators. Both kinds
    /// are removed first: the non-breaking space is turned into a plain space and then stripped.
    /// </summary>
    internal static bool TryParseDecimalBevitel(string? szoveg, out decimal ertek)
    {
        var tisztitott = (szoveg ?? "")
            .Trim()
            .Replace(" ", "")
            .Replace('\u00A0', ' ')
            .Replace(" ", "");
        // Parsing tries the display culture first, then invariant culture with commas turned into
        // dots. With a comma-decimal display culture, "1 234,5" parses on the first try; with a
        // dot-decimal one, "12,5" becomes "12.5" and parses on the second.
        return decimal.TryParse(
                tisztitott,
                NumberStyles.Number,
                PenzugyiErtekKezelo.KijelzesiKultura,
                out ertek)
            || decimal.TryParse(
                tisztitott.Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out ertek);
    }

    /// <summary>
    /// Shows the message in the given error text block; a null block is ignored.
    /// </summary>
    private static void MutatAdatbeviteliHibat(TextBlock? hiba, string uzenet)
    {
        if (hiba is null) return;
        hiba.Text = uzenet ?? "";
        hiba.Visibility = Visibility.Visible;
    }

    private static string Ft(decimal ertek)
        => PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) + " Ft";

    private static string Mennyiseg(decimal ertek)
        => ertek.ToString("0.############################", PenzugyiErtekKezelo.KijelzesiKultura);

    /// <summary>
    /// Returns the fallback when the row, its table or the column is missing, the value is DBNull,
    /// or conversion throws. The bool and nullable variants below follow the same rule, with null
    /// as the fallback in the nullable one.
    /// </summary>
    private static decimal SorDecimal(DataRow? sor, string oszlop, decimal alap)
    {
        if (sor?.Table is null
            || !sor.Table.Columns.Contains(oszlop)
            || sor.IsNull(oszlop))
            return alap;
        try { return Convert.ToDecimal(sor[oszlop]); }
        catch { return alap; }
    }

    private static decimal? SorNullableDecimal(DataRow? sor, string oszlop)
    {
        if (sor?.Table is null
            || !sor.Table.Columns.Contains(oszlop)
            || sor.IsNull(oszlop))
            return null;
        try { return Convert.ToDecimal(sor[oszlop]); }
        catch { return null; }
    }

    /// <summary>
    /// Unlike TermekSzoveg, this returns an empty string for a missing value and does not trim.
    /// </summary>
    private static string SorSzoveg(DataRow? sor, string oszlop)
        => sor?.Table is null
            || !sor.Table.Columns.Contains(oszlop)
            || sor.IsNull(oszlop)
            ? ""
            : sor[oszlop].ToString() ?? "";

    private static bool SorBool(DataRow? sor, string oszlop, bool alap)
    {
        if (sor?.Table is null
            || !sor.Table.Columns.Contains(oszlop)
            || sor.IsNull(oszlop))
            return alap;
        try { return Convert.ToBoolean(sor[oszlop]); }
        catch { return alap; }
    }

    private static decimal TermekDecimal(DataRow? termek, string oszlop, decimal alap)
        => SorDecimal(termek, oszlop, alap);

    /// <summary>
    /// Trims the value and falls back to alap when it is missing or only whitespace, so a blank
    /// name still shows the placeholder text.
    /// </summary>
    private static string TermekSzoveg(DataRow? termek, string oszlop, string alap)
    {
        if (termek?.Table is null
            || !termek.Table.Columns.Contains(oszlop)
            || termek.IsNull(oszlop))
            return alap;
        var szoveg = termek[oszlop]?.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(szoveg) ? alap : szoveg;
    }

    /// <summary>
    /// Registers an identifier-field list for later master-data refreshes. It is held through a
    /// weak reference, so a list whose panel is gone can be collected; the refresh loop then drops
    /// its entry.
    /// </summary>
    private void FigyelTorzsAzonositoListat(
        AzonositoMezoLista lista,
        DataRow termek,
        bool vonalkod)
    {
        torzsAzonositoListak.Add((new WeakReference<AzonositoMezoLista>(lista), termek, vonalkod));
    }

    /// <summary>
    /// Copies the current product name, and optionally the original article-number list, into item
    /// rows, matching by the azonosito column through termekek.Rows.Find. Deleted, detached and
    /// null-id rows are skipped, and so are rows whose product is not found.
    /// </summary>
    internal static void FrissitTetelTorzsLeirasokat(
        DataTable? tetelek,
        DataTable? termekek,
        string azonosito,
        string nev,
        bool cikkszamok = false,
        bool csakModositottSorok = false)
    {
        if (tetelek is null || termekek is null) return;

        foreach (DataRow sor in tetelek.Rows)
        {
            if (sor.RowState is DataRowState.Detached or DataRowState.Deleted ||
                sor.IsNull(azonosito)) continue;
            // With csakModositottSorok, rows still in the Unchanged state are skipped, so only
            // added or modified items pick up new names.
            if (csakModositottSorok
                && sor.RowState == DataRowState.Unchanged)
                continue;

            var termek = termekek.Rows.Find(Convert.ToInt32(sor[azonosito]));
            if (termek is null) continue;

            var aktualisNev = Convert.ToString(termek["nev"]);
            // Writes only when the value differs, so rows whose text already matches are left as
            // they are.
            if (!Equals(sor[nev], aktualisNev)) sor[nev] = aktualisNev;

            if (cikkszamok && tetelek.Columns.Contains("Cikkszám"))
            {
                var lista = TermekCikkszamKezelo.EredetiCikkszamListaSzoveg(
                    termekek.DataSet,
                    Convert.ToInt32(sor[azonosito]));
                if (!Equals(sor["Cikkszám"], lista)) sor["Cikkszám"] = lista;
            }
        }
    }

    /// <summary>
    /// Sets the refresh-in-progress flag around the work and restores the earlier value afterwards.
    /// A nested call therefore does not clear the flag early, and an exception still restores it. A
    /// null source means the current product table.
    /// </summary>
    private void FrissitNyitottMunkalapokTorzsadatait(DataTable? forras = null)
    {
        var korabbi = torzsadatFrissitesFut;
        torzsadatFrissitesFut = true;
        try
        {
            FrissitNyitottMunkalapokTorzsadataitBelul(forras ?? termekTabla);
        }
        finally
        {
            torzsadatFrissitesFut = korabbi;
        }
    }

    /// <summary>
    /// For each open worksheet it refreshes sale items, open receipt-line buffers, receipt items,
    /// Excel-import rows and closed receipts. After that it updates the stock-correction items, the
    /// receipt-line editors and the registered identifier lists.
    /// </summary>
    private void FrissitNyitottMunkalapokTorzsadataitBelul(DataTable? torzs)
    {
        foreach (var munkalap in munkalapok)
        {
            FrissitTetelTorzsLeirasokat(
                munkalap.EladasiAdatok?.TetelTabla,
                torzs,
                "sorsz",
                "nev",
                cikkszamok: false);

            var bevetelezes = munkalap.BevetelezesiAdatok;
            if (bevetelezes is not null)
            {
                // Buffers are updated before the receipt table, because FrissitNevPuffert compares
                // a buffer's name with the row's "Termék" value. Once that row value has been
                // refreshed, the comparison would see the new name.
                foreach (var (sor, puffer) in munkalap.NyitottBevetelezesiSorPufferek)
                {
                    if (sor.RowState == DataRowState.Deleted
                        || sor.RowState == DataRowState.Detached
                        || sor.IsNull("termek_id")) continue;
                    FrissitNevPuffert(
                        puffer,
                        Convert.ToString(sor["Termék"]),
                        torzs?.Rows.Find(sor["termek_id"]));
                }

                FrissitTetelTorzsLeirasokat(
                    bevetelezes.TetelTabla,
                    torzs,
                    "termek_id",
                    "Termék",
                    cikkszamok: true);

                var excel = bevetelezes.ExcelImportAllapot;
                if (excel is not null)
                {
                    foreach (var sor in excel.Sorok.Where(s => s.TermekId.HasValue))
                    {
                        FrissitNevPuffert(
                            sor.SzerkesztesiPuffer,
                            sor.LeltarTermekNev,
                            torzs?.Rows.Find(sor.TermekId!.Value));
                        FrissitTetelTorzsLeirasokat(
                            sor.SzerkesztesiSor?.Table,
                            torzs,
                            "termek_id",
                            "Termék",
                            cikkszamok: true);
                    }
                    // After the per-row updates, each distinct product id in the import is
                    // refreshed once, however many import rows reference it.
                    foreach (var sor in excel.Sorok.Where(s => s.TermekId.HasValue).Select(s => s.TermekId!.Value).Distinct().ToArray())
                        excel.FrissitTermekTorzsAdatokat(sor);
                }
            }

            var lezart = munkalap.LezartBevetelezes;
            if (lezart is not null)
            {
                foreach (var tetel in lezart.Tetelek)
                {
                    var termek = torzs?.Rows.Find(tetel.TermekId);
                    // Closed receipt items receive the product's current "ar" and its own code. A
                    // product missing from the table passes nulls.
                    tetel.FrissitNavTorzsadatokat(
                        null,
                        termek?.Field<decimal?>("ar"),
                        SajatVonalkodKezelo.SajatKod(termek));
                }
            }
        }

        FrissitTetelTorzsLeirasokat(
            keszletkorrekcioTetelTabla,
            torzs,
            "termek_id",
            "Termék");

        foreach (var allapot in bevetelezesiSorSzerkesztok.Values)
        {
            // The editor's name box is overwritten only while it still shows the original name.
            // Text the user has changed is kept, and the original is moved on to the new name.
            if (allapot.Termek is not { } termek
                || termek.RowState == DataRowState.Deleted
                || termek.RowState == DataRowState.Detached) continue;
            var aktualisNev = Convert.ToString(termek["nev"]);
            if (allapot.TermekNev is not null
                && allapot.TermekNev.Text == allapot.EredetiTermekNev)
            {
                allapot.EredetiTermekNev = aktualisNev;
                allapot.TermekNev.Text = aktualisNev;
            }
        }

        foreach (var elem in torzsAzonositoListak.ToArray())
        {
            // Entries whose list has been collected are removed. Iterating a copy (ToArray) lets
            // entries be removed during the loop.
            if (!elem.Lista.TryGetTarget(out var lista))
            {
                torzsAzonositoListak.Remove(elem);
                continue;
            }
            var termek = elem.Termek;
            // Lists with unsaved changes are skipped, as are products belonging to a table other
            // than the one being refreshed, so user edits are not overwritten with saved values.
            if (lista.VanValtozas
                || !ReferenceEquals(termek.Table, torzs)
                || termek.RowState == DataRowState.Detached
                || termek.RowState == DataRowState.Deleted) continue;
            var azonosito = Convert.ToInt32(termek["azonosito"]);
            // Barcode lists reload the product's barcodes from the DataSet; other lists reload its
            // original article numbers.
            lista.FrissitMentettErtekeket(elem.Vonalkod
                ? TermekModositasKezelo.TermekVonalkodok(
                    termek.Table.DataSet!, azonosito)
                : TermekCikkszamKezelo.EredetiCikkszamok(
                    termek.Table.DataSet!, azonosito));
        }
    }

    /// <summary>
    /// Slot 4 of a buffer holds the product name. It is replaced only when it still equals the old
    /// name. For example, a buffer showing "Csavar" with old name "Csavar" gets the new name, while
    /// one the user changed to "Csavar M6" is kept.
    /// </summary>
    private static void FrissitNevPuffert(
        string[] puffer,
        string regiNev,
        DataRow? termek)
    {
        if (puffer is { Length: > 4 } && puffer[4] == regiNev && termek is not null)
            puffer[4] = Convert.ToString(termek["nev"]);
    }

    private readonly Dictionary<
        BevetelezesiMunkalapAdatok,
        Func<bool>> jarulekosKoltsegSzerkesztok = new();

    private readonly Dictionary<
        BevetelezesiMunkalapAdatok,
        Action> jarulekosKoltsegNezetFrissitok = new();

    /// <summary>
    /// A ConditionalWeakTable does not keep a receipt's data alive. A faulty-input record
    /// disappears together with the receipt it belongs to.
    /// </summary>
    private readonly ConditionalWeakTable<
        BevetelezesiMunkalapAdatok,
        JarulekosKoltsegHibasBevitel> hibasJarulekosKoltsegBevitelek = new();

    private List<BevetelezesListaElem> bevetelezesListaElemek = new();
    private string bevetelezesKeresoOszlop = "BeszallitoMegjelenitettNev";
    private string bevetelezesKeresoSzoveg = "";

    private readonly Dictionary<
        MunkalapAllapot,
        LezartBevetelezesNezet> lezartBevetelezesNezetek = new();

    private readonly Dictionary<
        DataRow,
        BevetelezesSorReszletSzerkesztoAllapot>
        bevetelezesiSorSzerkesztok = new();

    private readonly List<UiSzinCsoportBeallitas>
        feliratkozottUiSzinCsoportok = [];

    private readonly Dictionary<
        ButtonBase,
        string> eladasBizonylatTipusGombok = new();

    private readonly Dictionary<
        ButtonBase,
        string> eladasMasodikValasztasGombok = new();

    private readonly Dictionary<
        ButtonBase,
        string> eladasSzamlaFormaGombok = new();

    private readonly List<Button>
        teteltIgenyloEladasMuveletGombok = new();

    private readonly List<FrameworkElement>
        inaktivLezarasnalHalvanyitandoEladasElemek = new();

    private readonly List<Button>
        szallitolevelLezarasaGombok = new();

    private readonly List<FrameworkElement>
        partnerNelkulFigyelmeztetoEladasElemek = new();

    private List<KeszletKorrekcioListaElem>
        keszletkorrekcioListaElemek = new();

    private string keszletkorrekcioMegjegyzes = "";
    private List<MunkalapPiszkozatSzerializalo.MezoPillanatkep>
        keszletkorrekcioPiszkozatMezok = new();
    private int piszkozatInputSor = -1;
    private int keszletkorrekcioPiszkozatInputSor = -1;
    private readonly List<string> munkalapPiszkozatRogzitesiHibak = new();

    private List<SzallitolevelListaElem> szallitolevelListaElemek = new();
    private string szallitolevelListaSzuroOszlop = "Partner";
    private string szallitolevelListaSzuroSzoveg = "";

    /// <summary>
    /// Each entry pairs a weakly held identifier list with its product row and says whether the
    /// list holds barcodes (true) or article numbers (false).
    /// </summary>
    private readonly List<(
        WeakReference<AzonositoMezoLista> Lista,
        DataRow Termek,
        bool Vonalkod)> torzsAzonositoListak = new();

    private readonly List<MunkalapAllapot> munkalapok = [];
    private readonly List<BeveteliForrasValasztekElem> beveteliForrasok = [];
    /// <summary>
    /// Background brushes for sale and receipt worksheets, kept as two separate palettes of five.
    /// </summary>
    private readonly Brush[] eladasBelsoSzinek =
    [
        BrushFromHex("#F6E8D7"),
        BrushFromHex("#E2F0E7"),
        BrushFromHex("#EDE3F4"),
        BrushFromHex("#F4EDD4"),
        BrushFromHex("#E3EDF5")
    ];

    private readonly Brush[] bevetelezesBelsoSzinek =
    [
        BrushFromHex("#E0EEF9"),
        BrushFromHex("#E4F3F1"),
        BrushFromHex("#ECE5F8"),
        BrushFromHex("#F4ECD9"),
        BrushFromHex("#E8EEF6")
    ];

    private readonly Brush eladasKeretSzine = BrushFromHex("#398447");
    private readonly Brush bevetelezesKeretSzine = BrushFromHex("#2F6FAF");

    /// <summary>
    /// Marks the two start buttons so that clicking them keeps an open row edit, and sets up the
    /// grid style editor. Work that needs the loaded visual tree is deferred to the Loaded handler.
    /// </summary>
    public MunkalapKezelo()
    {
        InitializeComponent();
        partnerKeresoOszlop = new TablaKeresoOszlopKezelo(
            partnerKeresoRacs,
            partnerKeresesTextBox,
            partnerKeresesOszlopCimke);
        SorSzerkesztoAdorner.SetSzerkesztestMegorzoKattintas(
            alsoEladasInditoGomb,
            true);
        SorSzerkesztoAdorner.SetSzerkesztestMegorzoKattintas(
            alsoBevetelezesInditoGomb,
            true);
        InicializalLeltarDataGridStilusSzerkesztot();
        Loaded += MunkalapKezelo_Loaded;
    }

    /// <summary>
    /// Applies the stored grid style, updates the start buttons against the open-worksheet count,
    /// and reselects the active worksheet, passing false for both of its flags.
    /// </summary>
    private void MunkalapKezelo_Loaded(object? sender, RoutedEventArgs e)
    {
        AlkalmazLeltarDataGridStilust(alkalmazottMunkalapStilus);
        FrissitUjMunkalapGombokat();
        AktivMunkalapKivalasztasa(aktivMunkalap, false, false);
    }

    /// <summary>
    /// Moves the bottom worksheet bar into a host supplied from outside. It is removed from its
    /// root grid first, because a WPF element can have only one logical parent.
    /// </summary>
    internal void CsatolAlsoMunkalapSavot(Border hely)
    {
        gyokerGrid.Children.Remove(alsoMunkalapSor);
        hely.Child = alsoMunkalapSor;
    }

    /// <summary>
    /// Checks MunkalapUzletiLogika.NyithatoUjMunkalap and, when it refuses, informs the user
    /// through the message event and returns false.
    /// </summary>
    private bool UjMunkalapNyithato()
    {
        if (MunkalapUzletiLogika.NyithatoUjMunkalap(munkalapok))
            return true;

        FelhasznaloiUzenetKerve?.Invoke(
            "Egyszerre legfeljebb 6 " +
            "nyitott munkalap lehet.",
            "Munkalapok",
            MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Enables or disables both start buttons together. The tooltip explaining the limit is shown
    /// only while they are disabled; a null tooltip clears it once they are enabled again.
    /// </summary>
    private void FrissitUjMunkalapGombokat()
    {
        var nyithato = MunkalapUzletiLogika.NyithatoUjMunkalap(munkalapok);
        alsoEladasInditoGomb.IsEnabled = nyithato;
        alsoBevetelezesInditoGomb.IsEnabled = nyithato;
        var tooltip = nyithato
            ? null
            : "Egyszerre legfeljebb 6 " +
              "nyitott munkalap lehet.";
        alsoEladasInditoGomb.ToolTip = tooltip;
        alsoBevetelezesInditoGomb.ToolTip = tooltip;
    }
}
