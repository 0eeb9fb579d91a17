/*
 * Shows a product line entry panel for a worksheet and saves what the user types into the sale,
 * receiving or stock correction tables. MutatTermekTetelAdatbevitel first decides whether a line
 * can be quick-added, must be refused, or needs the form. For the form it builds the page with
 * LetrehozTermekTetelAdatbeviteliOldalt, places it beside or over the worksheet view with
 * LetrehozMunkalapEsPanelEgyuttesNezetet, and puts the result into aktivMunkalapHost. The page
 * builds one rogzit delegate for its mode, which runs from the save button or from Enter on the
 * last field. The termekTetelAdatbevitelLatszik flag is set on entry and cleared on save, cancel
 * or page unload. KijelolLezartBevetelezesiTetelt separately highlights a product's row in the
 * active receiving grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

public partial class MunkalapKezelo : UserControl
{
    /// <summary>
    /// Selects, scrolls to and focuses the row of the active receiving grid whose termek_id equals
    /// the product's azonosito. It does nothing if any other list, editor or subview is showing, or
    /// if there is no match.
    /// </summary>
    private void KijelolLezartBevetelezesiTetelt(DataRow termek)
    {
        // Any overlay or list view, a missing grid, or a deleted or detached product row ends the
        // call silently. The row state is checked before the azonosito value is read.
        if (munkalapPanel?.Visibility != Visibility.Visible
            || kulsoNezetLatszik
            || szallitolevelListaLatszik
            || bevetelezesListaLatszik
            || keszletkorrekcioListaLatszik
            || keszletkorrekcioSzerkesztesLatszik
            || aktivOnalloAlnezetVisszateresiCel != null
            || aktivBevetelezesRacs == null
            || termek.RowState == DataRowState.Deleted
            || termek.RowState == DataRowState.Detached
            || !termek.Table.Columns.Contains("azonosito"))
        {
            return;
        }

        int termekId = Convert.ToInt32(termek["azonosito"]);
        // Searches the grid's Items, which are the rows the grid currently shows. Rows with a null
        // termek_id are skipped so Convert.ToInt32 never sees DBNull. If several rows carry the
        // same product, the first one is used.
        DataRowView? sor = aktivBevetelezesRacs.Items
            .OfType<DataRowView>()
            .FirstOrDefault(sor => !sor.Row.IsNull("termek_id")
                                   && Convert.ToInt32(sor.Row["termek_id"]) == termekId);
        if (sor == null)
        {
            return;
        }

        // The row is selected first, then brought into view, then the grid takes keyboard focus,
        // so arrow keys continue from the chosen row.
        aktivBevetelezesRacs.SelectedItem = sor;
        aktivBevetelezesRacs.ScrollIntoView(sor);
        aktivBevetelezesRacs.Focus();
    }

    /// <summary>
    /// Entry point for adding or editing a product line. keszletkorrekciohoz true means a stock
    /// correction line, and munkalap may then be null; szerkesztettSor null means a new line. For
    /// example, a new line on a sale worksheet goes straight to quick add, while a
    /// non-stock-managed product on a receiving worksheet gets a message and returns.
    /// </summary>
    private void MutatTermekTetelAdatbevitelt(
        MunkalapAllapot munkalap,
        bool keszletkorrekciohoz,
        DataRow termek,
        DataRow? szerkesztettSor)
    {
        if (termek == null || termek.RowState == DataRowState.Deleted || termek.RowState == DataRowState.Detached)
        {
            return;
        }

        // Outside stock correction a worksheet is required, and a worksheet whose NavBevetelezes
        // is set is left untouched.
        if (!keszletkorrekciohoz && (munkalap == null || munkalap.NavBevetelezes != null))
        {
            return;
        }

        // A new sale line never opens the form; only editing an existing sale line reaches the
        // code below.
        if (!keszletkorrekciohoz && szerkesztettSor == null && munkalap?.Tipus == MunkalapTipus.Eladas)
        {
            GyorsTetelFelvitelEladashoz(munkalap, termek);
            return;
        }

        // A nem készletkezelt tétel nem vételezhető be, és készletkorrekció sem rögzíthető hozzá.
        if ((keszletkorrekciohoz || munkalap?.Tipus == MunkalapTipus.Bevetelezes)
            && !TermekKeszletkezelesKezelo.Keszletkezelt(termek))
        {
            // The message is raised only if a handler is subscribed; the view still goes back to
            // the worksheet either way.
            FelhasznaloiUzenetKerve?.Invoke(
                keszletkorrekciohoz
                    ? "Nem készletkezelt tételhez készletkorrekció nem rögzíthető."
                    : "Nem készletkezelt tétel nem vételezhető be.",
                "Terméktétel",
                MessageBoxImage.Information);
            VisszaTermekTetelAdatbevitelbol(munkalap, keszletkorrekciohoz);
            return;
        }

        // This quick add comes after the stock-management check, so a non-stock-managed product
        // cannot be quick-added on a receiving worksheet.
        if (!keszletkorrekciohoz && szerkesztettSor == null && munkalap?.Tipus == MunkalapTipus.Bevetelezes)
        {
            GyorsTetelFelvitelBevetelezeshez(munkalap, termek);
            return;
        }

        // The draft fields record which product and row are being edited. piszkozatInputSor is -1
        // for a new line, otherwise the row's index in its own table.
        termekTetelAdatbevitelLatszik = true;
        piszkozatInputTermekId = Convert.ToInt32(termek["azonosito"]);
        piszkozatInputSor = szerkesztettSor == null
            ? -1
            : szerkesztettSor.Table.Rows.IndexOf(szerkesztettSor);

        // A tételfelvitel a munkalap keretén belül jelenik meg, nem külön ablakban.
        FrameworkElement panel = LetrehozTermekTetelAdatbeviteliOldalt(munkalap, keszletkorrekciohoz, termek, szerkesztettSor);
        // The host's whole content is replaced, so the worksheet view is rebuilt together with the
        // panel.
        aktivMunkalapHost.Content = LetrehozMunkalapEsPanelEgyuttesNezetet(munkalap, keszletkorrekciohoz, panel);
    }

    // Széles helyen a munkalap és a jobb oldali panel egymás mellett, keskenyebb helyen homályosító réteg fölött jelenik meg.
    private FrameworkElement LetrehozMunkalapEsPanelEgyuttesNezetet(
        MunkalapAllapot munkalap,
        bool keszletkorrekciohoz,
        FrameworkElement panel)
    {
        // A jobb oldali panel mindig ugyanazt a szélességet kapja.
        panel.Width = TetelPanelSzelesseg;
        // MaxWidth is set as well so that stretching in a wide cell cannot widen the panel beyond
        // TetelPanelSzelesseg.
        panel.MaxWidth = TetelPanelSzelesseg;
        panel.HorizontalAlignment = HorizontalAlignment.Right;
        panel.VerticalAlignment = VerticalAlignment.Top;

        // A sale worksheet receives the panel directly and places it itself, so the width-based
        // layout below is not used for it.
        if (!keszletkorrekciohoz && munkalap?.Tipus == MunkalapTipus.Eladas)
        {
            return LetrehozEladasMunkalapot(munkalap, panel);
        }

        // Stock correction uses the correction editor, receiving uses its worksheet, and any other
        // worksheet type falls back to the sale view without a panel.
        FrameworkElement munkalapNezet = keszletkorrekciohoz
            ? LetrehozKeszletkorrekcioSzerkesztot()
            : munkalap?.Tipus == MunkalapTipus.Bevetelezes
                ? LetrehozBevetelezesMunkalapot(munkalap!)
                : LetrehozEladasMunkalapot(munkalap, null);
        var nezet = new Grid();
        // The width is read once, at build time, so resizing later does not switch layouts. At or
        // above PanelMellettiMinimalisSzelesseg the grid gets a star column for the worksheet and
        // an auto column for the panel.
        if (aktivMunkalapHost.ActualWidth >= PanelMellettiMinimalisSzelesseg)
        {
            nezet.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nezet.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(munkalapNezet, 0);
            nezet.Children.Add(munkalapNezet);

            panel.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(panel, 1);
            nezet.Children.Add(panel);
            return nezet;
        }

        // In the narrow case all three elements share one cell, and later children draw on top:
        // first the worksheet, then the dimming border, then the panel aligned to the top right.
        nezet.Children.Add(munkalapNezet);
        var homalyReteg = new Border { Style = UiStilusEroforrasKezelo.Kotelezo("UiPanelHomalyRetegStilus") };
        nezet.Children.Add(homalyReteg);
        nezet.Children.Add(panel);
        return nezet;
    }

    // Felvitel és módosítás ugyanazt az adatbeviteli felületet használja, csak a műveletszöveg
    // és a belépési pont különbözik: új tétel vagy meglévő sor frissítése.
    private FrameworkElement LetrehozTermekTetelAdatbeviteliOldalt(
        MunkalapAllapot munkalap,
        bool keszletkorrekciohoz,
        DataRow termek,
        DataRow? szerkesztettSor)
    {
        // In stock correction mode both bevetelezes and eladas are false, so only the correction
        // branch below builds fields.
        bool modositas = szerkesztettSor != null;
        bool bevetelezes = !keszletkorrekciohoz && munkalap?.Tipus == MunkalapTipus.Bevetelezes;
        bool eladas = !keszletkorrekciohoz && munkalap?.Tipus == MunkalapTipus.Eladas;
        // Eladás szerkesztésekor ugyanaz a nagy panel látható, mint a kiválasztott termék adatainál.
        bool eladasSzerkesztesPanel = eladas && modositas;

        var oldal = new Grid();
        // Clearing the flag on Unloaded also resets it when other code replaces the host content
        // without using save or cancel.
        oldal.Unloaded += (_, _) => termekTetelAdatbevitelLatszik = false;
        oldal.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The middle row takes the remaining height so its ScrollViewer can scroll. For the sale
        // edit panel it is Auto, so the card sizes to its content.
        oldal.RowDefinitions.Add(new RowDefinition { Height = eladasSzerkesztesPanel ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        oldal.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        if (!eladasSzerkesztesPanel)
        {
            var cim = LetrehozOldalCim(modositas ? "TERMÉKTÉTEL MÓDOSÍTÁSA" : "TERMÉKTÉTEL FELVITELE", 12);
            cim.Margin = new Thickness(0, 0, 0, 12);
            Grid.SetRow(cim, 0);
            oldal.Children.Add(cim);
        }

        // Horizontal scrolling is disabled, so the card is measured to the available width and its
        // wrapping text blocks wrap instead of widening.
        var dobozTartalomCsuszka = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(dobozTartalomCsuszka, 1);
        var panel = LetrehozLebegoKartyat(new Thickness(18, 14, 18, 14));
        dobozTartalomCsuszka.Content = panel;
        oldal.Children.Add(dobozTartalomCsuszka);

        var form = new Grid();
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The preview block is added only in the non-sale layout, and only the receiving and
        // correction branches write to it.
        var eloNezet = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // The error line stays collapsed until MutatAdatbeviteliHibat fills it in.
        var hiba = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };
        KotiSzovegSzinCsoporthoz(hiba, "Hiba");

        if (eladasSzerkesztesPanel)
        {
            var eladasPanelTartalom = new StackPanel { Orientation = Orientation.Vertical };
            FrameworkElement eladasAdatPanel = LetrehozTermekAdatPanelt(termek, true);
            eladasPanelTartalom.Children.Add(eladasAdatPanel);

            // Elválasztó vonal a termékadatok és az űrlap között.
            var separator = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(0, 12, 0, EladasMuveletGombKoz)
            };
            separator.Style = UiStilusEroforrasKezelo.Kotelezo("UiPanelElvalasztoStilus");
            eladasPanelTartalom.Children.Add(separator);

            eladasPanelTartalom.Children.Add(form);
            eladasPanelTartalom.Children.Add(hiba);
            panel.Child = eladasPanelTartalom;
        }
        else
        {
            var bevetelezesPanelTartalom = new StackPanel { Orientation = Orientation.Vertical };
            panel.Child = bevetelezesPanelTartalom;
            bevetelezesPanelTartalom.Children.Add(LetrehozTermekAdatPanelt(termek, false));
            var separator = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(0, 14, 0, 14)
            };
            separator.Style = UiStilusEroforrasKezelo.Kotelezo("UiPanelElvalasztoStilus");
            bevetelezesPanelTartalom.Children.Add(separator);
            bevetelezesPanelTartalom.Children.Add(form);
            bevetelezesPanelTartalom.Children.Add(eloNezet);
            bevetelezesPanelTartalom.Children.Add(hiba);
        }

        // fokuszSorrend sets the order in which Enter moves between fields. rogzit stays null if
        // no mode applies, and then saving does nothing.
        var fokuszSorrend = new List<TextBox>();
        Func<bool>? rogzit = null;

        if (eladas)
        {
            // A sale line starts at quantity 1 when there is no edited row, or when that row gives
            // no value.
            decimal alapMennyiseg = SorDecimal(szerkesztettSor, "mennyiség", decimal.One);
            var mennyiseg = LetrehozAdatbeviteliTextBox(PenzugyiErtekKezelo.FormazMegjelenitesre(alapMennyiseg), RovidMezoSzelesseg);
            BeviteliKorlatKezelo.Korlatoz(mennyiseg, BeviteliMezoosztaly.Menny);
            HozzaadBeviteliSort(form, "Mennyiség:", mennyiseg);
            fokuszSorrend.Add(mennyiseg);
            // The base price is computed without the row and the current price with it. The custom
            // price field is prefilled only when they differ: base 1000 and row price 900 show
            // 900, while equal prices leave it empty.
            decimal alapEgysegar = EladasiPanelEgysegar(munkalap!, termek, null);
            decimal egyediArAlap = EladasiPanelEgysegar(munkalap!, termek, szerkesztettSor);
            bool egyediArVanMegjelenites = egyediArAlap != alapEgysegar;
            // The discount field always starts empty, even when editing a line.
            var kedvezmeny = LetrehozAdatbeviteliTextBox("", RovidMezoSzelesseg);
            BeviteliKorlatKezelo.Korlatoz(kedvezmeny, BeviteliMezoosztaly.Szazalek);
            HozzaadBeviteliSort(form, "Kedvezmény (%):", kedvezmeny);
            var egyediAr = LetrehozAdatbeviteliTextBox(egyediArVanMegjelenites ? PenzugyiErtekKezelo.FormazMegjelenitesre(egyediArAlap) : "", RovidMezoSzelesseg);
            BeviteliKorlatKezelo.Korlatoz(egyediAr, BeviteliMezoosztaly.Ar);
            HozzaadBeviteliSort(form, "Egyedi bruttó egységár:", egyediAr);
            fokuszSorrend.Add(kedvezmeny);
            fokuszSorrend.Add(egyediAr);
            // A parsable custom price wins. Otherwise a nonzero discount is applied to the base
            // price, otherwise the base price is used. Example: base 1000 and discount 15 give
            // 1000 × 0.85 = 850; custom price 900 with discount 15 gives 900.
            Func<decimal> effektivEgysegar = () =>
                TryParseDecimalBevitel(egyediAr.Text, out var egyedi) ? egyedi
                : TryParseDecimalBevitel(kedvezmeny.Text, out var szazalek) && szazalek != decimal.Zero
                    ? alapEgysegar * (decimal.One - szazalek / 100m)
                    : alapEgysegar;
            rogzit = () =>
            {
                // Az eladási panel nem fogad el negatív kedvezményt,
                // és az egyedi árhoz érvényes értéket vagy üres (= alap) mezőt vár.
                if (!BeviteliKorlatKezelo.ErvenyesVeglegesBevitel(kedvezmeny, out string bevitelHiba))
                {
                    // Checks run in order and stop at the first failure. A sale quantity may be
                    // negative; only zero is refused.
                    MutatAdatbeviteliHibat(hiba, bevitelHiba);
                    return false;
                }

                if (!TryParseDecimalBevitel(mennyiseg.Text, out decimal ujMennyiseg))
                {
                    MutatAdatbeviteliHibat(hiba, "A mennyiség nem érvényes szám.");
                    return false;
                }

                if (ujMennyiseg == decimal.Zero)
                {
                    MutatAdatbeviteliHibat(hiba, "A mennyiség nem lehet nulla.");
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(kedvezmeny.Text))
                {
                    // The discount may be from 0 to 100 inclusive, so 100 gives a unit price of 0
                    // when no custom price is set.
                    if (!TryParseDecimalBevitel(kedvezmeny.Text, out decimal szazalek) || szazalek < decimal.Zero || szazalek > 100M)
                    {
                        MutatAdatbeviteliHibat(hiba, "A kedvezmény 0 és 100 közötti szám lehet.");
                        return false;
                    }
                }

                // An empty custom price is accepted and means falling back to the discount or the
                // base price.
                if (!string.IsNullOrWhiteSpace(egyediAr.Text) && !TryParseDecimalBevitel(egyediAr.Text, out _))
                {
                    MutatAdatbeviteliHibat(hiba, "Az egyedi ár nem érvényes szám.");
                    return false;
                }

                decimal veglegesEgysegar = effektivEgysegar();
                // When editing, the price is written on every save, but the line is flagged as a
                // modified saved line only if the quantity was null or differs from the new value.
                if (modositas)
                {
                    // Mentett tétel módosításaként csak akkor jelöljük, ha a mennyiség ténylegesen változott.
                    bool mennyisegValtozott = szerkesztettSor!.IsNull("mennyiség") || Convert.ToDecimal(szerkesztettSor["mennyiség"]) != ujMennyiseg;
                    szerkesztettSor!["mennyiség"] = ujMennyiseg;
                    MunkalapUzletiLogika.BeallitTetelTenylegesArat(munkalap!.EladasiAdatok, szerkesztettSor, veglegesEgysegar);
                    if (mennyisegValtozott)
                    {
                        MunkalapUzletiLogika.JelolMentettTetelModositast(munkalap.EladasiAdatok, szerkesztettSor);
                    }
                }
                else
                {
                    // The new row is created by the business logic. Its error text is shown, or a
                    // generic message if that text is blank.
                    MunkalapSorHozzaadasEredmeny eredmeny = MunkalapUzletiLogika.HozzaadTermeketMunkalaphoz(munkalap!.EladasiAdatok, termek);
                    if (!eredmeny.Sikeres)
                    {
                        MutatAdatbeviteliHibat(hiba, string.IsNullOrWhiteSpace(eredmeny.HibaUzenet) ? "A termék nem adható hozzá." : eredmeny.HibaUzenet);
                        return false;
                    }

                    // Quantity and price are written only after the row exists, into the row that
                    // the add call returned.
                    eredmeny.UjSor["mennyiség"] = ujMennyiseg;
                    MunkalapUzletiLogika.BeallitTetelTenylegesArat(munkalap.EladasiAdatok, eredmeny.UjSor, veglegesEgysegar);
                }

                return true;
            };
        }

        if (bevetelezes)
        {
            // Receiving rows use capitalised column names, unlike the lowercase mennyiség of sale
            // rows.
            decimal mennyisegErtek = SorDecimal(szerkesztettSor, "Mennyiség", decimal.One);
            decimal? nettoAlap = SorNullableDecimal(szerkesztettSor, "Nettó beszerzési ár");
            // For a new line the reverse VAT (FAD) default comes from the product; when editing,
            // it comes from the row, defaulting to false.
            bool fadAlap = szerkesztettSor == null
                ? MunkalapUzletiLogika.TermekForditottAfaKoru(termek)
                : SorBool(szerkesztettSor, "FAD", false);
            var mennyiseg = LetrehozAdatbeviteliTextBox(PenzugyiErtekKezelo.FormazMegjelenitesre(mennyisegErtek), RovidMezoSzelesseg);
            BeviteliKorlatKezelo.Korlatoz(mennyiseg, BeviteliMezoosztaly.Menny);
            var netto = LetrehozAdatbeviteliTextBox(nettoAlap.HasValue ? PenzugyiErtekKezelo.FormazMegjelenitesre(nettoAlap.Value) : "", RovidMezoSzelesseg);
            BeviteliKorlatKezelo.Korlatoz(netto, BeviteliMezoosztaly.Ar);
            // A fordított adózás bevételezésnél tételenként jelölhető.
            var fad = new CheckBox
            {
                IsChecked = fadAlap,
                VerticalAlignment = VerticalAlignment.Center,
                Content = "Fordított adózás (FAD)"
            };
            fad.Style = UiStilusEroforrasKezelo.Kotelezo("LeltarCheckBoxStilus");

            HozzaadBeviteliSort(form, "Mennyiség:", mennyiseg);
            HozzaadBeviteliSort(form, "Nettó beszerzési ár:", netto);
            HozzaadBeviteliSort(form, "Adózási jelleg:", fad);
            fokuszSorrend.Add(mennyiseg);
            fokuszSorrend.Add(netto);
            // The VAT percent is fixed when the form is built and cannot be changed here; it is
            // only used for the preview.
            decimal afaAlap = szerkesztettSor == null ? MunkalapUzletiLogika.TermekAfaSzazalek(termek) : SorDecimal(szerkesztettSor, "Áfa", MunkalapUzletiLogika.TermekAfaSzazalek(termek));
            // Élő előnézet a mennyiség, a nettó beszerzési ár és a FAD jelölés alapján.
            Action frissit = () =>
            {
                // Until both quantity and net price parse, the preview shows a placeholder instead
                // of partial figures.
                if (!TryParseDecimalBevitel(mennyiseg.Text, out decimal elonezetMennyiseg)
                    || !TryParseDecimalBevitel(netto.Text, out decimal elonezetNetto))
                {
                    eloNezet.Text = "A számított értékek a mennyiség és a nettó beszerzési ár megadása után jelennek meg.";
                    return;
                }

                bool fadMost = fad.IsChecked == true;
                decimal bruttoEgysegar = SzamitasiLanc.BruttoEgysegar(elonezetNetto, afaAlap, fadMost);
                decimal nettoSor = PenzugyiErtekKezelo.HivatalosSorOsszeg(elonezetMennyiseg, elonezetNetto);
                decimal bruttoSor = PenzugyiErtekKezelo.HivatalosSorOsszeg(elonezetMennyiseg, bruttoEgysegar);
                // With FAD the VAT shown is zero. Otherwise it is the rounded difference of the
                // line totals: gross 2540 and net 2000 show 540.
                decimal afaSor = fadMost ? decimal.Zero : PenzugyiErtekKezelo.HivatalosErtek(bruttoSor - nettoSor);

                eloNezet.Text = "Bruttó egységár: " + Ft(bruttoEgysegar)
                    + "    •    Nettó érték: " + Ft(nettoSor)
                    + "    •    ÁFA érték: " + Ft(afaSor)
                    + "    •    Bruttó érték: " + Ft(bruttoSor);
            };
            // Both Checked and Unchecked are hooked so that the preview follows the checkbox
            // either way. The direct call below fills the preview before the first edit.
            mennyiseg.TextChanged += (_, _) => frissit();
            netto.TextChanged += (_, _) => frissit();
            fad.Checked += (_, _) => frissit();
            fad.Unchecked += (_, _) => frissit();
            frissit();

            rogzit = () =>
            {
                // A receiving quantity must be strictly positive, while a net price of zero is
                // accepted.
                if (!TryParseDecimalBevitel(mennyiseg.Text, out decimal ujMennyiseg) || ujMennyiseg <= decimal.Zero)
                {
                    MutatAdatbeviteliHibat(hiba, "A bevételezési mennyiségnek pozitív számnak kell lennie.");
                    return false;
                }

                if (!TryParseDecimalBevitel(netto.Text, out decimal ujNetto) || ujNetto < decimal.Zero)
                {
                    MutatAdatbeviteliHibat(hiba, "A nettó beszerzési ár nem lehet negatív, és számot kell megadni.");
                    return false;
                }

                // A new row is created only after validation passes, so invalid input never leaves
                // an empty line in the table.
                DataRow? ujSor = szerkesztettSor ?? MunkalapUzletiLogika.HozzaadBevetelezesiTetelt(munkalap!.BevetelezesiAdatok.TetelTabla, termek!);
                if (ujSor == null)
                {
                    MutatAdatbeviteliHibat(hiba, "A bevételezési tétel nem hozható létre.");
                    return false;
                }

                // Raw inputs are written first; FrissitBevetelezesiSorErtekeket then recomputes
                // the row's derived values from them.
                ujSor["Mennyiség"] = ujMennyiseg;
                ujSor["Nettó beszerzési ár"] = ujNetto;
                ujSor["FAD"] = fad.IsChecked == true;
                MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(ujSor);
                return true;
            };
        }

        if (keszletkorrekciohoz)
        {
            // The recorded stock comes from the edited row, else from the product's mennyi column,
            // else 0. The counted value defaults to it, so the difference starts at zero.
            decimal nyilvantartott = SorDecimal(szerkesztettSor, "Nyilvántartott készlet", TermekDecimal(termek!, "mennyi", decimal.Zero));
            decimal szamoltAlap = SorDecimal(szerkesztettSor, "Számolt készlet", nyilvantartott);
            var szamolt = LetrehozAdatbeviteliTextBox(PenzugyiErtekKezelo.FormazMegjelenitesre(szamoltAlap), RovidMezoSzelesseg);
            BeviteliKorlatKezelo.Korlatoz(szamolt, BeviteliMezoosztaly.Menny);
            HozzaadBeviteliSort(form, "Számolt készlet:", szamolt);
            fokuszSorrend.Add(szamolt);

            Action frissit = () =>
            {
                // Difference = counted − recorded: recorded 10 and counted 7 show −3.
                if (TryParseDecimalBevitel(szamolt.Text, out decimal elonezetSzamolt))
                {
                    decimal elonezetElteres = elonezetSzamolt - nyilvantartott;
                    eloNezet.Text = "Nyilvántartott készlet: " + Mennyiseg(nyilvantartott) + "    •    Eltérés: " + Mennyiseg(elonezetElteres);
                }
                else
                {
                    eloNezet.Text = "Az eltérés a számolt készlet megadása után jelenik meg.";
                }
            };
            szamolt.TextChanged += (_, _) => frissit();
            frissit();

            rogzit = () =>
            {
                // Any parsable number is accepted as a counted stock, with no sign check.
                if (!TryParseDecimalBevitel(szamolt.Text, out decimal ujSzamolt))
                {
                    MutatAdatbeviteliHibat(hiba, "A számolt készlet nem érvényes szám.");
                    return false;
                }

                DataRow? ujSor = szerkesztettSor;
                if (ujSor == null)
                {
                    // After a successful add, the last non-deleted row of the table is taken as
                    // the one just added.
                    if (!MunkalapUzletiLogika.HozzaadKeszletkorrekcioTetelt(keszletkorrekcioTetelTabla, termek!, out string hozzaadasHiba))
                    {
                        MutatAdatbeviteliHibat(hiba, string.IsNullOrWhiteSpace(hozzaadasHiba) ? "A készletkorrekciós tétel nem adható hozzá." : hozzaadasHiba);
                        return false;
                    }

                    ujSor = keszletkorrekcioTetelTabla.Rows.Cast<DataRow>().LastOrDefault(sor => sor.RowState != DataRowState.Deleted);
                }

                if (ujSor == null)
                {
                    MutatAdatbeviteliHibat(hiba, "A készletkorrekciós tétel nem hozható létre.");
                    return false;
                }

                // Only the counted value is written; FrissitKeszletkorrekcioEltetest then updates
                // the row's dependent values.
                ujSor["Számolt készlet"] = ujSzamolt;
                MunkalapUzletiLogika.FrissitKeszletkorrekcioEltetest(ujSor);
                return true;
            };
        }

        var muveletek = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var mentes = LetrehozMuveletGomb(modositas ? "Módosítás alkalmazása" : "Tétel hozzáadása");
        var megse = LetrehozMuveletGomb("Mégse");
        megse.Margin = new Thickness(8, 0, 0, 0);
        // Shared by the save button and Enter on the last field. Clearing the error first removes
        // a stale message on each attempt. On failure the panel stays open showing the new error.
        Action rogzitMuvelet = () =>
        {
            hiba.Visibility = Visibility.Collapsed;
            hiba.Text = "";

            // `!= true` treats both a null rogzit and a false result as failure.
            if (rogzit?.Invoke() != true)
            {
                return;
            }

            termekTetelAdatbevitelLatszik = false;
            // After a successful save, a sale refreshes its worksheet, while receiving and stock
            // correction go back through VisszaTermekTetelAdatbevitelbol.
            if (eladas)
            {
                FrissitEladasMunkalapot(munkalap!.EladasiAdatok!);
            }
            else
            {
                VisszaTermekTetelAdatbevitelbol(munkalap, keszletkorrekciohoz);
            }
        };
        mentes.Click += (_, _) => rogzitMuvelet();
        megse.Click += (_, _) =>
        {
            // Cancel writes nothing, because rows are only changed inside rogzit.
            termekTetelAdatbevitelLatszik = false;
            VisszaTermekTetelAdatbevitelbol(munkalap, keszletkorrekciohoz);
        };
        muveletek.Children.Add(mentes);
        muveletek.Children.Add(megse);
        Grid.SetRow(muveletek, 2);
        oldal.Children.Add(muveletek);

        // Enterrel a következő mezőre ugrik a fókusz; az utolsó mezőn Enter rögzíti a tételt.
        for (int i = 0; i < fokuszSorrend.Count; i++)
        {
            // Per-iteration locals are captured so each handler keeps its own field and next field
            // rather than the shared loop counter.
            TextBox mezo = fokuszSorrend[i];
            TextBox? kovetkezoMezo = i + 1 < fokuszSorrend.Count ? fokuszSorrend[i + 1] : null;
            mezo.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                {
                    return;
                }

                // Marking the key as handled stops Enter from being processed further after it
                // moves focus or saves.
                e.Handled = true;
                if (kovetkezoMezo != null)
                {
                    kovetkezoMezo.Focus();
                    kovetkezoMezo.SelectAll();
                }
                else
                {
                    rogzitMuvelet();
                }
            };
        }

        if (fokuszSorrend.Count > 0)
        {
            // Focus goes to the first field once the page is loaded, and its text is selected so
            // that typing replaces the prefilled value.
            oldal.Loaded += (_, _) =>
            {
                fokuszSorrend[0].Focus();
                fokuszSorrend[0].SelectAll();
            };
        }

        return oldal;
    }
}
