/*
 * Builds the delivery-note list page of the worksheet manager, a read-only details page for notes
 * marked Lezart, and a helper that flashes every visible control tied to a colour group. The list
 * page has a header with open/closed toggle buttons, a filter row where a column is picked and a
 * prefix typed, a DataGrid, and action buttons. The buttons only raise request events for viewing,
 * merging, undoing a merge or splitting. Filtering reads three shared fields:
 * szallitolevelZartListaAktiv, szallitolevelListaSzuroSzoveg and szallitolevelListaSzuroOszlop.
 * Every handler writes those fields first and then re-runs SzurtSzallitolevelListaElemek, so the
 * filter survives when the page is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LELTAR.Shared;

namespace LELTAR_WPF;

public partial class MunkalapKezelo
{
    /// <summary>
    /// Each call creates new controls and handlers from scratch. The open/closed toggle calls it
    /// again to swap the whole page, and the current filter is restored from the shared fields.
    /// </summary>
    private Grid LetrehozSzallitolevelekListaOldalt()
    {
        var gyoker = LetrehozNegysorosOldalGyoker();
        // Row 1 holds the filter panel, and Auto height keeps that row only as tall as its
        // content.
        gyoker.RowDefinitions[1].Height = GridLength.Auto;

        var fejlec = LetrehozSzallitolevelListaFejlecPanelt();
        var szuroSor = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, EladasMuveletGombKoz)
        };

        szuroSor.Children.Add(new TextBlock
        {
            Text = "Szűrés oszlopa:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });

        // These strings must match the cases in SzallitolevelListaSzuroErtek. SelectedItem is
        // restored from the stored column so a rebuilt page keeps the earlier choice.
        var oszlopValaszto = new ComboBox
        {
            MinWidth = 150,
            ItemsSource = new[] { "Állapot", "Bizonylatszám", "Azonosító", "Partner", "Létrehozva", "Tételek", "Bruttó összeg" },
            SelectedItem = szallitolevelListaSzuroOszlop
        };
        szuroSor.Children.Add(oszlopValaszto);

        szuroSor.Children.Add(new TextBlock
        {
            Text = "Szűrés:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 8, 0)
        });

        var szuroMezo = new TextBox
        {
            MinWidth = 240,
            MinHeight = 28,
            Text = szallitolevelListaSzuroSzoveg,
            Tag = "SzallitolevelListaSzuro"
        };
        szuroSor.Children.Add(szuroMezo);

        var szuroPanel = new Border
        {
            Padding = new Thickness(EladasMuveletGombKoz, 8, EladasMuveletGombKoz, 8),
            Margin = new Thickness(0, 0, 0, EladasMuveletGombKoz),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = szuroSor
        };
        // The Border now provides the padding and the bottom gap, so the StackPanel's own bottom
        // margin is cleared to avoid a doubled space.
        szuroSor.Margin = new Thickness(0);
        KotiPanelSzinCsoporthoz(szuroPanel);

        // The first rows already reflect the stored open/closed flag and filter text.
        var szallitolevelek = SzurtSzallitolevelListaElemek();
        var listaRacs = LetrehozAlapAdatRacs(szallitolevelek, true, "munkalap:szallitolevel:lista");
        // Extended selection lets Ctrl+click pick several rows, which the merge button needs.
        listaRacs.SelectionMode = DataGridSelectionMode.Extended;
        listaRacs.HorizontalAlignment = HorizontalAlignment.Left;
        listaRacs.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        listaRacs.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        // A MaxWidth az aktuális tartalmi terület szélességére szorítja a rácsot;
        // minden betöltéssel és méretváltozással frissül.
        gyoker.Loaded += (sender, e) =>
        {
            // ActualWidth is still 0 before layout, and setting MaxWidth to 0 would collapse the
            // grid.
            if (gyoker.ActualWidth > 0)
            {
                listaRacs.MaxWidth = gyoker.ActualWidth;
            }

            // Focus moves to the filter box only if this page is still the host's content, since a
            // newer rebuild may already have replaced it.
            if (szuroMezo.IsVisible && ReferenceEquals(aktivMunkalapHost.Content, gyoker))
            {
                TablaKeresesKezelo.FokuszalKeresore(szuroMezo);
            }
        };

        gyoker.SizeChanged += (sender, e) =>
        {
            if (e.NewSize.Width > 0)
            {
                listaRacs.MaxWidth = e.NewSize.Width;
            }
        };

        listaRacs.MouseDoubleClick += SzallitolevelListaRacs_MouseDoubleClick;

        // The text is stored before re-querying because SzurtSzallitolevelListaElemek reads the
        // field, not the TextBox.
        szuroMezo.TextChanged += (sender, e) =>
        {
            szallitolevelListaSzuroSzoveg = szuroMezo.Text ?? "";
            listaRacs.ItemsSource = SzurtSzallitolevelListaElemek();
        };

        oszlopValaszto.SelectionChanged += (sender, e) =>
        {
            // A null selection falls back to "Partner", which SzallitolevelListaSzuroErtek handles
            // in its default branch.
            szallitolevelListaSzuroOszlop = oszlopValaszto.SelectedItem?.ToString() ?? "Partner";
            listaRacs.ItemsSource = SzurtSzallitolevelListaElemek();
        };

        listaRacs.Columns.Add(LetrehozSzovegOszlop("Állapot", nameof(SzallitolevelListaElem.Allapot)));
        listaRacs.Columns.Add(LetrehozSzovegOszlop("Bizonylatszám", nameof(SzallitolevelListaElem.Bizonylatszam)));
        listaRacs.Columns.Add(LetrehozSzovegOszlop("Azonosító", nameof(SzallitolevelListaElem.SzallitolevelId)));
        listaRacs.Columns.Add(LetrehozSzovegOszlop("Partner", nameof(SzallitolevelListaElem.PartnerNev)));
        // The ':'-separated pattern is the same one the filter uses, so a prefix typed from the
        // visible text, such as the year and month part, matches.
        listaRacs.Columns.Add(LetrehozSzovegOszlop("Létrehozva", nameof(SzallitolevelListaElem.Letrehozva), DataGridLength.Auto, "{0:yyyy':'MM':'dd HH':'mm}"));
        listaRacs.Columns.Add(LetrehozSzovegOszlop("Tételek", nameof(SzallitolevelListaElem.Tetelszam)));
        // With '#' and 28 optional decimals, trailing zeros are dropped. For example, 1234.50
        // appears as 1,234.5 Ft under a culture that groups with commas.
        listaRacs.Columns.Add(LetrehozSzovegOszlop("Bruttó összeg", nameof(SzallitolevelListaElem.BruttoOsszeg), DataGridLength.Auto, "{0:#,0.############################} Ft"));

        // All four buttons start disabled and are enabled only by the grid's SelectionChanged
        // handler.
        var megtekintesGomb = LetrehozMuveletGomb("Megtekintés / nyomtatás");
        megtekintesGomb.IsEnabled = false;
        var osszevonasGomb = LetrehozMuveletGomb("Kijelöltek összevonása");
        osszevonasGomb.IsEnabled = false;
        var visszavonasGomb = LetrehozMuveletGomb("Összevonás visszavonása");
        visszavonasGomb.IsEnabled = false;
        var szetvalasztasGomb = LetrehozMuveletGomb("Szétválasztás");
        szetvalasztasGomb.IsEnabled = false;

        listaRacs.SelectionChanged += (sender, e) =>
        {
            // Viewing needs exactly one selected row, whatever its state.
            megtekintesGomb.IsEnabled = listaRacs.SelectedItems.Count == 1;
            var egyetlenKijeloles = listaRacs.SelectedItems.Count == 1
                ? listaRacs.SelectedItem as SzallitolevelListaElem : null;
            szetvalasztasGomb.IsEnabled = egyetlenKijeloles != null && !egyetlenKijeloles.Lezart;
            // The ! is sound because the && only reads egyetlenKijeloles when the split button was
            // enabled, which requires it to be non-null and not Lezart.
            visszavonasGomb.IsEnabled = szetvalasztasGomb.IsEnabled && egyetlenKijeloles!.VanOsszevonasiElozmeny;
            // Whether the multi-row selection can be merged is left entirely to
            // SzallitolevelListaKezelo.
            osszevonasGomb.IsEnabled = SzallitolevelListaKezelo.OsszevonhatoKijeloles(listaRacs.SelectedItems.OfType<SzallitolevelListaElem>());
        };

        megtekintesGomb.Click += (sender, e) =>
        {
            if (listaRacs.SelectedItem is SzallitolevelListaElem szallitolevel)
            {
                TaroltSzallitolevelMegjeleniteseKerve?.Invoke(szallitolevel.SzallitolevelId);
            }
        };

        osszevonasGomb.Click += (sender, e) =>
        {
            var kijeloltLevelek = listaRacs.SelectedItems.OfType<SzallitolevelListaElem>().ToList();
            // The rule is checked again at click time instead of relying on the button's enabled
            // state.
            if (!SzallitolevelListaKezelo.OsszevonhatoKijeloles(kijeloltLevelek))
            {
                return;
            }

            // Ids are made distinct and sorted in ascending order. For example, a selection of 7,
            // 3, 7 sends [3, 7].
            var azonositok = kijeloltLevelek.Select(elem => elem.SzallitolevelId).Distinct().OrderBy(id => id).ToList();
            SzallitolevelekOsszevonasaKerve?.Invoke(azonositok);
        };

        visszavonasGomb.Click += (sender, e) =>
        {
            // These guards repeat the enable logic, so the event can never be raised for more than
            // one row.
            if (listaRacs.SelectedItems.Count != 1 || listaRacs.SelectedItem is not SzallitolevelListaElem szallitolevel)
            {
                return;
            }

            // Undo is requested only for a note that is not Lezart and has a merge history, the
            // same condition that enables the button.
            if (!szallitolevel.Lezart && szallitolevel.VanOsszevonasiElozmeny)
            {
                SzallitolevelOsszevonasVisszavonasaKerve?.Invoke(szallitolevel.SzallitolevelId);
            }
        };

        szetvalasztasGomb.Click += (sender, e) =>
        {
            if (listaRacs.SelectedItems.Count != 1 || listaRacs.SelectedItem is not SzallitolevelListaElem szallitolevel)
            {
                return;
            }

            if (!szallitolevel.Lezart)
            {
                SzallitolevelSzetvalasztasaKerve?.Invoke(szallitolevel.SzallitolevelId);
            }
        };

        var muveletSor = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        muveletSor.Children.Add(megtekintesGomb);
        muveletSor.Children.Add(osszevonasGomb);
        muveletSor.Children.Add(visszavonasGomb);
        muveletSor.Children.Add(szetvalasztasGomb);

        // These are rows 0–3 of the four-row root from LetrehozNegysorosOldalGyoker, listed from
        // top to bottom.
        Grid.SetRow(fejlec, 0);
        Grid.SetRow(szuroPanel, 1);
        Grid.SetRow(listaRacs, 2);
        Grid.SetRow(muveletSor, 3);

        gyoker.Children.Add(fejlec);
        gyoker.Children.Add(szuroPanel);
        gyoker.Children.Add(listaRacs);
        gyoker.Children.Add(muveletSor);

        return gyoker;
    }

    /// <summary>
    /// Rows are first split by Lezart according to the open/closed flag. The chosen column's text
    /// must then start with the trimmed filter, compared without case using the current culture. A
    /// blank filter returns the whole open or closed subset.
    /// </summary>
    private List<SzallitolevelListaElem> SzurtSzallitolevelListaElemek()
    {
        var statuszSzerintiSzallitolevelek = szallitolevelZartListaAktiv
            ? szallitolevelListaElemek.Where(elem => elem.Lezart)
            : szallitolevelListaElemek.Where(elem => !elem.Lezart);

        var keresoKezdet = (szallitolevelListaSzuroSzoveg ?? "").Trim();
        if (keresoKezdet.Length == 0)
        {
            return statuszSzerintiSzallitolevelek.ToList();
        }

        if (szallitolevelListaSzuroOszlop == "Partner")
        {
            // The typed partner text goes through the same PartnerNevKeresesiErteke normalisation
            // as the names do, so both sides are compared in the same form.
            keresoKezdet = TablaKeresesKezelo.PartnerNevKeresesiErteke(keresoKezdet);
            if (keresoKezdet.Length == 0)
            {
                // If normalising leaves nothing, no rows match, rather than all of them.
                return new List<SzallitolevelListaElem>();
            }
        }

        // This is a prefix match. For example, "12" matches Azonosító 12 and 120 but not 312.
        return statuszSzerintiSzallitolevelek
            .Where(elem => SzallitolevelListaSzuroErtek(elem).StartsWith(keresoKezdet, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// "Partner" and any unknown column name fall to the default branch. Bruttó összeg is built
    /// with PenzugyiErtekKezelo plus " Ft", not with the grid's StringFormat, so the typed prefix
    /// must follow that helper's output.
    /// </summary>
    private string SzallitolevelListaSzuroErtek(SzallitolevelListaElem elem) => szallitolevelListaSzuroOszlop switch
    {
        "Állapot" => elem.Allapot ?? "",
        "Bizonylatszám" => elem.Bizonylatszam ?? "",
        "Azonosító" => elem.SzallitolevelId.ToString(CultureInfo.CurrentCulture),
        "Létrehozva" => elem.Letrehozva.ToString("yyyy:MM:dd HH:mm", CultureInfo.CurrentCulture),
        "Tételek" => elem.Tetelszam.ToString(CultureInfo.CurrentCulture),
        "Bruttó összeg" => LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(elem.BruttoOsszeg) + " Ft",
        _ => TablaKeresesKezelo.PartnerNevKeresesiErteke(elem.PartnerNev)
    };

    private Border LetrehozSzallitolevelListaFejlecPanelt()
    {
        var fejlec = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var cim = new TextBlock { Text = "SZÁLLÍTÓLEVELEK" };
        KotiSzovegSzinCsoporthoz(cim, "Cim");
        fejlec.Children.Add(cim);

        var sav = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // The button matching the stored flag is checked. Clicking either one rebuilds the page
        // instead of toggling the other button, so the new buttons always show the correct state.
        var nyitottGomb = LetrehozSzallitolevelListaValasztoGomb("Nyitott", !szallitolevelZartListaAktiv);
        nyitottGomb.Margin = new Thickness(0, 0, 8, 0);
        var zartGomb = LetrehozSzallitolevelListaValasztoGomb("Zártak", szallitolevelZartListaAktiv);

        nyitottGomb.Click += (sender, e) =>
        {
            szallitolevelZartListaAktiv = false;
            // The flag is set before rebuilding because the new page reads it both for the toggle
            // states and for filtering. The grid's row selection is not carried over.
            aktivMunkalapHost.Content = LetrehozSzallitolevelekListaOldalt();
        };

        zartGomb.Click += (sender, e) =>
        {
            szallitolevelZartListaAktiv = true;
            aktivMunkalapHost.Content = LetrehozSzallitolevelekListaOldalt();
        };

        sav.Children.Add(nyitottGomb);
        sav.Children.Add(zartGomb);
        sav.Children.Add(new TextBlock
        {
            Text = "Nyitott: szerkeszthető. Zárt: csak megtekinthető. " +
                   "Összevonáshoz Ctrl+kattintással jelölj ki legalább két félretett sort.",
            Margin = new Thickness(14, 8, 0, 8),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 940
        });

        fejlec.Children.Add(sav);

        var keret = new Border
        {
            Padding = new Thickness(15, EladasMuveletGombKoz, 15, EladasMuveletGombKoz),
            Margin = new Thickness(0, 0, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = fejlec
        };

        KotiPanelSzinCsoporthoz(keret);
        return keret;
    }

    private ToggleButton LetrehozSzallitolevelListaValasztoGomb(string felirat, bool kivalasztott)
    {
        return new ToggleButton
        {
            Content = felirat,
            IsChecked = kivalasztott,
            Style = UiStilusEroforrasKezelo.Kotelezo("SzallitolevelListaValasztoGombStilus")
        };
    }

    /// <summary>
    /// A double-click on a Lezart note only asks for it to be shown. An open note is sent to
    /// KerSzallitolevelMegnyitast together with the value from
    /// KeszitSzallitolevelListaVisszateresiCelt.
    /// </summary>
    private void SzallitolevelListaRacs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A sender that isn't a DataGrid, or no selected list item, ends the handler without doing
        // anything.
        if ((sender as DataGrid)?.SelectedItem is not SzallitolevelListaElem szallitolevel)
        {
            return;
        }

        if (szallitolevel.Lezart)
        {
            TaroltSzallitolevelMegjeleniteseKerve?.Invoke(szallitolevel.SzallitolevelId);
            return;
        }

        KerSzallitolevelMegnyitast(szallitolevel.SzallitolevelId, KeszitSzallitolevelListaVisszateresiCelt());
    }

    /// <summary>
    /// Replaces the host content with a four-row page: a title, the partner, the item grid and a
    /// back button that calls MutatSzallitolevelekListat.
    /// </summary>
    private void MutatLezartSzallitolevelReszleteket(SzallitolevelListaElem szallitolevel)
    {
        var gyoker = LetrehozNegysorosOldalGyoker();
        // A blank or whitespace Bizonylatszam falls back to the id. For example, id 42 gives
        // "LEZÁRT SZÁLLÍTÓLEVÉL #42".
        var cim = LetrehozOldalCim($"LEZÁRT SZÁLLÍTÓLEVÉL {(string.IsNullOrWhiteSpace(szallitolevel.Bizonylatszam) ? "#" + szallitolevel.SzallitolevelId : szallitolevel.Bizonylatszam)}");
        var partnerSav = LetrehozInformaciosSav($"Partner: {szallitolevel.PartnerNev}");
        var tetelRacs = LetrehozSzallitolevelTetelRacs(szallitolevel.Tetelek);

        var visszaGomb = LetrehozMuveletGomb("Vissza a szállítólevelekhez");
        visszaGomb.Click += (sender, e) => MutatSzallitolevelekListat();

        Grid.SetRow(cim, 0);
        Grid.SetRow(partnerSav, 1);
        Grid.SetRow(tetelRacs, 2);
        Grid.SetRow(visszaGomb, 3);

        gyoker.Children.Add(cim);
        gyoker.Children.Add(partnerSav);
        gyoker.Children.Add(tetelRacs);
        gyoker.Children.Add(visszaGomb);

        aktivMunkalapHost.Content = gyoker;
    }

    private DataGrid LetrehozSzallitolevelTetelRacs(IEnumerable<SzallitolevelTetelElem>? tetelek)
    {
        // A null item sequence produces an empty grid instead of failing.
        List<SzallitolevelTetelElem> tetelLista = tetelek?.ToList() ?? [];
        var racs = LetrehozAlapAdatRacs(tetelLista, true, "munkalap:szallitolevel:reszletek");
        racs.Columns.Add(LetrehozSzovegOszlop("Termék ID", nameof(SzallitolevelTetelElem.TermekId), 90));
        racs.Columns.Add(LetrehozSzovegOszlop("Termék", nameof(SzallitolevelTetelElem.TermekNev)));
        racs.Columns.Add(LetrehozSzovegOszlop("Mennyiség", nameof(SzallitolevelTetelElem.Mennyiseg), 100, "{0:0.############################}"));
        racs.Columns.Add(LetrehozSzovegOszlop("ME", nameof(SzallitolevelTetelElem.Me), 70));
        racs.Columns.Add(LetrehozSzovegOszlop("ÁFA", nameof(SzallitolevelTetelElem.AfaFelirat), 80));
        racs.Columns.Add(LetrehozSzovegOszlop("Nettó egységár", nameof(SzallitolevelTetelElem.NettoEgysegar), 125, "{0:#,0.############################} Ft"));
        racs.Columns.Add(LetrehozSzovegOszlop("Bruttó egységár", nameof(SzallitolevelTetelElem.BruttoEgysegar), 130, "{0:#,0.############################} Ft"));
        racs.Columns.Add(LetrehozSzovegOszlop("Bruttó érték", nameof(SzallitolevelTetelElem.BruttoErtek), 125, "{0:#,0.############################} Ft"));
        return racs;
    }

    /// <summary>
    /// The clicked card's DataContext must be a UiSzinCsoportBeallitas. Its Kulcs selects which
    /// controls flash.
    /// </summary>
    private void UiSzinCsoportKartya_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement elem ||
            elem.DataContext is not UiSzinCsoportBeallitas csoport)
        {
            return;
        }

        VillantVezerlokAtCsoporthoz(csoport.Kulcs);
    }

    private void VillantVezerlokAtCsoporthoz(string csoportKulcs)
    {
        // Nothing flashes for a blank key or while stilusFedvenyReteg is null.
        if (string.IsNullOrWhiteSpace(csoportKulcs) || stilusFedvenyReteg == null)
        {
            return;
        }

        // Inside a MainWindow the search starts at its LathatoStilusVizsgalatiGyoker, and
        // otherwise at this control.
        DependencyObject keresettGyoker = Window.GetWindow(this) is MainWindow foablak
            ? foablak.LathatoStilusVizsgalatiGyoker
            : this;

        var talalatok = new List<FrameworkElement>();
        GyujtElemeketCsoporthoz(keresettGyoker, csoportKulcs, talalatok);

        // Popup content has its own visual tree, so each open popup's panel is searched separately
        // and its matches are added to the same list.
        if (stilusSzerkesztoPopup?.IsOpen == true)
        {
            GyujtElemeketCsoporthoz(stilusSzerkesztoPanel, csoportKulcs, talalatok);
        }
        if (argbSzinValasztoPopup?.IsOpen == true)
        {
            GyujtElemeketCsoporthoz(argbSzinValasztoPanel, csoportKulcs, talalatok);
        }

        foreach (FrameworkElement elem in talalatok)
        {
            VillantEgyElemet(elem);
        }
    }

    /// <summary>
    /// Depth-first walk of the visual tree. An invisible FrameworkElement stops the descent into
    /// its whole subtree. Nodes that aren't FrameworkElements are never matched but are still
    /// descended into.
    /// </summary>
    private void GyujtElemeketCsoporthoz(
        DependencyObject elem,
        string csoportKulcs,
        List<FrameworkElement> talalatok)
    {
        if (elem == null)
        {
            return;
        }

        if (elem is FrameworkElement frameworkElem)
        {
            // A rejtett munkalap-tartalom nem látszik a felületen, ilyenkor nem villogtatjuk.
            if (!frameworkElem.IsVisible)
            {
                return;
            }

            // An element matches when any of its analysed brush properties is tied to this group
            // key.
            if (ElemezUiSzinBekotest(frameworkElem).Kapcsolatok.ContainsKey(csoportKulcs))
            {
                talalatok.Add(frameworkElem);
            }
        }

        int gyerekek = VisualTreeHelper.GetChildrenCount(elem);
        for (int i = 0; i < gyerekek; i++)
        {
            GyujtElemeketCsoporthoz(VisualTreeHelper.GetChild(elem, i), csoportKulcs, talalatok);
        }
    }

    private void VillantEgyElemet(FrameworkElement elem)
    {
        // Elements with no laid-out size or that are hidden can't show a flash, so they are
        // skipped.
        if (elem == null || !elem.IsVisible || elem.ActualWidth <= 0 || elem.ActualHeight <= 0)
        {
            return;
        }

        // No adorner layer above the element means there is nowhere to draw the overlay.
        var reteg = AdornerLayer.GetAdornerLayer(elem);
        if (reteg == null)
        {
            return;
        }

        var villano = new VillanoAdorner(elem);
        reteg.Add(villano);

        // Három villanás fekete és fehér között; a végén az adorner lekerül a rétegről.
        var animacio = new ColorAnimationUsingKeyFrames();
        for (int i = 0; i < 3; i++)
        {
            // The value is in milliseconds. The key frames are black at 0, 300 and 600 ms and
            // white at 150, 450 and 750 ms, so the animation ends on white at 750 ms.
            int perc = i * 300;
            animacio.KeyFrames.Add(new DiscreteColorKeyFrame(
                Colors.Black,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(perc))));
            animacio.KeyFrames.Add(new DiscreteColorKeyFrame(
                Colors.White,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(perc + 150))));
        }

        // Removing the adorner on Completed keeps the overlay from staying on the element after
        // the flash.
        animacio.Completed += (sender, e) => reteg.Remove(villano);

        // The animation runs on the adorner's own brush, so the element's own brushes are never
        // changed.
        villano.Ecset.BeginAnimation(SolidColorBrush.ColorProperty, animacio);
    }

    /// <summary>
    /// Az elem egy ecsettulajdonságát a felületszín-csoportjához köti az elemzésben, ha az elem
    /// csoporthoz kötött és a tulajdonság értéke nem az alapértelmezett.
    /// </summary>
    private static void HozzaadEcsetBekotest(UiSzinBekotesElemzes eredmeny, DependencyObject elem,
        DependencyProperty tulajdonsag, Brush? ecset, string tulajdonsagNev)
    {
        if (ecset == null)
        {
            return;
        }

        // The group key is read from the UiSzinBekotes attached value on the element itself.
        string? csoportKulcs = UiSzinBekotes.GetCsoportKulcs(elem);
        // BaseValueSource.Default means no local value, style, template or binding set the
        // property. An untouched default brush therefore does not count as bound to the group.
        if (string.IsNullOrWhiteSpace(csoportKulcs)
            || DependencyPropertyHelper.GetValueSource(elem, tulajdonsag).BaseValueSource == BaseValueSource.Default)
        {
            return;
        }

        eredmeny.Hozzaad(csoportKulcs, tulajdonsagNev);
    }

    /// <summary>
    /// Each element type reports only its own brush properties under Hungarian labels. An element
    /// of any other type yields an empty analysis and never matches a group.
    /// </summary>
    private UiSzinBekotesElemzes ElemezUiSzinBekotest(FrameworkElement elem)
    {
        var eredmeny = new UiSzinBekotesElemzes();

        switch (elem)
        {
            case Control control:
                HozzaadEcsetBekotest(eredmeny, control, Control.BackgroundProperty, control.Background, "háttér");
                HozzaadEcsetBekotest(eredmeny, control, Control.ForegroundProperty, control.Foreground, "szöveg");
                HozzaadEcsetBekotest(eredmeny, control, Control.BorderBrushProperty, control.BorderBrush, "keret");
                break;
            case TextBlock textBlock:
                HozzaadEcsetBekotest(eredmeny, textBlock, TextBlock.ForegroundProperty, textBlock.Foreground, "szöveg");
                break;
            case Border border:
                HozzaadEcsetBekotest(eredmeny, border, Border.BackgroundProperty, border.Background, "háttér");
                HozzaadEcsetBekotest(eredmeny, border, Border.BorderBrushProperty, border.BorderBrush, "keret");
                break;
            case Panel panel:
                HozzaadEcsetBekotest(eredmeny, panel, Panel.BackgroundProperty, panel.Background, "háttér");
                break;
            case System.Windows.Shapes.Shape shape:
                HozzaadEcsetBekotest(eredmeny, shape, System.Windows.Shapes.Shape.FillProperty, shape.Fill, "kitöltés");
                HozzaadEcsetBekotest(eredmeny, shape, System.Windows.Shapes.Shape.StrokeProperty, shape.Stroke, "körvonal");
                break;
        }

        return eredmeny;
    }
}
