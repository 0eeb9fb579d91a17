/*
 * Opens the receipt worksheet linked to a selected invoice or receipt row, remembers and restores
 * list selections per view scope in a settings file, and manages splitters, header alignment and
 * the decimal precision shown in money columns. Double-click and Enter handlers call
 * MegnyitKijeloltBevetelezest, which resolves the row through MegnyitandoBevetelezes and
 * kapcsolatok and then opens it through KerBevetelezesiMunkalapot. Selection changes pass through
 * KovetNezetKijelolest and MentNezetKijelolest, which keep mentettKijeloles and the
 * nezetMentesHatra flag in step and write through MentNavNezetBeallitast, while the Visszaallit
 * methods read mentettKijeloles back after the lists are filled. BetoltNezetKijelolest has to run
 * first, because without a nezetHatokor nothing is saved or restored. Column precision is kept in
 * attached properties, and OszlopPontossagValtozott derives the caption value from the two stored
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using LELTAR.NAV;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
public partial class NavBejovoSzamlakNezet : UserControl, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Returns the receipt row to open, or null; nothing opens in the cost filter mode. From the
    /// receipt list, the selected row qualifies only if it is not voided, has a link whose id and
    /// receipt key both match, and the linked invoice key is among all invoice rows. From the
    /// invoice list, the selected invoice's link is looked up and the matching non-voided receipt
    /// row is found by both id and key.
    /// </summary>
    private NavBevetelezesListaSor? MegnyitandoBevetelezes(bool szamlabol)
    {
        if (KoltsegSzuro) return null;
        if (!szamlabol)
        {
            if (bevetelezesLista.SelectedItem is not NavBevetelezesListaSor kijelolt) return null;
            // A link counts only if its stored receipt key still equals the key computed from the
            // current document, not merely the same id.
            var sajatKapcsolat = kapcsolatok?.Kapcsolatok.FirstOrDefault(k =>
                k.BevetelezesId == kijelolt.BevetelezesId
                && k.BevetelezesKulcs == NavBevetelezesParositasTarolo.BevetelezesKulcs(kijelolt.Bizonylat));
            return kijelolt.Bizonylat.Ervenytelenitve || sajatKapcsolat is null
                || !OsszesSzamlasor.Any(s => NavBejovoTarolo.SzamlaKulcs(s.Kivonat) == sajatKapcsolat.NavSzamlaKulcs)
                ? null : kijelolt;
        }
        if (szamlaLista.SelectedValue is not NavSzamlaKivonat invoice) return null;
        var link = kapcsolatok?.Kapcsolatok.FirstOrDefault(k => k.NavSzamlaKulcs == NavBejovoTarolo.SzamlaKulcs(invoice));
        return link is null ? null : OsszesBevetelezessor.FirstOrDefault(r =>
            r.BevetelezesId == link.BevetelezesId && !r.Bizonylat.Ervenytelenitve
            && NavBevetelezesParositasTarolo.BevetelezesKulcs(r.Bizonylat) == link.BevetelezesKulcs);
    }

    /// <summary>
    /// Prefers the BevetelezesiMunkalapMegnyitasa callback; when it is null, this opens the
    /// worksheet view here and reports success when a view was returned.
    /// </summary>
    private bool KerBevetelezesiMunkalapot(int id, string navKulcs) =>
        BevetelezesiMunkalapMegnyitasa?.Invoke(id, navKulcs) ?? MegnyitBevetelezesiMunkalapNezetet(id, navKulcs) is not null;

    private void AttekintoBizonylat_DuplaKattintas(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button double-click on the row that is already selected opens anything;
        // clicks on headers or empty space resolve to no DataGridRow and are ignored.
        if (e.ChangedButton != MouseButton.Left || sender is not DataGrid racs
            || e.OriginalSource is not DependencyObject forras
            || ItemsControl.ContainerFromElement(racs, forras) is not DataGridRow sor || sor.Item != racs.SelectedItem) return;
        // The sender picks the direction: szamlaLista resolves from the invoice side, and any
        // other grid resolves from the receipt side.
        e.Handled = MegnyitKijeloltBevetelezest(ReferenceEquals(sender, szamlaLista));
    }

    private void AttekintoBizonylat_Billentyu(object sender, KeyEventArgs e)
    {
        // Held-down Enter repeats are skipped, so one key press opens at most one worksheet.
        if (e.Key == Key.Enter && !e.IsRepeat) e.Handled = MegnyitKijeloltBevetelezest(ReferenceEquals(sender, szamlaLista));
    }

    internal bool MegnyitKijeloltBevetelezest(bool szamlabol)
    {
        // In worksheet mode no further worksheet is opened from here.
        if (BevetelezesiMunkalapMod) return false;
        // Errors are reported through MuveletHiba and still count as handled, so the click or key
        // is not passed on.
        try
        {
            if (MegnyitandoBevetelezes(szamlabol) is not { } receipt) return false;
            // The link is looked up again from the resolved receipt, so the NAV invoice key passed
            // on belongs to this receipt whichever list started the request.
            var link = kapcsolatok?.Kapcsolatok.FirstOrDefault(k =>
                k.BevetelezesId == receipt.BevetelezesId
                && k.BevetelezesKulcs == NavBevetelezesParositasTarolo.BevetelezesKulcs(receipt.Bizonylat));
            return link is not null && KerBevetelezesiMunkalapot(receipt.BevetelezesId, link.NavSzamlaKulcs);
        }
        catch (Exception exception) { MuveletHiba("Bevételezés megnyitása", exception); return true; }
    }

    /// <summary>
    /// True only when forras() returns the same database object as adatbazis and both stores have
    /// equal Azonossag; two null stores also compare equal here.
    /// </summary>
    internal bool AzonosNavHatokor(NavBejovoTarolo masikTarolo) =>
        ReferenceEquals(adatbazis, forras()) && tarolo?.Azonossag == masikTarolo?.Azonossag;

    /// <summary>
    /// Clears the worksheet targets and restores the overview row heights kept in
    /// attekintoFoMagassag and attekintoTetelMagassag before the layout is refreshed.
    /// </summary>
    private void UritBevetelezesiMunkalapHatokort()
    {
        if (!BevetelezesiMunkalapMod) return;
        munkalapBevetelezesId = null; munkalapNavKulcs = null;
        foListaSor.Height = attekintoFoMagassag; tetelPanelSor.Height = attekintoTetelMagassag;
        FrissitMunkalapElrendezest();
    }

    private void InicializalSplittereket(string fajlUt)
    {
        SplitterMeretKezelo.AzonnalVisszaallitEsKovet(foListaSplitter, "nav:bejovo-fo-listak", fajlUt);
        SplitterMeretKezelo.AzonnalVisszaallitEsKovet(tetelListaSplitter, "nav:bejovo-tetel-listak", fajlUt);
        // The third splitter is restored against the stored panel heights rather than the live
        // ones: the live heights are swapped out, the splitter applies its saved size, the result
        // is read back into the fields, and the live heights are put back.
        var korabbiFo = foListaSor.Height;
        var korabbiTetel = tetelPanelSor.Height;
        foListaSor.Height = foListaMagassag;
        tetelPanelSor.Height = tetelPanelMagassag;
        SplitterMeretKezelo.AzonnalVisszaallitEsKovet(tetelPanelSplitter, "nav:bejovo-felso-also-panelek", fajlUt);
        foListaMagassag = foListaSor.Height;
        tetelPanelMagassag = tetelPanelSor.Height;
        foListaSor.Height = korabbiFo;
        tetelPanelSor.Height = korabbiTetel;
        // The separator row starts collapsed to zero height.
        tetelElvalasztoSor.Height = new GridLength(0);
    }

    private void BetoltNezetKijelolest()
    {
        // Scope, remembered selection and pending-save flag are reset first, so an early return
        // leaves nothing from an earlier scope.
        nezetHatokor = null;
        mentettKijeloles = new NavBejovoNezetKijeloles();
        nezetMentesHatra = false;
        if (tarolo is null || adatbazis is null) return;
        // Read errors on the settings file are swallowed, and the view starts with an empty
        // selection.
        try
        {
            var adatbazisKulcs = adatbazisKulcsLekero();
            // A blank database key leaves nezetHatokor null, which turns off both saving and
            // restoring.
            if (string.IsNullOrWhiteSpace(adatbazisKulcs)) return;
            // Joins store identity, database key and filter mode; for example store A with key K
            // in cost mode gives "A|K|koltseg", so the goods and cost views remember separate
            // selections.
            nezetHatokor = tarolo.Azonossag + "|" + adatbazisKulcs + "|" + (KoltsegSzuro ? "koltseg" : "aru");
            var beallitasok = ListaNezetBeallitasTarolo.BetoltFajlbol(listaNezetBeallitasFajlUt);
            // A missing dictionary or missing scope entry yields an empty selection.
            mentettKijeloles = beallitasok.NavBejovoKijelolesek?.GetValueOrDefault(nezetHatokor) ?? new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Records the new selection, then writes it only while a save is pending. A failed write
    /// leaves nezetMentesHatra true, so the next call retries even when the selection is unchanged.
    /// </summary>
    private void MentNezetKijelolest(NavBejovoNezetKijeloles uj)
    {
        KovetNezetKijelolest(uj);
        if (nezetHatokor is null || !nezetMentesHatra) return;
        // The settings file is reloaded and only this scope's entry is replaced, so entries for
        // other scopes read from the file are kept.
        nezetMentesHatra = !MentNavNezetBeallitast(beallitasok =>
            (beallitasok.NavBejovoKijelolesek ??= new())[nezetHatokor] = uj);
    }

    private void KovetNezetKijelolest(NavBejovoNezetKijeloles uj)
    {
        // An equal selection changes nothing, so a save that is already pending stays pending.
        if (nezetHatokor is null || uj == mentettKijeloles) return;
        mentettKijeloles = uj;
        nezetMentesHatra = true;
    }

    /// <summary>
    /// Loads the whole settings file, applies the change and saves it again. IO and access errors
    /// are shown in allapotSzoveg and return false; other exceptions propagate.
    /// </summary>
    private bool MentNavNezetBeallitast(Action<ListaNezetBeallitasok> modositas)
    {
        try
        {
            var beallitasok = ListaNezetBeallitasTarolo.BetoltFajlbol(listaNezetBeallitasFajlUt);
            modositas(beallitasok);
            ListaNezetBeallitasTarolo.MentFajlba(listaNezetBeallitasFajlUt, beallitasok);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            allapotSzoveg.Text = "A NAV-nézet beállításai nem menthetők: " + exception.Message;
            return false;
        }
    }

    private NavBejovoNezetKijeloles SzamlaKijeloles(NavBejovoNezetKijeloles allapot)
    {
        string? kulcs = szamlaLista.SelectedValue is NavSzamlaKivonat invoice ? NavBejovoTarolo.SzamlaKulcs(invoice) : null;
        // An unchanged invoice key returns the same state; a new key clears the remembered invoice
        // item and its expanded flag, because those belonged to the previous invoice.
        return kulcs == allapot.SzamlaKulcs ? allapot : allapot with { SzamlaKulcs = kulcs,
            SzamlatetelSorszam = null, SzamlatetelKibontva = false };
    }

    private NavBejovoNezetKijeloles BevetelezesKijeloles(NavBejovoNezetKijeloles allapot)
    {
        var receipt = bevetelezesLista.SelectedItem as NavBevetelezesListaSor;
        string? kulcs = receipt is null ? null : NavBevetelezesParositasTarolo.BevetelezesKulcs(receipt.Bizonylat);
        // A changed receipt key replaces the id and key and drops the remembered receipt item; no
        // selection gives a null id and key.
        return kulcs == allapot.BevetelezesKulcs ? allapot : allapot with
            { BevetelezesId = receipt?.BevetelezesId, BevetelezesKulcs = kulcs, BevetelezesiTetel = null };
    }

    private void VisszaallitMentettBizonylatokat()
    {
        // Restores only outside worksheet mode, with a scope, and when the saved partner key, with
        // null taken as "", equals the active source filter's key.
        if (BevetelezesiMunkalapMod || nezetHatokor is null
            || (mentettKijeloles.PartnerKulcs ?? "") != aktivForrasSzuro.Kulcs) return;
        if (!KoltsegSzuro && mentettKijeloles.BevetelezesId is { } id
            && (bevetelezesLista.SelectedItem as NavBevetelezesListaSor)?.BevetelezesId != id)
        {
            var receipt = bevetelezesLista.Items.OfType<NavBevetelezesListaSor>().FirstOrDefault(r => r.BevetelezesId == id);
            // The receipt is reselected only if it is still listed under the same id and key.
            // bevetelezesFrissites is set just for the assignment and cleared in finally, and the
            // receipt items are then refreshed here directly.
            if (receipt is not null && NavBevetelezesParositasTarolo.BevetelezesKulcs(receipt.Bizonylat) == mentettKijeloles.BevetelezesKulcs)
            {
                bevetelezesFrissites = true;
                try { bevetelezesLista.SelectedItem = receipt; } finally { bevetelezesFrissites = false; }
                FrissitBevetelezesTeteleket();
                bevetelezesLista.ScrollIntoView(receipt);
            }
        }
        // Nothing to do when no invoice was saved or the saved one is already selected.
        if (mentettKijeloles.SzamlaKulcs is null
            || (szamlaLista.SelectedValue as NavSzamlaKivonat is { } invoice
            && NavBejovoTarolo.SzamlaKulcs(invoice) == mentettKijeloles.SzamlaKulcs))
            return;
        var invoice2 = szamlaLista.Items.OfType<NavBejovoSzamlaListaSor>().FirstOrDefault(r =>
            NavBejovoTarolo.SzamlaKulcs(r.Kivonat) == mentettKijeloles.SzamlaKulcs);
        if (invoice2 is null) return;
        // As with receipts, frissites is set only around the assignment, and Szamla_Changed is
        // then called once by hand with null event arguments.
        frissites = true;
        try { szamlaLista.SelectedItem = invoice2; } finally { frissites = false; }
        Szamla_Changed(this, null);
        szamlaLista.ScrollIntoView(invoice2);
    }

    private void MentSzamlatetelKijelolest()
    {
        // Skipped while a restore is running, so a restore does not write back what it is
        // restoring.
        if (reszletKijelolesVisszaallitas || nezetHatokor is null || tetelLista.SelectedItem is not NavBejovoTetelSor sor) return;
        // The invoice item is stored by its Sorszam rather than by position, together with whether
        // its details row is open.
        MentNezetKijelolest(SzamlaKijeloles(mentettKijeloles) with
        {
            SzamlatetelSorszam = sor.Tetel.Sorszam,
            SzamlatetelKibontva = tetelLista.GetDetailsVisibilityForItem(sor) == Visibility.Visible
        });
    }

    private void VisszaallitSzamlatetelKijelolest()
    {
        // Restores only when the saved item belongs to the invoice that is selected now.
        if (mentettKijeloles.SzamlatetelSorszam is not { } sorszam
            || szamlaLista.SelectedValue is not NavSzamlaKivonat invoice
            || NavBejovoTarolo.SzamlaKulcs(invoice) != mentettKijeloles.SzamlaKulcs) return;
        var sor = tetelLista.Items.OfType<NavBejovoTetelSor>().FirstOrDefault(r => r.Tetel.Sorszam == sorszam);
        if (sor is null) return;
        // While this flag is set, MentSzamlatetelKijelolest returns early, so selecting the item
        // here does not save it again.
        reszletKijelolesVisszaallitas = true;
        try
        {
            tetelLista.SelectedItem = sor;
            if (mentettKijeloles.SzamlatetelKibontva) tetelLista.SetDetailsVisibilityForItem(sor, Visibility.Visible);
            tetelLista.ScrollIntoView(sor);
        }
        finally { reszletKijelolesVisszaallitas = false; }
    }

    private void MentBevetelezesiTetelKijelolest()
    {
        // Only receipt items without a NavForrasBizonylatszam are remembered, and only in the
        // goods view with a List source, because the position is stored as an index into that
        // list.
        if (reszletKijelolesVisszaallitas || nezetHatokor is null || KoltsegSzuro
            || bevetelezesLista.SelectedItem is not NavBevetelezesListaSor receipt
            || bevetelezesTetelLista.SelectedItem is not BevetelezesTetelElem item || item.NavForrasBizonylatszam is not null
            || bevetelezesTetelLista.ItemsSource is not List<BevetelezesTetelElem> items) return;
        // The receipt's Modositva value is stored with the item so that a later restore can detect
        // that the receipt has changed since.
        MentNezetKijelolest(BevetelezesKijeloles(mentettKijeloles) with
        {
            BevetelezesiTetel = new(items.IndexOf(item), item.TermekId, receipt.Bizonylat.Modositva,
                bevetelezesTetelLista.GetDetailsVisibilityForItem(item) == Visibility.Visible,
                item.NavPotoltSorszam, item.NavJavitottIndex)
        });
    }

    private void VisszaallitBevetelezesiTetelKijelolest(BevetelezesListaElem reszlet, bool gorget)
    {
        var mentett = mentettKijeloles.BevetelezesiTetel;
        // Fails unless Modositva matches, the index is in range and the receipt key matches; for
        // example, a saved index 3 against a receipt with 3 items fails the range check.
        if (mentett is null || mentett.BizonylatModositva != reszlet.Modositva
            || mentett.Index < 0 || mentett.Index >= reszlet.Tetelek.Count
            || NavBevetelezesParositasTarolo.BevetelezesKulcs(reszlet) != mentettKijeloles.BevetelezesKulcs) return;
        var item = reszlet.Tetelek[mentett.Index];
        // The item at that index must still have the same product, NavPotoltSorszam and
        // NavJavitottIndex and must be shown in the grid, or nothing is selected.
        if (item.TermekId != mentett.TermekId
            || item.NavPotoltSorszam != mentett.NavPotoltSorszam
            || item.NavJavitottIndex != mentett.NavJavitottIndex
            || !bevetelezesTetelLista.Items.Contains(item)) return;
        reszletKijelolesVisszaallitas = true;
        try
        {
            bevetelezesTetelLista.SelectedItem = item;
            if (mentett.Kibontva) bevetelezesTetelLista.SetDetailsVisibilityForItem(item, Visibility.Visible);
            // Scrolling is optional and controlled by gorget.
            if (gorget) bevetelezesTetelLista.ScrollIntoView(item);
        }
        finally { reszletKijelolesVisszaallitas = false; }
    }

    /// <summary>
    /// Null means no explicit display precision is set; the caption then falls back to the maximum.
    /// </summary>
    public static int? GetKijelzesiTizedesjegyek(DependencyObject obj) =>
            (int?)obj.GetValue(KijelzesiTizedesjegyekProperty);

    public static void SetKijelzesiTizedesjegyek(DependencyObject obj, int? value) =>
        obj.SetValue(KijelzesiTizedesjegyekProperty, value);

    public static int GetMaximalisTizedesjegyek(DependencyObject obj) =>
        (int)obj.GetValue(MaximalisTizedesjegyekProperty);

    public static void SetMaximalisTizedesjegyek(DependencyObject obj, int value) =>
        obj.SetValue(MaximalisTizedesjegyekProperty, value);

    public static int GetKijelzesiTizedesFelirat(DependencyObject obj) =>
        (int)obj.GetValue(KijelzesiTizedesFeliratProperty);

    private static void OszlopPontossagValtozott(DependencyObject obj, DependencyPropertyChangedEventArgs _)
    {
        // Caption value = min(display ?? maximum, maximum): display 4 with maximum 2 gives 2, and
        // display null with maximum 3 gives 3.
        obj.SetValue(KijelzesiTizedesFeliratPropertyKey,
            Math.Min(GetKijelzesiTizedesjegyek(obj) ?? GetMaximalisTizedesjegyek(obj),
                GetMaximalisTizedesjegyek(obj)));
    }

    private void MeretezAttekintoFejleceket(object? sender, EventArgs e)
    {
        // Reserves half of the keret's extra width over the button group plus 8, never less than
        // 8; a keret of 120 and a group of 80 give 28.
        double gorgetesSav = alsoTetelGombcsoport.IsVisible
            ? Math.Max(8, (alsoTetelGombcsoportKeret.ActualWidth - alsoTetelGombcsoport.ActualWidth) / 2 + 8)
            : 8;
        // The 0.25 tolerance avoids reassigning the margin for tiny layout differences.
        if (Math.Abs(szamlaFejlec.Margin.Right - gorgetesSav) > 0.25)
            szamlaFejlec.Margin = new Thickness(0, 0, gorgetesSav, 0);
        double FejlecAlja(FrameworkElement sorok, DataGrid racs)
        {
            // Subtracting the grid's own top margin gives where the rows would start without the
            // added margin, so the margin set below does not feed back into the measurement.
            var tol = sorok.TranslatePoint(new Point(), szamlaReszletek);
            return tol.Y - racs.Margin.Top;
        }
        void BeallitFelsoMargot(DataGrid racs, double felso)
        {
            var margo = racs.Margin;
            if (Math.Abs(margo.Top - felso) > .5)
                racs.Margin = new Thickness(margo.Left, felso, margo.Right, margo.Bottom);
        }
        var szamlaSormegjelenito = DataGridGorgetes.SorokMegjelenitoje(tetelLista);
        var munkalapSormegjelenito = DataGridGorgetes.SorokMegjelenitoje(bevetelezesTetelLista);
        // A normál nézet ugyanarra a kezdősorra állítja mindkét tétellistát; munkalapon nincs igazítás.
        double normalEltolas = !BevetelezesiMunkalapMod
                && szamlaSormegjelenito?.IsVisible == true && munkalapSormegjelenito?.IsVisible == true
            ? FejlecAlja(munkalapSormegjelenito, bevetelezesTetelLista)
              - FejlecAlja(szamlaSormegjelenito, tetelLista)
            : 0;
        // The positive difference goes to the grid whose rows start higher; if receipt rows start
        // 12 lower, tetelLista gets a top margin of 12 and bevetelezesTetelLista 0.
        BeallitFelsoMargot(tetelLista, Math.Max(0, normalEltolas));
        BeallitFelsoMargot(bevetelezesTetelLista, Math.Max(0, -normalEltolas));
    }

    private void InicializalMunkalapOszlopKijelzest()
    {
        // Column order is adjusted at ContextIdle after the grid loads, and only for columns that
        // have no saved order under this view key.
        bevetelezesTetelLista.Loaded += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (bezarva) return;
            string kulcs = DataGridOszlopSorrendKezelo.GetNezetKulcs(bevetelezesTetelLista);
            string[] mentett = DataGridOszlopSorrendKezelo.OlvasBeallitast(g =>
                g.Keres(kulcs).ToArray());
            // Places the binding column directly before the product column. Setting DisplayIndex
            // shifts the others, so a column coming from the left takes termekSzamok - 1 and one
            // from the right takes termekSzamok.
            if (!mentett.Contains(DataGridOszlopSorrendKezelo.GetOszlopKulcs(egylistasKotesOszlop)))
            {
                int termekSzamok = bevetelezesiTermekOszlop.DisplayIndex;
                egylistasKotesOszlop.DisplayIndex = egylistasKotesOszlop.DisplayIndex < termekSzamok
                    ? termekSzamok - 1 : termekSzamok;
            }
            // By the same shifting rule, the unit column lands directly after the quantity column.
            if (!mentett.Contains("Me"))
            {
                int mennyiseg = bevetelezesiMennyisegOszlop.DisplayIndex;
                bevetelezesiMertekegysegOszlop.DisplayIndex = bevetelezesiMertekegysegOszlop.DisplayIndex < mennyiseg
                    ? mennyiseg : mennyiseg + 1;
            }
            // The previous-price ordering runs at most once per instance, even if the grid loads
            // again.
            if (korabbiArparSorrendBeallitva) return;
            korabbiArparSorrendBeallitva = true;
            if (mentett.Contains("KorabbiBruttoEladasiAr")) return;
            int bal = korabbiNettoEgysegarOszlop.DisplayIndex;
            korabbiEladasiArOszlop.DisplayIndex = korabbiEladasiArOszlop.DisplayIndex < bal ? bal : bal + 1;
        });
        // Only columns whose header template is this resource get precision tracking, with their
        // values passed to FrissitOszlopPontossagot.
        object fejlec = Resources["NavKerekithetoFejlecTartalom"];
        foreach (var racs in new[] { szamlaLista, bevetelezesLista, tetelLista, bevetelezesTetelLista })
            foreach (var oszlop in racs.Columns.Where(o => ReferenceEquals(o.HeaderTemplate, fejlec)))
                PenzOszlopTizedesIgazitas.KovetiOszlopPontossagat(racs, oszlop,
                    (maximum, vanSor) => FrissitOszlopPontossagot(oszlop, maximum, vanSor));
    }

    internal static void FrissitOszlopPontossagot(DataGridColumn oszlop, IEnumerable<decimal?> ertekek)
    {
        // vanSor turns true for any row, null included, while the maximum counts only non-null
        // values; an empty sequence gives 0 and false, so the display setting is not lowered.
        bool vanSor = false;
        int maximum = 0;
        foreach (var ertek in ertekek)
        {
            vanSor = true;
            if (ertek is { } szam)
                maximum = Math.Max(maximum, PenzugyiSzabalyok.MegjelenitettTizedesjegyekSzama(szam));
        }
        FrissitOszlopPontossagot(oszlop, maximum, vanSor);
    }

    private static void FrissitOszlopPontossagot(DataGridColumn oszlop, int maximum, bool vanSor)
    {
        SetMaximalisTizedesjegyek(oszlop, maximum);
        // With rows present, an explicit display precision above the new maximum is clamped, so
        // display 4 with maximum 2 becomes 2; a null display compares false and stays null.
        if (vanSor && GetKijelzesiTizedesjegyek(oszlop) > maximum)
            SetKijelzesiTizedesjegyek(oszlop, maximum);
    }

    internal static void LeptetOszlopPontossagot(DataGridColumn oszlop)
    {
        // Cycles the display precision 0, 1, …, maximum, 0; null counts as maximum, so the first
        // click after null goes to 0. With maximum 2 the cycle is 0→1→2→0.
        int maximum = GetMaximalisTizedesjegyek(oszlop), aktualis = GetKijelzesiTizedesjegyek(oszlop) ?? maximum;
        SetKijelzesiTizedesjegyek(oszlop, aktualis >= maximum ? 0 : aktualis + 1);
    }

    private void KerekitesKapcsolo_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { Tag: DataGridColumn oszlop }) return;
        LeptetOszlopPontossagot(oszlop);
        // Auto-width columns are remeasured later at Loaded priority, and this is skipped if the
        // view has closed by then.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!bezarva && oszlop.Width.IsAuto) DataGridOszlopEloMeretezes.UjramerOszlopot(oszlop);
        });
    }

    private bool VanLathatoTetelpar => !KoltsegSzuro && tetelParok.Count > 0;

    private void Szamlatetel_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // While item pairs are shown in the goods view, sorting the invoice item grid is blocked
        // by marking the event handled.
        if (VanLathatoTetelpar) e.Handled = true;
    }

}
}
