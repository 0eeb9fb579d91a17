/*
 * Manages editing of the receipt line items in the NAV incoming invoices view. A price typed into
 * the grid's sale-price column is validated and written into the correction row. The selected grid
 * row can also show an expanded inline editor panel, which is built, filled, enabled and torn down
 * here. The panel's state is tracked in nyitottSorSzerkeszto, which holds the panel, any
 * precondition obstacle, whether a correction row was loaded, and a snapshot of the loaded inputs.
 * That snapshot decides whether the panel counts as changed, so any code that changes a field
 * programmatically must also update the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LELTAR.Shared;

namespace LELTAR_WPF;

public partial class NavBejovoSzamlakNezet
{
    /// <summary>
    /// Acts only on the sale-price column and on rows bound to a BevetelezesTetelElem; edits in
    /// other columns pass through untouched.
    /// </summary>
    private void BevetelezesiAr_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (!ReferenceEquals(e.Column, bevetelezesiEladasiArOszlop) || e.Row.Item is not BevetelezesTetelElem jobb)
            return;

        // On cancel, the row's pending price-dependent save is dropped, and the error display
        // falls back to the first remaining price error in the list.
        if (e.EditAction == DataGridEditAction.Cancel)
        {
            if (ReferenceEquals(arraVaroMentes?.Sor, jobb))
                arraVaroMentes = null;
            MutatBevetelezesiArHibat(ElsoBevetelezesiArHiba().Hiba);
            return;
        }
        // Without a text field to read there is nothing to validate, so the edit is cancelled
        // rather than committed.
        if (BevetelezesiArMezo(e.EditingElement) is not { } mezo)
        {
            e.Cancel = true;
            return;
        }
        // Compared as formatted text, so retyping the current NAV price in the display format
        // counts as no change. Example: with a NAV price of null, an empty field matches "" and
        // returns here.
        if (mezo.Text == BevetelezesiEladasiArSzovege(jobb.NavBruttoEladasiAr))
        {
            if (ReferenceEquals(arraVaroMentes?.Sor, jobb))
                arraVaroMentes = null;
            return;
        }
        try
        {
            // The edit is rejected if the database object was swapped since the view loaded, so
            // the change is never written into a stale table.
            var aktualisAdatbazis = this.forras();
            if (!ReferenceEquals(adatbazis, aktualisAdatbazis))
                throw new InvalidOperationException("Az adatbázis időközben megváltozott.");
            if (!BeviteliKorlatKezelo.ErvenyesVeglegesBevitel(mezo, out var hiba))
                throw new InvalidOperationException(hiba!);

            // An empty or whitespace field stays null, which clears the stored new price instead
            // of setting one.
            decimal? ujAr = null;
            if (!string.IsNullOrWhiteSpace(mezo.Text))
            {
                if (!MunkalapKezelo.TryParseDecimalBevitel(mezo.Text, out var ar))
                    throw new InvalidOperationException("Az új bruttó eladási ár legyen pozitív szám vagy maradjon üres.");
                if (ar == jobb.NavBruttoEladasiAr)
                    return;
                ujAr = ar;
            }
            // The false argument is passed on to BetoltBevetelezesiJavitasiSort unchanged, unlike
            // the call on 234, which passes true.
            var (javitas, sor, index) = BetoltBevetelezesiJavitasiSort(jobb, false);
            // If the correction row already holds this value, nothing is applied, so no save or
            // refresh is triggered.
            if (ujAr == sor.Field<decimal?>(BevetelezesiUjArOszlop))
                return;
            AlkalmazBevetelezesiSorModositast(sor, new Dictionary<string, object?> { [BevetelezesiUjArOszlop] = ujAr }, false);
            FrissitJavitottBevetelezesiArat(javitas, sor, jobb, index);
            // A null price compares as false here, so clearing the price never resumes the waiting
            // save; only a positive price does.
            if (ujAr > 0)
                FolytatArraVaroMentest(jobb);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
        {
            // Cancelling keeps the cell in edit mode so the user can correct the value; the
            // message goes to the field tooltip, the status bar and the price error display.
            e.Cancel = true;
            mezo.ToolTip = ex.Message;
            allapotSzoveg.Text = ex.Message;
            MutatBevetelezesiArHibat(ex.Message);
        }
    }

    private void FrissitJavitottBevetelezesiArat(TermekJavitas javitas, DataRow sor, BevetelezesTetelElem jobb, int index)
    {
        // The value is read back from the row after it is recorded, so the grid shows what was
        // actually stored rather than what was typed.
        RogzitJavitottBevetelezesiSort(javitas, sor, index);
        var ujArTarolva = sor.Field<decimal?>(BevetelezesiUjArOszlop);
        jobb.MutatNavJavitottEladasiArat(ujArTarolva, index);

        // When the open inline editor belongs to the same item, its price field and its Eredeti
        // snapshot are updated together. The grid-side change then does not appear as an unsaved
        // edit in the panel.
        if (nyitottSorSzerkeszto is { Panel: { IsVisible: true } panel } nyitott
            && ReferenceEquals(panel.DataContext, jobb))
        {
            var kijeloltErtek = BevetelezesiEladasiArSzovege(ujArTarolva);
            nyitottSorSzerkeszto = nyitott with { Eredeti = nyitott.Eredeti with { EladasiAr = kijeloltErtek } };
            panel.EladasiAr.Text = kijeloltErtek;
            FrissitSorSzerkesztoGombokat(panel);
        }
        MentBevetelezesiTetelKijelolest();
        FrissitTetelEgyezeseket();
    }

    /// <summary>
    /// A null price formats as an empty string. The cell-edit comparison relies on this exact text.
    /// </summary>
    private static string BevetelezesiEladasiArSzovege(decimal? ar) =>
        ar is { } ertek ? PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) : "";

    /// <summary>
    /// The Loaded, changed and removal events of the row detail host all route here, so the editor
    /// exists only while its host is live.
    /// </summary>
    private void BevetelezesiSorSzerkeszto_Betoltve(object sender, System.Windows.RoutedEventArgs e) =>
        FrissitSorSzerkesztoHelyet((ContentControl)sender);

    private void BevetelezesiSorSzerkeszto_Valtozott(object sender, System.Windows.DependencyPropertyChangedEventArgs e) =>
        FrissitSorSzerkesztoHelyet((ContentControl)sender);

    private void BevetelezesiSorSzerkeszto_Eltunt(object sender, System.Windows.RoutedEventArgs e) =>
        EltavolitSorSzerkesztot((ContentControl)sender);

    /// <summary>
    /// Keeps at most one editor, and only in the host whose row is the selected item. Any host that
    /// is not loaded, not visible or not selected loses its panel.
    /// </summary>
    private void FrissitSorSzerkesztoHelyet(ContentControl hely)
    {
        if (!hely.IsLoaded || !hely.IsVisible || hely.DataContext is not BevetelezesTetelElem jobb || !ReferenceEquals(jobb, bevetelezesTetelLista.SelectedItem))
        {
            EltavolitSorSzerkesztot(hely);
            return;
        }
        // An existing panel for the same item is kept, because rebuilding it would discard text
        // the user has typed.
        if (hely.Content is BevetelezesSorSzerkesztoFelulet megnyitott && ReferenceEquals(megnyitott.DataContext, jobb))
            return;

        EltavolitSorSzerkesztot(hely);
        var panel = new BevetelezesSorSzerkesztoFelulet(bevetelezesTetelLista, true) { DataContext = jobb };
        panel.EladasiAr.SetResourceReference(FrameworkElement.StyleProperty, "NavBevetelezesiEladasiArSzerkesztoStilus");
        panel.Mezo(panel.TermekNev, nameof(BevetelezesTetelElem.TermekNev));
        panel.Mezo(panel.Mennyiseg, nameof(BevetelezesTetelElem.Mennyiseg));
        panel.Mezo(panel.Mertekegyseg, nameof(BevetelezesTetelElem.Me));
        panel.Mezo(panel.Netto, nameof(BevetelezesTetelElem.NettoEgysegar));
        panel.Mezo(panel.EladasiAr, nameof(BevetelezesTetelElem.NavBruttoEladasiAr));
        panel.Mezo(panel.Afa, nameof(BevetelezesTetelElem.AfaFelirat));
        // The Apply button is removed. Cancel starts collapsed, and FrissitSorSzerkesztoGombokat
        // shows it only once something changed.
        panel.Gombok.Children.Remove(panel.Alkalmaz);
        panel.Megse.Visibility = Visibility.Collapsed;
        panel.Mennyiseg.TextChanged += (_, _) => FrissitSorSzerkesztoGombokat(panel);
        panel.Netto.TextChanged += (_, _) => FrissitSorSzerkesztoGombokat(panel);
        panel.EladasiAr.TextChanged += (_, _) => FrissitSorSzerkesztoGombokat(panel);
        panel.TermekNev.TextChanged += (_, _) => FrissitSorSzerkesztoGombokat(panel);
        // The unit field is a ComboBox, so its text edits are caught through the routed
        // TextChanged event bubbling from its editable text box.
        panel.Mertekegyseg.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => FrissitSorSzerkesztoGombokat(panel)));
        panel.Mertekegyseg.SelectionChanged += (_, _) => FrissitSorSzerkesztoGombokat(panel);
        panel.Afa.SelectionChanged += (_, _) => FrissitSorSzerkesztoGombokat(panel);
        panel.LostKeyboardFocus += (_, e) =>
        {
            // Focus moving inside the panel, or to something that is not a Visual, is ignored.
            if (e.NewFocus is not Visual fokusVisual || panel.IsAncestorOf(fokusVisual))
                return;
            // The check is deferred to Background priority so focus and popups settle first. Focus
            // that comes back, an open VAT or unit dropdown, or the open template chooser popup
            // all block the automatic commit.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                if (nyitottSorSzerkeszto?.Panel is { IsVisible: true } jelenlegi && ReferenceEquals(jelenlegi, panel)
                    && !panel.IsKeyboardFocusWithin && !panel.Afa.IsDropDownOpen && !panel.Mertekegyseg.IsDropDownOpen
                    && panel.Cimkek?.SablonValasztoPopup.IsOpen != true)
                    RogzitKibontottBevetelezesiSort(panel);
            });
        };
        panel.Megse.Click += BevetelezesiTetelOsszecsuk_Click;
        panel.Osszezar.Click += (gomb, args) =>
        {
            // If the active grid cell cannot be committed, the panel stays open so that edit is
            // not lost.
            if (!RogzitAktivCellatMentesElott())
                return;
            BevetelezesiTetelOsszecsuk_Click(gomb, args);
            bevetelezesTetelLista.Focus();
        };
        panel.Bontas.Click += (_, _) => CsomagotAtvalt(false);
        panel.Csomagolas.Click += (_, _) => CsomagotAtvalt(true);
        // The panel's preview handler tunnels before the field handlers, so Ctrl+Enter is handled
        // once here and the per-field Enter handler does not run again.
        panel.PreviewKeyDown += (_, billentyu) =>
        {
            if (billentyu.Key == Key.Escape)
                BevetelezesiTetelOsszecsuk_Click(panel, billentyu);
            else if (billentyu.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                RogzitKibontottBevetelezesiSort(panel);
            else
                return;
            billentyu.Handled = true;
        };
        foreach (Control mezo in new Control[] { panel.Mennyiseg, panel.Netto, panel.EladasiAr, panel.TermekNev, panel.Mertekegyseg, panel.Afa })
            mezo.PreviewKeyDown += (_, billentyu) =>
            {
                // While a ComboBox dropdown is open, Enter is left to pick the item instead of
                // committing the row.
                if (billentyu.Key == Key.Enter && mezo is not ComboBox { IsDropDownOpen: true })
                {
                    RogzitKibontottBevetelezesiSort(panel);
                    billentyu.Handled = true;
                }
            };

        // Fields are filled and columns aligned before the panel becomes the host content.
        BetoltBevetelezesiSorSzerkesztot(panel, jobb, BevetelezesJavitasiAkadaly());
        panel.IgazitOszlopokat();
        hely.Content = panel;
    }

    /// <summary>
    /// Besides detaching the panel, this clears the open-editor record, unhooks the article number
    /// list and resets the item's article number preview.
    /// </summary>
    private void EltavolitSorSzerkesztot(ContentControl hely)
    {
        if (hely.Content is not BevetelezesSorSzerkesztoFelulet panel)
            return;
        if (ReferenceEquals(nyitottSorSzerkeszto?.Panel, panel))
            nyitottSorSzerkeszto = null;
        panel.Cikkszamok = null;
        if (panel.DataContext is BevetelezesTetelElem sor)
            sor.MutatNavCikkszamElonezetet(null);
        hely.Content = null;
    }

    /// <summary>
    /// Reacts when the editing precondition changes for the selected item's open editor. An
    /// unchanged obstacle means no work.
    /// </summary>
    private void FrissitNyitottBevetelezesiSorSzerkesztot()
    {
        if (nyitottSorSzerkeszto is not { Panel: { IsVisible: true } panel } nyitott
            || panel.DataContext is not BevetelezesTetelElem jobb || !ReferenceEquals(jobb, bevetelezesTetelLista.SelectedItem))
            return;

        var akadaly = BevetelezesJavitasiAkadaly();
        if (akadaly == nyitott.ElofeltetelAkadaly)
            return;
        // If the obstacle has just cleared and no correction row was loaded before, a full load is
        // done. Otherwise only the recorded obstacle and the enabled state change.
        if (akadaly == null && !nyitott.Betoltve)
            BetoltBevetelezesiSorSzerkesztot(panel, jobb, akadaly);
        else
        {
            nyitottSorSzerkeszto = nyitott with { ElofeltetelAkadaly = akadaly };
            BeallitSorSzerkesztoAllapotot(panel, akadaly);
        }
    }

    /// <summary>
    /// Called back after barcode or article number changes to pick up product master data from the
    /// "leltar" table.
    /// </summary>
    private void FrissitNyitottSorTorzsadatait()
    {
        if (nyitottSorSzerkeszto is not { Panel: { IsVisible: true } panel } nyitott
            || panel.DataContext is not BevetelezesTetelElem jobb)
            return;
        var termekSor = adatbazis?.Tables["leltar"]?.Rows.Find(jobb.TermekId);
        if (termekSor == null)
            return;

        // The name is refreshed only if the user has not edited it. The snapshot moves with it so
        // the refresh is not seen as a change.
        if (panel.TermekNev.Text == nyitott.Eredeti.Nev)
        {
            var nev = termekSor.Field<string>("nev") ?? jobb.TermekNev;
            nyitottSorSzerkeszto = nyitott with { Eredeti = nyitott.Eredeti with { Nev = nev } };
            panel.TermekNev.Text = nev;
        }
        BeallitSorSzerkesztoAllapotot(panel, BevetelezesJavitasiAkadaly());
        FrissitSorSzerkesztoGombokat(panel);
    }

    private void BetoltBevetelezesiSorSzerkesztot(BevetelezesSorSzerkesztoFelulet panel, BevetelezesTetelElem jobb, string? elofeltetelAkadaly)
    {
        // A precondition obstacle skips loading the correction row. A failure while loading
        // becomes the obstacle message shown in the panel.
        string? akadaly = elofeltetelAkadaly;
        DataRow? javitottSor = null;
        if (akadaly == null)
        {
            try
            {
                javitottSor = BetoltBevetelezesiJavitasiSort(jobb, true).sor;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
            {
                akadaly = ex.Message;
            }
        }
        // Each field comes from the correction row when one was loaded, otherwise from the grid
        // item. The new sale price then stays empty.
        panel.Mennyiseg.Text = javitottSor == null
            ? PenzugyiErtekKezelo.FormazMennyisegetMegjelenitesre(jobb.Mennyiseg)
            : BevetelezesiBevitelSzovege(javitottSor, BevetelezesiMennyisegOszlop);
        panel.Netto.Text = javitottSor == null ? PenzugyiErtekKezelo.FormazMegjelenitesre(jobb.NettoEgysegar)
            : BevetelezesiBevitelSzovege(javitottSor, BevetelezesiNettoArOszlop);
        panel.EladasiAr.Text = javitottSor == null ? "" : BevetelezesiBevitelSzovege(javitottSor, BevetelezesiUjArOszlop);
        DataRow? termekSor = adatbazis?.Tables["leltar"]?.Rows.Find(jobb.TermekId);
        // A detached or deleted product row is treated as missing, so name and unit fall back to
        // the item's own values.
        if (termekSor?.RowState is DataRowState.Detached or DataRowState.Deleted)
            termekSor = null;
        panel.TermekNev.Text = termekSor?.Field<string>("nev") ?? jobb.TermekNev;
        // When NAV source fields are fixed, no product row is passed to the unit loader.
        panel.BetoltMertekegyseget(NavForrasmezokRogzitettek(jobb) ? null : termekSor,
            javitottSor?.Field<string>("Mértékegység") ?? jobb.Me);
        panel.KorabbiNetto.Text = BevetelezesiEladasiArSzovege(javitottSor?.Field<decimal?>("Korábbi nettó beszerzési ár")
            ?? jobb.ElozoNettoBeszerzesiAr);
        panel.Afa.ItemsSource = AfaValasztekKezelo.Valasztek(jobb.AfaFelirat, true);
        panel.Afa.SelectedItem = AfaValasztekKezelo.Normalizal(jobb.AfaFelirat);
        // The snapshot is taken before restoring collapsed input. Restored values therefore count
        // as changes and leave Cancel visible.
        nyitottSorSzerkeszto = new NyitottSorSzerkeszto(panel, elofeltetelAkadaly,
            javitottSor != null, OlvasSorBevitelt(panel));

        // Label, barcode and article number panels are created only once per editor panel, and
        // only when a product row and a label save handler exist.
        if (panel.Cimkek == null && TermekCimkekMentese is { } mentes && termekSor != null)
        {
            var cimkePanel = MunkalapKezelo.LetrehozBevetelezesCimkePanelt(termekSor, panel.EladasiAr, panel, mentes);
            if (BevetelezesiTermekKezelo is { } termekKezelo)
            {
                // The supplier id is copied to a local, so the article number panel sees the value
                // from when the editor was built.
                var beszallitoId = bevetelezesTetelForras;
                var vonalkod = termekKezelo.LetrehozBevetelezesVonalkodPanelt(termekSor, () => FrissitNyitottSorTorzsadatait());
                var cikkszam = termekKezelo.LetrehozBevetelezesCikkszamPanelt(termekSor, () => beszallitoId,
                    out var cikkszamok, () => FrissitNyitottSorTorzsadatait());
                panel.Cikkszamok = cikkszamok;
                cikkszamok.Valtozott += () => FrissitSorSzerkesztoGombokat(panel);
                panel.MutatCimkeket(cimkePanel, vonalkod, cikkszam);
            }
            else
                panel.MutatCimkeket(cimkePanel);
        }

        // Input kept from an earlier collapse of this same item is reapplied once and then
        // discarded. This happens only when a correction row is available to receive it.
        if (javitottSor != null && osszezartSorBevitel is { } osszezart && ReferenceEquals(osszezart.Elem, jobb))
        {
            osszezartSorBevitel = null;
            panel.Mennyiseg.Text = osszezart.Bevitel.Mennyiseg;
            panel.Netto.Text = osszezart.Bevitel.Netto;
            panel.EladasiAr.Text = osszezart.Bevitel.EladasiAr;
            panel.Afa.SelectedItem = osszezart.Bevitel.Afa;
            panel.TermekNev.Text = osszezart.Bevitel.Nev;
            panel.Mertekegyseg.Text = osszezart.Bevitel.Me;
            panel.Cikkszamok?.VisszaallitFuggoSzerkesztest(osszezart.Cikkszamok);
        }
        BeallitSorSzerkesztoAllapotot(panel, akadaly);
    }

    /// <summary>
    /// A null or empty NavForrasKulcs counts as not fixed, unless a correction pair is active.
    /// </summary>
    private bool NavForrasmezokRogzitettek(BevetelezesTetelElem sor) =>
        JavitasAktivParhozTartozik() || sor.NavForrasKulcs?.Length > 0;

    /// <summary>
    /// Any obstacle disables every input field. NAV-sourced rows also hide net price, VAT and unit.
    /// </summary>
    private void BeallitSorSzerkesztoAllapotot(BevetelezesSorSzerkesztoFelulet panel, string? akadaly)
    {
        var navForras = NavForrasmezokRogzitettek((BevetelezesTetelElem)panel.DataContext);
        // For NAV-sourced rows, quantity is hidden and disabled unless the selected document is
        // closed. A missing document or flag counts as not closed.
        var csakMennyiseg = navForras
            && ((bevetelezesLista.SelectedItem as NavBevetelezesListaSor)?.Bizonylat?.Lezart != true);
        panel.EladasiAr.IsEnabled = akadaly == null;
        panel.Mennyiseg.IsEnabled = akadaly == null && !csakMennyiseg;
        panel.Mennyiseg.Visibility = csakMennyiseg ? Visibility.Collapsed : Visibility.Visible;
        panel.Netto.IsEnabled = panel.Afa.IsEnabled = akadaly == null && !navForras;
        panel.Netto.Visibility = panel.Afa.Visibility = navForras ? Visibility.Collapsed : Visibility.Visible;
        panel.TermekNev.IsEnabled = akadaly == null && BevetelezesiTermekKezelo != null;
        panel.Mertekegyseg.IsEnabled = akadaly == null && !navForras && BevetelezesiTermekKezelo != null;
        panel.Mertekegyseg.Visibility = navForras ? Visibility.Collapsed : Visibility.Visible;
        FrissitSorSzerkesztoGombokat(panel);
        MutatSorSzerkesztoHibat(panel, akadaly);
        // The obstacle text becomes the tooltip, and a null tooltip is what enables a pack or
        // unpack button.
        void BeallitCsomagGombot(Button gomb, bool csomagolas)
        {
            gomb.ToolTip = CsomagMuveletAkadalya(csomagolas);
            gomb.IsEnabled = gomb.ToolTip == null;
        }
        BeallitCsomagGombot(panel.Bontas, false);
        BeallitCsomagGombot(panel.Csomagolas, true);
    }

    private static SorBevitel OlvasSorBevitelt(BevetelezesSorSzerkesztoFelulet panel) =>
        new(panel.Mennyiseg.Text, panel.Netto.Text, panel.EladasiAr.Text, panel.Afa.SelectedItem,
            panel.TermekNev.Text, panel.Mertekegyseg.Text);

    /// <summary>
    /// Relies on record value equality of SorBevitel against the snapshot. Pending article number
    /// edits also count as a change.
    /// </summary>
    private static bool VanNavSorBeviteliValtozas(BevetelezesSorSzerkesztoFelulet panel, SorBevitel eredeti) =>
        eredeti != OlvasSorBevitelt(panel) || panel.Cikkszamok?.VanValtozas == true;

    private void FrissitSorSzerkesztoGombokat(BevetelezesSorSzerkesztoFelulet panel)
    {
        // Cancel appears only for the open, loaded, unobstructed editor whose inputs differ from
        // the snapshot.
        bool latszik = nyitottSorSzerkeszto is { Betoltve: true, ElofeltetelAkadaly: null } aktualis
            && ReferenceEquals(aktualis.Panel, panel) && VanNavSorBeviteliValtozas(panel, aktualis.Eredeti);
        panel.Megse.Visibility = latszik ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A null message hides the error line; any other text, even empty, shows it.
    /// </summary>
    private static void MutatSorSzerkesztoHibat(BevetelezesSorSzerkesztoFelulet panel, string? hiba)
    {
        panel.Hiba.Text = hiba ?? "";
        panel.Hiba.Visibility = hiba == null ? Visibility.Collapsed : Visibility.Visible;
    }
}
