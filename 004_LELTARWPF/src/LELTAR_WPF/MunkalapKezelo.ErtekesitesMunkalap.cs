/*
 * Builds the WPF surface of a sales worksheet and keeps a few parts of it refreshable afterwards.
 * LetrehozEladasMunkalapot assembles a header card, the item grid with its stock columns, a row of
 * action buttons and a right-hand closing area. Which buttons and which closing area appear
 * depends on the document type and on whether a delivery-note id is already stored. Labels and
 * delegates created during the build are kept in fields of the partial class, such as the
 * delivery-note sum labels, the direct-sale payable labels and frissitAktivPartnerFejlec. The
 * Frissit… methods later rewrite those controls in place and skip any that were never created.
 */
using LELTAR.Szamlazas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo
    {
        /// <summary>Az eladási sorhoz leltározó készletmezőt hoz létre; az állapot változásakor frissíti.</summary>
        private EladasKeszletSorVezerlo? LetrehozEladasKeszletSorVezerlot(
            MunkalapAllapot munkalap,
            DataRow eladasSor,
            DataGrid racs)
        {
            // A mező a tranzakció utáni készletet mutatja; a beírt számolt készletet Enterre vagy
            // fókuszvesztéskor készletkorrekcióként rögzíti, Esc elveti a bevitelt.
            Grid gyoker = new() { DataContext = eladasSor };
            // The field carries its row as DataContext, and its Tag identifies it as the sale
            // stock quantity input.
            TextBox mezo = new()
            {
                Tag = "EladasKeszlet.Mennyiseg",
                DataContext = eladasSor,
                ToolTip = "Megszámolt készlet az eladás után. Üresen nincs leltározás."
            };
            // Uses a resource reference rather than a fixed Style, so the style is looked up
            // through the element's resource chain and follows later changes to that resource.
            mezo.SetResourceReference(StyleProperty, "EladasKeszletMennyisegStilus");
            // Font size and family are bound to the grid, so the field matches the grid's cells
            // and follows later font changes on the grid.
            mezo.SetBinding(FontSizeProperty, new Binding("FontSize") { Source = racs });
            mezo.SetBinding(FontFamilyProperty, new Binding("FontFamily") { Source = racs });
            // The TextBox has no visible label of its own, so the automation name gives it one for
            // UI automation clients.
            AutomationProperties.SetName(mezo, "Marad – leltározás");
            BeviteliKorlatKezelo.Korlatoz(mezo, BeviteliMezoosztaly.ValosSzam);
            gyoker.Children.Add(mezo);
            // One context object holds the handler code together with the worksheet, the row and
            // the field, so all three event handlers act on the same row.
            var kornyezet = new EladasKeszletMezoKornyezet { kezelo = this, munkalap = munkalap, eladasSor = eladasSor, mezo = mezo };
            mezo.TextChanged += kornyezet.Mezo_TextChanged;
            mezo.LostKeyboardFocus += kornyezet.Mezo_LostKeyboardFocus;
            mezo.KeyDown += kornyezet.Mezo_KeyDown;
            // The field is filled once before returning, so it shows the current value before any
            // state change triggers a refresh.
            kornyezet.FrissitMezot();

            // This body never returns null. The caller gets the root to place in the layout, the
            // field itself, and FrissitMezot as Frissit for refreshing the field from the row
            // later.
            return new EladasKeszletSorVezerlo
            {
                Gyoker = gyoker,
                Mezo = mezo,
                Frissit = kornyezet.FrissitMezot
            };
        }

        /// <summary>A vizuális fában rekurzívan megkeresi az adott típusú gyermekelemeket.</summary>
        private static IEnumerable<T> EladasKeszletGyermekek<T>(DependencyObject gyoker) where T : DependencyObject
        {
            // Walks the tree depth first and yields each match before its own descendants. For
            // example, with root → Border → TextBox A and root → TextBox B, it yields A and then
            // B. Results are produced lazily while the caller enumerates.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(gyoker); i++)
            {
                DependencyObject gyermek = VisualTreeHelper.GetChild(gyoker, i);
                if (gyermek is T talalat)
                {
                    yield return talalat;
                }

                foreach (T? rekurziv in EladasKeszletGyermekek<T>(gyermek))
                {
                    yield return rekurziv;
                }
            }
        }

        /// <summary>Létrehozza az Eladás munkalap felületét, műveleti gombjait és lezárási területét.</summary>
        private Grid LetrehozEladasMunkalapot(MunkalapAllapot munkalap, FrameworkElement? tetelSzerkesztoPanel = null)
        {
            // The root grid receives the header card in row 0, the item and closing area in row 2,
            // and the button row in row 3.
            Grid eladasiGyoker = LetrehozMunkalapSzerkesztoGyoker();

            // The two flags differ: a stored delivery-note id alone reserves delivery-note
            // editing, while the closing branch also needs the Szállítólevél type. For example, a
            // Számla with a stored id sets the first flag and clears the second. That gives a
            // danger-styled delete button and the delete-delivery-note button, but no
            // Elvetés/Bezárás button and the new-sale closing selector.
            EladasiMunkalapAdatok? eladasiAdatok = munkalap.EladasiAdatok;
            bool szallitolevelSzerkesztesVanFenntartva = eladasiAdatok?.SzallitolevelId != null;
            bool szallitolevelBizonylatLezarasNyitva = munkalap.EladasiBizonylatTipus == "Szállítólevél"
                && munkalap.EladasiAdatok?.SzallitolevelId != null;
            // The header card holds all the top controls and has a minimum height of 104.
            Border elottAlkalmazottJelenikMeg = LetrehozLebegoMunkalapKartyat(munkalap, new Thickness(18, EladasMuveletGombKoz, 18, 12));
            elottAlkalmazottJelenikMeg.MinHeight = 104;

            // Two rows by four columns. Row 0 holds the title in column 0 and the partner button
            // in column 2, and row 1 holds the discount header in column 0. The notes panel fills
            // column 1 and the partner box fills column 3, each spanning both rows. The two star
            // columns split the spare width evenly, each at least TetelPanelSzelesseg.
            Grid felsoReszSzervezo = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
            felsoReszSzervezo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            felsoReszSzervezo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            felsoReszSzervezo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            felsoReszSzervezo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = TetelPanelSzelesseg });
            felsoReszSzervezo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            felsoReszSzervezo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = TetelPanelSzelesseg });

            // The title reads "Szállítólevél" only for that document type; every other type gets
            // "Eladás".
            TextBlock oldalCim = LetrehozOldalCim(munkalap.EladasiBizonylatTipus == "Szállítólevél" ? "Szállítólevél" : "Eladás", 0);
            oldalCim.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(oldalCim, 0);
            Grid.SetColumn(oldalCim, 0);
            felsoReszSzervezo.Children.Add(oldalCim);

            // Partner controls apply only to Számla and Szállítólevél. For other types they are
            // Hidden rather than Collapsed, so they keep their layout space and the header does
            // not reflow between types.
            bool partneradat = munkalap.EladasiBizonylatTipus == "Számla" || munkalap.EladasiBizonylatTipus == "Szállítólevél";
            // The partner is looked up once here. The resulting display data sets the button
            // caption and the box colour group.
            DataRow? partnerSor = KeresPartnert(munkalap.EladasiAdatok?.PartnerId);
            var partnerAdat = MunkalapUzletiLogika.KeszitPartnerMegjelenitesiAdatokat(partnerSor);
            Button partnerKeresGomb = new Button
            {
                Content = partnerAdat.KivalasztoGombSzoveg,
                MinHeight = 28,
                Margin = new Thickness(18, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = partneradat ? Visibility.Visible : Visibility.Hidden
            };
            // The click opens the partner search for this particular worksheet, which the lambda
            // captures.
            partnerKeresGomb.Click += (_, _) => MutatPartnerKeresot(munkalap);
            Grid.SetRow(partnerKeresGomb, 0);
            Grid.SetColumn(partnerKeresGomb, 2);
            felsoReszSzervezo.Children.Add(partnerKeresGomb);

            FrameworkElement kedvezmenyFejlecReszt = LetrehozKedvezmenyFejlecReszt(munkalap);
            kedvezmenyFejlecReszt.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetRow(kedvezmenyFejlecReszt, 1);
            Grid.SetColumn(kedvezmenyFejlecReszt, 0);
            felsoReszSzervezo.Children.Add(kedvezmenyFejlecReszt);

            Border partnerInformació = new()
            {
                MinWidth = TetelPanelSzelesseg,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(18, 0, 0, 0),
                Padding = new Thickness(12, 4, 12, 4),
                Visibility = partneradat ? Visibility.Visible : Visibility.Hidden
            };
            // The colour group is chosen once at build time: "Panel" with a partner,
            // "Figyelmeztetes" without one. The header refresh below only rebuilds the texts and
            // leaves this colour unchanged.
            KotiFeluletSzinCsoporthoz(partnerInformació, partnerAdat.VanPartner ? "Panel" : "Figyelmeztetes");
            StackPanel partnerSzovegek = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The local function captures this worksheet and this text panel. Storing it in
            // frissitAktivPartnerFejlec lets other code redraw the partner texts, and each build
            // overwrites the field, so it always points at the most recently built page.
            void FrissitPartnerFejlecet() => FrissitPartnerFejlecSzovegeket(munkalap, partnerSzovegek);
            FrissitPartnerFejlecet();
            frissitAktivPartnerFejlec = FrissitPartnerFejlecet;
            partnerInformació.Child = partnerSzovegek;
            Grid.SetColumn(partnerInformació, 3);
            Grid.SetRowSpan(partnerInformació, 2);
            felsoReszSzervezo.Children.Add(partnerInformació);
            // This instance is captured by the notes handler below, so notes are written into the
            // data object that existed when the page was built.
            EladasiMunkalapAdatok? fejlecAdatok = munkalap.EladasiAdatok;

            // Rows are the label, a 4-pixel gap and the notes field; the informational text can
            // add a 6-pixel gap and a fifth row. The panel is Hidden, not Collapsed, for types
            // other than Szállítólevél.
            Grid megjegyzesPanel = new()
            {
                MinWidth = TetelPanelSzelesseg,
                Margin = new Thickness(18, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = munkalap.EladasiBizonylatTipus == "Szállítólevél" ? Visibility.Visible : Visibility.Hidden
            };
            megjegyzesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            megjegyzesPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
            megjegyzesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The label sets no row, so it sits in row 0.
            megjegyzesPanel.Children.Add(LetrehozUrlapFelirat("Megjegyzés:"));
            // With MinLines and MaxLines both at 3, the field stays three lines tall and scrolls
            // vertically for longer notes, because horizontal scrolling is off and text wraps.
            TextBox megjegyzesMezo = new TextBox
            {
                Text = fejlecAdatok?.SzallitolevelMegjegyzes ?? "",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MinLines = 3,
                MaxLines = 3,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(megjegyzesMezo, 2);
            // Every text change is written back into the captured sales data. Only when this
            // worksheet is the active one is the delivery-note closing status set to NemMentett
            // and the closing buttons refreshed.
            megjegyzesMezo.TextChanged += (_, _) =>
            {
                if (fejlecAdatok != null)
                {
                    fejlecAdatok.SzallitolevelMegjegyzes = megjegyzesMezo.Text;
                }
                if (ReferenceEquals(munkalap, aktivMunkalap))
                {
                    munkalap.SzallitolevelLezarasiStatusz = MunkalapSzallitolevelLezarasStatusz.NemMentett;
                    FrissitLezarasiGombAllapot();
                }
            };
            // The closing buttons are refreshed again when focus leaves the notes field.
            megjegyzesMezo.LostKeyboardFocus += (_, _) => FrissitLezarasiGombAllapot();
            megjegyzesPanel.Children.Add(megjegyzesMezo);
            // This reads the worksheet's own SzallitolevelBizonylatLezarasNyitva property, not the
            // local flag computed above.
            if (munkalap.SzallitolevelBizonylatLezarasNyitva)
            {
                megjegyzesPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
                megjegyzesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock uiTetelTajekoztatas = new()
                {
                    Text = "Az új tételek a lezáráskor a fizetendő összeghez tartoznak.",
                    TextWrapping = TextWrapping.Wrap
                };
                // Row 4 is the Auto row added just above, after the 6-pixel gap row.
                Grid.SetRow(uiTetelTajekoztatas, 4);
                megjegyzesPanel.Children.Add(uiTetelTajekoztatas);
            }
            Grid.SetColumn(megjegyzesPanel, 1);
            Grid.SetRowSpan(megjegyzesPanel, 2);
            felsoReszSzervezo.Children.Add(megjegyzesPanel);
            elottAlkalmazottJelenikMeg.Child = felsoReszSzervezo;
            Grid.SetRow(elottAlkalmazottJelenikMeg, 0);
            eladasiGyoker.Children.Add(elottAlkalmazottJelenikMeg);

            // The stock columns are built on top of the item grid. alsoSavTartalma starts as those
            // columns, but both branches below replace it with the combined item-and-closing area.
            DataGrid racs = LetrehozEladasTetelRacs(munkalap);
            FrameworkElement ujKeszletOszlopok = LetrehozEladasKeszletOszlopokat(munkalap, racs);
            FrameworkElement alsoSavTartalma = ujKeszletOszlopok;
            // Both obstacle sizes are zero. Buttons marked with SetJobbraIgazitott are placed on
            // the right side of this panel.
            JobbFelsoAkadalytKeruloPanel alsoGombok = new()
            {
                JobbFelsoAkadalySzelesseg = 0,
                JobbFelsoAkadalyMagassag = 0,
                FuggolegesElemKoz = 6,
                Margin = new Thickness(0, EladasMuveletGombKoz, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            Button termekHozzaadasGomb = LetrehozEladasMuveletGomb("Termék hozzáadása", munkalap, () => MutatTermekKeresot(munkalap, false));
            // The variable is declared first so the lambda can capture it and reach the button
            // itself. The click can only run after the assignment finishes.
            Button kijeloltTetelTorleseGomb = null!;
            kijeloltTetelTorleseGomb = LetrehozEladasMuveletGomb("Kijelölt tétel törlése", munkalap, () =>
            {
                // Nothing happens without a selected row or when the business logic refuses the
                // deletion. After a deletion, the row-sum change is signalled, then the totals,
                // this button, the closing buttons and the stock panel are refreshed, in that
                // order.
                DataRow? kijeloltSor = KijeloltTetelSor(racs);
                if (kijeloltSor == null || !MunkalapUzletiLogika.TorolNyitottEladasTetelt(munkalap.EladasiAdatok, kijeloltSor))
                {
                    return;
                }
                JelezEladasSorOsszegValtozast();
                FrissitEladasOsszegFeliratokat();
                FrissitKijeloltTetelTorlesGombAllapotot(kijeloltTetelTorleseGomb, racs);
                FrissitLezarasiGombAllapot();
                frissitEladasKeszletPanelt?.Invoke();
            });
            // While a delivery note is held for editing, deleting an item uses the danger button
            // style.
            if (szallitolevelSzerkesztesVanFenntartva)
            {
                kijeloltTetelTorleseGomb.Style = UiStilusEroforrasKezelo.Kotelezo("UiVeszelyesGombSzinStilus");
            }
            // The delete button's state follows the grid selection. It is also set once here,
            // before any selection event fires.
            racs.SelectionChanged += (_, _) => FrissitKijeloltTetelTorlesGombAllapotot(kijeloltTetelTorleseGomb, racs);
            FrissitKijeloltTetelTorlesGombAllapotot(kijeloltTetelTorleseGomb, racs, true);
            HozzaadEladasMuveletGombot(alsoGombok, termekHozzaadasGomb);
            HozzaadEladasMuveletGombot(alsoGombok, kijeloltTetelTorleseGomb);
            // Delivery-note closing branch. The buttons are added in this order: Megtekintés /
            // nyomtatás (only without unsaved changes), Befizetés, then Félretesz, which is
            // created first but added last.
            if (szallitolevelBizonylatLezarasNyitva)
            {
                // This is evaluated once at build time, so the view/print button is present or
                // absent until the page is rebuilt.
                bool mentetlenSzallitolevelValtozasVan = MunkalapUzletiLogika.VanMentetlenSzallitolevelValtozas(munkalap.EladasiAdatok);
                Button felretesz = LetrehozEladasMuveletGomb("Félretesz", munkalap, () =>
                    SzallitolevelRogziteseKerve?.Invoke(munkalap.EladasiAdatok));
                felretesz.IsEnabled = true;
                if (szallitolevelBizonylatLezarasNyitva && !mentetlenSzallitolevelValtozasVan)
                {
                    // The stored delivery-note id is read with null-forgiving operators. It was
                    // non-null when this branch was entered. The button goes through
                    // TeteltIgenyloEladasMuveletGomb, and that button group is refreshed at the
                    // end of this method.
                    HozzaadEladasMuveletGombot(alsoGombok, TeteltIgenyloEladasMuveletGomb(LetrehozEladasMuveletGomb("Megtekintés / nyomtatás", munkalap, () =>
                        TaroltSzallitolevelMegjeleniteseKerve?.Invoke(munkalap.EladasiAdatok!.SzallitolevelId!.Value))));
                }
                if (szallitolevelBizonylatLezarasNyitva)
                {
                    HozzaadEladasMuveletGombot(alsoGombok, LetrehozEladasMuveletGomb("Befizetés", munkalap, () => SzallitolevelBefizeteseKerve?.Invoke(munkalap.EladasiAdatok)));
                }
                HozzaadEladasMuveletGombot(alsoGombok, felretesz);
                Border szallitolevelLezarasiJaratPanel = LetrehozJobbOldaliLezarasKeretet(munkalap);
                StackPanel szallitolevelLezarasiPanel = LetrehozJobbOldaliLezarasPanelt();
                // The sum frame and its four labels are kept in fields so that
                // FrissitSzallitolevelOsszegFeliratokat can update them later. The paid-difference
                // label starts Collapsed.
                szallitolevelOsszegKeret = new Border { Padding = new Thickness(EladasMuveletGombKoz, 8, EladasMuveletGombKoz, 8) };
                KotiFeluletSzinCsoporthoz(szallitolevelOsszegKeret, "Informacio");
                StackPanel osszegSzovegek = new();
                szallitolevelTeljesOsszegFelirat = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 5) };
                osszegSzovegek.Children.Add(szallitolevelTeljesOsszegFelirat);
                szallitolevelMostFelvittOsszegFelirat = new TextBlock { TextWrapping = TextWrapping.Wrap };
                osszegSzovegek.Children.Add(szallitolevelMostFelvittOsszegFelirat);
                szallitolevelFizetettKulonbozetFelirat = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 5, 0, 0),
                    Visibility = Visibility.Collapsed
                };
                osszegSzovegek.Children.Add(szallitolevelFizetettKulonbozetFelirat);
                szallitolevelRendezendoFelirat = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0), FontWeight = FontWeights.SemiBold };
                osszegSzovegek.Children.Add(szallitolevelRendezendoFelirat);
                szallitolevelOsszegKeret.Child = osszegSzovegek;
                Border osszegKulsoKeret = new() { Padding = new Thickness(0), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 12), Child = szallitolevelOsszegKeret };
                KotiPanelSzinCsoporthoz(osszegKulsoKeret);
                szallitolevelLezarasiPanel.Children.Add(osszegKulsoKeret);
                // The labels are filled only after all four exist.
                FrissitSzallitolevelOsszegFeliratokat();
                // Both closing buttons set the status on aktivMunkalap, not on the captured
                // worksheet. They then refresh the closing buttons before raising their request,
                // so the in-progress status is visible while the request is handled.
                Button szallitolevelNyugtaGomb = LetrehozEladasMuveletGomb("Lezárás nyugtával", munkalap, () =>
                {
                    if (aktivMunkalap != null)
                    {
                        aktivMunkalap.SzallitolevelLezarasiStatusz = MunkalapSzallitolevelLezarasStatusz.ErtekesitesFolyamatban;
                    }
                    FrissitLezarasiGombAllapot();
                    SzallitolevelNyugtaKesziteseKerve?.Invoke(munkalap.EladasiAdatok);
                });
                szallitolevelNyugtaGomb.HorizontalAlignment = HorizontalAlignment.Stretch;
                szallitolevelNyugtaGomb.Margin = new Thickness(0, 0, 0, 8);
                // Both closing buttons are collected in szallitolevelLezarasaGombok as well as
                // placed in the panel.
                szallitolevelLezarasaGombok.Add(szallitolevelNyugtaGomb);
                Button szallitolevelSzamlakeszitesGomb = LetrehozEladasMuveletGomb("Számlakészítés", munkalap, () =>
                {
                    if (aktivMunkalap != null)
                    {
                        aktivMunkalap.SzallitolevelLezarasiStatusz = MunkalapSzallitolevelLezarasStatusz.BizonylatKeszitesFolyamatban;
                    }
                    FrissitLezarasiGombAllapot();
                    SzallitolevelSzamlaKesziteseKerve?.Invoke(munkalap.EladasiAdatok);
                });
                szallitolevelSzamlakeszitesGomb.HorizontalAlignment = HorizontalAlignment.Stretch;
                szallitolevelSzamlakeszitesGomb.Margin = new Thickness(0);
                szallitolevelLezarasaGombok.Add(szallitolevelSzamlakeszitesGomb);
                szallitolevelLezarasiPanel.Children.Add(szallitolevelNyugtaGomb);
                szallitolevelLezarasiPanel.Children.Add(szallitolevelSzamlakeszitesGomb);
                // The closing panel is wrapped by LetrehozPartnerFigyelmeztetesselFedettPanel
                // before going into the right-hand card. The unwrapped panel is registered in
                // inaktivLezarasnalHalvanyitandoEladasElemek.
                szallitolevelLezarasiJaratPanel.Child = LetrehozPartnerFigyelmeztetesselFedettPanel(szallitolevelLezarasiPanel);
                inaktivLezarasnalHalvanyitandoEladasElemek.Add(szallitolevelLezarasiPanel);
                // The items, the optional editor panel and the closing card share one row of
                // columns.
                alsoSavTartalma = LetrehozTetelEsJobbOldaliLezarasTeruletet(ujKeszletOszlopok, tetelSzerkesztoPanel, szallitolevelLezarasiJaratPanel);
                FrissitLezarasiGombAllapot();
            }
            else
            {
                // Without delivery-note closing, the direct payable-sum card becomes the first
                // child of the button row, and the right-hand card holds the new-sale closing
                // selector.
                alsoGombok.Children.Add(LetrehozKozvetlenOsszegKeretet(munkalap));
                Border uiLezarasiFelulet = LetrehozJobbOldaliLezarasKeretet(munkalap);
                uiLezarasiFelulet.Child = LetrehozUjEladasLezarasiValasztot(munkalap);
                alsoSavTartalma = LetrehozTetelEsJobbOldaliLezarasTeruletet(ujKeszletOszlopok, tetelSzerkesztoPanel, uiLezarasiFelulet);
                FrissitLezarasiGombAllapot();
            }

            // Evaluated once: if any item is not deleted, the button reads "Elvetés" and raises
            // the discard request; otherwise it reads "Bezárás" and raises the close request.
            bool mentetlenTervezetVolt = MunkalapUzletiLogika.VanNemToroltTetel(munkalap.EladasiAdatok?.TetelTabla);
            var visszateresiCel = munkalap.VisszateresiCel;
            // The return button appears only when the worksheet has a return target, and its click
            // calls that target's Visszater.
            if (visszateresiCel != null)
            {
                Button visszateresGomb = LetrehozMuveletGomb(visszateresiCel.GombFelirat);
                SorSzerkesztoAdorner.SetSzerkesztestElfogadoKattintas(visszateresGomb, true);
                visszateresGomb.Margin = new Thickness(EladasMuveletGombKoz, 0, 0, 0);
                JobbFelsoAkadalytKeruloPanel.SetJobbraIgazitott(visszateresGomb, true);
                visszateresGomb.Click += (_, _) => visszateresiCel.Visszater();
                alsoGombok.Children.Add(visszateresGomb);
            }
            // This condition and the next are complementary, so exactly one of the discard/close
            // button and the delete-delivery-note button is added.
            if (!szallitolevelSzerkesztesVanFenntartva)
            {
                string mentetlenEladasiTevekenységVisszalepesFelirat = mentetlenTervezetVolt ? "Elvetés" : "Bezárás";
                Button mentetlenEladasiTevekenységVisszalepesGomb = LetrehozMuveletGomb(mentetlenEladasiTevekenységVisszalepesFelirat);
                mentetlenEladasiTevekenységVisszalepesGomb.Margin = new Thickness(EladasMuveletGombKoz, 0, 0, 0);
                JobbFelsoAkadalytKeruloPanel.SetJobbraIgazitott(mentetlenEladasiTevekenységVisszalepesGomb, true);
                mentetlenEladasiTevekenységVisszalepesGomb.Click += (_, _) =>
                {
                    if (mentetlenTervezetVolt)
                        EladasElveteseKerve?.Invoke(munkalap.EladasiAdatok);
                    else
                        EladasMunkalapBezarasaKerve?.Invoke(munkalap.EladasiAdatok);
                };
                alsoGombok.Children.Add(mentetlenEladasiTevekenységVisszalepesGomb);
            }
            if (szallitolevelSzerkesztesVanFenntartva)
            {
                Button szallitolevelTorlesGomb = LetrehozMuveletGomb("Szállítólevél törlése");
                szallitolevelTorlesGomb.Style = UiStilusEroforrasKezelo.Kotelezo("UiVeszelyesGombSzinStilus");
                szallitolevelTorlesGomb.Margin = new Thickness(EladasMuveletGombKoz, 0, 0, 0);
                JobbFelsoAkadalytKeruloPanel.SetJobbraIgazitott(szallitolevelTorlesGomb, true);
                szallitolevelTorlesGomb.Click += (_, _) => SzallitolevelTorleseKerve?.Invoke(munkalap.EladasiAdatok);
                alsoGombok.Children.Add(szallitolevelTorlesGomb);
            }
            // Row 1 of the root grid receives nothing here.
            Grid.SetRow(alsoSavTartalma, 2);
            eladasiGyoker.Children.Add(alsoSavTartalma);
            Grid.SetRow(alsoGombok, 3);
            eladasiGyoker.Children.Add(alsoGombok);
            // These refreshes run last, after every button and element has been created and
            // registered.
            FrissitTeteltIgenyloEladasMuveletGombAllapot();
            FrissitPartnerNelkulFigyelmeztetoEladasElemeket();
            return eladasiGyoker;
        }

        /// <summary>A fejléc partnerdoboza: név, cím és adószám, vagy figyelmeztetés, ha nincs partner.</summary>
        private void FrissitPartnerFejlecSzovegeket(MunkalapAllapot munkalap, StackPanel partnerSzovegek)
        {
            // The panel is cleared and rebuilt from a fresh partner lookup, so repeated calls do
            // not stack texts.
            partnerSzovegek.Children.Clear();
            var partnerAdat = MunkalapUzletiLogika.KeszitPartnerMegjelenitesiAdatokat(
                KeresPartnert(munkalap.EladasiAdatok?.PartnerId));
            // With a partner, the name always appears. The address and tax number appear only when
            // they are not blank, so a partner with only a name shows a single line.
            if (!partnerAdat.VanPartner)
            {
                partnerSzovegek.Children.Add(new TextBlock { Text = "Nincs kiválasztott partner.", TextWrapping = TextWrapping.Wrap });
                return;
            }

            partnerSzovegek.Children.Add(new TextBlock { Text = partnerAdat.Nev, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(partnerAdat.Cim))
                partnerSzovegek.Children.Add(new TextBlock { Text = partnerAdat.Cim, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(partnerAdat.Adoszam))
                partnerSzovegek.Children.Add(new TextBlock { Text = "Adószám: " + partnerAdat.Adoszam, TextWrapping = TextWrapping.Wrap });
        }

        /// <summary>A jobb oldali lezárási terület kártyáját hozza létre.</summary>
        private Border LetrehozJobbOldaliLezarasKeretet(MunkalapAllapot munkalap)
        {
            // The card keeps at least 245 pixels of width. Content larger than the card is clipped
            // at its edges.
            Border uiLezarasiFelulet = LetrehozLebegoMunkalapKartyat(munkalap, new Thickness(14, 12, 14, 14));
            uiLezarasiFelulet.MinWidth = 245;
            uiLezarasiFelulet.HorizontalAlignment = HorizontalAlignment.Stretch;
            uiLezarasiFelulet.VerticalAlignment = VerticalAlignment.Top;
            uiLezarasiFelulet.ClipToBounds = true;
            return uiLezarasiFelulet;
        }

        /// <summary>A lezárási műveletek panelje a „Lezárás” címmel.</summary>
        private StackPanel LetrehozJobbOldaliLezarasPanelt()
        {
            // FindResource throws if the style is not found, and the cast requires that resource
            // to be a Style.
            StackPanel panel = new() { Style = (Style)FindResource("LezarasiMuveletPanelStilus") };
            TextBlock cim = new()
            {
                Text = "Lezárás",
                Margin = new Thickness(0, 0, 0, EladasMuveletGombKoz)
            };
            KotiSzovegSzinCsoporthoz(cim, "Cim");
            panel.Children.Add(cim);
            return panel;
        }

        /// <summary>Több elem esetén a panel utolsó elemének margóját nullázza.</summary>
        private static void UtolsoLezarasiGombAlsoMargojanakTorlese(StackPanel lezarasiMuveletek)
        {
            // A null panel, or one holding only a single element, is left unchanged. For example,
            // with the title and two buttons, the second button's margin becomes zero.
            if (lezarasiMuveletek?.Children.Count > 1 && lezarasiMuveletek.Children[lezarasiMuveletek.Children.Count - 1] is FrameworkElement utolsoGomb)
            {
                utolsoGomb.Margin = new Thickness(0);
            }
        }

        /// <summary>
        /// Lays out items, the optional editor and the closing area from left to right. Without an
        /// editor the columns are [*, Auto] and the closing area goes in column 1; with an editor
        /// they are [*, Auto, Auto] and it moves to column 2. The margins of the passed editor and
        /// closing elements are overwritten.
        /// </summary>
        internal static Grid LetrehozTetelEsJobbOldaliLezarasTeruletet(
            FrameworkElement tetelRacs,
            FrameworkElement? tetelSzerkesztoPanel,
            FrameworkElement lezarasiTerulet)
        {
            Grid kulonbozoOszlopokra = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
            kulonbozoOszlopokra.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (tetelSzerkesztoPanel != null)
            {
                kulonbozoOszlopokra.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            kulonbozoOszlopokra.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(tetelRacs, 0);
            kulonbozoOszlopokra.Children.Add(tetelRacs);

            int osszegOszlop = 1;
            if (tetelSzerkesztoPanel != null)
            {
                tetelSzerkesztoPanel.Margin = new Thickness(12, 0, 0, 0);
                Grid.SetColumn(tetelSzerkesztoPanel, 1);
                kulonbozoOszlopokra.Children.Add(tetelSzerkesztoPanel);
                osszegOszlop = 2;
            }

            lezarasiTerulet.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(lezarasiTerulet, osszegOszlop);
            kulonbozoOszlopokra.Children.Add(lezarasiTerulet);
            return kulonbozoOszlopokra;
        }

        /// <summary>Közvetlen eladásnál a fizetendő összegeket mutató kártyát hozza létre.</summary>
        private Border LetrehozKozvetlenOsszegKeretet(MunkalapAllapot munkalap)
        {
            // The card's right margin separates it from the next element in the button row.
            Border uiLezarasiFelulet = LetrehozLebegoMunkalapKartyat(munkalap, new Thickness(12, 8, 12, 8));
            uiLezarasiFelulet.Margin = new Thickness(0, 0, EladasMuveletGombKoz, 0);
            StackPanel keretTartalma = new();
            keretTartalma.Children.Add(LetrehozKozvetlenBankkartyasFizetendoFelirat(munkalap));
            keretTartalma.Children.Add(LetrehozKozvetlenKeszpenzesFizetendoFelirat(munkalap));
            uiLezarasiFelulet.Child = keretTartalma;
            return uiLezarasiFelulet;
        }

        /// <summary>A nem készpénzes fizetéshez tartozó bizonylati végösszeget mutatja.</summary>
        private TextBlock LetrehozKozvetlenBankkartyasFizetendoFelirat(MunkalapAllapot munkalap)
        {
            // Passing null as the edited amount gives the total without any in-progress edit, and
            // false selects the non-cash wording. The label is stored in a field so that
            // FrissitKozvetlenBizonylatOsszegFeliratokat can rewrite it.
            TextBlock felirat = new()
            {
                Text = MunkalapUzletiLogika.FizetendoOsszegFelirat(
                    MunkalapUzletiLogika.EladasBizonylatiVegosszeg(munkalap?.EladasiAdatok, null),
                    munkalap?.EladasiBizonylatTipus,
                    false),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };
            kozvetlenBankkartyasFizetendoFelirat = felirat;
            return felirat;
        }

        /// <summary>A készpénzes fizetéshez tartozó fizetendő végösszeget mutatja.</summary>
        private TextBlock LetrehozKozvetlenKeszpenzesFizetendoFelirat(MunkalapAllapot munkalap)
        {
            // This is the same total as the card payment label, formatted with true for cash
            // payment. The label is stored in a field for later refreshes.
            decimal bruttó = MunkalapUzletiLogika.EladasBizonylatiVegosszeg(munkalap?.EladasiAdatok, null);
            TextBlock felirat = new()
            {
                Text = MunkalapUzletiLogika.FizetendoOsszegFelirat(bruttó, munkalap?.EladasiBizonylatTipus, true),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };
            kozvetlenKeszpenzesFizetendoFelirat = felirat;
            return felirat;
        }

        /// <summary>A szerkesztésben is a teljes bizonylat végösszegét mutatja a fizetésmódok szerint.</summary>
        private void FrissitKozvetlenBizonylatOsszegFeliratokat()
        {
            // Nothing happens when no active worksheet has sales data.
            EladasiMunkalapAdatok? eladasiAdatok = aktivMunkalap?.EladasiAdatok;
            if (eladasiAdatok == null)
            {
                return;
            }

            // Unlike the build-time labels, this includes szerkesztettEladasOsszeg, so the total
            // reflects an edit still in progress. Each label is updated only if it was created,
            // which happens only in the non-delivery-note branch of the page build.
            decimal bruttó = MunkalapUzletiLogika.EladasBizonylatiVegosszeg(eladasiAdatok, szerkesztettEladasOsszeg);
            if (kozvetlenBankkartyasFizetendoFelirat != null)
            {
                kozvetlenBankkartyasFizetendoFelirat.Text = MunkalapUzletiLogika.FizetendoOsszegFelirat(bruttó, aktivMunkalap!.EladasiBizonylatTipus, false);
            }

            if (kozvetlenKeszpenzesFizetendoFelirat != null)
            {
                kozvetlenKeszpenzesFizetendoFelirat.Text = MunkalapUzletiLogika.FizetendoOsszegFelirat(bruttó, aktivMunkalap!.EladasiBizonylatTipus, true);
            }
        }
    }
}
