/*
 * Drives two kinds of inline editors in the worksheet view: a stock-count box on each sales line,
 * and a selling-price editor that opens in the row details of a closed goods-receipt grid. For the
 * stock box, typing is kept as a pending entry per sales row, and on Enter or focus loss it is
 * validated and sent out as a single-item stock correction through the owner's callback. For
 * receipts, a list object keeps one row handler per receipt item and re-pairs handlers with items
 * when the receipt data is reloaded. Each handler builds its price editor on demand, moves it
 * between grid row details and a floating card, and closes it through one method that also clears
 * draft state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        private sealed partial class EladasKeszletMezoKornyezet
        {
            internal void FrissitMezot()
            {
                // Nothing is shown while a save is running or once the sales row has left its
                // table.
                if (ment || eladasSor.RowState == DataRowState.Detached || eladasSor.RowState == DataRowState.Deleted)
                    return;

                var termekSor = kezelo.termekTabla?.Rows.Find(eladasSor["sorsz"]);
                // The field is usable only when a post-transaction stock can be computed; the
                // currently edited sales row and quantity are passed in so an unsaved edit is
                // counted.
                var keszlet = EladasKeszletKezelo.TranzakcioUtaniKeszlet(termekSor, munkalap.EladasiAdatok, kezelo.szerkesztettEladasSor, kezelo.szerkesztettEladasMennyiseg);
                mezo.IsEnabled = keszlet.HasValue;

                // A stored verified value still counts only if it was recorded for the same
                // product id and the same stock figure; otherwise it is dropped, so a changed
                // stock or a swapped product empties the field.
                var ellenorzott = keszlet.HasValue
                                  && termekSor != null
                                  && munkalap.EllenorzottEladasKeszletek.TryGetValue(eladasSor, out var rogzitett)
                                  && rogzitett.Item1 == Convert.ToInt32(termekSor["azonosito"])
                                  && rogzitett.Item2 == keszlet.Value;
                if (!ellenorzott)
                    munkalap.EllenorzottEladasKeszletek.Remove(eladasSor);

                // Text priority: the user's pending entry, then the verified stock formatted for
                // display, then an empty box.
                var szoveg = munkalap.EladasKeszletBevitelek.TryGetValue(eladasSor, out var bevitel)
                    ? bevitel
                    : ellenorzott
                        ? PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(keszlet.Value)
                        : "";

                // The flag makes Mezo_TextChanged ignore this programmatic change, so it is not
                // stored as user input; finally resets it even if setting Text throws.
                frissit = true;
                try
                {
                    if (mezo.Text != szoveg)
                        mezo.Text = szoveg;
                }
                finally
                {
                    frissit = false;
                }
            }

            internal void Uzenet(string szoveg)
            {
                kezelo.FelhasznaloiUzenetKerve?.Invoke(szoveg, "Készletkorrekció", MessageBoxImage.Warning);
            }

            internal void MentBevitelt()
            {
                // Only saves for the active worksheet, an enabled field and a live sales row, and
                // never re-enters while a save is already running.
                if (ment
                    || kezelo.aktivMunkalap != munkalap
                    || !mezo.IsEnabled
                    || eladasSor.RowState == DataRowState.Detached
                    || eladasSor.RowState == DataRowState.Deleted)
                    return;

                // Clearing the box drops both the pending entry and the verified value, and the
                // refresh then shows an empty field.
                if (string.IsNullOrWhiteSpace(mezo.Text))
                {
                    munkalap.EladasKeszletBevitelek.Remove(eladasSor);
                    munkalap.EllenorzottEladasKeszletek.Remove(eladasSor);
                    FrissitMezot();
                    return;
                }

                // Without a pending entry the text came from FrissitMezot, so there is nothing to
                // save.
                if (!munkalap.EladasKeszletBevitelek.ContainsKey(eladasSor))
                    return;

                var szoveg = mezo.Text;
                // Both the precision rule for quantity fields (at most 3 decimals) and decimal
                // parsing must pass; otherwise only a warning is shown and the entry stays
                // pending.
                if (!BeviteliPontossag.ErvenyesTizedesszam(szoveg, BeviteliMezoosztaly.Mennyiseg) || !TryParseDecimalBevitel(szoveg, out var mennyiseg))
                {
                    Uzenet("Adj meg érvényes mennyiséget (legfeljebb 3 tizedesjegy).");
                    return;
                }

                // Set before the editor acceptance and callback below so that text changes and
                // refreshes triggered meanwhile are ignored.
                ment = true;
                try
                {
                    // Open sales item editors must be accepted first; if that is refused, the save
                    // stops and the entry stays pending.
                    if (!kezelo.ElfogadAktivEladasTetelSzerkesztoket(munkalap.EladasiAdatok))
                        return;

                    var termekId = Convert.ToInt32(eladasSor["sorsz"]);
                    var tetelek = MunkalapUzletiLogika.LetrehozKeszletkorrekcioTetelTablat();
                    var sor = tetelek.NewRow();
                    sor["termek_id"] = termekId;
                    // The counted stock sent is the entered figure minus the pending stock change
                    // from uncommitted sales. For example, entering 10 with a pending change of -2
                    // records 12.
                    sor["Számolt készlet"] = mennyiseg - EladasKeszletKezelo.FuggoKeszletvaltozas(munkalap.EladasiAdatok, kezelo.termekTabla?.DataSet?.Tables["tranzakciok"], termekId, null, null);
                    tetelek.Rows.Add(sor);

                    // The owner-wide flag marks a correction in progress for the duration of the
                    // callback, and finally clears it even if the callback throws.
                    kezelo.eladasKeszletMentesFolyamatban = true;
                    bool rogzitve;
                    try
                    {
                        // With no subscriber the save counts as failed.
                        rogzitve = kezelo.KeszletkorrekcioRogziteseKerve?.Invoke(tetelek, "Eladás közbeni leltárkorrekció") ?? false;
                    }
                    finally
                    {
                        kezelo.eladasKeszletMentesFolyamatban = false;
                    }

                    // On failure the entry stays in the box and is kept pending for another try.
                    if (!rogzitve)
                        return;

                    munkalap.EladasKeszletBevitelek.Remove(eladasSor);
                    // After a successful save the stock is recomputed and stored as verified with
                    // the product id, so FrissitMezot keeps showing it until either value changes.
                    var ujKeszlet = EladasKeszletKezelo.TranzakcioUtaniKeszlet(kezelo.termekTabla?.Rows.Find(termekId), munkalap.EladasiAdatok, kezelo.szerkesztettEladasSor, kezelo.szerkesztettEladasMennyiseg);
                    if (ujKeszlet.HasValue)
                        munkalap.EllenorzottEladasKeszletek[eladasSor] = (termekId, ujKeszlet.Value);
                }
                finally
                {
                    ment = false;
                }

                // Reached only on the success path, since earlier returns inside the try leave the
                // method before this line.
                kezelo.frissitEladasKeszletPanelt?.Invoke();
            }

            internal void Mezo_TextChanged(object sender, TextChangedEventArgs e)
            {
                // Only user typing is recorded; programmatic updates and saves are filtered out by
                // the two flags.
                if (!frissit && !ment)
                    munkalap.EladasKeszletBevitelek[eladasSor] = mezo.Text;
            }

            internal void Mezo_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                MentBevitelt();
            }

            internal void Mezo_KeyDown(object sender, KeyEventArgs e)
            {
                // Enter saves and is marked handled so it does not reach other handlers.
                if (e.Key == Key.Enter)
                {
                    MentBevitelt();
                    e.Handled = true;
                    return;
                }

                // Escape discards the pending entry but keeps any verified value, so the box falls
                // back to the verified stock or empty.
                if (e.Key == Key.Escape)
                {
                    munkalap.EladasKeszletBevitelek.Remove(eladasSor);
                    FrissitMezot();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Holds one price-row handler per receipt item, each with its own placeholder in
        /// kulonPanel, and reports whether any of them has unsaved changes.
        /// </summary>
        private sealed class BevetelezesArSorLista
        {
            public List<BevetelezesArSorKezelo> kezelok = null!;
            public StackPanel kulonPanel = null!;
            public MunkalapKezelo tulajdonos = null!;
            public DataGrid racs = null!;
            public Action<bool>? valtozasJelzese;

            internal void HozzaadSort(BevetelezesListaElem lista, BevetelezesTetelElem tetel)
            {
                var kezelo = new BevetelezesArSorKezelo { Tetel = tetel };
                kezelok.Add(kezelo);
                var hely = new ContentControl();
                kulonPanel.Children.Add(hely);
                // The owner builds the editor into the placeholder and returns the handler's
                // refresh delegate; its change callback stores the handler's flag and reports true
                // while any handler is modified.
                kezelo.Frissit = tulajdonos.BeallitEgyBevetelezesEladasiArSzerkesztest(lista, racs, modosult =>
                {
                    kezelo.Modositott = modosult;
                    valtozasJelzese?.Invoke(kezelok.Any(k => k.Modositott));
                }, hely, kezelo);
            }

            /// <summary>
            /// Pairs each existing handler with an item of the reloaded receipt, refreshes every
            /// handler with its pair (null when none is found), then adds handlers for items that
            /// no handler holds.
            /// </summary>
            internal void Frissit(BevetelezesListaElem ujAdatok)
            {
                var parok = new Dictionary<BevetelezesArSorKezelo, BevetelezesTetelElem?>();
                var felhasznalt = new HashSet<BevetelezesTetelElem>();

                foreach (var kezelo in kezelok)
                {
                    var regi = kezelo.Tetel;
                    // First try the same item via ==, skipping items already given to an earlier
                    // handler so no item is paired twice.
                    var uj = ujAdatok.Tetelek.FirstOrDefault(t => t == regi && !felhasznalt.Contains(t));
                    if (uj == null && regi != null)
                    {
                        // If no direct match, match by identical closed receipt item, but only
                        // when the old and new lists hold the same number of such items. For
                        // example, two identical items on each side are paired in order, while two
                        // old and one new match none this way.
                        var regiAzonosak = kezelok.Count(k => AzonosLezartBevetelezesiTetel(k.Tetel, regi));
                        var ujAzonosak = ujAdatok.Tetelek.Count(t => AzonosLezartBevetelezesiTetel(t, regi));
                        if (regiAzonosak == ujAzonosak)
                            uj = ujAdatok.Tetelek.FirstOrDefault(t => AzonosLezartBevetelezesiTetel(t, regi) && !felhasznalt.Contains(t));
                        else if (kezelok.Count(k => k.Tetel?.TermekId == regi.TermekId) == 1
                                 && ujAdatok.Tetelek.Count(t => t.TermekId == regi.TermekId) == 1)
                            uj = ujAdatok.Tetelek.FirstOrDefault(t => t.TermekId == regi.TermekId && !felhasznalt.Contains(t));
                    }

                    parok[kezelo] = uj;
                    if (uj != null)
                        felhasznalt.Add(uj);
                }

                // Iterates over a snapshot of the handler list.
                foreach (var kezelo in kezelok.ToList())
                    kezelo.Frissit(ujAdatok, parok[kezelo]);

                foreach (var tetel in ujAdatok.Tetelek)
                {
                    // New items with no handler get a new row handler and placeholder.
                    if (!kezelok.Any(k => k.Tetel == tetel))
                        HozzaadSort(ujAdatok, tetel);
                }
            }
        }

        /// <summary>
        /// Price editor for one receipt item; it lives in that item's row details, or in
        /// kulonSzerkeszto as a floating card when its item has disappeared but the edit was
        /// modified.
        /// </summary>
        private sealed class BevetelezesArSzerkeszto
        {
            public MunkalapKezelo tulajdonos = null!;
            public BevetelezesListaElem bevetelezes = null!;
            public BevetelezesTetelElem? aktivTetel;
            public DataGrid racs = null!;
            public ContentControl? aktivHely;
            public BevetelezesTetelElem? szerkesztettTetel;
            public Grid? szerkeszto;
            public ContentControl kulonSzerkeszto = null!;
            public Action<bool>? valtozasJelzese;
            public BevetelezesArSorKezelo sorKezelo = null!;

            internal bool Bezar()
            {
                // Closing the last open editor also asks the owner to delete the worksheet draft;
                // if another item still has a draft entry, or no worksheet holds this receipt,
                // that step is skipped.
                var munkalap = tulajdonos.munkalapok.FirstOrDefault(m => m.LezartBevetelezes == bevetelezes);
                if (aktivTetel != null
                    && munkalap != null
                    && !bevetelezes.Tetelek.Any(t => t != aktivTetel && t.PiszkozatEladasiArBevitel != null)
                    && !tulajdonos.TorolMunkalapPiszkozatot(munkalap))
                    return false;

                if (aktivTetel != null)
                {
                    // A null draft marks the item as having no open editor, which the check above
                    // relies on for other items.
                    aktivTetel.PiszkozatEladasiArBevitel = null;
                    racs.SetDetailsVisibilityForItem(aktivTetel, Visibility.Collapsed);
                }

                if (aktivHely != null)
                    aktivHely.Content = null;
                aktivHely = null;
                aktivTetel = null;
                szerkesztettTetel = null;
                szerkeszto = null;
                kulonSzerkeszto.Content = null;
                // Tells listeners that nothing is modified any more.
                valtozasJelzese?.Invoke(false);
                return true;
            }

            internal void HelyezSzerkesztot()
            {
                if (aktivTetel == null || szerkeszto == null)
                    return;

                // Layout is updated before and after showing the details so that the row container
                // and its details placeholder exist when searched for.
                racs.UpdateLayout();
                racs.SetDetailsVisibilityForItem(aktivTetel, Visibility.Visible);
                racs.UpdateLayout();

                if (racs.ItemContainerGenerator.ContainerFromItem(aktivTetel) is DataGridRow sor
                    && KeresBevetelezesSorReszletHelyet(sor) is ContentControl hely)
                {
                    // A WPF element can have only one parent, so the old placeholder is emptied
                    // before the editor goes into the new one.
                    if (aktivHely != null && aktivHely != hely)
                        aktivHely.Content = null;
                    aktivHely = hely;
                    hely.Content = szerkeszto;
                }
            }

            internal void Racs_Loaded(object sender, RoutedEventArgs e)
            {
                // Placement is deferred to Loaded priority so it runs after the grid has generated
                // its rows.
                racs.Dispatcher.BeginInvoke(new Action(HelyezSzerkesztot), DispatcherPriority.Loaded);
            }

            internal void Racs_LoadingRowDetails(object sender, DataGridRowDetailsEventArgs e)
            {
                // When the active item's details are regenerated, the editor is taken out of the
                // floating host and put back into the row.
                if (e.DetailsElement is ContentControl hely && e.Row.Item == aktivTetel)
                {
                    kulonSzerkeszto.Content = null;
                    aktivHely = hely;
                    hely.Content = szerkeszto;
                }
            }

            internal void Racs_UnloadingRowDetails(object sender, DataGridRowDetailsEventArgs e)
            {
                // Emptying the placeholder on unload frees the editor so it can be placed in a new
                // parent.
                if (e.DetailsElement is ContentControl hely && e.Row.Item == aktivTetel)
                {
                    hely.Content = null;
                    if (aktivHely == hely)
                        aktivHely = null;
                }
            }

            internal void Megnyit(BevetelezesTetelElem? tetel, bool visszaallitas = false)
            {
                var allapot = new BevetelezesEladasiArSzerkesztoKornyezet { szerkeszto = this, tetel = tetel };
                // No editor for voided receipts, missing items, or items whose product is not in
                // the product table.
                if (bevetelezes.Ervenytelenitve || allapot.tetel == null || tulajdonos.termekTabla?.Rows.Find(allapot.tetel.TermekId) == null)
                    return;

                // A request for another item only closes this handler's editor, and only when it
                // is unmodified; each handler opens just its own item.
                if (sorKezelo.Tetel != allapot.tetel)
                {
                    if (aktivTetel != null && !sorKezelo.Modositott)
                        Bezar();
                    return;
                }

                if (aktivTetel == allapot.tetel)
                    return;

                // A saved draft is reused only when restoring; it is read before Bezar, which sets
                // it to null.
                var piszkozat = visszaallitas ? allapot.tetel.PiszkozatEladasiArBevitel : null;
                if (!Bezar())
                    return;

                tulajdonos.FrissitBevetelezesEladasiArakat(bevetelezes);
                aktivTetel = allapot.tetel;
                szerkesztettTetel = allapot.tetel;
                // An empty, non-null draft marks this item as having an open editor; the current
                // price is kept as the draft's original value.
                allapot.tetel.PiszkozatEladasiArBevitel = "";
                allapot.tetel.PiszkozatEladasiArEredeti = allapot.tetel.AktualisBruttoEladasiAr;

                allapot.ar = LetrehozSorReszletTextBoxot("", "BevetelezesEladasiAr.Ertek");
                BeviteliKorlatKezelo.Korlatoz(allapot.ar, BeviteliMezoosztaly.Ar);
                allapot.hiba = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
                KotiSzovegSzinCsoporthoz(allapot.hiba, "Hiba");

                // One column per grid column in display order, sized from that column, plus a star
                // column, so the price box lines up under the grid cells; IgazitOszlopokat and the
                // LayoutUpdated handler keep this alignment.
                szerkeszto = new Grid { Margin = new Thickness(0, 2, 0, 6) };
                foreach (var oszlop in racs.Columns.OrderBy(o => o.DisplayIndex))
                    szerkeszto.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SorReszletOszlopSzelesseg(oszlop)) });
                szerkeszto.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                szerkeszto.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                szerkeszto.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                szerkeszto.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                szerkeszto.Children.Add(allapot.ar);

                allapot.tartalom = szerkeszto;
                allapot.IgazitOszlopokat();
                allapot.tartalom.LayoutUpdated += allapot.TartalomElrendezesValtozott;

                allapot.ment = tulajdonos.LetrehozMuveletGomb("Ár mentése");
                allapot.ment.Tag = "BevetelezesEladasiAr.Mentes";
                allapot.megse = tulajdonos.LetrehozMuveletGomb("Mégse");
                allapot.megse.Tag = "BevetelezesEladasiAr.Megse";
                allapot.bezarGomb = tulajdonos.LetrehozMuveletGomb("Bezárás");
                allapot.bezarGomb.Tag = "BevetelezesEladasiAr.Bezaras";

                // The change handler is attached before the initial price and any restored draft
                // are set, so it also sees these values.
                allapot.kezdetiAr = allapot.tetel.AktualisBruttoEladasiAr;
                allapot.voltBevitel = false;
                allapot.ar.TextChanged += allapot.ArMezoValtozott;
                allapot.BeallitKezdetiArat();
                if (piszkozat != null)
                    allapot.ar.Text = piszkozat;

                var gombok = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(2, 8, 2, 0)
                };
                gombok.Children.Add(allapot.ment);
                gombok.Children.Add(allapot.megse);
                gombok.Children.Add(allapot.bezarGomb);

                var termekSor = tulajdonos.termekTabla.Rows.Find(allapot.tetel.TermekId);
                allapot.termekPanel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Tag = "BevetelezesEladasiAr.TermekPanel"
                };
                allapot.termekPanel.Children.Add(tulajdonos.LetrehozBevetelezesVonalkodPanelt(termekSor, null));
                allapot.termekPanel.Children.Add(tulajdonos.LetrehozBevetelezesCikkszamPanelt(termekSor, () => bevetelezes.BeszallitoId, out AzonositoMezoLista _, null));

                var cimkeSor = new BevetelezesCimkeMuveletSor
                {
                    Tag = "BevetelezesEladasiAr.CimkeMuveletSor",
                    Margin = new Thickness(0, 8, 0, 0)
                };
                cimkeSor.Children.Add(tulajdonos.LetrehozBevetelezesCimkePanelt(termekSor, allapot.ar));
                cimkeSor.Children.Add(gombok);
                allapot.termekPanel.Children.Add(cimkeSor);

                allapot.hiba.Margin = new Thickness(2, 8, 2, 0);
                allapot.termekPanel.Children.Add(allapot.hiba);
                Grid.SetRow(allapot.termekPanel, 1);
                // The product panel fills row 1 across every column, under the aligned price box
                // in row 0.
                Grid.SetColumnSpan(allapot.termekPanel, szerkeszto.ColumnDefinitions.Count);
                szerkeszto.Children.Add(allapot.termekPanel);
                allapot.termekPanel.LayoutUpdated += allapot.TermekPanelElrendezesValtozott;

                // Close, Cancel and Escape all go through Bezar, so draft cleanup and the
                // worksheet-draft check apply the same way.
                allapot.bezarGomb.Click += (_, _) => Bezar();
                allapot.megse.Click += (_, _) => Bezar();
                allapot.ment.Click += allapot.MentesKattintas;
                szerkeszto.PreviewKeyDown += (_, args) =>
                {
                    if (args.Key == Key.Escape)
                    {
                        Bezar();
                        args.Handled = true;
                    }
                };

                racs.ScrollIntoView(allapot.tetel);
                racs.SetDetailsVisibilityForItem(allapot.tetel, Visibility.Visible);
                racs.UpdateLayout();
                // The row container exists only after UpdateLayout; if it is missing,
                // Racs_LoadingRowDetails or HelyezSzerkesztot place the editor later.
                if (racs.ItemContainerGenerator.ContainerFromItem(allapot.tetel) is DataGridRow sor)
                {
                    aktivHely = KeresBevetelezesSorReszletHelyet(sor);
                    if (aktivHely != null)
                        aktivHely.Content = szerkeszto;
                }

                // When restoring, focus is left where it is.
                if (!visszaallitas)
                {
                    allapot.ar.Focus();
                    allapot.ar.SelectAll();
                }

                DataGridGorgetes.MutatKibontottSort(racs, allapot.tetel);
            }

            internal void Racs_PreviewMouseDown(object sender, MouseButtonEventArgs e)
            {
                var cella = SorSzerkesztoAdorner.KeresKattintottAdatCellat(e.OriginalSource);
                // Only left clicks on a data cell bound to a receipt item are handled.
                if (e.ChangedButton != MouseButton.Left || cella?.DataContext is not BevetelezesTetelElem tetel)
                    return;

                // A click on this handler's own item is marked handled so the grid does not
                // process it further; clicks on other items still reach Megnyit, which may close
                // this editor.
                if (sorKezelo.Tetel == tetel)
                    e.Handled = true;
                Megnyit(tetel);
            }

            internal void Frissit(BevetelezesListaElem ujAdatok, BevetelezesTetelElem? ujCel)
            {
                // The handler takes its newly paired item; an unmodified editor whose item is gone
                // is closed.
                sorKezelo.Tetel = ujCel;
                if (ujCel == null && !sorKezelo.Modositott)
                    Bezar();

                // The target row counts only while an editor exists; with no editor the grid is
                // just rebound with no active row.
                var cel = szerkeszto == null ? null : ujCel;
                // Same data and same active item: the editor only needs placing again.
                if (bevetelezes == ujAdatok && aktivTetel == cel)
                {
                    HelyezSzerkesztot();
                    return;
                }

                // The selection is remembered by index and product so it can be restored after
                // rebinding.
                var kijelolt = racs.SelectedItem as BevetelezesTetelElem;
                var kijeloltIndex = bevetelezes.Tetelek.IndexOf(kijelolt!);

                if (aktivHely != null)
                    aktivHely.Content = null;
                aktivHely = null;
                if (aktivTetel != null)
                    racs.SetDetailsVisibilityForItem(aktivTetel, Visibility.Collapsed);

                // A modified editor whose item vanished moves into a floating card with the
                // product name; it is built only once, while the host is empty.
                if (szerkesztettTetel != null && cel == null && szerkeszto != null)
                {
                    if (kulonSzerkeszto.Content == null)
                    {
                        var kartyaTartalom = new StackPanel();
                        kartyaTartalom.Children.Add(new TextBlock { Text = "Termék: " + szerkesztettTetel.TermekNev });
                        kartyaTartalom.Children.Add(szerkeszto);
                        var kartya = LetrehozLebegoKartyat(new Thickness(8));
                        kartya.Child = kartyaTartalom;
                        kulonSzerkeszto.Content = kartya;
                    }
                }
                else if (kulonSzerkeszto.Content is Border { Child: StackPanel regiTartalom })
                {
                    regiTartalom.Children.Clear();
                    kulonSzerkeszto.Content = null;
                }

                aktivTetel = cel;
                bevetelezes = ujAdatok;
                racs.ItemsSource = ujAdatok.Tetelek;
                // The same index is selected again if it holds the same product; otherwise the
                // first item with that product is selected, or none.
                racs.SelectedItem = kijeloltIndex >= 0 && kijeloltIndex < ujAdatok.Tetelek.Count && ujAdatok.Tetelek[kijeloltIndex].TermekId == kijelolt!.TermekId
                    ? ujAdatok.Tetelek[kijeloltIndex]
                    : ujAdatok.Tetelek.FirstOrDefault(t => t.TermekId == kijelolt?.TermekId);

                if (aktivTetel != null)
                    racs.SetDetailsVisibilityForItem(aktivTetel, Visibility.Visible);
                HelyezSzerkesztot();
            }
        }
    }
}
