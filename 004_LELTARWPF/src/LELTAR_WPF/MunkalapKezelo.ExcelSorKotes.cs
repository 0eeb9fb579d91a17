/*
 * Binds rows read from an Excel receiving import to products in the import state's "leltar" table,
 * and keeps the receiving grid steady while that happens. A popup lists the likely product matches
 * plus a search entry. A chosen product goes through one binding check, and on success the grid is
 * refreshed while its scroll position is captured beforehand and restored afterwards. It also
 * builds the editable DataRow behind an Excel row, copies edits back into the row model as display
 * strings, and offers menu items that move a row's amount into a cost field.
 */
using System;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using LELTAR.Import;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF;

public partial class MunkalapKezelo : UserControl
{

    private void MegnyitExcelValoszinuTalalatokat(
        MunkalapAllapot munkalap,
        ExcelBevetelezesImportAllapot allapot,
        ExcelBevetelezesSorModel sor,
        DataGridRow horgony,
        DataGrid? munkaRacs)
    {
        // The list is copied so the currently bound product can be put at the top without touching
        // the import state's own sequence.
        var talalatok = allapot.ValoszinuTalalatok(sor).ToList();
        DataRow? jelenlegiTermek = null;
        // A product that is already bound is offered first even if the matcher no longer suggests
        // it. It is only added when its row still exists in the table and no suggestion has the
        // same "azonosito", so it never appears twice.
        if (sor.TermekId is { } jelenlegiTermekId)
        {
            jelenlegiTermek = allapot.Adatbazis?.Tables["leltar"]
                ?.Rows.Find(jelenlegiTermekId);
            if (jelenlegiTermek is not null
                && jelenlegiTermek.RowState is not DataRowState.Deleted and not DataRowState.Detached
                && !talalatok.Any(termek => termek.Table.Columns.Contains("azonosito")
                                            && !termek.IsNull("azonosito")
                                            && Convert.ToInt32(termek["azonosito"]) == jelenlegiTermekId))
            {
                talalatok.Insert(0, jelenlegiTermek);
            }
        }

        // The view is refreshed only when the binding really took effect. Both search callbacks
        // fall back to the active receiving grid when no grid was passed, and only the template
        // variant passes a product row on.
        MegnyitBevetelezesiTermekTalalatokat(horgony, talalatok,
            kivalasztottTermek =>
            {
                if (ProbalExcelBevetelezesiTermeketKoteni(allapot, sor, kivalasztottTermek))
                    FrissitExcelSorKotesNezetet(munkalap, sor, munkaRacs);
            },
            () => MutatExcelTermekKeresot(munkalap, allapot, sor, munkaRacs ?? aktivBevetelezesRacs, null),
            minta => MutatExcelTermekKeresot(munkalap, allapot, sor, munkaRacs ?? aktivBevetelezesRacs, minta));
    }

    /// <summary>
    /// Builds and opens a context menu below the anchor: one item per match, a separator, and a
    /// final search item. When a template callback is given, each item also gets a button for
    /// creating a new product from that match.
    /// </summary>
    internal static void MegnyitBevetelezesiTermekTalalatokat(
        FrameworkElement horgony,
        IEnumerable<DataRow> talalatok,
        Action<DataRow> kot,
        Action keres,
        Action<DataRow>? mintabol)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = horgony,
            Placement = PlacementMode.Bottom
        };
        // A shared size scope lets every label column with the same SharedSizeGroup take the
        // widest label's width, so the buttons line up in one column.
        Grid.SetIsSharedSizeScope(menu, true);
        foreach (var termek in talalatok)
        {
            var felirat = TermekTalalatFelirat(termek);
            var elem = new MenuItem { Header = felirat };
            // The product is bound only when the click's Source is this item itself, so clicks
            // coming from elements inside the header are ignored.
            elem.Click += (_, e) =>
            {
                if (ReferenceEquals(e.Source, elem))
                    kot(termek);
            };
            if (mintabol is not null)
            {
                var panel = new DockPanel();
                var ujTermekGomb = new Button
                {
                    Content = "Új termék ebből",
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The button marks its click handled and closes the menu before starting creation
                // from the template, so the menu item's own binding does not also run.
                ujTermekGomb.Click += (_, e) =>
                {
                    e.Handled = true;
                    menu.IsOpen = false;
                    mintabol(termek);
                };
                DockPanel.SetDock(ujTermekGomb, Dock.Right);
                panel.Children.Add(ujTermekGomb);
                var feliratRacs = new Grid();
                feliratRacs.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Auto,
                    SharedSizeGroup = "BevetelezesiTalalatFelirat"
                });
                feliratRacs.Children.Add(new TextBlock { Text = felirat, VerticalAlignment = VerticalAlignment.Center });
                panel.Children.Add(feliratRacs);
                // Once the header is a panel rather than text, the automation name and the
                // TextSearch text are set explicitly to the plain label. This keeps screen readers
                // and type-to-select working.
                elem.Header = panel;
                AutomationProperties.SetName(elem, felirat);
                TextSearch.SetText(elem, felirat);
            }

            menu.Items.Add(elem);
        }

        // The separator is added only when there are matches above it. With an empty list the menu
        // shows only the search item.
        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());
        MenuItem keresesElem;
        menu.Items.Add(keresesElem = new MenuItem { Header = "Termék keresése…" });
        keresesElem.Click += (_, _) => keres();
        menu.IsOpen = true;
    }

    /// <summary>
    /// Does nothing unless a worksheet and its receiving grid are active. Otherwise it selects the
    /// row first, so the search opens for the row the user can see.
    /// </summary>
    internal void MutatHianyzoExcelTermeket(ExcelBevetelezesImportAllapot allapot, ExcelBevetelezesSorModel sor)
    {
        if (aktivMunkalap is null || aktivBevetelezesRacs is null || sor is null)
            return;
        KijelolExcelSort(aktivBevetelezesRacs, sor);
        MutatExcelTermekKeresot(aktivMunkalap, allapot, sor, aktivBevetelezesRacs, null);
    }

    /// <summary>
    /// Runs only while the given worksheet is still active. The scroll restorer is captured before
    /// any redraw so it records the old position.
    /// </summary>
    private void FrissitExcelSorKotesNezetet(MunkalapAllapot munkalap, ExcelBevetelezesSorModel sor, DataGrid racs)
    {
        using var _ = FejlesztoiIdomeres.Mer("UI: Excel-termékkötés nézetfrissítése");
        if (!ReferenceEquals(aktivMunkalap, munkalap))
            return;
        var munkaracsKorlatai = MegorizExcelMunkaracsHelyzetet();
        // If a detail editor or an open input buffer belongs to the row's editing row, the whole
        // worksheet is redrawn. Selection then has to target the newly active grid, because the
        // passed one may have been replaced.
        if (sor.SzerkesztesiSor is not null
            && (bevetelezesiSorSzerkesztok.ContainsKey(sor.SzerkesztesiSor)
                || munkalap.NyitottBevetelezesiSorPufferek.ContainsKey(sor.SzerkesztesiSor)))
        {
            RajzolAktivMunkalapot();
            racs = aktivBevetelezesRacs;
        }
        else
        {
            // With nothing open on it, the editing row is dropped, and the next call to
            // KeszitExcelBevetelezesSzerkesztesiSort builds a fresh one from the new binding.
            sor.SzerkesztesiSor = null;
        }

        KijelolExcelSort(racs, sor);
        if (munkaracsKorlatai is not null)
        {
            // The restorer runs once at most, so the first of these three calls does the work and
            // the later queued calls return at once.
            munkaracsKorlatai();
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, munkaracsKorlatai);
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, munkaracsKorlatai);
        }
    }

    /// <summary>
    /// A kötés SQLite-olvasása közben az Excel-sorok panele nem ugorhat függőlegesen.
    /// A visszatérő legfeljebb egyszer futó visszaállítás a munkalap-újrarajzolás után, még a
    /// renderelés előtt rögzíti a nézetet, ha ugyanaz a panel még tartalmazza
    /// az előzőleg látott sort – és legfeljebb az egy hosszúságával tolja tovább.
    /// </summary>
    private Action? MegorizExcelMunkaracsHelyzetet()
    {
        // Returns null, meaning there is nothing to restore, when there is no Excel import state,
        // no grid, no ScrollViewer, or the grid is not bound to this import's rows.
        var munkalap = aktivMunkalap;
        var excel = munkalap?.BevetelezesiAdatok?.ExcelImportAllapot;
        var racs = aktivBevetelezesRacs;
        if (excel is null || racs is null || !ReferenceEquals(racs.ItemsSource, excel.Sorok))
            return null;
        var gorgeto = KeresGyermek<ScrollViewer>(racs);
        if (gorgeto is null)
            return null;
        var fuggoleges = gorgeto.VerticalOffset;
        var vizszintes = gorgeto.HorizontalOffset;
        var kijelolt = racs.SelectedItem;
        var sorElem = kijelolt is null ? null : racs.ItemContainerGenerator.ContainerFromItem(kijelolt) as DataGridRow;
        // This is the selected row's top edge in grid coordinates, or null if its container is not
        // realized.
        var sorHelyzete = sorElem?.TransformToAncestor(racs).Transform(new Point()) is { Y: var y }
            ? (double?)y
            : null;
        // With item-based scrolling the offsets count rows rather than pixels, so the pixel-level
        // correction is turned off and only the saved offsets are restored.
        if (gorgeto.CanContentScroll && VirtualizingPanel.GetScrollUnit(racs) == ScrollUnit.Item)
            sorHelyzete = null;
        var panelElem = KeresGyermek<ScrollContentPresenter>(gorgeto);
        // The viewport's top and bottom are measured in grid coordinates. If there is no
        // ScrollContentPresenter, the whole grid height from 0 is used.
        var panelFelso = panelElem?.TransformToAncestor(racs).Transform(new Point()).Y ?? 0;
        double panelAlso = panelFelso + ((FrameworkElement?)panelElem ?? racs).ActualHeight;
        // A row lying wholly above the viewport, or starting at or below its bottom, is not
        // anchored. With a null position both comparisons are false and nothing changes.
        if (sorHelyzete + sorElem?.ActualHeight <= panelFelso || sorHelyzete >= panelAlso)
            sorHelyzete = null;
        DataRow? celRacs = null;
        var elindult = false;
        var megszakitva = false;
        return () =>
        {
            // Once-only guard: whichever call comes first sets the flag and every later call
            // returns.
            if (megszakitva || Interlocked.Exchange(ref elindult, true))
                return;
            // Nothing is restored if the worksheet, grid, import state or selection changed in the
            // meantime, or if the grid and the scroller no longer share a window.
            if (ReferenceEquals(aktivMunkalap, munkalap)
                && ReferenceEquals(aktivBevetelezesRacs, racs)
                && ReferenceEquals(aktivMunkalap?.BevetelezesiAdatok?.ExcelImportAllapot, excel)
                && ReferenceEquals(((Selector)racs).SelectedItem, kijelolt)
                && celRacs is null or {RowState: not DataRowState.Deleted and not DataRowState.Detached}
                && ReferenceEquals(Window.GetWindow(racs), Window.GetWindow(gorgeto)))
            {
                // Layout is forced first so the container positions below reflect the redraw.
                gorgeto.UpdateLayout();
                if (sorHelyzete is not null && kijelolt is not null)
                {
                    if ((ReferenceEquals(celRacs, (kijelolt as ExcelBevetelezesSorModel)?.SzerkesztesiSor) || ReferenceEquals(celRacs, kijelolt))
                        && racs.ItemContainerGenerator.ContainerFromItem(kijelolt) is DataGridRow ujSor)
                    {
                        var helyzet = ujSor.TransformToAncestor(racs).Transform(new Point()).Y;
                        // Worked example with a row height of 24. A row at Y=120 that is now at
                        // 140 moved 20, which is at most 25. If it is inside the viewport, the
                        // offset grows by 20 and the row returns to Y=120. If it is now at 150
                        // (moved 30), the saved offset is restored instead. A move of at most 1 px
                        // is left as it is.
                        if (helyzet >= panelFelso && helyzet + ujSor.ActualHeight <= panelAlso
                            && Math.Abs(helyzet - sorHelyzete.Value) <= ujSor.ActualHeight + 1)
                        {
                            gorgeto.ScrollToVerticalOffset(gorgeto.VerticalOffset + helyzet - sorHelyzete.Value);
                        }
                        else if (Math.Abs(helyzet - sorHelyzete.Value) > 1)
                        {
                            gorgeto.ScrollToVerticalOffset(fuggoleges);
                        }
                    }
                    else
                    {
                        gorgeto.ScrollToVerticalOffset(fuggoleges);
                    }
                }

                // The horizontal offset is always restored, whether or not a vertical correction
                // happened.
                gorgeto.ScrollToHorizontalOffset(vizszintes);
            }
        };
    }


    /// <summary>Beolvasott Excel-terméknev kézi kötése ugyanazon az egyetlen leltártermék-kötésen keresztül.</summary>
    private bool ProbalExcelBevetelezesiTermeketKoteni(
        ExcelBevetelezesImportAllapot allapot,
        ExcelBevetelezesSorModel sor,
        DataRow? termek)
    {
        // Rejects a missing row model or product, a deleted or detached product row, and a product
        // without an "azonosito" value.
        if (allapot is null || sor is null || termek is null
            || termek.RowState is DataRowState.Deleted or DataRowState.Detached
            || !termek.Table.Columns.Contains("azonosito") || termek.IsNull("azonosito"))
        {
            return false;
        }
        var termekId = Convert.ToInt32(termek["azonosito"]);
        // An unavailable product may still be bound, but only if a handler is attached and returns
        // true. With no handler the result is false.
        if (!ExcelBevetelezesImportKezelo.ElerhetoTermek(termek))
        {
            if (ExcelBevetelezesiTermekElerhetoveTeteleKerve?.Invoke(termek) != true)
                return false;
        }

        // The product is looked up again by id in the import state's own "leltar" table, skipping
        // deleted rows, and its availability is checked again. This way the bound row is the
        // current one from that table, read after any change made by the availability prompt.
        var leltarTabla = allapot.Adatbazis?.Tables["leltar"];
        var aktualis = leltarTabla?.Rows.Cast<DataRow>().FirstOrDefault(egyTermek =>
            egyTermek.RowState != DataRowState.Deleted
            && egyTermek.Table.Columns.Contains("azonosito") && !egyTermek.IsNull("azonosito")
            && Convert.ToInt32(egyTermek["azonosito"]) == termekId);
        if (!ExcelBevetelezesImportKezelo.ElerhetoTermek(aktualis))
            return false;

        allapot.KapcsolTermekhez(sor, aktualis!);
        // Success means the binding call really left this id on the row model with the
        // manual-binding flag set.
        return sor.TermekId == termekId && sor.KezzelKotott;
    }

    /// <summary>
    /// Label rules: article numbers, plus " — name" if there is a name. Without article numbers it
    /// is "#id", plus " — name", or just the name if there is no id. Example: no article numbers,
    /// id 42, name "Alma", inactive gives "#42 — Alma [inaktív]".
    /// </summary>
    internal static string TermekTalalatFelirat(DataRow termek)
    {
        var cikkszamok = TermekSzoveg(termek, "cikkszamok").Trim();
        var nev = TermekSzoveg(termek, "nev").Trim();
        var megnevezes = string.IsNullOrWhiteSpace(cikkszamok)
            ? (string.IsNullOrWhiteSpace(TermekSzoveg(termek, "azonosito").Trim())
                ? nev
                : "#" + TermekSzoveg(termek, "azonosito").Trim() + (string.IsNullOrWhiteSpace(nev) ? "" : " — " + nev))
            : string.IsNullOrWhiteSpace(nev) ? cikkszamok : cikkszamok + " — " + nev;
        var elerhetetlenseg = TermekTalalatElerhetetlensegFelirat(termek);
        return string.IsNullOrWhiteSpace(elerhetetlenseg)
            ? megnevezes
            : $"{megnevezes} [{elerhetetlenseg}]";
    }

    /// <summary>A kötési listában csak a felajánlott, nem egyértelmű jelölések jelennek meg.</summary>
    internal static string TermekTalalatElerhetetlensegFelirat(DataRow? termek)
    {
        var jelolesek = new List<string>();
        // The "inaktív" marker is added only when an "aktiv" column exists and holds a non-null
        // false. A missing column or a null value adds nothing.
        if (termek is not null && termek.Table?.Columns.Contains("aktiv") == true && !termek.IsNull("aktiv")
            && !Convert.ToBoolean(termek["aktiv"]))
        {
            jelolesek.Add("inaktív");
        }

        if (!TermekKeszletkezelesKezelo.Keszletkezelt(termek))
            jelolesek.Add("nem készletkezelt");
        // Returns an empty string when neither marker applies, and TermekTalalatFelirat then omits
        // the brackets.
        return string.Join(", ", jelolesek);
    }

    private static string TermekSzoveg(DataRow? sor, string oszlop)
    {
        // Returns "" for a null row, a row without a table, a missing column or a DBNull value.
        return sor is not null && sor.Table?.Columns.Contains(oszlop) == true && !sor.IsNull(oszlop)
            ? Convert.ToString(sor[oszlop]) ?? ""
            : "";
    }

    private static string Rovidit(string? szoveg, int maximum)
    {
        var eredmeny = (szoveg ?? "").Trim();
        // The result is at most maximum characters long. Example: "abcdef" with maximum 4 keeps
        // "abc" and adds "…".
        return eredmeny.Length <= maximum ? eredmeny : eredmeny[..(maximum - 1)] + "…";
    }

    /// <summary>
    /// Depth-first search of the visual tree. Each child is tested before its descendants are
    /// searched, and the first match wins, so a deep match under an earlier child beats a shallow
    /// one under a later child. The root itself is never tested.
    /// </summary>
    private static T? KeresGyermek<T>(DependencyObject? gyoker) where T : DependencyObject
    {
        if (gyoker is null)
            return null;
        var gyermekekSzama = VisualTreeHelper.GetChildrenCount(gyoker);
        for (var i = 0; i < gyermekekSzama; i++)
        {
            var gyermek = VisualTreeHelper.GetChild(gyoker, i);
            if (gyermek is T keresett)
                return keresett;
            var beagyazott = KeresGyermek<T>(gyermek);
            if (beagyazott is not null)
                return beagyazott;
        }

        return null;
    }

    private DataRow? KeszitExcelBevetelezesSzerkesztesiSort(MunkalapAllapot munkalap, ExcelBevetelezesSorModel excel)
    {
        if (munkalap?.BevetelezesiAdatok?.ExcelImportAllapot is null)
        {
            return null;
        }

        // A new editing row is created from a fresh receiving item table and added to it, so it
        // belongs to a table as an added row.
        var ujSor = excel.SzerkesztesiSor is null;
        if (ujSor)
        {
            var sablon = MunkalapUzletiLogika.LetrehozBevetelezesTetelTablat();
            excel.SzerkesztesiSor = sablon.NewRow();
            sablon.Rows.Add(excel.SzerkesztesiSor);
        }

        var szerkesztett = excel.SzerkesztesiSor!;
        var elozoTermekId = szerkesztett.IsNull("termek_id")
            ? (int?)null
            : Convert.ToInt32(szerkesztett["termek_id"]);
        var termekValtozott = elozoTermekId != excel.TermekId;
        munkalap.NyitottBevetelezesiSorPufferek.TryGetValue(szerkesztett, out var doboztol);
        // If the product did not change and a detail editor or input buffer is open, the row is
        // returned untouched so the user's unsaved input is not overwritten.
        if (!termekValtozott && (bevetelezesiSorSzerkesztok.ContainsKey(szerkesztett) || doboztol is not null))
            return szerkesztett;

        var leltarTermek = excel.TermekId is null
            ? null
            : munkalap.BevetelezesiAdatok.ExcelImportAllapot.Adatbazis.Tables["leltar"]
                .Rows.Find(excel.TermekId.Value);
        // When the product changed under an open buffer, only the buffer slots that still hold the
        // old defaults are updated. Slot 4 is the name, slot 6 the unit and slot 3 the VAT text,
        // compared with the editing row's old values. Any slot 7 is cleared. This must run before
        // the row is overwritten below, or the comparisons would see the new values.
        if (termekValtozott && doboztol is not null)
        {
            if (doboztol.Length > 7)
                doboztol[7] = null;
            var elozoTermek = elozoTermekId is null
                ? null
                : munkalap.BevetelezesiAdatok.ExcelImportAllapot.Adatbazis.Tables["leltar"]
                    .Rows.Find(elozoTermekId.Value);
            var eredetiLeltarNev = elozoTermek is null
                ? Convert.ToString(szerkesztett["Termék"])
                : Convert.ToString(elozoTermek["nev"]);
            if (doboztol[4] is null || doboztol[4] == eredetiLeltarNev)
                doboztol[4] = leltarTermek is null ? null : Convert.ToString(leltarTermek["nev"]);
            if (doboztol.Length > 6 && doboztol[6] == Convert.ToString(szerkesztett["Mértékegység"]))
                doboztol[6] = excel.Mertekegyseg;
            if (doboztol[3] == BevetelezesAfaKezdetiErtek(szerkesztett))
                doboztol[3] = excel.Afa;
        }

        // These fields are always refreshed from the Excel row model. Numeric text that does not
        // parse is stored as DBNull.
        szerkesztett["termek_id"] = excel.TermekId is null ? DBNull.Value : excel.TermekId.Value;
        szerkesztett["Termék"] = excel.MegjelenitettTermekNev;
        szerkesztett["Mértékegység"] = excel.Mertekegyseg;
        szerkesztett["Mennyiség"] = TryParseDecimalBevitel(excel.Mennyiseg, out var mennyiseg) ? mennyiseg : DBNull.Value;
        szerkesztett["Nettó beszerzési ár"] = TryParseDecimalBevitel(excel.NettoBeszerzesiAr, out var ar) ? ar : DBNull.Value;
        szerkesztett["Új bruttó eladási ár"] = TryParseDecimalBevitel(
            excel.UjBruttoEladasiAr,
            out var bruttoEladasiAr)
            ? bruttoEladasiAr
            : DBNull.Value;
        szerkesztett["Korábbi nettó beszerzési ár"] = TryParseDecimalBevitel(
            excel.KorabbiNettoBeszerzesiAr,
            out var korabbiAr)
            ? korabbiAr
            : DBNull.Value;
        var afaSzoveg = leltarTermek is not null
            ? Convert.ToString(leltarTermek["afa"])
            : excel.LeltarAfa;
        // VAT rate order: the Excel VAT text as a product VAT key, then the bound product's "afa"
        // (or the model's LeltarAfa when nothing is bound) as a percentage, then 0.
        szerkesztett["Áfa"] = AfaKezelo.TryTermekAfaKulcs(excel.Afa, out var termekAfa)
                              || AfaKezelo.TryAfaSzazalek(afaSzoveg, out termekAfa)
            ? termekAfa
            : 0m;
        // The FAD flag is set by a case-insensitive match against "FAD".
        szerkesztett["FAD"] = string.Equals(excel.Afa, "FAD", StringComparison.OrdinalIgnoreCase);
        BevetelezesCsomagAdatok.Ir(szerkesztett, excel.Csomag);
        // Only a newly created row takes the model's buffer. It is cloned so that later edits to
        // the stored buffer do not change the model's array.
        if (ujSor && excel.SzerkesztesiPuffer?.Length >= 5)
            munkalap.NyitottBevetelezesiSorPufferek[szerkesztett] = (string[])excel.SzerkesztesiPuffer.Clone();

        return szerkesztett;
    }

    /// <summary>
    /// Prefers the Excel row model that owns this editing row and falls back to the general row
    /// lookup.
    /// </summary>
    private static object? KeresBevetelezesSzerkesztoSorNezetet(DataGrid racs, DataRow sor)
    {
        return (object?)racs.Items.OfType<ExcelBevetelezesSorModel>()
                   .FirstOrDefault(e => ReferenceEquals(e.SzerkesztesiSor, sor))
               ?? KeresSorNezetet(racs, sor);
    }

    /// <summary>
    /// Maps receiving table column names to Excel row model properties. Any other column, such as
    /// "FAD", gives null.
    /// </summary>
    private static string? ExcelBevetelezesSzerkesztoOszlop(string oszlop)
    {
        return oszlop switch
        {
            "Termék" => "LeltarTermekNev",
            "Mennyiség" => "Mennyiseg",
            "Nettó beszerzési ár" => "NettoBeszerzesiAr",
            "Áfa" => "Afa",
            "Mértékegység" => "LeltarMertekegyseg",
            "Korábbi nettó beszerzési ár" => "KorabbiNettoBeszerzesiAr",
            "Új bruttó eladási ár" => "UjBruttoEladasiAr",
            _ => null
        };
    }

    /// <summary>
    /// Copies an edited receiving row back into the Excel row model as display strings. "Mennyiség"
    /// and "Nettó beszerzési ár" must hold values, because Convert.ToDecimal throws on DBNull. An
    /// empty new sale price becomes "".
    /// </summary>
    private static void AtadExcelSorSzerkesztest(BevetelezesSorReszletSzerkesztoAllapot allapot, BevetelezesCsomagAdatok csomag)
    {
        var excel = allapot.ExcelSor;
        var sor = allapot.Sor;
        sor["Termék"] = allapot.TermekNev?.Text ?? excel.MegjelenitettTermekNev;
        excel.Mennyiseg = PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(Convert.ToDecimal(sor["Mennyiség"]));
        excel.NettoBeszerzesiAr = PenzugyiErtekKezelo.FormazMegjelenitesre(Convert.ToDecimal(sor["Nettó beszerzési ár"]));
        excel.UjBruttoEladasiAr = sor.IsNull("Új bruttó eladási ár")
            ? ""
            : PenzugyiErtekKezelo.FormazMegjelenitesre(Convert.ToDecimal(sor["Új bruttó eladási ár"]));
        // VAT is written back as "FAD" when the flag is set, otherwise as the formatted rate
        // followed by "%".
        excel.Afa = Convert.ToBoolean(sor["FAD"]) ? "FAD" : PenzugyiErtekKezelo.FormazMegjelenitesre(Convert.ToDecimal(sor["Áfa"])) + "%";
        excel.Mertekegyseg = Convert.ToString(sor["Mértékegység"])!;
        // The displayed product unit is set to the same unit text so both views agree.
        excel.LeltarMertekegyseg = excel.Mertekegyseg;
        excel.Csomag = csomag;
    }

    private static void EllenorizExcelCsomagAlapokat(ExcelBevetelezesSorModel sor)
    {
        sor.EllenorizCsomagAlapokat();
    }

    private MenuItem LetrehozExcelKoltsegAtviteliMenut(
        MunkalapAllapot munkalap,
        ExcelBevetelezesImportAllapot allapot,
        DataGrid racs,
        ExcelJarulekosCel cel,
        string nev)
    {
        var elem = new MenuItem
        {
            Header = $"Átvitel: {nev}"
        };
        // The Tag combines a fixed prefix with the target's name.
        elem.Tag = "ExcelJarulekosAtvitel." + cel;
        elem.Click += (_, _) =>
        {
            // The click does nothing if the worksheet is no longer active, its import state was
            // replaced, or the selection is not an Excel row.
            if (!ReferenceEquals(aktivMunkalap, munkalap)
                || !ReferenceEquals(munkalap.BevetelezesiAdatok?.ExcelImportAllapot, allapot)
                || racs.SelectedItem is not ExcelBevetelezesSorModel sor)
            {
                return;
            }

            // Pending cell and row edits are committed first. If either commit fails, nothing is
            // moved.
            if (!racs.CommitEdit(DataGridEditingUnit.Cell, true)
                || !racs.CommitEdit(DataGridEditingUnit.Row, true))
            {
                return;
            }
            var jarulekos = munkalap.BevetelezesiAdatok!;
            if (!ElfogadBevetelezesJarulekosKoltsegBevitelt(jarulekos))
                return;
            RogzitExcelSorSzerkesztoPuffereket();
            // The confirmation callback asks whether to delete only this Excel row when the target
            // cost field is already filled. It counts as yes only when a handler returns true.
            if (!ExcelBevetelezesJarulekosAtvitel.Atvisz(
                    jarulekos,
                    sor,
                    cel,
                    () => FelhasznaloiIgenNemKerdesKerve?.Invoke(
                              $"A(z) „{nev}” költségmező már ki van töltve. Az összegét és az ÁFÁ-ját nem változtatjuk meg.\r\n\r\nTörlöd csak ezt az Excel-sort?\r\n{sor.TermekNev}",
                              "Foglalt költségmező – Excel-sor törlése",
                              MessageBoxImage.Question) == true,
                    out var hiba))
            {
                // A failure with no message returns without telling the user.
                if (!string.IsNullOrEmpty(hiba))
                    FelhasznaloiUzenetKerve?.Invoke(hiba, "Járulékos költség átvitele", MessageBoxImage.Warning);
                return;
            }

            // After a successful move, the row's barcode assignment, open detail editor, input
            // buffer and product search state are cleared. The cost view is refreshed if it has a
            // registered refresher.
            MegszakitExcelVonalkodHozzarendelest();
            if (sor.SzerkesztesiSor is not null)
            {
                if (bevetelezesiSorSzerkesztok.TryGetValue(sor.SzerkesztesiSor, out var sorSzerkeszto))
                    BezarBevetelezesSorReszletSzerkesztot(sorSzerkeszto, false);
                munkalap.NyitottBevetelezesiSorPufferek.Remove(sor.SzerkesztesiSor);
            }
            if (ReferenceEquals(excelTermekKeresoSor, sor))
                TorolExcelTermekKeresoAllapotot();
            if (jarulekosKoltsegNezetFrissitok.TryGetValue(jarulekos, out var frissitesValtozatlanAllapotbol))
                frissitesValtozatlanAllapotbol.Invoke();
        };
        return elem;
    }

    private void BeallitExcelTermekAfaValasztekot(string? aktualis)
    {
        var valasztek = AfaValasztekKezelo.Valasztek(aktualis, false);
        excelUjTermekAfa!.ItemsSource = valasztek;
        var normalizalt = AfaValasztekKezelo.Normalizal(aktualis);
        // Selects the normalized current value if the list offers it, otherwise the first entry,
        // or null if the list is empty.
        excelUjTermekAfa.SelectedItem = valasztek.Contains(normalizalt)
            ? normalizalt
            : valasztek.FirstOrDefault();
    }
}
