/*
 * Keeps the sales side of a worksheet on screen: it builds the discount header, the item grid and
 * the "choose a partner" overlay, and recomputes labels and close-out buttons whenever the data
 * changes. The active worksheet's sales data is the source; all totals come from
 * MunkalapUzletiLogika, and they include the row currently being edited. Edits flow in through the
 * discount text box or a grid row edit. They update shared fields: the pending-discount flag, the
 * edited row's amount and quantity, and the invalid-input flag. Each change then bumps the
 * row-total counter property, rewrites the labels and redraws the worksheet buttons. The grid and
 * the discount field are stored in fields when built, so later refreshes can reach them.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo
    {
        /// <summary>
        /// Runs only for delivery-note worksheets with sales data. Totals are computed with
        /// szerkesztettEladasOsszeg, so an edited but uncommitted row already counts. Each label is
        /// null-checked, because it may not have been built yet.
        /// </summary>
        private void FrissitSzallitolevelOsszegFeliratokat()
        {
            // If aktivMunkalap is null, the `?.` gives null, which differs from "Szállítólevél",
            // so the method returns; after this line aktivMunkalap and its sales data are both
            // non-null.
            if (aktivMunkalap?.EladasiBizonylatTipus != "Szállítólevél" || aktivMunkalap.EladasiAdatok == null)
                return;

            var adatok = aktivMunkalap.EladasiAdatok;
            // Pushes the current post-settled flag onto the grid so the Fizetettség column's
            // MultiBinding, which reads this property from the grid, re-evaluates.
            aktivEladasRacs?.SetValue(SzallitolevelUtolagRendezettProperty, SzallitolevelMegjelenitoKezelo.UtolagRendezett(adatok));
            decimal teljesOsszeg = MunkalapUzletiLogika.EladasBizonylatiVegosszeg(
                adatok,
                szerkesztettEladasOsszeg);
            decimal mostFelvitt = MunkalapUzletiLogika.SzallitolevelMostFelvittTetelOsszeg(
                adatok,
                szerkesztettEladasOsszeg);

            if (szallitolevelTeljesOsszegFelirat != null)
                szallitolevelTeljesOsszegFelirat.Text = "Szállítólevél teljes összege: " + PenzugyiErtekKezelo.FormazMegjelenitesre(teljesOsszeg) + " Ft";

            if (szallitolevelOsszegKeret != null)
                KotiFeluletSzinCsoporthoz(szallitolevelOsszegKeret, "Informacio");

            if (szallitolevelMostFelvittOsszegFelirat != null)
                szallitolevelMostFelvittOsszegFelirat.Text = "Most felvitt tételek: " + PenzugyiErtekKezelo.FormazMegjelenitesre(mostFelvitt) + " Ft";

            if (szallitolevelFizetettKulonbozetFelirat != null)
            {
                // The sign picks the wording and Math.Abs the shown amount. For example, -1500
                // gives the credit ("jóváírása") text with 1500, and +1500 gives the difference
                // text with 1500. At exactly 0 the label is collapsed.
                decimal fizetettKulonbozet = MunkalapUzletiLogika.SzallitolevelFizetettKulonbozet(adatok, szerkesztettEladasOsszeg);
                szallitolevelFizetettKulonbozetFelirat.Text =
                    (fizetettKulonbozet < 0
                        ? "Korábban fizetett tételek jóváírása: "
                        : "Korábban fizetett tételek különbözete: ")
                    + PenzugyiErtekKezelo.FormazMegjelenitesre(Math.Abs(fizetettKulonbozet)) + " Ft";
                szallitolevelFizetettKulonbozetFelirat.Visibility =
                    fizetettKulonbozet == 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            if (szallitolevelRendezendoFelirat != null)
            {
                // Amount still to pay is the full total minus what is already settled on the
                // worksheet; e.g. total 10000 and settled 4000 gives 6000, worded by
                // SzallitolevelFizetettKulonbozetFelirat. Unknown payment status overrides any
                // computed value.
                decimal rendezendo = teljesOsszeg - MunkalapUzletiLogika.SzallitolevelRendezettOsszegMunkalapon(adatok);
                szallitolevelRendezendoFelirat.Text = adatok.SzallitolevelFizetettsegIsmeretlen
                    ? "Még fizetendő: ismeretlen"
                    : rendezendo == 0
                        ? "Még fizetendő: 0 Ft"
                        : MunkalapUzletiLogika.SzallitolevelFizetettKulonbozetFelirat(rendezendo);
            }
        }

        /// <summary>
        /// The label reads partner discount for invoices and delivery notes and general discount
        /// otherwise. The text box starts from the stored discount and is saved in
        /// altalanosKedvezmenyMezo, together with its commit delegate, so other code can commit
        /// pending input before acting.
        /// </summary>
        private FrameworkElement LetrehozKedvezmenyFejlecReszt(MunkalapAllapot munkalap)
        {
            var adatok = munkalap?.EladasiAdatok;
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = munkalap?.EladasiBizonylatTipus == "Számla" || munkalap?.EladasiBizonylatTipus == "Szállítólevél"
                    ? "Partnerkedvezmény (%):"
                    : "Általános kedvezmény (%):",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });

            var kedvezmenyMezo = new TextBox
            {
                Tag = "Eladas.AltalanosKedvezmeny",
                Text = MunkalapUzletiLogika.AltalanosKedvezmenySzoveg(adatok),
                MinWidth = 64,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Only limits which characters can be typed; the 0–100 range and decimal precision are
            // checked later in TryOlvasAltalanosKedvezmenyt.
            BeviteliKorlatKezelo.Korlatoz(kedvezmenyMezo, BeviteliMezoosztaly.PozitivDecimalis);

            // A freshly built field shows stored data, so nothing is pending. Text is assigned in
            // the initializer before TextChanged is subscribed, so the initial value does not mark
            // the field dirty.
            vanMentetlenKedvezmenyBevitel = false;
            // Every keystroke marks input as pending and applies the discount at once if it
            // parses. Invalid text is not applied, but the row totals and labels are still
            // refreshed.
            kedvezmenyMezo.TextChanged += (_, _) =>
            {
                vanMentetlenKedvezmenyBevitel = true;
                SzamitAltalanosKedvezmenyOsszeget();
                JelezEladasSorOsszegValtozast();
                FrissitEladasOsszegFeliratokat();
            };
            // Focus loss and Enter both commit. Enter is marked handled so the key press is not
            // processed further once the value is accepted or rejected.
            kedvezmenyMezo.LostKeyboardFocus += (_, _) => ElfogadEladasiKedvezmenyBeviteletHaSzukseges();
            kedvezmenyMezo.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;

                ElfogadEladasiKedvezmenyBeviteletHaSzukseges();
                e.Handled = true;
            };

            altalanosKedvezmenyMezo = kedvezmenyMezo;
            elfogadAltalanosKedvezmenyBevitelt = ElfogadEladasiKedvezmenyBeviteletHaSzukseges;
            panel.Children.Add(kedvezmenyMezo);
            return panel;
        }

        /// <summary>
        /// True from the first keystroke until a successful commit; a failed commit leaves it set
        /// so the next attempt validates again.
        /// </summary>
        private bool vanMentetlenKedvezmenyBevitel;

        /// <summary>
        /// Empty or whitespace-only text is a valid 0%. Otherwise three checks run in order:
        /// precision for the percentage field class, decimal parsing, then the business range. On
        /// false the out value is meaningless and callers ignore it.
        /// </summary>
        private bool TryOlvasAltalanosKedvezmenyt(out decimal szazalek)
        {
            szazalek = 0m;
            string szoveg = altalanosKedvezmenyMezo?.Text?.Trim() ?? "";
            if (szoveg.Length == 0)
                return true;
            return BeviteliPontossag.ErvenyesTizedesszam(szoveg, BeviteliMezoosztaly.Szazalek)
                && TryParseDecimalBevitel(szoveg, out szazalek)
                && MunkalapUzletiLogika.ErvenyesKedvezmenySzazalek(szazalek);
        }

        /// <summary>Gépelés közben az érvényes általános kedvezményt azonnal a tételek bruttó árára számítja.</summary>
        private void SzamitAltalanosKedvezmenyOsszeget()
        {
            EladasiMunkalapAdatok? adatok = aktivMunkalap?.EladasiAdatok;
            // Invalid text returns silently here so typing shows no warning; the user is warned
            // only when the input is committed.
            if (adatok == null || !TryOlvasAltalanosKedvezmenyt(out decimal szazalek))
                return;
            MunkalapUzletiLogika.AlkalmazAltalanosKedvezmenyt(adatok, szazalek);
        }

        /// <summary>
        /// A beírt általános kedvezmény véglegesítése (fókuszvesztés, Enter, munkalapváltás előtt);
        /// érvénytelen százaléknál figyelmeztet és hamisat ad, a mező fókuszban marad.
        /// </summary>
        private bool ElfogadEladasiKedvezmenyBeviteletHaSzukseges()
        {
            // With nothing pending it succeeds at once, so repeated focus losses do not revalidate
            // or warn again.
            if (!vanMentetlenKedvezmenyBevitel)
                return true;

            EladasiMunkalapAdatok? adatok = aktivMunkalap?.EladasiAdatok;
            // Without sales data or a discount field there is nothing to commit, so the pending
            // flag is dropped and the caller is not blocked.
            if (adatok == null || altalanosKedvezmenyMezo == null)
            {
                vanMentetlenKedvezmenyBevitel = false;
                return true;
            }

            // On invalid input the pending flag stays set. Focus returns to the field with all
            // text selected so it can be retyped. If no message handler is attached, no warning
            // appears, but the method still returns false.
            if (!TryOlvasAltalanosKedvezmenyt(out decimal szazalek))
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    "A kedvezmény 0 és 100 közötti százalék lehet, legfeljebb két tizedesjeggyel.",
                    "Általános kedvezmény",
                    MessageBoxImage.Warning);
                altalanosKedvezmenyMezo.Focus();
                altalanosKedvezmenyMezo.SelectAll();
                return false;
            }

            vanMentetlenKedvezmenyBevitel = false;
            // The accepted percentage is applied once more before the totals and labels refresh,
            // so the final value is in the data even if the last keystroke was invalid.
            MunkalapUzletiLogika.AlkalmazAltalanosKedvezmenyt(adatok, szazalek);
            JelezEladasSorOsszegValtozast();
            FrissitEladasOsszegFeliratokat();
            return true;
        }

        private void JelezEladasSorOsszegValtozast()
        {
            // The integer property works as a change counter. Anything bound to it re-evaluates
            // row totals when it increases. The cast requires the property to hold an int.
            SetValue(EladasSorOsszegFrissitesProperty, (int)GetValue(EladasSorOsszegFrissitesProperty) + 1);
        }

        /// <summary>
        /// Input is invalid when the quantity does not parse or is zero, or when the gross amount
        /// does not parse or is negative. Invalid input stores null as the edited amount. The row
        /// is always recorded, and the quantity is kept separately: quantity "2" with gross "abc"
        /// is invalid, yet szerkesztettEladasMennyiseg becomes 2 for the stock panel.
        /// </summary>
        private void FrissitSzerkesztettEladasOsszeget(DataRow sor, string mennyisegSzoveg, string bruttoSzoveg)
        {
            ervenytelenEladasOsszegBevitel =
                !TryParseDecimalBevitel(mennyisegSzoveg, out var mennyiseg) ||
                mennyiseg == 0;
            if (!TryParseDecimalBevitel(bruttoSzoveg, out var szerkesztettOsszeg) || szerkesztettOsszeg < 0)
                ervenytelenEladasOsszegBevitel = true;
            szerkesztettEladasOsszeg = ervenytelenEladasOsszegBevitel ? null : (sor, mennyiseg, szerkesztettOsszeg);
            szerkesztettEladasSor = sor;
            szerkesztettEladasMennyiseg = TryParseDecimalBevitel(mennyisegSzoveg, out var rogzitettMennyiseg) && rogzitettMennyiseg != 0
                ? rogzitettMennyiseg
                : null;
            JelezEladasSorOsszegValtozast();
            FrissitEladasOsszegFeliratokat();
            frissitEladasKeszletPanelt?.Invoke();
        }

        /// <summary>
        /// Drops every trace of an in-progress row edit, then runs the same refresh sequence as a
        /// new edit so labels and the stock panel return to the stored values.
        /// </summary>
        private void TorolSzerkesztettEladasOsszeget()
        {
            szerkesztettEladasOsszeg = null;
            ervenytelenEladasOsszegBevitel = false;
            szerkesztettEladasSor = null;
            szerkesztettEladasMennyiseg = null;
            JelezEladasSorOsszegValtozast();
            FrissitEladasOsszegFeliratokat();
            frissitEladasKeszletPanelt?.Invoke();
        }

        /// <summary>
        /// Labels are computed first and then overwritten with a placeholder while input is
        /// invalid, so an unfinished edit never shows a computed total. The buttons are redrawn
        /// last.
        /// </summary>
        private void FrissitEladasOsszegFeliratokat()
        {
            FrissitKozvetlenBizonylatOsszegFeliratokat();
            FrissitSzallitolevelOsszegFeliratokat();

            if (ervenytelenEladasOsszegBevitel)
            {
                foreach (var felirat in new[]
                {
                    kozvetlenBankkartyasFizetendoFelirat,
                    kozvetlenKeszpenzesFizetendoFelirat,
                    szallitolevelTeljesOsszegFelirat,
                    szallitolevelMostFelvittOsszegFelirat,
                    szallitolevelFizetettKulonbozetFelirat,
                    szallitolevelRendezendoFelirat
                })
                {
                    if (felirat != null)
                        felirat.Text = "Összeg: szerkesztés folyamatban";
                }
            }

            RajzolMunkalapGombokat();
        }

        /// <summary>
        /// The overlay starts collapsed and is not hit-testable, so the panel underneath stays
        /// usable. A Z-index of 10 keeps it on top. It is registered in
        /// partnerNelkulFigyelmeztetoEladasElemek so its visibility can be switched later.
        /// </summary>
        private Grid LetrehozPartnerFigyelmeztetesselFedettPanel(FrameworkElement panel)
        {
            // Clipping keeps the large rotated warning text inside the panel's bounds.
            var grid = new Grid { ClipToBounds = true };
            grid.Children.Add(panel);

            var figyelmeztetes = new Border
            {
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            KotiFeluletSzinCsoporthoz(figyelmeztetes, "Figyelmeztetes");

            var szoveg = new TextBlock
            {
                Text = "Válassz partnert",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                FontSize = 27,
                FontWeight = FontWeights.Bold,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(-13)
            };
            figyelmeztetes.Child = szoveg;
            Panel.SetZIndex(figyelmeztetes, 10);
            grid.Children.Add(figyelmeztetes);
            partnerNelkulFigyelmeztetoEladasElemek.Add(figyelmeztetes);

            return grid;
        }

        private void FrissitPartnerNelkulFigyelmeztetoEladasElemeket()
        {
            // Shown only for invoice or delivery-note worksheets without a partner; with no active
            // worksheet the condition is false and every overlay is collapsed.
            var latszodjon = (aktivMunkalap?.EladasiBizonylatTipus == "Számla" || aktivMunkalap?.EladasiBizonylatTipus == "Szállítólevél")
                && aktivMunkalap?.EladasiAdatok?.PartnerId == null;
            foreach (var elem in partnerNelkulFigyelmeztetoEladasElemek)
                elem.Visibility = latszodjon ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Registers the button for enabling by item count and returns it unchanged so creation
        /// code can wrap it inline; null is returned as is and not registered.
        /// </summary>
        private Button TeteltIgenyloEladasMuveletGomb(Button gomb)
        {
            if (gomb != null)
                teteltIgenyloEladasMuveletGombok.Add(gomb);
            return gomb;
        }

        private void FrissitTeteltIgenyloEladasMuveletGombAllapot()
        {
            // A null item table is passed through when sales data is missing; all registered
            // buttons get the same enabled state.
            bool vanTetel = MunkalapUzletiLogika.VanNemToroltTetel(
                aktivMunkalap?.EladasiAdatok?.TetelTabla);
            foreach (var gomb in teteltIgenyloEladasMuveletGombok)
                gomb.IsEnabled = vanTetel;
        }

        /// <summary>
        /// Labels and partner overlays are refreshed first. Receipt and invoice close buttons
        /// follow EladasLezarasEngedelyezett. Delivery-note close actions need at least one
        /// non-deleted item and a partner. The set-aside button is always enabled.
        /// </summary>
        private void FrissitLezarasiGombAllapot()
        {
            FrissitKozvetlenBizonylatOsszegFeliratokat();
            FrissitSzallitolevelOsszegFeliratokat();
            FrissitPartnerNelkulFigyelmeztetoEladasElemeket();
            bool vanTetel = MunkalapUzletiLogika.VanNemToroltTetel(
                aktivMunkalap?.EladasiAdatok?.TetelTabla);
            bool vanPartner = aktivMunkalap?.EladasiAdatok?.PartnerId != null;
            bool lezarasEngedelyezett =
                aktivMunkalap != null &&
                MunkalapUzletiLogika.EladasLezarasEngedelyezett(
                    aktivMunkalap.EladasiBizonylatTipus,
                    aktivMunkalap.EladasiAdatok);
            bool szallitolevelMuveletEngedelyezett =
                aktivMunkalap?.EladasiBizonylatTipus == "Szállítólevél"
                && vanTetel
                && vanPartner;

            FrissitEladasiValasztoFelulet(aktivMunkalap);

            if (eladasNyugtaLezarasGomb != null)
                eladasNyugtaLezarasGomb.IsEnabled = lezarasEngedelyezett;

            if (eladasNyugtaNyomtatassalLezarasGomb != null)
                eladasNyugtaNyomtatassalLezarasGomb.IsEnabled = lezarasEngedelyezett;

            if (eladasSzamlaLezarasGomb != null)
                eladasSzamlaLezarasGomb.IsEnabled = lezarasEngedelyezett;

            if (eladasSzallitolevelFelreteszGomb != null)
                eladasSzallitolevelFelreteszGomb.IsEnabled = true;

            foreach (var gomb in szallitolevelLezarasaGombok)
                gomb.IsEnabled = szallitolevelMuveletEngedelyezett;

            // Elements dimmed when closing is unavailable follow the delivery-note condition on
            // delivery notes and the general close permission otherwise.
            var aktivaltTelitettsegu =
                aktivMunkalap?.EladasiBizonylatTipus == "Szállítólevél"
                ? szallitolevelMuveletEngedelyezett
                : lezarasEngedelyezett;
            foreach (var elem in inaktivLezarasnalHalvanyitandoEladasElemek)
            {
                UiMegjelenesiAllapot.SetTeljesIntenzitas(elem, aktivaltTelitettsegu);
            }
        }

        /// <summary>
        /// Mirrors the worksheet's EladasiLezarasiValasztas into the buttons. Document-type buttons
        /// are always visible and are selected by exact, case-sensitive match. Second-choice and
        /// invoice-form buttons show only when their value is listed as allowed, compared
        /// case-insensitively, and are selected only if also visible and equal to the current
        /// choice.
        /// </summary>
        private void FrissitEladasiValasztoFelulet(MunkalapAllapot munkalap)
        {
            if (munkalap == null)
                return;

            var valasztas = munkalap.EladasiLezarasiValasztas;
            // On delivery notes the cash button is worded as paying in cash rather than just cash.
            if (eladasKeszpenzValasztasGomb != null)
                eladasKeszpenzValasztasGomb.Content = valasztas.BizonylatTipus == "Szállítólevél"
                    ? "Fizet készpénzzel"
                    : "Készpénz";

            foreach (var gomb in eladasBizonylatTipusGombok)
                BeallitEladasValasztoGombot(gomb.Key, true, string.Equals(gomb.Value, valasztas.BizonylatTipus, StringComparison.Ordinal));

            var masodikErtekek = valasztas.MasodikValasztasok;
            foreach (var gomb in eladasMasodikValasztasGombok)
            {
                bool val = masodikErtekek.Any(ertek => string.Equals(ertek, gomb.Value, StringComparison.OrdinalIgnoreCase));
                BeallitEladasValasztoGombot(gomb.Key, val, val && string.Equals(gomb.Value, valasztas.FizetesiVagyRendezesiMod, StringComparison.OrdinalIgnoreCase));
            }

            var szamlaFormaErtekek = valasztas.SzamlaFormaValasztasok;
            foreach (var gomb in eladasSzamlaFormaGombok)
            {
                bool val = szamlaFormaErtekek.Any(ertek => string.Equals(ertek, gomb.Value, StringComparison.OrdinalIgnoreCase));
                BeallitEladasValasztoGombot(gomb.Key, val, val && string.Equals(gomb.Value, valasztas.SzamlaKategoria, StringComparison.OrdinalIgnoreCase));
            }

            if (eladasMasodikValasztasSor != null)
                eladasMasodikValasztasSor.Visibility = valasztas.MasodikSorLathato ? Visibility.Visible : Visibility.Collapsed;
            if (eladasHarmadikValasztasSor != null)
                eladasHarmadikValasztasSor.Visibility = valasztas.HarmadikSorLathato ? Visibility.Visible : Visibility.Collapsed;
            if (eladasNegyedikValasztasSor != null)
                eladasNegyedikValasztasSor.Visibility = valasztas.NegyedikSorLathato ? Visibility.Visible : Visibility.Collapsed;
            if (eladasNyugtaLezarasGomb != null)
                eladasNyugtaLezarasGomb.Visibility = valasztas.KozvetlenLezarasLathato ? Visibility.Visible : Visibility.Collapsed;
            if (eladasNyugtaNyomtatassalLezarasGomb != null)
                eladasNyugtaNyomtatassalLezarasGomb.Visibility = valasztas.KozvetlenLezarasLathato ? Visibility.Visible : Visibility.Collapsed;
            if (eladasSzallitolevelFelreteszGomb != null)
                eladasSzallitolevelFelreteszGomb.Visibility = valasztas.FelreteszLathato ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Toggle buttons also get IsChecked; every button gets the Kijelolt visual flag, so plain
        /// buttons still show selection.
        /// </summary>
        private static void BeallitEladasValasztoGombot(ButtonBase gomb, bool lathato, bool kivalasztott)
        {
            gomb.Visibility = lathato ? Visibility.Visible : Visibility.Collapsed;
            if (gomb is ToggleButton toggle)
                toggle.IsChecked = kivalasztott;
            UiMegjelenesiAllapot.SetKijelolt(gomb, kivalasztott);
        }

        private void FrissitNyugtaLezarasaGombAllapot()
        {
            FrissitLezarasiGombAllapot();
        }

        internal DataGrid LetrehozEladasTetelRacs(MunkalapAllapot munkalap)
        {
            MunkalapUzletiLogika.BiztositEladasiMegjelenitesiOszlopokat(munkalap?.EladasiAdatok?.TetelTabla);
            if (munkalap?.EladasiBizonylatTipus == "Szállítólevél")
                MunkalapUzletiLogika.BiztositSzallitolevelMegjelenitesiOszlopokat(munkalap.EladasiAdatok?.TetelTabla);
            // The grid key includes the lowercased document type, or "ismeretlen" when it is null;
            // e.g. "Számla" gives "munkalap:eladas:számla".
            var racs = LetrehozAlapAdatRacs(
                munkalap.EladasiAdatok.TetelTabla.DefaultView,
                true,
                "munkalap:eladas:" + (munkalap.EladasiBizonylatTipus ?? "ismeretlen").ToLowerInvariant());
            racs.Columns.Add(new DataGridTextColumn { Header = "Termék", Binding = new Binding("nev"), SortMemberPath = "nev", Width = DataGridLength.Auto, IsReadOnly = true });
            // The only editable data column. TwoWay with PropertyChanged writes the quantity to
            // the row on every keystroke. The format adds group separators and shows up to 28
            // decimals without trailing zeros, so 2.50 appears as 2.5 in KijelzesiKultura's
            // notation.
            racs.Columns.Add(new DataGridTextColumn
            {
                Header = "Mennyiség",
                Binding = new Binding("mennyiség")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    StringFormat = "{0:#,0.############################}",
                    ConverterCulture = PenzugyiErtekKezelo.KijelzesiKultura
                },
                SortMemberPath = "mennyiség",
                Width = DataGridLength.Auto,
                EditingElementStyle = UiStilusEroforrasKezelo.Kotelezo("LeltarDataGridSzerkesztoTextBoxStilus")
            });
            racs.Columns.Add(new DataGridTextColumn { Header = "ME", Binding = new Binding("me"), SortMemberPath = "me", Width = DataGridLength.Auto, IsReadOnly = true });
            racs.Columns.Add(new DataGridTemplateColumn
            {
                Header = "FAD",
                CellTemplate = (DataTemplate)FindResource("EladasFadCellaSablon"),
                SortMemberPath = "forditott_afa",
                Width = DataGridLength.Auto,
                IsReadOnly = true
            });
            racs.Columns.Add(PenzErtekOszlopKezelo.Letrehoz("Bruttó beszerár", "brutto_be", DataGridLength.Auto, "brutto_be", "Ft"));
            racs.Columns.Add(PenzErtekOszlopKezelo.Letrehoz("Bruttó egységár", "eredeti_brutto_egysegar", DataGridLength.Auto, "eredeti_brutto_egysegar", "Ft"));
            // The per-item discount column gets its own cell style on top of the standard
            // money-value column.
            var egyediKedvezmenyOszlop = PenzErtekOszlopKezelo.Letrehoz("Kedv. %", "kedvezmeny_szazalek", DataGridLength.Auto, "kedvezmeny_szazalek", "%");
            egyediKedvezmenyOszlop.CellStyle = UiStilusEroforrasKezelo.Kotelezo("EgyediKedvezmenyCellaStilus");
            racs.Columns.Add(egyediKedvezmenyOszlop);
            racs.Columns.Add(PenzErtekOszlopKezelo.Letrehoz("Kedv. Ft/egység", "kedvezmeny_egysegosszeg", DataGridLength.Auto, "kedvezmeny_egysegosszeg", "Ft"));
            racs.Columns.Add(PenzErtekOszlopKezelo.Letrehoz("Kedvezményes bruttó egységár", "BRUTTO", DataGridLength.Auto, "BRUTTO", "Ft"));
            racs.Columns.Add(LetrehozEladasBruttoErtekOszlop());

            if (munkalap.EladasiBizonylatTipus == "Szállítólevél")
            {
                racs.Columns.Add(new DataGridTextColumn
                {
                    Header = "Dátum",
                    Binding = new Binding("elvitel_datum") { StringFormat = "yyyy:MM:dd", ConverterCulture = PenzugyiErtekKezelo.KijelzesiKultura },
                    SortMemberPath = "elvitel_datum",
                    Width = DataGridLength.Auto,
                    IsReadOnly = true
                });
                // The grid's flag is set before the MultiBinding is created, so the converter sees
                // the right value on first render.
                racs.SetValue(SzallitolevelUtolagRendezettProperty, SzallitolevelMegjelenitoKezelo.UtolagRendezett(munkalap.EladasiAdatok));
                // Combines each row's fizetettség with the grid-level post-settled flag; OneWay
                // because the column is read-only.
                var bindings = new MultiBinding
                {
                    Mode = BindingMode.OneWay,
                    Converter = SzallitolevelFizetettsegKonverter.Peldany
                };
                bindings.Bindings.Add(new Binding("fizetettség"));
                bindings.Bindings.Add(new Binding
                {
                    Source = racs,
                    Path = new PropertyPath(SzallitolevelUtolagRendezettProperty)
                });
                racs.Columns.Add(new DataGridTextColumn
                {
                    Header = "Fizetettség",
                    Binding = bindings,
                    SortMemberPath = "fizetettség",
                    Width = DataGridLength.Auto,
                    IsReadOnly = true
                });
            }

            // Every column is forced to Auto width. Headers are matched by their exact text, so
            // renaming a header without updating this switch keeps it on one line.
            foreach (var oszlop in racs.Columns)
            {
                oszlop.Width = DataGridLength.Auto;

                string? uzenet = (oszlop.Header?.ToString()) switch
                {
                    "Bruttó beszerár" => "Bruttó\nbeszerár",
                    "Bruttó egységár" => "Bruttó\negységár",
                    "Kedv. Ft/egység" => "Kedv.\nFt/egység",
                    "Kedvezményes bruttó egységár" => "Kedvezményes\nbruttó egységár",
                    "Bruttó érték" => "Bruttó\nérték",
                    _ => null
                };

                if (uzenet != null)
                {
                    var ft = new FrameworkElementFactory(typeof(TextBlock));
                    ft.SetValue(TextBlock.TextProperty, uzenet);
                    ft.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
                    oszlop.HeaderTemplate = new DataTemplate { VisualTree = ft };
                }
            }

            // NaN makes the header height automatic so the two-line headers fit.
            racs.ColumnHeaderHeight = Double.NaN;
            // Stored so FrissitSzallitolevelOsszegFeliratokat can update the grid's post-settled
            // flag later.
            aktivEladasRacs = racs;
            BeallitEladasSorReszletSzerkesztest(munkalap, racs);
            racs.SizeChanged += (_, _) => RajzolKapcsolatot();
            racs.MouseDoubleClick += EladasTetelRacs_MouseDoubleClick;
            // Subscribers are notified only after columns, row-detail editing and handlers are all
            // in place.
            EladasRacsLetrehozva?.Invoke(racs);
            return racs;
        }

        /// <summary>
        /// The cell binds the whole row (".") and lets MunkalapAfaFeliratConverter produce the
        /// text. The cell ignores mouse hits, and sorting is disabled even though a sort path is
        /// set.
        /// </summary>
        private DataGridTemplateColumn LetrehozAfaOszlop()
        {
            var ft = new FrameworkElementFactory(typeof(TextBlock));
            ft.SetBinding(TextBlock.TextProperty, new Binding(".") { Converter = MunkalapAfaFeliratConverter.Instance });
            ft.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            ft.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            ft.SetValue(FrameworkElement.MarginProperty, new Thickness(EladasMuveletGombKoz, 2, EladasMuveletGombKoz, 2));
            ft.SetValue(UIElement.IsHitTestVisibleProperty, false);
            return new DataGridTemplateColumn
            {
                Header = "ÁFA",
                CellTemplate = new DataTemplate { VisualTree = ft },
                SortMemberPath = EladasAfaMegjeleniteseOszlopNev,
                Width = DataGridLength.Auto,
                IsReadOnly = true,
                CanUserSort = false
            };
        }
    }
}
