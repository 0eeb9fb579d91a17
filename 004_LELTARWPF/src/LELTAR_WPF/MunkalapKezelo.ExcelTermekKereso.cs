/*
 * Runs the floating product-search panel used during Excel receiving import, which lists the
 * product table, filters it and binds a chosen product to the selected import row.
 * LetrehozExcelTermekKeresoPanelt builds the controls once and stores them in shared fields along
 * with the import grid, worksheet and import state. MutatExcelTermekKeresot then fills the per-row
 * fields, sets a fresh DataView over the product table and shows the panel. Search text, header
 * sorting, category changes and barcode scans all lead to a refresh of the results. Two guard
 * flags mute the text and category handlers while the code itself changes those controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LELTAR.Import;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Az Excel-bevételezés lebegő termékkereső panele és a kiválasztott sor termékkötése.
/// </summary>
public partial class MunkalapKezelo
{
    /// <summary>
    /// Builds the panel in three rows: header, product grid, and bind bar. The header has a drag
    /// thumb behind the title, a search label and box, a category combo box and a close button. The
    /// bind bar has a bind button and a caption for the import row. A new-product card (z-index 10)
    /// and a resize grip (z-index 20) are layered on top. The panel is returned collapsed. The
    /// per-row fields are reset to null, so nothing is bound until MutatExcelTermekKeresot runs.
    /// </summary>
    private Border LetrehozExcelTermekKeresoPanelt(
        MunkalapAllapot munkalap,
        ExcelBevetelezesImportAllapot allapot,
        DataGrid importRacs)
    {
        Grid panelTartalom = new()
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        TextBlock? panelCim = new()
        {
            Text = "TERMÉKKÖTÉS KERESŐBŐL",
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        KotiSzovegSzinCsoporthoz(panelCim, "Cim");
        // Kept in a field because the show, barcode and sorting methods write its text or focus
        // it.
        excelTermekKeresoMezo = new TextBox
        {
            MinWidth = 240,
            Margin = new Thickness(12, 0, EladasMuveletGombKoz, 0),
            ToolTip = "Keresés a rendezett oszlopban. Másik oszlopot a fejlécre kattintva választhatsz."
        };
        excelTermekKeresoMezo.TextChanged += (_, _) =>
        {
            // A barcode scan writes the scanned code into this box with the flag raised, so the
            // handler must not clear the barcode it has just stored.
            if (excelTermekVonalkodBeirasa)
            {
                return;
            }

            // Any manual edit ends barcode mode. For example, typing one character after a scan
            // clears the stored code and refreshes at once, so barcode results do not linger.
            // Ordinary typing goes through the scheduled search instead.
            bool vonalkodosKereses = excelTermekKeresoVonalkod is not null;
            excelTermekKeresoVonalkod = null;
            excelTermekKeresoOszlop?.FrissitFeliratot();
            if (vonalkodosKereses)
            {
                FrissitExcelTermekKeresoTalalatokat();
            }
            else
            {
                UtemezExcelTermekKeresest();
            }
        };
        Button bezar = new() { Content = "Bezárás", MinWidth = 84 };
        bezar.Click += (_, _) => ElrejtExcelTermekKeresot();
        Grid fejlec = new() { Margin = new Thickness(0, 0, 0, EladasMuveletGombKoz) };
        fejlec.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fejlec.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fejlec.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        fejlec.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The title has IsHitTestVisible set to false, so a press on the title falls through to
        // this thumb and drags the panel.
        Thumb fejlecFogo = LetrehozExcelKeresoFogantyut("ExcelTermekKereso.Mozgatas", Cursors.SizeAll);
        fejlecFogo.ToolTip = "A címsávnál húzva áthelyezhető; a panel megjegyzi a helyét és méretét.";
        Grid panelFog = new();
        panelFog.Children.Add(fejlecFogo);
        panelFog.Children.Add(panelCim);
        Grid.SetColumn(panelFog, 0);
        WrapPanel keresoSor = new();
        TextBlock? keresoCimke = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 240,
            Margin = new Thickness(12, 0, 0, 0)
        };
        excelTermekKeresoKeresesCimke = keresoCimke;
        keresoSor.Children.Add(keresoCimke);
        keresoSor.Children.Add(excelTermekKeresoMezo);
        keresoSor.Children.Add(new TextBlock
        {
            Text = "Kategória:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 6, 0)
        });
        excelTermekKeresoKategoria = new ComboBox
        {
            MinWidth = 160,
            Tag = "ExcelTermekKereso.Kategoria",
            ToolTip = "A kiválasztott kategórián belül kereshetsz."
        };
        excelTermekKeresoKategoria.SelectionChanged += (_, _) =>
        {
            // The flag is raised while the category list is being repopulated, so resetting
            // ItemsSource and SelectedIndex does not start a refresh midway.
            if (!excelTermekKategoriakFrissulnek)
            {
                FrissitExcelTermekKeresoTalalatokat();
            }
        };
        keresoSor.Children.Add(excelTermekKeresoKategoria);
        Grid.SetRow(keresoSor, 1);
        Grid.SetColumnSpan(keresoSor, 2);
        keresoSor.Margin = new Thickness(0, 8, 0, 0);
        Grid.SetColumn(bezar, 1);
        fejlec.Children.Add(panelFog);
        fejlec.Children.Add(keresoSor);
        fejlec.Children.Add(bezar);
        // Read-only, single, full-row selection guarantees that SelectedItem is at most one
        // DataRowView, which is what binding and editing read.
        excelTermekKeresoRacs = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow
        };
        excelTermekKeresoRacs.HorizontalAlignment = HorizontalAlignment.Stretch;
        DataGridOszlopSorrendKezelo.SetNezetKulcs(excelTermekKeresoRacs, "munkalap:excel-termek-kereso");
        HozzaadTermekKeresoOszlopot(excelTermekKeresoRacs, "Cikkszámok", "cikkszamok", new DataGridLength(165));
        HozzaadTermekKeresoOszlopot(excelTermekKeresoRacs, "Név", "nev", new DataGridLength(300));
        // Prints the price with digit grouping and up to 28 decimals, with no trailing zeros,
        // using the current culture's separators. For example, 1234.5 is shown as the grouped
        // 1234.5 followed by " Ft".
        HozzaadTermekKeresoOszlopot(excelTermekKeresoRacs, "Eladási ár", "ar", new DataGridLength(125), "{0:#,0.############################} Ft");
        HozzaadTermekKeresoOszlopot(excelTermekKeresoRacs, "m.e.", "me", new DataGridLength(72));
        HozzaadTermekKeresoOszlopot(excelTermekKeresoRacs, "Kategória", "kat_str", new DataGridLength(145));
        // Marks the name column as sorted ascending at startup. MutatExcelTermekKeresot resets the
        // same indicator each time the panel opens.
        DataGridColumn? nevOszlop = excelTermekKeresoRacs.Columns.FirstOrDefault(
            oszlop => string.Equals(oszlop.SortMemberPath, "nev", StringComparison.Ordinal));
        if (nevOszlop is not null)
        {
            nevOszlop.SortDirection = ListSortDirection.Ascending;
        }

        // Ties the grid, search box and label together. The Sorting handler later tells it which
        // column was chosen, so the search follows the sorted column.
        excelTermekKeresoOszlop = new TablaKeresoOszlopKezelo(excelTermekKeresoRacs, excelTermekKeresoMezo, keresoCimke);
        excelTermekKeresoRacs.Sorting += ExcelTermekKeresoRacs_Sorting;
        excelTermekKeresoRacs.MouseDoubleClick += (_, e) =>
        {
            // Double-clicks on headers, scrollbars or other non-cell areas are ignored. Otherwise
            // the clicked row is selected first, so the bind uses the row that was clicked even if
            // another row was selected before.
            if (SorSzerkesztoAdorner.KeresKattintottAdatCellat(e.OriginalSource) is null) return;
            if ((e.OriginalSource as FrameworkElement)?.DataContext is DataRowView kattintottSor &&
                excelTermekKeresoRacs.Items.Contains(kattintottSor))
            {
                excelTermekKeresoRacs.SelectedItem = kattintottSor;
            }

            KotExcelSortKijeloltTermekhez();
        };
        // Keystrokes typed while the grid has focus are sent into the search box, so the user can
        // start typing without clicking the box first.
        excelTermekKeresoRacs.PreviewTextInput += (_, e) =>
            TablaKeresesKezelo.AtirGepelestKeresobe(excelTermekKeresoMezo, e);

        ContextMenu termekMenu = new();
        MenuItem termekKotese = new() { Header = "Termék kötése" };
        termekKotese.Click += (_, _) => KotExcelSortKijeloltTermekhez();
        MenuItem termekModositasa = new() { Header = "Módosítás" };
        termekModositasa.Click += (_, _) =>
        {
            // The row is null without a selection, but the Opened handler below disables this item
            // in that case. The non-null assertions rely on MutatExcelTermekKeresot having filled
            // those fields.
            DataRow? termek = (excelTermekKeresoRacs.SelectedItem as DataRowView)?.Row;
            MutatExcelTermekModositoKartyat(
                excelTermekKeresoMunkalap!,
                excelTermekKeresoAllapot!,
                excelTermekKeresoSor!,
                excelTermekKeresoExcelRacs!,
                termek,
                true);
        };
        MenuItem ujTermek = new() { Header = "Új termék" };
        ujTermek.Click += (_, _) => MutatExcelUjTermekKartyat();
        termekMenu.Items.Add(termekKotese);
        termekMenu.Items.Add(termekModositasa);
        termekMenu.Items.Add(ujTermek);
        // Enablement is recomputed each time the menu opens. Bind and modify need a selected
        // product, and a new product needs an import row and import state.
        termekMenu.Opened += (_, _) =>
        {
            bool vanKijelolt = excelTermekKeresoRacs.SelectedItem is DataRowView;
            termekKotese.IsEnabled = vanKijelolt;
            termekModositasa.IsEnabled = vanKijelolt;
            ujTermek.IsEnabled = excelTermekKeresoSor is not null && excelTermekKeresoAllapot is not null;
        };
        excelTermekKeresoRacs.ContextMenu = termekMenu;
        // Adds row deletion from the product table to this grid. Deletion runs through this
        // manager instance.
        TermekTablaTorlesMenu.Kapcsol(
            excelTermekKeresoRacs,
            sor => TermekTablaTorlesMenu.TorolTulajdonoson(this, sor));

        excelTermekKeresoSorCimke = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Button termekKotesGomb = new() { Content = "Termék kötése", IsEnabled = false, Margin = new Thickness(0, 0, 12, 0) };
        termekKotesGomb.Click += (_, _) => KotExcelSortKijeloltTermekhez();
        // The lambda captures this particular grid instance, so it does not read the field later.
        DataGrid keresoRacs = excelTermekKeresoRacs;
        keresoRacs.SelectionChanged += (_, _) => termekKotesGomb.IsEnabled = keresoRacs.SelectedItem is DataRowView;

        DockPanel kotesSor = new() { Margin = new Thickness(0, 9, 0, 0) };
        kotesSor.Children.Add(termekKotesGomb);
        kotesSor.Children.Add(excelTermekKeresoSorCimke);

        Grid.SetRow(fejlec, 0);
        Grid.SetRow(excelTermekKeresoRacs, 1);
        Grid.SetRow(kotesSor, 2);
        panelTartalom.Children.Add(fejlec);
        panelTartalom.Children.Add(excelTermekKeresoRacs);
        panelTartalom.Children.Add(kotesSor);

        // A single-cell grid lets the new-product card and the resize grip sit on top of the
        // normal panel content.
        Grid panelLaptar = new();
        panelLaptar.Children.Add(panelTartalom);
        excelUjTermekKartya = LetrehozExcelUjTermekKartyat();
        Panel.SetZIndex(excelUjTermekKartya, 10);
        panelLaptar.Children.Add(excelUjTermekKartya);

        // Starts collapsed, so it appears only when MutatExcelTermekKeresot shows it. ClipToBounds
        // keeps the overlays inside the border when the panel is resized smaller.
        Border panel = new()
        {
            Child = panelLaptar,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            ClipToBounds = true,
            Padding = new Thickness(14),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = .34 }
        };
        KotiPanelSzinCsoporthoz(panel);
        Thumb meretFogo = LetrehozExcelKeresoFogantyut("ExcelTermekKereso.Meretezes", Cursors.SizeNWSE);
        meretFogo.Width = meretFogo.Height = 22;
        meretFogo.HorizontalAlignment = HorizontalAlignment.Right;
        meretFogo.VerticalAlignment = VerticalAlignment.Bottom;
        meretFogo.ToolTip = "Húzd a panel méretezéséhez.";
        TextBlock meretJel = new() { Text = "◢", IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        KotiSzovegSzinCsoporthoz(meretJel, "Cim");
        Grid meretFogantyu = new() { Width = 22, Height = 22, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        meretFogantyu.Children.Add(meretFogo);
        meretFogantyu.Children.Add(meretJel);
        Panel.SetZIndex(meretFogantyu, 20);
        panelLaptar.Children.Add(meretFogantyu);
        // Gets the panel, the move and resize thumbs, and a storage key. The move thumb's tooltip
        // says that position and size are remembered.
        excelTermekKeresoElrendezes = new LebegoPanelKezelo(
            panel, fejlecFogo, meretFogo, "excel:termekkotes");
        excelTermekKeresoPanel = panel;
        // Remembers the import grid the panel was built for. MutatExcelTermekKeresot refuses to
        // open for any other grid.
        excelTermekKeresoExcelRacs = importRacs;
        excelTermekKeresoMunkalap = munkalap;
        excelTermekKeresoAllapot = allapot;
        excelTermekKeresoSor = null;
        excelTermekKeresoView = null;
        excelUjTermekKartyaAllapot = null;
        return panel;
    }

    private static void HozzaadTermekKeresoOszlopot(
        DataGrid racs,
        string fejlec,
        string kotottMezo,
        DataGridLength szelesseg,
        string? formatum = null)
    {
        racs.Columns.Add(LetrehozSzovegOszlop(fejlec, kotottMezo, szelesseg, formatum));
    }

    /// <summary>
    /// Focusable is false, so grabbing a thumb does not take focus away from the search box. The
    /// template is a resource reference, which is resolved from resources at runtime.
    /// </summary>
    private static Thumb LetrehozExcelKeresoFogantyut(string tag, System.Windows.Input.Cursor kurzor)
    {
        Thumb fogantyu = new()
        {
            Tag = tag,
            Cursor = kurzor,
            Focusable = false
        };
        fogantyu.SetResourceReference(Control.TemplateProperty, "ExcelTermekKeresoFogantyuSablon");
        return fogantyu;
    }

    /// <summary>
    /// Builds the import grid's context menu. All handlers are methods on one ExcelSorMenuAllapot
    /// object that holds the grid, this manager, the worksheet, the import state and the menu
    /// items. The right-button preview handler runs before the menu opens, and the Opened handler
    /// updates the items on each opening.
    /// </summary>
    private void BeallitExcelBevetelezesHelyiMenut(
        MunkalapAllapot munkalap,
        ExcelBevetelezesImportAllapot allapot,
        DataGrid racs)
    {
        ContextMenu menu = new();
        MenuItem modositas = new() { Header = "Módosítás" };
        MenuItem termekKereso = new() { Header = "Termékkötés keresőből" };
        MenuItem termekKotesBontasa = new() { Header = "Termékkötés bontása" };
        MenuItem ujTetel = new() { Header = "Új tétel" };
        MenuItem vonalkodUtkozes = new() { Header = "Vonalkódütközés jelzése…" };

        // One cost-transfer item for each extra-cost target: shipping, packaging and other. They
        // are added after the second separator.
        MenuItem[] koltsegMenuk =
        [
            LetrehozExcelKoltsegAtviteliMenut(munkalap, allapot, racs,
                ExcelJarulekosCel.Szallitas, "Szállítási díj"),
            LetrehozExcelKoltsegAtviteliMenut(munkalap, allapot, racs,
                ExcelJarulekosCel.Csomagolas, "Csomagolási díj"),
            LetrehozExcelKoltsegAtviteliMenut(munkalap, allapot, racs,
                ExcelJarulekosCel.Egyeb, "Egyéb járulékos költség")
        ];
        var menuAllapot = new ExcelSorMenuAllapot
        {
            racs = racs, kezelo = this, munkalap = munkalap, allapot = allapot, modositas = modositas, ujTetel = ujTetel,
            termekKereso = termekKereso, termekKotesBontasa = termekKotesBontasa, vonalkodUtkozes = vonalkodUtkozes, koltsegMenuk = koltsegMenuk
        };
        racs.PreviewMouseRightButtonDown += menuAllapot.SorKijelolese;
        modositas.Click += menuAllapot.ModositasKattintas;
        termekKereso.Click += menuAllapot.TermekKeresoKattintas;
        termekKotesBontasa.Click += menuAllapot.TermekKotesBontasaKattintas;
        ujTetel.Click += menuAllapot.UjTermekKattintas;
        vonalkodUtkozes.Click += menuAllapot.VonalkodUtkozesKattintas;
        menu.Items.Add(modositas);
        menu.Items.Add(ujTetel);
        menu.Items.Add(termekKereso);
        menu.Items.Add(vonalkodUtkozes);
        menu.Items.Add(new Separator());
        menu.Items.Add(termekKotesBontasa);
        menu.Items.Add(new Separator());
        foreach (MenuItem koltsegMenu in koltsegMenuk)
        {
            menu.Items.Add(koltsegMenu);
        }
        menu.Opened += menuAllapot.MenuMegnyitva;

        racs.ContextMenu = menu;
    }

    /// <summary>
    /// Opens the search for one import row. It returns silently if any argument is null, if the
    /// panel has not been built, if the grid is not the one the panel was built for, or if the
    /// product table is missing. The optional template row opens the new-product card instead of
    /// focusing the search box.
    /// </summary>
    private void MutatExcelTermekKeresot(
        MunkalapAllapot munkalap,
        ExcelBevetelezesImportAllapot allapot,
        ExcelBevetelezesSorModel sor,
        DataGrid racs,
        DataRow? ujTermekMinta = null)
    {
        if (munkalap is null || allapot is null || sor is null || racs is null ||
            excelTermekKeresoPanel is null || !ReferenceEquals(racs, excelTermekKeresoExcelRacs) ||
            termekTabla is null)
        {
            return;
        }

        // The cell is committed first, then the row, so pending edits in the import grid are saved
        // before that row is selected and bound.
        racs.CommitEdit(DataGridEditingUnit.Cell, true);
        racs.CommitEdit(DataGridEditingUnit.Row, true);
        racs.SelectedItem = sor;
        MegszakitExcelVonalkodHozzarendelest();
        ScrollViewer? importScroller = KeresGyermek<ScrollViewer>(racs);
        // Scrolls the import grid fully left, then passes the scroller on to the geometry
        // calculation below.
        importScroller?.ScrollToHorizontalOffset(0);
        excelTermekKeresoMunkalap = munkalap;
        excelTermekKeresoAllapot = allapot;
        excelTermekKeresoSor = sor;
        // A fresh view on every opening drops the previous filter and sort. It also serves as the
        // identity token that the delayed focus callback checks.
        excelTermekKeresoView = new DataView(termekTabla);
        // Refilled before binding, so categories added since the last opening show up.
        FeltoltExcelTermekKategoriaSzurot();
        excelTermekKeresoRacs!.ItemsSource = excelTermekKeresoView;
        excelTermekKeresoSorCimke!.Text = $"Excel-sor {sor.ForrasSor}: {Rovidit(sor.TermekNev?.Trim() ?? "", 110)}";
        // Only the header indicators are set here: name ascending, every other column none.
        foreach (DataGridColumn oszlop in excelTermekKeresoRacs.Columns)
        {
            oszlop.SortDirection = oszlop.SortMemberPath == "nev"
                ? ListSortDirection.Ascending
                : null;
        }

        excelTermekKeresoOszlop!.Alaphelyzet();
        excelTermekKeresoVonalkod = null;
        const string kezdoKereses = "";
        // Clearing the text triggers TextChanged when the box held text. The barcode has just been
        // cleared, so the handler schedules a search, and the explicit refresh right after it
        // covers the already-empty case.
        excelTermekKeresoMezo!.Text = kezdoKereses;
        FrissitExcelTermekKeresoTalalatokat();
        excelUjTermekKartya!.Visibility = Visibility.Collapsed;
        excelUjTermekKartyaAllapot = null;
        FrissitExcelTermekKeresoGeometriat(racs, importScroller);
        excelTermekKeresoPanel.Visibility = Visibility.Visible;
        // The template row is used only if it is still attached, not deleted and belongs to the
        // current product table. Otherwise the normal search-focus path runs.
        if (ujTermekMinta is not null &&
            ujTermekMinta.RowState != DataRowState.Deleted &&
            ujTermekMinta.RowState != DataRowState.Detached &&
            ReferenceEquals(ujTermekMinta.Table, termekTabla))
        {
            MutatExcelUjTermekKartyat(ujTermekMinta, false);
            return;
        }

        TextBox kezdoMezo = excelTermekKeresoMezo;
        DataView kezdoNezet = excelTermekKeresoView;
        // A panel csak a láthatóvá válás után kaphat fókuszt, ezért a keresőmező fókuszálása késleltetett.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                // Focus is dropped if, before the callback runs, the panel was rebuilt, the panel
                // reopened with a new view, the user already typed, or the box was hidden.
                if (!ReferenceEquals(kezdoMezo, excelTermekKeresoMezo) ||
                    !ReferenceEquals(kezdoNezet, excelTermekKeresoView) ||
                    kezdoMezo.Text != kezdoKereses ||
                    !kezdoMezo.IsVisible)
                {
                    return;
                }

                TablaKeresesKezelo.FokuszalKeresore(kezdoMezo, true);
            }));
    }

    /// <summary>
    /// Handles only columns whose sort field exists in the view's table; other columns fall back to
    /// the DataGrid's own sorting. Setting Handled stops the built-in sort. A single-column sort
    /// expression is applied to the view, the search moves to that column, the results refresh and
    /// the box gets focus again.
    /// </summary>
    private void ExcelTermekKeresoRacs_Sorting(object sender, DataGridSortingEventArgs e)
    {
        string? oszlopMezo = e.Column?.SortMemberPath;
        if (string.IsNullOrWhiteSpace(oszlopMezo) ||
            excelTermekKeresoView?.Table?.Columns.Contains(oszlopMezo) != true)
        {
            return;
        }

        e.Handled = true;
        ListSortDirection irany = TablaKeresesKezelo.KovetkezoRendezesIrany(e.Column);
        TablaKeresesKezelo.BeallitEgyOszloposRendezest(
            excelTermekKeresoView!,
            excelTermekKeresoRacs,
            e.Column,
            TablaKeresesKezelo.EgyszeruSortKifejezes(oszlopMezo, irany),
            irany);
        excelTermekKeresoOszlop!.Valaszt(e.Column);
        FrissitExcelTermekKeresoTalalatokat();
        TablaKeresesKezelo.FokuszalKeresore(excelTermekKeresoMezo, true);
    }

    /// <summary>
    /// Returns false when the panel is not visible, so the scan can be handled elsewhere. Returns
    /// true when the scan is consumed, including the case where it is ignored because the panel
    /// belongs to another worksheet, database or table.
    /// </summary>
    private bool KezelExcelTermekKeresoVonalkodBeolvasast(DataSet adatbazis, string kod)
    {
        if (excelTermekKeresoPanel?.Visibility != Visibility.Visible)
        {
            return false;
        }

        // For example, if the panel was opened on one worksheet and the user has switched to
        // another, aktivMunkalap differs. The scan is swallowed without searching.
        if (!ReferenceEquals(excelTermekKeresoMunkalap, aktivMunkalap) ||
            !ReferenceEquals(excelTermekKeresoAllapot?.Adatbazis, adatbazis) ||
            !ReferenceEquals(excelTermekKeresoView?.Table, adatbazis?.Tables["leltar"]))
        {
            return true;
        }

        MegszakitExcelVonalkodHozzarendelest();
        excelTermekKeresoVonalkod = kod;
        // Writing the text under this flag keeps the TextChanged handler from clearing the code
        // stored on the line above.
        excelTermekVonalkodBeirasa = true;
        try
        {
            excelTermekKeresoMezo!.Text = kod;
        }
        finally
        {
            excelTermekVonalkodBeirasa = false;
        }

        FrissitExcelTermekKeresoTalalatokat();
        return true;
    }

    /// <summary>
    /// Rebuilds the category list while keeping the user's earlier choice. Index 0 means no
    /// category filter. For example, if a category was at index 3 and now sits at index 2, index 2
    /// is selected; if it has disappeared, selection falls back to 0.
    /// </summary>
    private void FeltoltExcelTermekKategoriaSzurot()
    {
        string? elozo = excelTermekKeresoKategoria!.SelectedIndex > 0
            ? excelTermekKeresoKategoria.SelectedItem as string
            : null;
        var kategoriak = TermekTablaSzuresKezelo.KategoriaValasztek(termekTabla);
        excelTermekKategoriakFrissulnek = true;
        try
        {
            excelTermekKeresoKategoria.ItemsSource = kategoriak;
            // The search starts at index 1, so the no-filter entry is never matched by name. Names
            // are compared case-insensitively in the current culture.
            int index = elozo is null ? 0 : kategoriak.FindIndex(1, s => string.Equals(s, elozo, StringComparison.CurrentCultureIgnoreCase));
            excelTermekKeresoKategoria.SelectedIndex = index >= 0 ? index : 0;
        }
        finally
        {
            excelTermekKategoriakFrissulnek = false;
        }
    }

    /// <summary>
    /// Narrows the view to the selected category. Index 0 or no selection passes null.
    /// </summary>
    private void SzurExcelTermekKategoriara() =>
        TermekTablaSzuresKezelo.SzukitKategoriara(
            excelTermekKeresoView,
            excelTermekKeresoKategoria?.SelectedIndex > 0
                ? excelTermekKeresoKategoria.SelectedItem as string
                : null);
}
